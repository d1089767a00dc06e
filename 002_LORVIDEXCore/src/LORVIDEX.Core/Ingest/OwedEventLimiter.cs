using System;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Caps how many "row not in DradeZa" failures reach the event system in one hour.
    ///
    /// Everything after the cap only raises the suppressed count, so the number is never hidden,
    /// only not re-notified.
    ///
    /// The clock is an argument, never DateTime.UtcNow, so the window is testable across a
    /// boundary without sleeping.
    /// </summary>
    public sealed class OwedEventLimiter
    {
        public const int DefaultPerHour = 200;

        private readonly object mLock = new object();

        private long mWindowStartUtcTicks;
        private int mSentInWindow;
        private long mSuppressed;

        public OwedEventLimiter(int perHour = DefaultPerHour)
        {
            PerHour = perHour < 1 ? 1 : perHour;
        }

        public int PerHour { get; }

        /// <summary>How many failures the cap has swallowed since this process started.</summary>
        public long Suppressed
        {
            get
            {
                lock (mLock)
                {
                    return mSuppressed;
                }
            }
        }

        /// <summary>
        /// True when the caller may send; false when it is suppressed. Counting is per process:
        /// a restart forgets the window.
        /// </summary>
        public bool TryTake(long nowUtcTicks)
        {
            lock (mLock)
            {
                if (mWindowStartUtcTicks == 0
                    || nowUtcTicks - mWindowStartUtcTicks >= TimeSpan.TicksPerHour
                    || nowUtcTicks < mWindowStartUtcTicks)
                {
                    mWindowStartUtcTicks = nowUtcTicks;
                    mSentInWindow = 0;
                }

                if (mSentInWindow >= PerHour)
                {
                    mSuppressed++;
                    return false;
                }

                mSentInWindow++;
                return true;
            }
        }
    }
}
