namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What the hand-off pass decides about one source unit, and therefore what happens to
    /// its manifest line: written as import work, recorded as already settled, or stopped at
    /// a waiting line with a different word than "waiting".
    ///
    /// Settled is deliberately not the same as an object having already written the unit's
    /// answer: the library may already hold this image, a row may show it locally, or the
    /// receipt table may already have recorded it.
    /// </summary>
    public enum HeyexDbHandOffResult
    {
        /// <summary>Work to do this run: write an import line and let the target's copy decide.</summary>
        Import,

        /// <summary>Already decided on the service's side. Stamp the line, write nothing.</summary>
        Settled,

        /// <summary>
        /// The object's copy is not on the target right now even though a hand-off token
        /// claims it. Leave the line waiting, counted apart from ordinary waiting.
        /// </summary>
        RowMissing,

        /// <summary>
        /// The chain points at something that is not an ophthalmic image, such as a report or
        /// an analysis. Stamping the line lets the next run see the slot as settled and move on.
        /// </summary>
        OtherObject,

        /// <summary>
        /// Something offered earlier this same session has since changed: write a replacement
        /// line, not a duplicate.
        /// </summary>
        Changed,

        /// <summary>
        /// The unit names no chain link this service can hand off: an unmapped or unwatched
        /// storage location, an inconsistent link, an unreadable location. Settled rather
        /// than waiting.
        /// </summary>
        NotRoutable,
    }
}
