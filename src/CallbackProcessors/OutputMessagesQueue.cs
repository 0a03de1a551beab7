/*
 * Holds output messages behind the LockedValue spin lock. Enqueue adds one message, and
 * CopyAndClear hands the whole queue to the caller and replaces it with a fresh one.
 */
using IXVEVO.Utt.DebuggerInterface;
using System;
using System.Collections.Generic;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    class OutputMessagesQueue : LockedValue
    {
        private const int EnqueueOperation = 1;
        private const int CopyOperation = 2;

        private const int DefaultQueueCapacity = 100;

        private Queue<UttDebuggerInterfaceOutputMessageEventArgs> _queue = new Queue<UttDebuggerInterfaceOutputMessageEventArgs>(DefaultQueueCapacity);

        int _count = 0;

        internal void Enqueue(UttDebuggerInterfaceOutputMessageEventArgs message)
        {
            using (GetLock(EnqueueOperation))
            {
                _queue.Enqueue(message);
                _count++;
            }
        }

        internal Queue<UttDebuggerInterfaceOutputMessageEventArgs> CopyAndClear()
        {
            Queue<UttDebuggerInterfaceOutputMessageEventArgs> retval;

            using (GetLock(CopyOperation))
            {
                retval = _queue;
                // The new queue gets at least the old one's size: 350 taken messages give capacity
                // 350, and 40 give 100.
                _queue = new Queue<UttDebuggerInterfaceOutputMessageEventArgs>(Math.Max(retval.Count, DefaultQueueCapacity));
                _count = 0;
            }

            return retval;
        }

        /// <summary>
        /// Read without the lock, as a quick emptiness check by the sender.
        /// </summary>
        internal int Count { get { return _count; } }
    }
}
