/*
 * Plain data holders for DICOM storage commitment: an incoming request with its referenced
 * instances, a transaction record with report-delivery bookkeeping, one record per referenced
 * instance, and result wrappers for preparing a request, delivering a report and taking a
 * snapshot. They hold no behaviour. Reference records tie back to their transaction through
 * TransactionUid and are told apart by ReferenceIndex.
 */
using System.Collections.Generic;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Incoming request: the transaction UID, the requesting AE title and the list of SOP
    /// class/instance pairs that need a commitment decision.
    /// </summary>
    internal sealed class LocalDicomStorageCommitmentRequest
    {
        public string TransactionUid { get; set; }
        public string RequestorAETitle { get; set; }
        public IReadOnlyList<LocalDicomStorageCommitmentRequestedInstance> ReferencedInstances { get; set; }
    }

    internal sealed class LocalDicomStorageCommitmentRequestedInstance
    {
        public string SopClassUid { get; set; }
        public string SopInstanceUid { get; set; }
    }

    /// <summary>
    /// Transaction-level record that combines the request identity, where the report should be sent
    /// and counters for report delivery attempts.
    /// </summary>
    internal sealed class LocalDicomStorageCommitmentTransactionRecord
    {
        public string TransactionUid { get; set; }
        public string RequestSopClassUid { get; set; }
        public string RequestSopInstanceUid { get; set; }
        public string RequestorAETitle { get; set; }
        public string ReportDestinationAETitle { get; set; }
        public string ReportDestinationHost { get; set; }
        public int ReportDestinationPort { get; set; }
        /// <summary>
        /// Timestamps in this record are held as strings, not as DateTime values, so their format
        /// is set by whatever code fills them.
        /// </summary>
        public string RequestReceivedUtc { get; set; }
        public string ReportDeliveryState { get; set; }
        public string DurabilityPolicy { get; set; }
        /// <summary>
        /// Success and failure counts are plain integers with no check that they add up to the
        /// number of reference records.
        /// </summary>
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public int ReportAttemptCount { get; set; }
        public string LastReportAttemptUtc { get; set; }
        public string LastReportCompletedUtc { get; set; }
        public string LastReportFailureDetail { get; set; }
    }

    /// <summary>
    /// Per-instance record for one referenced SOP instance in a transaction, holding its commitment
    /// state and the retained file details.
    /// </summary>
    internal sealed class LocalDicomStorageCommitmentReferenceRecord
    {
        public string TransactionUid { get; set; }
        public int ReferenceIndex { get; set; }
        public string SopClassUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string CommitmentState { get; set; }
        /// <summary>
        /// Nullable, so a reference record can exist without any failure reason code.
        /// </summary>
        public int? FailureReasonCode { get; set; }
        public string FailureDetail { get; set; }
        public string RetainedFilePath { get; set; }
        public string RetainedContentSha256 { get; set; }
        public string CloudHdImgUrl { get; set; }
        public string CloudMappingLastSeenUtc { get; set; }
        public string CloudOriginalState { get; set; }
    }

    /// <summary>
    /// Outcome of handling a request: Accepted gates whether Transaction and ReferencedInstances
    /// are meaningful, and FailureDetail explains a refusal.
    /// </summary>
    internal sealed class LocalDicomStorageCommitmentPrepareResult
    {
        public bool Accepted { get; set; }
        public string FailureDetail { get; set; }
        public string CallbackResolutionDetail { get; set; }
        public LocalDicomStorageCommitmentTransactionRecord Transaction { get; set; }
        public IReadOnlyList<LocalDicomStorageCommitmentReferenceRecord> ReferencedInstances { get; set; }
    }

    /// <summary>
    /// Outcome of one report delivery: Attempted and Delivered are separate flags, so a report can
    /// be attempted without being delivered.
    /// </summary>
    internal sealed class LocalDicomStorageCommitmentReportDeliveryResult
    {
        public bool Attempted { get; set; }
        public bool Delivered { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public bool PendingDurability { get; set; }
        public int PendingReferenceCount { get; set; }
        public string RetriedHost { get; set; }
        public LocalDicomStorageCommitmentTransactionRecord Transaction { get; set; }
    }

    internal sealed class LocalDicomStorageCommitmentTransactionSnapshot
    {
        public LocalDicomStorageCommitmentTransactionRecord Transaction { get; set; }
        public IReadOnlyList<LocalDicomStorageCommitmentReferenceRecord> ReferencedInstances { get; set; }
    }
}
