/*
 * Helpers for StorageMgr's auto-save and local-queue work. One records a failed unassigned
 * auto-save on an image, stores the new retry state and alerts the user if that state cannot be
 * saved. One counts the unsaved and uploading folders into a snapshot and can also publish those
 * counts to the LocalQueue properties. The others register a connect kit with the mobile service,
 * resolve an auto-save patient from evidence within a time budget, and set device export folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;
using Microsoft.WindowsAzure.MobileServices;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        private async Task RecordUnassignedAutoSaveFailureAsync(Img img, UnsavedAutoSaveRetryPolicy.FailureKind failureKind, DateTimeOffset attemptUtc, int httpStatus, string serverReason, string responseBody, string retryPath)
        {
            // The prior state is kept so the transition tracked below runs from old to new.
            UnsavedAutoSaveRetryPolicy.RetryState previousState = img.UnassignedAutoSaveRetryState;
            // The snapshot is built before any img field changes, so the policy sees the counts
            // from earlier failures.
            UnsavedAutoSaveRetryPolicy.FailureDecision failureDecision = UnsavedAutoSaveRetryPolicy.RecordFailure(BuildUnassignedAutoSaveRetrySnapshot(img), failureKind, attemptUtc);
            img.UnassignedAutoSaveRetryState = failureDecision.State;
            img.UnassignedAutoSaveClientFailuresToday = failureDecision.ClientFailuresToday;
            img.UnassignedAutoSaveClientFailureWindowUtc = failureDecision.ClientFailureWindowUtc;
            img.UnassignedAutoSaveConsecutiveTransientFailures = failureDecision.ConsecutiveTransientFailures;
            img.UnassignedAutoSaveNextAttemptUtc = failureDecision.NextAttemptUtc;
            // Permanent failure sticks: once true, a later decision that is not permanent does not
            // clear it.
            img.UnassignedAutoSavePermanentFailure = failureDecision.PermanentlyFailed || img.UnassignedAutoSavePermanentFailure;
            img.UnassignedAutoSaveLastHttpStatus = httpStatus;
            // A blank reason becomes the default message, and that text is what gets logged and
            // tracked.
            img.UnassignedAutoSaveLastServerReason = string.IsNullOrWhiteSpace(serverReason) ? "The server could not finish assigning this image." : serverReason;
            // IsDirty is set before serializing, so the image stays marked as changed even if the
            // save below fails.
            img.IsDirty = true;
            bool persisted = await SerializeUnsavedImgAsync(img, false);
            // A null response body is logged as empty.
            await Utils.WriteErrorLogAsync("AutoSave", string.Format("imageId={0} status={1} failureKind={2} state={3} persisted={4} reason={5} response={6}", img.Id, httpStatus, failureKind, failureDecision.State, persisted, img.UnassignedAutoSaveLastServerReason, responseBody ?? string.Empty), "Unsaved autosave assignment attempt failed");
            TrackUnassignedAutoSaveStateTransition(img, previousState, failureDecision.State, httpStatus, img.UnassignedAutoSaveLastServerReason, responseBody, retryPath);
            // The in-memory retry state is already updated; the user is alerted only because it
            // could not be saved to disk.
            if (!persisted)
            {
                App.PostLiveTower(false, "Image needs attention, and its retry status could not be saved", false, false);
            }
        }

        private async Task<LocalQueueCountSnapshot> ComputeLocalQueueCountsAsync(bool publishAuthoritativeCounts)
        {
            // Both folders share these case-insensitive sets, so a name found in both is counted
            // once.
            HashSet<string> quarantined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> unreadable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LocalQueueCountTotals totals = new LocalQueueCountTotals();
            LocalQueueQuarantinePass quarantinePass = BeginLocalQueueQuarantinePass();
            int unsavedCount;
            try
            {
                // Only the unsaved folder's return value becomes unsavedCount; the uploading
                // folder only adds to the shared totals and sets.
                unsavedCount = await QueueCountForAllPatientsAsync(aUnsavedFolder, unreadable, "unsaved", totals, quarantinePass, quarantined);
                await QueueCountForAllPatientsAsync(aUploadingFolder, unreadable, "uploading", totals, quarantinePass, quarantined);
            }
            finally
            {
                // The pass is completed in finally, so it also closes if counting throws.
                CompleteLocalQueueQuarantinePass(quarantinePass);
            }
            LocalQueueCountSnapshot snapshot = new LocalQueueCountSnapshot(totals.TenantId, totals.LocationId, totals.LocalDate, unsavedCount, totals.CapturedToday, quarantined.Count, unreadable.Count, totals.LegacyUnstamped, totals.ParkedAlreadyInCloud);
            // When this is false, only the snapshot is refreshed and the published properties keep
            // their old values.
            if (publishAuthoritativeCounts)
            {
                LocalQueueQuarantinedCount = quarantined.Count;
                LocalQueueUnreadableCount = unreadable.Count;
                LocalQueueUnsavedCapturedTodayCount = totals.CapturedToday;
                LocalQueueLegacyUnstampedCount = totals.LegacyUnstamped;
                LocalQueueParkedAlreadyInCloudCount = totals.ParkedAlreadyInCloud;
            }
            // Volatile.Write makes the fully built snapshot visible to readers on other threads.
            Volatile.Write(ref mLocalQueueCountsSnapshot, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Returns true only when online and the insert did not raise
        /// MobileServiceInvalidOperationException; other exceptions propagate to the caller.
        /// </summary>
        private async Task<bool> RegisterConnectKitAsync(ConnectKit connectKit)
        {
            Dictionary<string, string> parameters;
            string errorMessage;
            if (App.IsConnectedToInternet())
            {
                errorMessage = string.Empty;
                parameters = new Dictionary<string, string>
                {
                    { "tenantid", App.aAuth0User.Profile["tenantid"].ToString() }
                };
                try
                {
                    await mConnectKitTable.InsertAsync(connectKit, parameters).ConfigureAwait(false);
                }
                catch (MobileServiceInvalidOperationException ex)
                {
                    errorMessage = ex.Message;
                }
                // In debug mode a successful insert is logged too, with an empty message; the log
                // call is not awaited.
                if (errorMessage != string.Empty || App.aDebug)
                {
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.AzureMobile.ToString(), errorMessage, "RegisterConnectKitAsync: connectKitId " + connectKit.Id.ToString());
                }

                if (errorMessage != string.Empty)
                {
                    await Utils.ShowOKDialogAsync(errorMessage, "Error Registering ConnectKit");
                }
                else
                {
                    return true;
                }
            }
            else
            {
                await Utils.ShowOKDialogAsync("Internet connectivity appears to have been lost.  Please check your connection and try again", "Internet Connection Lost");
            }
            return false;
        }

        private async Task<Patient> ResolveAutoSavePatientByEvidenceAsync(Img img, int resolveTenantId, Action<StorageMgr.AutoSaveAttemptResult> setFailure, Action<AutoSavePatientMatchResolution> setResolution)
        {
            // If reauthorization fails or the tenant differs from the current pending trial
            // tenant, a Pending result is reported and null is returned without any lookup.
            if (!await ReauthorizeLocalQueueOperationAsync(img, "generic-auto-save") ||
                resolveTenantId != CurrentPendingTrialTenantId)
            {
                setFailure(
                    AutoSaveAttemptResult.Pending(
                        "Image is retained for another account",
                        "stage=patient-resolution-evidence outcome=quarantined"));
                return null;
            }
            // One token source limits both the match and the query lookups to
            // EvidenceLookupBudget; the image load is not given the token.
            CancellationTokenSource budget = new CancellationTokenSource(EvidenceLookupBudget);
            try
            {
                AutoSavePatientMatchResolution result = await AutoSavePatientMatchService.ResolveByEvidenceAsync(
                    img,
                    SnapshotPatientRoster(),
                    (lastName, firstName, emrId, dob) => ApiService.Instance.MatchExistingPatient(lastName, firstName, emrId, dob, budget.Token),
                    (firstName, lastName) => ApiService.Instance.LoadPatientsFromQueryAsync(firstName, lastName, string.Empty, App.aLocationId, cancellation: budget.Token),
                    patientId => ApiService.Instance.LoadImgsAsync(patientId));

                // The resolution is reported before the patient is returned; if the service
                // throws, neither callback runs.
                setResolution(result);
                return result.Patient;
            }
            finally
            {
                // Disposed in finally, so the timer is released on success and on failure.
                budget.Dispose();
            }
        }

        private static async Task SetDeviceExportFoldersFromImportFoldersAsync(IEnumerable<Device> devices)
        {
            // A null collection, or one holding only nulls, returns without doing any work.
            if (devices == null)
                return;
            List<Device> validDevices = devices.Where(device => device != null).ToList();
            if (validDevices.Count == 0)
                return;
            // All devices are updated at once, and the method finishes only when every update has
            // finished.
            await Task.WhenAll(validDevices.Select(device => ConfigService.SetDeviceExportFolderFromImportFolder(device))).ConfigureAwait(false);
        }
    }
}
