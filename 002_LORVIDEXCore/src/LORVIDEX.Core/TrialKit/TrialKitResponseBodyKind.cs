using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.TrialKit
{
    /// <summary>What the body is, as the transport layer sees it: nothing, text, the
    /// gateway's own refusal, or a document of its own that is not an error. The last
    /// two mean different things to the caller and must not share a code path - a
    /// refusal is the request's business, a success document is the answer.</summary>
    public enum TrialKitResponseBodyKind
    {
        EmptyBody,
        NonJsonText,
        VendorError,
        Json
    }
}
