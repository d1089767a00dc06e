using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// When each machine's not-yet-ingested work was first seen, measured against one instant per
    /// read so every row in a pass agrees.
    /// </summary>
    public sealed class NotStartedClock
    {
        private readonly long mReadGapTicks;

        private long mNowTicks;
        private bool mRead;

        private readonly Dictionary<string, long> mSince =
            new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly HashSet<string> mSeen =
            new HashSet<string>(StringComparer.Ordinal);

        public NotStartedClock(TimeSpan readGap)
        {
            mReadGapTicks = readGap.Ticks;
        }

        /// <summary>
        /// Starts a read. The memory is dropped when the previous read is too old or the clock has gone
        /// backwards, so a clock change cannot leave a never-ending duration.
        /// </summary>
        public void BeginRead(long nowTicks)
        {
            if (!mRead || nowTicks - mNowTicks > mReadGapTicks || nowTicks < mNowTicks)
            {
                mSince.Clear();
            }

            mRead = true;
            mNowTicks = nowTicks;
            mSeen.Clear();
        }

        /// <summary>How long has this name been not-yet-ingested this pass?</summary>
        public TimeSpan NotStartedFor(string name)
        {
            mSeen.Add(name);

            long since;
            if (!mSince.TryGetValue(name, out since))
            {
                since = mNowTicks;
                mSince[name] = since;
            }

            return TimeSpan.FromTicks(mNowTicks - since);
        }

        /// <summary>
        /// Keeps a name through a pass when the pass skipped it rather than observing it finished, so
        /// it does not lose the start time it had already recorded.
        /// </summary>
        public void Keep(string name)
        {
            if (mSince.ContainsKey(name))
            {
                mSeen.Add(name);
            }
        }

        /// <summary>Forgets every name the pass did not see.</summary>
        public void EndRead()
        {
            if (mSince.Count == mSeen.Count)
            {
                return;
            }

            List<string> stale = new List<string>();
            foreach (string name in mSince.Keys)
            {
                if (!mSeen.Contains(name))
                {
                    stale.Add(name);
                }
            }

            foreach (string name in stale)
            {
                mSince.Remove(name);
            }
        }
    }
}
