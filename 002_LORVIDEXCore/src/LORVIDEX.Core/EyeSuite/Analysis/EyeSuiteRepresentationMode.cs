namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// The analysis-mode enum. The names map to fixed numeric wire values and
    /// there is no fallback value.
    /// </summary>
    public enum EyeSuiteRepresentationMode
    {
        Octopus = 7000,


        PeriData = 7010,

        Hfa = 7020
    }
}
