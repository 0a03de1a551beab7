/*
 * Settable pair of an expression and its evaluated value, built by EvaluateExpression.
 */
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    public class Watch : IUttDebuggerInterfaceWatch
    {
        public string Expression { get; set; }
        public IUttDebuggerInterfaceVariableValue Value { get; set; }
    }

}
