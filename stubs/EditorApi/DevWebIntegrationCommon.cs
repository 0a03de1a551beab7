// Stand-in for the script editor's runner integration strings (IXVEVO.LR.VuGen.DevWebIntegration.Common):
// only the members that the plug-in calls, written from those callers.
namespace IXVEVO.LR.VuGen.DevWebIntegration.Common
{
    /// <summary>
    /// Words that the runner's log lines carry.
    /// </summary>
    public static class LogKeywords
    {
        public const string Error = "Error";
        public const string Warning = "Warning";
        public const string Iteration_Start = "Starting iteration";
        public const string Iteration_End = "Ending iteration";
        public const string Transaction = "Transaction";
        public const string Transaction_Start = "started";
        public const string Transaction_End = "ended";
        public const string Parameter_Substitution = "Parameter substitution";
        public const string Saving_Parameter = "Saving parameter";
        public const string Datapoint_Created = "Datapoint created";
    }

    /// <summary>
    /// Messages of a replay's start and stop; {0} is the config file's path.
    /// </summary>
    public static class ReplayStrings
    {
        public const string DevWeb_Not_Found = "DevWeb.exe was not found in the folders that DEVWEB_PATH and VUGEN_PATH name.";
        public const string DevWeb_Config_Not_Found = "The DevWeb configuration file {0} was not found.";
        public const string DevWeb_Config_Parse_Error = "The DevWeb configuration file {0} could not be parsed.";
        public const string DevWeb_Process_Already_Exists = "A DevWeb process is already running for this debugger.";
        public const string Node_Process_Already_Exists = "Another process already listens on the DevWeb inspector port.";
        public const string DevWeb_Start_Failed = "DevWeb could not be started.";
        public const string DevWeb_Stop_Failed = "DevWeb could not be stopped.";
    }
}
