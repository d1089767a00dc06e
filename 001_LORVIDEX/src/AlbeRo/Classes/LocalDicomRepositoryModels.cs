using System;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Represents the result of a local repository registration or replacement operation.
    /// </summary>
    internal sealed class LocalDicomRepositoryRegistrationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the operation succeeded.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Gets or sets the failure detail.
        /// </summary>
        public string? FailureDetail { get; set; }

        /// <summary>
        /// Gets or sets the SOP Instance UID.
        /// </summary>
        public string? SopInstanceUid { get; set; }

        /// <summary>
        /// Gets or sets the internal instance identifier.
        /// </summary>
        public string? InternalInstanceId { get; set; }

        /// <summary>
        /// Gets or sets the quarantine path.
        /// </summary>
        public string? QuarantinePath { get; set; }

        /// <summary>
        /// Gets or sets the existing file content hash.
        /// </summary>
        public string? ExistingContentHash { get; set; }

        /// <summary>
        /// Gets or sets the incoming file content hash.
        /// </summary>
        public string? IncomingContentHash { get; set; }

        /// <summary>
        /// Gets or sets the registered index record.
        /// </summary>
        public LocalDicomIndexRecord? RegisteredRecord { get; set; }
    }

    /// <summary>
    /// Represents the local pre-flight result before default IA receive processing continues.
    /// </summary>
    internal sealed class LocalDicomRepositoryReceivePreflightResult
    {
        /// <summary>
        /// Gets or sets the outcome.
        /// </summary>
        public string Outcome { get; set; } = null!;

        /// <summary>
        /// Gets or sets a value indicating whether default receive processing should continue.
        /// </summary>
        public bool ContinueProcessing { get; set; } = true;

        /// <summary>
        /// Gets or sets the SOP Instance UID.
        /// </summary>
        public string? SopInstanceUid { get; set; }

        /// <summary>
        /// Gets or sets the internal instance identifier.
        /// </summary>
        public string? InternalInstanceId { get; set; }

        /// <summary>
        /// Gets or sets the existing content hash.
        /// </summary>
        public string? ExistingContentHash { get; set; }

        /// <summary>
        /// Gets or sets the incoming content hash.
        /// </summary>
        public string? IncomingContentHash { get; set; }

        /// <summary>
        /// Gets or sets the existing file path.
        /// </summary>
        public string? ExistingFilePath { get; set; }
        public string? ExistingAppImageId { get; set; }

        /// <summary>
        /// Gets or sets the quarantine path.
        /// </summary>
        public string? QuarantinePath { get; set; }

        /// <summary>
        /// Gets or sets the existing index record.
        /// </summary>
        public LocalDicomIndexRecord? ExistingRecord { get; set; }

        /// <summary>
        /// Gets or sets the incoming index record.
        /// </summary>
        public LocalDicomIndexRecord? IncomingRecord { get; set; }

        /// <summary>
        /// Gets or sets whether this C-STORE receive ID was recovered locally but has
        /// not been proven to be saved as a complete DICOM file in AppImages yet.
        /// </summary>
        public bool RecoveredUnsavedCStoreReceive { get; set; }

        /// <summary>
        /// Gets or sets the existing image ID to resume from the AppImages working folder.
        /// </summary>
        public Guid ResumeAppImageId { get; set; }

        /// <summary>
        /// Gets or sets whether the pre-flight decision loop should preserve the existing
        /// AppImages working file instead of deleting it before continuing.
        /// </summary>
        public bool KeepWorkingFile { get; set; }

        /// <summary>
        /// Optional local-source presence-check performance stats for logging/testing.
        /// </summary>
        public LocalDicomPresenceCheckStats? PresenceCheckStats { get; set; }

        /// <summary>The finalize result of a cloud-received instance: its working file, branch and outcome.</summary>
        public string? SourceWorkingName { get; set; }
        public Guid AppImageId { get; set; }
        public LocalDicomIndexRecord? Record { get; set; }
        public Windows.Storage.StorageFile? RetainedFile { get; set; }
        public bool Success { get; set; }
        public string? FailureDetail { get; set; }
        public string? Branch { get; set; }
        public string? AuthoritativePatientId { get; set; }
        public string? PatientGuardSummary { get; set; }
        public long ResumeClaimToken { get; set; }
    }

    internal sealed class LocalDicomPresenceCheckStats
    {
        public long ElapsedMs { get; set; }
        public int CandidatePatients { get; set; }
        public int ImagesInspected { get; set; }
        public int IdentityApiCalls { get; set; }
        public int IdentityCacheHits { get; set; }
        public int IdentityLocalIndexHits { get; set; }
        public int IdentityNegativeCacheHits { get; set; }
        public bool Matched { get; set; }
    }

    /// <summary>
    /// Represents a local same-SOP image match found anywhere in the local DICOM repository.
    /// </summary>
    internal sealed class LocalDicomDradeZaPresenceMatch
    {
        /// <summary>
        /// The local AppImages.Id for the existing repository image.
        /// </summary>
        public System.Guid AppImageId { get; set; }

        /// <summary>
        /// The SOP Instance UID found for the existing image.
        /// </summary>
        public string? SopInstanceUid { get; set; }

        /// <summary>
        /// The cloud HD image URL, if one has been assigned.
        /// </summary>
        public string? CloudHdImgUrl { get; set; }

        /// <summary>
        /// How the match was found.
        /// </summary>
        public string? MatchSource { get; set; }
    }
}
