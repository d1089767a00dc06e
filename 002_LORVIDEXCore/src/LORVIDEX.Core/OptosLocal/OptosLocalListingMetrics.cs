using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The store listings of one telemetry window: how many succeeded and failed, their time and the files they
    /// listed, by listing mode. Not thread-safe on its own; the connector locks the window around it.
    /// </summary>
    public sealed class OptosLocalListingMetrics
    {
        private readonly Dictionary<string, int> mByMode = new Dictionary<string, int>(StringComparer.Ordinal);
        private int mSucceeded;
        private int mFailed;
        private long mTotalMs;
        private long mMaxMs;
        private int mLastFiles = -1;

        public void RecordSuccess(long elapsedMs, int files, string mode)
        {
            mSucceeded++;
            mTotalMs += Math.Max(0L, elapsedMs);
            mMaxMs = Math.Max(mMaxMs, elapsedMs);
            mLastFiles = files;
            string key = string.IsNullOrEmpty(mode) ? "unknown" : mode;
            int count;
            mByMode.TryGetValue(key, out count);
            mByMode[key] = count + 1;
        }

        public void RecordFailure()
        {
            mFailed++;
        }

        /// <summary>Keys are "listing" plus the measure; per mode "listingMode" plus the mode.</summary>
        public Dictionary<string, double> Snapshot()
        {
            var snapshot = new Dictionary<string, double>
            {
                { "listingCount", mSucceeded },
                { "listingFailures", mFailed },
                { "listingTotalMs", mTotalMs },
                { "listingMaxMs", mMaxMs },
                { "listingLastFiles", mLastFiles }
            };
            foreach (KeyValuePair<string, int> mode in mByMode)
                snapshot["listingMode" + mode.Key] = mode.Value;
            return snapshot;
        }

        public void Reset()
        {
            mByMode.Clear();
            mSucceeded = 0;
            mFailed = 0;
            mTotalMs = 0;
            mMaxMs = 0;
            mLastFiles = -1;
        }
    }
}
