/*
 * Two contracts for the Node inspector link. IDebugAction holds the commands that the agent turns
 * into protocol messages. INodeInspectorEventCallback receives the events and replies that
 * MessageProcessor parses.
 */
using System.Collections.Generic;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger
{
    public interface IDebugAction
    {
        void Resume();
        void StepOver();
        void StepInto();
        void StepOut();
        void Stop();
        void EvaluateExpression(string expression, string stackFrameId);
        void SetBreakpoint(string fileName, int lineNumber, int lineColumn, string condition);
        void RemoveBreakpoint(string breakpointId);
    }

    public interface INodeInspectorEventCallback
    {
        void Resumed();
        void Paused(string fileName, int lineNumber, string hitBreakpoint);
        void CallStackGot(List<Debugger.CallFrame> callFrames, StackTrace asyncStackTrace);
        void EvaluateResultGot(string expression, string value, string type);
        /// <summary>
        /// MessageProcessor passes lineNumber 1-based as requested, and passes actualFileName as
        /// empty and actualLineNumber as -1.
        /// </summary>
        void BreakpointSet(string breakpointId, string fileName, int lineNumber, string actualFileName, int actualLineNumber);
        void HandleException(System.Exception ex);
    }
}
