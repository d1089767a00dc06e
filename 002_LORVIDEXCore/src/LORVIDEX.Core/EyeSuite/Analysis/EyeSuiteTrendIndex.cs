namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// The four trend indices.
    /// </summary>
    public enum EyeSuiteTrendIndex
    {
        LossVariance,

        LocalDefect,

        MeanDefect,

        DiffuseDefect
    }
}
