namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What reading a retry-hold file turned up, worded so the diagnostics call and the
    /// seed can answer "nothing here" without a caller reverse-engineering it from a
    /// null-or-empty return.
    /// </summary>
    public enum HeyexDbLoadStatus
    {
        /// <summary>The file exists and its lines were decoded.</summary>
        Loaded,

        /// <summary>No file has ever been saved in this folder.</summary>
        Fresh,

        /// <summary>
        /// A file's schema marker names a major version this build does not honour. The
        /// file stays untouched.
        /// </summary>
        Unsupported,

        /// <summary>Lines were found but none decoded, so nothing to trust this pass.</summary>
        Corrupt,

        /// <summary>
        /// The file is this reader's, but it names a different copy of the source database,
        /// so the holds' numbers may point at rows that have changed meaning. Not ours to seed
        /// either way, and not to overwrite on save.
        /// </summary>
        OtherStore,
    }
}
