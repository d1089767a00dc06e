namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// How much of a database changed around the visit that asked to import it.
    /// SelectedOnly means the write named the one visit it was for; Full means it
    /// did not.
    /// </summary>
    public enum OptosLocalDbRefreshScope
    {
        None,
        SelectedOnly,
        Full
    }

    public enum VantageParkReason
    {
        NoMatch,
        MultipleMatches,
        UnparseableFileName,
        InconsistentDatabase
    }
}
