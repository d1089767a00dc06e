namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// A candidate may receive recovery work only when its own explicit evidence
    /// says it was valid. A missing candidate intentionally ranks above an invalid
    /// one: an already replaced file must not be laundered back through the backup.
    /// </summary>
    public enum PendingTrialRegistryCandidateState
    {
        Absent = 0,
        Invalid = 1,
        Valid = 2
    }

    /// <summary>Where the recovered content came from; none means no Trial work exists.</summary>
    public enum PendingTrialRegistryRecoverySource
    {
        None = 0,
        Primary = 1,
        Backup = 2,
        Temp = 3,
        NewEmpty = 4
    }

    /// <summary>The lifecycle point recorded in one durable Trial work item.</summary>
    public enum PendingTrialWorkState
    {
        Pending = 0,
        Resolving = 1,
        NeedsReview = 2
    }
}
