namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// Trend-icon set with fixed numeric codes.
    /// </summary>
    public enum EyeSuiteTrendIcon
    {
        None = 0,

        Worsening1,

        Worsening5,

        Improvement1,

        Improvement5,

        Fluctuation5,

        Fluctuation1,

        Stable = 7
    }
}
