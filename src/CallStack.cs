/*
 * Flattens a paused script's synchronous call frames and its chain of async stack traces into one
 * indexed list of StackFrame objects. SetValue rebuilds the list, GetStackFrame reads from it and
 * Clone deep-copies it, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger;
using IXVEVO.Utt.DebuggerInterface;
using RuntimeCallFrame = IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime.CallFrame;
using DebuggerCallFrame = IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger.CallFrame;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    class CallStack : IUttDebuggerInterfaceCallStack, ICloneable
    {
        List<StackFrame> _stackFrames = new List<StackFrame>();
        object _lock = new object();
        public int Count
        {
            get
            {
                return _stackFrames.Count;
            }
        }

        public IUttDebuggerInterfaceStackFrame GetStackFrame(int index)
        {
            lock (_lock)
            {
                if (index >= 0 && index < _stackFrames.Count)
                {
                    return _stackFrames[index];
                }

                // An index outside 0 to Count-1 gives null rather than an exception.
                return null;
            }
        }

        public object Clone()
        {
            CallStack ret = new CallStack();
            lock (_lock)
            {
                // Each frame is copied with StackFrame.Clone, so the clone shares no frame objects
                // with this stack.
                _stackFrames.ForEach(f => ret._stackFrames.Add(f.Clone() as StackFrame));
            }

            return ret;
        }

        internal void SetValue(List<DebuggerCallFrame> callFrames, JSDebugger.Runtime.StackTrace asyncStackTrace)
        {
            lock (_lock)
            {
                _stackFrames.Clear();

                if (callFrames != null)
                {
                    foreach (DebuggerCallFrame d in callFrames)
                    {
                        _stackFrames.Add(new StackFrame(string.IsNullOrEmpty(d.functionName) ? "(anonymous)" : d.functionName,
                            d.callFrameId, d.location.url, d.location.lineNumber));
                    }
                }

                // Each parent level of the async chain gets its own number, starting at 1. With
                // two sync frames and one async parent holding a frame named "load", the list is
                // the two sync frames followed by "load (async-1)".
                int asyncCounter = 1;
                while (asyncStackTrace?.callFrames != null)
                {
                    foreach (RuntimeCallFrame d in asyncStackTrace.callFrames)
                    {
                        // Async frames carry an empty id. An empty function name shows as
                        // "(anonymous)", as it does for sync frames.
                        _stackFrames.Add(new StackFrame(string.Format("{0} (async-{1})", (string.IsNullOrEmpty(d.functionName) ? "(anonymous)" : d.functionName), asyncCounter),
                            string.Empty, d.url, d.lineNumber));
                    }
                    asyncStackTrace = asyncStackTrace.parent;
                    ++asyncCounter;
                }
            }
        }
    }
}
