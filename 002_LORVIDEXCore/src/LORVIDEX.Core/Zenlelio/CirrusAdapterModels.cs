/*
 * Enums tracking Cirrus DICOM handling: per-object frame status, cloud decision, handoff, header,
 * health, indexing, intent role, I/O failure kind, lane, numbers state, outcome and probe answer.
 */
namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>What one DICOM object turned out to be.</summary>
    public enum CirrusFrameStatus
    {
        Unscrambled,
        Plain,
        Stub,
        Empty,
        NoSignature,
        ShortFrame,
        InvalidJp2,
        ReadError
    }

    public enum CirrusCloudDecision
    {
        /// <summary>
        /// UploadAll is member 0, so a default decision reads UploadAll.
        /// </summary>
        UploadAll,
        Skip,
        Unknown,
        NothingToUpload,
        UploadPart
    }

    public enum CirrusHandoffStatus
    {
        /// <summary>
        /// Handed is member 0 and so the default status.
        /// </summary>
        Handed,
        Failed,
        InUse,
        Gone,
        NotStarted
    }

    public enum CirrusHeaderState
    {
        Pending,
        Read,
        Retrying,
        Parked
    }

    public enum CirrusHealthState
    {
        /// <summary>
        /// Starting is member 0, the default health state.
        /// </summary>
        Starting,
        FolderUnreachable,
        NotAllowed,
        ShareNotAnswering,
        ReadingArchive,
        BringingHistory,
        HistoryPaused,
        Watching,
        CannotSave
    }

    internal enum CirrusIndexedAs : byte
    {
        /// <summary>
        /// Backed by byte, so each value takes one byte; the four members are 0 to 3.
        /// </summary>
        None,
        Image,
        Analysis,
        Unrecognized
    }

    public enum CirrusIntentRole
    {
        Upload,
        Analysis,
        Skipped,
        InCloud
    }

    public enum CirrusIoFailureKind
    {
        None,
        InUse,
        NotAnswering,
        Gone,
        NotAllowed,
        Unreachable,
        Other
    }

    public enum CirrusLane
    {
        History,
        Live,
        AnalysisFollowUp
    }

    public enum CirrusNumbersState
    {
        Pending,
        Sent,
        GaveUp
    }

    public enum CirrusOutcome
    {
        None,
        Emitted,
        Handed,
        AlreadyInCloud,
        Skipped,
        Parked,
        Retrying,
        Held,
        Gone
    }

    public enum CirrusProbeAnswer
    {
        /// <summary>
        /// Absent is member 0, so a default answer is Absent rather than Unknown.
        /// </summary>
        Absent,
        Present,
        Unknown
    }
}
