/*
 * Sits between the debugger plugin and the host callbacks, owning one parameter dictionary and one
 * output-message queue, plus the two senders built over them. Parameter values are buffered
 * through SendParameter and read back with GetParameterValue. State, capability, breakpoint and
 * replay-status events go straight to the host, each wrapped in SendAllAndPauseAll before and
 * ContinueAll after. SendAllAndShutdown is the closing call: it pauses both senders and then shuts
 * them down.
 */
using IXVEVO.Utt.DebuggerInterface;
using IXVEVO.LR.VuGen.DebuggerPluginApi;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    class CallbackProcessor
    {
        /// <summary>
        /// The same callbacks object is handed to both senders, so all host traffic goes through
        /// it.
        /// </summary>
        private readonly IUttDebuggerInterfaceCallbacks _callbacks;

        private readonly ParametersSender _parametersSender;
        private readonly OutputMessagesSender _messageSender;

        private readonly ParametersDictionary _parameters;

        private readonly OutputMessagesQueue _messageQueue;

        internal CallbackProcessor(IUttDebuggerInterfaceCallbacks callbacks)
        {
            _callbacks = callbacks;

            _parameters = new ParametersDictionary();
            _messageQueue = new OutputMessagesQueue();

            _parametersSender = new ParametersSender(callbacks, _parameters);
            _messageSender = new OutputMessagesSender(callbacks, _messageQueue);
        }

        internal void SendBreakpointHit(UttDebuggerInterfaceBreakpointHitEventArgs args)
        {
            this.SendAllAndPauseAll();
            _callbacks.BreakpointHit(args);
            this.ContinueAll();
        }

        internal void SendParameter(string name, string value)
        {
            _parameters.AddOrUpdate(name, value);
        }

        internal string GetParameterValue(string name)
        {
            return _parameters.Get(name);
        }

        internal void ReplayStatus(UttDebuggerInterfaceOutputMessageEventArgs args)
        {
            this.SendAllAndPauseAll();
            _callbacks.OutputMessage(args);
            this.ContinueAll();
        }

        /// <summary>
        /// Unlike the other events, only the message sender is paused here, and the message goes
        /// straight to the host rather than into the queue.
        /// </summary>
        internal void SendOutputMessage(UttDebuggerInterfaceOutputMessageEventArgs message)
        {
            _messageSender.SendAllAndPause();
            _callbacks.OutputMessage(message);
            _messageSender.Continue();
        }


        internal void StateChanged(UttDebuggerInterfaceStateChangedEventArgs stateChangeArgs)
        {
            this.SendAllAndPauseAll();
            _callbacks.StateChanged(stateChangeArgs);
            this.ContinueAll();
        }

        internal void SendCapabilitiesChanged(UttDebuggerInterfaceCapabilitiesChangedEventArgs capabilitiesArgs)
        {
            this.SendAllAndPauseAll();
            _callbacks.CapabilitiesChanged(capabilitiesArgs);
            this.ContinueAll();
        }

        internal void SendAllAndPauseAll()
        {
            _parametersSender.SendAllAndPause();
            _messageSender.SendAllAndPause();
        }

        /// <summary>
        /// Pauses first, so anything pending is dealt with before the senders shut down.
        /// </summary>
        internal void SendAllAndShutdown()
        {
            SendAllAndPauseAll();
            Shutdown();
        }

        internal void ContinueAll()
        {
            _parametersSender.Continue();
            _messageSender.Continue();
        }

        internal void Shutdown()
        {
            _parametersSender.Shutdown();
            _messageSender.Shutdown();
        }
    }
}
