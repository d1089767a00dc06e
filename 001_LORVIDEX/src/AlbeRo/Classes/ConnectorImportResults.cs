namespace AlbeRo.Classes
{
    /// <summary>What became of one HEYEX series the settings page asked to import.</summary>
    public enum HeyexImportResult
    {
        Imported,
        AlreadyImported,
        Held,
        Skipped,
        NotFound,
        Failed
    }

    /// <summary>What became of one Optos Advance visit the settings page asked to import.</summary>
    public enum OptosAdvanceImportResult
    {
        Imported,
        AlreadyImported,
        Skipped,
        NotOnThisPc,
        Failed
    }

    /// <summary>What became of one IMAGEnet 5 image the settings page asked to import.</summary>
    public enum ImageNet5ImportResult
    {
        Imported,
        AlreadyImported,
        MissingFile,
        NeedsGrant,
        DecodeFailed,
        Failed,
        Held
    }

    /// <summary>Which HEYEX store a root holds: HEYEX 1's database and patient folders, or HEYEX 2's ImagePool.</summary>
    public enum HeyexStoreKind
    {
        Heyex,
        ImagePool
    }

    /// <summary>Whether an IMAGEnet 5 image's file can be reached from this PC.</summary>
    public enum ImageNet5Reachability
    {
        Reachable,
        NoLocation,
        NeedsGrant,
        Missing,
        MissingInArchive,
        InArchiveNoFolder,
        ArchiveFolderUnreadable
    }

    /// <summary>Why IMAGEnet 5's SQL Server could not be used.</summary>
    public enum ImageNet5SqlFailureCategory
    {
        Other,
        Unreachable,
        InstanceNotResolved,
        LoginFailed
    }

    /// <summary>How one IMAGEnet 5 storage root is reached.</summary>
    public enum ImageNet5RootState
    {
        Direct,
        Granted,
        NeedsGrant,
        Failed
    }

    /// <summary>Whether an IMAGEnet 5 image's patient and image are already in the cloud.</summary>
    public enum ImageNet5CloudPresence
    {
        Checking,
        Present,
        Absent,
        NoMrn,
        PatientNotFound,
        PatientAmbiguous,
        ExportOnly,
        Failed
    }

    /// <summary>The kind of an IMAGEnet 5 browse row.</summary>
    public enum ImageNet5BrowseItemKind
    {
        Photo,
        Oct
    }

    /// <summary>Where one CellChek report line stands.</summary>
    public enum CellChekReportLineStatus
    {
        Waiting,
        WaitingForPictures,
        WaitingForAnalysis,
        Settling,
        Saving,
        Sent,
        SentNewResults,
        InCloud,
        OlderThanChoice,
        HeldBack,
        Problem
    }
}
