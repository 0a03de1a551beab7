/*
 * Gives subclasses a spin lock. GetLock claims the instance by swapping a nonzero operation code
 * into _currentOperation, and disposing the returned object puts NoOperation back. The code only
 * records which operation holds the lock; any nonzero value excludes every other caller.
 */
using System;
using System.Threading;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    class LockedValue
    {
        private readonly ValueLock _lock;

        internal const int NoOperation = 0;
        private int _currentOperation;

        public LockedValue()
        {
            _lock = new ValueLock(this);
        }

        protected IDisposable GetLock(int newOperation)
        {
            if (newOperation == NoOperation)
            {
                throw new ArgumentException("Operation cannot have NoOperation value - '0'");
            }
            return _lock.Lock(newOperation);
        }

        private class ValueLock : IDisposable
        {
            LockedValue _lockedValue;

            public ValueLock(LockedValue lockedValue)
            {
                _lockedValue = lockedValue;
            }

            public IDisposable Lock(int newOperation)
            {
                int spinWaitCycleCount = 1;

                // Spins while another operation holds the value, waiting one cycle longer each
                // round (1, 2, 3...). It is not re-entrant: taking it again before disposing spins
                // forever.
                while (Interlocked.CompareExchange(ref _lockedValue._currentOperation, newOperation, NoOperation) != NoOperation)
                {
                    Thread.SpinWait(spinWaitCycleCount++);
                }

                return this;
            }

            public void Dispose()
            {
                _lockedValue._currentOperation = LockedValue.NoOperation;
            }
        }
    }
}
