using System;
using System.Threading;

namespace BraroTec.ProcessingService.Common.Threading
{
    /// <summary>
    /// Calls the callback once, an interval after the first Schedule since the last call, so many
    /// requests in a short time lead to a single call.
    /// </summary>
    public sealed class ThriftyTimer : IDisposable
    {
        private readonly TimeSpan interval;
        private readonly Action callback;
        private readonly Timer timer;
        private int pending;

        public ThriftyTimer(TimeSpan interval, Action callback)
        {
            Guard.CheckGreaterThanZero(interval, nameof(interval));
            Guard.CheckForNull(callback, nameof(callback));
            this.interval = interval;
            this.callback = callback;
            timer = new Timer(_ => Elapsed());
        }

        public void Schedule()
        {
            // A call that is already pending covers this request; after Dispose, Change does nothing.
            if (Interlocked.CompareExchange(ref pending, 1, 0) == 0)
                timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        private void Elapsed()
        {
            // Cleared before the call, so a request made during the call arranges another one.
            Interlocked.Exchange(ref pending, 0);
            callback();
        }

        /// <summary>
        /// Cancels a pending call and waits for one in progress; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            using (var callbacksDone = new ManualResetEvent(false))
            {
                if (timer.Dispose(callbacksDone))
                    callbacksDone.WaitOne();
            }
        }
    }
}
