using System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The run state the queue lanes share: which lane runs (the 0/1 flags are taken with Interlocked), the upload-resume
    /// pass's session counters and first stop reason, the error-log post timer, and the names the lanes report under.
    /// </summary>
    public partial class StorageMgr
    {
        /// <summary>The consumer names the lanes give the quarantine and the worklist (telemetry keys).</summary>
        private const string UploadingResumeConsumer = "uploading-resume";
        private const string UnsavedPatientRetryConsumer = "unsaved-patient-retry";

        /// <summary>The most sent-to-web records one sweep archives, so a large backlog is spread over passes.</summary>
        private const int SentToWebBacklogMaxItemsPerCall = 50;

        // lanes running (1) or not (0)
        private static int sUnsavedPatientRetryRunning;
        private static int sUnsavedDrainRunning;
        private static int sEvidenceNudgeFollowUpScheduled;
        private static int sErrorLogPostFlushRunning;
        private static int sSentToWebBacklogSweptThisSession;
        private static int sUploadingSyncPasses;

        // the unsaved-patient retry lane blocked by sign-in: ticks seen, reported once
        private static int sUnsavedPatientRetryBlockedTicks;
        private static bool sUnsavedPatientRetryBlockedReported;

        // the upload-resume pass of this session
        private static string sUploadingResumeStopReason;
        private static bool sUploadingResumeStopMirrored;
        private static int sUploadingResumeApiAttempts;
        private static bool sUploadingResumeApiCapReported;
        private static int sUploadingResumeRecordsFound;

        /// <summary>Posts the error log again later (one timer, re-armed by each post).</summary>
        private static Timer sErrorLogPostTimer;

        // 1 while the local queue's durability check is clean
        private int mLocalQueueDurabilityCleanFlag;

        // display refreshes queued (1) and when the last activity refresh started
        private int mUnsavedCountRefreshQueued;
        private int mActivityRefreshQueued;
        private long mActivityRefreshLastStartedTicks;
    }
}
