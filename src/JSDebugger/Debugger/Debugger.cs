/*
 * Newtonsoft.Json fills these classes from the params of a Debugger.paused message. The lower-case
 * property names match the JSON keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger
{
    public class CallFrame
    {
        public string callFrameId { get; set; }
        public string functionName { get; set; }
        public Location functionLocation { get; set; }
        public Location location { get; set; }
        public string url { get; set; }
    }

    public class Location
    {
        public string scriptId { get; set; }
        public int lineNumber { get; set; }
        public int columnNumber { get; set; }
        /// <summary>
        /// url is excluded from JSON. The message processor fills it after deserializing, from its
        /// script id map.
        /// </summary>
        [JsonIgnore]
        public string url { get; set; }
    }

    public class PausedParams
    {
        public List<CallFrame> callFrames { get; set; }
        public string reason { get; set; }
        public List<string> hitBreakpoints { get; set; }
        public StackTrace asyncStackTrace { get; set; }
    }
}
