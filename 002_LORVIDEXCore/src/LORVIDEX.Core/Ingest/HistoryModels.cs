/*
 * Enums for history status: disk space level, pause reason, per-source state and the overall
 * status kind.
 */
namespace LORVIDEX.Core.Ingest
{
    public enum DiskSpaceLevel
    {
        /// <summary>
        /// Unknown is member 0, so a default level is Unknown rather than Ok.
        /// </summary>
        Unknown,
        Ok,
        Low
    }

    public enum HistoryPauseReason
    {
        None,
        LiveFirst,
        Disk,
        Uploads,
        Offline,
        Update
    }

    public enum HistorySourceState
    {
        Counting,
        Bringing,
        Paused,
        Done,
        Unknown,
        FinishedBeforeRestart
    }

    public enum HistoryStatusKind
    {
        Quiet,
        Moving,
        Waiting,
        Paused,
        Stuck,
        Clear,
        AllCaughtUp
    }
}
