/*
 * Gathers runtime health for the DICOM hub screen and shapes dashboard rows into service cards and
 * workstation pills. BuildRuntimeDiagnosticsAsync creates one HubRuntimeDiagnostics object and
 * passes it through network, auth, upload and folder steps, each of which writes its own fields.
 * Upload health combines the background uploader's live queue with the number of files in the
 * uploading folder. BuildDashboardServices yields three fixed cards from dashboard rows, and
 * BuildWorkstationPills orders pills as listener, MWL, queue, then the remaining services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using LORVIDEX.Core;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    public sealed partial class DicomHubViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The steps share one instance and run one after another, with the two async steps awaited
        /// in turn, so fields written by an earlier step are set before a later step runs.
        /// </summary>
        private async Task<HubRuntimeDiagnostics> BuildRuntimeDiagnosticsAsync()
        {
            HubRuntimeDiagnostics diagnostics = new HubRuntimeDiagnostics();
            diagnostics.SupportBundleText = "Support bundle includes a context manifest, diagnostics logs, agent status, retained inbox manifest, and DICOM index when available.";
            ApplyNetworkDiagnostics(diagnostics);
            ApplyAuthDiagnostics(diagnostics);
            await ApplyUploadDiagnosticsAsync(diagnostics);
            await ApplyFolderDiagnosticsAsync(diagnostics);
            return diagnostics;
        }

        private static async Task ApplyUploadDiagnosticsAsync(HubRuntimeDiagnostics diagnostics)
        {
            IReadOnlyList<UploadOperation> currentUploads = Array.Empty<UploadOperation>();
            try
            {
                currentUploads = await BackgroundUploader.GetCurrentUploadsAsync();
            }
            catch (Exception ex)
            {
                // Returning here leaves the counts, the retry file count and the folder detail at
                // their defaults, and skips building the status from counts, so this warning text
                // is what shows.
                diagnostics.UploadStatusKind = StatusKind.Warn;
                diagnostics.UploadQueueText = "Upload queue status unavailable: " + ex.Message;
                return;
            }

            diagnostics.BackgroundUploadCount = currentUploads.Count;
            // Null entries count toward BackgroundUploadCount but toward no bucket, and statuses
            // outside running, paused and error match no bucket, so the buckets can sum to less
            // than the total.
            diagnostics.RunningUploadCount = currentUploads.Count(upload => upload != null && upload.Progress.Status == BackgroundTransferStatus.Running);
            diagnostics.PausedUploadCount = currentUploads.Count(upload => upload != null && IsPausedUploadStatus(upload.Progress.Status));
            diagnostics.ErrorUploadCount = currentUploads.Count(upload => upload != null && upload.Progress.Status == BackgroundTransferStatus.Error);

            try
            {
                // The cached folder is used when present; otherwise the path is resolved under the
                // local folder. A failure here is only recorded as detail, and the status is still
                // built from the queue counts below.
                StorageFolder uploadingFolder = App.aUploadingFolder ?? await ApplicationData.Current.LocalFolder.GetFolderAsync(Path.Combine(App.aAppDataRootPath, App.aUploadingPath));
                IReadOnlyList<StorageFile> uploadingFiles = await uploadingFolder.GetFilesAsync();
                diagnostics.UploadRetryFileCount = uploadingFiles.Count;
            }
            catch (Exception ex)
            {
                diagnostics.UploadFolderUnavailableDetail = ex.Message;
            }

            diagnostics.UploadStatusKind = BuildUploadStatusKind(diagnostics);
            diagnostics.UploadQueueText = BuildUploadQueueText(diagnostics);
        }

        private static async Task ApplyFolderDiagnosticsAsync(HubRuntimeDiagnostics diagnostics)
        {
            // Collects the label of each local folder that fails its check, out of seven checked
            // in a fixed order.
            List<string> missing = new List<string>();
            await AddUnavailableFolderAsync(missing, "imginbox", App.aImgInboxFolder, Path.Combine(App.aAppDataRootPath, App.aImgInboxPath));
            await AddUnavailableFolderAsync(missing, "working", App.aWorkingFolder, Path.Combine(App.aAppDataRootPath, App.aWorkingPath));
            await AddUnavailableFolderAsync(missing, "unsaved", App.aUnsavedFolder, Path.Combine(App.aAppDataRootPath, App.aUnsavedPath));
            await AddUnavailableFolderAsync(missing, "uploading", App.aUploadingFolder, Path.Combine(App.aAppDataRootPath, App.aUploadingPath));
            await AddUnavailableFolderAsync(missing, "diagnostics", App.aDiagnosticsFolder, Path.Combine(App.aAppDataRootPath, App.aDiagnosticsPath));
            await AddUnavailableFolderAsync(missing, "DICOM store", App.aDicomStoreFolder, Path.Combine(App.aAppDataRootPath, App.aDicomStorePath));
            // The index folder path sits inside the DICOM store path.
            await AddUnavailableFolderAsync(missing, "DICOM index", App.aDicomStoreIndexFolder, Path.Combine(App.aAppDataRootPath, App.aDicomStorePath, App.aDicomStoreIndexPath));
            diagnostics.FolderStatusKind = missing.Count == 0 ? StatusKind.Ok : StatusKind.Warn;
            // For example, if only the working and DICOM index checks add labels, the text reads
            // "Local folder check needs review: working, DICOM index".
            diagnostics.FolderStatusText = missing.Count == 0 ? "Local app folders available" : "Local folder check needs review: " + string.Join(", ", missing);
        }

        private static IEnumerable<DicomHubServiceCard> BuildDashboardServices(IList<ConnectionDashboardRow> rows, IList<ConnectionDashboardOperationRow> operations)
        {
            // Null inputs become empty lists, so all three cards are still yielded and show their
            // fallback text.
            rows = rows ?? Array.Empty<ConnectionDashboardRow>();
            operations = operations ?? Array.Empty<ConnectionDashboardOperationRow>();

            // Kinds are matched case-insensitively and the first match wins, so later rows of the
            // same kind are ignored.
            ConnectionDashboardRow local = rows.FirstOrDefault(row => string.Equals(row?.Kind, "local-listener", StringComparison.OrdinalIgnoreCase));
            ConnectionDashboardRow mwl = rows.FirstOrDefault(row => string.Equals(row?.Kind, "mwl-cache", StringComparison.OrdinalIgnoreCase));
            // An operation whose name passes Contains for "Storage Commitment" is preferred; if
            // none exists, the card data is built from the connection rows instead.
            ConnectionDashboardOperationRow commitModalRow = operations.FirstOrDefault(row => Contains(row?.Name, "Storage Commitment")) ?? BuildStorageCommitmentOperation(rows);

            // C-STORE detail prefers ShortDetail over Detail, and its sixth argument carries the
            // source AE title, falling back to "Local AE".
            yield return BuildServiceCard(
                "C-STORE",
                "SCP",
                local?.StatusKind ?? StatusKind.Idle,
                local?.StatusLabel ?? "Not loaded",
                local?.ShortDetail ?? local?.Detail ?? "Inbound storage listener status is not loaded.",
                local?.SourceAETitle ?? "Local AE",
                local?.MetricText);

            // Unlike C-STORE, MWL passes Detail as its detail and puts ShortDetail and last
            // activity in the last two positions.
            yield return BuildServiceCard(
                "MWL",
                "SCP",
                mwl?.StatusKind ?? StatusKind.Idle,
                mwl?.StatusLabel ?? "Not loaded",
                mwl?.Detail ?? "Modality Worklist state is not loaded.",
                mwl?.ShortDetail,
                mwl?.LastActivityText);

            yield return BuildServiceCard(
                "Storage Commit",
                "SCU/SCP",
                commitModalRow.StatusKind,
                commitModalRow.StatusLabel,
                commitModalRow.Detail,
                commitModalRow.CountText,
                null);
        }

        private static IEnumerable<DicomHubServiceCard> BuildWorkstationPills(IEnumerable<DicomHubServiceCard> supportingServices, DicomHubServiceCard primaryService, DicomHubStatTile queueStat)
        {
            // Null services are dropped once here, so both loops below can read service members
            // without checks.
            DicomHubServiceCard[] services = (supportingServices ?? Array.Empty<DicomHubServiceCard>()).Where(service => service != null).ToArray();
            if (primaryService != null)
            {
                string listenerState = BuildListenerPillState(primaryService.StatusKind, primaryService.StatusLabel);
                yield return BuildWorkstationPill("Listener", listenerState, primaryService.StatusKind, primaryService.StatusLabel);
            }

            // Services whose pill label, or name when the label is null, equals "MWL" come right
            // after the listener. With services C-STORE, MWL and Storage Commit plus a primary
            // service, the order is Listener, MWL, Queue, C-STORE, Storage Commit.
            foreach (DicomHubServiceCard service in services.Where(service => string.Equals(service.PillLabel ?? service.Name, "MWL", StringComparison.OrdinalIgnoreCase)))
            {
                yield return BuildWorkstationPill(service.PillLabel ?? service.Name, service.CountText, service.StatusKind, service.StatusLabel);
            }

            // The queue pill is always yielded; with no stat it shows "0" with Idle status and
            // "Not loaded".
            yield return BuildWorkstationPill("Queue", queueStat?.Value ?? "0", queueStat?.StatusKind ?? StatusKind.Idle, queueStat?.StatusLabel ?? "Not loaded");

            foreach (DicomHubServiceCard service in services.Where(service => !string.Equals(service.PillLabel ?? service.Name, "MWL", StringComparison.OrdinalIgnoreCase)))
            {
                yield return BuildWorkstationPill(service.PillLabel ?? service.Name, service.CountText, service.StatusKind, service.StatusLabel);
            }
        }
    }
}
