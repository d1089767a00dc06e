/*
 * Tracks how far back each poll pass must read the exam database, reports the connector's health
 * and per-pass telemetry, and records history transfers as they start, progress and finish.
 * CatchUpPointFor loads the catch-up point for the current state scope from local settings and
 * returns it bounded by the lookback limit. RememberCaughtUp advances that point after a clean,
 * recent database read, and PersistCatchUp writes it back only when forced. TestConnectionAsync
 * runs a one-off connect, table check and count read for the options page. TrackTransfers keeps
 * the latest exam and photo plans, which ReportPollTelemetry reuses to emit transfer snapshots at
 * the telemetry cadence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        //
        // The catch-up point, kept for each state scope and database.

        private DateTime? CatchUpPointFor(string databaseId, DateTime nowLocal)
        {
            // The scope is read once so the comparison and both settings keys use the same value
            // even if mStateScope changes meanwhile.
            var scope = mStateScope;
            if (!string.Equals(mCatchUpScope, scope, StringComparison.Ordinal))
            {
                // A new scope drops the cached point and reloads it from settings. Setting the
                // persisted mark to MinValue makes the next RememberCaughtUp gap huge, so its
                // first advance is always written.
                mCatchUpScope = scope; mCaughtUpAtLocal = null; mCaughtUpDatabaseId = null; mCatchUpPersistedLocal = DateTime.MinValue;
                try
                {
                    // Settings are keyed per scope, so each scope keeps its own point and database
                    // id; a read failure leaves both unset and falls into the reset below.
                    var storage = ApplicationData.Current.LocalSettings.Values;
                    if (storage.TryGetValue("eyesuitecaughtupat." + scope, out var raw) && raw is string stamp
                        && DateTime.TryParseExact(stamp, CaughtUpFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) { mCaughtUpAtLocal = parsed; mCatchUpPersistedLocal = parsed; }
                    mCaughtUpDatabaseId = storage.TryGetValue("eyesuitecaughtupdb." + scope, out var rawDb) ? rawDb as string : null;
                }
                catch { mCaughtUpAtLocal = null; mCaughtUpDatabaseId = null; }
            }

            // First look, or a different database: the catch-up point starts now.

            if (!mCaughtUpAtLocal.HasValue || mCaughtUpDatabaseId == null || !string.Equals(mCaughtUpDatabaseId, databaseId, StringComparison.Ordinal))
            {
                // The reason is first-link when no database id was stored, and database-changed
                // otherwise.
                var why = string.IsNullOrEmpty(mCaughtUpDatabaseId) ? "first-link" : "database-changed";
                mCaughtUpAtLocal = nowLocal;
                mCaughtUpDatabaseId = databaseId;
                // Forced, so the reset survives a restart even if no later pass advances the
                // point.
                PersistCatchUp(nowLocal, force: true);
                RecordStageAsync("eyesuite-catch-up-reset", "The catch-up point starts now. reason=" + why);
            }

            // A future date went into the settings (a typo, or a clock that ran ahead). It is pulled back by the catch-up margin.

            if (mCaughtUpAtLocal.Value > nowLocal)
            {
                // The stored value is rewritten too, so the clamp does not repeat on every pass.
                mCaughtUpAtLocal = nowLocal - CatchUpMargin;
                PersistCatchUp(mCaughtUpAtLocal.Value, force: true);
                RecordStageAsync("eyesuite-catch-up-clamped", "The stored catch-up point was in the future; it now starts 2 hours ago.");
            }

            // And it cannot reach further back than the lookback limit, whatever the settings say.

            var earliest = nowLocal - CatchUpLimit;
            // Only the returned value is clamped to the lookback limit; the stored point is left
            // as it is and can keep advancing from there.
            return mCaughtUpAtLocal.Value < earliest ? earliest : mCaughtUpAtLocal.Value;
        }

        /// <summary>Moves the point forward to just behind the date this managed to read.</summary>
        private void RememberCaughtUp(string databaseId, DateTime nowLocal)
        {
            // Advancing only when the database and scope match what CatchUpPointFor loaded keeps a
            // point earned on one database from being saved under another.
            if (!string.Equals(mCaughtUpDatabaseId, databaseId, StringComparison.Ordinal)
                || !string.Equals(mCatchUpScope, mStateScope, StringComparison.Ordinal)) return;
            // A failed pass or an active failure hold leaves the point where it is, so the next
            // pass reads the same range again.
            if (Volatile.Read(ref mPassFailed) != 0) return;
            var nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (Interlocked.Read(ref mFailureHoldUntilUtcTicks) > nowUtcTicks) return;
            // Age of the last successful database read in UTC ticks; a read older than twice
            // DatabaseMaxAge is not trusted to move the point.
            var age = nowUtcTicks - mDbReadUtcTicks;
            if (mDbReadUtcTicks <= 0 || age > 2 * DatabaseMaxAge.Ticks) return; // nothing read, or the read is too old
            var readAt = new DateTime(mDbReadUtcTicks, DateTimeKind.Utc).ToLocalTime();
            // The earlier of the read time and now, minus the margin, so records written around
            // the read time fall inside the next pass's range.
            var safe = (readAt < nowLocal ? readAt : nowLocal) - CatchUpMargin;
            // Drops sub-second ticks, so 10:15:30.7 becomes 10:15:30; the Kind becomes
            // Unspecified.
            safe = new DateTime(safe.Ticks - safe.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified); // whole seconds
            // The point only moves forward; an equal or earlier value is ignored.
            if (mCaughtUpAtLocal.HasValue && safe <= mCaughtUpAtLocal.Value) return;
            mCaughtUpAtLocal = safe;
            // Written only once the point has moved at least CatchUpPersistEvery past the last
            // stored value; smaller steps stay in memory. For example, with a ten-minute spacing
            // and 10:00 stored, 10:04 stays in memory and 10:12 is written.
            PersistCatchUp(safe, force: safe - mCatchUpPersistedLocal >= CatchUpPersistEvery);
        }

        private void PersistCatchUp(DateTime pointLocal, bool force)
        {
            // Non-forced calls do nothing. A null scope means CatchUpPointFor has not run, so
            // there is no key to write under.
            if (!force || mCatchUpScope == null) return;
            try
            {
                var storage = ApplicationData.Current.LocalSettings.Values;
                // Written with the invariant culture so the TryParseExact in CatchUpPointFor can
                // read it back.
                storage["eyesuitecaughtupat." + mCatchUpScope] = pointLocal.ToString(CaughtUpFormat, CultureInfo.InvariantCulture);
                storage["eyesuitecaughtupdb." + mCatchUpScope] = mCaughtUpDatabaseId ?? new string((char)0, 0);
                // Recorded only after both writes succeed; this mark sets the spacing that
                // RememberCaughtUp measures against.
                mCatchUpPersistedLocal = pointLocal;
            }
            catch { /* the in-memory point still holds for this run */ }
        }

        /// <summary>What "Test connection" found; drives the options page's summary line.</summary>
        public static Task<EyeSuiteConnectionTest> TestConnectionAsync(EyeSuiteConnectionSettings settings)
        {
            // Runs on the thread pool because the connect and reads below block.
            return Task.Run(() =>
            {
                // No settings, or settings that are not usable, give a failed result without
                // connecting: the sentence comes from the settings' own Problem, or a setup prompt
                // when there are none.
                if (settings == null || !settings.IsUsable)
                    return new EyeSuiteConnectionTest(false, settings == null
                        ? "Choose the EyeSuite PC: This PC, or type the other PC's name or IP address. Then press Test connection."
                        : settings.Problem, null, 0, 0);

                // The password comes from the credential store and is null when none is stored for
                // this user.
                var password = EyeSuiteCredentials.TryGet(settings.User, out var stored) ? stored : null;
                var options = settings.ToOptions(password, ConnectTimeout, SocketReadTimeout, TimeSpan.FromSeconds(60));
                password = null; // the copy inside options is all that is needed now

                // Stays true until Connect returns, so the catch can tell a failure to connect
                // from a failure in the table check or count read.
                bool connectFailed = true;
                Instance.NoteSettingsChanged();
                try
                {
                    // The using block disposes the client on both the successful return and a
                    // throw.
                    using (var client = MySqlWireClient.Connect(options, CancellationToken.None))
                    {
                        connectFailed = false;
                        // A failure here or in the stamp read reaches the catch with connectFailed
                        // false.
                        EyeSuiteExamList.RequireEyeSuiteTables(new EyeSuiteDatabase(client), settings, CancellationToken.None);
                        var stamp = EyeSuiteDatabaseStamp.Read(client, CancellationToken.None);
                        Instance.NoteSettingsChanged();
                        RecordStageAsync("eyesuite-test-connection",
                            "ok=True server=" + settings.Describe() + " version=" + (client.ServerVersion ?? "?")
                            + " " + stamp);
                        // Counts use the current culture's N0 format, so 12345 shows as 12,345
                        // under en-US; the deleted part appears only when the deleted count is
                        // above zero.
                        var text = "Connected: MySQL " + (client.ServerVersion ?? "?")
                            + " · database " + settings.Database + " · "
                            + stamp.Patients.ToString("N0", CultureInfo.CurrentCulture) + " patients · "
                            + stamp.StaticExams.ToString("N0", CultureInfo.CurrentCulture) + " visual fields"
                            + (stamp.DeletedStaticExams > 0 ? " (" + stamp.DeletedStaticExams.ToString("N0", CultureInfo.CurrentCulture) + " deleted in EyeSuite)" : string.Empty)
                            + ".";
                        return new EyeSuiteConnectionTest(true, text, client.ServerVersion, stamp.Patients, stamp.StaticExams);
                    }
                }
                catch (Exception problem)
                {
                    // The classified reason feeds both the stage record and the sentence shown on
                    // the options page.
                    var reason = EyeSuiteConnectionAdvice.Classify(problem, connectFailed);
                    // Only failures to connect are passed on to the running instance.
                    if (connectFailed) Instance.NoteTestConnectionFailed(problem);
                    // Server version and auth plugin are taken from the exception when available
                    // and logged as "?" when null.
                    var serverLine = MySqlWireClient.FailureServerVersion(problem);
                    var chooser = MySqlWireClient.FailureServerAuthPlugin(problem);
                    RecordStageAsync("eyesuite-test-connection",
                        "ok=False problem=" + reason + " server=" + settings.Describe()
                        + " version=" + (serverLine ?? "?") + " auth=" + (chooser ?? "?")
                        + " exceptionType=" + problem.GetType().Name + " message=" + SafeText(problem.Message, 300));
                    // A failed test reports zero patients and exams.
                    return new EyeSuiteConnectionTest(false, EyeSuiteConnectionAdvice.Sentence(reason, settings, serverLine, chooser), serverLine, 0, 0);
                }
            });
        }

        /// <summary>The states that describe a failure.</summary>
        private static string[] BuildFailureStates()
        {
            // The fixed failure states plus the state of each connection problem except None and
            // LostMidRun; IsFailureState checks membership in this list.
            var states = new List<string> { "copy failed", ConnectionStoppedState, OfficeMismatchState, PrintoutsFolderState };
            foreach (EyeSuiteConnectionProblem problem in Enum.GetValues(typeof(EyeSuiteConnectionProblem)))
                if (problem != EyeSuiteConnectionProblem.None && problem != EyeSuiteConnectionProblem.LostMidRun)
                    states.Add(EyeSuiteConnectionAdvice.StateOf(problem));
            return states.ToArray();
        }

        /// <summary>
        /// A linear search over FailureStates, using ordinal string equality.
        /// </summary>
        internal static bool IsFailureState(string state) => Array.IndexOf(FailureStates, state) >= 0;

        public static string SentenceFor(string state)
        {
            switch (state)
            {
                case "disabled": return "Off.";
                case "starting": return "Starting.";
                case "watching": return "Watching EyeSuite.";
                case "stalled": return "EyeSuite watching got stuck and is starting again by itself. Nothing is lost.";
                case "not set up": return "Choose the EyeSuite PC: This PC, or type the other PC's name or IP address. Then press Test connection.";
                case "autosave disabled": return AutosaveOffSentence;
                case ConnectionStoppedState: return "DradeZa stopped trying EyeSuite's database on its own, so EyeSuite does not block this PC. Fix the cause, then press Test connection.";
                case "copy failed": return "A printout could not be handed over (DradeZa's save area, sign-in or disk was not ready); it tries again in a minute. If this stays, sign out and in again, or restart DradeZa.";
                case OfficeMismatchState: return OfficeMismatchSentence();
                // Before the service instance has been created, the sentence for FolderUnavailable
                // is used.
                case PrintoutsFolderState: return EyeSuiteOwnPrintouts.HoldSentence(sInstance.IsValueCreated ? sInstance.Value.mOwnFolderProblem : EyeSuiteOwnHoldReason.FolderUnavailable) + ".";
                default:
                    // Compares against the state of every problem except None, LostMidRun
                    // included; an unmatched state falls through to the generic stopped sentence.
                    foreach (EyeSuiteConnectionProblem problem in Enum.GetValues(typeof(EyeSuiteConnectionProblem)))
                        if (problem != EyeSuiteConnectionProblem.None
                            && string.Equals(EyeSuiteConnectionAdvice.StateOf(problem), state, StringComparison.Ordinal))
                            return EyeSuiteConnectionAdvice.Sentence(problem, CurrentSettings());
                    return "Stopped. It starts again when you are signed in and the EyeSuite PC is chosen.";
            }
        }

        /// <summary>Publishes the pass's plan counts under the state lock.</summary>
        private void PublishPlan(EyeSuitePlanCounts counts)
        {
            // Counted before taking the lock so the lock is held only for the three assignments
            // that readers take together.
            var chartHeld = mNotes.Values.Count(note => note.Kind == EyeSuiteUnitNoteKind.ChartUncertain);
            lock (mStateLock)
            {
                // A null plan is shown as the empty plan.
                mLastPlan = counts ?? EyeSuitePlanCounts.Empty;
                mUnsupportedCountShown = mUnsupportedKeys.Count;
                mChartHeldShown = chartHeld;
            }
        }

        /// <summary>Sets the state the connector summaries show, clearing the failure stage once the state is no failure.</summary>
        private void SetHealthState(string state)
        {
            string previous;
            string stage;
            // The previous state and failure stage are captured under the lock so the recovery
            // report below describes the exact transition, while telemetry is sent outside it.
            lock (mStateLock)
            {
                previous = mCurrentHealthState;
                stage = mLastFailureStage;
                mCurrentHealthState = state;
                // A non-failure state clears the failure stage; a failure state leaves the earlier
                // stage in place.
                if (!IsFailureState(state)) mLastFailureStage = null;
            }
            // Only a recovery from a failure to watching or to autosave off is reported here.
            if (IsFailureState(previous) && !IsFailureState(state)
                && (state == "watching" || state == "autosave disabled"))
                ConnectorHealthTelemetry.Report("eyesuite", state, "eyesuite-recovered", "from=" + previous + " stage=" + stage);
        }

        /// <summary>Reports one poll pass's outcome and where the plan stood when it ended, as the periodic telemetry row.</summary>
        private void ReportPollTelemetry(int generation, long passMs, bool failed, PollTelemetrySample sample)
        {
            // The whole report sits in a try so a telemetry fault cannot end the poll pass.
            try
            {
                // Holding mTimerLock keeps the generation check and the report together against a
                // concurrent stop or restart.
                lock (mTimerLock)
                {
                    // A pass that began under an earlier run must not report for the current one.
                    if (mTimer == null || generation != mRunGeneration
                        || !IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks, false)) return;
                    var current = HealthState;
                    var plan = LastPlan;
                    var settings = CurrentSettings();
                    // Text properties go in basics and numbers in values; the failure flag is set
                    // when the pass failed or the current state is a failure state.
                    var basics = IntakeHeartbeat.CreateProperties("eyesuite", current, "database-index", failed || IsFailureState(current));
                    basics["backfill"] = App.aEyeSuiteBackfillWindow ?? string.Empty;
                    basics["thisPc"] = settings.IsThisPc ? "True" : "False";
                    basics["serverVersion"] = ServerVersion ?? string.Empty; // what EyeSuite's server says
                    basics["ownPrintoutsFolder"] = ConfigService.HasEyeSuitePrintoutsGrant() ? "set" : "off";
                    basics["databaseIdFromServer"] = mDatabaseIdFromServer ? "True" : "False";
                    basics["pause"] = PauseReason.ToString();
                    basics["ownFolderState"] = mOwnFolderState.ToString();
                    basics["recreateWhenOwnUnavailable"] = RecreateWhenOwnUnavailable ? "True" : "False";
                    basics["alsoSendEyePages"] = AlsoSendEyePages ? "True" : "False";
                    basics["alsoSendTrends"] = AlsoSendTrends ? "True" : "False";
                    basics["alsoSendClusterTrends"] = AlsoSendClusterTrends ? "True" : "False";
                    basics["alsoSendSeries"] = AlsoSendSeries ? "True" : "False";
                    basics["seriesLayoutConfirmed"] = SeriesLayoutConfirmed ? "True" : "False";
                    basics["drip"] = DripSwitchedOff ? "off" : "on";
                    basics["officeMismatch"] = SignInOfficeDiffers() ? "True" : "False";
                    // Pending is today plus history, so 3 today and 7 history give 10; held is the
                    // plan's held-back count plus NotSupportedCount.
                    var values = IntakeHeartbeat.CreateMetrics(passMs, plan.TodayPending + plan.HistoryPending, SentCount,
                        plan.HeldBack + NotSupportedCount, plan.Units);
                    values["exams"] = plan.Exams; values["bothEyesUnits"] = plan.BothEyesUnits; values["eyePageUnits"] = plan.EyePageUnits;
                    values["trendUnits"] = plan.TrendUnits; values["trendsWaitingForVisit"] = plan.TrendsWaitingForVisit;
                    values["alreadySent"] = plan.AlreadySent;
                    values["todayPending"] = plan.TodayPending; values["historyPending"] = plan.HistoryPending; values["revisionsPending"] = plan.RevisionsPending;
                    values["waitingForFellowEye"] = plan.WaitingForFellowEye; values["outsideWindow"] = plan.OutsideHistoryWindow;
                    // Missing last name and missing first name are summed into one count.
                    values["heldNoName"] = plan.HeldFor(EyeSuiteHoldReason.MissingLastName) + plan.HeldFor(EyeSuiteHoldReason.MissingFirstName);
                    values["heldNoBirthDate"] = plan.HeldFor(EyeSuiteHoldReason.MissingOrInvalidBirthDate);
                    values["heldDeleted"] = plan.HeldFor(EyeSuiteHoldReason.ExamDeleted) + plan.HeldFor(EyeSuiteHoldReason.PatientDeleted);
                    values["heldOwed"] = plan.HeldOwed;
                    // The field is read once into a local so the null check and the Count use the
                    // same set.
                    var printoutsInScope = mPrintoutsHeldInScope;
                    values["printoutsHeldInScope"] = printoutsInScope == null ? 0 : printoutsInScope.Count;
                    values["notSupported"] = NotSupportedCount;
                    values["sentOwn"] = SentOwnCount; values["sentRecreated"] = SentRecreatedCount; values["ownUnreadable"] = OwnUnreadableCount; values["ownMismatch"] = OwnMismatchCount;
                    values["cloudSkipped"] = CloudSkippedCount; values["cloudSlow"] = CloudSlowCount;
                    values["paused"] = plan.HistoryPaused; values["chartHeld"] = ChartHeldCount; values["chartHeldNow"] = ChartHeldNow;
                    values["ownHeld"] = OwnHeldCount;
                    // Dashes in a reason key become underscores, so a key a-b is logged as
                    // recreated_a_b.
                    foreach (var pair in RecreatedBecauseCounts) values["recreated_" + pair.Key.Replace('-', '_')] = pair.Value;
                    values["connectFailures"] = ConnectFailures; values["errors"] = ErrorCount;
                    // How long the database access of this pass took: what to look at when the loop runs long.
                    values["dbReadMs"] = sample.DbReadMs;
                    // The per-phase durations of this pass, plus the process's own memory.
                    foreach (var pair in mLaps.TakeMetrics()) values[pair.Key] = pair.Value;
                    foreach (var pair in App.ReadMemoryMetrics(null)) values[pair.Key] = pair.Value;
                    AddImageTelemetry(basics, values);
                    App.LogTelemetry("EyeSuitePoll", null, basics, values);
                    // Transfer snapshots use the plans TrackTransfers kept, so they go out at the
                    // same cadence as the poll row.
                    EmitTransferSnapshotsIfRunning();
                }
            }
            catch { /* telemetry never breaks a pass */ }
        }

        //
        // The transfer records.
        //

        private static string TransferWindowWord() => (App.aEyeSuiteBackfillWindow ?? "today").Trim().ToLowerInvariant();

        /// <summary>Why a held unit is held, for the transfer records.</summary>
        private string TransferHeldReason(string key)
            => EyeSuiteTransferRecord.ReasonForHostHold(mUnsupportedKeys.Contains(key),
                mFailuresInARow.TryGetValue(key, out var attempts) && attempts >= 2
                && mNotes.TryGetValue(key, out var note) ? note.OwnHold : EyeSuiteOwnHoldReason.None);

        /// <summary>
        /// Decides which transfers to record from what this pass read, and remembers the plans for the snapshots between passes.
        /// </summary>
        private void TrackTransfers(EyeSuiteTransferPlan exams, EyeSuiteImagePlan photos,
            IReadOnlyDictionary<string, EyeSuiteLedgerFact> ledgerFacts)
        {
            try
            {
                // The plans are kept before the off check so EmitTransferSnapshotsIfRunning has
                // them between passes.
                mTransferExamPlan = exams;
                mTransferPhotoPlan = photos;
                mTransferLedgerFacts = ledgerFacts;
                var window = TransferWindowWord();
                var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

                // With the window off, both trackers are told so and no record is emitted.
                if (string.Equals(window, "off", StringComparison.Ordinal))
                {
                    mExamTransfer.NoteOff(now);
                    mPhotoTransfer.NoteOff(now);
                    return;
                }
                // Scoped to the database and the state scope as well as to the window choice.
                var scope = HistoryTransferTracker.ScopeOf(window, mDatabaseId, mStateScope);
                // On a start, the tracker gets the listed count and earliest ledger time; while
                // running, it gets zeros and the settled flag that lets it decide completion.
                if (mExamTransfer.WouldStart(scope) || mExamTransfer.IsRunning)
                {
                    var step = mExamTransfer.Observe(scope,
                        mExamTransfer.WouldStart(scope) ? EyeSuiteTransferRecord.BuildExams(exams, TransferHeldReason).Came : 0,
                        mExamTransfer.WouldStart(scope) ? EyeSuiteTransferRecord.EarliestExamLedgerUtcTicks(exams) : 0,
                        !mExamTransfer.WouldStart(scope) && EyeSuiteTransferRecord.ExamsSettled(exams, TransferHeldReason), now);
                    // Exam errors are the number of keys currently failing in a row.
                    EmitTransferFor(step, plan => EyeSuiteTransferRecord.BuildExams(plan, TransferHeldReason, mSizeNotes), exams, mExamTransfer, mFailuresInARow.Count, now);
                }
                else if (exams != null && mExamTransfer.CompletedUtcTicks > 0
                    && HistoryTransferHost.ShelfRefreshDue("EyeSuite|exam", now))
                    EmitTransfer(EyeSuiteTransferRecord.BuildExams(exams, TransferHeldReason, mSizeNotes),
                        mExamTransfer, "complete", mExamTransfer.CompletedUtcTicks, now, mFailuresInARow.Count, shelfOnly: true);
                // Photo tracking is skipped when this pass produced no photo plan.
                if (photos != null)
                {
                    if (mPhotoTransfer.WouldStart(scope) || mPhotoTransfer.IsRunning)
                    {
                        var step = mPhotoTransfer.Observe(scope,
                            mPhotoTransfer.WouldStart(scope) ? EyeSuiteTransferRecord.BuildPhotos(photos).Came : 0,
                            mPhotoTransfer.WouldStart(scope) ? EyeSuiteTransferRecord.EarliestPhotoLedgerUtcTicks(photos) : 0,
                            !mPhotoTransfer.WouldStart(scope) && EyeSuiteTransferRecord.PhotosSettled(photos), now);
                        // Photo errors are the plan's save-failure count.
                        EmitTransferFor(step, plan => EyeSuiteTransferRecord.BuildPhotos(plan, ledgerFacts, mSizeNotes), photos, mPhotoTransfer, photos.Counts.SaveFailed, now);
                    }
                    else if (mPhotoTransfer.CompletedUtcTicks > 0
                        && HistoryTransferHost.ShelfRefreshDue("EyeSuite|photo", now))
                        EmitTransfer(EyeSuiteTransferRecord.BuildPhotos(photos, ledgerFacts, mSizeNotes),
                            mPhotoTransfer, "complete", mPhotoTransfer.CompletedUtcTicks, now, photos.Counts.SaveFailed, shelfOnly: true);
                }
            }
            catch (Exception problem) { RecordStageAsync("eyesuite-transfer-record-failed", problem.GetType().Name); }
        }

        private void EmitTransferFor<TPlan>(HistoryTransferTracker.Step step,
            Func<TPlan, HistoryTransferRecord> build, TPlan plan, HistoryTransferTracker tracker, int errors, long now)
        {
            // Only Started and Completed emit: a start carries no end time, and a completion ends
            // now. Any other step emits nothing.
            if (step == HistoryTransferTracker.Step.Started) EmitTransfer(build(plan), tracker, "started", 0, now, errors);
            else if (step == HistoryTransferTracker.Step.Completed) EmitTransfer(build(plan), tracker, "complete", now, now, errors);
        }

        private void EmitTransferSnapshotsIfRunning()
        {
            try
            {
                // Snapshots are for running trackers only, and none are sent while the window is
                // off.
                if (string.Equals(TransferWindowWord(), "off", StringComparison.Ordinal)) return;
                var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (mTransferExamPlan != null && mExamTransfer.IsRunning)
                    EmitTransfer(EyeSuiteTransferRecord.BuildExams(mTransferExamPlan, TransferHeldReason, mSizeNotes),
                        mExamTransfer, "snapshot", 0, now, mFailuresInARow.Count);
                if (mTransferPhotoPlan != null && mPhotoTransfer.IsRunning)
                    EmitTransfer(EyeSuiteTransferRecord.BuildPhotos(mTransferPhotoPlan, mTransferLedgerFacts, mSizeNotes),
                        mPhotoTransfer, "snapshot", 0, now, mTransferPhotoPlan.Counts.SaveFailed);
            }
            catch (Exception problem) { RecordStageAsync("eyesuite-transfer-record-failed", problem.GetType().Name); }
        }

        private void EmitTransfer(HistoryTransferRecord record, HistoryTransferTracker tracker,
            string state, long endedUtcTicks, long nowUtcTicks, int errors, bool shelfOnly = false)
        {
            // A snapshot that lists nothing is dropped; started and complete records go out even
            // when empty.
            if (record.Listed == 0 && string.Equals(state, "snapshot", StringComparison.Ordinal)) return;
            // The record is filled from the tracker and current settings at emit time, so the
            // window and source reflect the settings now.
            record.State = state; record.Window = TransferWindowWord(); record.Order = HistoryTransferHost.OrderWord;
            record.Source = CurrentSettings().Database;
            record.Adopted = tracker.Adopted; record.StartedUtcTicks = tracker.StartedUtcTicks; record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks; record.CameAtStart = tracker.CameAtStart; record.Errors = errors;
            StoreSizeService.FillHere(record);
            // Every record is shelved; shelfOnly stops before the telemetry event and stage entry.
            HistoryTransferHost.Shelve(record);
            if (shelfOnly) return;
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            // A record marked to send once asks for telemetry to be sent soon rather than waiting.
            if (record.IsSentOnce) App.SendTelemetrySoon();
            RecordStageAsync("eyesuite-transfer", record.ToStageDetail());
        }

        /// <summary>The staging suffix for a working name: its own extension for a photo, the PDF suffix otherwise.</summary>
        private static string StageSuffixOf(string workingName)
        {
            // A null name or one without an extension gives an empty extension, which is not a
            // photo type and so gets the PDF suffix; a.JPG gives .jpg.
            var extension = (Path.GetExtension(workingName ?? string.Empty) ?? string.Empty).ToLowerInvariant();
            return IsPhotoFileType(extension) ? extension : PdfStageSuffix;
        }

        private static bool IsHandoffFileType(string fileType)
            => string.Equals(fileType, PdfStageSuffix, StringComparison.OrdinalIgnoreCase) || IsPhotoFileType(fileType);

        private static bool IsPhotoFileType(string fileType)
        {
            var type = (fileType ?? string.Empty).ToLowerInvariant();
            // Only these four exact extensions count; .jpeg and .tiff do not.
            return type == ".jpg" || type == ".png" || type == ".bmp" || type == ".tif";
        }

        private static long CheckedSize(ulong size)
        {
            // Sizes above long.MaxValue are clamped to it, so 2^63 bytes becomes long.MaxValue
            // rather than a negative number.
            if (size <= long.MaxValue)
                return (long)size;
            return long.MaxValue;
        }

        private static DateTime TruncateToSecond(DateTime value)
            => new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }
}
