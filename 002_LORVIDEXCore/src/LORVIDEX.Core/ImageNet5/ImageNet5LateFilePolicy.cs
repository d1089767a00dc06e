using System;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Decides whether a scan whose file has not been found yet should be waited on: a fresh,
    /// non-backfill scan is retried for a few minutes, then the absence is accepted.
    /// </summary>
    public static class ImageNet5LateFilePolicy
    {
        public static readonly TimeSpan HoldWindow = TimeSpan.FromMinutes(10);

        public static readonly TimeSpan FreshScanWindow = TimeSpan.FromHours(2);

        /// <param name="isBackfill">
        /// A backfill row is history, so it is never treated as a late arrival.
        /// </param>
        /// <param name="scanLocal">The scan time in the site local clock, or null when
        /// it is unknown.</param>
        /// <param name="nowLocal">Now in that same clock.</param>
        /// <param name="firstSeenUtc">When this process first saw the scan.</param>
        /// <param name="nowUtc">Now.</param>
        public static bool ShouldHold(bool isBackfill, DateTime? scanLocal, DateTime nowLocal, DateTime firstSeenUtc, DateTime nowUtc)
        {
            if (isBackfill || !scanLocal.HasValue)
            {
                return false;
            }

            var age = nowLocal - scanLocal.Value;
            if (age < -FreshScanWindow || age > FreshScanWindow)
            {
                return false;
            }

            var waiting = nowUtc - firstSeenUtc;
            return waiting >= TimeSpan.Zero && waiting < HoldWindow;
        }
    }
}
