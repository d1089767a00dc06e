namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// What the library's idea of a study's readiness amounts to for this pass.
    /// Ready is the only answer that lets a pass touch a file or read a header.
    /// </summary>
    public enum CirrusSettleState
    {
        Ready,
        WaitingSecondLook,

        /// <summary>The manifest has not appeared for this look. Never parks.</summary>
        WaitingQuiet,

        /// <summary>Every image the study holds is done except the Segue analysis, which may arrive much later; it rechecks on its own timer.</summary>
        WaitingForAnalysis,

        /// <summary>The library lists no members at all.</summary>
        NoMembers
    }
}
