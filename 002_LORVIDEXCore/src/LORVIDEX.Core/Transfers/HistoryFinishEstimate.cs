using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>One reading of how many rows had come, and when.</summary>
    public sealed class HistoryRateSample
    {
        public HistoryRateSample(long utcTicks, int came)
        {
            UtcTicks = utcTicks;
            Came = came;
        }

        public long UtcTicks { get; }
        public int Came { get; }
    }

    /// <summary>
    /// When a running history transfer will be done, estimated from the rate over its recent samples, and said in words.
    /// </summary>
    public static class HistoryFinishEstimate
    {
        public const string StateComplete = "complete";
        public const string StateNothingWaiting = "nothing-waiting";
        public const string StateEstimated = "estimated";
        public const string StateMeasuring = "measuring";

        /// <summary>How far back the recent rate looks.</summary>
        public static readonly TimeSpan RecentWindow = TimeSpan.FromHours(1);

        private const int MaxSamples = 60;

        /// <summary>
        /// Adds the record's reading to the samples of the same pass (<paramref name="olderStartedUtcTicks"/> equal to
        /// its start), keeps those within <see cref="RecentWindow"/>, and sets the record's recent rate, finish and
        /// estimate state from them. Without a rate, a prior finish of the same pass that is still ahead stands.
        /// Returns the samples to keep.
        /// </summary>
        public static IList<HistoryRateSample> Update(HistoryTransferRecord record, IList<HistoryRateSample> olderSamples,
            long olderStartedUtcTicks, long heldFinishUtcTicks)
        {
            var samples = new List<HistoryRateSample>();
            if (record == null) return samples;
            bool samePass = olderStartedUtcTicks == record.StartedUtcTicks;
            if (samePass && olderSamples != null)
                foreach (HistoryRateSample sample in olderSamples)
                    if (sample != null && sample.UtcTicks < record.NowUtcTicks
                        && sample.UtcTicks >= record.NowUtcTicks - RecentWindow.Ticks)
                        samples.Add(sample);
            if (record.NowUtcTicks > 0) samples.Add(new HistoryRateSample(record.NowUtcTicks, record.Came));
            if (samples.Count > MaxSamples) samples.RemoveRange(0, samples.Count - MaxSamples);

            record.RecentRatePerMinute = 0d;
            if (samples.Count >= 2)
            {
                HistoryRateSample first = samples[0];
                HistoryRateSample last = samples[samples.Count - 1];
                double minutes = TimeSpan.FromTicks(last.UtcTicks - first.UtcTicks).TotalMinutes;
                if (minutes > 0) record.RecentRatePerMinute = Math.Max(0d, (last.Came - first.Came) / minutes);
            }

            if (record.IsComplete)
            {
                record.EstimateState = StateComplete;
            }
            else if (record.Pending <= 0)
            {
                record.EstimateState = StateNothingWaiting;
            }
            else if (record.RecentRatePerMinute > 0)
            {
                record.EstimateState = StateEstimated;
                record.FinishUtcTicks = record.NowUtcTicks + (long)(record.Pending / record.RecentRatePerMinute * TimeSpan.TicksPerMinute);
            }
            else
            {
                record.EstimateState = StateMeasuring;
                if (record.FinishUtcTicks <= 0 && samePass && heldFinishUtcTicks > record.NowUtcTicks)
                    record.FinishUtcTicks = heldFinishUtcTicks;
            }
            return samples;
        }

        /// <summary>"done about 5:30 PM" for a running transfer with a finish; otherwise empty.</summary>
        public static string Words(HistoryTransferRecord record, long asOfUtcTicks, TimeSpan localOffset, bool liveFirst)
        {
            if (record == null || record.IsComplete || record.Pending <= 0 || record.FinishUtcTicks <= 0) return string.Empty;
            return "done about " + When(record.FinishUtcTicks, asOfUtcTicks, localOffset);
        }

        /// <summary>The average speed in words, e.g. "About 120 images a minute"; empty before one is measured.</summary>
        public static string RateWords(HistoryTransferRecord record)
        {
            double rate = record == null ? 0d : record.RatePerMinute;
            if (rate <= 0) return string.Empty;
            if (rate >= 1)
                return "About " + Math.Round(rate, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture) + " images a minute";
            return "About " + Math.Max(1d, Math.Round(rate * 60, MidpointRounding.AwayFromZero)).ToString("N0", CultureInfo.InvariantCulture) + " images an hour";
        }

        /// <summary>
        /// A finish in the PC's clock, as near as it is: "5:30 PM" today, "tomorrow 9:15 AM", "Fri 9:15 AM" within the
        /// week, else "Jun 3, 9:15 AM".
        /// </summary>
        public static string When(long finishUtcTicks, long asOfUtcTicks, TimeSpan localOffset)
        {
            if (finishUtcTicks <= 0) return string.Empty;
            DateTime finish = new DateTime(finishUtcTicks, DateTimeKind.Utc).Add(localOffset);
            DateTime now = new DateTime(Math.Max(0L, asOfUtcTicks), DateTimeKind.Utc).Add(localOffset);
            int days = (finish.Date - now.Date).Days;
            string time = finish.ToString("h:mm tt", CultureInfo.InvariantCulture);
            if (days <= 0) return time;
            if (days == 1) return "tomorrow " + time;
            if (days < 7) return finish.ToString("ddd ", CultureInfo.InvariantCulture) + time;
            return finish.ToString("MMM d, ", CultureInfo.InvariantCulture) + time;
        }
    }
}
