/*
 * Holds one listing manifest and its bucket lines as plain mutable data, which
 * CirrusAgentListing.FormatManifest writes out and ParseManifest fills, leaving keys absent from
 * the text at these empty and zero defaults.
 */
using System.Collections.Generic;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>Contents of one listing manifest.</summary>
    public sealed class CirrusAgentManifest
    {
        public long Pass { get; set; }
        public long PassStartedUtcTicks { get; set; }
        public long PassFinishedUtcTicks { get; set; }
        public long PassMs { get; set; }
        public string Root { get; set; } = string.Empty;
        public string AgentVersion { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        /// <summary>
        /// Get-only, so parsed bucket lines are added to this existing list.
        /// </summary>
        public List<CirrusAgentBucket> Buckets { get; } = new List<CirrusAgentBucket>();
    }

    /// <summary>One bucket line of a listing manifest.</summary>
    public sealed class CirrusAgentBucket
    {
        public long Stamp { get; set; }
        public int Files { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }
}
