using System;
using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    /// <summary>
    /// The image record as the image API takes and returns it (POST Image, PUT Image/, UnsavedImage/save, Image/upload).
    /// Its names are those of the agent's insert body for the same API (AgentUploadService.ImgInsertDto):
    /// PascalCase unless named here.
    /// </summary>
    public class ImgDTO
    {
        public ImgDTO()
        {
        }

        public ImgDTO(Img img)
        {
            Id = img.Id.ToString();
            Name = img.Name;
            PatientId = img.PatientId.ToString();
            PatientLastName = img.PatientLastName;
            PatientFirstName = img.PatientFirstName;
            PatientDob = img.PatientDob;
            PatientEmrId = img.PatientEmrId;
            PatientGender = img.PatientGender;
            ModalityId = img.ModalityId.ToString();
            ModalityName = img.ModalityName;
            DeviceId = img.DeviceId.ToString();
            DeviceName = img.DeviceName;
            DeviceTypeId = img.DeviceTypeId?.ToString();
            LocationId = img.LocationId.ToString();
            CaptureDate = img.CaptureDate;
            CreatedAt = img.CreatedAt;
            IsHidden = img.IsHidden;
            Eye = img.Eye;
            FileType = img.FileType;
            ImgUrl = img.ImgUrl;
            ThumbnailUrl = img.ThumbnailUrl;
            HdImgUrl = img.HdImgUrl;
            ImgUploadUrl = img.ImgUploadUrl;
            ThumbnailUploadUrl = img.ThumbnailUploadUrl;
            HdImgUploadUrl = img.HdImgUploadUrl;
            IsFAMarker = img.IsFAMarker;
            FATime = img.FATime ?? string.Empty;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        [JsonProperty(PropertyName = "patientlastname")]
        public string PatientLastName { get; set; }
        [JsonProperty(PropertyName = "patientfirstname")]
        public string PatientFirstName { get; set; }
        [JsonProperty(PropertyName = "patientdob")]
        public long? PatientDob { get; set; }
        [JsonProperty(PropertyName = "patientemrid")]
        public string PatientEmrId { get; set; }
        [JsonProperty(PropertyName = "patientgender")]
        public bool? PatientGender { get; set; }
        public string ModalityId { get; set; }
        [JsonProperty(PropertyName = "modalityname")]
        public string ModalityName { get; set; }
        public string DeviceId { get; set; }
        [JsonProperty(PropertyName = "devicename")]
        public string DeviceName { get; set; }
        public string DeviceTypeId { get; set; }
        public string LocationId { get; set; }
        public long? CaptureDate { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public bool IsHidden { get; set; }
        public string Eye { get; set; }
        public string FileType { get; set; }
        public string ImgUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public string HdImgUrl { get; set; }
        public string ImgUploadUrl { get; set; }
        public string ThumbnailUploadUrl { get; set; }
        public string HdImgUploadUrl { get; set; }
        public bool IsFAMarker { get; set; }
        public string FATime { get; set; }
    }
}
