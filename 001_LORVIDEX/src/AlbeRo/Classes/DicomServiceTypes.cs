using System;
using System.Collections.Generic;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The DICOM settings of this node: its own AE title and port, and the peers, DICOMweb endpoints, rules and
    /// worklist presets kept with them (ConfigService.GetDicomSettings fills it from the app settings).
    /// </summary>
    public class DicomSettings
    {
        public string AETitle { get; set; }
        public int Port { get; set; }
        public bool UseIpv6 { get; set; }
        public List<DicomRemoteApplicationEntity> RemoteApplicationEntities { get; set; }
        public List<DicomWebEndpoint> DicomWebEndpoints { get; set; }
        public List<DicomAutomationRule> AutomationRules { get; set; }
        public List<DicomAutomationProfile> AutomationProfiles { get; set; }
        public List<DicomMwlPreset> MwlPresets { get; set; }
        public string ActiveMwlPresetId { get; set; }
        public bool EnableCloudQueryRetrieveDiscovery { get; set; }
        public bool EnableCloudQueryRetrieveMaterialization { get; set; }

        /// <summary>The port as text, as the older settings stored it.</summary>
        public string PortNumber => Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What a local C-MOVE/C-GET (or a cloud materialisation) asks for.</summary>
    public sealed class LocalDicomRetrieveCriteria
    {
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public int MaxInstances { get; set; }

        /// <summary>A copy with trimmed values (empty ones null) and a positive instance cap.</summary>
        public LocalDicomRetrieveCriteria Normalize()
        {
            return new LocalDicomRetrieveCriteria
            {
                StudyInstanceUid = Trimmed(StudyInstanceUid),
                SeriesInstanceUid = Trimmed(SeriesInstanceUid),
                SopInstanceUid = Trimmed(SopInstanceUid),
                SopClassUid = Trimmed(SopClassUid),
                MaxInstances = MaxInstances > 0 ? MaxInstances : 1000
            };
        }

        /// <summary>A retrieve names at least its study.</summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(StudyInstanceUid);

        /// <summary>True when the instance lies within what the criteria ask for (an empty key matches anything).</summary>
        public bool Matches(string studyInstanceUid, string seriesInstanceUid, string sopInstanceUid)
        {
            bool Same(string wanted, string actual) => string.IsNullOrWhiteSpace(wanted) || string.Equals(wanted.Trim(), actual?.Trim(), StringComparison.Ordinal);
            return Same(StudyInstanceUid, studyInstanceUid) && Same(SeriesInstanceUid, seriesInstanceUid) && Same(SopInstanceUid, sopInstanceUid);
        }

        private static string Trimmed(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>One instance a local retrieve resolved: where its file is and where it came from.</summary>
    public sealed class LocalDicomRetrieveInstance
    {
        public string InternalInstanceId { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string TransferSyntaxUid { get; set; }
        public int? InstanceNumber { get; set; }
        public string FilePath { get; set; }
        public string ContentSha256 { get; set; }
        public string ResultSource { get; set; }
        public string RetrieveAvailability { get; set; }
        public string MaterializationDetail { get; set; }

        /// <summary>For a materialised cloud image: the source's length and the bytes read, which URL it came from, and the cloud's access tier and archive status.</summary>
        public ulong SourceFileLength { get; set; }
        public ulong SourceBytesRead { get; set; }
        public string SourceUrlKind { get; set; }
        public string SourceAccessTier { get; set; }
        public string SourceArchiveStatus { get; set; }
    }

    public enum LocalDicomQueryLevel
    {
        Study,
        Series,
        Image
    }

    /// <summary>A query of the local DICOM index.</summary>
    public sealed class LocalDicomQueryCriteria
    {
        public LocalDicomQueryLevel Level { get; set; } = LocalDicomQueryLevel.Study;
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string Modality { get; set; }
        public string StudyDate { get; set; }
        public string SourceWorkingName { get; set; }
        public bool IncludeEvicted { get; set; }
        public int MaxResults { get; set; }
    }

    /// <summary>One answer of a local or cloud C-FIND.</summary>
    public sealed class LocalDicomQueryResult
    {
        public LocalDicomQueryLevel Level { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string Modality { get; set; }
        public string StudyDate { get; set; }
        public int? MatchingInstanceCount { get; set; }
        public string ResultSource { get; set; }
        public string RetrieveAvailability { get; set; }
    }

    /// <summary>The DICOM identity given to a cloud image when it is served as DICOM.</summary>
    public sealed class CloudImageDicomIdentity
    {
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string SourceFileType { get; set; }
        public string SourceContentSha256 { get; set; }
        public long SourceFileLength { get; set; }
        public bool IsVirtualGenerated { get; set; }
        public bool IsVirtualEncapsulatedPdf { get; set; }
    }

    /// <summary>The patient a retained DICOM object names (used to find its patient in DradeZa).</summary>
    public sealed class LocalDicomPatientIdentity
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string PatientId { get; set; }
        public long DateOfBirthMillis { get; set; }
    }

    /// <summary>The DICOM identity the cloud keeps for an app image (its dicomtags answer).</summary>
    public sealed class DicomImageIdentity
    {
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string FileType { get; set; }
        public int? Rows { get; set; }
        public int? Columns { get; set; }
    }

    /// <summary>What a storage-confirmation request row on the settings page is about.</summary>
    public enum StorageConfirmationRowKind
    {
        NotRegistered,
        NewRouting,
        AddCallback,
        RegisteredElsewhere,
        SeveralAddresses,
        TurnedOff
    }

    /// <summary>Delivery states of a storage commitment event report (column report_delivery_state).</summary>
    internal static class LocalDicomStorageCommitmentReportDeliveryState
    {
        public const string Pending = "pending";
        public const string PendingDurability = "pending-durability";
        public const string EventReportSent = "event-report-sent";
        public const string EventReportFailed = "event-report-failed";
    }

    /// <summary>Answer of a C-ECHO/association probe of a remote AE.</summary>
    public sealed class RemoteDicomVerificationCriteria
    {
        public DicomRemoteApplicationEntity Source { get; set; }
        public string AuditSource { get; set; }
    }

    public sealed class RemoteDicomVerificationResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public bool VerificationSucceeded { get; set; }
        public bool VerificationPresentationContextAccepted { get; set; }
        public bool AssociationAccepted { get; set; }
        public bool AssociationRejected { get; set; }
        public string AssociationRejectionDetail { get; set; }
        public string ResponseStatus { get; set; }
        public string FailureDetail { get; set; }
        public string DiagnosticMessage { get; set; }
        public bool QueryCapabilityAccepted { get; set; }
        public bool RetrieveCapabilityAccepted { get; set; }
        public int AcceptedStoragePresentationContextCount { get; set; }
        public bool StudyRootQueryModelAccepted { get; set; }
        public bool StudyRootCFindAccepted { get; set; }
        public bool StudyRootCMoveAccepted { get; set; }
        public bool StudyRootCGetAccepted { get; set; }
        public bool PatientRootQueryModelAccepted { get; set; }
        public bool PatientRootCFindAccepted { get; set; }
        public bool PatientRootCMoveAccepted { get; set; }
        public bool PatientRootCGetAccepted { get; set; }
        public bool ModalityWorklistQueryModelAccepted { get; set; }
        public bool ModalityWorklistCFindAccepted { get; set; }
        public IReadOnlyList<string> ObservedCapabilities { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ObservedQueryModels { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ObservedServices { get; set; } = Array.Empty<string>();
        public IReadOnlyList<RemoteDicomPresentationContextObservation> PresentationContexts { get; set; } = Array.Empty<RemoteDicomPresentationContextObservation>();
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    /// <summary>One instance seen at a remote archive, and whether (and where) it is already kept here.</summary>
    public sealed class RemoteDicomInstanceDetail
    {
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SopClassUid { get; set; }
        public string InstanceNumber { get; set; }
        public bool IsSavedLocally { get; set; }
        public string LocalRetainedFilePath { get; set; }
        public string LocalContentSha256 { get; set; }
        public string LocalAppImageId { get; set; }
        public string LocalSourceKind { get; set; }
    }

    /// <summary>What a C-MOVE to a remote archive asks for.</summary>
    public sealed class RemoteDicomMoveCriteria
    {
        public string SourceAETitle { get; set; }
        public string MoveDestinationAETitle { get; set; }
        public string QueryModel { get; set; }
        public string RetrieveLevel { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string AuditSource { get; set; }
    }

    /// <summary>One instance a remote retrieve brought in, and what this node did with it.</summary>
    public sealed class RemoteDicomRetrievedInstance
    {
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public bool Registered { get; set; }
        public bool AlreadySavedLocally { get; set; }
        public bool SkippedBecauseAlreadySaved { get; set; }
        public string RetainedFilePath { get; set; }
        public string RetainedSourceKind { get; set; }
        public string LocalContentSha256 { get; set; }
        public string IncomingContentSha256 { get; set; }
        public string AppImageId { get; set; }
        public string CloudOriginalState { get; set; }
        public bool AcceptanceAttempted { get; set; }
        public bool AcceptedIntoDradeZa { get; set; }
        public bool AlreadyPresentInDradeZa { get; set; }
        public string AcceptanceDetail { get; set; }
    }
}
