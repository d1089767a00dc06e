/*
 * Holds the data for one image: its id and name, patient and tenant details, modality, device and
 * location, capture and fluorescein-marker metadata, and local paths to the HD, thumbnail and
 * converted files. Every property is freely settable. The constructor only sets Eye, and
 * IsUnassigned is derived from PatientId alone.
 */
using System;

namespace LORVIDEX.Core.Upload
{
    /// <summary>
    /// The complete identity and file set for one device-referenced image.
    /// </summary>
    public sealed class ImgUploadRequest
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public Guid PatientId { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public long PatientDob { get; set; }
        public string PatientEmrId { get; set; }
        /// <summary>
        /// Nullable, so null is a valid value distinct from both true and false.
        /// </summary>
        public bool? PatientGender { get; set; }

        public int TenantId { get; set; }
        public string TenantIdClaim { get; set; }

        public Guid ModalityId { get; set; }
        public string ModalityName { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Unlike DeviceId, this may be null.
        /// </summary>
        public Guid? DeviceTypeId { get; set; }
        public Guid LocationId { get; set; }
        public string LocationName { get; set; }

        public long CaptureDate { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public bool IsHidden { get; set; }

        public string Eye { get; set; }
        public string FileType { get; set; }
        public bool IsFAMarker { get; set; }
        public string FATime { get; set; }
        public string FAInterval { get; set; }

        /// <summary>
        /// These are the three file variants, HD, thumbnail and converted, matching the three names
        /// in ImgUploadPlan.
        /// </summary>
        public string HdFilePath { get; set; }
        public string ThumbnailFilePath { get; set; }
        public string ConvertedFilePath { get; set; }

        /// <summary>
        /// Whether the upload should also try to persist the image through the API.
        /// </summary>
        public bool AttemptApiAutoSave { get; set; }

        public ImgUploadRequest()
        {
            // Eye defaults to "OU" so it is never null unless a caller sets it so; every other
            // string property starts as null.
            Eye = "OU";
        }

        public bool IsUnassigned
        {
            // A request with no PatientId set keeps Guid.Empty and counts as unassigned, even if
            // the patient name fields are filled in.
            get { return PatientId == Guid.Empty; }
        }
    }
}
