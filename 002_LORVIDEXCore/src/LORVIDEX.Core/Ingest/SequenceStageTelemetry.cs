using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>Running timings of the capture pipeline's stages (count, total and longest), kept in memory for the diagnostics.</summary>
    public static class SequenceStageTelemetry
    {
        /// <summary>Stage: one working-folder file, from its settle wait to its hand-off.</summary>
        public const string WorkingFileProcessingMs = "working-file-processing";

        public sealed class StageTiming
        {
            public long Count { get; internal set; }
            public double TotalSeconds { get; internal set; }
            public double LongestSeconds { get; internal set; }
        }

        private static readonly object sLock = new object();
        private static readonly Dictionary<string, StageTiming> sStages = new Dictionary<string, StageTiming>(StringComparer.Ordinal);

        /// <summary>Adds one run of <paramref name="stage"/> that took <paramref name="seconds"/>; negative or non-finite values are ignored.</summary>
        public static void RecordSeconds(string stage, double seconds)
        {
            if (string.IsNullOrEmpty(stage) || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            {
                return;
            }
            lock (sLock)
            {
                if (!sStages.TryGetValue(stage, out StageTiming timing))
                {
                    timing = new StageTiming();
                    sStages[stage] = timing;
                }
                timing.Count++;
                timing.TotalSeconds += seconds;
                timing.LongestSeconds = Math.Max(timing.LongestSeconds, seconds);
            }
        }

        /// <summary>A copy of one stage's timings; null when the stage never ran.</summary>
        public static StageTiming Snapshot(string stage)
        {
            lock (sLock)
            {
                return stage != null && sStages.TryGetValue(stage, out StageTiming timing)
                    ? new StageTiming { Count = timing.Count, TotalSeconds = timing.TotalSeconds, LongestSeconds = timing.LongestSeconds }
                    : null;
            }
        }
    }
}
