/*
 * Plain settable value record returned inside a Watch; EvaluateExpression fills Name, Value and
 * TypeName.
 */
using IXVEVO.Utt.DebuggerInterface;
using System;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    public class VariableValue : IUttDebuggerInterfaceVariableValue
    {
        public string Name { get; set; }
        /// <summary>
        /// Normal or Unknown, set by EvaluateExpression according to TypeName.
        /// </summary>
        public UttDebuggerInterfaceVariableValueState State { get; set; }
        public int SubValuesCount { get; set; }
        public string TypeName { get; set; }

        public string Value { get; set; }

        public IUttDebuggerInterfaceVariableValue SubValue(int index)
        {
            throw new NotImplementedException();
        }
    }
}
