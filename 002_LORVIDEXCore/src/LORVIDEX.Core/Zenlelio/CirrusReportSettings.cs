namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>How the CIRRUS card's report-page switches are written into the app's settings ("true"/"false", as the app's settings read them back).</summary>
    public static class CirrusReportSettings
    {
        public static string Write(bool on)
        {
            return on ? "true" : "false";
        }
    }
}
