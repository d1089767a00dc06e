/*
 * Exports patient imaging records into a DICOM library package folder, and runs a dry-run history
 * scan that lists candidate patients in an NDJSON ledger. Export entry points pick a new folder or
 * resume an existing one, collect each patient's image records from the cloud service, filter them
 * by capture date and modality, and hand them to a package service. After packaging, run
 * summaries, manifest scope and a stream-only certification are written beside the package. The
 * scan walks a time range as windows on an explicit stack, splitting any window whose row count
 * reaches a cap, and a reader turns the ledger back into distinct patient ids. Cloud calls use two
 * attempts and refresh the session on code -995 or on unauthorized failures, and all progress text
 * goes through the optional callback given to the constructor.
 */
using AlbeRo.Classes.Dicom.Export;
using LORVIDEX.Core.Customers;
using LORVIDEX.Core.Network;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.Boost;
using LORVIDEX.Core.Boost.Export;
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;
using Dicom.Log;
using AlbeRo.Classes.Dicom;
using AlbeRo.Entities;
using VeldeRa.Common;
using AlbeRo.UIUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Numerics;
using Windows.Graphics.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Windows.ApplicationModel;
using Windows.Graphics.Capture;
using Windows.System;
using Windows.Storage;
using System.IO.Compression;
using AlbeRo.Services;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        private const int DefaultPackageManifestFlushInterval = 25;
        private const int MaxPackageFileNameLength = 180;
        private const int MaxOriginalSidecarExtensionLength = 32;
        private const string PackageLedgerFileName = "ledger.ndjson";
        private const string DicomDirFileName = "DICOMDIR";
        private const string DicomDirPackageRootFolderName = "DICOM";
        private const string DicomCompatibilityFolderName = "dicom-compatibility";
        private const string PackageReadmeFileName = "README-DICOM-EXPORT.txt";
        private const string DicomExportCostPolicyVersion = "lorvidex-dicom-export-cost-policy-20260609-v1";
        private const string DicomExportPriceSnapshotId = "azure-retail-eastus-lrs-20260609";
        private readonly Action<string> updateStatusAction;
        /// <summary>
        /// Names already handed out by EnsureUniqueOriginalSidecarFileName. The set lives as long
        /// as this ExportService instance, so names stay unique across every call on the same
        /// instance, and the comparer makes "Scan.JPG" collide with "scan.jpg".
        /// </summary>
        private readonly HashSet<string> usedOriginalSidecarFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The callback may be null. Every status report in these methods goes through ?.Invoke, so
        /// a null callback only silences progress messages and does not change results.
        /// </summary>
        public ExportService(Action<string> updateStatusAction)
        {
            this.updateStatusAction = updateStatusAction;
        }

        /// <summary>
        /// Returns the name unchanged the first time it is seen. Otherwise it appends _2, _3, and
        /// so on until the set accepts a candidate, and records that result. Example: "scan.jpg"
        /// requested three times yields "scan.jpg", "scan_2.jpg", "scan_3.jpg". If "scan_2.jpg" had
        /// already been used literally, the first duplicate skips to "scan_3.jpg".
        /// </summary>
        private string EnsureUniqueOriginalSidecarFileName(string fileName)
        {
            if (this.usedOriginalSidecarFileNames.Add(fileName))
            {
                return fileName;
            }

            // Path.GetExtension keeps the leading dot, so the counter lands between the base name
            // and the dot. A name with no extension just gets _N at its end.
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            var duplicateNumber = 2;
            var candidate = baseName + "_" + duplicateNumber + extension;
            while (!this.usedOriginalSidecarFileNames.Add(candidate))
            {
                duplicateNumber++;
                candidate = baseName + "_" + duplicateNumber + extension;
            }

            return candidate;
        }

        /// <summary>
        /// Prefers the device name stored on the image. Only when that is blank does it search the
        /// device list by DeviceId, and it returns null when no device matches.
        /// </summary>
        private static string ResolveDeviceNameForTrialRouting(Img img)
        {
            if (!string.IsNullOrWhiteSpace(img.DeviceName))
            {
                return img.DeviceName;
            }

            var device = StorageMgr.Instance.Devices.FirstOrDefault(x => x.Id == img.DeviceId);
            return device?.Name;
        }

        public string LastTrialKitSyncSummary { get; private set; }

        public TrialKitDiagnosis LastTrialKitDiagnosis { get; private set; }

        public async Task ExportPatients(List<Patient> patients, List<string> modalities)
        {
            foreach (var patient in patients)
            {
                // Loop de IMGs do paciente
                var imgs = await GetImgsByPatientId(patient.Id);
                if (imgs != null)
                {
                    foreach (var img in imgs)
                    {
                        if (modalities.Contains(img.Modality))
                        {
                        }
                    }
                }
            }

            return;
        }

        /// <summary>
        /// The shortest overload. It exports without resuming, without patient info in original
        /// file names and without compatibility copies, all through the six-flag overload.
        /// </summary>
        public async Task<VirtualDicomDirectoryExportResult> ExportPatientsAsDicomPackage(List<Patient> patients, List<string> modalities, bool includeOriginals)
        {
            return await this.ExportPatientsAsDicomPackage(patients, modalities, includeOriginals, resumeExistingPackage: false, includePatientInfoInOriginalFilenames: false, includeDicomCompatibilityCopies: false);
        }

        /// <summary>
        /// Dry-run scan that finds candidate patients without exporting anything. After the user
        /// picks a folder, it walks the requested range as time windows, queries recent activity
        /// for each window, appends one NDJSON record per window and per candidate patient to the
        /// ledger, and finally writes a summary JSON. It returns null if the picker is cancelled.
        /// The request is normalized first, so the defaults (24-hour range, 1000-row cap, 1-hour
        /// minimum window, depth 16) apply before the first window is built.
        /// </summary>
        public async Task<VirtualDicomCandidateLedgerDryRunResult> CreateVirtualDicomCandidateLedgerDryRunAsync(VirtualDicomCandidateLedgerDryRunRequest request)
        {
            var normalizedRequest = NormalizeCandidateLedgerDryRunRequest(request);
            this.updateStatusAction?.Invoke("Picking DICOM export scan ledger folder...");
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            };
            folderPicker.FileTypeFilter.Add("*");

            var folder = await folderPicker.PickSingleFolderAsync();
            if (folder == null)
                return null;
            var result = new VirtualDicomCandidateLedgerDryRunResult
            {
                PackageFolderPath = folder.Path,
                PackageDisplayName = folder.Name,
                RunId = Guid.NewGuid().ToString("N"),
                StartedAt = DateTimeOffset.Now,
            };
            // OpenIfExists means a rerun in the same folder appends to the existing ledger. The
            // per-run RunId GUID lets readers tell runs apart, while the summary written at the
            // end is replaced on each run.
            var ledgerFile = await folder.CreateFileAsync(
                VirtualDicomCandidateLedgerFileName,
                CreationCollisionOption.OpenIfExists);

            // The stack gives a depth-first walk with no recursion. The first window spans the
            // whole normalized range at depth 0.
            var windowStack = new Stack<VirtualDicomCandidateWindow>();
            windowStack.Push(new VirtualDicomCandidateWindow(
                normalizedRequest.UtcStart,
                normalizedRequest.UtcEnd,
                0));

            while (windowStack.Count > 0)
            {
                var window = windowStack.Pop();
                result.VisitedWindowCount++;
                result.MaxObservedDepth = Math.Max(result.MaxObservedDepth, window.Depth);

                try
                {
                    // Any exception from the query, the mapping or the ledger append lands in the
                    // catch below. That catch records the window as failed and moves on to the
                    // next pending window instead of ending the run.
                    var activities = await LoadRecentActivityWindowForCandidateLedgerAsync(window, normalizedRequest);
                    var responseItemCount = activities?.Count ?? 0;
                    var imageSignalCount = SumActivityImageSignalCount(activities);
                    result.TotalActivityRowsSeen += responseItemCount;

                    var patientIds = ExtractActivityPatientIds(activities);
                    result.TotalPatientCandidatesFound += patientIds.Count;

                    // A response with at least ActivityCapThreshold rows may have been truncated,
                    // so it is cap-suspect. A split needs all four conditions: cap-suspect,
                    // duration of at least twice MinimumWindowMillis, depth under MaxWindowDepth,
                    // and room for two more pending windows. Example with defaults: a 90-minute
                    // window returning 1000 rows is cap-suspect but shorter than 2 hours. It is
                    // logged as "cap-suspect-unsplit", and its patients are still recorded.
                    var capSuspect = responseItemCount >= normalizedRequest.ActivityCapThreshold;
                    var splittable = window.DurationMillis >= (normalizedRequest.MinimumWindowMillis * 2L);
                    var shouldSplit = capSuspect
                        && splittable
                        && window.Depth < normalizedRequest.MaxWindowDepth
                        && windowStack.Count + 2 <= normalizedRequest.MaxPendingWindows;

                    // The window record is appended before any split. Every visited window
                    // therefore leaves exactly one window line, and the pre-increment makes
                    // sequence numbers start at 1 and count every line this run writes.
                    await AppendCandidateLedgerRecordAsync(ledgerFile, BuildCandidateWindowRecord(
                        sequence: ++result.LedgerRecordCount,
                        runId: result.RunId,
                        window: window,
                        status: shouldSplit ? "cap-suspect-split" : capSuspect ? "cap-suspect-unsplit" : "ok",
                        request: normalizedRequest,
                        responseItemCount: responseItemCount,
                        imageSignalCount: imageSignalCount,
                        patientCount: patientIds.Count,
                        capSuspect: capSuspect,
                        split: shouldSplit,
                        error: null));

                    if (capSuspect)
                    {
                        result.CapSuspectWindowCount++;
                    }

                    if (shouldSplit)
                    {
                        result.SplitWindowCount++;
                        // Right is pushed first so that left is popped next, keeping the walk in
                        // left-then-right order. A split window records no patients of its own;
                        // its sub-windows query and report them.
                        var (leftWindow, rightWindow) = window.Split();
                        windowStack.Push(rightWindow);
                        windowStack.Push(leftWindow);
                        continue;
                    }

                    if (capSuspect)
                    {
                        result.UnsplitCapSuspectWindowCount++;
                    }

                    // A MaxPatientsToHydrate of 0 means no cap here, and normalization sets 0
                    // whenever HydrateImages is false. Once the cap is reached, each later window
                    // adds all of its ids to the skipped count in one step.
                    if (normalizedRequest.MaxPatientsToHydrate > 0
                        && result.HydratedPatientCount >= normalizedRequest.MaxPatientsToHydrate)
                    {
                        result.SkippedPatientCandidateCount += patientIds.Count;
                        continue;
                    }

                    // The cap is rechecked per id because it can be reached partway through a
                    // window. Example: cap 100 with 98 already recorded and a window of 5 ids
                    // gives 2 records and 3 skipped. Ids are distinct only within one window, so a
                    // patient seen in several windows gets several records, which the ledger
                    // reader later drops as duplicates.
                    foreach (var patientId in patientIds)
                    {
                        if (normalizedRequest.MaxPatientsToHydrate > 0
                            && result.HydratedPatientCount >= normalizedRequest.MaxPatientsToHydrate)
                        {
                            result.SkippedPatientCandidateCount++;
                            continue;
                        }

                        result.HydratedPatientCount++;
                        await AppendCandidateLedgerRecordAsync(ledgerFile, BuildCandidatePatientRecord(
                            sequence: ++result.LedgerRecordCount,
                            runId: result.RunId,
                            window: window,
                            patientId: patientId,
                            status: "patient-candidate",
                            detail: "Patient id discovered from RecentActivity; no image materialization or clinical hydration was started."));
                    }
                }
                catch (Exception ex)
                {
                    // A failed window gets a record with zero counts and the exception message. It
                    // is neither retried nor split, and its patients are not recorded.
                    result.FailedWindowCount++;
                    await AppendCandidateLedgerRecordAsync(ledgerFile, BuildCandidateWindowRecord(
                        sequence: ++result.LedgerRecordCount,
                        runId: result.RunId,
                        window: window,
                        status: "failed",
                        request: normalizedRequest,
                        responseItemCount: 0,
                        imageSignalCount: 0,
                        patientCount: 0,
                        capSuspect: false,
                        split: false,
                        error: ex.Message));
                }
            }

            result.FinishedAt = DateTimeOffset.Now;
            // ReplaceExisting makes the summary describe only the latest run, even though the
            // ledger keeps lines from earlier runs.
            var summaryStorageFile = await folder.CreateFileAsync(VirtualDicomCandidateLedgerSummaryFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(summaryStorageFile, BuildCandidateLedgerSummaryJson(result), Windows.Storage.Streams.UnicodeEncoding.Utf8);

            return result;
        }

        /// <summary>
        /// Opens a previous scan when the user picks either its ledger or its summary. Both choices
        /// resolve to the summary file in the same folder, which is then parsed. Any other file
        /// name returns null after a status hint, and a cancelled picker also returns null.
        /// </summary>
        public async Task<VirtualDicomCandidateLedgerDryRunResult> PickVirtualDicomExportScanReportAsync()
        {
            this.updateStatusAction?.Invoke("Picking LORVIDEX DICOM export scan ledger or summary...");
            var filePicker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
                ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
            };
            filePicker.FileTypeFilter.Add(".ndjson");
            filePicker.FileTypeFilter.Add(".json");

            var file = await filePicker.PickSingleFileAsync();
            if (file == null)
                return null;
            if (!string.Equals(file.Name, VirtualDicomCandidateLedgerSummaryFileName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(file.Name, VirtualDicomCandidateLedgerFileName, StringComparison.OrdinalIgnoreCase))
            {
                this.updateStatusAction?.Invoke("Pick the scan ledger or summary file.");
                return null;
            }

            var folder = await file.GetParentAsync();
            // When the ledger was picked, the summary path is its sibling in the same folder,
            // built by joining the folder path and the summary file name with a backslash.
            var summaryPath = string.Equals(file.Name, VirtualDicomCandidateLedgerSummaryFileName, StringComparison.OrdinalIgnoreCase)
                ? file.Path
                : folder.Path + "\\" + VirtualDicomCandidateLedgerSummaryFileName;
            return ReadVirtualDicomCandidateLedgerSummaryFromPath(summaryPath);
        }

        /// <summary>
        /// Loads the report for a chosen library folder. A report read from the stored manifest
        /// sidecars is used when present; otherwise the report is rebuilt from the folder contents.
        /// </summary>
        public async Task<VirtualDicomDirectoryExportResult> PickVirtualDicomPackageReportAsync()
        {
            var folder = await PickDicomLibraryFolderAsync("Pick the LORVIDEX DICOM library folder...");
            if (folder == null)
                return null;
            var cachedReport = await TryReadVirtualDicomPackageReportAsync(folder);
            return cachedReport ?? RebuildVirtualDicomPackageReport(folder.Path, folder.Name);
        }

        /// <summary>
        /// Adds the resume flag. Patient info in original file names and compatibility copies still
        /// default to off.
        /// </summary>
        public async Task<VirtualDicomDirectoryExportResult> ExportPatientsAsDicomPackage(
            List<Patient> patients,
            List<string> modalities,
            bool includeOriginals,
            bool resumeExistingPackage)
        {
            return await this.ExportPatientsAsDicomPackage(patients, modalities, includeOriginals, resumeExistingPackage, includePatientInfoInOriginalFilenames: false, includeDicomCompatibilityCopies: false);
        }

        /// <summary>
        /// Adds the patient-info flag. Compatibility copies still default to off.
        /// </summary>
        public async Task<VirtualDicomDirectoryExportResult> ExportPatientsAsDicomPackage(
            List<Patient> patients,
            List<string> modalities,
            bool includeOriginals,
            bool resumeExistingPackage,
            bool includePatientInfoInOriginalFilenames)
        {
            return await this.ExportPatientsAsDicomPackage(patients, modalities, includeOriginals, resumeExistingPackage, includePatientInfoInOriginalFilenames, includeDicomCompatibilityCopies: false);
        }

        /// <summary>
        /// Resume reuses a library folder that the user picks. A new export asks for a parent
        /// folder and prepares a fresh library inside it from the patients, modalities and
        /// originals choice. Both paths pass no date bounds, so ShouldExportCaptureDate lets every
        /// capture date through. A cancelled picker returns null.
        /// </summary>
        public async Task<VirtualDicomDirectoryExportResult> ExportPatientsAsDicomPackage(
            List<Patient> patients,
            List<string> modalities,
            bool includeOriginals,
            bool resumeExistingPackage,
            bool includePatientInfoInOriginalFilenames,
            bool includeDicomCompatibilityCopies)
        {
            StorageFolder selectedFolder;
            if (resumeExistingPackage)
            {
                this.updateStatusAction?.Invoke("Picking LORVIDEX DICOM library folder to resume...");
                selectedFolder = await PickDicomLibraryFolderAsync("Pick the existing LORVIDEX DICOM library folder to resume...");
                if (selectedFolder == null)
                    return null;
                return await this.ExportPatientsAsDicomPackageCore(
                    patients,
                    modalities,
                    includeOriginals,
                    includePatientInfoInOriginalFilenames,
                    includeDicomCompatibilityCopies,
                    resumeExistingPackage,
                    selectedFolder,
                    utcStart: null,
                    utcEnd: null,
                    selectionMode: "selected-patients");
            }

            this.updateStatusAction?.Invoke("Picking DICOM export folder...");
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            };
            folderPicker.FileTypeFilter.Add("*");

            var outputRootFolder = await folderPicker.PickSingleFolderAsync();
            if (outputRootFolder == null)
                return null;
            selectedFolder = await PrepareNewDicomLibraryFolderAsync(outputRootFolder, patients, modalities, "selected-patients", includeOriginals);
            return await this.ExportPatientsAsDicomPackageCore(
                patients,
                modalities,
                includeOriginals,
                includePatientInfoInOriginalFilenames,
                includeDicomCompatibilityCopies,
                resumeExistingPackage,
                selectedFolder,
                utcStart: null,
                utcEnd: null,
                selectionMode: "selected-patients");
        }

        /// <summary>
        /// Scope-based export. The request is normalized (date range, modalities, caps, and the
        /// all-patients fallback), DiscoverOnly is forced off, and patients are discovered for the
        /// scope. The discovered patients and their expected image count go to the core export. It
        /// returns null when the picker is cancelled or discovery finds no images.
        /// </summary>
        public async Task<VirtualDicomDirectoryExportResult> ExportDicomScopeAsPackageAsync(DicomExportScopeRequest request)
        {
            request = NormalizeDicomExportScopeRequest(request);
            request.DiscoverOnly = false;

            StorageFolder selectedFolder;
            if (request.ResumeExistingPackage)
            {
                this.updateStatusAction?.Invoke("Picking LORVIDEX DICOM library folder to resume...");
                selectedFolder = await PickDicomLibraryFolderAsync("Pick the existing LORVIDEX DICOM library folder to resume...");
                if (selectedFolder == null)
                    return null;

                // On resume, discovery runs against the existing library folder. The core export
                // receives the discovered image count so it can report images that were expected
                // but not found.
                var resumedDiscovery = await this.DiscoverPatientsForDicomExportScopeAsync(request, selectedFolder);
                if (resumedDiscovery == null || resumedDiscovery.ImgCount == 0)
                {
                    this.updateStatusAction?.Invoke("No selected patients had image records.");
                    return null;
                }

                return await this.ExportPatientsAsDicomPackageCore(
                    resumedDiscovery.Patients,
                    request.Modalities,
                    request.IncludeOriginals,
                    request.IncludePatientInfoInOriginalFilenames,
                    request.IncludeDicomCompatibilityCopies,
                    request.ResumeExistingPackage,
                    selectedFolder,
                    request.UtcStart,
                    request.UtcEnd,
                    BuildDicomExportScopeSelectionMode(request),
                    resumedDiscovery.ImgCount);
            }

            this.updateStatusAction?.Invoke("Picking DICOM export folder...");
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            };
            folderPicker.FileTypeFilter.Add("*");

            var outputRootFolder = await folderPicker.PickSingleFolderAsync();
            if (outputRootFolder == null)
                return null;

            // For a new export, discovery runs against the picked parent folder before the library
            // folder is prepared, so no library folder is created when nothing matches.
            var discovery = await this.DiscoverPatientsForDicomExportScopeAsync(request, outputRootFolder);
            if (discovery == null || discovery.ImgCount == 0)
            {
                this.updateStatusAction?.Invoke("No image records matched the DICOM export scope.");
                return null;
            }

            // A candidate ledger path means discovery went through a candidate scan, so the
            // patient count it produced is reported before packaging starts.
            if (!string.IsNullOrWhiteSpace(discovery.CandidateLedgerPath))
            {
                this.updateStatusAction?.Invoke(discovery.Patients.Count.ToString() + " patient(s) in candidate scope.");
            }

            selectedFolder = await PrepareNewDicomLibraryFolderAsync(outputRootFolder, discovery.Patients, request.Modalities, BuildDicomExportScopeSelectionMode(request), request.IncludeOriginals);
            return await this.ExportPatientsAsDicomPackageCore(
                discovery.Patients,
                request.Modalities,
                request.IncludeOriginals,
                request.IncludePatientInfoInOriginalFilenames,
                request.IncludeDicomCompatibilityCopies,
                request.ResumeExistingPackage,
                selectedFolder,
                request.UtcStart,
                request.UtcEnd,
                BuildDicomExportScopeSelectionMode(request),
                discovery.ImgCount);
        }

        /// <summary>
        /// Builds one source input for each image that passes the date and modality filters and
        /// hands all inputs to the package service. It then writes the run summary, the scope and,
        /// when needed, a certification beside the package. expectedMaterializerInputCount is the
        /// image count that discovery predicted; 0 turns off the undiscovered-image accounting.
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
            var selectedPatients = patients ?? new List<Patient>();
            // The merged list feeds the keys and the scope metadata. The per-image filter below
            // checks the modalities argument directly, and an image with a null modality is tested
            // as an empty string.
            var selectedModalities = MergeSelectedModalities(new List<string>(), modalities);
            var inputs = new List<VirtualDicomSourceImageInput>();
            var tempFolder = ApplicationData.Current.LocalFolder;
            var now = DateTimeOffset.Now;
            var folderName = BuildVirtualDicomDirectoryFolderName(now);
            var selectedModalitiesKey = BuildSelectedModalitiesKey(selectedModalities);
            // The last known pharmacy schedule may be null. It supplies the schedule fields,
            // ProductId and OneRankId, which are the same for every input in this run.
            var schedule = App.PharmacyContext?.LastKnownSchedule;
            var pharmacyScheduleKey = BuildPharmacyScheduleKey(schedule);
            var runSummary = new VirtualDicomDirectoryRunSummary
            {
                ScheduleId = schedule?.Id,
                PharmacyId = FirstNonBlank(schedule?.PharmacyId, App.PharmacyContext?.Pharmacy?.Id),
                RequestedExpectedImageCount = expectedMaterializerInputCount,
            };
            VirtualDicomDirectoryExportResult result;
            StorageFolder sourceCacheFolder;
            // This check comes before any image query, so a missing folder returns null without a
            // cloud call.
            if (selectedFolder == null)
            {
                this.updateStatusAction?.Invoke("No DICOM export folder selected.");
                return null;
            }

            foreach (var patient in selectedPatients)
            {
                // Images come per patient from GetImgsForDicomExportByPatientId, which can
                // substitute images from another location when the current location has none.
                var imgs = await this.GetImgsForDicomExportByPatientId(patient.Id);
                if (imgs == null)
                    continue;
                foreach (var img in imgs)
                {
                    if (!ShouldExportCaptureDate(img, utcStart, utcEnd))
                    {
                        continue;
                    }

                    if (!modalities.Contains(img.Modality ?? string.Empty))
                    {
                        continue;
                    }

                    var exportImg = img;
                    // The image's own patient id wins over the patient record's id when it is
                    // non-blank. It names the DICOM\<patient>\<study> folders, with
                    // "unknown-patient" or "unknown-study" when the value is null. Example:
                    // patient P and study S give "DICOM\P" and "DICOM\P\S".
                    var patientId = FirstNonBlank(img.PatientId, patient.Id.ToString());
                    var patientName = patient.GetFullName();
                    var exportPatientDirectory = "DICOM\\" + (patientId ?? "unknown-patient");
                    var exportStudyDirectory = exportPatientDirectory + "\\" + (exportImg.StudyId ?? "unknown-study");

                    inputs.Add(new VirtualDicomSourceImageInput
                    {
                        SourceKey = BuildVirtualDicomSourceKey(img),
                        IdHash = StorageMgr.Instance.GetHandle(img) ?? string.Empty,
                        IdImg = img.Id,
                        PatientId = patientId,
                        PatientName = patientName,
                        MaterializedPath = img.MaterializedPath,
                        OriginalPath = exportImg.RoutingPath,
                        OriginalSidecarPath = img.SidecarPath,
                        OriginalMimeTypeHint = exportImg.MimeType,
                        OriginalStudyInstanceUid = exportImg.StudyId,
                        OriginalSeriesUidBase = exportImg.SerieId,
                        OriginalSourceFingerprint = exportImg.SourceFingerprint,
                        OriginalWorkgroupItemFreshness = exportImg.WorkgroupItemFreshness,
                        OriginalWorkgroupBlobVersionHandle = exportImg.WorkgroupBlobVersionHandle,
                        OriginalWorkgroupBlobFreshness = exportImg.WorkgroupBlobFreshness,
                        OriginalWorkgroupDicomContentSha256 = exportImg.WorkgroupDicomContentSha256,
                        PackagedRelativePath = ExportService.BuildPackagedRelativePath(exportPatientDirectory, exportStudyDirectory),
                        PatientDirectory = exportPatientDirectory,
                        StudyDirectory = exportStudyDirectory,
                        CaptureEpochMs = img.CaptureDate,
                        CaptureTimeZone = img.CaptureTimeZone,
                        PharmacyId = FirstNonBlank(schedule?.PharmacyId, App.PharmacyContext?.Pharmacy?.Id),
                        ScheduleId = schedule?.Id,
                        ProcedureCode = schedule?.ProceduresCode?.FirstOrDefault(),
                        ProductId = BuildProductId(selectedModalitiesKey, pharmacyScheduleKey),
                        OneRankId = BuildOneRankId(selectedModalitiesKey, pharmacyScheduleKey),
                        ModalitiesKey = selectedModalitiesKey,
                        PharmacyScheduleKey = pharmacyScheduleKey,
                        PharmacyTimeZone = schedule?.PharmacyTimeZone,
                        CreatedUtc = DateTimeOffset.UtcNow,
                    });
                }
            }

            // The source cache lives in the app's local data folder under the timestamped name.
            // GenerateUniqueName avoids a clash when two runs produce the same name.
            sourceCacheFolder = await tempFolder.CreateFolderAsync(folderName, CreationCollisionOption.GenerateUniqueName);

            // A negative expectation is recorded as a warning and treated as 0, which also turns
            // off the undiscovered-image tallies below.
            if (expectedMaterializerInputCount < 0)
            {
                runSummary.DiscoveryWarnings.Add("ExpectedMaterializerInputCount was negative and was treated as zero.");
                expectedMaterializerInputCount = 0;
            }

            runSummary.RequestedExpectedImageCount = expectedMaterializerInputCount;
            // The undiscovered count is the shortfall and is never negative. Expected 120 with 100
            // inputs gives 20; expected 80 with 100 inputs gives 0.
            if (expectedMaterializerInputCount > 0)
            {
                runSummary.DiscoveredMaterializerImageCount = inputs.Count;
                runSummary.UndiscoveredImageCount = expectedMaterializerInputCount > inputs.Count
                    ? expectedMaterializerInputCount - inputs.Count
                    : 0;
            }
            // PatientMaterializerInputCount sums each patient's known Imgs count. When an expected
            // count was given, PatientUndiscoveredImageCount adds how far that patient's inputs
            // fall short. Example: 5 known images and 3 matching inputs add 5 and 2. Inputs are
            // matched by comparing their PatientId with the patient's Guid string, ignoring case.
            foreach (var patient in selectedPatients)
            {
                var knownImageCount = patient?.Imgs?.Count ?? 0;
                if (knownImageCount == 0)
                {
                    continue;
                }

                var handle = patient?.Id.ToString();
                var patientMaterializerInputCount = string.IsNullOrWhiteSpace(handle)
                    ? 0
                    : inputs.Count(input => string.Equals(input.PatientId, handle, StringComparison.OrdinalIgnoreCase));
                runSummary.PatientMaterializerInputCount += knownImageCount;
                if (expectedMaterializerInputCount > 0)
                {
                    runSummary.PatientUndiscoveredImageCount += patientMaterializerInputCount < knownImageCount
                        ? knownImageCount - patientMaterializerInputCount
                        : 0;
                }
            }

            // The package service materializes and writes the files. Bytes for original sidecars
            // are fetched on demand through TryReadOriginalSidecarBytesAsync.
            var virtualDicomDirectoryService = new VirtualDicomDirectoryExportService();
            result = await virtualDicomDirectoryService.CreateSourceCachePackageAsync(new VirtualDicomDirectoryExportRequest
            {
                SourceCacheFolder = sourceCacheFolder,
                SourceImageInputs = inputs.ToArray(),
                FolderName = folderName,
                CreatedUtc = now,
                ExistingPackageFolder = selectedFolder,
                IncludeOriginals = includeOriginals,
                IncludePatientInfoInOriginalFilenames = includePatientInfoInOriginalFilenames,
                IncludeDicomCompatibilityCopies = includeDicomCompatibilityCopies,
                ResumeExistingPackage = resumeExistingPackage,
                OriginalSidecarBytesProvider = this.TryReadOriginalSidecarBytesAsync,
            });

            // The summary is logged and written right after packaging. Scope is attached only
            // afterwards and merged into the manifest, which is then written again with the scope
            // included.
            LogVirtualDicomDirectoryRunSummary(runSummary, result.Manifest);
            await this.TryWriteRunSummarySidecarsAsync(result.PackageFolder, runSummary);

            runSummary.Scope = BuildDicomExportScopeMetadata(
                selectedPatients,
                selectedModalities,
                selectionMode,
                utcStart,
                utcEnd,
                pharmacyScheduleKey,
                schedule);
            result.Manifest.Scope = MergeVirtualDicomDirectoryScope(result.Manifest.Scope, runSummary.Scope);
            await this.TryWriteManifestSidecarAsync(result.PackageFolder, result.Manifest);
            // Validation reads the published files as streams and writes a certificate. Only when
            // some file fails is the certification rebuilt from the run classification, and the
            // summary and certification sidecars are rewritten to carry the added warning.
            var acceptanceValidator = new VirtualDicomDirectoryExportAcceptanceValidator();
            var acceptanceResults = await acceptanceValidator.ValidatePackageAsync(result.PackageFolder, streamOnly: true, writeCertificate: true);
            var acceptanceFailures = acceptanceResults.Count(entry => !entry.IsAcceptable);
            if (acceptanceFailures > 0)
            {
                runSummary.DiscoveryWarnings.Add(acceptanceFailures.ToString() + " package publication file(s) failed stream-only integrity certification.");
                result.Certification = CreateVirtualDicomDirectoryPackageCertification(
                    result.Manifest,
                    ClassifyVirtualDicomDirectoryRun(runSummary),
                    runSummary);
                await this.TryWriteRunSummarySidecarsAsync(result.PackageFolder, runSummary);
                await this.TryWritePackageCertificationSidecarAsync(result.PackageFolder, result.Certification);
            }

            // The counts in the final status come from the package result, not from the number of
            // inputs built above.
            this.updateStatusAction?.Invoke("DICOM export completed (" + result.ExportedCount.ToString() + " files, " + result.SkippedCount.ToString() + " skipped).");

            return result;
        }

        /// <summary>
        /// The manifest is required: without it, null is returned and the caller rebuilds the
        /// report from the folder. The run summary and the certification are optional and may stay
        /// null in the result.
        /// </summary>
        private static async Task<VirtualDicomDirectoryExportResult> TryReadVirtualDicomPackageReportAsync(StorageFolder folder)
        {
            if (folder == null)
                return null;

            var manifest = await folder.GetJsonFileIfExistsAsync<VirtualDicomDirectoryManifest>(VirtualDicomDirectoryManifestFileName);
            if (manifest == null)
            {
                return null;
            }

            var runSummary = await folder.GetJsonFileIfExistsAsync<VirtualDicomDirectoryRunSummary>(VirtualDicomDirectoryRunSummaryFileName);
            var certification = await folder.GetJsonFileIfExistsAsync<VirtualDicomDirectoryPackageCertification>(VirtualDicomDirectoryPackageCertificationFileName);

            return new VirtualDicomDirectoryExportResult
            {
                PackageFolder = folder,
                Manifest = manifest,
                RunSummary = runSummary,
                Certification = certification,
            };
        }

        /// <summary>
        /// Returns the most frequent skip key among manifest entries whose status is "skipped". The
        /// key is the failure code if set, else the skip reason, else "unknown", grouped without
        /// case. It returns null when the summary reports no skips or no skipped entries exist.
        /// Ties go to the key seen first, because GroupBy keeps first-appearance order and
        /// OrderByDescending is stable. Example: A, B, B, A gives "A".
        /// </summary>
        private static string GetDominantSkipCode(
            VirtualDicomDirectoryManifest manifest,
            VirtualDicomDirectoryRunSummary runSummary)
        {
            if (runSummary == null || runSummary.SkippedCount == 0)
            {
                return null;
            }

            var skippedEntries = (manifest?.Entries ?? Enumerable.Empty<VirtualDicomDirectoryManifestEntry>())
                .Where(entry => entry != null && string.Equals(entry.Status, "skipped", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (skippedEntries.Count == 0)
            {
                return null;
            }

            return skippedEntries
                .GroupBy(entry => string.IsNullOrWhiteSpace(entry.MaterializationFailureCode)
                    ? string.IsNullOrWhiteSpace(entry.SkipReason)
                        ? "unknown"
                        : entry.SkipReason
                    : entry.MaterializationFailureCode, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .First()
                .Key;
        }

        /// <summary>
        /// Builds a user message only when a run wrote and reused no DICOM at all yet skipped
        /// something. It uses the same dominant-key rule as GetDominantSkipCode.
        /// </summary>
        private static string BuildDominantSkipDiagnosis(
            VirtualDicomDirectoryManifest manifest,
            VirtualDicomDirectoryRunSummary runSummary)
        {
            if (runSummary == null
                || runSummary.ExportedDicomCount > 0
                || runSummary.ReusedDicomCount > 0
                || runSummary.SkippedCount == 0)
            {
                return null;
            }

            var skippedEntries = (manifest?.Entries ?? Enumerable.Empty<VirtualDicomDirectoryManifestEntry>())
                .Where(entry => entry != null && string.Equals(entry.Status, "skipped", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (skippedEntries.Count == 0)
            {
                return null;
            }

            var dominantSkipCode = skippedEntries
                .GroupBy(entry => string.IsNullOrWhiteSpace(entry.MaterializationFailureCode)
                    ? string.IsNullOrWhiteSpace(entry.SkipReason)
                        ? "unknown"
                        : entry.SkipReason
                    : entry.MaterializationFailureCode, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .First()
                .Key;

            // The message mentions any originals that were still copied, so a run without DICOM
            // output is not read as empty.
            var originalNote = runSummary.ExportedOriginalCount > 0
                ? " Original image copies were still exported (" + runSummary.ExportedOriginalCount + ")."
                : string.Empty;

            // The disabled-materialization case gets specific steps for turning the option on.
            // Every other key gets a generic message that points to the package ledger.
            if (string.Equals(dominantSkipCode, "cloud-materialization-disabled", StringComparison.OrdinalIgnoreCase))
            {
                return "No DICOM was written: all " + skippedEntries.Count
                    + " image(s) were skipped because Cloud C-GET/C-MOVE materialization is turned OFF." + originalNote
                    + " To include DICOM, turn on \"Cloud C-GET/C-MOVE materialization\" on the Connections page"
                    + " under DICOM administration, then run the export again.";
            }

            return "No DICOM was written: " + skippedEntries.Count + " image(s) were skipped. Dominant reason: "
                + dominantSkipCode + "." + originalNote
                + " See ledger.ndjson in the package folder for per-image details.";
        }

        /// <summary>
        /// Runs one unpaged query (nolimit "Y") with at most two attempts. Code 0 maps the items
        /// into images; code -995 refreshes the session and retries once; any other code reports
        /// the error and returns. Successful results are ordered by TryToOrderImgs, while error
        /// paths return the collection as it stands. An empty list, not null, comes back when the
        /// cloud client is missing.
        /// </summary>
        private async Task<IEnumerable<Img>> GetImgsByPatientId(Guid patientId)
        {
            var imgs = new List<Img>();

            if (App.IAServiceClient == null)
            {
                this.updateStatusAction?.Invoke("Cloud client not initialized.");
                return imgs;
            }

            var mappedImgs = new ObservableCollection<Img>();
            const int maxSessionAuthAttempts = 2;

            for (var attempt = 1; attempt <= maxSessionAuthAttempts; attempt++)
            {
                // The response and the retry flag are reset on each attempt. Only a successful
                // response adds to mappedImgs.
                AlbeRo.Entities.GenericResponse<AlbeRo.Entities.DataRows<Dictionary<string, object>>> patientImage = null;
                var shouldRetrySessionResponse = false;

                try
                {
                    await App.PharmacyContext.EnsureSessionTokenAsync();
                    patientImage = await App.IAServiceClient.GetDataAsync(
                        LORVIDEX.Core.WSO2ClientServices.IAGetData.POLICY_EXPORT_PATIENT_IMAGE,
                        new Dictionary<string, object>
                        {
                            { "ImgPatientId", patientId.ToString() },
                            { "ImgAccountId", App.AccountId },
                            { "ImgIsDeleted", "0" },
                            { "nolimit", "Y" },
                        },
                        this.updateStatusAction);

                    var responseCode = patientImage?.Success?.Code;

                    if (responseCode != null && responseCode.Equals(0))
                    {
                        var images = patientImage?.Success?.Response?.Items ?? null;

                        if (images != null)
                        {
                            foreach (var imgItem in images)
                            {
                                mappedImgs.Add(Img.FromPatientImage(imgItem as Dictionary<string, object>));
                            }
                        }
                    }
                    else if (responseCode != null && responseCode.Equals(-995))
                    {
                        // A refresh is attempted only while another attempt remains. A second
                        // -995, or a failed refresh, ends with an "Unauthorized" status.
                        if (attempt < maxSessionAuthAttempts && await App.PharmacyContext.TryRefreshSessionTokenAsync())
                        {
                            this.updateStatusAction?.Invoke("Session refreshed. Retrying patient history load...");
                            shouldRetrySessionResponse = true;
                        }
                        else
                        {
                            this.updateStatusAction?.Invoke("Unauthorized. Please refresh session token.");
                            return mappedImgs;
                        }
                    }
                    else
                    {
                        var error = patientImage?.Error;
                        if (error != null)
                        {
                            // The error message and any stack trace are joined with a middle dot
                            // into one status line.
                            var details = new List<string> { error.Message };
                            if (!string.IsNullOrWhiteSpace(error.StackTrace))
                            {
                                details.Add(error.StackTrace);
                            }
                            this.updateStatusAction?.Invoke(string.Join(" · ", details));
                        }
                        else
                        {
                            this.updateStatusAction?.Invoke("Cloud error.");
                        }

                        return mappedImgs;
                    }
                }
                catch (Exception ex)
                {
                    // A retryable unauthorized exception on the first attempt leads to one more
                    // attempt. Any other exception, or a failure on the last attempt, shows its
                    // message and returns what has been mapped.
                    if (attempt < maxSessionAuthAttempts && IsRetryableUnauthorizedPatientHistoryFailure(ex))
                    {
                        this.updateStatusAction?.Invoke("Session refreshed. Retrying patient history load...");
                        shouldRetrySessionResponse = true;
                    }
                    else
                    {
                        this.updateStatusAction?.Invoke(ex.Message);
                        return mappedImgs;
                    }
                }

                // Without a retry request, the attempt's result is final and returned in order.
                if (!shouldRetrySessionResponse)
                {
                    imgs = TryToOrderImgs<Img>(mappedImgs);
                    return imgs;
                }
            }

            imgs = TryToOrderImgs<Img>(mappedImgs);
            return imgs;
        }

        /// <summary>
        /// Returns the patient's images as loaded whenever any exist. Only when none come back, and
        /// a location id and client are available, does it page the same query for non-deleted
        /// images from locations other than the current one, deduplicated by storage handle.
        /// </summary>
        private async Task<IEnumerable<Img>> GetImgsForDicomExportByPatientId(Guid patientId)
        {
            var imgs = await this.GetImgsByPatientId(patientId);
            var exportedImgs = imgs?.ToList() ?? new List<Img>();
            // The app-level location id is preferred, and the profile's current location is the
            // fallback.
            var currentLocationId = string.IsNullOrWhiteSpace(App.aLocationId)
                ? App.profile?.CurrentLocationId
                : App.aLocationId;
            if (exportedImgs.Count > 0
                || string.IsNullOrWhiteSpace(currentLocationId)
                || App.IAServiceClient == null)
            {
                return exportedImgs;
            }

            this.updateStatusAction?.Invoke("Checking other locations for DICOM export images...");
            const int serviceCap = 500;
            var allLocationImgs = new List<Img>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long fromIndex = 0L;
            // Paging issues at most 1460 / 10 = 146 requests, with fromIndex 0, 10, 20 and so on.
            // It stops on a non-zero code, an empty page, a page that adds nothing new, or once
            // more than 500 images are collected.
            long remainingWindow = 1460L;
            var serviceCapHit = false;
            while (remainingWindow > 0L)
            {
                var response = await App.IAServiceClient.GetDataAsync(
                    LORVIDEX.Core.WSO2ClientServices.IAGetData.POLICY_EXPORT_PATIENT_IMAGE,
                    new Dictionary<string, object>
                    {
                        { "fromIndex", fromIndex },
                        { "toIndex", 10L },
                        { "nolimit", "N" },
                        { "ImgPatientId", patientId.ToString() },
                        { "ImgAccountId", App.AccountId },
                        { "ImgIsDeleted", 0 },
                    },
                    this.updateStatusAction);
                var code = response?.Success?.Code;
                if (!(code != null && code.Equals(0))) break;
                var items = response?.Success?.Response?.Items;
                if (items == null || items.Count == 0) break;
                var added = false;
                foreach (var item in items)
                {
                    var dictionary = item as Dictionary<string, object>;
                    var img = dictionary == null ? null : Img.FromPatientImage(dictionary);
                    if (img == null || img.IsDeleted) continue;
                    if (string.IsNullOrWhiteSpace(img.LocationId)
                        || string.Equals(img.LocationId, currentLocationId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Images without a handle all share the empty key, so only the first of them
                    // is kept.
                    if (!seenIds.Add(StorageMgr.Instance.GetHandle(img) ?? string.Empty)) continue;
                    allLocationImgs.Add(img);
                    added = true;
                }
                remainingWindow -= 10L;
                fromIndex += 10L;
                // Reaching 501 images counts as hitting the cap. The images gathered from all
                // other locations are then returned together, with a status warning and no choice
                // of a single location.
                if (allLocationImgs.Count > serviceCap)
                {
                    serviceCapHit = true;
                    break;
                }
                if (!added) break;
            }
            if (serviceCapHit)
            {
                this.updateStatusAction?.Invoke("Other locations exceed the export cap (>" + serviceCap.ToString() + " images). Use Export from file manager or History scan for large imports.");
                return allLocationImgs;
            }
            if (allLocationImgs.Count == 0)
            {
                this.updateStatusAction?.Invoke("No DICOM export images found in current or other locations.");
                return exportedImgs;
            }

            // Otherwise the location with the most images wins. On a tie, the location seen first
            // is chosen, because the grouping keeps first-appearance order and the sort is stable.
            var groupedByLocation = allLocationImgs
                .Where(img => !string.IsNullOrWhiteSpace(img.LocationId))
                .GroupBy(img => img.LocationId, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ToList();
            var selectedGroup = groupedByLocation.First();
            if (groupedByLocation.Count > 1)
            {
                this.updateStatusAction?.Invoke("DICOM export images found in multiple locations; using " + selectedGroup.Key + " (" + selectedGroup.Count().ToString() + " images).");
            }
            else
            {
                this.updateStatusAction?.Invoke("DICOM export images found in other location " + selectedGroup.Key + " (" + selectedGroup.Count().ToString() + " images).");
            }
            return selectedGroup.ToList();
        }

        /// <summary>
        /// Reads a scan ledger back into patient ids. It keeps only records whose RecordKind and
        /// Status are both "patient-candidate" and whose id is a non-empty Guid, and only the first
        /// occurrence of each id. It counts every excluded line by reason. A missing ledger yields
        /// one "scan-ledger-missing" reason and no ids.
        /// </summary>
        private static async Task<DicomExportScopeLedgerPatientReadResult> ReadCandidatePatientIdsFromScanLedgerAsync(
            VirtualDicomCandidateLedgerDryRunResult scanResult)
        {
            var readResult = new DicomExportScopeLedgerPatientReadResult();
            if (scanResult == null || string.IsNullOrWhiteSpace(scanResult.LedgerPath) || !File.Exists(scanResult.LedgerPath))
            {
                readResult.ExcludedReasonCounts["scan-ledger-missing"] = 1;
                return readResult;
            }

            // ReadAllLines loads the whole file into memory. Task.Run keeps that read off the
            // calling thread.
            var lines = await Task.Run(() => File.ReadAllLines(scanResult.LedgerPath));
            var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                // Blank lines are counted as a reason but do not add to LedgerLinesRead.
                if (string.IsNullOrWhiteSpace(line))
                {
                    readResult.ExcludedReasonCounts["blank-line"] = readResult.ExcludedReasonCounts.ContainsKey("blank-line")
                        ? readResult.ExcludedReasonCounts["blank-line"] + 1
                        : 1;
                    continue;
                }

                readResult.LedgerLinesRead++;
                try
                {
                    var record = JsonConvert.DeserializeObject<VirtualDicomCandidateLedgerRecord>(line);
                    if (record == null)
                    {
                        IncrementReason(readResult.ExcludedReasonCounts, "null-record");
                        continue;
                    }

                    if (!string.Equals(record.RecordKind, "patient-candidate", StringComparison.OrdinalIgnoreCase))
                    {
                        IncrementReason(readResult.ExcludedReasonCounts, "non-patient-record");
                        continue;
                    }

                    if (!string.Equals(record.Status, "patient-candidate", StringComparison.OrdinalIgnoreCase))
                    {
                        IncrementReason(readResult.ExcludedReasonCounts, "patient-candidate-status-missing");
                        continue;
                    }

                    if (!Guid.TryParse(record.PatientId, out var patientId) || patientId == Guid.Empty)
                    {
                        IncrementReason(readResult.ExcludedReasonCounts, "invalid-patient-id");
                        continue;
                    }

                    // Deduplication uses the canonical Guid string, so upper-case and lower-case
                    // spellings of the same id collapse into one.
                    var normalizedPatientId = patientId.ToString();
                    if (!discovered.Add(normalizedPatientId))
                    {
                        IncrementReason(readResult.ExcludedReasonCounts, "duplicate-patient-id");
                        continue;
                    }

                    readResult.PatientIds.Add(patientId);
                }
                catch
                {
                    // Any deserialization error marks the line as invalid JSON; the line is
                    // skipped and reading continues.
                    IncrementReason(readResult.ExcludedReasonCounts, "invalid-json");
                }
            }

            return readResult;
        }

        /// <summary>
        /// Looks up one patient record with up to two attempts. On success, LocationId is
        /// overwritten with currentLocationId when one is given. It returns null when the client is
        /// missing, on a non-zero code, on a null patient, or when the retries run out. Exceptions
        /// that match neither filter propagate to the caller.
        /// </summary>
        private static async Task<Patient> TryHydrateDicomExportScopePatientAsync(Guid patientId, string currentLocationId)
        {
            if (App.IAServiceClient == null)
            {
                return null;
            }

            const int maxSessionAuthAttempts = 2;
            for (var attempt = 1; attempt <= maxSessionAuthAttempts; attempt++)
            {
                try
                {
                    await App.PharmacyContext.EnsureSessionTokenAsync();
                    var response = await App.IAServiceClient.GetDataAsync(
                        LORVIDEX.Core.WSO2ClientServices.IAGetData.POLICY_PATIENTS,
                        new Dictionary<string, object>
                        {
                            { "PatId", patientId.ToString() },
                            { "PatIsDeleted", "0" },
                        });

                    var responseCode = response?.Success?.Code;
                    if (responseCode != null && responseCode.Equals(0))
                    {
                        var patient = Patient.FromDictionary(response?.Success?.Response?.Data);
                        if (patient == null)
                        {
                            return null;
                        }

                        if (!string.IsNullOrWhiteSpace(currentLocationId))
                        {
                            patient.LocationId = currentLocationId;
                        }

                        return patient;
                    }

                    if (responseCode != null && responseCode.Equals(-995))
                    {
                        if (attempt < maxSessionAuthAttempts && await App.PharmacyContext.TryRefreshSessionTokenAsync())
                        {
                            continue;
                        }
                    }

                    return null;
                }
                catch (Exception ex) when (attempt < maxSessionAuthAttempts && IsRetryableUnauthorizedPatientHistoryFailure(ex))
                {
                    continue;
                }
                catch (Exception ex) when (IsSessionRefreshRetrySignal(ex))
                {
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Dates are filtered only when both bounds are set, and the bounds are inclusive. Images
        /// with a missing or non-positive capture date fail once bounds exist. Example: bounds 100
        /// and 200 accept capture dates 100 and 200 and reject 0 and 201.
        /// </summary>
        private static bool ShouldExportCaptureDate(Img img, long? utcStart, long? utcEnd)
        {
            if (!utcStart.HasValue || !utcEnd.HasValue)
            {
                return true;
            }

            if (img == null || img.CaptureDate <= 0)
            {
                return false;
            }

            return img.CaptureDate >= utcStart.Value && img.CaptureDate <= utcEnd.Value;
        }

        /// <summary>
        /// Maps the request to a scope label. Not exporting all patients gives "selected-patients";
        /// all history gives "all-history-patient-candidates"; otherwise the all-images flag picks
        /// between the two date-scoped labels.
        /// </summary>
        private static string BuildDicomExportScopeSelectionMode(DicomExportScopeRequest request)
        {
            if (request == null || !request.ExportAllPatients)
            {
                return "selected-patients";
            }

            if (request.AllHistory)
            {
                return "all-history-patient-candidates";
            }

            return request.ExportAllPatientImagesForDiscoveredPatients
                ? "date-discovered-patients-all-images"
                : "date-scoped-patient-candidates";
        }

        /// <summary>
        /// Fills defaults in place and returns the same object, or a new one when the request is
        /// null. The end defaults to now. The start is kept only if it is positive and before the
        /// end; otherwise it is 1 for all history, or 24 hours before the end. Example: end
        /// 1,000,000,000,000 with start 0 gives start 999,913,600,000.
        /// </summary>
        private static DicomExportScopeRequest NormalizeDicomExportScopeRequest(DicomExportScopeRequest request)
        {
            request = request ?? new DicomExportScopeRequest();
            var utcEnd = request.UtcEnd > 0
                ? request.UtcEnd
                : DateTimeUtils.CurrentDateTimeMillis();
            var utcStart = request.UtcStart > 0 && request.UtcStart < utcEnd
                ? request.UtcStart
                : request.AllHistory
                    ? 1
                    : utcEnd - (long)TimeSpan.FromDays(1).TotalMilliseconds;

            request.UtcStart = utcStart;
            request.UtcEnd = utcEnd;
            request.CurrentLocationId = string.IsNullOrWhiteSpace(request.CurrentLocationId)
                ? App.aLocationId
                : request.CurrentLocationId;
            request.Modalities = MergeSelectedModalities(new List<string>(), request.Modalities);
            request.ActivityCapThreshold = request.ActivityCapThreshold > 0 ? request.ActivityCapThreshold : 1000;
            request.MinimumWindowMillis = request.MinimumWindowMillis > 0
                ? request.MinimumWindowMillis
                : (long)TimeSpan.FromHours(1).TotalMilliseconds;
            request.MaxWindowDepth = request.MaxWindowDepth > 0 ? request.MaxWindowDepth : 16;
            // With HydrateImages off, the cap becomes 0. With it on, 0 becomes 100 and any other
            // value is kept.
            request.MaxPatientsToHydrate = request.HydrateImages
                ? request.MaxPatientsToHydrate == 0
                    ? 100
                    : request.MaxPatientsToHydrate
                : 0;
            // All-history scopes always take every image of the patients they discover.
            if (request.AllHistory)
            {
                request.ExportAllPatientImagesForDiscoveredPatients = true;
            }

            // An empty or null selection switches to all patients, so
            // BuildDicomExportScopeSelectionMode never labels such a request "selected-patients".
            if (!request.ExportAllPatients && (request.SelectedPatients == null || request.SelectedPatients.Count == 0))
            {
                request.ExportAllPatients = true;
            }

            return request;
        }

        /// <summary>
        /// Uses the same rules as the scope normalization but has no all-history case, so an
        /// invalid start always falls back to 24 hours before the end.
        /// </summary>
        private static VirtualDicomCandidateLedgerDryRunRequest NormalizeCandidateLedgerDryRunRequest(VirtualDicomCandidateLedgerDryRunRequest request)
        {
            request = request ?? new VirtualDicomCandidateLedgerDryRunRequest();
            var utcEnd = request.UtcEnd > 0
                ? request.UtcEnd
                : DateTimeUtils.CurrentDateTimeMillis();
            var utcStart = request.UtcStart > 0 && request.UtcStart < utcEnd
                ? request.UtcStart
                : utcEnd - (long)TimeSpan.FromDays(1).TotalMilliseconds;

            request.UtcStart = utcStart;
            request.UtcEnd = utcEnd;
            request.LocationId = string.IsNullOrWhiteSpace(request.LocationId)
                ? App.aLocationId
                : request.LocationId;
            request.ActivityCapThreshold = request.ActivityCapThreshold > 0 ? request.ActivityCapThreshold : 1000;
            request.MinimumWindowMillis = request.MinimumWindowMillis > 0
                ? request.MinimumWindowMillis
                : (long)TimeSpan.FromHours(1).TotalMilliseconds;
            request.MaxWindowDepth = request.MaxWindowDepth > 0 ? request.MaxWindowDepth : 16;
            request.MaxPatientsToHydrate = request.HydrateImages
                ? request.MaxPatientsToHydrate == 0
                    ? 100
                    : request.MaxPatientsToHydrate
                : 0;
            return request;
        }

        /// <summary>
        /// Fetches one page (fromIndex 0, toIndex 10) with no session refresh. A missing client or
        /// account, any exception, or a non-zero code gives an empty collection. Deleted images are
        /// dropped.
        /// </summary>
        private static async Task<ObservableCollection<Img>> LoadPatientImageActivityForCandidateLedgerAsync(Guid patientId)
        {
            if (App.IAServiceClient == null || string.IsNullOrWhiteSpace(App.AccountId))
            {
                return new ObservableCollection<Img>();
            }

            GenericResponse<DataRows<Dictionary<string, object>>> response;
            try
            {
                response = await App.IAServiceClient.GetDataAsync(
                    LORVIDEX.Core.WSO2ClientServices.IAGetData.POLICY_EXPORT_PATIENT_IMAGE,
                    new Dictionary<string, object>
                    {
                        { "fromIndex", 0L },
                        { "toIndex", 10L },
                        { "nolimit", "N" },
                        { "ImgPatientId", patientId.ToString() },
                        { "ImgAccountId", App.AccountId },
                        { "ImgIsDeleted", 0 },
                    });
            }
            catch
            {
                return new ObservableCollection<Img>();
            }

            var responseCode = response?.Success?.Code;
            if (responseCode == null || !responseCode.Equals(0))
            {
                return new ObservableCollection<Img>();
            }

            var imgs = new ObservableCollection<Img>();
            var items = response?.Success?.Response?.Items;
            if (items == null)
            {
                return imgs;
            }

            foreach (var item in items)
            {
                var dictionary = item as Dictionary<string, object>;
                var img = dictionary == null ? null : Img.FromPatientImage(dictionary);
                if (img != null && !img.IsDeleted)
                {
                    imgs.Add(img);
                }
            }

            return imgs;
        }

        /// <summary>
        /// Recognizes the retry signal by an exact message match, ignoring case only.
        /// </summary>
        private static bool IsSessionRefreshRetrySignal(Exception ex)
        {
            return ex != null && string.Equals(ex.Message, "Session refreshed; retry the request.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Queries recent activity for one window and maps each row into a PatientActivityDTO. It
        /// returns an empty list when no data comes back. An error string ends in an
        /// InvalidOperationException, after one session refresh attempt when the error contains
        /// -995.
        /// </summary>
        private static async Task<List<PatientActivityDTO>> LoadRecentActivityWindowForCandidateLedgerAsync(
            VirtualDicomCandidateWindow window,
            VirtualDicomCandidateLedgerDryRunRequest request)
        {
            var activities = new List<PatientActivityDTO>();
            const int maxSessionAuthAttempts = 2;
            for (var attempt = 1; attempt <= maxSessionAuthAttempts; attempt++)
            {
                try
                {
                    await App.PharmacyContext.EnsureSessionTokenAsync();
                    var recentActivity = await App.IAServiceClient.GetDataAsync(
                        LORVIDEX.Core.WSO2ClientServices.IAGetData.POLICY_PATIENT_RECENT_ACTIVITY,
                        new Dictionary<string, object>
                        {
                            { "account-id", App.AccountId },
                            { "UtcStart", window.UtcStart },
                            { "UtcEnd", window.UtcEnd },
                            { "locationId", request?.AllLocations == true ? string.Empty : request?.LocationId ?? string.Empty },
                            { "allLocations", request?.AllLocations == true },
                        });

                    var (data, recentActivityError) = RecentActivityResponseMapper.Unpack(recentActivity);
                    if (!string.IsNullOrWhiteSpace(recentActivityError))
                    {
                        if (attempt < maxSessionAuthAttempts && recentActivityError.IndexOf("-995", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (await App.PharmacyContext.TryRefreshSessionTokenAsync())
                            {
                                continue;
                            }
                        }

                        // This throw happens inside the try, so the catch filter below also sees
                        // it. On the first attempt, a "-995" message gets another refresh attempt
                        // there, moving on to attempt two if it succeeds and rethrowing if it does
                        // not.
                        throw new InvalidOperationException(recentActivityError);
                    }

                    if (data == null)
                    {
                        return activities;
                    }

                    foreach (var entry in data.Where(item => item != null))
                    {
                        // Each field is read under camelCase or snake_case aliases, so either
                        // response shape maps the same way.
                        var modalityCount = RecentActivityResponseMapper.ReadNullableInt(
                            entry,
                            "modalityCount",
                            "modality_count",
                            "modality_cnt");
                        var studyCount = RecentActivityResponseMapper.ReadNullableInt(
                            entry,
                            "uniqueStudyCount",
                            "unique_study_count",
                            "unique_study_cnt");
                        var activity = new PatientActivityDTO
                        {
                            Id = RecentActivityResponseMapper.ReadValue(entry, "patientId", "patient_id"),
                            ModalityCount = modalityCount,
                            StudyCount = studyCount,
                            Image = modalityCount == null && studyCount == null
                                ? null
                                : new ObservableCollection<Img>(),
                        };

                        var locationId = RecentActivityResponseMapper.ReadValue(entry, "locationId", "location_id");
                        var checkInTimestamp = RecentActivityResponseMapper.ReadLong(entry, "checkInTimestamp", "check_in_timestamp");
                        // Check-in and check-out objects are created only for non-zero timestamps.
                        // They share the row's location and pharmacy time zone.
                        if (checkInTimestamp != 0L)
                        {
                            activity.CheckIn = new PatientCheckInDTO
                            {
                                PatientId = activity.Id,
                                LocationId = locationId,
                                Timestamp = checkInTimestamp,
                                TimezonePharmacy = RecentActivityResponseMapper.ReadValue(entry, "timezonePharmacy", "timezone_pharmacy"),
                            };
                        }

                        var checkOutTimestamp = RecentActivityResponseMapper.ReadLong(entry, "checkOutTimestamp", "check_out_timestamp");
                        if (checkOutTimestamp != 0L)
                        {
                            activity.CheckOut = new PatientCheckOutDTO
                            {
                                PatientId = activity.Id,
                                LocationId = locationId,
                                Timestamp = checkOutTimestamp,
                                TimezonePharmacy = RecentActivityResponseMapper.ReadValue(entry, "timezonePharmacy", "timezone_pharmacy"),
                            };
                        }

                        var captureBucket = RecentActivityResponseMapper.ReadLong(entry, "captureBucket", "capture_bucket");
                        var uploadBucket = RecentActivityResponseMapper.ReadLong(entry, "uploadBucket", "upload_bucket");
                        // When either bucket is non-zero, the capture bucket becomes
                        // ImgCaptureDate and the upload bucket becomes ImgDeviceTime.
                        if (captureBucket != 0L || uploadBucket != 0L)
                        {
                            activity.Img = new ImgDTO
                            {
                                ImgCaptureDate = captureBucket,
                                ImgDeviceTime = uploadBucket,
                                ImgLocationId = locationId,
                                ImgModality = RecentActivityResponseMapper.ReadValue(entry, "imgModality", "img_modality"),
                            };
                        }

                        activities.Add(activity);
                    }

                    return activities;
                }
                catch (Exception ex) when (attempt < maxSessionAuthAttempts && (ex is UnauthorizedAccessException || ex.Message.IndexOf("-995", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    if (!await App.PharmacyContext.TryRefreshSessionTokenAsync())
                    {
                        throw;
                    }
                }
            }

            return activities;
        }

        /// <summary>
        /// Uses Id when present and falls back to PatientId. An unparsable value leaves the
        /// Guid.Empty default from TryParse and is filtered out. Distinct applies only within this
        /// one call.
        /// </summary>
        private static List<Guid> ExtractActivityPatientIds(IEnumerable<PatientActivityDTO> activities)
        {
            if (activities == null)
            {
                return new List<Guid>();
            }

            return activities
                .Select(activity =>
                {
                    Guid.TryParse(string.IsNullOrWhiteSpace(activity?.Id) ? activity?.PatientId : activity.Id, out var patientId);
                    return patientId;
                })
                .Where(patientId => patientId != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Accepts an image only when its capture date falls within the request's bounds,
        /// inclusive. Null input or a non-positive date gives false.
        /// </summary>
        private static bool IsCandidateImageInsideRequestedWindow(Img image, VirtualDicomCandidateLedgerDryRunRequest request)
        {
            if (image == null || image.CaptureDate <= 0 || request == null)
            {
                return false;
            }

            return image.CaptureDate >= request.UtcStart && image.CaptureDate <= request.UtcEnd;
        }

        /// <summary>
        /// Sums ModalityCount, treating null rows, null counts and negatives as 0. Example: 3,
        /// null, -1, 2 gives 5. Enumerable.Sum over int throws OverflowException on overflow, which
        /// in the scan marks the window as failed.
        /// </summary>
        private static int SumActivityImageSignalCount(IEnumerable<PatientActivityDTO> activities)
        {
            if (activities == null)
            {
                return 0;
            }

            return activities.Sum(activity => activity == null || !activity.ModalityCount.HasValue || activity.ModalityCount.Value < 0
                ? 0
                : activity.ModalityCount.Value);
        }

        /// <summary>
        /// Writes one compact JSON object per line in UTF-8, which keeps the ledger
        /// line-per-record. Null arguments write nothing.
        /// </summary>
        private static async Task AppendCandidateLedgerRecordAsync(StorageFile ledgerFile, VirtualDicomCandidateLedgerRecord record)
        {
            if (ledgerFile == null || record == null)
            {
                return;
            }

            var json = JsonConvert.SerializeObject(record, Formatting.None);
            await FileIO.AppendLinesAsync(ledgerFile, new[] { json }, Windows.Storage.Streams.UnicodeEncoding.Utf8);
        }

        /// <summary>
        /// Window records use RecordKind "activity-window", which the ledger reader excludes as
        /// non-patient. Local-time strings sit beside the raw millisecond bounds.
        /// </summary>
        private static VirtualDicomCandidateLedgerRecord BuildCandidateWindowRecord(
            long sequence,
            string runId,
            VirtualDicomCandidateWindow window,
            string status,
            VirtualDicomCandidateLedgerDryRunRequest request,
            int responseItemCount,
            int imageSignalCount,
            int patientCount,
            bool capSuspect,
            bool split,
            string error)
        {
            return new VirtualDicomCandidateLedgerRecord
            {
                SchemaVersion = "lorvidex-export-history-scan-ledger-record-v1",
                Sequence = sequence,
                RunId = runId,
                RecordKind = "activity-window",
                RecordedAtLocal = DateTimeOffset.Now,
                Status = status,
                LocationId = request?.LocationId,
                AllLocations = request != null && request.AllLocations,
                UtcStart = window.UtcStart,
                UtcEnd = window.UtcEnd,
                UtcStartLocal = FormatCandidateMillis(window.UtcStart),
                UtcEndLocal = FormatCandidateMillis(window.UtcEnd),
                WindowDepth = window.Depth,
                ResponseItemCount = responseItemCount,
                ImageSignalCount = imageSignalCount,
                PatientCandidateCount = patientCount,
                ActivityCapThreshold = request?.ActivityCapThreshold ?? 0,
                CapSuspect = capSuspect,
                Split = split,
                Error = error,
            };
        }

        /// <summary>
        /// RecordKind and Status are both "patient-candidate", the exact pair
        /// ReadCandidatePatientIdsFromScanLedgerAsync requires. These records carry no location or
        /// cap fields.
        /// </summary>
        private static VirtualDicomCandidateLedgerRecord BuildCandidatePatientRecord(
            long sequence,
            string runId,
            VirtualDicomCandidateWindow window,
            Guid patientId,
            string status,
            string detail)
        {
            return new VirtualDicomCandidateLedgerRecord
            {
                SchemaVersion = "lorvidex-export-history-scan-ledger-record-v1",
                Sequence = sequence,
                RunId = runId,
                RecordKind = "patient-candidate",
                RecordedAtLocal = DateTimeOffset.Now,
                Status = status,
                UtcStart = window.UtcStart,
                UtcEnd = window.UtcEnd,
                UtcStartLocal = FormatCandidateMillis(window.UtcStart),
                UtcEndLocal = FormatCandidateMillis(window.UtcEnd),
                WindowDepth = window.Depth,
                PatientId = patientId.ToString(),
                Detail = detail,
            };
        }
    }
}
