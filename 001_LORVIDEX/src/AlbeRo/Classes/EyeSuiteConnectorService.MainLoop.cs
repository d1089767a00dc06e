/*
 * Runs one poll pass of the EyeSuite connector, from checking queue ownership and settings through
 * sending whatever the pass has room for. The pass reads the exam database and image list over the
 * MySQL wire client and rebuilds exam records only when they are marked dirty. It then plans
 * transfers against a ledger snapshot and spends one shared attempt budget, MaxAttemptsPerPass, on
 * lanes in a fixed order: today's items, planned images, failed-image resends, manual requests,
 * progression turns, paced backlog items with the history drip, and image history. The generation
 * number is checked again after awaits, so a pass from a replaced run stops instead of sending.
 * Every early return leaves the remaining work to the next poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        #region Lifecycle

        /// <summary>
        /// The generation identifies the run that started this pass, and telemetry receives the
        /// pending count once the plan exists; each return below ends only this pass.
        /// </summary>
        private async Task MainLoopAsync(int generation, PollTelemetrySample telemetry, CancellationToken ct)
        {
            // Times the whole pass; the elapsed time is handed to the progression and image turns
            // and reported as passMs when a progression printout is deferred.
            Stopwatch passStopwatch = Stopwatch.StartNew();
            // This ownership stamp is taken before anything else and is reused to load scope state
            // and to compute reserved keys, so those reads describe one queue scope.
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership))
            {
                await SetFailureAsync("copy failed", "eyesuite-copy-failed", "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return;
            }

            // On an office mismatch, handoffs are held and the pass ends before any scope state is
            // loaded or any reservation is reconciled.
            if (SignInOfficeDiffers())
            {
                await HoldHandoffsForOfficeAsync().ConfigureAwait(false);
                await ReportOfficeMismatchAsync("poll").ConfigureAwait(false);
                return;
            }
            await LoadScopeStateAsync(ownership).ConfigureAwait(false);
            await ReconcileHandoffReservationsAsync(generation).ConfigureAwait(false);

            EyeSuiteConnectionSettings settings = CurrentSettings();
            // A missing host only sets a plain health state, while a host with otherwise unusable
            // settings is recorded as a failure that carries the described server.
            if (!settings.IsUsable)
            {
                if (!settings.HasHost)
                    SetHealthState("not set up");
                else
                    await SetFailureAsync(EyeSuiteConnectionAdvice.StateOf(EyeSuiteConnectionProblem.NotSetUp), "eyesuite-setting-not-usable", "server=" + settings.Describe()).ConfigureAwait(false);
                return;
            }

            // The key is the lowercased settings description, so a description that differs only
            // in case is not treated as a new database.
            string connectionKey = settings.Describe().ToLowerInvariant();
            if (!string.Equals(mListSettingsKey, connectionKey, StringComparison.Ordinal))
            {
                // The first pass has no previous key, so the retry reset and the switching message
                // apply only when an existing connection is replaced.
                bool wasActive = mListSettingsKey is not null;
                mListSettingsKey = connectionKey;
                ResetExamList();
                if (wasActive)
                    ResetConnectRetry();
                DropSnapshot(wasActive ? "Reading the newly chosen EyeSuite database…" : null);
            }

            await RefreshOwnFolderIndexAsync(ct).ConfigureAwait(false);
            // A null client ends the pass here.
            MySqlWireClient? client = await EnsureClientAsync(generation, settings, ct).ConfigureAwait(false);
            if (client is null)
                return;

            if (!await FetchDatabaseAsync(client, ct, settings, telemetry, generation).ConfigureAwait(false))
                return;
            // The run may have been replaced during the fetch, and planning needs both the
            // database id and the exam rows.
            if (!IsRunActive(generation) || mDatabaseId is null || mExamRows is null)
                return;
            await FetchEyeSuiteImageListAsync(client, settings, ct).ConfigureAwait(false);
            // A broken link is re-made before this pass reads anything further.
            if (client.IsBroken)
            {
                client = await EnsureClientAsync(generation, settings, ct).ConfigureAwait(false);
                if (client is null)
                    return;
            }
            if (mRecordsDirty)
            {
                // Assembled once per snapshot rather than once per pass.
                mRecords = EyeSuiteExamList.Records(mExamRows, mPatientRows, mRecordCache);
                mRecordsDirty = false;
                TouchSnapshot();
            }
            // Read once, so the ledger-missing latch and the pause publishing below both see the
            // same confirmation version even if it changes during the awaits between.
            int confirmVersion = Volatile.Read(ref mConfirmVersion);

            // The send lock and snapshot are published before the autosave check, so the snapshot
            // stays current even when nothing can be sent.
            UpdateSendLock(settings);
            PublishSnapshotIfChanged(generation);

            if (!App.aAutoSave)
            {
                SetHealthState("autosave disabled");
                // With autosave off, queued manual requests are failed with an explanation rather
                // than left waiting.
                FailQueuedManualRequests("Not sent: Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.");
                return;
            }

            // Classify what the save log now says about each marker before anything below reads them.
            await ProcessImageSaveReportsAsync().ConfigureAwait(false);

            IReadOnlyList<EyeSuiteExamRecord> records = mRecords;
            DateTime nowLocal = DateTime.Now;
            // Own-printout rows already at the host are held off, so they cannot be sent a second time.
            HashSet<string> reservedKeys = CurrentScopeReservedKeys(ownership);
            DateTime? caughtUpAt = CatchUpPointFor(mDatabaseId, nowLocal);
            // Zero stands for no catch-up point, since the value is published as a long through
            // Interlocked.
            Interlocked.Exchange(ref mTableCatchUpTicks, caughtUpAt?.Ticks ?? 0L);
            EyeSuitePlanOptions options = PlanOptions(caughtUpAt);
            // Settings that turned off since the last plan drop that kind's history.
            if (!options.AlsoSendTrends)
                DropTrendNotes(EyeSuiteProgressionKind.GlobalTrend);
            if (!options.AlsoSendClusterTrends)
            {
                DropTrendNotes(EyeSuiteProgressionKind.PolarTrend);
                DropTrendNotes(EyeSuiteProgressionKind.ClusterTrend);
            }
            if (!options.AlsoSendSeries)
                DropTrendNotes(EyeSuiteProgressionKind.Series);

            // One ledger snapshot feeds the planner, the image plan, the transfer tracking and the
            // sent-trends set, so they all judge against the same facts.
            Dictionary<string, EyeSuiteLedgerFact> ledger = EyeSuiteLedger.Snapshot(mLedger);
            EyeSuiteTransferPlan plan = EyeSuiteTransferPlanner.Plan(new EyeSuitePlanInput
            {
                Exams = records,
                DatabaseId = mDatabaseId,
                Ledger = ledger,
                ReservedKeys = reservedKeys,
                NowLocal = nowLocal,
                Options = options,
                HasSentBefore = mHasSentBefore,
                Pause = mHostPause,
                HeldAtHostKeys = HeldAtHostKeys(),
                HeldInScope = new HashSet<uint>(PrintoutsHeldInScopeFor(mDatabaseId).Keys),
            });
            await ReconcileHeldInScopeAsync(plan).ConfigureAwait(false);
            PublishPlan(plan.Counts);
            LatchLedgerMissingIfFound(plan, confirmVersion);
            PublishPause(plan.PauseReason, settings, confirmVersion);
            telemetry.Pending = plan.Pending.Count;
            // The image plan may be null, and the checks below treat null as having no pending
            // images.
            EyeSuiteImagePlan? imagePlan = PlanImages(plan, ledger, reservedKeys, nowLocal, caughtUpAt, DateTime.UtcNow.Ticks);
            TrackTransfers(plan, imagePlan, ledger);
            // The catch-up point is remembered only when both the transfer plan and the image plan
            // agree the database is caught up.
            if (plan.IsCaughtUp && ImagesAllowCatchUp(imagePlan))
                RememberCaughtUp(mDatabaseId, nowLocal);

            var manualRequests = HasManualRequests;
            if (plan.Pending.Count == 0 && !manualRequests && (imagePlan is null || imagePlan.Pending.Count == 0))
            {
                // Nothing else to do: a failed save is re-offered only now, on a quiet pass.
                if (await ResendFailedImagesAsync(ct).ConfigureAwait(false))
                {
                    mLedgerDirty = true;
                    TouchSnapshot();
                }
                EndPassHealthy(generation);
                return;
            }

            // The device list stays null when it is not loaded for this location or when
            // enumerating it throws InvalidOperationException, and the pass then ends healthy; a
            // loaded list whose Devices is null becomes empty and the pass goes on.
            List<string>? devices = null;
            if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId))
            {
                try
                {
                    devices = StorageMgr.Instance.Devices?
                        .Where(device => device is not null)
                        .Select(device => device.Name)
                        .ToList() ?? new List<string>();
                }
                catch (InvalidOperationException)
                {
                    devices = null;
                }
            }
            if (devices is null)
            {
                EndPassHealthy(generation);
                return;
            }
            // A fixed device name is used when none of the listed devices is picked.
            string deviceName = EyeSuiteIdentity.PickExistingDeviceName(devices) ?? "Octopus (EyeSuite)";
            // Read from the heartbeat's own thread, so publish it atomically.
            Volatile.Write(ref mLastDeviceName, deviceName);

            // Ownership is checked a second time before sending, and the failure detail says
            // whether the working folder or the scope was missing.
            if (App.aWorkingFolder is null || !StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp workingOwnership))
            {
                await SetFailureAsync("copy failed", "eyesuite-copy-failed", App.aWorkingFolder is null ? "phase=working-folder-missing" : "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return;
            }
            EyeSuiteOwnFolderState ownFolderState = EffectiveOwnFolderState();
            StorageFolder? ownFolder = ownFolderState == EyeSuiteOwnFolderState.Healthy ? mOwnFolder : null;
            // A folder the walk found but could not enter must not read as a healthy empty one.
            if (ownFolderState == EyeSuiteOwnFolderState.Healthy && ownFolder is null)
                ownFolderState = EyeSuiteOwnFolderState.Unavailable;
            bool recreateWhenOwnUnavailable = RecreateWhenOwnUnavailable;
            // An unusable printouts folder stops the pass and fails manual requests, unless the
            // setting allows sending while the folder is unavailable.
            EyeSuiteOwnHoldReason ownFolderHold = EyeSuiteOwnPrintouts.FolderHoldOf(ownFolderState);
            if (ownFolderHold != EyeSuiteOwnHoldReason.None && !recreateWhenOwnUnavailable)
            {
                mOwnFolderProblem = ownFolderHold;
                await SetFailureAsync(PrintoutsFolderState, "eyesuite-printouts-folder-not-usable", "reason=" + ownFolderHold.ToString() + " folderState=" + ownFolderState.ToString()).ConfigureAwait(false);
                FailQueuedManualRequests("Not sent: " + EyeSuiteOwnPrintouts.HoldSentence(ownFolderHold) + ".");
                return;
            }

            var passContext = new EyeSuitePassContext(
                                client: client,
                                settings: settings,
                                records: records,
                                units: plan.Units,
                                pause: plan.PauseReason,
                                options: options,
                                deviceName: deviceName,
                                ownFolder: ownFolder,
                                ownFolderState: ownFolderState,
                                recreateWhenOwnUnavailable: recreateWhenOwnUnavailable,
                                generation: generation,
                                ct: ct)
            {
                SentTrends = new EyeSuiteSentTrends(mDatabaseId, ledger.Keys.Concat(reservedKeys)),
            };
            // Captured once, so both progression turns and the pacing calculation measure from the
            // same instant.
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            int studiesSent = 0;
            int imagesSent = 0;
            bool handedOff = false;
            // Today's items come first. studiesSent counts every attempt, but imagesSent counts
            // only handovers; once six handovers or the attempt budget is reached, the next item
            // sets handedOff and stops, so handedOff means at least one today item was left
            // waiting.
            foreach (EyeSuiteTransferItem item in plan.Pending.Where(item => item.IsToday && !IsDeferredProgression(item)).ToList())
            {
                if (imagesSent >= 6 || studiesSent >= MaxAttemptsPerPass)
                {
                    // The rest goes out on the next poll.
                    handedOff = true;
                    break;
                }
                ct.ThrowIfCancellationRequested();
                if (!IsRunActive(generation))
                    return;

                studiesSent++;
                // Any other outcome for which EndsPass is false moves on to the next item.
                SendOutcome outcome = await TrySendAsync(item, passContext, EyeSuiteSendMode.None, false).ConfigureAwait(false);

                // Watchdog heartbeat: any completed send attempt proves the link and the service are alive.
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTime.UtcNow.Ticks);
                if (outcome == SendOutcome.HandedOver)
                {
                    imagesSent++;
                    Interlocked.Exchange(ref mLastLiveHandoffUtcTicks, DateTime.UtcNow.Ticks);
                }
                else if (EndsPass(outcome))
                {
                    return;
                }
            }

            // Planned images run only when the today loop did not hand work off, and take the
            // remaining attempt budget with a cap of six.
            passContext.Images = await BuildImagePassStateAsync(imagePlan, devices, ledger.Keys.Concat(reservedKeys), ct).ConfigureAwait(false);
            if (passContext.Images is not null && !handedOff && studiesSent < MaxAttemptsPerPass)
            {
                int sent = await SendPlannedImagesAsync(passContext, MaxAttemptsPerPass - studiesSent, 6, true).ConfigureAwait(false);
                // A negative count from any lane means the pass must end at once; the same rule
                // holds for the manual, progression and image turns below.
                if (sent < 0)
                    return;
                studiesSent += sent;
            }
            if (await ResendFailedImagesAsync(ct).ConfigureAwait(false))
            {
                mLedgerDirty = true;
                TouchSnapshot();
            }
            // Waiting manual sends use whatever remains of the pass's attempt budget.
            if (manualRequests && !handedOff && studiesSent < MaxAttemptsPerPass)
            {
                int manualSent = await RunManualSendPassAsync(passContext, MaxAttemptsPerPass - studiesSent, reservedKeys, nowLocal).ConfigureAwait(false);
                if (manualSent < 0)
                    return;
                studiesSent += manualSent;
            }
            bool progressionTurnShared = false;
            // The first progression turn runs only in a pass where no today item was handed over;
            // a return of 1 counts as one attempt and marks the turn as taken.
            if (!handedOff && imagesSent == 0 && studiesSent < MaxAttemptsPerPass)
            {
                int progressionSent = await RunProgressionTurnAsync(passContext, plan, true, nowUtcTicks, passStopwatch).ConfigureAwait(false);
                if (progressionSent < 0)
                    return;
                if (progressionSent == 1)
                {
                    studiesSent++;
                    progressionTurnShared = true;
                }
            }

            // The pass counts as busy with images if a today item went out, today's items were cut
            // off, or the image state reports today's work as busy.
            bool imagesBusyThisPass = imagesSent > 0 || handedOff || (passContext.Images?.TodayBusy ?? false);
            bool transferPending = plan.Pending.Any(item => !IsDeferredProgression(item));
            // Decides whether progression work gets a turn in this pass, given pending
            // non-progression transfers and whether a turn was already taken.
            bool progressionShared = mProgressionTurns.ShouldYield(transferPending, progressionTurnShared);
            int laterProgressionSent = 0;
            // This second progression turn also waits while the capture manager pauses history
            // lanes.
            if (progressionShared && !handedOff && studiesSent < MaxAttemptsPerPass && !CaptureMgr.HistoryLanesPaused)
            {
                laterProgressionSent = await RunProgressionTurnAsync(passContext, plan, false, nowUtcTicks, passStopwatch).ConfigureAwait(false);
                if (laterProgressionSent < 0)
                    return;
                if (laterProgressionSent == 1)
                {
                    studiesSent++;
                    progressionTurnShared = true;
                }
            }
            long lastHandoff = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
            bool historyPausedForManualTests = CaptureMgr.HistoryLanesPaused;
            // The allowance is zero when progression takes the turn or history lanes are paused;
            // otherwise it depends on whether images were busy, the time since the last live
            // handoff and how many saves wait in the lane. A last handoff of zero, meaning none,
            // is passed as long.MaxValue.
            int imagePacingAllowance = progressionShared || historyPausedForManualTests
                ? 0
                : OptosLocalBackfillPacing.AllowByQueueDepth(
                    imagesBusyThisPass,
                    lastHandoff == 0 ? long.MaxValue : nowUtcTicks - lastHandoff,
                    WaitingInSaveLane(),
                    3,
                    100000000L);

            // No more than a small burst of fresh image saves in one pass; whatever is left over may
            // feed the history drip.
            using (IEnumerator<EyeSuiteTransferItem> freshItems = plan.Pending.Where(item => !item.IsToday && !IsDeferredProgression(item)).GetEnumerator())
            {
                // moreFresh turns false only when the enumerator runs out, so the drip below knows
                // whether any backlog items remain.
                bool moreFresh = true;
                int imageLocal = 0;
                while (imagePacingAllowance > 0 && imageLocal < imagePacingAllowance && studiesSent < MaxAttemptsPerPass)
                {
                    if (!freshItems.MoveNext())
                    {
                        moreFresh = false;
                        break;
                    }
                    EyeSuiteTransferItem item = freshItems.Current;
                    ct.ThrowIfCancellationRequested();
                    if (!IsRunActive(generation))
                        return;
                    studiesSent++;
                    SendOutcome outcome = await TrySendAsync(item, passContext, EyeSuiteSendMode.None, false).ConfigureAwait(false);
                    Interlocked.Exchange(ref mLastPollUtcTicks, DateTime.UtcNow.Ticks);
                    // Only handovers and already-in-cloud items use up the allowance; other
                    // outcomes that do not end the pass still cost an attempt. With an allowance
                    // of 3, three handovers stop the loop, while a failed item is followed by the
                    // next one.
                    if (outcome == SendOutcome.HandedOver || outcome == SendOutcome.AlreadyInCloud)
                        imageLocal++;
                    else if (EndsPass(outcome))
                        return;
                }

                // The history drip continues from the same enumerator, so it starts after the
                // backlog items just tried, and runs only on a pass with no image or progression
                // activity and while the drip clock allows it.
                if (!imagesBusyThisPass && moreFresh && !progressionShared && !historyPausedForManualTests
                    && studiesSent < MaxAttemptsPerPass
                    && EyeSuiteHistoryDrip.MayRun(DripSwitchedOff, sDripClock.Elapsed, mDripOffUntil))
                {
                    // A false result ends the pass.
                    if (!await SendTodayAndDecidePollingAsync(passContext, passStopwatch, studiesSent, freshItems).ConfigureAwait(false))
                        return;
                }
            }

            // A later progression turn runs here only when no turn was taken earlier and
            // progression was not given the shared turn.
            if (!progressionShared && !handedOff && !progressionTurnShared && studiesSent < MaxAttemptsPerPass && !historyPausedForManualTests)
            {
                laterProgressionSent = await RunProgressionTurnAsync(passContext, plan, false, nowUtcTicks, passStopwatch).ConfigureAwait(false);
                if (laterProgressionSent < 0)
                    return;
                if (laterProgressionSent == 1)
                {
                    studiesSent++;
                    progressionTurnShared = true;
                }
            }

            // When EndPass reports a deferred progression printout, a throttled stage records how
            // many passes it has waited and its cost.
            if (mProgressionTurns.EndPass(progressionTurnShared, transferPending, progressionShared))
                await RecordThrottledStageAsync(
                    "eyesuite-progression-deferred",
                    "A Cluster / Polar / Series printout waited for a pass with time for it (next poll). "
                    + "passesWaited=" + mProgressionTurns.PassesWaited.ToString(CultureInfo.InvariantCulture)
                    + " costMs=" + mProgressionTurns.Cost.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)
                    + " passMs=" + passStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            // Read before the image turn, so the note below compares what was pending with what
            // this pass sent.
            bool historyPending = ImageHistoryPending(passContext);
            int imageHistorySent = 0;
            // The image-history turn gets whatever attempt budget is left and is passed whether
            // images were busy this pass.
            if (passContext.Images is not null && !handedOff && studiesSent < MaxAttemptsPerPass && !CaptureMgr.HistoryLanesPaused)
            {
                imageHistorySent = await RunImageTurnAsync(passContext, imagesBusyThisPass, MaxAttemptsPerPass - studiesSent, passStopwatch).ConfigureAwait(false);
                if (imageHistorySent < 0)
                    return;
            }
            await NoteImageHistoryPassAsync(imageHistorySent > 0, historyPending, passStopwatch).ConfigureAwait(false);
            // Reached only when no lane ended the pass early.
            EndPassHealthy(generation);
        }
        #endregion
    }
}
