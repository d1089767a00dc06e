using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// A TrialKit response: the kind of body received, its parsed token and any vendor error text.
    /// </summary>
    public sealed class TrialKitResponseEnvelope
    {
        public TrialKitResponseBodyKind Kind { get; set; }
        public JToken Token { get; set; }
        public string VendorErrorText { get; set; }
    }
}
