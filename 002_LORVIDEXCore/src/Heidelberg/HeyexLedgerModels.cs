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
