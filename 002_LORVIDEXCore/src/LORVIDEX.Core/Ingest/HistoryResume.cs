using System;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>The pauses of a history (older-exam) working pass while today's captures are saved first.</summary>
    public static class HistoryResume
    {
        /// <summary>How long a quiet (resume) history save waits at most for today's work to pass.</summary>
        public const int QuietPauseSeconds = 60;

        /// <summary>The wait between two checks of today's work while a straggler keeps the history pass paused.</summary>
        public const int StragglerQuietRoundDelayMs = 500;
    }

    /// <summary>The telemetry names of the history pause.</summary>
    public static class HistoryResumeTelemetry
    {
        /// <summary>Event: one step of a quiet history pause (armed, cleared, roused).</summary>
        public const string HistoryResumeProbe = "HistoryResumeProbe";

        /// <summary>Event: the history pause as a whole.</summary>
        public const string Event = "HistoryResume";

        /// <summary>The failure reported when the pause reached its hard cap: today's work never let the history pass go on.</summary>
        public static readonly Exception InvariantBreakIllegalState =
            new InvalidOperationException("InvariantBreakIllegalState: the history pass stayed paused for today's work until its hard cap.");
    }
}
