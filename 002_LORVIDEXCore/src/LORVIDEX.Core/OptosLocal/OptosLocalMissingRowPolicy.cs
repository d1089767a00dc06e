using System;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>When a file the database names but the disk lacks is looked for again.</summary>
    public static class OptosLocalMissingRowPolicy
    {
        /// <summary>A missing file is looked for again at most this often.</summary>
        public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(10);

        /// <summary>Whether to look again: never looked, or the last look is at least <see cref="RecheckInterval"/> old.</summary>
        public static bool ShouldProbe(long firstMissingUtcTicks, long lastProbeUtcTicks, long nowUtcTicks)
        {
            return lastProbeUtcTicks <= 0 || nowUtcTicks - lastProbeUtcTicks >= RecheckInterval.Ticks;
        }
    }
}
