/*
 * Defines the plain data types for importing DICOM files from a local folder: a request with the
 * source folder, scan switches and numeric limits; a provenance record with the private-tag
 * constants it is read from; and result types holding run counters, per-file outcomes and folder
 * errors. Every member is an auto-property or a constant, so validation, limit enforcement and
 * agreement between flags must come from the code that fills these objects. The run result repeats
 * several request fields (DryRun, ImportMode, Recursive, SourceLabel), so it can be reported
 * without the request that produced it.
 */
using System;
using System.Collections.Generic;
using Windows.Storage;
using Windows.Storage.Streams;
using FellowOakDicom;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Buffer;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Input to one filesystem import run. Nothing here checks the values, so a caller may combine
    /// switches or limits freely and the consumer must cope with each combination.
    /// </summary>
    internal sealed class LocalDicomFilesystemImportRequest
    {
        /// <summary>
        /// Has no initializer, so it stays null until a caller sets it.
        /// </summary>
        public StorageFolder SourceFolder
        {
            get;
            set;
        }

        public string SourceLabel
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to true, as do the next three switches. Property initializers run at
        /// construction, so values set in an object initializer replace these defaults.
        /// </summary>
        public bool Recursive
        {
            get;
            set;
        } = true;

        public bool ProbeFilesWithoutDicomExtension
        {
            get;
            set;
        } = true;

        public bool ImportDicomdirReferencedFiles
        {
            get;
            set;
        } = true;

        public bool IncludeLooseDicomCandidates
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Has no initializer, so a new request carries the enum's zero value.
        /// </summary>
        public LocalDicomFilesystemImportMode ImportMode
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to false, unlike the four switches above.
        /// </summary>
        public bool ProbeUnknownFileTypes
        {
            get;
            set;
        }

        public bool DryRun
        {
            get;
            set;
        }

        /// <summary>
        /// The three limits are plain ints with no range check. Zero or negative values are kept
        /// exactly as given, and the defaults are 1000, 500 and 500.
        /// </summary>
        public int MaxFileCandidates
        {
            get;
            set;
        } = 1000;

        public int MaxRegisteredInstances
        {
            get;
            set;
        } = 500;

        public int MaxItemResults
        {
            get;
            set;
        } = 500;

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool RequireDicomdir
        {
            get;
            set;
        }

        /// <summary>
        /// Null unless assigned, so readers must treat null as an empty list.
        /// </summary>
        public IReadOnlyList<string> AdditionalFileExtensions
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Holds the provenance values read from one private DICOM block, together with the tag numbers
    /// and the fixed string values used to find and classify them.
    /// </summary>
    internal sealed class LocalDicomDradeZaProvenance
    {
        /// <summary>
        /// A DICOM private group number must be odd, and 0x0011 is odd.
        /// </summary>
        public const ushort PrivateGroup = 0x0011;
        /// <summary>
        /// Under DICOM private-tag rules, the creator value stored at (0011,0010) reserves the
        /// element block 0x10xx in this group. Every element constant below starts with 0x10, so it
        /// falls in that block; for example, SourceFileLengthElement 0x100A addresses tag
        /// (0011,100A).
        /// </summary>
        public const ushort CreatorElement = 0x0010;
        public const ushort SchemaVersionElement = 0x1001;
        public const ushort SourceSystemElement = 0x1002;
        public const ushort UnifiedImageIdElement = 0x1003;
        public const ushort WrapperIdentityKindElement = 0x1004;
        public const ushort GeneratedUidNamespaceElement = 0x1005;
        public const ushort SourceFileTypeElement = 0x1006;
        public const ushort SourceFingerprintAlgorithmElement = 0x1007;
        public const ushort SourceFingerprintKindElement = 0x1008;
        public const ushort SourceFingerprintValueElement = 0x1009;
        public const ushort SourceFileLengthElement = 0x100A;
        public const ushort SourceModalityHintElement = 0x100B;
        public const ushort SourceDeviceIdHintElement = 0x100C;
        public const ushort SourceDeviceNameHintElement = 0x100D;
        public const ushort OriginalStudyInstanceUidElement = 0x100E;
        public const ushort OriginalSeriesInstanceUidElement = 0x100F;
        public const ushort OriginalSopInstanceUidElement = 0x1010;
        public const ushort OriginalSopClassUidElement = 0x1011;
        public const ushort OriginalDicomContentSha256Element = 0x1012;
        /// <summary>
        /// A reader finds the block by matching this creator string exactly, so changing it stops
        /// every existing tag in the block from resolving.
        /// </summary>
        public const string PrivateCreator = "DRADEZA_PROVENANCE";
        public const string SchemaVersionValue = "lorvidex-provenance-v1";
        public const string SourceSystemValue = "DradeZa";
        public const string SourceFingerprintAlgorithmValue = "sha256";
        /// <summary>
        /// These two strings are the known values for SourceFingerprintKind, and
        /// SourceFingerprintAlgorithmValue is the value for SourceFingerprintAlgorithm.
        /// </summary>
        public const string SourceContentFingerprintKind = "source-content-sha256";
        public const string SourceUrlLengthFingerprintKind = "source-url-length-sha256";
        /// <summary>
        /// These two strings are the known values for WrapperIdentityKind.
        /// </summary>
        public const string VirtualGeneratedWrapperKind = "virtual-generated-dicom";
        public const string VirtualEncapsulatedPdfWrapperKind = "virtual-encapsulated-pdf-dicom";

        /// <summary>
        /// IsPresent and IsStrong are separate flags, and nothing in this class ties either one to
        /// WeakReason.
        /// </summary>
        public bool IsPresent
        {
            get;
            set;
        }

        public bool IsStrong
        {
            get;
            set;
        }

        public string SchemaVersion
        {
            get;
            set;
        }

        public string SourceSystem
        {
            get;
            set;
        }

        public string UnifiedImageId
        {
            get;
            set;
        }

        /// <summary>
        /// Being nullable, this keeps a missing value apart from Guid.Empty, alongside the raw
        /// UnifiedImageId string.
        /// </summary>
        public Guid? UnifiedImageGuid
        {
            get;
            set;
        }

        public string WrapperIdentityKind
        {
            get;
            set;
        }

        public string GeneratedUidNamespace
        {
            get;
            set;
        }

        public string SourceFileType
        {
            get;
            set;
        }

        public string SourceFingerprintAlgorithm
        {
            get;
            set;
        }

        public string SourceFingerprintKind
        {
            get;
            set;
        }

        public string SourceFingerprintValue
        {
            get;
            set;
        }

        /// <summary>
        /// Being nullable, this keeps a missing length apart from a real length of zero.
        /// </summary>
        public ulong? SourceFileLength
        {
            get;
            set;
        }

        public string SourceModalityHint
        {
            get;
            set;
        }

        public string SourceDeviceIdHint
        {
            get;
            set;
        }

        public string SourceDeviceNameHint
        {
            get;
            set;
        }

        /// <summary>
        /// These four fields and OriginalDicomContentSha256 mirror elements 0x100E through 0x1012.
        /// </summary>
        public string OriginalStudyInstanceUid
        {
            get;
            set;
        }

        public string OriginalSeriesInstanceUid
        {
            get;
            set;
        }

        public string OriginalSopInstanceUid
        {
            get;
            set;
        }

        public string OriginalSopClassUid
        {
            get;
            set;
        }

        public string OriginalDicomContentSha256
        {
            get;
            set;
        }

        public string WeakReason
        {
            get;
            set;
        }
    }

    internal sealed partial class LocalDicomFilesystemImportResult
    {
        /// <summary>
        /// Attempted and Succeeded are independent, so a run can be attempted and still fail.
        /// FailureDetail is the only text field that describes a run-level failure.
        /// </summary>
        public bool Attempted
        {
            get;
            set;
        }

        public bool Succeeded
        {
            get;
            set;
        }

        public bool DryRun
        {
            get;
            set;
        }

        public LocalDicomFilesystemImportMode ImportMode
        {
            get;
            set;
        }

        public string FailureDetail
        {
            get;
            set;
        }

        public string SourceFolderPath
        {
            get;
            set;
        }

        public string SourceLabel
        {
            get;
            set;
        }

        public bool Recursive
        {
            get;
            set;
        }

        /// <summary>
        /// These flags are separate from the counters, and nothing here links them to the request's
        /// MaxFileCandidates or MaxRegisteredInstances.
        /// </summary>
        public bool CandidateLimitReached
        {
            get;
            set;
        }

        public bool RegistrationLimitReached
        {
            get;
            set;
        }

        /// <summary>
        /// All counters start at zero. Nothing in this class keeps them consistent with each other
        /// or with the Items list.
        /// </summary>
        public int ScannedFileCount
        {
            get;
            set;
        }

        public int CandidateFileCount
        {
            get;
            set;
        }

        public int ValidDicomFileCount
        {
            get;
            set;
        }

        public int RegisteredInstanceCount
        {
            get;
            set;
        }

        public int ImportedInstanceCount
        {
            get;
            set;
        }

        public int RegistrationFailureCount
        {
            get;
            set;
        }

        public int AlreadyRetainedInstanceCount
        {
            get;
            set;
        }

        public int ExactDuplicateCount
        {
            get;
            set;
        }

        public int ConflictCount
        {
            get;
            set;
        }

        public int InvalidCandidateCount
        {
            get;
            set;
        }

        public int SkippedFileCount
        {
            get;
            set;
        }

        public int FolderErrorCount
        {
            get;
            set;
        }

        public int WouldImportCount
        {
            get;
            set;
        }

        /// <summary>
        /// The Dicomdir fields start as false, null or zero, and DicomdirParseFailureDetail holds
        /// text apart from the run-level FailureDetail.
        /// </summary>
        public bool DicomdirFound
        {
            get;
            set;
        }

        public string DicomdirPath
        {
            get;
            set;
        }

        public string DicomdirFileSetId
        {
            get;
            set;
        }

        public string DicomdirParseFailureDetail
        {
            get;
            set;
        }

        public int DicomdirRecordCount
        {
            get;
            set;
        }

        public int DicomdirReferencedFileCount
        {
            get;
            set;
        }

        public int DicomdirMissingReferencedFileCount
        {
            get;
            set;
        }

        public int DicomdirIdentityMismatchCount
        {
            get;
            set;
        }

        public int OrphanLooseFileCount
        {
            get;
            set;
        }

        public int DradeZaProvenanceCandidateCount
        {
            get;
            set;
        }

        public int LikelyDradeZaReimportCount
        {
            get;
            set;
        }

        public int WeakDradeZaProvenanceCount
        {
            get;
            set;
        }

        public int PatientCount
        {
            get;
            set;
        }

        public int StudyCount
        {
            get;
            set;
        }

        public int SeriesCount
        {
            get;
            set;
        }

        public int SopInstanceCount
        {
            get;
            set;
        }

        /// <summary>
        /// Study dates are kept as strings, so ordering them depends on the string format the
        /// filling code writes.
        /// </summary>
        public string EarliestStudyDate
        {
            get;
            set;
        }

        public string LatestStudyDate
        {
            get;
            set;
        }

        /// <summary>
        /// The distribution maps go from a key string to a count. They stay null until assigned, so
        /// readers must handle null as well as empty.
        /// </summary>
        public IReadOnlyDictionary<string, int> SopClassDistribution
        {
            get;
            set;
        }

        public IReadOnlyDictionary<string, int> TransferSyntaxDistribution
        {
            get;
            set;
        }

        public IReadOnlyDictionary<string, int> ModalityDistribution
        {
            get;
            set;
        }

        /// <summary>
        /// Both lists are null until assigned.
        /// </summary>
        public IReadOnlyList<LocalDicomFilesystemImportItemResult> Items
        {
            get;
            set;
        }

        public IReadOnlyList<LocalDicomFilesystemImportFolderError> FolderErrors
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Outcome for one scanned file. Each bool is an independent flag, so a file's state is read
    /// from the combination of flags that were set.
    /// </summary>
    internal sealed class LocalDicomFilesystemImportItemResult
    {
        public string SourceFileName
        {
            get;
            set;
        }

        public string SourceFilePath
        {
            get;
            set;
        }

        public string SourceKind
        {
            get;
            set;
        }

        public bool Candidate
        {
            get;
            set;
        }

        public bool ValidDicom
        {
            get;
            set;
        }

        public bool Registered
        {
            get;
            set;
        }

        public bool Imported
        {
            get;
            set;
        }

        public bool RegistrationFailed
        {
            get;
            set;
        }

        public bool AlreadyRetainedBeforeImport
        {
            get;
            set;
        }

        public bool ExactDuplicate
        {
            get;
            set;
        }

        /// <summary>
        /// Quarantine and detection are recorded separately, so a conflict can be detected without
        /// being quarantined.
        /// </summary>
        public bool ConflictQuarantined
        {
            get;
            set;
        }

        public bool ConflictDetected
        {
            get;
            set;
        }

        public bool WouldImport
        {
            get;
            set;
        }

        public bool Skipped
        {
            get;
            set;
        }

        public bool ReferencedByDicomdir
        {
            get;
            set;
        }

        public bool OrphanLooseFile
        {
            get;
            set;
        }

        public bool DicomdirIdentityMismatch
        {
            get;
            set;
        }

        /// <summary>
        /// FailureArtifactPath is a second path next to SourceFilePath and RetainedFilePath, with
        /// no link between them enforced here.
        /// </summary>
        public string FailureDetail
        {
            get;
            set;
        }

        public string FailureArtifactPath
        {
            get;
            set;
        }

        public string SopInstanceUid
        {
            get;
            set;
        }

        public string StudyInstanceUid
        {
            get;
            set;
        }

        public string SeriesInstanceUid
        {
            get;
            set;
        }

        public string RetainedFilePath
        {
            get;
            set;
        }

        public string RetainedSourceKind
        {
            get;
            set;
        }

        public string LocalContentSha256
        {
            get;
            set;
        }

        /// <summary>
        /// These copy the parsed provenance onto the item. The reimport verdict and its match
        /// detail are separate fields.
        /// </summary>
        public bool DradeZaProvenancePresent
        {
            get;
            set;
        }

        public bool DradeZaProvenanceStrong
        {
            get;
            set;
        }

        public string DradeZaUnifiedImageId
        {
            get;
            set;
        }

        public string DradeZaWrapperIdentityKind
        {
            get;
            set;
        }

        public bool LikelyDradeZaReimport
        {
            get;
            set;
        }

        public string DradeZaReimportMatchDetail
        {
            get;
            set;
        }

        public string DradeZaProvenanceWeakReason
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Records one folder that could not be read, as a path and the failure text.
    /// </summary>
    internal sealed class LocalDicomFilesystemImportFolderError
    {
        public string FolderPath
        {
            get;
            set;
        }

        public string FailureDetail
        {
            get;
            set;
        }
    }
}
