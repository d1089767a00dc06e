/*
 * Refreshes the connections dashboard. RefreshAsync applies a service snapshot, then reloads agent
 * status, patient review and the outbox upload summary in that order, guarded by IsLoading. The
 * worklist actions use IsWorklistBusy as a separate guard, and the local refresh ends by calling
 * RefreshAsync. Static sAutoSignIn* and sCrashReports* fields are shared across instances, so
 * setup progress started from one dashboard still shows when agent status is re-read.
 * RefreshAutoSignInStatusAfterCheckAsync re-reads it on the instance stored in sAutoSignInCurrent.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Networking.BackgroundTransfer;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.System;
using Windows.UI.Xaml;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the outbox card from the session summary, the background upload list and the
        /// count of files in the uploading folder. Any errored upload gives Err. Otherwise Info if
        /// files or running uploads remain, else Ok. Example: 3 uploads, 1 running, 0 errored, 2
        /// files gives Info.
        /// </summary>
        public async Task RefreshOutboxUploadSummaryAsync()
        {
            // Runs before the upload query, so the session summary is updated even when the query
            // below throws.
            RefreshOutboxSessionSummary();

            try
            {
                IReadOnlyList<UploadOperation> uploads = await BackgroundUploader.GetCurrentUploadsAsync();
                // Null entries are skipped, and only Running counts as queued. Uploads in any
                // other state count only toward the total passed as uploads.Count.
                int queuedCount = uploads.Count(upload => upload != null && upload.Progress.Status == BackgroundTransferStatus.Running);
                int failedCount = uploads.Count(upload => upload != null && upload.Progress.Status == BackgroundTransferStatus.Error);

                int privateFiles = 0;
                // A failure to read the folder leaves privateFiles at 0 and does not turn the card
                // into Err. The cached App.aUploadingFolder is used when set; otherwise the folder
                // is resolved under LocalFolder.
                try
                {
                    StorageFolder folder = App.aUploadingFolder ?? await ApplicationData.Current.LocalFolder.GetFolderAsync(Path.Combine(App.aAppDataRootPath, App.aUploadingPath));
                    IReadOnlyList<StorageFile> files = await folder.GetFilesAsync();
                    privateFiles = files.Count;
                }
                catch
                {
                }

                OutboxUploadStatusKind = failedCount > 0
                    ? StatusKind.Err
                    : (privateFiles > 0 || queuedCount > 0 ? StatusKind.Info : StatusKind.Ok);
                OutboxUploadSummaryText = BuildOutboxUploadSummaryText(uploads.Count, queuedCount, failedCount, privateFiles);
            }
            catch (Exception exception)
            {
                // The diagnostic is written before the card switches to the fallback Err text.
                await App.AppendSupportDiagnosticAsync("ConnectionsDashboard", "stage=outbox-upload-summary-unavailable", exception);
                OutboxUploadStatusKind = StatusKind.Err;
                OutboxUploadSummaryText = "Upload status is not available right now. Open Uploads to review or retry.";
            }

            // OutboxUploadStatusLabel is not assigned here. It is raised after both the success
            // and failure paths so bindings re-read it against the new kind.
            OnPropertyChanged(nameof(OutboxUploadStatusLabel));
        }

        public async Task RefreshAsync()
        {
            // A call made while a refresh is running returns at once without waiting for that
            // refresh to finish.
            if (IsLoading)
            {
                return;
            }

            IsLoading = true;
            LoadError = null;

            try
            {
                // The steps run in sequence. An exception from any of them skips the later steps
                // and only its message reaches LoadError.
                ApplySnapshot(await mConnectionDashboardService.GetSnapshotAsync());
                await RefreshAgentStatusAsync();
                await LoadPatientReviewAsync();
                await RefreshOutboxUploadSummaryAsync();
            }
            catch (Exception exception)
            {
                LoadError = exception.Message;
            }
            finally
            {
                // Reset in finally so a failed refresh does not block later ones.
                IsLoading = false;
            }
        }

        public async Task RefreshLocalWorklistAsync()
        {
            // This guard is separate from IsLoading, so the RefreshAsync call below is not blocked
            // by this method's own busy flag.
            if (IsWorklistBusy)
            {
                return;
            }

            IsWorklistBusy = true;
            LoadError = null;
            WorklistActionDetail = "Refreshing MWL cache from the Unified-backed source.";

            try
            {
                LocalDicomModalityWorklistSyncResult result = await LocalDicomModalityWorklistService.Instance.RefreshFromUnifiedForPageAsync("ConnectionsDashboard.worklist-refresh");
                // A null result is treated as needing review, with "sync state unavailable" as the
                // detail.
                WorklistActionDetail = result?.Succeeded == true
                    ? "Refresh completed: " + result.EntryCount + " cached row(s)."
                    : "Refresh completed with review needed: " + (result?.FailureDetail ?? "sync state unavailable");
                // If a dashboard refresh is already running, this call returns without reloading.
                await RefreshAsync();
            }
            catch (Exception exception)
            {
                LoadError = exception.Message;
                WorklistActionDetail = "Refresh failed: " + exception.Message;
            }
            finally
            {
                IsWorklistBusy = false;
            }
        }

        public async Task QueryRemoteWorklistAsync()
        {
            if (!CanQueryRemoteWorklist)
            {
                return;
            }

            IsWorklistBusy = true;
            LoadError = null;
            WorklistActionDetail = "Querying remote MWL candidates from " + SelectedRemoteWorklistSource.SourceAETitle + ".";

            try
            {
                // MaxResults uses 25 as the fallback for ParsePositiveInt and is capped at 50. For
                // example, "80" becomes 50.
                ConnectionDashboardRemoteWorklistQueryResult result = await mConnectionDashboardService.TryQueryRemoteWorklistCandidatesAsync(new ConnectionDashboardRemoteWorklistQueryDraft
                {
                    SourceAETitle = SelectedRemoteWorklistSource.SourceAETitle,
                    PatientId = RemoteWorklistPatientId,
                    PatientName = RemoteWorklistPatientName,
                    AccessionNumber = RemoteWorklistAccessionNumber,
                    Modality = RemoteWorklistModality,
                    ScheduledStartDate = RemoteWorklistScheduledDate,
                    MaxResults = Math.Min(ParsePositiveInt(RemoteWorklistMaxResults, 25), 50)
                });

                // A null result or null rows gives an empty collection. The new collection
                // replaces the old one, and the selection moves to its first row, or null when
                // empty.
                RemoteWorklistRows = new ObservableCollection<ConnectionDashboardWorklistRow>(result?.CandidateRows ?? Array.Empty<ConnectionDashboardWorklistRow>());
                SelectedRemoteWorklistRow = RemoteWorklistRows.FirstOrDefault();
                WorklistActionDetail = result?.Detail ?? "Remote MWL C-FIND completed without a result summary.";
            }
            catch (Exception exception)
            {
                LoadError = exception.Message;
                WorklistActionDetail = "Remote MWL C-FIND failed: " + exception.Message;
            }
            finally
            {
                IsWorklistBusy = false;
            }
        }

        public async Task RefreshAgentStatusAsync()
        {
            // A missing override becomes false through GetValueOrDefault. The initialized flag is
            // set only after that value is stored.
            bool? supervisionOverride = ClientHealthService.TryReadSupervisionOverride();
            SetProperty(ref mKeepAppOpenEnabled, supervisionOverride.GetValueOrDefault(), nameof(KeepAppOpenEnabled));
            mKeepAppOpenInitialized = true;

            AgentStatusSummary status = await AgentStatusService.Instance.ReadLatestAsync();
            AgentStatusKind = status.Kind;
            AgentStatusLabel = status.Label;
            AgentStatusDetail = status.Detail;
            AgentAutoSignInText = status.AutoSignInText ?? string.Empty;
            AgentAutoSignInVisibility = string.IsNullOrWhiteSpace(status.AutoSignInText)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // While a setup started from any dashboard is running, the setup button stays visible
            // even if the agent no longer offers it.
            AgentAutoSignInSetupVisibility = status.AutoSignInSetupOffered || sAutoSignInSetupRunning
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (sAutoSignInSetupRunning)
            {
                AgentAutoSignInSetupEnabled = false;
                // The shared status text is copied only into the instance that started the setup;
                // other instances keep their own text.
                if (ReferenceEquals(sAutoSignInCurrent, this))
                    AgentAutoSignInSetupStatus = sAutoSignInStatusText;
            }

            string crashReportsText = status.CrashReportsText;
            bool crashReportsOffer = status.CrashReportsSetupOffered;
            // A crash-reports answer newer than CrashReportsAnswerKeep overrides the agent's text
            // and offer. If DescribeForCard returns null, the agent's text is kept.
            if (!string.IsNullOrEmpty(sCrashReportsAnswerLocalDumps)
                && DateTime.UtcNow - sCrashReportsAnswerAtUtc < CrashReportsAnswerKeep)
            {
                crashReportsText = LORVIDEX.Core.Diagnostics.CrashReportsSetupAgentChannel.DescribeForCard(sCrashReportsAnswerLocalDumps) ?? crashReportsText;
                crashReportsOffer = LORVIDEX.Core.Diagnostics.CrashReportsSetupAgentChannel.OfferSetup(sCrashReportsAnswerLocalDumps);
            }

            AgentCrashReportsText = crashReportsText ?? string.Empty;
            AgentCrashReportsVisibility = string.IsNullOrWhiteSpace(crashReportsText)
                ? Visibility.Collapsed
                : Visibility.Visible;
            AgentCrashReportsSetupVisibility = crashReportsOffer || sCrashReportsSetupRunning
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The setup button is disabled while any crash-reports setup is running, and its
            // status shows the shared progress text.
            AgentCrashReportsSetupEnabled = !sCrashReportsSetupRunning;
            if (sCrashReportsSetupRunning)
                AgentCrashReportsSetupStatus = sCrashReportsStatusText;
            AgentStatusUpdatedText = status.UpdatedText;
            AgentSetupActionLabel = status.SetupActionLabel;
            mAgentSetupDetailBase = status.SetupDetail;
            // The raw setup detail is kept in mAgentSetupDetailBase, and the displayed detail is
            // passed through WithKeepAppOpenGap.
            AgentSetupDetail = WithKeepAppOpenGap(status.SetupDetail);
            mAgentRetainedInboxAvailable = status.RetainedInboxAvailable;
            mAgentPendingFileCount = status.AgentPendingFileCount;
            mAgentAppLocalStateInboxFileCount = status.AppLocalStateInboxFileCount;
            mAgentAppLocalStatePackageCount = status.AppLocalStatePackageCount;
            mAgentRetainedInboxDetail = status.RetainedInboxDetail;
            // Runs last so the queue rows use the counts and inbox details stored just above.
            ApplyQueueRows();
        }

        internal static Task RefreshAutoSignInStatusAfterCheckAsync()
        {
            ConnectionsDashboardViewModel current = sAutoSignInCurrent;
            // Returns a completed task when no instance is stored, so callers can always await the
            // result.
            return current == null ? Task.CompletedTask : current.RefreshAgentStatusAsync();
        }
    }
}
