using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Queueing;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The local queue's records (the .SER files of the images waiting in the unsaved and uploading folders), the lanes that
    /// drain it, and the unsaved-patient retry of one record.
    /// </summary>
    public partial class StorageMgr
    {
        private const string AlreadyInWebUnassignedTowerText = "Already in the web Unassigned list";
        private const string HandledInCloudFolderName = "handled-in-cloud";
        private const string SentToWebLogFileName = "sent-to-web.log";

        // the last authoritative count pass (ComputeLocalQueueCountsAsync), beside LocalQueueQuarantinedCount and LocalQueueUnreadableCount
        public int LocalQueueUnsavedCapturedTodayCount { get; private set; }
        public int LocalQueueLegacyUnstampedCount { get; private set; }
        public int LocalQueueParkedAlreadyInCloudCount { get; private set; }

        // 1 while the unsaved auto-save drain runs; when the running drain phase started (UTC ticks)
        private static int sUnsavedAutoSaveDrainActive;
        private static long sLocalQueueDrainStartedUtcTicks;

        // the record an EyeSuite withdrawal is taking out of the queue (never retried meanwhile)
        private static Guid sEyeSuiteWithdrawingImageId = Guid.Empty;

        // this session's sent-to-web backlog sweep
        private static Task<int> sSentToWebBacklogSweepTask;

        // the unsaved-patient retry: unauthorized answers in a row, and the one census report of a session
        private static int sUnsavedPatientRetryRecord401s;
        private static bool sUnsavedPatientRetryCensusReported;

        /// <summary>Gives a queue lane's key back (see IAHelper.SafetyValve).</summary>
        internal static void ReleaseLane(string laneKey)
        {
            IAHelper.SafetyValve.TryRemove(laneKey, true);
        }

        // ---------------- records ----------------

        /// <summary>The image's .SER record: in uploading first, else in unsaved; null when it has none.</summary>
        private async Task<StorageFile> GetSerializedImageFileFromImg(Img img)
        {
            if (img == null || img.Id == Guid.Empty)
            {
                return null;
            }
            return await TryGetSerializedImageAsync(aUploadingFolder, img.Id) ?? await TryGetSerializedImageAsync(aUnsavedFolder, img.Id);
        }

        // the records found for recovery, by image id (their paths are then known without listing the folder again)
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, StorageFile> sFoundSerializedFiles =
            new System.Collections.Concurrent.ConcurrentDictionary<Guid, StorageFile>();

        /// <summary>The record of the image being recovered (App.aRecoverQueuedImageId) in the folder, found by looking in it.</summary>
        private static async Task<StorageFile> GetSerializedImageFileFromFolder(StorageFolder folder)
        {
            Guid imageId = App.aRecoverQueuedImageId;
            StorageFile found = folder == null || imageId == Guid.Empty ? null : await TryGetSerializedImageAsync(folder, imageId);
            if (found != null)
            {
                sFoundSerializedFiles[imageId] = found;
            }
            return found;
        }

        /// <summary>The record of the image being recovered in the folder, when an earlier look already found it there.</summary>
        private static StorageFile GetSerializedImageFileFromStoredPaths(StorageFolder folder)
        {
            return folder != null && sFoundSerializedFiles.TryGetValue(App.aRecoverQueuedImageId, out StorageFile stored)
                && string.Equals(Path.GetDirectoryName(stored.Path), folder.Path, StringComparison.OrdinalIgnoreCase)
                ? stored : null;
        }

        private static Guid GetIdFromLocalQueueRecord(LocalQueueRecord record)
        {
            if (record == null)
            {
                return Guid.Empty;
            }
            if (record.Id != Guid.Empty)
            {
                return record.Id;
            }
            string name = Path.GetFileName(record.SerializedFilepath ?? string.Empty);
            int dot = name.IndexOf('.');
            return Guid.TryParse(dot < 0 ? name : name.Substring(0, dot), out Guid id) ? id : Guid.Empty;
        }

        private static Guid GetIdFromUnsavedImgFile(StorageFile file)
        {
            return GetLocalQueueImageId(file);
        }

        /// <summary>Deleting a queue record needs an authorization that found it and allows it.</summary>
        private static bool IsAuthorizedUnsavedDeletion(SerializedLocalQueueAuthorization authorization)
        {
            return authorization != null && authorization.Found && authorization.Allowed;
        }

        /// <summary>An image's record the cloud already handled: moved aside into Unsaved\handled-in-cloud (kept, not deleted).</summary>
        private async Task<bool> ArchiveSerializedImageHandledInCloudAsync(Img img, StorageFile serializedFile, string reason)
        {
            if (img == null || serializedFile == null || !ShouldProcessLocalQueueImage(img, "handled-in-cloud", "unsaved"))
            {
                return false;
            }
            try
            {
                StorageFolder archive = await aUnsavedFolder.CreateFolderAsync(HandledInCloudFolderName, CreationCollisionOption.OpenIfExists);
                await serializedFile.MoveAsync(archive, serializedFile.Name, NameCollisionOption.ReplaceExisting);
                await App.AppendSupportDiagnosticAsync("LocalQueue", $"stage=handled-in-cloud imageId={img.Id} reason={reason}");
                return true;
            }
            catch (Exception ex)
            {
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                    "ArchiveSerializedImageHandledInCloudAsync: " + serializedFile.Name + " reason=" + (reason ?? string.Empty));
                return false;
            }
        }

        /// <summary>The display state an image record carries (bitmaps, frames) dropped before the record goes to the cloud.</summary>
        private static void ReduceImgProperties(Img img)
        {
            img.HdBitmap = null;
            img.ThumbnailBitmap = null;
            img.OctFrames = null;
            img.FrameUrls = null;
            img.OctMetadata = null;
        }

        /// <summary>Reports an image of another owner found in a queue (bounded by the quarantine limiter).</summary>
        private static void TrackLocalQueueQuarantine(LocalQueueOwnershipDecision decision, Guid imageId, string consumer, string queue, LocalQueueQuarantinePass pass)
        {
            bool logIndividually;
            LocalQueueQuarantineSummary summary = null;
            if (pass != null)
            {
                logIndividually = pass.Observe(decision.Reason, consumer, queue, imageId);
            }
            else
            {
                logIndividually = sQuarantineTelemetry.ObserveWithoutPass(decision.Reason, consumer, queue, imageId, out summary);
            }
            if (logIndividually)
            {
                App.LogTelemetry("LocalQueueItemQuarantined", null, LocalQueueOwnershipTelemetry.BuildQuarantineProperties(decision, imageId, consumer, queue));
            }
            if (summary != null)
            {
                App.LogTelemetry("LocalQueueQuarantineSummary", null, LocalQueueOwnershipTelemetry.BuildQuarantineSummaryProperties(summary));
            }
        }

        // ---------------- sent to the web Unassigned list ----------------

        /// <summary>The backlog of records the web Unassigned list holds: archived, once per session (see ArchiveSentToWebUnassignedBacklogOncePerSessionAsync).</summary>
        private Task<int> ArchiveSentToWebUnassignedBacklogAsync(string trigger)
        {
            return sSentToWebBacklogSweepTask = ResweepSentToWebUnassignedBacklogAsync(trigger);
        }

        /// <summary>A backlog record the web holds: completed quietly (no tower, no tile).</summary>
        private Task<bool> CompleteSentToWebUnassignedAsync(Img img, int httpStatus, string serverReason, string responseBody, string trigger)
        {
            return ReportUnassignedAutoSaveCompleteAsync(img, httpStatus, serverReason, responseBody, trigger, false, null, false);
        }

        /// <summary>A live queue item the web holds: completed, its tile removed, the tower and activity notices posted as asked.</summary>
        private Task<bool> CompleteSentToWebUnassignedAsync(Img img, int httpStatus, string serverReason, string responseBody, string trigger, string towerText, bool postActivityNotice)
        {
            return ReportUnassignedAutoSaveCompleteAsync(img, httpStatus, serverReason, responseBody, trigger, true, towerText, postActivityNotice);
        }

        /// <summary>One line of the sent-to-web log (diagnostics folder), beside the error log entry.</summary>
        private static async Task TryWriteSentToWebLogAsync(string detail, string operation)
        {
            try
            {
                await Utils.WriteErrorLogAsync("AutoSave", detail, operation);
                if (App.aDiagnosticsFolder != null)
                {
                    StorageFile log = await App.aDiagnosticsFolder.CreateFileAsync(SentToWebLogFileName, CreationCollisionOption.OpenIfExists);
                    await FileIO.AppendTextAsync(log, DateTimeOffset.Now.ToString("o") + " " + operation + " " + detail + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SentToWebLogWriteFailed", ex);
            }
        }

        /// <summary>Whether the web pushes this image as unassigned: its device profile's choice, else the site setting.</summary>
        private static bool IsUnassignedWebPushEnabledFor(Img img)
        {
            DeviceInterpretationProfile profile = img == null ? null : DeviceInterpretationProfileService.TryGetProfile(
                img.PatientInterpretationSourceKey, img.DeviceId == Guid.Empty ? null : img.DeviceId.ToString(), img.DeviceName);
            return NoPatientHoldPolicy.IsWebPushEnabled(profile, App.aSaveUnassigned);
        }

        private static bool IsPhotographyModality(string modalityName)
        {
            return ScanModalityRule.ForScan("OP", null).IsNamed(modalityName)
                || (modalityName ?? string.Empty).IndexOf("PHOTO", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The device an unassigned image with no device is saved under: the user's default device, else the first that is not photography.</summary>
        private Device ResolveUnassignedDefaultDevice(bool forceSave)
        {
            List<Device> devices = (mDevices ?? new System.Collections.ObjectModel.ObservableCollection<Device>()).Where(d => d != null).ToList();
            string defaultId = UserSettingsHelper.GetDefaultDevice(App.aAuth0User?.Profile?["name"]?.ToString());
            Device preferred = devices.FirstOrDefault(d => string.Equals(d.Id.ToString(), defaultId, StringComparison.OrdinalIgnoreCase));
            if (preferred != null && (forceSave || !IsPhotographyModality(preferred.ModalityName)))
            {
                return preferred;
            }
            return devices.FirstOrDefault(d => forceSave || !IsPhotographyModality(d.ModalityName));
        }

        /// <summary>Why an image may not be saved as unassigned now; null when it may.</summary>
        private static string GetUnassignedSaveEligibilityFailure(Img img, bool forceSave)
        {
            if (img == null || img.Id == Guid.Empty)
            {
                return "no-image";
            }
            if (img.DeviceId == Guid.Empty)
            {
                return "no-device";
            }
            if (!forceSave && IsPhotographyModality(img.ModalityName) && !UserSettingsHelper.GetDeviceAllowUnassignedPhotography(img.DeviceId))
            {
                return "photography-modality-blocked modality=" + img.ModalityName + " deviceId=" + img.DeviceId;
            }
            return null;
        }

        // ---------------- displays ----------------

        /// <summary>Asks the select-patient page to reload its activity feed and counts (at most once per interval).</summary>
        private Task RefreshDisplayedActivity()
        {
            if (Interlocked.CompareExchange(ref mActivityRefreshQueued, 1, 0) == 0)
            {
                _ = RunActivityRefreshHopAsync();
            }
            return Task.CompletedTask;
        }

        /// <summary>Notes that the patient had an image saved live today.</summary>
        public static void NoteLiveSaveForActivityToday(Guid patientId)
        {
            lock (sLiveSavedTodayLock)
            {
                if (sLiveSavedTodayDay != DateTime.Today)
                {
                    sLiveSavedToday.Clear();
                    sLiveSavedTodayDay = DateTime.Today;
                }
                if (patientId != Guid.Empty)
                {
                    sLiveSavedToday.Add(patientId);
                }
            }
        }

        /// <summary>Loads one image's thumbnail (a slot of <paramref name="throttle"/> is held until it is done).</summary>
        private static async Task LoadSingleThumbnailAsync(Img img, SemaphoreSlim throttle)
        {
            try
            {
                await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(img, true);
                img.Status = string.Empty;
            }
            catch (Exception)
            {
                img.Status = "Refresh";
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>The persist laps of an image's save (recorded under their own names) are added to its auto-save stages.</summary>
        private static void RecordAutoSavePersistUnnamed(Guid imageId)
        {
            if (!sPersistLaps.TryRemove(imageId, out var laps))
            {
                return;
            }
            Dictionary<string, double> stages = sAutoSaveStageTimings.GetOrAdd(imageId, _ => new Dictionary<string, double>());
            lock (stages)
            {
                foreach (KeyValuePair<string, long> lap in laps)
                {
                    stages["asPersist." + lap.Key] = lap.Value;
                }
            }
        }

        // ---------------- the drains ----------------

        /// <summary>The unsaved drain phase: unassigned images of the queue go up (DrainUnsavedQueueAsync).</summary>
        private async Task RunUnsavedAutoSaveDrainAsync()
        {
            Interlocked.Exchange(ref sLocalQueueDrainStartedUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
            Interlocked.Exchange(ref sUnsavedAutoSaveDrainActive, 1);
            try
            {
                await DrainUnsavedQueueAsync();
            }
            finally
            {
                Interlocked.Exchange(ref sUnsavedAutoSaveDrainActive, 0);
            }
        }

        /// <summary>The uploading resume phase (RunUploadingResumePassAsync); a failure is logged, not thrown.</summary>
        private async Task TryRunUploadingDriveResumeAsync()
        {
            Interlocked.Exchange(ref sLocalQueueDrainStartedUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
            try
            {
                await RunUploadingResumePassAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("UploadingResume failed", ex);
            }
        }

        /// <summary>
        /// Waiters whose exam day has passed can no longer be proven by a same-visit image: they leave the waiter list, and
        /// true asks for a plain retry pass to settle them.
        /// </summary>
        private static bool CloseEvidenceWaitersWithoutPlan()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            lock (sEvidenceWaitersLock)
            {
                List<Guid> closed = sEvidenceWaiters.Where(w => !UnsavedPatientRetryPolicy.IsSameVisitStillOpen(w.Value.ExamMillis, now)).Select(w => w.Key).ToList();
                foreach (Guid imageId in closed)
                {
                    sEvidenceWaiters.Remove(imageId);
                    sEvidenceNudged.Remove(imageId);
                }
                return closed.Count > 0;
            }
        }

        // ---------------- the unsaved-patient retry of one record ----------------

        /// <summary>
        /// One retry of an unsaved record: its stored patient, or the patient its name, birth date and id (or its evidence)
        /// match, created when none does; then the image is saved to that patient. The record's claim is given back at the end.
        /// </summary>
        private async Task<UnsavedPatientRetryOutcome> RetryUnsavedPatientRecordAsync(StorageFile file, Img img, DateTimeOffset lookUtc, string trigger)
        {
            var outcome = new UnsavedPatientRetryOutcome();
            var trace = new UnsavedPatientRetryTrace();
            sUnsavedPatientRetryTrace.Value = trace;
            int? httpStatus = null;
            try
            {
                Patient patient;
                if (UnsavedPatientRetryPolicy.RouteFor(img.PatientId != Guid.Empty) == UnsavedPatientRetryPolicy.Route.SaveToStoredPatient)
                {
                    patient = await GetPatient(img.PatientId, true);
                }
                else if (img.PatientIdentityNeedsEvidence)
                {
                    var budget = new CancellationTokenSource(EvidenceLookupBudget);
                    try
                    {
                        AutoSavePatientMatchResolution resolution = await AutoSavePatientMatchService.ResolveByEvidenceAsync(
                            img, SnapshotPatientRoster(), DbPatientLookup(budget), ApiPatientQuery(budget), PatientImageActivity(budget));
                        outcome.WaitingForEvidence = resolution.WaitingForEvidence;
                        if (resolution.NeedsReview)
                        {
                            await ParkForReviewAsync(img, resolution.ReviewReason, resolution.ReviewEvidence);
                        }
                        patient = resolution.Patient;
                    }
                    finally
                    {
                        budget.Dispose();
                    }
                }
                else
                {
                    var scope = new AutoSavePatientCreateScope
                    {
                        Image = img,
                        Owner = this,
                        OriginalFileName = img.Name,
                        ResolveTenantId = CurrentPendingTrialTenantId,
                        GateMetrics = new LORVIDEX.Core.Patients.AutoSaveCreateGateMetrics(),
                    };
                    patient = await scope.ResolveMatchAsync();
                    if (patient == null && scope.MatchResolution?.NeedsReview == true)
                    {
                        await ParkForReviewAsync(img, scope.MatchResolution.ReviewReason, scope.MatchResolution.ReviewEvidence);
                    }
                    else if (patient == null)
                    {
                        patient = await scope.CreatePatientAsync();
                    }
                }

                if (patient != null && !trace.SessionDead)
                {
                    img.PatientId = patient.Id;
                    img.PatientLastName = patient.Lastname ?? img.PatientLastName;
                    img.PatientFirstName = patient.Firstname ?? img.PatientFirstName;
                    img.PatientEmrId = patient.EMRId ?? img.PatientEmrId;
                    img.PatientDob = patient.DOB != 0 ? patient.DOB : img.PatientDob;
                    outcome.Saved = await TryPersistImageAndConfirmAsync(img);
                    if (outcome.Saved)
                    {
                        Img tile = mUnsavedImgs.FirstOrDefault(u => u.Id == img.Id);
                        if (tile != null)
                        {
                            mUnsavedImgs.Remove(tile);
                        }
                        await RunUnsavedPatientRetryTailAsync(img);
                        RecheckEvidenceWaitersAfterSave(img);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is ApiRequestException apiError)
                {
                    httpStatus = (int)apiError.StatusCode;
                }
                NoteUnsavedPatientRetryError(UnsavedPatientRetryErrorStep.Insert, ex);
            }
            finally
            {
                trace.Active = false;
                sUnsavedPatientRetryTrace.Value = null;
                ReleaseUnsavedPatientRetryClaim(img.Id);
            }

            if (httpStatus == null && (trace.InsertError ?? trace.PersistError ?? trace.CreateError ?? trace.LookupError) is ApiRequestException traced)
            {
                httpStatus = (int)traced.StatusCode;
            }
            if (trace.Unauthorized != null || httpStatus == 401)
            {
                outcome.AuthSignal = trace.Unauthorized ?? "401 " + trigger;
                outcome.SessionLevelAuth = trace.SessionDead;
            }
            else
            {
                sUnsavedPatientRetryRecord401s = 0;
            }
            sUnsavedPatientRetryBook.RecordOutcome(img.Id, outcome.Saved, lookUtc,
                refusedForSession: UnsavedPatientRetryPolicy.IsRefusalForSession(httpStatus),
                waitingForEvidence: outcome.WaitingForEvidence,
                sameVisitStillOpen: UnsavedPatientRetryPolicy.IsSameVisitStillOpen(img.PatientEvidenceExamMillis, lookUtc));
            return outcome;
        }

        /// <summary>Flags the record for the user to choose its patient, and writes that back to its .SER.</summary>
        private async Task ParkForReviewAsync(Img img, string reason, string evidence)
        {
            img.PatientMatchNeedsReview = true;
            img.PatientMatchReviewReason = reason;
            img.PatientMatchReviewEvidence = evidence;
            img.IsDirty = true;
            await SerializeUnsavedImgAsync(img);
        }

        // ---------------- the auto-save's patient ----------------

        /// <summary>The cloud's patient with this EMR id, or these names and birth date (Patient/match).</summary>
        private Task<Patient> MatchExistingDbPatient(string lastName, string firstName, string emrId, long dob)
        {
            return MatchExistingDbPatient(lastName, firstName, emrId, dob, CancellationToken.None);
        }

        private Task<Patient> MatchExistingDbPatient(string lastName, string firstName, string emrId, long dob, CancellationToken cancellation)
        {
            return ApiService.Instance.MatchExistingPatient(lastName, firstName, emrId, dob, cancellation);
        }

        /// <summary>A patient an earlier auto-save resolved still stands for the image: it exists, is visible and bears the image's names.</summary>
        private async Task<bool> IsAutoSaveMemoStillValidAsync(Img img, Patient patient)
        {
            if (img == null || patient == null || patient.Id == Guid.Empty)
            {
                return false;
            }
            Patient current = await GetPatient(patient.Id, true);
            return current != null && !current.IsHidden
                && string.Equals(current.Lastname?.Trim(), img.PatientLastName?.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.Firstname?.Trim(), img.PatientFirstName?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the auto-save's patient; null when it was created, else the id of the cloud's patient it turned out to be
        /// (the same EMR id, or names and birth date, already there).
        /// </summary>
        private async Task<string> AutoSavePatient(Patient patient, string mintReason, LORVIDEX.Core.Patients.AutoSaveCreateGateMetrics gateMetrics)
        {
            Patient existing = await ApiService.Instance.MatchExistingPatient(patient.Lastname, patient.Firstname, patient.EMRId, patient.DOB);
            if (existing != null && existing.Id != Guid.Empty)
            {
                return existing.Id.ToString("D");
            }
            Patient created = await ApiService.Instance.InsertPatientAsync(patient, "autosave", mintReason, gateMetrics);
            patient.Id = created.Id;
            DuplicatePatientAlertService.Instance.NotifyPatientCreated(created);
            return null;
        }

        /// <summary>The auto-save's patient (on the UI thread): held in the patient list from now on.</summary>
        private void OnAutoSavePatientResolved(Patient patient)
        {
            if (patient != null && patient.Id != Guid.Empty && !mPatients.Any(p => p != null && p.Id == patient.Id))
            {
                mPatients.Add(patient);
            }
        }

        // ---------------- trial subjects ----------------

        private const string MultipleExactTrialPatientMatchesPrefix = "More than one patient has the trial subject ID ";

        /// <summary>
        /// The patient resolved for this trial subject id earlier in the session: with <paramref name="allowCaseInsensitiveKeyFallback"/>,
        /// any spelling of the id, resolved within the search lifetime; without, only the very id.
        /// </summary>
        private static Patient TryGetRememberedTrialPatient(string emrId, bool allowCaseInsensitiveKeyFallback)
        {
            lock (sResolvedTrialPatients)
            {
                foreach (KeyValuePair<string, ResolvedTrialPatientMemo> remembered in sResolvedTrialPatients)
                {
                    if (allowCaseInsensitiveKeyFallback
                        ? string.Equals(remembered.Key, emrId, StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow - remembered.Value.ResolvedUtc < ResolvedTrialPatientSearchTtl
                        : string.Equals(remembered.Key, emrId, StringComparison.Ordinal))
                    {
                        return remembered.Value.Patient;
                    }
                }
            }
            return null;
        }

        private static void RememberResolvedTrialPatient(string emrId, Patient patient)
        {
            lock (sResolvedTrialPatients)
            {
                sResolvedTrialPatients[emrId] = new ResolvedTrialPatientMemo { Patient = patient, ResolvedUtc = DateTime.UtcNow };
            }
        }

        private async Task<bool> IsPatientStillOnRosterAsync(Patient patient)
        {
            Patient current = patient == null ? null : await GetPatient(patient.Id, true);
            return current != null && !current.IsHidden;
        }

        /// <summary>The visible patients whose EMR id is exactly this trial subject id.</summary>
        private static async Task<List<Patient>> LoadExactTrialPatientMatchesAsync(string emrId)
        {
            return (await ApiService.Instance.LoadTrialPatientsByEmrIdAsync(emrId))
                .Where(p => p != null && !p.IsHidden && string.Equals(LORVIDEX.Core.Trial.TrialSubjectMappingPreset.NormalizeCode(p.EMRId), emrId, StringComparison.Ordinal))
                .GroupBy(p => p.Id).Select(g => g.First()).ToList();
        }

        private Task AddPatientToRosterIfMissingAsync(Patient patient)
        {
            return RunOnUiThreadAsync(() =>
            {
                OnAutoSavePatientResolved(patient);
                return Task.CompletedTask;
            });
        }

        /// <summary>This tenant's subjects flagged only for being offline go back to pending once the internet is back.</summary>
        private void ClearPendingTrialOfflineStatusIfOwned()
        {
            List<LORVIDEX.Core.Trial.PendingTrialSubjectIntent> offline;
            lock (pendingTrialRegistryLock)
            {
                offline = LoadPendingTrialRegistryUnsafe().Subjects
                    .Where(s => s != null && s.TenantId == CurrentPendingTrialTenantId && IsSelfHealablePendingTrialSubject(s)).ToList();
            }
            bool changed = false;
            foreach (var subject in offline)
            {
                changed |= UpdatePendingTrialSubjectState(subject, LORVIDEX.Core.Trial.PendingTrialWorkState.Pending, null);
            }
            if (changed)
            {
                RaisePendingTrialQueueChanged();
            }
        }
    }
}
