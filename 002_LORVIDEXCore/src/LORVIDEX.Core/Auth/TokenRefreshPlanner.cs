/*
 * Plans refresh timing in two ways. One is a delay aimed at five minutes before token expiry,
 * clamped to between five seconds and twelve hours. The other is a stepped back-off indexed by the
 * number of consecutive failures.
 */
namespace LORVIDEX.Core.Auth
{
    using System;

    public static class TokenRefreshPlanner
    {
        public static readonly TimeSpan DefaultLeadTime = TimeSpan.FromMinutes(5);

        public static readonly TimeSpan MinimumDelay = TimeSpan.FromSeconds(5);

        public static readonly TimeSpan MaximumDelay = TimeSpan.FromHours(12);

        private static readonly TimeSpan[] TransientRetryDelays =
        {
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15)
        };

        /// <summary>
        /// Subtracts the lead time from the time left, then clamps. Expiry in 60 min gives 55 min.
        /// Expiry in 3 min, or already past, goes negative and is raised to 5 s. Expiry in 24 h is
        /// capped at 12 h. DateTime subtraction ignores Kind, so both arguments must be UTC.
        /// </summary>
        public static TimeSpan GetDelayUntilRefresh(DateTime expirationUtc, DateTime nowUtc)
        {
            var refreshAt = expirationUtc - nowUtc - DefaultLeadTime;
            if (refreshAt < MinimumDelay)
            {
                return MinimumDelay;
            }

            return refreshAt > MaximumDelay ? MaximumDelay : refreshAt;
        }

        public static TimeSpan GetTransientRetryDelay(int consecutiveFailures)
        {
            // Negative counts act as 0. A count of 0 gives 2 min, 1 gives 5 min, and 2 or more
            // stay at 15 min.
            var index = consecutiveFailures < 0 ? 0 : consecutiveFailures;

            return index < TransientRetryDelays.Length ? TransientRetryDelays[index] : TransientRetryDelays[TransientRetryDelays.Length - 1];
        }
    }
}
