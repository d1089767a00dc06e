using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The Optos cohort's attach/baseline decision: capture cutoff and same-store sampling.
    /// </summary>
    /// <remarks>
    /// <see cref="LooksLikeSameStore"/> asks whether the previous ledger still describes the
    /// store being scanned at all.
    /// </remarks>
    public static class OptosLocalBaselinePolicy
    {
        /// <summary>
        /// Tolerance before the cutoff: files captured within it are not treated as baseline.
        /// </summary>
        public static readonly TimeSpan Grace = TimeSpan.FromMinutes(5.0);

        /// <summary>
        /// False: baselining keeps the watch-began watermark as its criterion. Kept as a
        /// switch so the first-watch-moment behavior can be restored.
        /// </summary>
        public static bool UseFirstWatchMoment { get; } = false;

        /// <summary>
        /// The cutoff: <paramref name="watchBeganUtcTicks"/> when it is set and not later than
        /// <paramref name="startUtcTicks"/>; otherwise the process start.
        /// </summary>
        public static long CutoffUtcTicks(long startUtcTicks, long watchBeganUtcTicks)
        {
            return watchBeganUtcTicks > 0L && watchBeganUtcTicks <= startUtcTicks
                ? watchBeganUtcTicks
                : startUtcTicks;
        }

        /// <summary>
        /// Whether a capture is baseline: an already-ledgered path never is; any other path
        /// is baseline when it was captured before the cutoff minus <see cref="Grace"/>.
        /// </summary>
        public static bool IsBaselineAtCapture(
            long capturedUtcTicks,
            long cutoffUtcTicks,
            bool ledgered)
        {
            return !ledgered && capturedUtcTicks < cutoffUtcTicks - Grace.Ticks;
        }

        /// <summary>How many previous ledger names the identity check samples at most.</summary>
        public const int SameStoreSample = 200;

        /// <summary>
        /// Whether a previous ledger's names still describe the store being scanned: at least
        /// half of the sampled names must appear in the listing. Only names go in — sizes and
        /// times do not define identity. A missing or empty previous ledger answers false.
        /// </summary>
        public static bool LooksLikeSameStore(
            ICollection<string> previousLedgerNames,
            ISet<string> listingNames)
        {
            if (previousLedgerNames == null || listingNames == null || previousLedgerNames.Count == 0)
                return false;
            int sampled = 0;
            int matched = 0;
            foreach (string path in previousLedgerNames)
            {
                if (sampled >= SameStoreSample)
                    break;
                sampled++;
                if (path != null && listingNames.Contains(path))
                    matched++;
            }
            return matched * 2 >= sampled;
        }
    }
}
