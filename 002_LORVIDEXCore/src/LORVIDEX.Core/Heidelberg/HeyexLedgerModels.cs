namespace LORVIDEX.Core.Heidelberg
{
    public enum HeyexLedgerOutcome
    {
        Baseline,
        Converted,
        Skipped,
        Failed,
    }

    public enum HeyexOwedChange
    {
        BecameOwed,
        Saved,
        AlreadyIn,

        /// <summary>An owed scan was skipped: it left the import window and is owed no more.</summary>
        LeftWindow,
    }

    public enum HeyexSettleState
    {
        Ready,
        WaitingForSizeStable,
        WaitingForEdbQuiet,
        Expired,
        WaitingForContent,
        InUseByHeyex,
    }

    public enum HeyexTwinLane
    {
        Live,
        History,
        Manual,
    }

    public enum HeyexTwinOutcome
    {
        Save,
        SkipAsTwin,
        SaveManualTwin,
    }
}
