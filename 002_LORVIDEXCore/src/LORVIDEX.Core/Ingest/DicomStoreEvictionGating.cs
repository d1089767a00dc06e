using System;

namespace LORVIDEX.Core.Ingest
{
    // When a disk-retention run earns an event, and how often. Dry runs are
    // always reported; evictions, failures and quiet pressure runs are spaced
    // so back-to-back runs do not flood the event table.

    public sealed class DicomStoreEvictionEventGate
    {
        public static readonly TimeSpan EvictedSpacing = TimeSpan.FromHours(1);
        public static readonly TimeSpan FailureSpacing = TimeSpan.FromHours(1);
        public static readonly TimeSpan QuietSpacing = TimeSpan.FromHours(6);
        private long mLastEvictedTicks = -1L;
        private long mLastFailureTicks = -1L;
        private long mLastQuietTicks = -1L;
        public static DicomStoreEvictionEventKind Classify(
            bool triggerActive, int filesFreed, int failures, bool dryRun)
        {
            // A trigger that is active but freed nothing and failed nothing is
            // a quiet run; no trigger and no work is no event at all.
            if (dryRun) return DicomStoreEvictionEventKind.DryRun;
            if (filesFreed > 0) return DicomStoreEvictionEventKind.Evicted;
            if (failures > 0) return DicomStoreEvictionEventKind.Failed;
            return !triggerActive ? DicomStoreEvictionEventKind.None : DicomStoreEvictionEventKind.Quiet;
        }

        // Spacing per kind.
        public bool ShouldSend(
            DicomStoreEvictionEventKind kind, bool firstRunOfLowEpisode, long nowTicks)
        {
            switch (kind)
            {
                case DicomStoreEvictionEventKind.DryRun:
                    // Operator-initiated - always shown, never spaced.
                    return true;
                case DicomStoreEvictionEventKind.Evicted:
                    // The first eviction of a low-disk episode is always a
                    // milestone; after that at most one per EvictedSpacing.
                    if (firstRunOfLowEpisode)
                    {
                        mLastEvictedTicks = nowTicks;
                        return true;
                    }
                    return Due(ref mLastEvictedTicks, EvictedSpacing, nowTicks);
                case DicomStoreEvictionEventKind.Failed:
                    return Due(ref mLastFailureTicks, FailureSpacing, nowTicks);
                case DicomStoreEvictionEventKind.Quiet:
                    // Pressure with no work is reported at most once per QuietSpacing.
                    return Due(ref mLastQuietTicks, QuietSpacing, nowTicks);
                default:
                    return false;
            }
        }

        private static bool Due(ref long lastTicks, TimeSpan spacing, long nowTicks)
        {
            if (lastTicks >= 0L && nowTicks - lastTicks < spacing.Ticks) return false;
            lastTicks = nowTicks;
            return true;
        }
    }

    // The retry guard for a failing run: after three failures in a row the
    // host stops the run instead of failing every ten minutes forever
    // (migration 029.3). Pure state; the host holds the instance.

    public sealed class DicomStoreEvictionFailureTracker
    {
        public const int MaxConsecutiveFailures = 3;

        public int Consecutive { get; private set; }
        public int Total { get; private set; }

        // Records the failure; true when the run has now
        // failed MaxConsecutiveFailures times in a row.
        public bool OnFailure()
        {
            Consecutive++;
            Total++;
            return Consecutive >= MaxConsecutiveFailures;
        }

        public void OnSuccess()
        {
            Consecutive = 0;
        }
    }
}
