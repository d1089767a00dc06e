/*
 * Adds a Patient ID to a chart that lacks one so it can join the modality worklist, and creates
 * timestamped diagnostics folders for inbound proof runs and readiness summaries. The add path
 * checks the typed ID, loads the chart, upserts it through the data store, then reloads it to
 * confirm the value stuck. When the chart already had an ID, or once a save attempt returns, it
 * makes the worklist service forget the kept chart, mark its cache stale and refresh from Unified.
 * The folder helpers share one diagnostics folder cached on App and created on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        /// <summary>
        /// Failures come back as a result with Succeeded false and a message for the user rather
        /// than as exceptions, except for anything the worklist refresh calls throw.
        /// </summary>
        public async Task<ConnectionDashboardMwlPresetActionResult> AddEmrIdToLeftOutPatientAsync(
            string patientIdText, Guid patientGuid)
        {
            string emrId = Normalize(patientIdText);
            // A null from Normalize counts the same as a missing chart GUID and gets the prompt to
            // type an ID.
            if (patientGuid == Guid.Empty || emrId == null)
            {
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "Type the Patient ID first.",
                };
            }

            // The limit applies to the normalized value, so a 70-character entry fails here before
            // the character check runs.
            if (emrId.Length > 64)
            {
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "A Patient ID is at most 64 characters.",
                };
            }

            // Any backslash or control character, such as a tab, rejects the whole value.
            if (emrId.Contains('\\') || emrId.Any(char.IsControl))
            {
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "A Patient ID can't contain a backslash or a hidden character.",
                };
            }

            // A failed load is contained rather than left to escape into the page handler.
            Patient patient;
            try
            {
                patient = await StorageMgr.Instance.LoadPatientById(patientGuid);
            }
            catch (Exception ex)
            {
                // The chart is logged by GUID in "N" format (32 hex digits, no hyphens), with a
                // stage tag telling load failures apart from save failures.
                App.LogTelemetry("MwlAddPatientIdFailed", ex, new Dictionary<string, string>
                {
                    ["patientId"] = patientGuid.ToString("N"),
                    ["stage"] = "load",
                }, null);
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "Couldn't open this chart in Unified. Check the internet connection and try again.",
                };
            }

            if (patient == null)
            {
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "Couldn't find this chart in Unified.",
                };
            }

            // An existing ID is never overwritten: the typed value is dropped and the result
            // reports success with the chart's current ID, trimmed.
            if (!string.IsNullOrWhiteSpace(patient.EMRId))
            {
                LocalDicomModalityWorklistService.Instance.ForgetKeptChart(patientGuid);
                // The worklist is refreshed here too, so a chart that already had an ID still
                // appears without a second action.
                LocalDicomModalityWorklistService.Instance.MarkCacheStale("worklist-page-patient-id-present", true);
                await LocalDicomModalityWorklistService.Instance.RefreshFromUnifiedForPageAsync(
                    "ConnectionsDashboard.worklist-add-patient-id");
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = true,
                    Detail = "This chart already has Patient ID " + patient.EMRId.Trim() + ".",
                };
            }

            // Only the loaded copy changes here; if the upsert throws, the method returns before
            // any refresh.
            patient.EMRId = emrId;

            try
            {
                await StorageMgr.Instance.CallDataStoreAsync(
                    StorageMgr.DataStoreMethod.UpsertPatientAsync,
                    new DataStoreMethodArgs { Patient = patient });
            }
            catch (Exception ex)
            {
                App.LogTelemetry("MwlAddPatientIdFailed", ex, new Dictionary<string, string>
                {
                    ["patientId"] = patientGuid.ToString("N"),
                    ["stage"] = "save",
                }, null);
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "Unified didn't save the Patient ID: " + ex.Message,
                };
            }

            // Prove the save took before reporting success.
            Patient verification = null;
            // Any reload error is swallowed and leaves verification null, which counts as not
            // saved.
            try { verification = await StorageMgr.Instance.LoadPatientById(patientGuid); }
            catch { }

            // Both sides are normalized and compared ignoring case, so typing "ab12" and reading
            // back "AB12" counts as saved.
            bool saved = verification != null
                && string.Equals(Normalize(verification.EMRId), emrId, StringComparison.OrdinalIgnoreCase);

            App.LogTelemetry(saved ? "MwlAddPatientIdSaved" : "MwlAddPatientIdNotKept", null,
                new Dictionary<string, string>
                {
                    ["patientId"] = patientGuid.ToString("N"),
                    ["emrId"] = emrId,
                    ["readBack"] = Normalize(verification?.EMRId) ?? "(none)",
                }, null);

            // The refresh runs before the saved check, so the list shows whatever Unified now
            // holds whether or not the ID was kept.
            LocalDicomModalityWorklistService.Instance.ForgetKeptChart(patientGuid);
            LocalDicomModalityWorklistService.Instance.MarkCacheStale("worklist-page-patient-id-added", true);
            await LocalDicomModalityWorklistService.Instance.RefreshFromUnifiedForPageAsync(
                "ConnectionsDashboard.worklist-add-patient-id");

            if (!saved)
            {
                return new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Detail = "Unified didn't keep Patient ID " + emrId + ". Another chart may already have it.",
                };
            }

            // The name comes from the in-memory patient, not from the reloaded copy.
            return new ConnectionDashboardMwlPresetActionResult
            {
                Succeeded = true,
                Detail = "Saved. " + BuildLeftOutPatientName(patient) + " is on the list.",
            };
        }
        /// <summary>
        /// The folder sits at the combined root and diagnostics path under local app data, with
        /// OpenIfExists reusing an existing one, and is stored on App so later calls skip the
        /// storage call.
        /// </summary>
        private static async Task<StorageFolder> EnsureDiagnosticsFolderAsync()
        {
            if (App.aDiagnosticsFolder != null)
            {
                return App.aDiagnosticsFolder;
            }

            App.aDiagnosticsFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(
                Path.Combine(App.aAppDataRootPath, App.aDiagnosticsPath),
                CreationCollisionOption.OpenIfExists);

            return App.aDiagnosticsFolder;
        }

        private static async Task<StorageFolder> EnsureHfa3InboundProofRunsFolderAsync(
            ConnectionDashboardRow row, DateTimeOffset collectedAt)
        {
            StorageFolder diagnosticsFolder = await EnsureDiagnosticsFolderAsync();
            StorageFolder runsRootFolder = await diagnosticsFolder.CreateFolderAsync(
                "hfa3-inbound-proof-runs",
                CreationCollisionOption.OpenIfExists);

            // Uses the row's source AE title, or its name when that is null, as a path token for
            // the folder name.
            string aETitlePart = BuildArtifactPathToken(row?.SourceAETitle ?? row?.Name);
            // Each call makes a new run folder; GenerateUniqueName keeps two runs for the same AE
            // title within one second in separate folders.
            return await runsRootFolder.CreateFolderAsync(
                $"hfa3-inbound-proof-{collectedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{aETitlePart}",
                CreationCollisionOption.GenerateUniqueName);
        }

        private static async Task<StorageFolder> EnsureReadinessSummariesFolderAsync(DateTimeOffset collectedAt)
        {
            StorageFolder diagnosticsFolder = await EnsureDiagnosticsFolderAsync();
            StorageFolder summariesRootFolder = await diagnosticsFolder.CreateFolderAsync(
                "setup-readiness-summaries",
                CreationCollisionOption.OpenIfExists);

            // Same pattern as the proof runs without an AE title, so the timestamp and the
            // uniqueness suffix alone tell summaries apart.
            return await summariesRootFolder.CreateFolderAsync(
                $"worklist-setup-readiness-{collectedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}",
                CreationCollisionOption.GenerateUniqueName);
        }
    }
}
