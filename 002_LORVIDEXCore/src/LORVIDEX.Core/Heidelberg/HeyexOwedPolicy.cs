using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// TB-ING.12 which per-SID decisions are owed a re-read and how long an owed decision waits
    /// between read attempts. A reader that is legitimately busy elsewhere (`duplicate`) and the
    /// legacy-twin refusals are not owed. LORVIDEX.Core, no Windows dependency.
    /// </summary>
    public static class HeyexOwedPolicy
    {
        /// <summary>Readers one owed sweep is meant to spend.</summary>
        public const int DefaultOwedBudgetPerPoll = 4;

        /// <summary>
        /// TB-ING.18 the owed ladder's first and last rungs, taken from <see cref="Ingest.OwedBackoff"/>,
        /// the one source of truth for the backoff.
        /// </summary>
        public static readonly TimeSpan FirstRetry = Ingest.OwedBackoff.First;
        public static readonly TimeSpan MaxRetry = Ingest.OwedBackoff.Max;

        /// <summary>
        /// True when a decision means "not decided yet": every failed outcome, and every skipped
        /// outcome except `duplicate` (the reader legitimately busy elsewhere) and the legacy-twin
        /// reasons.
        /// </summary>
        public static bool IsOwed(HeyexLedgerOutcome outcome, string reason)
        {
            if (outcome == HeyexLedgerOutcome.Failed) return true;
            if (outcome != HeyexLedgerOutcome.Skipped) return false;
            if (string.Equals(reason, "duplicate", StringComparison.Ordinal)) return false;

            // TB-ING.14: the legacy-twin refusals are not owed.
            if (HeyexTwinSeriesPolicy.TryParseTwinReason(reason, out _)) return false;
            return true;
        }

        public static bool IsOwed(HeyexLedgerRow row)
        {
            return row != null && IsOwed(row.Outcome, row.Reason);
        }

        /// <summary>
        /// True for verdicts read out of acquisition.sdb content (`notOct`, `notImage`, `unreadable`):
        /// the ones a newer reader can revise (TB-ING.18).
        /// </summary>
        public static bool IsContentVerdict(string reason)
        {
            return string.Equals(reason, "notOct", StringComparison.Ordinal)
                || string.Equals(reason, "notImage", StringComparison.Ordinal)
                || string.Equals(reason, "unreadable", StringComparison.Ordinal);
        }

        /// <summary>Backoff before the next attempt after `attempts` unsuccessful ones.</summary>
        public static TimeSpan RetryDelay(int attempts)
        {
            return Ingest.OwedBackoff.Delay(attempts);
        }

        /// <summary>True when an owed row's next retry moment has been reached (TB-ING.18).</summary>
        public static bool IsDue(HeyexLedgerRow row, long nowUtcTicks)
        {
            return IsOwed(row) && nowUtcTicks >= row.NextRetryUtcTicks;
        }

        /// <summary>
        /// TB-ING.18 whether a due owed content verdict can be re-affirmed without re-reading the
        /// body: it was refused for content, it was decided under the current build, and the
        /// acquisition.sdb is unchanged since (size and last write matching, at least one of them
        /// known). LORVIDEX.Core, no Windows dependency.
        /// </summary>
        public static bool RetryCanSkipRead(HeyexLedgerRow row, long sizeNow, long lastWriteUtcTicksNow, string currentBuild)
        {
            if (row == null || !IsContentVerdict(row.Reason)) return false;
            if (string.IsNullOrEmpty(currentBuild) || !string.Equals(row.DecidedBuild, currentBuild, StringComparison.Ordinal))
                return false;
            if (sizeNow <= 0 && lastWriteUtcTicksNow <= 0) return false;
            return row.SdbSizeBytes == sizeNow && row.SdbLastWriteUtcTicks == lastWriteUtcTicksNow;
        }
    }
}
