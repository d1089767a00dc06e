/*
 * Data class for a modality, serialized by Newtonsoft.Json as lowercase id and name keys.
 */
using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    public class Modality
    {
        [JsonProperty(PropertyName = "id")]
        public System.Guid Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
