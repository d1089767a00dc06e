namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// How one import line's receipt stands right now, worded the way the object's own
    /// receipt schema words it so that <see cref="HeyexDbAckResult"/> can advance the
    /// object's table from this bit alone, without reading the table.
    /// </summary>
    public enum HeyexDbWorkStatus
    {
        /// <summary>No work for this line, in this generation or any earlier one.</summary>
        Pending,

        /// <summary>
        /// An earlier generation's receipt, or an explicit re-check: the image may already be
        /// settled and the only question left is whether the source store holds anything new
        /// for it.
        /// </summary>
        NeedsRevalidation,

        /// <summary>
        /// The integration service settled this job in the line's own generation.
        /// </summary>
        Completed,

        /// <summary>
        /// The same, but the job was already in the success set from an earlier generation, so
        /// this run did not run it. Counted apart from <see cref="Completed"/> so a caught-up
        /// manifest reads as caught up.
        /// </summary>
        CompletedInEarlierGeneration,
    }
}
