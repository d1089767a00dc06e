using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    /// <summary>An error-log record posted to the API (IAError): one coalesced batch of the error log.</summary>
    public class IAError
    {
        [JsonProperty(PropertyName = "category")]
        public string Category { get; set; }
        [JsonProperty(PropertyName = "exception")]
        public string Exception { get; set; }
        [JsonProperty(PropertyName = "desc")]
        public string Desc { get; set; }
        [JsonProperty(PropertyName = "tracefile")]
        public string Tracefile { get; set; }
    }
}
