using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Edc;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The export of patients' images: as a folder of native files per patient (ExportPatients, the gallery's ExportImgsAsync),
    /// and as a DICOM package (a DICOM folder with a DICOMDIR, originals and .dcm copies when asked, manifest.json,
    /// checkpoint.json and the ledger), which a later run can resume. The images are the patient's cloud records
    /// (ApiService.LoadImgsAsync); each becomes DICOM through BuildDicomExportEntryAsync.
    /// </summary>
    public partial class ExportService
    {
        private const int DefaultPackageManifestFlushInterval = 25;
        private const int MaxPackageFileNameLength = 180;
        private const int MaxOriginalSidecarExtensionLength = 32;
        private const string PackageLedgerFileName = "ledger.ndjson";
        private const string DicomDirFileName = "DICOMDIR";
        private const string DicomDirPackageRootFolderName = "DICOM";
        private const string DicomCompatibilityFolderName = "dicom-compatibility";
        private const string PackageReadmeFileName = "README.txt";
        private const string OriginalsFolderName = "originals";
        private const string DicomExportCostPolicyVersion = "lorvidex-dicom-export-cost-policy-20260609-v1";
        private const string DicomExportPriceSnapshotId = "azure-retail-eastus-lrs-20260609";

        private readonly Action<string> updateStatusAction;

        public ExportService(Action<string> updateStatusAction)
        {
            this.updateStatusAction = updateStatusAction ?? (_ => { });
        }

        public string LastTrialKitSyncSummary { get; private set; }

        public TrialKitDiagnosis LastTrialKitDiagnosis { get; private set; }

        private static string ResolveDeviceNameForTrialRouting(Img img)
        {
            if (!string.IsNullOrWhiteSpace(img.DeviceName))
            {
                return img.DeviceName;
            }
            return StorageMgr.Instance.Devices?.FirstOrDefault(d => d.Id == img.DeviceId)?.Name;
        }

        /// <summary>The patient's images in the cloud (hidden ones left out), oldest capture first.</summary>
        private async Task<IEnumerable<Img>> GetImgsByPatientId(Guid patientId)
        {
            return (await ApiService.Instance.LoadImgsAsync(patientId, false)).OrderBy(i => i.CaptureDate).ToList();
        }

        /// <summary>Exports the patients' images (of <paramref name="modalities"/>; none given means all) as a new DICOM package in a folder the user picks.</summary>
        public async Task<VirtualDicomDirectoryExportResult> ExportPatientsAsDicomPackage(List<Patient> patients, List<string> modalities, bool includeOriginals)
        {
            updateStatusAction("Picking DICOM export folder...");
            StorageFolder parent = await PickExportFolder();
            if (parent == null)
            {
                return null;
            }
            return await ExportPatientsAsDicomPackageCore(patients, modalities, includeOriginals, false, false, false, parent, null, null, "selected-patients");
        }

        private static DicomExportScopeRequest NormalizeDicomExportScopeRequest(DicomExportScopeRequest request)
        {
            request = request ?? new DicomExportScopeRequest();
            request.Modalities = request.Modalities ?? new List<string>();
            request.SelectedPatients = request.SelectedPatients ?? new List<Patient>();
            if (string.IsNullOrWhiteSpace(request.CurrentLocationId))
            {
                request.CurrentLocationId = App.aLocationId;
            }
            if (!request.AllHistory && request.UtcEnd > 0 && request.UtcStart > request.UtcEnd)
            {
                long start = request.UtcStart;
                request.UtcStart = request.UtcEnd;
                request.UtcEnd = start;
            }
            return request;
        }

        private static string BuildDicomExportScopeSelectionMode(DicomExportScopeRequest request)
        {
            string who = request.ExportAllPatients ? (request.AllLocations ? "all-locations" : "location") : "selected-patients";
            string when = request.AllHistory ? "all-history" : "date-window";
            return who + "-" + when;
        }

        /// <summary>
        /// The patients of the scope: those of the location (every location with AllLocations) that have images in the date
        /// window (any image with AllHistory), each read with its images once.
        /// </summary>
        private async Task<DicomExportScopeDiscoveryResult> DiscoverPatientsForDicomExportScopeAsync(DicomExportScopeRequest request, StorageFolder outputFolder)
        {
            var result = new DicomExportScopeDiscoveryResult { WindowCount = 1 };
            updateStatusAction("Finding the patients to export...");
            List<Patient> candidates;
            try
            {
                candidates = (await ApiService.Instance.LoadAllPatientsAsync(request.AllLocations ? string.Empty : request.CurrentLocationId))
                    .Where(p => p != null && !p.IsHidden).ToList();
            }
            catch (Exception ex)
            {
                result.FailedWindowCount = 1;
                result.Error = ex.Message;
                return result;
            }

            result.CandidatePatientCount = candidates.Count;
            foreach (Patient patient in candidates)
            {
                try
                {
                    IEnumerable<Img> imgs = await GetImgsByPatientId(patient.Id);
                    if (imgs.Any(img => request.AllHistory || IsInsideWindow(img, request.UtcStart, request.UtcEnd)))
                    {
                        result.Patients.Add(patient);
                    }
                }
                catch (Exception)
                {
                    result.PatientHydrationFailedCount++;
                }
            }
            result.CompletedWindowCount = 1;
            return result;
        }

        private static bool IsInsideWindow(Img img, long? utcStart, long? utcEnd)
        {
            return (!utcStart.HasValue || img.CaptureDate >= utcStart.Value) && (!utcEnd.HasValue || utcEnd.Value <= 0 || img.CaptureDate <= utcEnd.Value);
        }

        /// <summary>
        /// Writes (or with <paramref name="resumeExistingPackage"/> completes) a DICOM package: each image of the patients within
        /// the modalities and the capture window becomes a DICOM file of the package (an entry already exported and still intact
        /// is kept), every entry is recorded in the ledger and the manifest, then the DICOMDIR and the README are written.
        /// </summary>
        private async Task<VirtualDicomDirectoryExportResult> ExportPatientsAsDicomPackageCore(
            List<Patient> patients,
            List<string> modalities,
            bool includeOriginals,
            bool includePatientInfoInOriginalFilenames,
            bool includeDicomCompatibilityCopies,
            bool resumeExistingPackage,
            StorageFolder selectedFolder,
            long? utcStart,
            long? utcEnd,
            string selectionMode,
            int expectedMaterializerInputCount = 0)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            string runId = Guid.NewGuid().ToString("N");
            string mode = resumeExistingPackage ? "resume" : "create";
            StorageFolder package = resumeExistingPackage
                ? selectedFolder
                : await selectedFolder.CreateFolderAsync("DICOM-Export-" + now.ToString("yyyyMMdd-HHmmss"), CreationCollisionOption.GenerateUniqueName);

            VirtualDicomDirectoryManifest manifest = resumeExistingPackage ? await TryReadManifestAsync(package) : null;
            if (manifest == null)
            {
                manifest = CreateNewManifest(Guid.NewGuid().ToString("N"), now, includeOriginals, includePatientInfoInOriginalFilenames, includeDicomCompatibilityCopies, modalities);
            }
            else
            {
                NormalizeManifestForResume(manifest);
                manifest.LedgerReplayAppliedCount = await ReplayLedgerEntriesAsync(package, manifest);
            }
            manifest.Status = "running";
            manifest.ActiveRunId = runId;
            manifest.LastRunId = runId;
            manifest.SelectionMode = selectionMode;
            manifest.SelectedModalities = MergeSelectedModalities(manifest.SelectedModalities, modalities);

            StorageFile ledger = resumeExistingPackage ? await GetOrCreateLedgerFileAsync(package) : await CreateLedgerFileAsync(package);
            StorageFolder dicomFolder = await package.CreateFolderAsync(DicomDirPackageRootFolderName, CreationCollisionOption.OpenIfExists);
            StorageFolder originalsFolder = includeOriginals ? await package.CreateFolderAsync(OriginalsFolderName, CreationCollisionOption.OpenIfExists) : null;
            StorageFolder compatibilityFolder = includeDicomCompatibilityCopies
                ? await dicomFolder.CreateFolderAsync(DicomDirCompatibilityCopyFolderName, CreationCollisionOption.OpenIfExists) : null;
            VirtualDicomPackageMediaAllocator allocator = VirtualDicomPackageMediaAllocator.Create(manifest);
            VirtualDicomDirectoryManifestEntryIndex index = BuildManifestEntryIndex(manifest);
            var run = new VirtualDicomDirectoryRunSummary
            {
                RunId = runId, Mode = mode, Status = "running", StartedAtLocal = now, IncludeOriginals = includeOriginals,
                IncludePatientInfoInOriginalFilenames = includePatientInfoInOriginalFilenames,
                IncludeDicomCompatibilityCopies = includeDicomCompatibilityCopies, SelectedModalities = manifest.SelectedModalities,
                RequestedExpectedImageCount = expectedMaterializerInputCount, LedgerReplayAppliedCount = manifest.LedgerReplayAppliedCount,
            };
            manifest.RunHistory.Add(run);

            var patientIds = new HashSet<Guid>();
            foreach (Patient patient in patients ?? new List<Patient>())
            {
                List<Img> imgs;
                try
                {
                    imgs = (await GetImgsByPatientId(patient.Id)).ToList();
                }
                catch (Exception ex)
                {
                    run.DiscoveryWarnings.Add("Images of patient " + patient.Id + " could not be read: " + ex.Message);
                    continue;
                }

                foreach (Img img in imgs.Where(i => ShouldExportModality(i, modalities)))
                {
                    if (!IsInsideWindow(img, utcStart, utcEnd))
                    {
                        run.DateFilteredImageSkippedCount++;
                        continue;
                    }
                    run.ProcessedCount++;
                    run.LastImageId = img.Id.ToString();
                    updateStatusAction($"Exporting {patient.LastFirstToString}: image {run.ProcessedCount}");

                    VirtualDicomDirectoryManifestEntry existing = FindExistingEntry(index, BuildBaseManifestEntry(patient, img));
                    if (existing != null && await TryReuseExistingDicomEntryAsync(package, existing, BuildBaseManifestEntry(patient, img), includeOriginals,
                        includePatientInfoInOriginalFilenames, includeDicomCompatibilityCopies, compatibilityFolder, runId))
                    {
                        run.ReusedDicomCount++;
                        patientIds.Add(patient.Id);
                        continue;
                    }

                    VirtualDicomDirectoryManifestEntry entry = await BuildDicomExportEntryAsync(package, dicomFolder, originalsFolder, compatibilityFolder,
                        patient, img, includeOriginals, includePatientInfoInOriginalFilenames, includeDicomCompatibilityCopies, allocator);
                    entry.LastRunId = runId;
                    entry.LastRunAction = mode;
                    RecordExportedDicomFiles(entry);
                    ApplyDicomValidationToEntry(entry, await ExportDicomValidationService.Instance.ValidateAfterExportAsync(entry));
                    ReplaceOrAddManifestEntry(manifest, existing, entry);
                    if (existing != null) index.Replace(existing, entry); else index.Add(entry);
                    allocator.RememberExportedEntry(entry);
                    await AppendLedgerRecordAsync(ledger, manifest, entry, run, mode);
                    patientIds.Add(patient.Id);

                    if (string.Equals(entry.Status, "exported", StringComparison.OrdinalIgnoreCase)) run.ExportedDicomCount++;
                    else if (string.Equals(entry.Status, "skipped", StringComparison.OrdinalIgnoreCase)) run.SkippedCount++;
                    else run.FailedCount++;
                    if (entry.Original != null && string.Equals(entry.Original.Status, "exported", StringComparison.OrdinalIgnoreCase)) run.ExportedOriginalCount++;
                    if (entry.CompatibilityCopy != null) run.ExportedCompatibilityDicomCopyCount++;

                    if (run.ProcessedCount % manifest.ManifestFlushInterval == 0)
                    {
                        await FlushPackageStateAsync(package, manifest);
                    }
                }
            }

            manifest.PatientCount = Math.Max(manifest.PatientCount, patientIds.Count);
            manifest.ImageCount = manifest.Entries.Count;
            updateStatusAction("Writing the DICOMDIR...");
            await TryWriteDicomDirAsync(package, manifest);
            manifest.Status = run.FailedCount > 0 ? "completed-with-failures" : "completed";
            manifest.CompletedAtLocal = DateTimeOffset.Now;
            run.Status = manifest.Status;
            run.CompletedAtLocal = manifest.CompletedAtLocal;
            await FlushPackageStateAsync(package, manifest);
            await TryWritePackageReadmeAsync(package, manifest);

            VirtualDicomDirectoryManifestSummary summary = manifest.Summary ?? BuildSummary(manifest.Entries);
            var result = new VirtualDicomDirectoryExportResult
            {
                PackageFolder = package, BatchId = manifest.BatchId, RunId = runId, Mode = mode, Status = manifest.Status,
                BatchFolderPath = package.Path, ManifestPath = Path.Combine(package.Path, DicomDirManifestFileName),
                CheckpointPath = Path.Combine(package.Path, DicomDirCheckpointFileName), LedgerPath = Path.Combine(package.Path, PackageLedgerFileName),
                SelectionMode = selectionMode, DateFilterApplied = utcStart.HasValue || utcEnd.HasValue, UtcStart = utcStart ?? 0, UtcEnd = utcEnd ?? 0,
                ManifestFlushInterval = manifest.ManifestFlushInterval, LedgerReplayAppliedCount = manifest.LedgerReplayAppliedCount,
                IncludePatientInfoInOriginalFilenames = includePatientInfoInOriginalFilenames, IncludeDicomCompatibilityCopies = includeDicomCompatibilityCopies,
                ExportedCount = run.ExportedDicomCount, ExportedDicomCount = run.ExportedDicomCount, ReusedDicomCount = run.ReusedDicomCount,
                SkippedCount = run.SkippedCount, FailedCount = run.FailedCount, ExportedOriginalCount = run.ExportedOriginalCount,
                ExportedCompatibilityDicomCopyCount = run.ExportedCompatibilityDicomCopyCount, DateFilteredImageSkippedCount = run.DateFilteredImageSkippedCount,
                TotalEntries = summary.TotalEntries, DuplicateSopConflictCount = summary.DuplicateSopConflictCount,
                PackageBytesWritten = summary.PackageBytesWritten, PackageDicomBytesWritten = summary.PackageDicomBytesWritten,
                PackageOriginalBytesWritten = summary.PackageOriginalBytesWritten, PackageCompatibilityDicomBytesWritten = summary.PackageCompatibilityDicomBytesWritten,
                UniquePackageFileCount = summary.UniquePackageFileCount, UniqueDicomFileCount = summary.UniqueDicomFileCount,
                UniqueOriginalFileCount = summary.UniqueOriginalFileCount, UniqueCompatibilityDicomCopyFileCount = summary.UniqueCompatibilityDicomCopyFileCount,
                SourceBytesRead = summary.SourceBytesRead, MaterializationFailureDetailCount = summary.MaterializationFailureDetailCount,
                NativeDicomPassThroughCount = summary.NativeDicomPassThroughCount, ConvertedToDicomCount = summary.ConvertedToDicomCount,
                DicomDirStatus = manifest.DicomDirStatus, DicomDirDetail = manifest.DicomDirDetail, DicomDirReferencedFileCount = manifest.DicomDirReferencedFileCount,
                DicomDirFileLength = manifest.DicomDirFileLength,
            };
            ApplyCostEstimateToResult(result, manifest);
            updateStatusAction("DICOM export completed (" + result.ExportedCount + " files, " + result.SkippedCount + " skipped, " + result.FailedCount + " failed).");
            return result;
        }

        /// <summary>The entry's DICOM file in the form the DICOMDIR writer reads (one file, its path in the package).</summary>
        private static void RecordExportedDicomFiles(VirtualDicomDirectoryManifestEntry entry)
        {
            entry.ExportedDicomFiles = new List<VirtualDicomDirectoryFileEntry>();
            if (entry.Dicom == null || string.IsNullOrWhiteSpace(entry.Dicom.RelativePath))
            {
                return;
            }
            entry.Dicom.FileName = entry.Dicom.FileName ?? Path.GetFileName(entry.Dicom.RelativePath);
            entry.DicomRelativePath = entry.Dicom.RelativePath;
            entry.DicomFileNameOnDisk = entry.Dicom.FileName;
            entry.ExportedDicomFiles.Add(new VirtualDicomDirectoryFileEntry
            {
                RelativePath = DicomMediaFileNameService.NormalizePackageRelativePath(entry.Dicom.RelativePath),
                FileName = entry.Dicom.FileName,
                ByteLength = (long)entry.Dicom.FileLength,
                Sha256 = entry.Dicom.FileSha256,
                SliceIndex = 0,
                SliceCount = 1,
                InstanceNumber = entry.Dicom.InstanceNumber,
            });
        }
    }
}
