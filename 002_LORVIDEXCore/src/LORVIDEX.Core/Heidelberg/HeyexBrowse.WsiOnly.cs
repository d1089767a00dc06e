namespace LORVIDEX.Core.Heidelberg
{
    public static partial class HeyexBrowse
    {
        /// <summary>The line said once for a batch whose scans are only in the clinic's sharing database, not yet in DradeZa.</summary>
        public static string WsiOnlyMessage(string reason)
        {
            return "Some scans are only on the clinic's sharing database so far"
                + (string.IsNullOrWhiteSpace(reason) ? "." : " (" + reason.Trim() + ").")
                + " They come into DradeZa when it has them; import again later.";
        }
    }
}
