/*
 * Runs one pass of the Keratograph connector. It checks queue ownership and loads state, then
 * resolves the root folder, adopting the standard one if none was chosen. It detects the folder
 * layout, refreshes the exam database and builds a transfer plan. It then works through lanes in a
 * fixed order: today's exams, printouts, exports, and finally paced backfill of older exams.
 * Cached exam data is cleared whenever the layout points at a different database. Each stage can
 * end the pass early after recording a failure or health state, and IsRunActive(generation) checks
 * stop a pass whose run is no longer current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.Queueing;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Failures are recorded through SetFailureAsync or SetRootFailureAsync and end the pass by
        /// returning, not by throwing. Cancellation is the exception: it propagates to the caller
        /// as OperationCanceledException.
        /// </summary>
        private async Task RunConnectorLoopAsync(int generation, PollTelemetrySample telemetry, CancellationToken ct)
        {
            LocalQueueOwnershipStamp ownership;
            // Without an ownership snapshot, no state is loaded and no folder is touched; the pass
            // is reported as a copy failure with the authenticated-scope phase.
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out ownership))
            {
                await SetFailureAsync("copy failed", "keratograph-copy-failed",
                    "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return;
            }

            await EnsureStateLoadedAsync(ownership).ConfigureAwait(false);

            StorageFolder root;
            try
            {
                // GuardAsync bounds the lookup by FolderLookupTimeout and honours ct. A timeout
                // arrives as KeratographFolderTimeoutException, whose What goes into the failure
                // detail below.
                root = await GuardAsync(ConfigService.GetKeratographRootFolder(),
                    FolderLookupTimeout, ct, "folder lookup").ConfigureAwait(false);

                // No folder chosen yet: try adopting the standard one, at most once per
                // retry interval.
                if (root == null && DateTimeOffset.UtcNow.UtcDateTime.Ticks
                        >= mNextFolderAdoptUtcTicks)
                {
                    // The next allowed attempt is stamped before the adopt call. An adopt that
                    // returns null, throws or times out therefore still waits a full
                    // FolderAdoptRetry before it is tried again.
                    mNextFolderAdoptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks
                        + FolderAdoptRetry.Ticks;
                    root = await GuardAsync(ConfigService.TryAdoptDefaultKeratographRootAsync(),
                        FolderLookupTimeout, ct, "folder adopt").ConfigureAwait(false);
                    if (root != null)
                        await RecordStageAsync("keratograph-folder-adopted",
                            "No Keratograph folder was chosen; the standard one holds the " +
                            "Oculus patient program's settings and was taken. path=" + root.Path)
                            .ConfigureAwait(false);
                }
            }
            catch (KeratographFolderTimeoutException timeout)
            {
                await SetFailureAsync("folder not answering", "keratograph-folder-not-answering",
                    "what=" + timeout.What).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the general handler below does not report a cancelled pass as a
                // root-folder failure.
                throw;
            }
            catch (Exception ex)
            {
                await SetRootFailureAsync(ex).ConfigureAwait(false);
                return;
            }

            // An unset folder is a health state, not a failure. The exam store size is forgotten
            // so no stale figure stays shown.
            if (root == null)
            {
                ForgetExamStoreSize();
                SetHealthState("folder not chosen");
                return;
            }

            // Written under mStateLock, like the database path below.
            lock (mStateLock)
                mRootPath = root.Path;

            ct.ThrowIfCancellationRequested();

            KeratographLayout layout;
            try
            {
                layout = await GuardAsync(DetectLayoutAsync(root),
                    FolderLookupTimeout, ct, "folder layout").ConfigureAwait(false);
            }
            catch (KeratographFolderTimeoutException timeout)
            {
                await SetFailureAsync("folder not answering", "keratograph-folder-not-answering",
                    "what=" + timeout.What).ConfigureAwait(false);
                return;
            }

            // Prefers the detected database and falls back to the install's configured path. This
            // is set before the failure check, so a path is shown even when the layout failed.
            lock (mStateLock)
                mDatabasePathShown = layout.Database != null ? layout.Database.Path
                    : (layout.Install != null ? layout.Install.DatabasePath : null);

            if (layout.Failure != null)
            {
                ForgetExamStoreSize();
                // The failure text becomes a stage code with spaces turned to hyphens; for
                // example, a failure "a b" is recorded as "keratograph-a-b".
                await SetFailureAsync(layout.Failure, "keratograph-" + layout.Failure.Replace(' ', '-'),
                    layout.Detail).ConfigureAwait(false);
                return;
            }

            WantExamStoreSize(layout.ExamFolder);

            // Past the failure check, the code relies on layout.Install, layout.Database and
            // layout.ExamFolder being present. mOtherDatabasesInUse is at least 1 when the startup
            // index is above zero. For example, enabled 0 with startup index 2 gives 1, and
            // enabled 3 gives 3.
            Volatile.Write(ref mStartupDatabaseIndex, layout.Install.StartupDatabaseIndex);
            Volatile.Write(ref mOtherDatabasesInUse,
                Math.Max(layout.Install.OtherDatabasesEnabled,
                    layout.Install.StartupDatabaseIndex > 0 ? 1 : 0));

            // The comparison ignores case, so a path that differs only in letter case keeps the
            // caches. Setting mExamsDatabasePath to null makes the check after the refresh end the
            // pass unless the refresh reads the new store.
            if (!string.Equals(mLayoutDatabasePath, layout.Database.Path, StringComparison.OrdinalIgnoreCase))
            {
                // A different store, so everything read from the previous one is void.
                mLayoutDatabasePath = layout.Database.Path;
                mExams = new KeratographExam[0];
                mSkippedRows = 0;
                mExamsDatabasePath = null;
                mDbSizeBytes = -1L;
                mDbLastWriteUtcTicks = -1L;
                mDbReadUtcTicks = 0L;
                mNextDatabaseAttemptUtcTicks = 0L;
                mNotes.Clear();
                mFailuresInARow.Clear();
                mMissingKeys.Clear();
                mSettle.Clear();
                mKnownLoaded = false;
                mKnownKeys = null;
                Interlocked.Exchange(ref mMissingExamCount, 0L);
                await RecordStageAsync("keratograph-layout",
                    "settingsRecognized=" + layout.Install.Recognized +
                    " keratographEnabled=" + layout.Install.KeratographDeviceEnabled +
                    " otherDatabasesEnabled=" + layout.Install.OtherDatabasesEnabled.ToString(CultureInfo.InvariantCulture) +
                    " startupDatabase=" + layout.Install.StartupDatabaseIndex.ToString(CultureInfo.InvariantCulture) +
                    " database=" + layout.Database.Path +
                    " examFolder=" + layout.ExamFolder.Path).ConfigureAwait(false);
            }

            // Reservations are recovered before the refresh and the planning that follow.
            await RecoverHandoffReservationsAsync(generation).ConfigureAwait(false);

            await RefreshDatabaseAsync(layout, telemetry, generation, ct).ConfigureAwait(false);

            // Planning continues only when the exams in memory were read from the same database
            // the layout names; otherwise the plan would mix stores.
            if (!IsRunActive(generation) || mExamsDatabasePath == null
                || !string.Equals(mExamsDatabasePath, mLayoutDatabasePath, StringComparison.OrdinalIgnoreCase))
                return;

            if (!App.aAutoSave)
            {
                // Transfers do not start while automatic saving is off; say so instead
                // of leaving the last state on screen.
                SetHealthState("autosave disabled");
                return;
            }

            // The array reference is taken once, so the planner and the lanes below all see the
            // same exams even if mExams is replaced meanwhile.
            var exams = mExams;
            var now = DateTime.Now;
            // Read once, here, so the judgments of this pass cannot disagree with
            // another pass that lands in between.
            DateTime? catchUpLocal = CatchUpPointFor(mExamsDatabasePath, now);
            // Kept in mPassCatchUpLocal as well as passed explicitly to the planner and the lanes.
            mPassCatchUpLocal = catchUpLocal;
            LORVIDEX.Core.OptosLocal.OptosLocalBackfillWindow backfillWindow = ParseBackfillWindow(App.aKeratographBackfillWindow);
            var heldInScope = HeldInScopeFor();
            // Arrivals are the held-in-scope keys plus mArrivals, compared ordinally, so keys
            // differing only in case stay distinct.
            var arrivals = new HashSet<string>(heldInScope.Keys, StringComparer.Ordinal);
            arrivals.UnionWith(mArrivals);
            // The ledger is consulted through two predicates: whether a key is already ledgered
            // and whether it is marked as having no picture.
            KeratographTransferPlan plan = KeratographTransferPlanner.Plan(
                exams,
                IsLedgered,
                key => KeratographLedger.IsNoPicture(mLedger, key),
                now,
                backfillWindow,
                App.aProcessNewestFirst,
                catchUpLocal,
                arrivals);

            // These steps all consume the same plan, and held-in-scope is updated before arrivals
            // are forgotten and before the plan is published.
            await UpdateHeldInScopeAsync(plan).ConfigureAwait(false);
            ForgetSettledArrivals(plan);
            PublishPlan(plan);
            TrackTransfer(plan);

            telemetry.Pending = plan.Pending.Count;

            // The clock is read afresh for the checks below.
            mSettle.Prune(DateTimeOffset.UtcNow.UtcDateTime.Ticks);

            // Read again after RejudgeParkedPrintouts, because rejudging can take time and the due
            // checks compare against the clock.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            ResetScreensIfWindowChanged();
            RejudgeParkedPrintouts(exams, now, backfillWindow, catchUpLocal);
            nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            bool printoutWorkDue = PrintoutWorkDue(nowTicks);
            bool printoutListingDue = PrintoutListingDue(nowTicks);
            // A lane stays eligible for later in the pass if it has work or its listing is due.
            // The idle branch below may narrow this to work alone.
            bool printoutListingStillDue = printoutWorkDue || printoutListingDue;
            bool exportWorkDue = ExportWorkDue(nowTicks);
            bool exportListingDue = ExportListingDue(nowTicks);
            bool exportListingStillDue = exportWorkDue || exportListingDue;

            // Nothing to send, so at most the folder listings are refreshed here. Each lane's work
            // is re-checked afterwards because a listing can turn up new work.
            if (plan.Pending.Count == 0 && !printoutWorkDue && !exportWorkDue)
            {
                if (printoutListingDue)
                {
                    await RefreshPrintoutsAsync(ct).ConfigureAwait(false);
                    printoutWorkDue = PrintoutWorkDue(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    printoutListingStillDue = printoutWorkDue;
                    // The printout backoff is reset only when the fresh listing left no printout
                    // work.
                    if (!printoutWorkDue)
                        ResetPrintoutBackoffIfAnswering();
                }
                if (exportListingDue)
                {
                    await ListExportsAsync(ct).ConfigureAwait(false);
                    exportWorkDue = ExportWorkDue(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    exportListingStillDue = exportWorkDue;
                }

                // A configured folder that has never been listed and is not answering
                // (or unreadable) has not been counted, so the pass is not caught up.
                string printoutFolderFact = mPrintoutFolderState;
                // Because && binds tighter than ||, waited-out printouts count as uncounted even
                // when no folder is configured or the folder was already listed.
                bool printoutSourceUncounted = PrintoutFolderConfigured() && !mPrintoutsListedOnce
                    && (printoutFolderFact == null || printoutFolderFact == "not-answering"
                        || printoutFolderFact == "unreadable")
                    || PrintoutsWaitedOut(DateTimeOffset.UtcNow.UtcDateTime.Ticks);

                string exportFolderFact = mExportFolderState;
                bool exportSourceUncounted = ExportFolderConfigured() && !mExportsListedOnce
                    && (exportFolderFact == null || exportFolderFact == "not-answering"
                        || exportFolderFact == "unreadable");

                // The catch-up point only advances when nothing is due and both sources have been
                // counted. The pass still ends healthy when nothing is due but a source is
                // uncounted.
                if (!printoutWorkDue && !exportWorkDue
                    && !printoutSourceUncounted && !exportSourceUncounted)
                    RememberCaughtUp(mExamsDatabasePath, now);
                if (!printoutWorkDue && !exportWorkDue)
                {
                    EndPassHealthy(generation);
                    return;
                }
            }

            List<string> deviceNames = null;
            // The device list is read only once the load gate reports it loaded for this location.
            // An InvalidOperationException while reading is treated the same as not loaded.
            if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId))
            {
                try
                {
                    var devices = StorageMgr.Instance.Devices;
                    deviceNames = devices == null
                        ? new List<string>()
                        : devices.Where(device => device != null)
                            .Select(device => device.Name).ToList();
                }
                catch (InvalidOperationException)
                {
                    deviceNames = null;
                }
            }

            // A loaded but empty device list does not end the pass here; only null does.
            if (deviceNames == null)
            {
                // The device list is not loaded yet, so nothing can be sent this pass.
                EndPassHealthy(generation);
                return;
            }

            // Falls back to the name "Keratograph" when none of the existing devices is picked.
            string targetName = KeratographIdentity.PickExistingDeviceName(deviceNames)
                ?? "Keratograph";
            // Ownership is snapshotted again, since it may have changed during the work above. A
            // missing working folder is reported with its own phase.
            if (App.aWorkingFolder == null || !StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out ownership))
            {
                await SetFailureAsync("copy failed", "keratograph-copy-failed",
                    App.aWorkingFolder == null ? "phase=working-folder-missing"
                        : "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return;
            }

            var pass = new KeratographPassContext(layout.ExamFolder, targetName, generation, ct);

            // Captured before any send, for the backfill pacing below.
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

            //
            // EXAM LANE. At most three handoffs, and at most eight attempts across
            // all lanes of this pass.
            //
            int examsSent = 0;
            int examHandoffs = 0;
            bool examsDeferredToLaterPass = false;
            // The plan's order is preserved, and only today's items enter this lane.
            List<KeratographTransferItem> lanePending = plan.Pending
                .Where(item => item.IsToday)
                .ToList();
            const int MaxWorkPerPass = 8;
            foreach (var item in lanePending)
            {
                // For example, after three handoffs, or after eight attempts whatever their
                // outcome, the remaining items wait for a later pass.
                if (examHandoffs >= 3 || examsSent >= MaxWorkPerPass)
                {
                    examsDeferredToLaterPass = true;
                    break;
                }
                ct.ThrowIfCancellationRequested();
                if (!IsRunActive(generation))
                    return;
                // The number of attempts this pass, not the number that landed.
                examsSent++;
                SendOutcome outcome = await TrySendExamAsync(item, pass).ConfigureAwait(false);
                Interlocked.Exchange(ref mLastPollUtcTicks,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                if (outcome == SendOutcome.HandedOver)
                {
                    examHandoffs++;
                    Interlocked.Exchange(ref mLastLiveHandoffUtcTicks,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                }
                else if (outcome == SendOutcome.NotYet && now - item.Exam.ExamDate < TodayWaitBlocksHistoryFor)
                {
                    examsDeferredToLaterPass = true;
                }
                else if (outcome == SendOutcome.Failed)
                {
                    // A failed send ends the pass at once, without EndPassHealthy.
                    return;
                }
            }

            // A lane that returns true has ended the pass itself. Its lane runs only while the
            // eight-attempt budget is not used up.
            if (printoutListingStillDue && examsSent < MaxWorkPerPass && IsRunActive(generation)
                && await RunPrintoutLaneAsync(pass, exams, now, backfillWindow,
                        catchUpLocal, plan).ConfigureAwait(false))
            {
                return;
            }

            if (exportListingStillDue && examsSent < MaxWorkPerPass && IsRunActive(generation)
                && await ProcessExportsAsync(pass, exams, now, backfillWindow, catchUpLocal)
                        .ConfigureAwait(false))
                return;

            long lastHandoffUtcTicks = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
            // Either a handoff this pass or a deferral counts as the pass being able to continue.
            bool runPassCanContinue = examHandoffs > 0 | examsDeferredToLaterPass;
            // With no handoff ever recorded, the gap is treated as the longest possible quiet
            // time.
            long sinceLastHandoffTicks = lastHandoffUtcTicks == 0L
                ? long.MaxValue
                : nowUtcTicks - lastHandoffUtcTicks;
            // liveQuietTicks of 100000000 ticks is ten seconds, since one tick is 100 nanoseconds.
            // maxWaitingInSaveLane caps the waiting work at three.
            int backfillAllowance = LORVIDEX.Core.OptosLocal.OptosLocalBackfillPacing.AllowByQueueDepth(
                runPassCanContinue,
                sinceLastHandoffTicks,
                WaitingInSaveLane(),
                maxWaitingInSaveLane: 3,
                liveQuietTicks: 100000000L);
            // Backfill takes only non-today items, and only when pacing allows some and history
            // lanes are not paused.
            if (backfillAllowance > 0 && !CaptureMgr.HistoryLanesPaused)
            {
                int resumed = 0;
                foreach (KeratographTransferItem item in plan.Pending.Where(candidate =>
                    !candidate.IsToday))
                {
                    // Backfill attempts share the eight-attempt budget with the exam lane. Only
                    // HandedOver and Handled count toward the allowance.
                    if (resumed >= backfillAllowance || examsSent >= MaxWorkPerPass) break;
                    ct.ThrowIfCancellationRequested();
                    if (!IsRunActive(generation)) return;
                    examsSent++;
                    SendOutcome outcome = await TrySendExamAsync(item, pass).ConfigureAwait(false);
                    Interlocked.Exchange(ref mLastPollUtcTicks,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    if (outcome == SendOutcome.HandedOver || outcome == SendOutcome.Handled)
                        resumed++;
                    else if (outcome == SendOutcome.Failed) return;
                }
            }
            // Reached only when no lane ended the pass early.
            EndPassHealthy(generation);
        }
    }
}
