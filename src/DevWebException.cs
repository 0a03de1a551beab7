using System;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    /// <summary>
    /// This exception is thrown when locating, configuring, starting or stopping DevWeb fails.
    /// </summary>
    class DevWebException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DevWebException(String message, Exception inner) :
            base(message, inner)
        {
        }
    }
}
