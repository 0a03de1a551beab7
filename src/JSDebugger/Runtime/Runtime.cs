using System.Collections.Generic;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime
{
    /// <summary>
    /// Runtime.StackTrace as sent in the asyncStackTrace of a paused event; parent links to older
    /// async segments.
    /// </summary>
    public class StackTrace
    {
        public string description { get; set; }
        public List<CallFrame> callFrames { get; set; }
        public StackTrace parent { get; set; }
    }

    public class CallFrame
    {
        public string functionName { get; set; }
        public string scriptId { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Made one-based by MessageProcessor after parsing.
        /// </summary>
        public int lineNumber { get; set; }
        public int columnNumber { get; set; }
    }
}
