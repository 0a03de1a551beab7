/*
 * Reports failed inspector connections, aborted debugging and websocket errors.
 */
using System;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger
{
    class NodeInspectorException : Exception
    {
        public NodeInspectorException(string message, Exception inner)
            :base(message, inner)
        {
        }
    }
}
