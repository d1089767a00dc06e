using System;

namespace LORVIDEX.Core.Hosting
{
    /// <summary>
    /// Classifies the age of the agent's last recorded status capture, so a status line can
    /// carry a freshness marker once the capture is older than the threshold.
    /// Pure function of (capturedAtUtc, now); no IO.
    /// </summary>
    public static class AgentStatusFreshness
    {
        /// <summary>
        /// Captures older than this read as stale.
        /// </summary>
        public static readonly TimeSpan StaleThreshold = TimeSpan.FromMinutes(15);

        public static AgentStatusFreshnessState Classify(DateTimeOffset? capturedAtUtc, DateTimeOffset nowUtc)
        {
            if (!capturedAtUtc.HasValue) return AgentStatusFreshnessState.Missing;
            return Age(capturedAtUtc.Value, nowUtc) > StaleThreshold
                ? AgentStatusFreshnessState.Stale
                : AgentStatusFreshnessState.Fresh;
        }

        /// <summary>
        /// <paramref name="nowUtc"/> - <paramref name="capturedAtUtc"/> (normalized to UTC), clamped
        /// at zero so a recorded capture ahead of the local clock (skew) never reads stale.
        /// </summary>
        public static TimeSpan Age(DateTimeOffset capturedAtUtc, DateTimeOffset nowUtc)
        {
            var age = nowUtc - capturedAtUtc.ToUniversalTime();
            return age < TimeSpan.Zero ? TimeSpan.Zero : age;
        }
    }
}
