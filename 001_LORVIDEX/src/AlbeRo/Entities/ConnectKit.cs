using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    /// <summary>A ConnectKit registered for the tenant (the ConnectKit table of the mobile service).</summary>
    public class ConnectKit
    {
        [JsonProperty(PropertyName = "id")]
        public System.Guid Id { get; set; }
    }
}
