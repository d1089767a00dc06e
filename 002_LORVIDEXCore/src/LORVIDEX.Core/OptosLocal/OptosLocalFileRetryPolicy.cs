namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The Optos local connector's file retry clocks are kept by file name; these are the keys and reasons that
    /// are not a file's own. A bar cannot be part of a Windows file name, so none of them can collide with one.
    /// </summary>
    public static class OptosLocalFileRetryPolicy
    {
        /// <summary>The clock of the connector's last failure as a whole (not one file's).</summary>
        public const string LastFailureKey = "|last-failure|";

        /// <summary>Prefix of a file's tombstone: a file given up on, kept so it is not tried again.</summary>
        public const string TombPrefix = "|tomb|";

        /// <summary>The reason of a clock started because the database names a file that is not on disk.</summary>
        public const string MissingReason = "missing";
    }
}
