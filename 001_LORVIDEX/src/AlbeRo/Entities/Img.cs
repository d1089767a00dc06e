using System.Runtime.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.UI.Xaml.Media.Imaging;
using AlbeRo.Classes;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Upload;

namespace AlbeRo.Entities
{
    /// <summary>
    /// One captured image: its cloud record, the local queue state kept in its .SER file, and the display state of the gallery.
    /// The cloud fields carry the names of the image wire record (the agent's ImgWireRecord); local queue fields keep their
    /// property names; display state is not serialized.
    /// </summary>
    public partial class Img : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // ---- cloud record ----
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "tenantid")]
        public int TenantId { get; set; }
        [JsonProperty(PropertyName = "locationid")]
        public Guid LocationId { get; set; }
        [JsonProperty(PropertyName = "patientid")]
        public Guid PatientId { get; set; }
        [JsonProperty(PropertyName = "patientlastname")]
        public string PatientLastName { get; set; }
        [JsonProperty(PropertyName = "patientfirstname")]
        public string PatientFirstName { get; set; }
        [JsonProperty(PropertyName = "patientdob")]
        public long PatientDob { get; set; }
        [JsonProperty(PropertyName = "patientemrid")]
        public string PatientEmrId { get; set; }
        [JsonProperty(PropertyName = "patientgender")]
        public bool? PatientGender { get; set; }
        [JsonProperty(PropertyName = "modalityid")]
        public Guid ModalityId { get; set; }
        [JsonProperty(PropertyName = "modalityname")]
        public string ModalityName { get; set; }
        [JsonProperty(PropertyName = "deviceid")]
        public Guid DeviceId { get; set; }
        [JsonProperty(PropertyName = "devicename")]
        public string DeviceName { get; set; }
        [JsonProperty(PropertyName = "devicetypeid")]
        public Guid? DeviceTypeId { get; set; }
        [JsonProperty(PropertyName = "capturedate")]
        public long CaptureDate { get; set; }         // milliseconds
        [JsonProperty(PropertyName = "createdat")]
        public DateTimeOffset CreatedAt { get; set; }
        [JsonProperty(PropertyName = "hidden")]
        public bool IsHidden { get; set; }
        [JsonProperty(PropertyName = "eye")]
        public string Eye { get; set; }
        [JsonProperty(PropertyName = "filetype")]
        public string FileType { get; set; }
        [JsonProperty(PropertyName = "imgurl")]
        public string ImgUrl { get; set; }
        [JsonProperty(PropertyName = "thumbnailurl")]
        public string ThumbnailUrl { get; set; }
        [JsonProperty(PropertyName = "hdimgurl")]
        public string HdImgUrl { get; set; }
        [JsonProperty(PropertyName = "imguploadurl")]
        public string ImgUploadUrl { get; set; }
        [JsonProperty(PropertyName = "thumbnailuploadurl")]
        public string ThumbnailUploadUrl { get; set; }
        [JsonProperty(PropertyName = "hdimguploadurl")]
        public string HdImgUploadUrl { get; set; }
        [JsonProperty(PropertyName = "isdirty")]
        public bool IsDirty { get; set; }
        [JsonProperty(PropertyName = "ignored")]
        public bool ignored { get; set; }
        [JsonProperty(PropertyName = "isfamarker")]
        public bool IsFAMarker { get; set; }
        [JsonProperty(PropertyName = "fatime")]
        public string FATime { get; set; }

        // ---- local queue state (kept in the .SER record) ----
        public bool CloudInsertCommitted { get; set; }
        public string SaveRoute { get; set; }
        public string SaveCallingAe { get; set; }
        public bool IsUnsentOptosDemoCase { get; set; }
        public long PatientHoldUntilUtcMillis { get; set; }
        public bool PatientIdentityNeedsEvidence { get; set; }
        public long PatientEvidenceExamMillis { get; set; }
        public string PatientInterpretationSourceKey { get; set; }
        public string PatientInterpretationDobPolicy { get; set; }
        public bool PatientMatchNeedsReview { get; set; }
        public string PatientMatchReviewReason { get; set; }
        public string PatientMatchReviewEvidence { get; set; }
        public bool PatientReferenceRecoveryAttempted { get; set; }
        public Guid PatientReferenceRecoveryOriginalPatientId { get; set; }
        public Guid PatientReferenceRecoveryResolvedPatientId { get; set; }
        public bool UnassignedAutoSaveCloudRecordCreated { get; set; }
        public UnsavedAutoSaveRetryPolicy.RetryState UnassignedAutoSaveRetryState { get; set; }
        public int UnassignedAutoSaveClientFailuresToday { get; set; }
        public DateTimeOffset UnassignedAutoSaveClientFailureWindowUtc { get; set; }
        public int UnassignedAutoSaveConsecutiveTransientFailures { get; set; }
        public DateTimeOffset UnassignedAutoSaveNextAttemptUtc { get; set; }
        public bool UnassignedAutoSavePermanentFailure { get; set; }
        public int UnassignedAutoSaveLastHttpStatus { get; set; }
        public string UnassignedAutoSaveLastServerReason { get; set; }
        public string UnassignedAutoSaveLastAttemptSessionId { get; set; }
        public int UnassignedAutoSaveReinsertAttempts { get; set; }
        public string DicomStudyInstanceUid { get; set; }
        public string DicomSopInstanceUid { get; set; }
        public int DicomRows { get; set; }
        public int DicomColumns { get; set; }
        /// <summary>The HD file's pixel size, read at capture (0 when not read).</summary>
        public int Width { get; set; }
        public int Height { get; set; }

        // ---- display state (not serialized) ----
        private string mStatus;
        private BitmapImage mHdBitmap;
        private BitmapImage mThumbnailBitmap;
        [JsonIgnore, IgnoreDataMember] public string SerializedFilepath { get; set; }
        [JsonIgnore, IgnoreDataMember] public string Status
        {
            get { return mStatus; }
            set { mStatus = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); }
        }
        [JsonIgnore, IgnoreDataMember] public bool IsInProgress { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool IsSaving { get; set; }
        [JsonIgnore, IgnoreDataMember] public BitmapImage HdBitmap
        {
            get { return mHdBitmap; }
            set { mHdBitmap = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HdBitmap))); }
        }
        [JsonIgnore, IgnoreDataMember] public BitmapImage ThumbnailBitmap
        {
            get { return mThumbnailBitmap; }
            set { mThumbnailBitmap = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailBitmap))); }
        }
        [JsonIgnore, IgnoreDataMember] public string HdBitmapPath { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool IsHdBitmapLoaded { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool HdBitmapZenlelioWindowApplied { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool UseZenlelioWindow { get; set; }
        [JsonIgnore, IgnoreDataMember] public double DisplayWidthStretch { get; set; } = 1.0;
        [JsonIgnore, IgnoreDataMember] public int HdSourcePixelWidth { get; set; }
        [JsonIgnore, IgnoreDataMember] public int HdSourcePixelHeight { get; set; }
        [JsonIgnore, IgnoreDataMember] public string LastLoadedHdSourceUrl { get; set; }
        [JsonIgnore, IgnoreDataMember] public string LastLoadedThumbnailSourceUrl { get; set; }
        [JsonIgnore, IgnoreDataMember] public long ModifiedDate { get; set; }
        [JsonIgnore, IgnoreDataMember] public int TotalPages { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool IsDicomIdentityLoaded { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool IsDicomIdentityLoading { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool IsOctDataLoaded { get; set; }
        [JsonIgnore, IgnoreDataMember] public bool IsOctDataLoading { get; set; }
        [JsonIgnore, IgnoreDataMember] public string OctStudyInstanceUid { get; set; }
        [JsonIgnore, IgnoreDataMember] public List<OctFrameMetadata> OctFrames { get; set; }
        [JsonIgnore, IgnoreDataMember] public OctImageMetadata OctMetadata { get; set; }
        [JsonIgnore, IgnoreDataMember] public int SelectedFrameIndex { get; set; }
        [JsonIgnore, IgnoreDataMember] public List<string> FrameUrls { get; set; }
        [JsonIgnore, IgnoreDataMember] public int CurrentFrameIndex { get; set; }
        [JsonIgnore, IgnoreDataMember] public string FullSizePath { get; set; }
        [JsonIgnore, IgnoreDataMember] public int PictureNumber { get; set; }
        [JsonIgnore, IgnoreDataMember] public double ReferenceLineX1 { get; private set; }
        [JsonIgnore, IgnoreDataMember] public double ReferenceLineY1 { get; private set; }
        [JsonIgnore, IgnoreDataMember] public double ReferenceLineX2 { get; private set; }
        [JsonIgnore, IgnoreDataMember] public double ReferenceLineY2 { get; private set; }
        [JsonIgnore, IgnoreDataMember] public bool HasReferenceLine { get; private set; }

        /// <summary>True when the frame list holds more than one frame to step through.</summary>
        [JsonIgnore, IgnoreDataMember]
        public bool HasFrameNavigation
        {
            get { return FrameUrls != null && FrameUrls.Count > 1; }
        }

        /// <summary>The URL of the current frame, or null when the index is outside the frame list.</summary>
        [JsonIgnore, IgnoreDataMember]
        public string CurrentFrameUrl
        {
            get
            {
                if (FrameUrls == null || CurrentFrameIndex < 0 || CurrentFrameIndex >= FrameUrls.Count)
                    return null;
                return FrameUrls[CurrentFrameIndex];
            }
        }

        public bool IsUnassigned()
        {
            return PatientId == Guid.Empty;
        }

        /// <summary>Held for the patient who is open when it arrived, until the hold window ends.</summary>
        public bool IsHeldForOpenPatient()
        {
            return NoPatientHoldPolicy.IsHeld(PatientHoldUntilUtcMillis, PatientId != Guid.Empty, ignored,
                UnassignedAutoSaveCloudRecordCreated, DateTimeOffset.UtcNow);
        }

        /// <summary>Whether the API must also persist this image: only images from a device this installation knows.</summary>
        public bool ShouldApiAutoSave()
        {
            IEnumerable<Guid> knownDeviceIds = (StorageMgr.Instance.Devices ?? Enumerable.Empty<Device>())
                .Where(d => d != null)
                .Select(d => d.Id)
                .ToList();
            return ApiAutoSaveEligibility.ShouldApiAutoSave(new ApiAutoSaveEligibility.Input(Id, DeviceId, knownDeviceIds));
        }

        /// <summary>The capture day in local time.</summary>
        public DateTime GetCaptureDateLocalized()
        {
            return DateTimeUtils.ConvertMillisToDateTime(CaptureDate).ToLocalTime().Date;
        }

        public string GetCaptureDateStringLocalized()
        {
            return GetCaptureDateLocalized().ToString("d");
        }

        /// <summary>Loads the HD bitmap again from the local cache, even when the same source is already shown.</summary>
        public async Task ReloadHdBitmapFromCacheAsync()
        {
            LastLoadedHdSourceUrl = null;
            await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(this, false);
        }

        /// <summary>Places the OCT reference line over this image, in the image element's coordinates.</summary>
        public void SetReferenceLine(double x1, double y1, double x2, double y2)
        {
            ReferenceLineX1 = x1;
            ReferenceLineY1 = y1;
            ReferenceLineX2 = x2;
            ReferenceLineY2 = y2;
            HasReferenceLine = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
