namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// Where the finished picture is to be copied from for this exam, from evidence already
    /// on disk.
    /// </summary>
    public enum KeratographScreenSource
    {
        /// <summary>A matching JPEG picture exists on disk.</summary>
        Jpg,
        /// <summary>The table's own binary value.</summary>
        ImageNet
    }
}
