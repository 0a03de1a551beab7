// Stand-in for the script editor's debugger plug-in API (IXVEVO.LR.VuGen.DebuggerPluginApi): only
// the members that the plug-in calls, written from those callers.
namespace IXVEVO.LR.VuGen.DebuggerPluginApi
{
    /// <summary>
    /// The words of the editor's breakpoint conditions, e.g. "iteration = 2".
    /// </summary>
    public static class Resource
    {
        public const string Breakpoint_Condition_Iteration = "iteration";
        public const string Breakpoint_Condition_Parameter = "parameter";
    }

    /// <summary>
    /// A parameter's name and value as one string that the editor reads back.
    /// </summary>
    public static class ParameterValue
    {
        public static string SerializeToString(string name, string value)
        {
            return name + "=" + value;
        }
    }
}
