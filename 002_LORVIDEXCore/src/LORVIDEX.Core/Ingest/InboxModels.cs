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
        PairNotConfirmed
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
        Execute
    }

    public enum ScanModalityKind
    {
        Image,
        Document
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
