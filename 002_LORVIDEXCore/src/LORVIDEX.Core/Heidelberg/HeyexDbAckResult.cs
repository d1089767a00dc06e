namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What a driver reported back about completing a unit, in the tokens its receipt table uses.
    /// </summary>
    public enum HeyexDbAckResult
    {
        /// <summary>
        /// The object finished the work and says so now. Advances the target's receipt table if
        /// the unit is still the waiting one.
        /// </summary>
        Completed,

        /// <summary>
        /// The object says it finished the unit earlier. Kept as a distinct value so diagnostics
        /// keep the distinction between finishing a unit now and catching up to a finish that
        /// already happened.
        /// </summary>
        AlreadyCompleted,

        /// <summary>
        /// A report for a generation that is no longer current. Does not advance the table,
        /// because the current generation may still complete.
        /// </summary>
        Stale,

        Unknown,
    }
}
