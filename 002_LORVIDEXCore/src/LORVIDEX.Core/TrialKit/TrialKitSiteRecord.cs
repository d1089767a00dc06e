namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// One site entry returned from TrialKit.
    /// </summary>
    public sealed class TrialKitSiteRecord
    {
        /// <summary>
        /// TrialKit site identifier.
        /// </summary>
        public string SiteKey { get; set; }

        /// <summary>
        /// Site number as the study shows it.
        /// </summary>
        public string SiteNumber { get; set; }

        /// <summary>
        /// Display name of the site.
        /// </summary>
        public string SiteName { get; set; }
    }
}
