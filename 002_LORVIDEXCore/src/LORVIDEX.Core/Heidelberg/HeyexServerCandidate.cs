using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One place looked for a Heidelberg HEYEX server, with how it was found and what its share answered.
    /// </summary>
    public sealed class HeyexServerCandidate
    {
        /// <summary>Hostname of the candidate.</summary>
        public string Host { get; set; }

        /// <summary>The address that answered, when one did.</summary>
        public string Address { get; set; }

        public HeyexServerSource Source { get; set; }

        public HeyexShareState State { get; set; }

        /// <summary>The pools the server reads from.</summary>
        public IReadOnlyList<string> Pools { get; set; }

        public int ProbeMs { get; set; }
        public int HResult { get; set; }

        public string SharePath { get { return HeyexServerDiscovery.SharePathFor(Host); } }
        public bool NameLooksLikeHeyex { get { return HeyexServerDiscovery.IsKnownServerName(Host); } }
    }
}
