namespace LORVIDEX.Core.Updates
{
    /// <summary>
    /// Why a scheduled update did not install on a dispatcher run. Precedence is the
    /// order of this enum: None means nothing blocked it yet.
    /// </summary>
    public enum ScheduledUpdateBlockReason
    {
        None = 0,
        UpdaterOff,
        NotifyOnlyMode,
        NoRelauncher,
        Snoozed,
        OutsideApplyWindow,
        ApplyBackoff,
        DicomReceiveInFlight,
        UploadInFlight,
        IngestPassActive,
        IngestRecentlyActive,
        TrialDrainInFlight,
        TrialQueuePending,
        UserRecentlyActive
    }

    /// <summary>How scheduled updates are handled on this install.</summary>
    public enum ScheduledUpdateMode
    {
        Auto,
        NotifyOnly,
        Off
    }
}
