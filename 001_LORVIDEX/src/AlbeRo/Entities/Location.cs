/*
 * Plain data class for a location that Newtonsoft.Json maps to the lowercase keys id, name and
 * region.
 */
using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    public class Location
    {
        [JsonProperty(PropertyName = "id")]
        public System.Guid Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "region")]
        public string Region { get; set; }
    }
}
