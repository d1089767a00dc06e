namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>Which end of the history a backfill walks from.</summary>
    public enum ImageNet5BackfillOrder
    {
        NewestFirst,
        OldestFirst
    }
}
