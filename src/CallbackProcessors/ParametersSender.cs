/*
 * Sender over the shared ParametersDictionary and the host callbacks. Its properties give the base
 * Sender a thread name and a send interval of 500, the same value the output-message sender uses.
 */
using System.Collections.Generic;
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    partial class ParametersSender : Sender
    {
        private const int ParametersSendInterval = 500;

        private ParametersDictionary _parameters;
        private IUttDebuggerInterfaceCallbacks _callbacks;

        /// <summary>
        /// The dictionary is the same instance CallbackProcessor writes into.
        /// </summary>
        internal ParametersSender(IUttDebuggerInterfaceCallbacks callbacks, ParametersDictionary parameters)
        {
            _callbacks = callbacks;
            _parameters = parameters;
        }

        protected override string ThreadName
        {
            get
            {
                return "DevWebDebugger parameters sender";
            }
        }

        protected override int SendInterval
        {
            get
            {
                return ParametersSendInterval;
            }
        }
    }
}
