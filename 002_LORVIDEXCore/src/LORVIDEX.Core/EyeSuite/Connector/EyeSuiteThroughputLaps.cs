/*
 * Connector threads feed hand-overs, drip stops, empty lanes and Working listing timings into
 * running totals under one lock. TakeMetrics turns those totals into a name-keyed snapshot of
 * doubles and then zeroes everything, so each snapshot covers only the interval since the previous
 * take. Averages are computed at take time from each total and its count, and every stop reason
 * seen in the interval gets its own key through StopCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The connector's rhythm between two status messages: how many files were handed over and how each
    /// send spent its time, how often the historical drip stopped and for what reason, and what the
    /// Working listings cost. Taking the metrics resets them.
    /// </summary>
    public sealed class EyeSuiteThroughputLaps
    {
        /// <summary>
        /// Every method that reads or writes the counters below takes this lock, so concurrent adds
        /// and a take never interleave.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// Holds only reasons seen since the last take, so a reason missing from the metrics means
        /// zero stops.
        /// </summary>
        private readonly Dictionary<EyeSuiteDripStopReason, long> mStops = new Dictionary<EyeSuiteDripStopReason, long>();
        private long mHandOvers;
        private long mDripHandOvers;
        private long mSendMs;
        private long mSendMaxMs;
        private long mCloudMs;
        private long mPdfMs;
        private long mHandOverMs;
        private long mDripLaneEmpty;
        private long mWorkingListings;
        private long mWorkingListingMs;
        private long mWorkingListingMaxMs;

        public void AddHandOver(long sendMs, long cloudMs, long pdfMs, long handOverMs, bool byDrip)
        {
            lock (mLock)
            {
                mHandOvers += 1;
                if (byDrip) mDripHandOvers += 1;
                // Negative durations add nothing to the totals.
                mSendMs += Math.Max(0L, sendMs);
                // The max uses the raw value, but because it restarts at 0 after each take, a
                // negative sendMs such as -5 never pulls it below 0.
                mSendMaxMs = Math.Max(mSendMaxMs, sendMs);
                mCloudMs += Math.Max(0L, cloudMs);
                mPdfMs += Math.Max(0L, pdfMs);
                mHandOverMs += Math.Max(0L, handOverMs);
            }
        }

        public void AddLaneEmpty() { lock (mLock) { mDripLaneEmpty += 1; } }

        /// <summary>
        /// Uses the same clamp-and-max pattern as AddHandOver, counting each listing once.
        /// </summary>
        public void AddWorkingListing(long ms) { lock (mLock) { mWorkingListings += 1; mWorkingListingMs += Math.Max(0L, ms); mWorkingListingMaxMs = Math.Max(mWorkingListingMaxMs, ms); } }

        public void AddStop(EyeSuiteDripStopReason reason)
        {
            lock (mLock)
            {
                long count;
                // For a reason not yet seen, TryGetValue leaves count at 0, so the first stop
                // stores 1.
                mStops.TryGetValue(reason, out count);
                mStops[reason] = count + 1L;
            }
        }

        public IReadOnlyDictionary<string, double> TakeMetrics()
        {
            lock (mLock)
            {
                // Averages round to one decimal: three hand-overs totalling 1000 ms report
                // sendMsAvg 333.3.
                var metrics = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    { "handOvers", mHandOvers },
                    { "dripHandOvers", mDripHandOvers },
                    { "sendMsAvg", Average(mSendMs, mHandOvers) },
                    { "sendMsMax", mSendMaxMs },
                    { "cloudMsAvg", Average(mCloudMs, mHandOvers) },
                    { "pdfMsAvg", Average(mPdfMs, mHandOvers) },
                    { "handOverMsAvg", Average(mHandOverMs, mHandOvers) },
                    { "dripLaneEmpty", mDripLaneEmpty },
                    { "workingListings", mWorkingListings },
                    { "workingListMsAvg", Average(mWorkingListingMs, mWorkingListings) },
                    { "workingListMsMax", mWorkingListingMaxMs }
                };
                // Stop keys come after the fixed keys, and the indexer assignment cannot throw on
                // duplicates; NoTimeLeft recorded twice yields dripStop_noTime = 2.
                foreach (var pair in mStops) metrics["dripStop_" + StopCode(pair.Key)] = pair.Value;
                // Resetting inside the same lock that built the snapshot means no add can land
                // between the read and the reset and be lost.
                mHandOvers = 0L;
                mDripHandOvers = 0L;
                mSendMs = 0L;
                mSendMaxMs = 0L;
                mCloudMs = 0L;
                mPdfMs = 0L;
                mHandOverMs = 0L;
                mDripLaneEmpty = 0L;
                mWorkingListings = 0L;
                mWorkingListingMs = 0L;
                mWorkingListingMaxMs = 0L;
                mStops.Clear();
                return metrics;
            }
        }

        /// <summary>
        /// Why a round of the drip stopped, in the lap vocabulary.
        /// </summary>
        public static string StopCode(EyeSuiteDripStopReason reason)
        {
            // Reasons without a named case fall back to their integer value, so they still get a
            // distinct key.
            switch (reason)
            {
                case EyeSuiteDripStopReason.TodayWaiting: return "today";
                case EyeSuiteDripStopReason.ManualWaiting: return "manual";
                case EyeSuiteDripStopReason.NoHistoryLeft: return "noHistory";
                case EyeSuiteDripStopReason.LiveRecently: return "liveRecently";
                case EyeSuiteDripStopReason.OtherWorkWaiting: return "otherWork";
                case EyeSuiteDripStopReason.WorkingUnknown: return "workingUnknown";
                case EyeSuiteDripStopReason.NoTimeLeft: return "noTime";
                case EyeSuiteDripStopReason.AttemptsUsed: return "attempts";
                default: return ((int)reason).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A zero count reports 0.0 instead of dividing by zero.
        /// </summary>
        private static double Average(long total, long count) => count > 0 ? Math.Round((double)total / count, 1) : 0.0;
    }
}
