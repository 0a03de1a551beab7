/*
 * Reports to the debugger host which features this debugger offers: conditional breakpoints with
 * function names, pause, stepping, step in, step out, expression evaluation and a full call stack,
 * but no locals.
 */
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    class Capabilities : IUttDebuggerInterfaceCapabilities
    {
        public Capabilities()
        {
            // CanCallStack is the only flag with a setter and starts true; every other flag is
            // fixed by its getter.
            this.CanCallStack = true;
        }

        public bool BreakpointHasFunctionName
        {
            get
            {
                return true;
            }
        }

        public bool CanBreakpoints
        {
            get
            {
                return true;
            }
        }

        public bool CanCallStack
        {
            get;
            set;
        }

        /// <summary>
        /// False means the reported call stack is not limited to its topmost frame.
        /// </summary>
        public bool CanCallStackTopmostOnly
        {
            get
            {
                return false;
            }
        }

        public bool CanConditionalBreakpoints
        {
            get
            {
                return true;
            }
        }

        public bool CanEvaluateExpression
        {
            get
            {
                return true;
            }
        }

        public bool CanLocals
        {
            get
            {
                return false;
            }
        }

        public bool CanPause
        {
            get
            {
                return true;
            }
        }

        public bool CanStep
        {
            get
            {
                return true;
            }
        }

        public bool CanStepIn
        {
            get
            {
                return true;
            }
        }

        public bool CanStepOut
        {
            get
            {
                return true;
            }
        }
    }
}
