using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        // ---------------------------------------------------------------- lifecycle

        private async Task RunPassAsync(int generation, PollTelemetrySample telemetry, CancellationToken ct)
        {
            // Without an authenticated local queue scope nothing this pass copies could be owned.
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var persistedScope))
            {
                await SetFailureAsync(
                        "copy failed",
                        "cellchek-copy-failed",
                        "phase=authenticated-scope-unavailable")
                    .ConfigureAwait(false);
                return;
            }
            await LoadDurableStateAsync(persistedScope).ConfigureAwait(false);

            // The folder lookup and the layout check run behind one bounded guard, so a dead
            // CellChek path stops this pass with one quiet "folder not answering".
            // Cancellation on Stop still propagates from inside: Stop is not a failure.
            Windows.Storage.StorageFolder exportRoot;

            try
            {
                exportRoot = await GuardAsync(
                        ConfigService.GetCellChekRootFolder(), FolderLookupTimeout, ct, "folder lookup")
                    .ConfigureAwait(false);
            }
            catch (CellChekFolderTimeoutException ex)
            {
                await SetFailureAsync(
                        "folder not answering",
                        "cellchek-folder-not-answering",
                        $"what={ex.What}")
                    .ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                throw; // the enclosing task treats this as Stop, not a CellChek error
            }
            catch (Exception ex)
            {
                await ReportFolderFailureAsync(ex).ConfigureAwait(false);
                return;
            }

            if (exportRoot is null)
            {
                SetHealthState("folder not chosen");
                // A stale size beside a "not connected" panel would say the folder was measured
                // this run when it no longer is. Forget it the instant the folder goes away.
                StoreSizeService.Forget("CellChek", "photo");
                return;
            }
            lock (mStateLock)
            {
                mRootPath = exportRoot.Path;
            }
            ct.ThrowIfCancellationRequested();

            CellChekLayout layout;
            try
            {
                layout = await GuardAsync(ReadLayoutAsync(exportRoot), FolderLookupTimeout, ct, "folder layout")
                    .ConfigureAwait(false);
            }
            catch (CellChekFolderTimeoutException ex)
            {
                await SetFailureAsync(
                        "folder not answering",
                        "cellchek-folder-not-answering",
                        $"what={ex.What}")
                    .ConfigureAwait(false);
                return;
            }

            if (layout.Failure != null)
            {
                // A machine that points at another program's folder is named for exactly what it
                // is, and the picture display drops any size it was holding.
                if (string.Equals(layout.Failure, "not a cellchek folder", StringComparison.Ordinal))
                    StoreSizeService.Forget("CellChek", "photo");

                await SetFailureAsync(
                        layout.Failure,
                        "cellchek-" + layout.Failure.Replace(' ', '-'),
                        layout.Detail)
                    .ConfigureAwait(false);
                return;
            }

            WantPictureSizeCount(layout.ImageFolder);

            // A different exam database means a different folder: clear the old table, counters
            // and looks before refreshing.
            if (!string.Equals(mLayoutDatabasePath, layout.Database.Path, StringComparison.OrdinalIgnoreCase))
            {
                var unevenFolder = mLayoutDatabasePath is not null;
                mLayoutDatabasePath = layout.Database.Path;
                mExams = Array.Empty<CellChekExam>();
                mRowFacts = EmptyRowFacts;
                mExamIndex = CellChekExamEye.EmptyIndex;
                mReportIndex = EmptyReportIndex;
                mExamsDatabasePath = null;
                mDbSizeBytes = -1;
                mDbLastWriteUtcTicks = -1;
                mDbReadUtcTicks = 0;
                mNextDatabaseAttemptUtcTicks = 0;
                mNotes.Clear();
                mFailuresInARow.Clear();
                mMissingKeys.Clear();
                Interlocked.Exchange(ref mMissingPictureCount, 0);
                ForgetTableFileLooks();
                ForgetPictureShas();
                // The panel stops describing the folder this instance was holding.
                DropSnapshot(unevenFolder
                    ? "Reading the newly chosen CellChek folder…"
                    : null);
            }

            // Copies stranded mid-transfer by a cancel or crash are recovered before any lane
            // reads the working folder.
            await TryCompleteHandoffsFromDurableImagesAsync(generation).ConfigureAwait(false);

            await ReadCellChekAsync(layout, ct, telemetry, generation).ConfigureAwait(false);
            if (!IsRunActive(generation) || mExamsDatabasePath == null || !string.Equals(mExamsDatabasePath, mLayoutDatabasePath, StringComparison.OrdinalIgnoreCase)) return;

            lock (mStateLock)
            {
                mTableImageFolder = layout.ImageFolder;
            }
            PublishSnapshotIfChanged(generation);

            if (!App.aAutoSave)
            {
                SetHealthState("autosave disabled");

                // Autosave off promises nothing gets sent, so manual requests queued before this
                // gate are failed rather than left queued forever.
                FailQueuedManualRequests("Not sent: Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.");
                return;
            }

            // Snapshot once for the pass.
            var exams = mExams;
            var examIndex = mExamIndex;
            var rows = mRowFacts;

            var now = DateTime.Now;
            var reservedKeys = CurrentScopeReservedKeys(persistedScope);

            var catchUp = CatchUpPointFor(mExamsDatabasePath, now);
            Interlocked.Exchange(ref mTableCatchUpTicks, catchUp.HasValue ? catchUp.Value.Ticks : 0);
            var backfillWindow = ParseBackfillWindow(App.aCellChekBackfillWindow);
            var plan = CellChekTransferPlanner.Plan(exams, HasAlreadyArrived, now,
                backfillWindow, App.aProcessNewestFirst,
                catchUp, new HashSet<string>(HeldInScopeFor().Keys, StringComparer.Ordinal));
            await UpdateHeldInScopeAsync(plan).ConfigureAwait(false);
            PublishPlan(plan, exams.Count);

            TrackTransfer(plan);
            telemetry.Pending = plan.Pending.Count;
            if (plan.Pending.Count == 0)
                RememberCaughtUp(mExamsDatabasePath, now);

            // A failure planning the reports declares a named throttled state and lets the
            // pictures through instead of throwing past them.
            List<CellChekReportWork> reports;
            try
            {
                reports = PlanReports(exams, reservedKeys, now, backfillWindow, catchUp);
            }
            catch (Exception reportException)
            {
                reports = new List<CellChekReportWork>();
                await RecordStageThrottledAsync(
                    "cellchek-report-plan-failed",
                    "The exam reports could not be planned this pass; pictures go on. exceptionType="
                        + reportException.GetType().Name).ConfigureAwait(false);
            }
            Interlocked.Exchange(
                ref mReportsWaitingCount,
                reports.Count(r => !r.IsFilesRecheck));

            // Read once: the same read the busy decision counts.
            var manualWaiting = HasManualRequests;

            if (plan.Pending.Count == 0 && reports.Count == 0 && !manualWaiting
                && !MeasurementsLaneMayHaveWork(exams, reservedKeys))
            {
                EndPassHealthy(generation);
                return;
            }
            List<string>? currentDeviceNames = null;
            if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId))
            {
                try
                {
                    var devices = StorageMgr.Instance.Devices;
                    currentDeviceNames = devices == null
                        ? new List<string>()
                        : devices.Where(device => device != null)
                            .Select(device => device.Name).ToList();
                }
                catch (InvalidOperationException)
                {
                    // The device list can briefly throw while it is changing; treat it as
                    // "not answered yet".
                    currentDeviceNames = null;
                }
            }
            if (currentDeviceNames is null)
            {
                EndPassHealthy(generation);
                return;
            }
            var deviceName = CellChekIdentity.PickExistingDeviceName(currentDeviceNames) ?? "Garvilia CellChek";
            Volatile.Write(ref mLastDeviceName, deviceName);

            if (App.aWorkingFolder == null || !StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out persistedScope))
            {
                var destinationProof = App.aWorkingFolder == null
                    ? "phase=working-folder-missing"
                    : "phase=authenticated-scope-unavailable";
                await SetFailureAsync(
                        "copy failed",
                        "cellchek-copy-failed",
                        destinationProof)
                    .ConfigureAwait(false);
                return;
            }

            var context = new CellChekPassContext(
                exams, rows, layout.ImageFolder, new CellChekReportFolders(layout.DataFolder, layout.ImageFolder), deviceName, generation, ct);
            var nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Metered per send attempt, not per queue.
            int sendAttempts = 0;
            var safeWork = SafeLaneWork(() => plan.Pending.Select(item => new CellChekWork { Picture = item }), plan, true)
                .Where(work => work.Picture != null && work.Exam != null)
                .ToList();
            bool safeWorkPresent = safeWork.Count > 0;
            int caughtUpSent = 0;
            bool caughtUpDeferred = false;
            foreach (var work in safeWork)
            {
                if (caughtUpSent >= 6 || sendAttempts >= MaxAttemptsPerPass) { caughtUpDeferred = true; break; }
                ct.ThrowIfCancellationRequested();

                // Shutdown requested mid-pass: stop sending. The next startup pass finishes
                // what's missing.
                if (!IsRunActive(generation)) return;

                sendAttempts++;
                var outcome = await TrySendWorkAsync(work, context, CellChekSendMode.Auto).ConfigureAwait(false);
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                if (outcome == SendOutcome.HandedOver)
                {
                    caughtUpSent++;
                    Interlocked.Exchange(ref mLastLiveHandoffUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                }
                // A recent picture that is not ready yet defers the rest of the pass.
                else if (outcome == SendOutcome.NotYet
                    && work.Picture != null && now - work.Exam.ExamDate < TodayWaitBlocksHistoryFor)
                {
                    caughtUpDeferred = true;
                }
                // A failed push ends the pass; the next pass retries.
                else if (outcome == SendOutcome.Failed)
                {
                    return;
                }
            }

            // Manual requests take the remainder of the pass, still bounded by
            // MaxAttemptsPerPass, unless automatic picture work deferred.
            if (manualWaiting && !caughtUpDeferred && sendAttempts < MaxAttemptsPerPass)
            {
                var manualSent = await SendQueuedManualRequestsAsync(MaxAttemptsPerPass - sendAttempts, context, examIndex).ConfigureAwait(false);
                if (manualSent < 0) return;
                sendAttempts += manualSent;
            }

            // The last live handoff to the archive measures how long the lane has been quiet.
            var lastClinicalMs = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
            var passProgressedWork = caughtUpSent > 0 | caughtUpDeferred;
            var millisecondsSinceClinical = lastClinicalMs == 0 ? long.MaxValue
                : (nowUtcTicks - lastClinicalMs);
            var measurementBudget = OptosLocalBackfillPacing.AllowByQueueDepth(
                passProgressedWork, millisecondsSinceClinical, WaitingInSaveLane(),
                3,
                100000000L);
            if (measurementBudget > 0 && !CaptureMgr.HistoryLanesPaused)
            {
                // Make-up work rides the remaining budget; a failed send ends the pass.
                int mineSent = 0;
                foreach (var work in SafeLaneWork(() => MineMakeUpWork(), plan, false)
                    .Where(work => work.Picture != null && work.Exam != null))
                {
                    if (mineSent >= measurementBudget || sendAttempts >= MaxAttemptsPerPass) break;
                    ct.ThrowIfCancellationRequested();
                    if (!IsRunActive(generation)) return;
                    sendAttempts++;
                    var outcome = await TrySendWorkAsync(work, context, CellChekSendMode.Auto).ConfigureAwait(false);
                    Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    if (outcome == SendOutcome.HandedOver) mineSent++;
                    else if (outcome == SendOutcome.AlreadyInCloud) mineSent++;
                    else if (outcome == SendOutcome.Failed) return;
                }
                foreach (var report in
                    reports.Where(report => !report.IsFilesRecheck).Take(2))
                {
                    if (mineSent >= measurementBudget || sendAttempts >= MaxAttemptsPerPass || !IsRunActive(generation)) break;

                    ct.ThrowIfCancellationRequested();

                    sendAttempts++;
                    mineSent++;
                    var outcome = await TrySendWorkAsync(new CellChekWork { Report = report }, context, CellChekSendMode.Auto).ConfigureAwait(false);
                    Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    if (outcome == SendOutcome.Failed) return;
                }
            }

            // The Measurements lane runs only on a pass that had no picture work at all. An
            // unexpected throw here is recorded and the pass still ends healthy.
            if (!safeWorkPresent && caughtUpSent == 0 && !caughtUpDeferred
                && WaitingInSaveLane() == 0 && IsRunActive(generation))
            {
                try
                {
                    await FindMeasurementsAsync(context, reservedKeys).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception measurementsException)
                {
                    await RecordStageThrottledAsync(
                        "cellchek-measurements-lane-failed",
                        "CellChek's numbers lane stopped this pass; pictures go on. exceptionType="
                            + measurementsException.GetType().Name).ConfigureAwait(false);
                }
            }
            EndPassHealthy(generation);
        }
    }
}
