using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>The JSON a device's print "send" carries in its zipped payload; every field is kept as sent.</summary>
    public sealed class PrintEnvelope
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
