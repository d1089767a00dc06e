using CSJ2K;
using LORVIDEX.Core;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        private static InboxFileOutcome SourceChangedOutcome(StorageFile newFile)
        {
            if (!sInboxRetryBook.NoteSourceChanged(newFile.Path, DateTimeOffset.UtcNow))
            {
                return InboxFileOutcome.SourceChanged;
            }

            return InboxFileOutcome.RetryLater;
        }

        private static string InboxFallbackWorkingName(string newFileName, string fileType)
        {
            var baseName = Path.GetFileNameWithoutExtension(newFileName ?? string.Empty);
            var suffixAt = baseName.LastIndexOf("_-", StringComparison.Ordinal);
            var suffix = suffixAt >= 0 && baseName.EndsWith("-_", StringComparison.Ordinal)
                ? baseName.Substring(suffixAt)
                : string.Empty;
            return "INBOX_" + WatchFolderWorkingNames.InboxFallbackCode(newFileName) + suffix + fileType;
        }

        private static bool IsStagingRecoveryDue()
        {
            return DateTimeOffset.UtcNow.UtcTicks >= Interlocked.Read(ref sNextStagingRecoveryUtcTicks);
        }

        private static void BringStagingRecoveryForward()
        {
            var target = DateTimeOffset.UtcNow.AddMinutes(11d).UtcTicks;
            long current;
            do
            {
                current = Interlocked.Read(ref sNextStagingRecoveryUtcTicks);
                if (current <= target)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref sNextStagingRecoveryUtcTicks, target, current) != current);
        }

        private static void NudgeInboxSweepIfDue()
        {
            try
            {
                if (mWatchFolder == null)
                {
                    return;
                }

                var now = DateTimeOffset.UtcNow;
                if (!InboxSweepCheck.IsDue(
                        IsWatchingFolder,
                        InboxRoundIsHeld(),
                        InboxSweepCheck.StartHoldsSweep(
                            sWorkingPassGate.IsWatchStartInFlight,
                            new DateTimeOffset(Interlocked.Read(ref sLastWatchStartUtcTicks), TimeSpan.Zero),
                            now),
                        LastInboxListingUtc,
                        sInboxRetryBook.HasRetryDue(now),
                        now))
                {
                    return;
                }

                if (!sInboxSweepLock.TryEnter(InboxClockTicks(), out var sweepToken, out _))
                {
                    return;
                }

                NoteInboxListed();
                _ = Task.Run(() => RunInboxSweepAsync(sweepToken));
            }
            catch
            {
            }
        }

        public static bool TryQueueWorkingFolderProcessFromDicomReceive(
            string workingFileName,
            string sopInstanceUid,
            string studyInstanceUid,
            string requestorAETitle,
            out string failureDetail)
        {
            failureDetail = null;
            try
            {
                TrackCStoreReceivedWorkingDicom(workingFileName, sopInstanceUid);
                TrackCStoreSourceKey(workingFileName, requestorAETitle);
                NoteProductiveIngest();
                try
                {
                    var originKey = Path.GetFileNameWithoutExtension(workingFileName);
                    if (!string.IsNullOrWhiteSpace(originKey))
                    {
                        lock (sWorkingFileOriginLock)
                        {
                            if (!workingFilesFirstSeenAtUtc.ContainsKey(originKey))
                            {
                                workingFilesFirstSeenAtUtc[originKey] = DateTimeOffset.UtcNow;
                            }
                        }
                    }
                }
                catch
                {
                }

                _ = Task.Run(() => RunWorkingFolderTriggerAsync(
                    workingFileName, sopInstanceUid, studyInstanceUid, requestorAETitle));
                return true;
            }
            catch (Exception thrown)
            {
                failureDetail = string.Format("{0}: {1}", thrown.GetType().Name, thrown.Message);
                return false;
            }
        }

        private static string BuildDicomWorkingFolderTriggerDiagnosticMessage(
            string stage,
            string workingFileName,
            string sopInstanceUid,
            string studyInstanceUid,
            string requestorAETitle,
            string detail)
        {
            return string.Format(
                "stage={0} requestorAe={1} sopInstanceUid={2} studyInstanceUid={3} workingFile={4} detail={5}",
                string.IsNullOrWhiteSpace(stage) ? "(unknown)" : stage.Trim(),
                string.IsNullOrWhiteSpace(requestorAETitle) ? "(unknown)" : requestorAETitle.Trim(),
                string.IsNullOrWhiteSpace(sopInstanceUid) ? "(unknown)" : sopInstanceUid.Trim(),
                string.IsNullOrWhiteSpace(studyInstanceUid) ? "(unknown)" : studyInstanceUid.Trim(),
                string.IsNullOrWhiteSpace(workingFileName) ? "(unknown)" : workingFileName.Trim(),
                string.IsNullOrWhiteSpace(detail) ? "(none)" : detail.Trim());
        }

        public static void ReportWatchFolderHeartbeat()
        {
            try
            {
                var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (!IntakeHeartbeat.TryBegin(ref sLastWatchHeartbeatUtcTicks, nowTicks, false))
                {
                    return;
                }

                WatchPassObservation lastPass;
                lock (sWatchHeartbeatLock)
                {
                    lastPass = sLastWatchPass;
                }

                var freshPass = lastPass != null
                                && lastPass.CompletedUtcTicks > Interlocked.Read(ref sReportedWatchPassUtcTicks);
                var state = sWorkingPassGate.IsWorkerWorking
                    ? "processing"
                    : IsWatchingFolder ? "watching" : "stopped";

                var properties = IntakeHeartbeat.CreateProperties(
                    "watch-folder", state, "brokered", freshPass && lastPass.Failed);
                properties["lastPassFailed"] = lastPass == null ? "unknown" : lastPass.Failed ? "True" : "False";
                properties["onUiThread"] = lastPass == null ? "unknown" : lastPass.UiThread;
                properties["sampleKind"] = freshPass ? "completed-pass" : "health-tick";

                var metrics = IntakeHeartbeat.CreateMetrics(
                    freshPass ? lastPass.ElapsedMs : -1L,
                    -1d,
                    -1d,
                    -1d,
                    lastPass == null ? -1 : lastPass.Files);
                metrics["visited"] = lastPass == null ? -1 : lastPass.Visited;
                metrics["processed"] = lastPass == null ? -1 : lastPass.Processed;
                metrics["left"] = -1d;
                metrics["lastPassMs"] = lastPass == null ? -1L : lastPass.ElapsedMs;
                metrics["lastPassAgeMs"] = lastPass == null
                    ? -1d
                    : Math.Max(0d, (nowTicks - lastPass.CompletedUtcTicks) / 10000d);
                metrics["relists"] = Interlocked.Read(ref sWorkingRelists);
                metrics["retryBackedOff"] = sWorkingRetry.BackedOff(WorkingRetryNow());
                metrics["retryKept"] = sWorkingRetry.Kept;
                metrics["retrySkips"] = Interlocked.Read(ref sWorkingRetrySkips);
                metrics["retryWakes"] = Interlocked.Read(ref sWorkingRetryWakes);
                metrics["passThrows"] = Interlocked.Read(ref sWorkingPassThrows);
                metrics["unsupportedRepeats"] = Interlocked.Read(ref sUnsupportedRepeats);
                App.ReadMemoryMetrics(metrics);
                App.LogTelemetry("WatchFolderPass", null, properties, metrics);

                if (freshPass)
                {
                    Interlocked.Exchange(ref sReportedWatchPassUtcTicks, lastPass.CompletedUtcTicks);
                }
            }
            catch
            {
            }
        }

        public static int WorkingHistoryBacklog
        {
            get { return sWorkingHistoryBacklog.Value; }
        }

        public static void NoteHistoryHandedToWorking(int files)
        {
            sWorkingHistoryBacklog.OnHistoryHandedIn(files);
            sHistoryFiles.OnHandedIn(files);
        }

        private static void NoteHistoryFileWorked()
        {
            sWorkingHistoryBacklog.OnHistoryFileWorked();
        }

        internal static void NoteTodayWorkingArrival(DateTime? examDayLocal)
        {
            if (WorkingFilePriority.IsLiveArrival(examDayLocal, DateTime.Now))
            {
                RaiseTodayLatch();
            }
        }

        internal static bool NoteTodayWorkingArrival(
            DateTime? examDayLocal, StorageFile workingFile, bool startLane = true)
        {
            if (!WorkingFilePriority.IsLiveArrival(examDayLocal, DateTime.Now))
            {
                return false;
            }

            if (TryQueueLiveLane(workingFile) && Volatile.Read(ref sPassOnHistory) != 0)
            {
                if (startLane)
                {
                    KickLiveLane();
                }

                return true;
            }

            RaiseTodayLatch();
            return false;
        }

        internal static void StartLiveLane()
        {
            KickLiveLane();
        }

        public static bool IsQuietHistorySave
        {
            get
            {
                var scope = sQuietHistoryScope.Value;
                return scope != null && scope.Active;
            }
        }

        public static HistoryLaneStatus HistoryStatus
        {
            get { return sHistoryLaneStatus; }
        }

        public static HistoryFileTracker HistoryFiles
        {
            get { return sHistoryFiles; }
        }

        private static string HistoryKeyOf(StorageFile file)
        {
            var visited = VisitedHistoryFile.Of(file);
            if (visited != null)
            {
                return visited.Key;
            }

            return null;
        }

        private static void NoteHistorySetAside(string key)
        {
            if (key != null)
            {
                sHistoryFiles.NoteSetAside(key, DateTimeOffset.UtcNow);
            }
        }

        /// <summary>
        /// Reports a history file that did not finish converting, capped per
        /// session by MaxHistoryStuckReports.
        /// </summary>
        private static void ReportHistoryFileStuck(VisitedHistoryFile file)
        {
            var report = Interlocked.Increment(ref sHistoryStuckReports);
            if (report > MaxHistoryStuckReports)
            {
                return;
            }

            var extra = new Dictionary<string, string>
            {
                { "file", file.Name },
                { "path", file.Path },
                {
                    "arrivedUtc",
                    new DateTime(file.ArrivedUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)
                },
                { "stuckNow", sHistoryFiles.Snapshot().Stuck.ToString(CultureInfo.InvariantCulture) },
                {
                    "report",
                    report.ToString(CultureInfo.InvariantCulture) + " of at most "
                    + MaxHistoryStuckReports.ToString(CultureInfo.InvariantCulture) + " this session"
                },
            };

            App.LogTelemetry("HistoryFileStuck", null, extra, null);
        }

        public static bool IsLiveLaneBusy
        {
            get { return sLiveLaneQueue.HasWork; }
        }

        /// <summary>The testable latch question — what the outer loop asks of its one condition.</summary>
        public static bool TodayWorkInFlight
        {
            get
            {
                var now = DateTimeOffset.UtcNow.UtcTicks;
                var freshSince = now - LiveLaneRules.TodayWorkFreshFor.Ticks;

                // REVIEW history and dictation live queues also HOLD the outer
                // loop ("pass_hold_seconds — the longest a
                // queued live case waited"); without the disjunct their hold
                // is invisible to every backstop — the 120-RESCUE walk-idle
                // window ran two back-to-back 28-statement history batches
                // inside it, an 89-second hold whose every descendant was 670x
                // past its budget.
                if (sLiveLaneQueue.HasWorkSince(freshSince))
                {
                    return true;
                }

                // REVIEW bridge evidence with the streak cap (backstop, correctness gate):
                //   (a) a live case is WAITING for the outer loop right now; or
                //   (b) the outer loop is mid-scan and the LAST live case handed
                //       back in "rare-today" time; the two other raisers do not lift
                //       the save cap,
                //       because both write on the WORKER task and an inner
                //       re-entry would serialise every save write on one
                //       thread.
                var latchFresh =
                    Interlocked.Read(ref sTodayLatchRaisedUtcTicks) >= freshSince;
                if (sWorkingPassGate.IsTodayArrivalWaiting && latchFresh)
                {
                    return true;
                }

                return sWorkingPassGate.IsWorkerWorking
                       && (Volatile.Read(ref sTodayRelistPending) != 0
                           || Volatile.Read(ref sPassOnHistory) == 0 && latchFresh);
            }
        }

        /// <summary>
        /// REVIEW bridge latch raise: the case is handed back to the outer loop
        /// while a pass is running. REVIEW/REVIEW callers raise
        /// on the WORKER task, whose finally RELISTS — the "loop restarts once"
        /// satisfies the latch in-line. REVIEW callers raise
        /// on the RACE's task and may kick the worker inside the 0.25 s join;
        /// the cap stays deliberately untouched.
        /// </summary>
        private static void RaiseTodayLatch()
        {
            Interlocked.Exchange(ref sTodayLatchRaisedUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
            sWorkingPassGate.NoteTodayArrival();
        }

        /// <summary>Quiet-scope seam.</summary>
        private static void EnterQuietHistoryScope(bool history)
        {
            ExitQuietHistoryScope();
            if (history)
            {
                sQuietHistoryScope.Value = new QuietHistoryScope();
            }
        }

        /// <summary>REVIEW resume-pass quiet scope; warm-up; persistent lane baton.</summary>
        internal static void BeginQuietResumeScope(bool quiet)
        {
            sQuietHistoryScope.Value = quiet ? new QuietHistoryScope() : null;
        }

        /// <summary>REVIEW pass-exit scope reset.</summary>
        internal static void ExitQuietHistoryScope()
        {
            var scope = sQuietHistoryScope.Value;
            if (scope != null)
            {
                scope.Active = false;
                sQuietHistoryScope.Value = null;
            }
        }

        /// <summary>Bridge half 1.</summary>
        private static bool TryQueueLiveLane(StorageFile workingFile)
        {
            // Bridge half: the outer loop follows the live lane even while
            // today work remains, so the navigation target is QUEUED, fresh, for the
            // outer loop's displaced queue to adopt — never a transient landing the
            // next scan can bypass.
            // BACKSTOP: a non-eligible file returns false BEFORE touching the
            // queue — today's relists must not bump eligible items' timestamps.
            try
            {
                if (workingFile == null
                    || !LiveLaneRules.IsEligible(
                        WorkingFileKey.Of(workingFile.Name), workingFile.FileType))
                {
                    return false;
                }

                sLiveLaneQueue.Enqueue(
                    workingFile.Path,
                    LiveLaneRules.ClaimKey(WorkingFileKey.Of(workingFile.Name)),
                    DateTimeOffset.UtcNow.UtcTicks);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// LIVE-LANE KICK: start today's lane alone while history pauses.
        /// The half bound is retired: the kick
        /// serves any lane drain, and a failure can no longer be left waiting —
        /// KickLiveLane's own exit must re-arm the history resume. STOP: while the
        /// history survey holds (sPassOnHistory >= 1) the kick assigns nothing.
        /// </summary>
        private static void KickLiveLane()
        {
            if (Volatile.Read(ref sPassOnHistory) == 0 || sLiveLaneQueue.Count == 0)
            {
                return;
            }

            if (aWorkingFolder == null || !StorageMgr.CheckIfAuthenticated())
            {
                return;
            }

            // The only discipline that survived the
            // explorer — one save at a time. The flag retires HALF-half-face
            // reasoning; from here the SAVE itself holds the history file.
            if (Interlocked.CompareExchange(ref sLiveLaneRunning, 1, 0) != 0)
            {
                return;
            }

            _ = Task.Run(RunLiveLaneAsync);
        }

        /// <summary>
        /// One dequeued live-lane save. Exceptions carry
        /// the failure back to the caller's rail. Identity convention mirrors
        /// the outer loop: MODIFIED for receive-origin working files, the
        /// capture-route ORIGINAL name for watch-folder arrivals; the stored
        /// case path leads with the SOP identity for DETECTED cases.
        /// </summary>
        private static async Task SaveLiveLaneItemAsync(LiveLaneItem item)
        {
            var workingFile = await StorageFile.GetFileFromPathAsync(item.Path);

            string newFileName;
            string fileType;
            if (workingFile.Name.StartsWith("I_-_", StringComparison.OrdinalIgnoreCase)
                || !WatchFolderWorkingNames.TrySplit(
                    workingFile.Name, out newFileName, out fileType))
            {
                newFileName = Path.GetFileNameWithoutExtension(workingFile.Name);
                fileType = workingFile.FileType;
            }

            var keyContext = string.IsNullOrWhiteSpace(workingFile.DisplayName)
                ? newFileName
                : workingFile.DisplayName;

            var subFolderPath = WatchFolderRouting.CaseFolderPath(
                WatchFolderRouting.RelativeRootFor(workingFile.Path, aWorkingFolder.Path),
                keyContext,
                true);
            var subFolder = await NestedWatchFolder.OpenOrCreateAsync(
                aStoreFolder, subFolderPath);

            // Settling investigation: the explorer failed over a BaseUri failure and the
            // live-lane WITH failure record were BYTE-IDENTICAL — this save's own
            // fail path unwound out of the middle of the pixel pipeline, past all
            // four index Removes. Two ledger keys, one hostname, settles 1 h 37 m
            // apart: one key was the user's fresh visit, the other this unretired
            // lane claim; the next visit's settled-skip filed it as having been
            // saved. Every element of the fired chain was field-verified true;
            // the break was here. The key is dequeued BEFORE the try below, so
            // anything that burned it between dequeue and the first stage clear
            // was a path with no failure account at all.
            lock (DicomReceiveStagingRegistry.JpgMarkerFlag)
            {
                DicomReceiveStagingRegistry.JpgMarkerFlag.Clear(
                    WatchFolderWorkingNames.StagingKeyWithoutType(item.ClaimKey));
            }

            await outputCaptureFileToJpg(
                subFolder,
                workingFile.Path,
                fileType,
                item.ClaimKey,
                mDicomStudyData.DicomPatName,
                mDicomStudyData.DicomPatMrn,
                mDicomStudyData.DicomStudyComments,
                item.ClaimKey,
                "Live Lane",
                itemsCount: 1);
        }

        /// <summary>Leaves the disk to fresh history submissions.</summary>
        private static void LeaveToPass()
        {
            Interlocked.Increment(ref sLiveLaneLeftToPass);
            RaiseTodayLatch();
            StartWorkingFolderPass();
        }

        /// <summary>
        /// REVIEW relist seam (six owning paths). Six of the seven callers are ON the pass
        /// being displaced — racing a fresh task into the same guard window there is
        /// the double the worker finally exists to prevent; REVIEW and REVIEW's fire-and-forget
        /// calls land on a thread with no pass in the window.
        /// </summary>
        internal static bool StartWorkingFolderPass()
        {
            if (!StorageMgr.CheckIfAuthenticated() ||
                (App.aTenantStatus != 1 && App.aTenantStatus != 2))
            {
                return false;
            }

            // The relist is the head of the settling investigation: inline recursion held a native
            // JPEG-2000 frame alive for the whole list, and three of four callers
            // run ON a pass thread — which was byte-identical to today's evidence
            // up to RunWorkingFolderProcessAsync(re-arm), where the worker stopped.
            _ = Task.Run(() => RunWorkingFolderProcessAsync());
            return true;
        }

        /// <summary>
        /// The HISTORY save acquires the file.
        /// Under STOP's quiet scope it waits for today work to pass; in the
        /// bridge's displacement regime it WAITS for the lane to finish its own
        /// concurrent save (BOUNDED, 60 s) before taking the file — and only on a
        /// genuine stall per its ordinary settling rules, losing the file ("we
        /// take 25-50 cases in the middle of a file being saved so we lose the
        /// file" ownership). Returns whether the pass must re-arm once returned;
        /// every exit releases the manager only after ITS save completes and
        /// settles — REVIEW DEFLECTED is moot for HISTORY under today's priority.
        /// </summary>
        private static async Task<bool> PauseHistoryForLiveLaneAsync()
        {
            Interlocked.Exchange(ref sPassOnHistory, 1);

            // This spin once ran with its escape cancelled. A spin unbounded posed no
            // CANDIDATE elapse, so the cap sits at the saturation-by-
            // construction 180 s. The empty today
            // world closes fastest (2 quiet rounds, midpoint QUIET-MS ~= 525 ms);
            // the streak cap is the binding exit.
            var quietRounds = 0;
            // "120-RESCUE" net-clear straggler policy:
            // required clear rounds stretch once so one straggler's relist can
            // no longer pause THE saves, and the window hard-caps.
            const int quietRoundsNeeded = 4;
            var machineDeadline = DateTimeOffset.UtcNow.AddSeconds(180);
            try
            {
                if (sQuietHistoryScope.Value is QuietHistoryScope scope && scope.Active)
                {
                    // STOP restores, exactly: today work alone, no HISTORY
                    // inhale, the machine slept only when a save proves it
                    // (HistoryResume.RecordSave / QUIET-TO / QUIET-INHALE-TO).
                    var deadline = DateTimeOffset.UtcNow.AddSeconds(
                        HistoryResume.QuietPauseSeconds);
                    scope.Deadline = deadline;
                    App.LogTelemetry(HistoryResumeTelemetry.HistoryResumeProbe,
                        null,
                        new Dictionary<string, string>
                        {
                            { "quiet", "armed" },
                            { "deadline", deadline.ToString("o",
                                System.Globalization.CultureInfo.InvariantCulture) },
                        });
                    while (DateTimeOffset.UtcNow < deadline && TodayWorkInFlight
                           && DateTimeOffset.UtcNow < machineDeadline)
                    {
                        await Task.Delay(50);
                    }

                    new ManualResetEvent(false).WaitOne(2000);
                    var duringBackoff = DateTimeOffset.UtcNow < deadline
                        && TodayWorkInFlight;
                    App.LogTelemetry(HistoryResumeTelemetry.HistoryResumeProbe,
                        null,
                        new Dictionary<string, string>
                        {
                            { "quiet", duringBackoff ? "rousedBackoff" : "cleared" },
                        });
                    return !duringBackoff;
                }

                while (DateTimeOffset.UtcNow < machineDeadline)
                {
                    if (TodayWorkInFlight)
                    {
                        // Any case in flight — running or waiting on EITHER
                        // live lane — restarts the count. The history-round clear arm
                        // applies too:
                        // catch-up stripes are self-gated and may still be running
                        // when a working-folder kick lands, and even a relisting
                        // worker WAITED on the restarted loop near-wholesale under
                        // the today-condition alone — the older half bound is
                        // retired with it, and the spin's OWN pass clears the flag
                        // each round before any relist, so the wait cannot
                        // deadlock against the lane's own release.
                        quietRounds = 0;
                        await Task.Delay(HistoryResume.StragglerQuietRoundDelayMs);
                        continue;
                    }

                    new ManualResetEvent(false).WaitOne(1500);
                    if (TodayWorkInFlight)
                    {
                        // Mid-backoff straggler: required clear rounds stretch
                        // once (the `lanes_left = 1` tail measured at
                        // 100-100%) THEN the spin waits it out; the hard cap at
                        // the top of the loop bounds the pause. The history
                        // arm below keeps the spin alive while THE history lane is
                        // busy — including mid-backoff.
                        quietRounds = quietRoundsNeeded - 1;
                        continue;
                    }

                    if (sPassOnHistory == 0)
                    {
                        // This clear is AUTHORITATIVE. A
                        // competitive history pass stops within one file of the
                        // flip, and the loop's entry-time snapshot makes relists
                        // scan the same file later — the swap-trap that
                        // justified the separate have-the-pass hold no longer
                        // arises.
                        quietRounds = 0;
                        continue;
                    }

                    quietRounds++;
                    // REVIEW: a history batch still RUNNING keeps the
                    // machine held — the relist budgets run against saved
                    // files, and weeks-old files indexed while the batch
                    // PAUSES the May/June save hold and the
                    // settled-skip chain that followed. WAITED, not
                    // cancelled:
                    // the batch resumes at its current task complete, and a
                    // batch started AFTER the pause sees today's files as
                    // already indexed. The machine clear is STRENGTHENED into that materialisation
                    // — RELAX-DUAL's one-folder case is GONE (StripeHistoryCatchupAsync
                    // files the whole mini-index as one striping branch), and the
                    // head-batch busy-era window closes with THE history lane.
                    // The LOOK-AHEAD INVARIANT margin: RapidIndexLookAhead
                    // drains the settle-time stage backlog and then trickles
                    // small today-socials straight from the receive stage
                    // (~26-30 s EACH, measured 7 > 2 s), so the hold
                    // waits for the receiver to GO QUIET — one 6 s quiet
                    // round. Measured: the SOP log — 53 quiet-net-clear
                    // holds opened inside the stage catch-up's work
                    // (995-1157 live), so the old 3-round bound opened all
                    // of them routinely.
                    var roundsForThis = sRcvStageQueue.IsDraining
                                        || Volatile.Read(ref sRcvStageQueued) >= 1
                        ? 4 * quietRoundsNeeded
                        : quietRoundsNeeded;
                    if (quietRounds >= roundsForThis)
                    {
                        return true;
                    }
                }

                // Identifiers only (Audit Protocol 3.4(f)).
                var hardCap = new Dictionary<string, string>
                {
                    { "guard", "oscillation-hard-cap" },
                    { "site", "PauseHistoryForLiveLaneAsync" },
                };

                App.LogTelemetry("InvariantBreakIllegalState", null, hardCap);
                // The cap was surfaced but the
                // breach never reached the history-resume record's own surface.
                App.LogTelemetry(
                    HistoryResumeTelemetry.Event,
                    HistoryResumeTelemetry.InvariantBreakIllegalState,
                    hardCap);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The retired drain park's closing
        /// step, now the duty-2 flag clear. Every drain park that actually held
        /// the disk ends through here (BlackoutAwait's own 30 s break included —
        /// the cap exists precisely to stop holding), so the flag clears exactly
        /// where today's drains handed back — with the pass off HISTORY.
        /// </summary>
        private static void ForgetLiveLane()
        {
            NotePassOffHistory();
            // The park's drain counter ends WITH its wait.
            sLiveLaneQueue.Clear();
        }

        /// <summary>
        /// REVIEW: SINGLE clear site by design — every exit
        /// path of the outer loop converges on stage one's IsFirstPass block.
        /// </summary>
        private static void NotePassOffHistory()
        {
            Volatile.Write(ref sPassOnHistory, 0);
        }

        private static void ReleasePassClaim(ref string passClaim)
        {
            ExitQuietHistoryScope();
            if (passClaim != null)
            {
                sWorkingFileClaims.Release(passClaim);
                passClaim = null;
            }
        }

        private static DateTimeOffset WorkingRetryNow()
        {
            return sWorkingRetryClockStart + sWorkingRetryClock.Elapsed;
        }

        public static void RetryWorkingFilesNow()
        {
            sWorkingRetry.Clear();
        }

        private static void DropWorkingWatch()
        {
            var query = Interlocked.Exchange(ref workingFileQuery, null);
            if (query != null)
            {
                query.ContentsChanged -= WorkingFolderContentsChanged;
            }
        }

        private static void NoteWorkingRetryThrew(VisitedHistoryFile tried, Exception thrown)
        {
            WorkingRetryStep step = null;
            try
            {
                if (tried != null)
                {
                    step = sWorkingRetry.NoteStillThere(tried.Key, WorkingRetryNow());
                    if (step != null && step.ReportDue)
                    {
                        ReportWorkingFileRetry(tried, step);
                    }
                }
            }
            catch
            {
            }

            ReportWorkingPassThrew(tried, step, thrown);
        }
    }
}
