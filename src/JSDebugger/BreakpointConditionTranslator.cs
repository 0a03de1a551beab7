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
                        // Each test is joined to earlier output with &&.
                        if (builder.Length > 0)
                        {
                            builder.Append(" && ");
                        }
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
                        // The value runs from the token after "=" to the token that closes its
                        // quote and has quotes and spaces trimmed, so a value containing spaces
                        // stays whole and a later test keeps its own value.
                        int end = i + 3;
                        var value = splitArray[end];
                        while ((value.StartsWith("'") || value.StartsWith("\"")) && (value.Length == 1 || value[value.Length - 1] != value[0]) && end + 1 < splitArray.Length)
                        {
                            value += " " + splitArray[++end];
                        }
                        value = value.Trim('\'', '"', ' ');
                        if (builder.Length > 0)
                        {
                            builder.Append(" && ");
                        }
                        builder.AppendFormat("load.params['{0}']=='{1}'", splitArray[i + 1].Trim('\'', '"'), value);
                        // Skips the name, "=" and the value's tokens.
                        i = end;
                    }
                }
            }
            return builder.ToString();
        }
    }
}
