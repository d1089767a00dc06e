using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// At most one flush action alive at a time, whatever the arrival pattern — and one that still sees
    /// every request made while it works.
    /// </summary>
    public sealed class TelemetryFlushRequest
    {
        private const int Idle = 0;
        private const int Running = 1;
        private const int RunningAndAskedAgain = 2;

        private const int Scheduled = 0;
        private const int Riding = 1;
        private const int NotScheduled = 2;

        private static readonly TimeSpan MaxBound = TimeSpan.FromMilliseconds(int.MaxValue);

        private readonly Action mFlush;
        private readonly Action<Action> mSchedule;
        private int mState;
        private long mPassesBegun;
        private long mPassesEnded;

        // TEST-ONLY: a seam run between taking the pass and starting it, so a test can arm a
        // waiting request exactly there.
        internal Action AfterPassTakenForTest;
        private readonly object mPassLock = new object();
        private TaskCompletionSource<bool> mNextPassEnd = NewPassEnd();

        public TelemetryFlushRequest(Action flush, Action<Action> schedule)
        {
            if (flush == null)
            {
                throw new ArgumentNullException("flush");
            }
            if (schedule == null)
            {
                throw new ArgumentNullException("schedule");
            }

            mFlush = flush;
            mSchedule = schedule;
        }

        /// <summary>
        /// True while no flush is pending or running.
        /// </summary>
        public bool IsIdle
        {
            get { return Volatile.Read(ref mState) == Idle; }
        }

        /// <summary>
        /// Ask for one immediate attempt; safe from any thread. True only when this request
        /// claimed an idle processor and the scheduler accepted its work item.
        /// </summary>
        public bool Request()
        {
            return RequestCore() == Scheduled;
        }

        /// <summary>
        /// Request one pass and wait, at most <paramref name="timeout"/>, until a pass that starts
        /// after this request has ended. False when the bound ran out or the pass could not be
        /// scheduled.
        /// </summary>
        public Task<bool> RequestAndWaitAsync(TimeSpan timeout)
        {
            try
            {
                TimeSpan bound = timeout < TimeSpan.Zero
                    ? TimeSpan.Zero
                    : timeout > MaxBound ? MaxBound : timeout;

                long took = Interlocked.Read(ref mPassesBegun);
                if (RequestCore() == NotScheduled)
                {
                    return Task.FromResult<bool>(false);
                }
                return WaitForPassAfterAsync(took, bound);
            }
            catch
            {
                return Task.FromResult<bool>(false);
            }
        }

        private int RequestCore()
        {
            Interlocked.MemoryBarrier();

            while (true)
            {
                int state = Volatile.Read(ref mState);
                if (state == Idle)
                {
                    if (Interlocked.CompareExchange(ref mState, Running, Idle) != Idle)
                    {
                        continue;
                    }
                    try
                    {
                        mSchedule(Run);
                        return Scheduled;
                    }
                    catch
                    {
                        // Work never queued made no verdict: if a request landed in the window the
                        // loser gave up on, it must be honoured now or no flush is ever scheduled
                        // again.
                        if (Interlocked.Exchange(ref mState, Idle) == RunningAndAskedAgain)
                        {
                            continue;
                        }
                        return NotScheduled;
                    }
                }
                else if (state == Running)
                {
                    if (Interlocked.CompareExchange(ref mState, RunningAndAskedAgain, Running) != Running)
                    {
                        continue;
                    }
                    return Riding;
                }

                break;
            }

            return Riding;
        }

        private async Task<bool> WaitForPassAfterAsync(long ticket, TimeSpan bound)
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                Task expired = Task.Delay(bound, cancel.Token);
                try
                {
                    while (true)
                    {
                        Task passEnd;
                        lock (mPassLock)
                        {
                            if (mPassesEnded > ticket)
                            {
                                return true;
                            }
                            passEnd = mNextPassEnd.Task;
                        }

                        Task first = await Task.WhenAny(passEnd, expired).ConfigureAwait(false);
                        if (first != passEnd)
                        {
                            return false;
                        }
                    }
                }
                finally
                {
                    cancel.Cancel();
                }
            }
        }

        private void Run()
        {
            do
            {
                Interlocked.Exchange(ref mState, Running);

                Action hook = AfterPassTakenForTest;
                if (hook != null)
                {
                    hook();
                }

                long pass = Interlocked.Increment(ref mPassesBegun);
                try
                {
                    mFlush();
                }
                catch
                {
                    // A pass that throws must still hand the machine back its turn below.
                }
                try
                {
                    EndPass(pass);
                }
                catch
                {
                }
            } while (Interlocked.CompareExchange(ref mState, Idle, Running) != Running);
        }

        private void EndPass(long pass)
        {
            TaskCompletionSource<bool> ended;
            lock (mPassLock)
            {
                mPassesEnded = pass;
                ended = mNextPassEnd;
                mNextPassEnd = NewPassEnd();
            }
            ended.TrySetResult(true);
        }

        private static TaskCompletionSource<bool> NewPassEnd()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

    }
}
