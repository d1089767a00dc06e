namespace LORVIDEX.Core.Queueing
{
    /// <summary>What migration decided to do with a foreign queue or work row.</summary>
    public enum LocalQueueOwnershipAction
    {
        Process,
        Quarantine
    }
}
