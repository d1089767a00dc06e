using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Decides when a scan tick may emit. Once work is pending, a tick may
    /// emit as soon as MinWorkGap has passed since the last emit; a quiet
    /// watcher emits once per IdleInterval. The first tick, and any tick whose
    /// clock is behind the last emit, always emits.
    /// </summary>
    public sealed class CirrusPollCadence
    {
        public static readonly TimeSpan IdleInterval = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan MinWorkGap = TimeSpan.FromSeconds(60);

        private readonly object mLock = new object();
        private long mLastEmitUtcTicks;
        private long mIdleTicks;
        private bool mWorkPending;

        /// <summary>
        /// The work a tick did: files added, changed or gone, header reads,
        /// and live, history and follow-up emits.
        /// </summary>
        public static int EngineWork(CirrusTickMetrics metrics)
        {
            if (metrics == null) return 0;
            return metrics.FilesAdded + metrics.FilesChanged + metrics.FilesGone
                 + metrics.HeaderReads + metrics.EmittedLive + metrics.EmittedHistory
                 + metrics.EmittedFollowUp;
        }

        public void Reset()
        {
            lock (mLock)
            {
                mLastEmitUtcTicks = 0;
                mIdleTicks = 0;
                mWorkPending = false;
            }
        }

        /// <summary>
        /// Decide whether a tick may emit right now.
        /// </summary>
        /// <param name="didWork">Whether the tick did work.</param>
        /// <param name="nowUtcTicks">The clock's current UTC ticks.</param>
        /// <param name="idleTicksSinceLast">
        /// How many idle ticks came before this one since the last emit; 0
        /// when the tick may not emit.
        /// </param>
        public bool TryClaim(bool didWork, long nowUtcTicks, out long idleTicksSinceLast)
        {
            lock (mLock)
            {
                if (didWork) mWorkPending = true; else mIdleTicks++;

                long sinceLast = nowUtcTicks - mLastEmitUtcTicks;
                bool go = mLastEmitUtcTicks == 0
                    || nowUtcTicks < mLastEmitUtcTicks
                    || (mWorkPending ? sinceLast >= MinWorkGap.Ticks : sinceLast >= IdleInterval.Ticks);
                if (!go)
                {
                    idleTicksSinceLast = 0;
                    return false;
                }

                idleTicksSinceLast = didWork ? mIdleTicks : Math.Max(0, mIdleTicks - 1);
                mIdleTicks = 0;
                mWorkPending = false;
                mLastEmitUtcTicks = nowUtcTicks;
                return true;
            }
        }
    }
}
