/*
 * Declares the data shapes used when exporting images as a DICOM directory package: a public
 * export result, a public scope request with its defaults, internal discovery and ledger-read
 * results, a cost policy and a cost estimate, and the manifest, checkpoint, ledger-record and
 * per-entry records that describe what a package holds. Apart from the constructors of the
 * request, discovery-result and ledger-read types, every member is an auto-property with no logic,
 * so these types hold values and enforce no rules of their own. Many types repeat the same field
 * names and types, so values can be moved between them field by field. Examples are the byte and
 * count totals, the DicomDir outcome fields and the cost fields. A collection property is null
 * until assigned unless a constructor or property initializer creates it.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.PointOfService;
using Windows.Graphics.Display;
using Windows.Graphics.Printing;
using Windows.Storage;
using Microsoft.Extensions.DependencyInjection;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Popups;
using Newtonsoft.Json;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Printing;
using AlbeRo.Models;
using AlbeRo.Services;
using AlbeRo.Entities;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls.Primitives;
using FellowOakDicom;
using FellowOakDicom.Imaging;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        public sealed partial class VirtualDicomDirectoryExportResult
        {
            /// <summary>
            /// Holds the outcome of one export; string and reference properties start null and
            /// numbers start at zero, so an unset count cannot be told apart from a real zero by
            /// looking at the value alone.
            /// </summary>
            public int ExportedCount { get; set; }
            public StorageFolder PackageFolder { get; set; }
            public int SkippedCount { get; set; }
            public int DuplicateSopConflictCount { get; set; }
            /// <summary>
            /// Byte totals are ulong, so they cannot be negative. PackageBytesWritten through
            /// ConvertedToDicomCount, except the result-only fields above, have the same names and
            /// types as in VirtualDicomDirectoryManifestSummary. That covers the four byte totals,
            /// the four unique-file counts, SourceBytesRead and the three materialization counts,
            /// so each value can be assigned across directly.
            /// </summary>
            public ulong PackageBytesWritten { get; set; }
            public ulong PackageDicomBytesWritten { get; set; }
            public ulong PackageOriginalBytesWritten { get; set; }
            public ulong PackageCompatibilityDicomBytesWritten { get; set; }
            public int UniquePackageFileCount { get; set; }
            public int UniqueDicomFileCount { get; set; }
            public int UniqueOriginalFileCount { get; set; }
            public int UniqueCompatibilityDicomCopyFileCount { get; set; }
            public ulong SourceBytesRead { get; set; }
            public int MaterializationFailureDetailCount { get; set; }
            public int NativeDicomPassThroughCount { get; set; }
            public int ConvertedToDicomCount { get; set; }
            /// <summary>
            /// The four DicomDir fields match the same-named fields of the manifest and checkpoint,
            /// which additionally carry DicomDirFileSha256.
            /// </summary>
            public string DicomDirStatus { get; set; }
            public string DicomDirDetail { get; set; }
            public int DicomDirReferencedFileCount { get; set; }
            public ulong DicomDirFileLength { get; set; }
            /// <summary>
            /// CostPolicyVersion, PriceSnapshotId, CostEstimateMode,
            /// SourceTierAssumptionWhenUnknown and CostCurrency correspond to PolicyVersion,
            /// PriceSnapshotId, EstimateMode, SourceTierAssumptionWhenUnknown and Currency in
            /// VirtualDicomDirectoryCostEstimate.
            /// </summary>
            public string CostPolicyVersion { get; set; }
            public string PriceSnapshotId { get; set; }
            public string CostEstimateMode { get; set; }
            public string SourceTierAssumptionWhenUnknown { get; set; }
            public string CostCurrency { get; set; }
            /// <summary>
            /// These eight values are decimal, which stores base-10 digits exactly, so 0.1 plus 0.2
            /// gives exactly 0.3 rather than a binary approximation. Each shares its name and type
            /// with VirtualDicomDirectoryCostEstimate, except CostMarkupMultiplier, which
            /// corresponds to MarkupMultiplier there.
            /// </summary>
            public decimal EstimatedInternalAzureCostUsd { get; set; }
            public decimal EstimatedCustomerChargeUsd { get; set; }
            public decimal SourceRetrievalCostUsd { get; set; }
            public decimal SourceReadOperationCostUsd { get; set; }
            public decimal SourceEgressCostUsd { get; set; }
            public decimal CostMarkupMultiplier { get; set; }
            public decimal MinimumCustomerChargeUsd { get; set; }
            public decimal FreeEgressPoolAppliedGb { get; set; }
            /// <summary>
            /// CurrentLocationId, AllLocations, AllHistory, UtcStart, UtcEnd, HydrateImages and
            /// ExportAllPatientImagesForDiscoveredPatients have the same names and types as in
            /// DicomExportScopeRequest. SelectionMode and DateFilterApplied have no counterpart
            /// there.
            /// </summary>
            public string SelectionMode { get; set; }
            public bool DateFilterApplied { get; set; }
            public long UtcStart { get; set; }
            public long UtcEnd { get; set; }
            public string CurrentLocationId { get; set; }
            public bool AllLocations { get; set; }
            public bool AllHistory { get; set; }
            public bool HydrateImages { get; set; }
            public bool ExportAllPatientImagesForDiscoveredPatients { get; set; }
            /// <summary>
            /// PatientHydrationFailedCount matches the same-named field of
            /// DicomExportScopeDiscoveryResult. The Discovery*WindowCount fields pair with
            /// WindowCount, CompletedWindowCount, SplitWindowCount, IncompleteWindowCount and
            /// FailedWindowCount there.
            /// </summary>
            public string DiscoveryRunId { get; set; }
            public string DiscoveryLedgerPath { get; set; }
            public string DiscoverySummaryPath { get; set; }
            public string DiscoveryCheckpointPath { get; set; }
            public int DiscoveredPatientCount { get; set; }
            public int HydratedPatientCount { get; set; }
            public int PatientHydrationFailedCount { get; set; }
            public int DiscoveryWindowCount { get; set; }
            public int DiscoveryCompletedWindowCount { get; set; }
            public int DiscoverySplitWindowCount { get; set; }
            public int DiscoveryIncompleteWindowCount { get; set; }
            public int DiscoveryFailedWindowCount { get; set; }
            /// <summary>
            /// Also present with the same name and type on VirtualDicomDirectoryRunSummary.
            /// </summary>
            public int DateFilteredImageSkippedCount { get; set; }
        }

        /// <summary>
        /// Boolean options the constructor does not set start false, UtcStart and UtcEnd start at
        /// zero, and CurrentLocationId starts null.
        /// </summary>
        public sealed class DicomExportScopeRequest
        {
            public bool DiscoverOnly { get; set; }
            /// <summary>
            /// The constructor runs before any object-initializer assignments, so an initializer
            /// can override every default set here. Both lists are created empty, so code can add
            /// to them straight away; ExportAllPatients starts true while SelectedPatients starts
            /// with no entries.
            /// </summary>
            public DicomExportScopeRequest()
            {
                ExportAllPatients = true;
                // Assigning false to HydrateImages and 0 to MaxPatientsToHydrate matches what
                // these fields would hold anyway; the lines spell the defaults out without
                // changing them.
                HydrateImages = false;
                ActivityCapThreshold = 1000;
                // TimeSpan.FromHours(1).TotalMilliseconds is the double 3600000.0, and the cast to
                // long yields 3600000, the default held by MinimumWindowMillis.
                MinimumWindowMillis = (long)TimeSpan.FromHours(1).TotalMilliseconds;
                MaxWindowDepth = 16;
                MaxPatientsToHydrate = 0;
                Modalities = new List<string>();
                SelectedPatients = new List<Patient>();
            }

            public string CurrentLocationId { get; set; }
            public bool AllLocations { get; set; }
            public bool AllHistory { get; set; }
            public long UtcStart { get; set; }
            public long UtcEnd { get; set; }
            /// <summary>
            /// The setters accept any list, including null, so assigning null replaces the
            /// constructor's empty list and readers cannot rely on these being non-null.
            /// </summary>
            public List<string> Modalities { get; set; }
            public bool IncludeOriginals { get; set; }
            public bool IncludePatientInfoInOriginalFilenames { get; set; }
            public bool IncludeDicomCompatibilityCopies { get; set; }
            public bool ResumeExistingPackage { get; set; }
            public bool HydrateImages { get; set; }
            public bool ExportAllPatientImagesForDiscoveredPatients { get; set; }
            public bool ExportAllPatients { get; set; }
            public List<Patient> SelectedPatients { get; set; }
            public int ActivityCapThreshold { get; set; }
            public long MinimumWindowMillis { get; set; }
            public int MaxWindowDepth { get; set; }
            public int MaxPatientsToHydrate { get; set; }
        }

        /// <summary>
        /// Patients is created empty by the constructor, while ScanResult and Error stay null until
        /// assigned and every count starts at zero.
        /// </summary>
        private sealed class DicomExportScopeDiscoveryResult
        {
            public DicomExportScopeDiscoveryResult()
            {
                Patients = new List<Patient>();
            }

            public VirtualDicomCandidateLedgerDryRunResult ScanResult { get; set; }
            public List<Patient> Patients { get; set; }
            public int CandidatePatientCount { get; set; }
            public int PatientHydrationFailedCount { get; set; }
            /// <summary>
            /// LedgerReadFailed is a plain flag with no link to Error in this type, so each has to
            /// be set on its own.
            /// </summary>
            public bool LedgerReadFailed { get; set; }
            public string Error { get; set; }
            public int WindowCount { get; set; }
            public int CompletedWindowCount { get; set; }
            public int SplitWindowCount { get; set; }
            public int IncompleteWindowCount { get; set; }
            public int FailedWindowCount { get; set; }
        }

        private sealed class DicomExportScopeLedgerPatientReadResult
        {
            /// <summary>
            /// This property initializer runs before the constructor body, so both collections
            /// exist on every new instance. The ordinal comparer makes keys case-sensitive and
            /// culture-independent, so "Skipped" and "skipped" are counted under separate keys.
            /// </summary>
            public Dictionary<string, int> ExcludedReasonCounts { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
            public int LedgerLinesRead { get; set; }
            public DicomExportScopeLedgerPatientReadResult()
            {
                PatientIds = new List<Guid>();
            }

            /// <summary>
            /// List&lt;Guid&gt; keeps insertion order and does not reject duplicates, so the same
            /// id added twice appears twice.
            /// </summary>
            public List<Guid> PatientIds { get; set; }
            public bool ReadFailed { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Every rate is decimal. Hot, Cool, Cold, ArchiveStandard and ArchivePriority each have a
        /// read-operation rate, and all but Hot also have a retrieval rate per GB. Egress has a
        /// single rate.
        /// </summary>
        private sealed class VirtualDicomDirectoryCostPolicy
        {
            public string SchemaVersion { get; set; }
            public string PolicyVersion { get; set; }
            public string PriceSnapshotId { get; set; }
            public string Currency { get; set; }
            public string Region { get; set; }
            public string Redundancy { get; set; }
            public string SourceTierAssumptionWhenUnknown { get; set; }
            public string EstimateMode { get; set; }
            /// <summary>
            /// MarkupMultiplier, MinimumCustomerChargeUsd and FreeEgressPoolAppliedGb reappear with
            /// the same names and types on VirtualDicomDirectoryCostEstimate.
            /// </summary>
            public decimal MarkupMultiplier { get; set; }
            public decimal MinimumCustomerChargeUsd { get; set; }
            public decimal EgressUsdPerGb { get; set; }
            public decimal HotReadOperationUsdPer10k { get; set; }
            public decimal CoolRetrievalUsdPerGb { get; set; }
            public decimal CoolReadOperationUsdPer10k { get; set; }
            public decimal ColdRetrievalUsdPerGb { get; set; }
            public decimal ColdReadOperationUsdPer10k { get; set; }
            public decimal ArchiveStandardRetrievalUsdPerGb { get; set; }
            public decimal ArchiveStandardReadOperationUsdPer10k { get; set; }
            public decimal ArchivePriorityRetrievalUsdPerGb { get; set; }
            public decimal ArchivePriorityReadOperationUsdPer10k { get; set; }
            public decimal FreeEgressPoolAppliedGb { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// SchemaVersion, PolicyVersion, PriceSnapshotId, Currency, EstimateMode and
        /// SourceTierAssumptionWhenUnknown share names and types with
        /// VirtualDicomDirectoryCostPolicy. Region, Redundancy, Notes and the per-tier rates exist
        /// only on the policy.
        /// </summary>
        private sealed class VirtualDicomDirectoryCostEstimate
        {
            public string SchemaVersion { get; set; }
            public string PolicyVersion { get; set; }
            public string PriceSnapshotId { get; set; }
            public string Currency { get; set; }
            public string EstimateMode { get; set; }
            public string SourceTierAssumptionWhenUnknown { get; set; }
            public ulong PackageBytesWritten { get; set; }
            public ulong PackageDicomBytesWritten { get; set; }
            public ulong PackageOriginalBytesWritten { get; set; }
            public ulong PackageCompatibilityDicomBytesWritten { get; set; }
            public ulong SourceBytesRead { get; set; }
            /// <summary>
            /// SourceReadOperationCount is int while SourceBytesRead is ulong, so the operation
            /// count is limited to about 2.1 billion.
            /// </summary>
            public int SourceReadOperationCount { get; set; }
            public int NativeDicomPassThroughCount { get; set; }
            public int ConvertedToDicomCount { get; set; }
            /// <summary>
            /// Both dictionaries are null on a new instance. Whoever assigns them also chooses the
            /// key comparer, and tier names are plain strings whose casing must match that
            /// comparer.
            /// </summary>
            public Dictionary<string, ulong> SourceBytesByAccessTier { get; set; }
            public Dictionary<string, int> SourceReadOperationsByAccessTier { get; set; }
            public decimal SourceRetrievalCostUsd { get; set; }
            public decimal SourceReadOperationCostUsd { get; set; }
            public decimal SourceEgressCostUsd { get; set; }
            public decimal EstimatedInternalAzureCostUsd { get; set; }
            public decimal EstimatedCustomerChargeUsd { get; set; }
            public decimal MarkupMultiplier { get; set; }
            public decimal MinimumCustomerChargeUsd { get; set; }
            public decimal FreeEgressPoolAppliedGb { get; set; }
        }

        private sealed partial class VirtualDicomDirectoryManifest
        {
            /// <summary>
            /// The package-level record covers identity, status and timestamps, export options, the
            /// ledger summary, the DicomDir outcome, cost data, totals, per-image Entries and
            /// RunHistory. SelectedModalities, Entries and RunHistory are null until assigned.
            /// </summary>
            public int PatientCount { get; set; }
            public int ImageCount { get; set; }
            public string DicomDirFileName { get; set; }
            public int DicomDirFileCount { get; set; }
            public string LastRunId { get; set; }
            public string SchemaVersion { get; set; }
            public string BatchId { get; set; }
            public string Status { get; set; }
            /// <summary>
            /// DateTimeOffset here is not nullable, so an unset CompletedAtLocal holds
            /// default(DateTimeOffset), the minimum value, rather than null. Comparing against
            /// default is the way to detect it.
            /// </summary>
            public DateTimeOffset CreatedAtLocal { get; set; }
            public DateTimeOffset UpdatedAtLocal { get; set; }
            public DateTimeOffset CompletedAtLocal { get; set; }
            /// <summary>
            /// ActiveRunId and LastRunId are separate strings, and nothing in this type keeps them
            /// equal or different.
            /// </summary>
            public string ActiveRunId { get; set; }
            public string SelectionMode { get; set; }
            public bool IncludeOriginals { get; set; }
            public bool IncludePatientInfoInOriginalFilenames { get; set; }
            public bool IncludeDicomCompatibilityCopies { get; set; }
            /// <summary>
            /// ManifestFlushInterval also appears on the checkpoint, and LedgerReplayAppliedCount
            /// appears on the checkpoint and on VirtualDicomDirectoryRunSummary.
            /// </summary>
            public int ManifestFlushInterval { get; set; }
            public int LedgerReplayAppliedCount { get; set; }
            public List<string> SelectedModalities { get; set; }
            public VirtualDicomDirectoryLedgerSummary Ledger { get; set; }
            public string DicomDirStatus { get; set; }
            public string DicomDirDetail { get; set; }
            public int DicomDirReferencedFileCount { get; set; }
            public ulong DicomDirFileLength { get; set; }
            /// <summary>
            /// The manifest and checkpoint carry the same five DicomDir fields. The public result
            /// carries four of them and omits this hash.
            /// </summary>
            public string DicomDirFileSha256 { get; set; }
            public VirtualDicomDirectoryCostPolicy CostPolicy { get; set; }
            public VirtualDicomDirectoryCostEstimate CostEstimate { get; set; }
            public VirtualDicomDirectoryManifestSummary Summary { get; set; }
            public List<VirtualDicomDirectoryManifestEntry> Entries { get; set; }
            public List<VirtualDicomDirectoryRunSummary> RunHistory { get; set; }
        }

        private sealed partial class VirtualDicomDirectoryCheckpoint
        {
            /// <summary>
            /// The checkpoint shares the manifest's identity, status, timestamp, option, ledger,
            /// DicomDir and cost fields. It holds one RunSummary instead of RunHistory and has no
            /// Entries. It adds position fields such as LastLedgerSequence, ProcessedEntryCount,
            /// LastImageId and LastExpectedSopInstanceUid, plus file and folder names.
            /// </summary>
            public int PatientCount { get; set; }
            public int ImageCount { get; set; }
            public string DicomDirFileName { get; set; }
            public int DicomDirFileCount { get; set; }
            public string SchemaVersion { get; set; }
            public string BatchId { get; set; }
            public string RunId { get; set; }
            public string Mode { get; set; }
            public string Status { get; set; }
            public DateTimeOffset CreatedAtLocal { get; set; }
            public DateTimeOffset UpdatedAtLocal { get; set; }
            public DateTimeOffset CompletedAtLocal { get; set; }
            public VirtualDicomDirectoryManifestSummary Summary { get; set; }
            public VirtualDicomDirectoryRunSummary RunSummary { get; set; }
            public VirtualDicomDirectoryLedgerSummary Ledger { get; set; }
            public int ManifestFlushInterval { get; set; }
            public int LedgerReplayAppliedCount { get; set; }
            public bool IncludeOriginals { get; set; }
            public bool IncludePatientInfoInOriginalFilenames { get; set; }
            public bool IncludeDicomCompatibilityCopies { get; set; }
            public string PackageReadmeFileName { get; set; }
            public string DicomCompatibilityFolderName { get; set; }
            /// <summary>
            /// Both sequence fields are long, the same type as
            /// VirtualDicomDirectoryLedgerRecord.Sequence and
            /// VirtualDicomDirectoryLedgerSummary.LastSequence, so any sequence those types hold
            /// fits here without conversion.
            /// </summary>
            public long LastLedgerSequence { get; set; }
            public long LastManifestLedgerSequence { get; set; }
            public int ProcessedEntryCount { get; set; }
            public string LastImageId { get; set; }
            public string LastExpectedSopInstanceUid { get; set; }
            public string ManifestFileName { get; set; }
            public string DicomDirStatus { get; set; }
            public string DicomDirDetail { get; set; }
            public int DicomDirReferencedFileCount { get; set; }
            public ulong DicomDirFileLength { get; set; }
            public string DicomDirFileSha256 { get; set; }
            public VirtualDicomDirectoryCostPolicy CostPolicy { get; set; }
            public VirtualDicomDirectoryCostEstimate CostEstimate { get; set; }
        }

        private sealed class VirtualDicomDirectoryManifestSummary
        {
            /// <summary>
            /// Counts are int and stay below about 2.1 billion, while byte totals are ulong. The
            /// count fields are independent, and nothing here makes them add up to TotalEntries.
            /// </summary>
            public int TotalEntries { get; set; }
            public int ExportedDicomCount { get; set; }
            public int ExportedOriginalCount { get; set; }
            public int ExportedCompatibilityDicomCopyCount { get; set; }
            public int FailedCount { get; set; }
            public int SkippedCount { get; set; }
            public int DuplicateSopConflictCount { get; set; }
            public ulong PackageBytesWritten { get; set; }
            public ulong PackageDicomBytesWritten { get; set; }
            public ulong PackageOriginalBytesWritten { get; set; }
            public ulong PackageCompatibilityDicomBytesWritten { get; set; }
            public int UniquePackageFileCount { get; set; }
            public int UniqueDicomFileCount { get; set; }
            public int UniqueOriginalFileCount { get; set; }
            public int UniqueCompatibilityDicomCopyFileCount { get; set; }
            public ulong SourceBytesRead { get; set; }
            public int MaterializationFailureDetailCount { get; set; }
            public int NativeDicomPassThroughCount { get; set; }
            public int ConvertedToDicomCount { get; set; }
        }

        private sealed class VirtualDicomDirectoryLedgerSummary
        {
            public string SchemaVersion { get; set; }
            public string Kind { get; set; }
            public string RelativePath { get; set; }
            /// <summary>
            /// RowCount and TerminalRowCount are separate int counters; the type itself does not
            /// enforce any relation between them.
            /// </summary>
            public int RowCount { get; set; }
            public int TerminalRowCount { get; set; }
            public long LastSequence { get; set; }
        }

        private sealed class VirtualDicomDirectoryRunSummary
        {
            /// <summary>
            /// DiscoveryWarnings is initialized to an empty list at construction, while
            /// SelectedModalities has no initializer and starts null.
            /// </summary>
            public string ScheduleId { get; set; }
            public string PharmacyId { get; set; }
            public int RequestedExpectedImageCount { get; set; }
            public int DiscoveredMaterializerImageCount { get; set; }
            public int UndiscoveredImageCount { get; set; }
            public int PatientMaterializerInputCount { get; set; }
            public int PatientUndiscoveredImageCount { get; set; }
            public List<string> DiscoveryWarnings { get; set; } = new List<string>();
            public string RunId { get; set; }
            public string Mode { get; set; }
            public string Status { get; set; }
            public DateTimeOffset StartedAtLocal { get; set; }
            public DateTimeOffset CompletedAtLocal { get; set; }
            public bool IncludeOriginals { get; set; }
            public bool IncludePatientInfoInOriginalFilenames { get; set; }
            public bool IncludeDicomCompatibilityCopies { get; set; }
            public int LedgerReplayAppliedCount { get; set; }
            public List<string> SelectedModalities { get; set; }
            public int ProcessedCount { get; set; }
            /// <summary>
            /// Exported, reused, retried, failed and skipped counts are independent fields, so any
            /// total over them has to be computed by the code that fills them.
            /// </summary>
            public int ExportedDicomCount { get; set; }
            public int ReusedDicomCount { get; set; }
            public int RetriedCount { get; set; }
            public int RetrySucceededCount { get; set; }
            public int RetryFailedCount { get; set; }
            public int ExportedOriginalCount { get; set; }
            public int ExportedCompatibilityDicomCopyCount { get; set; }
            public int FailedCount { get; set; }
            public int SkippedCount { get; set; }
            public int DuplicateSopConflictCount { get; set; }
            public int DateFilteredImageSkippedCount { get; set; }
            public int LedgerRowCount { get; set; }
            public int LedgerTerminalRowCount { get; set; }
            public long LastLedgerSequence { get; set; }
            public string LastImageId { get; set; }
            public string Error { get; set; }
        }

        private sealed class VirtualDicomDirectoryLedgerRecord
        {
            public string SchemaVersion { get; set; }
            /// <summary>
            /// Sequence is long, matching the checkpoint and ledger-summary sequence fields.
            /// EntryKey, ImageId, ExpectedSopInstanceUid, Status, Disposition, SkipReason and Error
            /// share names and types with VirtualDicomDirectoryManifestEntry.
            /// </summary>
            public long Sequence { get; set; }
            public string BatchId { get; set; }
            public string RunId { get; set; }
            public string Mode { get; set; }
            public DateTimeOffset RecordedAtLocal { get; set; }
            public string EntryKey { get; set; }
            public string ImageId { get; set; }
            public string ExpectedSopInstanceUid { get; set; }
            public string Status { get; set; }
            public string Disposition { get; set; }
            public string SkipReason { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Entry embeds a whole VirtualDicomDirectoryManifestEntry, so a single record can
            /// carry the full entry state next to its summary fields.
            /// </summary>
            public VirtualDicomDirectoryManifestEntry Entry { get; set; }
        }

        private sealed partial class VirtualDicomDirectoryManifestEntry
        {
            public string DicomFileNameOnDisk { get; set; }
            public string DicomRelativePath { get; set; }
            public string DicomValidationStatus { get; set; }
            public string DicomValidationReason { get; set; }
            public bool DicomValidationAcceptedForStatus { get; set; }
            /// <summary>
            /// ExportedOriginalFiles holds the same type as the single Original property further
            /// down, and starts null.
            /// </summary>
            public List<VirtualDicomDirectoryOriginalEntry> ExportedOriginalFiles { get; set; }
            /// <summary>
            /// CompatibilityDicom and CompatibilityCopy further down are both
            /// VirtualDicomDirectoryCompatibilityCopyEntry.
            /// </summary>
            public VirtualDicomDirectoryCompatibilityCopyEntry CompatibilityDicom { get; set; }
            public string FailureStage { get; set; }
            public string FailureReason { get; set; }
            public string FailureCode { get; set; }
            public string FailureMessage { get; set; }
            /// <summary>
            /// LastAttemptAtLocal is nullable, so "never attempted" can be null. The non-nullable
            /// timestamps below read as default(DateTimeOffset) when unset.
            /// </summary>
            public DateTimeOffset? LastAttemptAtLocal { get; set; }
            public string Notes { get; set; }
            public string Status { get; set; }
            public string LedgerStatus { get; set; }
            public string EntryKey { get; set; }
            public string Disposition { get; set; }
            public string Error { get; set; }
            public string SkipReason { get; set; }
            public string MaterializationFailureCode { get; set; }
            public string MaterializationFailureDetail { get; set; }
            public DateTimeOffset ExportedAtLocal { get; set; }
            public DateTimeOffset LastUpdatedAtLocal { get; set; }
            public DateTimeOffset ReusedAtLocal { get; set; }
            /// <summary>
            /// RunAttempts, AttemptCount and RetryCount are three independent counters; nothing in
            /// the type ties one to another.
            /// </summary>
            public int RunAttempts { get; set; }
            public int AttemptCount { get; set; }
            public int RetryCount { get; set; }
            public string LastRunId { get; set; }
            public string LastRunAction { get; set; }
            public string LastRunDisposition { get; set; }
            /// <summary>
            /// Patient fields, including birth date and age, are plain strings, so no format or
            /// range is checked here.
            /// </summary>
            public string PatientId { get; set; }
            public string PatientEmrId { get; set; }
            public string PatientName { get; set; }
            public string PatientBirthDate { get; set; }
            public string PatientSex { get; set; }
            public string PatientAge { get; set; }
            public string ImageId { get; set; }
            public string SourceFileType { get; set; }
            public string SourceModalityName { get; set; }
            public string SourceDeviceName { get; set; }
            public string SourceEye { get; set; }
            public string SourceCaptureDateLocal { get; set; }
            public string VirtualIdentityStatus { get; set; }
            public string UnsupportedReason { get; set; }
            /// <summary>
            /// The four Expected* UIDs pair with StudyInstanceUid, SeriesInstanceUid,
            /// SopInstanceUid and SopClassUid on VirtualDicomDirectoryDicomEntry, letting expected
            /// and recorded values sit side by side.
            /// </summary>
            public string ExpectedStudyInstanceUid { get; set; }
            public string ExpectedSeriesInstanceUid { get; set; }
            public string ExpectedSopInstanceUid { get; set; }
            public string ExpectedSopClassUid { get; set; }
            public VirtualDicomDirectoryDicomEntry Dicom { get; set; }
            public VirtualDicomDirectoryOriginalEntry Original { get; set; }
            public VirtualDicomDirectoryCompatibilityCopyEntry CompatibilityCopy { get; set; }
        }

        private sealed class VirtualDicomDirectoryDicomEntry
        {
            public string FileName { get; set; }
            public string RelativePath { get; set; }
            public string DicomDirReferencedFileId { get; set; }
            /// <summary>
            /// FileLength, SourceFileLength and SourceBytesRead are ulong; SourceBytesRead is kept
            /// as its own field apart from SourceFileLength.
            /// </summary>
            public ulong FileLength { get; set; }
            public string FileSha256 { get; set; }
            public string SourceMaterializationPath { get; set; }
            public string MaterializationType { get; set; }
            public string MaterializationDetail { get; set; }
            public ulong SourceFileLength { get; set; }
            public ulong SourceBytesRead { get; set; }
            public string SourceUrlKind { get; set; }
            public string SourceAccessTier { get; set; }
            public string SourceArchiveStatus { get; set; }
            public string StudyInstanceUid { get; set; }
            public string SeriesInstanceUid { get; set; }
            public string SopInstanceUid { get; set; }
            public string SopClassUid { get; set; }
            public string TransferSyntaxUid { get; set; }
            /// <summary>
            /// InstanceNumber is int?, so an absent number stays null instead of becoming 0.
            /// </summary>
            public int? InstanceNumber { get; set; }
        }

        private sealed class VirtualDicomDirectoryOriginalEntry
        {
            public string FileName { get; set; }
            public string Role { get; set; }
            public string OriginalFileName { get; set; }
            public string OriginalFileType { get; set; }
            public string OriginalImageUrl { get; set; }
            /// <summary>
            /// ByteLength is a signed long while FileLength below is ulong, so moving a value
            /// between them needs an explicit cast. Sha256 and FileSha256 are likewise two separate
            /// strings.
            /// </summary>
            public long ByteLength { get; set; }
            public string Sha256 { get; set; }
            public string Status { get; set; }
            public string Detail { get; set; }
            public string FileNameMode { get; set; }
            public string RelativePath { get; set; }
            public ulong FileLength { get; set; }
            public string FileSha256 { get; set; }
            public string SourceUrlKind { get; set; }
        }

        private sealed class VirtualDicomDirectoryCompatibilityCopyEntry
        {
            public string FileName { get; set; }
            public string SourceFileName { get; set; }
            /// <summary>
            /// As in VirtualDicomDirectoryOriginalEntry, ByteLength is long and FileLength is
            /// ulong, with separate Sha256 and FileSha256 strings.
            /// </summary>
            public long ByteLength { get; set; }
            public string Sha256 { get; set; }
            public string Status { get; set; }
            public string Detail { get; set; }
            public string FolderName { get; set; }
            public string FileNameMode { get; set; }
            public string SourceRelativePath { get; set; }
            public string RelativePath { get; set; }
            public ulong FileLength { get; set; }
            public string FileSha256 { get; set; }
            /// <summary>The name the DICOM file had when the copy was made (a later run reuses the copy only for the same name).</summary>
            public string RuntimeFileName { get; set; }
        }
    }
}
