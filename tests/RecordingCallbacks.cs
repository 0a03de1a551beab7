/*
 * Implements the editor callback interface for tests by appending every incoming event to one list
 * under a lock and waking any waiting thread. Tests read copies of that list through Events and
 * its typed filters, and block in WaitFor until a condition over those copies holds. Record and
 * WaitFor share the list's monitor, so each new event makes a waiting test check its condition
 * again. On timeout, the exception lists every recorded callback in arrival order, so a failing
 * test shows what did arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IXVEVO.Utt.DebuggerInterface;

namespace DevWebDebugger.Tests
{
    /// <summary>
    /// The editor's side in the tests: records each callback's arguments in order, and lets a test
    /// wait, with a timeout, until what it needs has arrived.
    /// </summary>
    class RecordingCallbacks : IUttDebuggerInterfaceCallbacks
    {
        /// <summary>
        /// Holds events in arrival order and is also the lock and monitor object that Record and
        /// WaitFor use; outside this class it is only read through copies.
        /// </summary>
        private readonly List<object> _events = new List<object>();

        public List<object> Events
        {
            get
            {
                lock (_events)
                {
                    // Returns a copy, so callers can enumerate it while callbacks keep arriving on
                    // other threads.
                    return _events.ToList();
                }
            }
        }

        /// <summary>
        /// Messages and States each take a fresh copy, so two reads in one expression can see
        /// different numbers of events.
        /// </summary>
        public List<UttDebuggerInterfaceOutputMessageEventArgs> Messages => Events.OfType<UttDebuggerInterfaceOutputMessageEventArgs>().ToList();

        public List<UttDebuggerInterfaceStateChangedEventArgs> States => Events.OfType<UttDebuggerInterfaceStateChangedEventArgs>().ToList();

        /// <summary>
        /// The replay status of the run's end, or null before it.
        /// </summary>
        public string ReplayStatus => Messages.FirstOrDefault(m => m.SubType == 10)?.Message;

        public void WaitFor(Func<RecordingCallbacks, bool> condition, int seconds = 20)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_events)
            {
                // The condition runs while the lock is held, so no event can be added mid-check;
                // its calls to Events take the same lock again, which works because Monitor locks
                // are reentrant.
                while (!condition(this))
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("Callbacks so far: " + string.Join(" | ", _events.Select(Describe)));
                    }
                    // Wait releases the lock so Record can add, then retakes it before the loop
                    // checks again; it waits at most the time left, e.g. 17 s when 3 s of a 20 s
                    // deadline have passed.
                    Monitor.Wait(_events, left);
                }
            }
        }

        public void WaitForEnd()
        {
            // Both parts are needed: the replay status message and a most recent state of Idle, so
            // a wait started early does not end on an earlier Idle.
            WaitFor(c => c.ReplayStatus != null && c.States.LastOrDefault()?.NewState == UttDebuggerInterfaceState.Idle);
        }

        private static string Describe(object e)
        {
            switch (e)
            {
                case UttDebuggerInterfaceOutputMessageEventArgs m:
                    return string.Format("{0}/{1}: {2} {3}", m.MessageType, m.SubType, m.Message, m.CustomData);
                case UttDebuggerInterfaceStateChangedEventArgs s:
                    return s.OldState + " -> " + s.NewState;
                case UttDebuggerInterfaceBreakpointHitEventArgs b:
                    return "hit " + b.Breakpoint.LineNumber;
                default:
                    return e.ToString();
            }
        }

        private void Record(object e)
        {
            lock (_events)
            {
                _events.Add(e);
                // PulseAll wakes every waiting thread, and each one checks its own condition.
                Monitor.PulseAll(_events);
            }
        }

        public void BreakpointHit(UttDebuggerInterfaceBreakpointHitEventArgs args) => Record(args);

        public void OutputMessage(UttDebuggerInterfaceOutputMessageEventArgs args) => Record(args);

        /// <summary>
        /// Each message in a batch is recorded separately and in order, so waiters and filters see
        /// single messages.
        /// </summary>
        public void OutputMessages(UttDebuggerInterfaceOutputMessageEventArgs[] args)
        {
            foreach (var message in args)
            {
                Record(message);
            }
        }

        public void StateChanged(UttDebuggerInterfaceStateChangedEventArgs args) => Record(args);

        public void CapabilitiesChanged(UttDebuggerInterfaceCapabilitiesChangedEventArgs args) => Record(args);
    }
}
