namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// Graded order: a smaller value means a more specific statement, and
    /// combining two statements takes the coarser (larger) of the two.
    /// </summary>
    public enum EyeSuiteProbabilityClass
    {
        None = 0,


        P05,


        P1,


        P2,


        P5,

        Normal
    }
}
