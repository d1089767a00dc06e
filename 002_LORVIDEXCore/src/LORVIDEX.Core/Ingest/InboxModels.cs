namespace LORVIDEX.Core.Ingest
{
    public enum InboxCopyAction
    {
        DeleteSource,
        KeepSource,
        KeepBothRememberCopy,
        KeepBoth,
        DiscardCopyKeepSource
    }

    public enum InboxFileOutcome
    {
        Moved,
        DeleteRetried,
        Gone,
        SettleTimeout,
        CopyFailed,
        CopyFailedDiskFull,
        CopyUnverified,
        DeleteFailed,
        SourceChanged,
        AccessDenied,
        NoDevicePath,
        PairNotConfirmed,
        /// <summary>Left for a later round on purpose (still arriving); waits without counting as a failure.</summary>
        Deferred,
        /// <summary>Not taken (not a capture file); nothing is owed.</summary>
        Skipped,
        /// <summary>Taken in under a new name.</summary>
        Renamed,
        /// <summary>The source changed again while it was copied: tried again after the retry wait.</summary>
        RetryLater
    }

    public enum NoPatientBehavior
    {
        SendToUnsaved,
        HoldForOpenPatient
    }

    public enum NoPatientHoldRule
    {
        None,
        FolderSetting,
        SiteSetting,
        SiteDefault
    }

    public enum QuarantineRecoveryOperation
    {
        None,
        DryRun,
        Execute,

        /// <summary>Hands the quarantined files back to intake as they are.</summary>
        Retry
    }

    public enum ScanModalityKind
    {
        Image,
        Document,
        /// <summary>A scan of a family the cloud's device registry knows (OCT, fundus, visual field, biometry).</summary>
        KnownRegisteredDevice
    }

    public enum UnassignedWebPush
    {
        UseSiteSetting,
        Always,
        Never
    }

    public enum UnsentImageGateState
    {
        Proceed,
        NotYet,
        Held
    }

    public enum UnsentImageVerdict
    {
        Skip,
        Resume,
        Wait
    }

    public enum WorkingFileStaleness
    {
        None,
        Stranded,
        Leftover
    }

    public enum WorkingFileTier
    {
        Today,
        Unknown,
        History
    }
}
