using System.Collections.Generic;

namespace AlbeRo.Entities
{
    /// <summary>
    /// A registered DICOMweb endpoint (QIDO-RS / WADO-RS) and the outcome of its last validation.
    /// </summary>
    public class DicomWebEndpoint
    {
        public string EndpointId { get; set; }
        public string FriendlyName { get; set; }
        public string BaseUrl { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>"none" when the endpoint needs no authentication.</summary>
        public string AuthMode { get; set; }
        /// <summary>Service tokens such as "qido-rs" and "wado-rs".</summary>
        public List<string> AllowedServices { get; set; }
        public string LastValidationStatus { get; set; }
        public string LastValidationDetail { get; set; }
        public string LastValidationAt { get; set; }
    }
}
