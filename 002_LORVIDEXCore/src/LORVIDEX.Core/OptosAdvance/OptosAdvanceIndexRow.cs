namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// One row of the Optos Advance image index.
    /// </summary>
    public sealed class OptosAdvanceIndexRow
    {
        public long Id { get; set; }
    }
}
