namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The dates offered in Find previous visits. A first scan of a Heyex work station
    /// often needs to reach back through years of visits, so everything on the server
    /// is one of the choices.
    /// </summary>
    public enum HeyexBrowseWindow
    {
        Today,
        Last7Days,
        Last30Days,
        All
    }
}
