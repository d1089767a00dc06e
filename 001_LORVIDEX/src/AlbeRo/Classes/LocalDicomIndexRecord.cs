namespace AlbeRo.Classes
{
    /// <summary>
    /// One row of the local DICOM index (table dicom_instances): a retained DICOM instance, where its file is, where it
    /// came from, and how it maps to the cloud image. Times are ISO 8601 round-trip strings, as stored.
    /// </summary>
    public class LocalDicomIndexRecord
    {
        public string InternalInstanceId { get; set; }
        public string SopInstanceUid { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string TransferSyntaxUid { get; set; }
        public string Modality { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string StudyDate { get; set; }
        public int? SeriesNumber { get; set; }
        public int? InstanceNumber { get; set; }
        public string ReceivedUtc { get; set; }
        public string LastSeenUtc { get; set; }
        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }
        public string ContentSha256 { get; set; }
        public string SourceKind { get; set; }
        public string SourceWorkingName { get; set; }
        public string AppImageId { get; set; }
        public string AuthoritativePatientId { get; set; }
        public string CloudHdImgUrl { get; set; }
        public string CloudMappingLastSeenUtc { get; set; }
        public string CloudOriginalState { get; set; }
        public string RetentionState { get; set; }
        public int HttpStatusCode { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseBody { get; set; }
    }

    /// <summary>
    /// Names in the local DICOM index database: tables, columns (snake_case, as the store's SQL writes them) and the
    /// values of its state columns.
    /// </summary>
    public static class LocalDicomIndexSchema
    {
        public const string DicomInstancesTable = "dicom_instances";
        public const string ColumnInternalInstanceId = "internal_instance_id";
        public const string ColumnAppImageId = "app_image_id";
        public const string ColumnFilePath = "file_path";
        public const string ColumnFileSizeBytes = "file_size_bytes";
        public const string ColumnSourceKind = "source_kind";
        public const string ColumnSourceWorkingName = "source_working_name";
        public const string ColumnReceivedUtc = "received_utc";
        public const string ColumnLastSeenUtc = "last_seen_utc";
        public const string ColumnCloudHdImgUrl = "cloud_hd_img_url";
        public const string ColumnCloudOriginalState = "cloud_original_state";

        /// <summary>The store-time deduplication decisions, one row per content hash.</summary>
        public const string DicomStoreDedupCandidatesTable = "dicom_store_dedup_candidates";
        public const string ColumnDedupSopInstanceUid = "sop_instance_uid";
        public const string ColumnDedupTransferSyntaxUid = "transfer_syntax_uid";
        public const string ColumnDedupContentSha256 = "content_sha256";
        public const string ColumnDedupAppImageId = "app_image_id";
        public const string ColumnDedupInternalInstanceId = "internal_instance_id";
        public const string ColumnDedupFilePath = "file_path";
        public const string ColumnDedupSourceKind = "source_kind";
        public const string ColumnDedupDecision = "decision";
        public const string ColumnDedupReason = "reason";
        public const string ColumnDedupReceivedUtc = "received_utc";
        public const string ColumnDedupResolvedUtc = "resolved_utc";

        /// <summary>source_kind of an instance received by C-STORE (the "imginbox-cache" rows are saved app images).</summary>
        public const string SourceKindDicomCStore = "dicom-c-store";
        /// <summary>cloud_original_state of an app image whose cloud original is not (yet) confirmed.</summary>
        public const string CloudOriginalStateAbsent = "absent";
        /// <summary>cloud_original_state of a local instance that has no cloud image.</summary>
        public const string CloudOriginalStateLocalNonCloud = "local-non-cloud";
        public const string DedupeDecisionDuplicateSaved = "duplicate-saved";
        public const string StoreDedupeReasonSopImgIdMatch = "sop-img-id-match";
    }
}
