using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    /// <summary>
    /// A modality type of the cloud's catalogue (the DICOM modality types the worklist maps devices to).
    /// </summary>
    public class ModalityType
    {
        [JsonProperty(PropertyName = "id")]
        public System.Guid Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
