using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    /// <summary>A device as POST Device takes it: a new device of a location, with its modality (or, when none is known, the modality type's name).</summary>
    public class DeviceDTO
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "locationid")]
        public string locationid { get; set; }
        [JsonProperty(PropertyName = "tenantid")]
        public string tenantid { get; set; }
        [JsonProperty(PropertyName = "modalityid")]
        public string ModalityId { get; set; }
        [JsonProperty(PropertyName = "devicetypeid")]
        public string DeviceTypeId { get; set; }
        [JsonProperty(PropertyName = "modalitytypename")]
        public string ModalityTypeName { get; set; }
    }
}
