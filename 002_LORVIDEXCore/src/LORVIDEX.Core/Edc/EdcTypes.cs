using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Edc
{
    public sealed class EdcConnectionProfile
    {
        public string ConnectorKind { get; set; }
        public string BaseUrl { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Connector-specific settings. Optional.</summary>
        public Dictionary<string, string> VendorSettings { get; set; } = new Dictionary<string, string>();
        /// <summary>The connector-specific setting stored under <paramref name="key"/>, or null when none exists.</summary>
        public string GetVendorSetting(string key)
        {
            return VendorSettings != null && VendorSettings.TryGetValue(key, out string value) ? value : null;
        }
    }

    public enum EdcSubjectResolutionKind { Found, NotFound, Ambiguous }

    public sealed class EdcSubjectRef
    {
        public string ExternalSubjectId { get; set; }
        public string VendorSubjectKey { get; set; }
    }

    public sealed class EdcRecordRef
    {
        public string VendorRecordKey { get; set; }
        public string FormKey { get; set; }
    }

    public sealed class EdcFileUploadRequest
    {
        public EdcRecordRef Record { get; set; }
        public string FieldKey { get; set; }
        public int Sequence { get; set; } = 1;
        public string RowKey { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; } = "image/jpeg";
    }

    public sealed class EdcSubjectResolution
    {
        public EdcSubjectResolutionKind Kind { get; set; }
        public EdcSubjectRef Subject { get; set; }
    }

    public sealed class EdcOperationResult
    {
        public bool Success { get; set; }
        public string Stage { get; set; }
        public int HttpStatus { get; set; }
        public string Message { get; set; }
        public string VendorPayload { get; set; }

        public static EdcOperationResult Ok(string stage, int httpStatus, string payload = null)
        {
            return new EdcOperationResult { Success = true, Stage = stage, HttpStatus = httpStatus, VendorPayload = payload };
        }

        public static EdcOperationResult Fail(string stage, int httpStatus, string message, string payload = null)
        {
            return new EdcOperationResult { Success = false, Stage = stage, HttpStatus = httpStatus, Message = message, VendorPayload = payload };
        }
    }

    public static class EdcUploadStatus
    {
        // Pending: still queued, nothing attempted yet.
        public const string Pending = "pending";
        // Uploaded: the EDC reported the upload succeeded; verification still needs to run.
        public const string Uploaded = "uploaded";
        // UploadedUnverified: the image was placed, but its link to the record was not
        // confirmed. Counts as uploaded.
        public const string UploadedUnverified = "uploaded-unverified";
        // Verified: the image is confirmed attached to the record.
        public const string Verified = "verified";
        public const string Failed = "failed";
        public const string Dismissed = "dismissed";

        public static bool CountsAsUploaded(string status)
        {
            return status == Uploaded || status == UploadedUnverified || status == Verified;
        }
    }

    public sealed class EdcUploadIntent
    {
        public string IntentId { get; set; }
        public int Sequence { get; set; } = 1;
        public string ConnectorKind { get; set; }
        public string ExternalSubjectId { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public Guid? ImageId { get; set; }
        public string FormKey { get; set; }
        public string FieldKey { get; set; }
        public string SiteKey { get; set; }
        public string VendorRecordKey { get; set; }
        public string VendorDocKey { get; set; }
        public string Status { get; set; } = EdcUploadStatus.Pending;
        public int Attempts { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string LastError { get; set; }
        /// <summary>
        /// When this intent last changed state, as opposed to CreatedUtc, which only
        /// records when the file entered the queue. When null, ActivityUtc falls back
        /// to CreatedUtc.
        /// </summary>
        public DateTime? TransitionUtc { get; set; }
        /// <summary>
        /// The transition time the journal recorded for this status, when known.
        /// </summary>
        public DateTime? JournaledTransitionUtc { get; set; }
        /// <summary>
        /// The activity timestamp rows are sorted by: TransitionUtc when set,
        /// otherwise CreatedUtc.
        /// </summary>
        public DateTime ActivityUtc { get { return TransitionUtc ?? CreatedUtc; } }
        /// <summary>Device, network and capture date of the subject file.</summary>
        public string CaptureDeviceName { get; set; }
        public string NetworkName { get; set; }
        public DateTime? CaptureDateUtc { get; set; }

        /// <summary>
        /// When this intent's enrollment wait began. Null outside an enrollment wait.
        /// </summary>
        public DateTime? EnrollmentWaitStartedUtc { get; set; }
        /// <summary>When the enrollment state was last checked for this record. Null until the first check.</summary>
        public DateTime? EnrollmentLastCheckedUtc { get; set; }
        /// <summary>How many enrollment checks have been spent on this record's current wait.</summary>
        public int EnrollmentChecks { get; set; }

        public static EdcUploadIntent Create(string connectorKind, string externalSubjectId, string filePath, string fileName, DateTime nowUtc)
        {
            return new EdcUploadIntent
            {
                IntentId = Guid.NewGuid().ToString("N"),
                ConnectorKind = connectorKind,
                ExternalSubjectId = externalSubjectId,
                FilePath = filePath,
                FileName = fileName,
                CreatedUtc = nowUtc
            };
        }
    }
}
