/*
 * Enums for DICOM store eviction: the event kind, what triggered it, the per-file verdict and the
 * action taken on an orphan.
 */
namespace LORVIDEX.Core.Ingest
{
    public enum DicomStoreEvictionEventKind
    {
        None,
        Evicted,
        DryRun,
        Failed,
        Quiet
    }

    public enum DicomStoreEvictionTrigger
    {
        None,
        OverCap,
        DiskLow,
        Aged
    }

    /// <summary>Whether one stored DICOM file may be evicted, and if not, why.</summary>
    public enum DicomStoreEvictionVerdict
    {
        /// <summary>
        /// Evictable is member 0, so an unassigned verdict reads as Evictable.
        /// </summary>
        Evictable,
        NotRetained,
        OtherSourceKind,
        NoAppImageId,
        CloudOriginalNotConfirmed,
        TooYoung,
        ReceivedTimeUnreadable,
        StorageCommitmentReference,
        SharedSopRecoveryJournal,
        UnexpectedFilePath,
        NonConformantSop,
        SkippedThisSession,
        RecentlyRestoredForCommitment
    }

    public enum DicomStoreOrphanAction
    {
        /// <summary>
        /// DeleteFile is member 0 and so the default action.
        /// </summary>
        DeleteFile,
        RecordDeleted,
        Forget,
        KeepFile
    }
}
