namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// Where one (folder, exam, picture) occurrence stands in the departures ledger.
    /// The display plan is a function of the candidate set and the ledger, nothing else,
    /// so the card, the matrix, and the receipt cannot disagree.
    /// </summary>
    public enum KeratographPlanDecision
    {
        AlreadySent,
        NotAPicture,
        Held,
        OutsideWindow,
        PendingToday,
        PendingHistory
    }
}
