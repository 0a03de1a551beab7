using IXVEVO.LR.VuGen.DebuggerPluginApi;
using System;
using System.Linq;
using System.Text;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger
{
    /// <summary>
    /// Turns a VuGen breakpoint condition into a JavaScript expression for the Node inspector.
    /// </summary>
    class BreakpointConditionTranslator
    {
        // condition from VUGen like:
        //   iteration = 11
        //   iteration > 11
        //   parameter 'parameter1' = 'value1'
        internal static string ToNodeInspectorBpCondition(string condition)
        {
            if (String.IsNullOrEmpty(condition))
            {
                return String.Empty;
            }
            var builder = new StringBuilder();
            // Splits on single spaces, so tokens must be separated by exactly one space.
            var splitArray = condition.Split(' ');
            for (int i = 0; i < splitArray.Length; i++)
            {
                if (splitArray[i] == Resource.Breakpoint_Condition_Iteration)
                {
                    if (i + 2 < splitArray.Length)
                    {
                        // An iteration condition writes "=" as "==", and any other operator is
                        // copied as it is; "iteration > 11" gives
                        // load.config.runtime.iteration>11.
                        builder.AppendFormat("load.config.runtime.iteration{0}{1}", splitArray[i + 1].Equals("=") ? "==" : splitArray[i + 1], splitArray[i + 2]);
                        // Skips the operator and value tokens just used.
                        i += 2;
                    }
                }
                else if (splitArray[i] == Resource.Breakpoint_Condition_Parameter)
                {
                    if (i + 3 < splitArray.Length)
                    {
                        // The value is taken from after the last "= " in the whole condition and
                        // has quotes and spaces trimmed, so a value containing spaces stays whole.
                        var value = condition.Substring(condition.LastIndexOf("= ") + 2).Trim('\'', '"', ' ');
                        // A parameter test is joined to earlier output with &&; an iteration test
                        // is not.
                        if (builder.Length > 0)
                        {
                            builder.Append(" && ");
                        }
                        builder.AppendFormat("load.params['{0}']=='{1}'", splitArray[i + 1].Trim('\'', '"'), value);
                        // Skips the name, "=" and the first value token; any later value tokens
                        // are read again by the loop.
                        i += 3;
                    }
                }
            }
            return builder.ToString();
        }
    }
}
