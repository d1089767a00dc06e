using System.Globalization;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Running counts the CIRRUS watcher keeps beside its progress, for the log line.
    /// </summary>
    public sealed class CirrusCounters
    {
        /// <summary>Uploads decided without usable cloud facts.</summary>
        public int CloudFactsUnusableUploads { get; internal set; }

        public string Describe()
        {
            return "cloudFactsUnusableUploads=" + CloudFactsUnusableUploads.ToString(CultureInfo.InvariantCulture);
        }
    }
}
