using System.Collections.Generic;
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    /// <summary>
    /// Sends changed parameter values to the editor every 500 ms on its own thread.
    /// </summary>
    class ParametersSender : Sender
    {
        private const int ParametersSendInterval = 500;

        private ParametersDictionary _parameters;
        private IUttDebuggerInterfaceCallbacks _callbacks;

        internal ParametersSender(IUttDebuggerInterfaceCallbacks callbacks, ParametersDictionary parameters)
        {
            _callbacks = callbacks;
            _parameters = parameters;
        }

        protected override void Send()
        {
            if (_parameters.HasModified)
            {
                List<ModifiedParameter> modified = _parameters.CopyModified();

                foreach (ModifiedParameter param in modified)
                {
                    // Each parameter goes out as its own status callback, only with its latest
                    // value.
                    _callbacks.StatusChanged(param.Name, param.Value);
                }
            }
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
