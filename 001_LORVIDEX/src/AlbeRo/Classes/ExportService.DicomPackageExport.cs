/*
 * Builds a DICOM package export from a scope request. It normalizes the request, asks the user for
 * a parent folder, then gathers patients either through scope discovery or from the caller's own
 * selection. Those patients go to ExportPatientsAsDicomPackageCore, and the scope and discovery
 * figures collected here are copied onto the result it returns. A cancelled folder pick, or a
 * discovery that found candidates but produced no usable patients, returns early without building
 * a package. A completed package is marked "completed-with-limitations" when discovery reported
 * failed or incomplete windows, hydration failures or a ledger read failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        public async Task<VirtualDicomDirectoryExportResult> ExportDicomPackageAsync(
            DicomExportScopeRequest request)
        {
            // The request is replaced by its normalized form before anything else reads it, so
            // every later flag check sees the normalized values.
            request = NormalizeDicomExportScopeRequest(request);
            var selectionMode = BuildDicomExportScopeSelectionMode(request);
            // The date bounds passed on are dropped when either AllHistory or
            // ExportAllPatientImagesForDiscoveredPatients is set. For example, AllHistory=true
            // with UtcStart=100 and UtcEnd=200 gives null bounds and no date filter, while the
            // result below still records 100 and 200 as the requested range.
            long? utcStart = request.AllHistory || request.ExportAllPatientImagesForDiscoveredPatients
                ? null
                : request.UtcStart;
            long? utcEnd = request.AllHistory || request.ExportAllPatientImagesForDiscoveredPatients
                ? null
                : request.UtcEnd;
            // DateFilterApplied is true only when both bounds survive. This result gathers the
            // scope and discovery details, and they are later copied onto the object that is
            // actually returned.
            var result = new VirtualDicomDirectoryExportResult
            {
                Mode = request.ResumeExistingPackage ? "resume" : "create",
                SelectionMode = selectionMode,
                DateFilterApplied = utcStart.HasValue && utcEnd.HasValue,
                UtcStart = request.UtcStart,
                UtcEnd = request.UtcEnd,
                CurrentLocationId = request.CurrentLocationId,
                AllLocations = request.AllLocations,
                AllHistory = request.AllHistory,
                HydrateImages = request.HydrateImages,
                ExportAllPatientImagesForDiscoveredPatients = request.ExportAllPatientImagesForDiscoveredPatients,
                IncludeDicomCompatibilityCopies = request.IncludeDicomCompatibilityCopies,
                IncludePatientInfoInOriginalFilenames = request.IncludePatientInfoInOriginalFilenames
            };

            // The folder is picked before discovery because discovery takes it as an argument. A
            // null pick returns "cancelled" with no other work done.
            var parentFolder = await PickExportFolder();
            if (parentFolder == null)
            {
                result.Status = "cancelled";
                return result;
            }

            List<Patient> patients;
            DicomExportScopeDiscoveryResult discoveryResult = null;
            if (request.ExportAllPatients)
            {
                // The scan result may be null, in which case the run id and the ledger, summary
                // and checkpoint paths stay null through the null-conditional reads.
                discoveryResult = await DiscoverPatientsForDicomExportScopeAsync(request, parentFolder)
                    .ConfigureAwait(false);
                patients = discoveryResult.Patients;
                result.DiscoveryRunId = discoveryResult.ScanResult?.RunId;
                result.DiscoveryLedgerPath = discoveryResult.ScanResult?.LedgerPath;
                result.DiscoverySummaryPath = discoveryResult.ScanResult?.SummaryPath;
                result.DiscoveryCheckpointPath = discoveryResult.ScanResult?.CheckpointPath;
                result.DiscoveryWindowCount = discoveryResult.WindowCount;
                result.DiscoveryCompletedWindowCount = discoveryResult.CompletedWindowCount;
                result.DiscoverySplitWindowCount = discoveryResult.SplitWindowCount;
                result.DiscoveryIncompleteWindowCount = discoveryResult.IncompleteWindowCount;
                result.DiscoveryFailedWindowCount = discoveryResult.FailedWindowCount;
                result.DiscoveredPatientCount = discoveryResult.CandidatePatientCount;
                result.HydratedPatientCount = discoveryResult.Patients.Count;
                result.PatientHydrationFailedCount = discoveryResult.PatientHydrationFailedCount;

                // Failed or incomplete windows are only logged here and the export carries on.
                // They count again at the end, when the final status is decided.
                if (discoveryResult.FailedWindowCount > 0 ||
                    discoveryResult.IncompleteWindowCount > 0)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "DicomDirectoryExport",
                            "stage=scope-discovery-limitations " +
                            "windowCount=" + discoveryResult.WindowCount +
                            " incompleteWindows=" + discoveryResult.IncompleteWindowCount +
                            " failedWindows=" + discoveryResult.FailedWindowCount +
                            " patientCandidates=" + discoveryResult.Patients.Count)
                        .ConfigureAwait(false);
                }

                // This fails before materialization when candidates were found but none were
                // hydrated. If discovery found zero candidates, this check does not fire and
                // materialization runs with an empty list. Discovery's own error text is preferred
                // over the generated message.
                if (discoveryResult.CandidatePatientCount > 0 &&
                    discoveryResult.Patients.Count == 0)
                {
                    result.Status = "failed";
                    result.BatchFolderPath = parentFolder.Path;
                    result.Error = !string.IsNullOrWhiteSpace(discoveryResult.Error)
                        ? discoveryResult.Error
                        : "DICOM export discovery found " + discoveryResult.CandidatePatientCount +
                          " patient candidates, but none became package materializer inputs. No empty package was created.";
                    await App.AppendSupportDiagnosticAsync(
                        "DicomDirectoryExport",
                            "stage=scope-materializer-inputs-missing patientCandidates=" +
                            discoveryResult.CandidatePatientCount +
                            " hydratedPatients=" + discoveryResult.Patients.Count +
                            " hydrationFailed=" + discoveryResult.PatientHydrationFailedCount +
                            " ledgerReadFailed=" + discoveryResult.LedgerReadFailed +
                            " scanLedger=" + result.DiscoveryLedgerPath +
                            " scanSummary=" + result.DiscoverySummaryPath)
                        .ConfigureAwait(false);
                    return result;
                }
            }
            else
            {
                // For a manual selection, a null list becomes empty. The discovered and hydrated
                // counts both equal the selection size, and the hydration failure count keeps its
                // default.
                patients = request.SelectedPatients ?? new List<Patient>();
                result.DiscoveredPatientCount = patients.Count;
                result.HydratedPatientCount = patients.Count;
            }

            var materialized = await ExportPatientsAsDicomPackageCore(
                patients,
                request.Modalities,
                request.IncludeOriginals,
                request.IncludePatientInfoInOriginalFilenames,
                request.IncludeDicomCompatibilityCopies,
                request.ResumeExistingPackage,
                parentFolder,
                utcStart,
                utcEnd,
                selectionMode,
                patients?.Count ?? 0).ConfigureAwait(false);

            // The core's result replaces the local one, so the scope and discovery fields are
            // copied across. Mode and the two Include flags are not copied, so they keep whatever
            // the core set.
            materialized.SelectionMode = result.SelectionMode;
            materialized.DateFilterApplied = result.DateFilterApplied;
            materialized.UtcStart = result.UtcStart;
            materialized.UtcEnd = result.UtcEnd;
            materialized.CurrentLocationId = result.CurrentLocationId;
            materialized.AllLocations = result.AllLocations;
            materialized.AllHistory = result.AllHistory;
            materialized.HydrateImages = result.HydrateImages;
            materialized.ExportAllPatientImagesForDiscoveredPatients = result.ExportAllPatientImagesForDiscoveredPatients;
            materialized.DiscoveryRunId = result.DiscoveryRunId;
            materialized.DiscoveryLedgerPath = result.DiscoveryLedgerPath;
            materialized.DiscoverySummaryPath = result.DiscoverySummaryPath;
            materialized.DiscoveryCheckpointPath = result.DiscoveryCheckpointPath;
            materialized.DiscoveredPatientCount = result.DiscoveredPatientCount;
            materialized.HydratedPatientCount = result.HydratedPatientCount;
            materialized.PatientHydrationFailedCount = result.PatientHydrationFailedCount;
            materialized.DiscoveryWindowCount = result.DiscoveryWindowCount;
            materialized.DiscoveryCompletedWindowCount = result.DiscoveryCompletedWindowCount;
            materialized.DiscoverySplitWindowCount = result.DiscoverySplitWindowCount;
            materialized.DiscoveryIncompleteWindowCount = result.DiscoveryIncompleteWindowCount;
            materialized.DiscoveryFailedWindowCount = result.DiscoveryFailedWindowCount;
            // The status downgrade applies only on the discovery path, and only when the status
            // equals "completed" ignoring case; any other status passes through unchanged. Unlike
            // the earlier log, hydration failures and a ledger read failure also trigger it.
            if (discoveryResult != null &&
                (discoveryResult.FailedWindowCount > 0 ||
                 discoveryResult.IncompleteWindowCount > 0 ||
                 discoveryResult.PatientHydrationFailedCount > 0 ||
                 discoveryResult.LedgerReadFailed) &&
                string.Equals(materialized.Status, "completed", StringComparison.OrdinalIgnoreCase))
            {
                materialized.Status = "completed-with-limitations";
            }

            return materialized;
        }
    }
}
