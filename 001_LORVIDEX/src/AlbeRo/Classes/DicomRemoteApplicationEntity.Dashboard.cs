using System.Collections.Generic;

namespace AlbeRo.Entities
{
    /// <summary>What the connections dashboard keeps of a remote AE beside its address: role, direction, query models, observations, set-up state.</summary>
    public partial class DicomRemoteApplicationEntity
    {
        /// <summary>"inbound", "outbound" or "bidirectional".</summary>
        public string Direction { get; set; }

        /// <summary>"pacs", "modality" or "peer".</summary>
        public string SourceRole { get; set; }

        public string TrustLevel { get; set; }

        /// <summary>"study-root", "patient-root", "modality-worklist".</summary>
        public List<string> PreferredQueryModels { get; set; }

        public List<string> AllowedCapabilities { get; set; }
        public List<string> ObservedServices { get; set; }
        public List<string> ObservedQueryModels { get; set; }
        public List<string> ObservedCapabilities { get; set; }
        public string ObservedCapabilitiesAt { get; set; }

        public string SetupStatus { get; set; }
        public string LastValidationStatus { get; set; }
        public string LastValidationDetail { get; set; }
        public string LastValidationAt { get; set; }

        /// <summary>The source's online (wrapped worklist) endpoint, as set up for it.</summary>
        public string OnlineUrl { get; set; }
    }
}
