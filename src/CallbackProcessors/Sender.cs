/*
 * A base class that runs Send on its own background thread. Send runs every SendInterval
 * milliseconds (100 by default), or sooner when _event is signalled. _pauseEvent gates each send,
 * so the loop can be held between sends. SendAllAndPause forces one send, waits until it finishes,
 * and then holds the loop until Continue. Shutdown ends the loop and joins the thread.
 */
using System.Threading;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    abstract class Sender
    {
        protected const int DefaultSendInterval = 100;

        /// <summary>
        /// _event wakes the worker early. _notifyEvent tells a waiting SendAllAndPause that the
        /// forced send is done. _pauseEvent starts set, so the loop runs freely from the start.
        /// </summary>
        ManualResetEvent _event = new ManualResetEvent(false);
        ManualResetEvent _notifyEvent = new ManualResetEvent(false);
        ManualResetEvent _pauseEvent = new ManualResetEvent(true);
        Thread _thread;
        object _lock = new object();
        volatile bool _isShutdown = false;
        volatile bool _notifyAfterSend = false;

        /// <summary>
        /// The worker starts here and the constructor reads ThreadName, so an override must not
        /// rely on state set in a derived constructor's body.
        /// </summary>
        public Sender()
        {
            _thread = new Thread(DoWork);
            _thread.Name = ThreadName;
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void DoWork()
        {
            while (!_isShutdown)
            {
                // When woken by a signal rather than the timeout, both events are reset. Resetting
                // _notifyEvent clears any stale completion, so the waiter is released only by the
                // send that follows.
                if (_event.WaitOne(SendInterval))
                {
                    _event.Reset();
                    _notifyEvent.Reset();
                }

                // While paused, the thread blocks here. Shutdown sets this event, so the check
                // after it can exit the loop.
                _pauseEvent.WaitOne();

                if (_isShutdown)
                {
                    break;
                }

                // The flag is read before Send, so only a send that began after a flush request
                // signals completion. The finally block releases the waiter even if Send throws.
                bool needNotify = _notifyAfterSend;
                try
                {
                    Send();
                }
                finally
                {
                    if (needNotify)
                    {
                        _notifyEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// The steps run in this order: raise the notify flag, wake the worker, lift any pause,
        /// wait for the send to complete, then pause again so the loop blocks at its next gate.
        /// </summary>
        internal void SendAllAndPause()
        {
            // One flush request at a time: callers on other threads and Shutdown wait here.
            lock (_lock)
            {
                if (_isShutdown)
                {
                    return;
                }

                _notifyAfterSend = true;
                try
                {
                    _notifyEvent.Reset();
                    _event.Set();
                    _pauseEvent.Set();
                    _notifyEvent.WaitOne();
                    _pauseEvent.Reset();
                }
                finally
                {
                    _notifyAfterSend = false;
                }
            }
        }

        internal void Continue()
        {
            _pauseEvent.Set();
        }

        internal void Shutdown()
        {
            lock (_lock)
            {
                if (_isShutdown)
                {
                    return;
                }
                // Both events are set so the worker wakes from either wait, sees the flag and
                // leaves the loop. Join then waits for it to finish.
                _isShutdown = true;
                _pauseEvent.Set();
                _event.Set();
                _thread.Join();
            }
        }

        protected abstract void Send();
        protected virtual int SendInterval => DefaultSendInterval;
        protected abstract string ThreadName { get; }
    }
}
