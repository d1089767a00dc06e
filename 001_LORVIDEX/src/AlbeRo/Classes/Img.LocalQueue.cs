using System.Runtime.Serialization;
using System;
using AlbeRo.Classes;
using Newtonsoft.Json;

namespace AlbeRo.Entities
{
    /// <summary>The image's local queue record facts: its .SER file's date and size when last written, and when it was taken.</summary>
    public partial class Img
    {
        /// <summary>The modified date of the image's .SER record when it was last written.</summary>
        public DateTimeOffset FileModifiedDateTime { get; set; }

        /// <summary>The size in bytes of the image's .SER record when it was last written.</summary>
        public long FileSize { get; set; }

        /// <summary>When the image was taken: its capture time, else when its record was created.</summary>
        [JsonIgnore, IgnoreDataMember]
        public DateTimeOffset DateTimeTaken => CaptureDate > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(CaptureDate) : CreatedAt;

        /// <summary>Two reads of a queue record hold the same image for the same patient, files and capture.</summary>
        internal static bool AreReplayIdentical(SerializedImgRecord source, SerializedImgRecord replay)
        {
            Img a = source?.Img, b = replay?.Img;
            return a != null && b != null
                && a.Id == b.Id && a.PatientId == b.PatientId && a.DeviceId == b.DeviceId && a.CaptureDate == b.CaptureDate
                && string.Equals(a.FileType, b.FileType, StringComparison.Ordinal)
                && string.Equals(a.HdImgUrl, b.HdImgUrl, StringComparison.Ordinal);
        }
    }
}
