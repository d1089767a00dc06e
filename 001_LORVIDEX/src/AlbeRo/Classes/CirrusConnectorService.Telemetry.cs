/*
 * Gathers the connector's heartbeat and history-transfer telemetry, and runs the lane that sends
 * pachymetry numbers to the cloud. ReportHeartbeat takes one snapshot of the last progress, the
 * filesystem, cloud and counter state, and logs it only when the poll cadence grants a heartbeat
 * for the current run generation; per-window counters are read and zeroed in the same step.
 * TrackTransfer feeds each pass's progress to the transfer tracker and calls EmitTransfer to
 * shelve, and usually log, started, snapshot and complete records. For the numbers,
 * BuildPendingNumbers makes one block per eye, QueuePachymetryNumbers adds it to the ledger under
 * mNumbersLock, and StartPachymetryNumbersLane claims a single in-flight lane whose flag
 * RunPachymetryNumbersLaneAsync releases when it ends. Small static helpers normalize window
 * names, map failure kinds to words and shorten text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
// Cirrus folder to cloud connector
namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        /// <summary>
        /// Write the connector's state to the log when the poll cadence allows a heartbeat.
        /// The heartbeat is independent of the pass: it writes only when the cadence claims
        /// the current clock window, so repeated timer ticks cannot multiply it.
        /// </summary>
        private void ReportHeartbeat(int generation, long passMs, bool failed, bool didWork)
        {
            // Every exception is swallowed, so a failing heartbeat drops only that heartbeat and
            // never reaches the caller's pass.
            try
            {
                // Filled in by the cadence claim below and reported later as idleTicksSinceLast.
                long sinceLast;
                lock (mTimerLock)
                {
                    // A stopped timer, or a tick from an earlier run generation, writes nothing.
                    // The generation test and the cadence claim happen under the same mTimerLock,
                    // so they cannot interleave with other holders of that lock.
                    if (mTimer == null || generation != mRunGeneration)
                        return;
                    // The cadence is told whether this pass did work and the current UTC ticks;
                    // when it does not grant a heartbeat the method returns before any counter is
                    // reset.
                    if (!mPollCadence.TryClaim(didWork, DateTimeOffset.UtcNow.UtcDateTime.Ticks, out sinceLast))
                        return;
                }
                // The health state is read once, so the failure flag and the "state" property
                // describe the same value.
                string state = CurrentHealthState;
                CirrusProgress progress;
                // The progress reference is read under mStateLock into a local, so every field
                // below comes from the same progress object.
                lock (mStateLock)
                    progress = mLastProgress;
                // The heartbeat is flagged as failing when this pass failed or when the current
                // state is one of FailureStates.
                var properties = LORVIDEX.Core.Diagnostics.IntakeHeartbeat.CreateProperties(ConnectorName, state,
                    "bucket-stamps", failed || Array.IndexOf(FailureStates, state) >= 0);
                properties["backfillOrder"] = App.aProcessNewestFirst ? "patient-newest" : "patient-oldest";
                properties["historyWindow"] = NormalizeWindow(App.aCirrusBackfillWindow);
                // Without any progress yet, the engine fields fall back to "(not run)", empty
                // strings, or the connector's own Status sentence and reason.
                properties["engineState"] = progress == null ? "(not run)" : progress.State.ToString();
                properties["catalogComplete"] = progress == null ? string.Empty : progress.CatalogComplete.ToString();
                properties["sentence"] = progress == null ? Status.Sentence : progress.Sentence;
                properties["reason"] = progress == null ? Status.Reason : (progress.Reason ?? string.Empty);
                properties["problem"] = mWindowLastProblem ?? string.Empty;
                properties["archivePath"] = mFs.RootPath;
                properties["archiveShape"] = mArchiveShape ?? string.Empty;
                properties["statMode"] = mFs.StatMode;
                properties["directStatFailure"] = mFs.DirectStatFailure;
                properties["agentListing"] = mFs.ListingsAreCheap ? "on" : "off";
                properties["agentProblem"] = mFs.AgentProblem;
                properties["agentStampMismatch"] = mFs.AgentStampMismatch;
                properties["progress"] = progress == null ? string.Empty : progress.Describe();
                properties["bucketProblem"] = progress == null ? string.Empty : SafeText(progress.BucketProblem, 400);
                // Timestamps use the round-trip "O" format; a missing timestamp becomes an empty
                // string rather than a placeholder date.
                properties["lastParkedRetryUtc"] = progress == null || progress.LastParkedRetryUtc == null ? string.Empty :
                    progress.LastParkedRetryUtc.Value.ToString("O", CultureInfo.InvariantCulture);
                properties["laneLastRanUtc"] = progress == null || progress.LaneLastRanUtc == null ? string.Empty :
                    progress.LaneLastRanUtc.Value.ToString("O", CultureInfo.InvariantCulture);
                // A default DateTime means no live floor has been set yet. The floor is local
                // time, written without an offset.
                properties["liveFloorLocal"] = progress == null || progress.LiveFloorLocal == default ? string.Empty :
                    progress.LiveFloorLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                // -1 marks a count as unknown when no progress exists. Waiting is live plus
                // history, and parked is acquisitions parked plus files parked.
                var metrics = LORVIDEX.Core.Diagnostics.IntakeHeartbeat.CreateMetrics(passMs,
                    progress == null ? -1 : progress.LiveWaiting + progress.HistoryWaiting,
                    progress == null ? -1 : progress.Handed,
                    progress == null ? -1 : progress.Parked + progress.FilesParked, progress == null ? -1 : progress.FilesKnown);
                // The detailed engine metrics are added only when there is progress; otherwise the
                // heartbeat carries only the summary counts from CreateMetrics.
                if (progress != null)
                {
                    metrics["buckets"] = progress.Buckets;
                    metrics["catalogRows"] = progress.FilesKnown;
                    metrics["catalogPending"] = progress.HeadersPending;
                    metrics["headersRetrying"] = progress.HeadersRetrying;
                    metrics["filesParked"] = progress.FilesParked;
                    metrics["parkedTotal"] = progress.ParkedTotal;
                    metrics["bucketsFailing"] = progress.BucketsFailing;
                    metrics["owed"] = OwedCount;
                    metrics["cloudFactsUnusableUploads"] = progress.Counters == null ? 0 : progress.Counters.CloudFactsUnusableUploads;
                    metrics["clockSuspectAppearances"] = progress.ClockSuspectAppearances;
                    metrics["outsideWindow"] = progress.OutsideWindow;
                    // Minutes since the lane last ran, rounded to one decimal: a run 90 seconds
                    // ago reports 1.5. A lane that has never run reports -1.
                    metrics["laneLastRanAgoMin"] = progress.LaneLastRanUtc.HasValue
                        ? Math.Round((DateTime.UtcNow - progress.LaneLastRanUtc.Value).TotalMinutes, 1) : -1d;
                    metrics["unlinkedAnalyses"] = progress.UnlinkedAnalyses;
                    metrics["patientsTotal"] = progress.PatientsTotal;
                    metrics["patientsDone"] = progress.PatientsDone;
                    metrics["acquisitions"] = progress.AcquisitionsTotal;
                    metrics["liveWaiting"] = progress.LiveWaiting;
                    metrics["historyWaiting"] = progress.HistoryWaiting;
                    metrics["handedLive"] = progress.HandedLive;
                    metrics["handedHistory"] = progress.HandedHistory;
                    metrics["cloudSkipped"] = progress.AlreadyInCloud;
                    metrics["nothingToUpload"] = progress.SkippedNothingToUpload;
                    metrics["acqParked"] = progress.Parked;
                    metrics["retryWaiting"] = progress.RetryWaiting;
                    metrics["held"] = progress.Held;
                    metrics["inFlight"] = progress.InFlight;
                    metrics["walkPosition"] = progress.WalkPosition;
                    metrics["walkCount"] = progress.WalkCount;
                    metrics["walkRound"] = progress.WalkRound;
                    metrics["engineTicks"] = progress.Ticks;
                    metrics["lastTickMs"] = progress.LastTickMs;
                    metrics["maxTickMs"] = progress.MaxTickMs;
                    metrics["avgTickMs"] = progress.AverageTickMs;
                    metrics["bytesReadTotal"] = progress.BytesReadTotal;
                    metrics["headerReadsTotal"] = progress.HeaderReadsTotal;
                }
                // Comes from the cadence claim made under mTimerLock above.
                metrics["idleTicksSinceLast"] = sinceLast;
                // Each per-window counter is read and zeroed in one atomic Interlocked.Exchange,
                // so an increment from another thread lands either in this heartbeat or in the
                // next one. These resets happen only when a heartbeat is actually written, so each
                // window covers the time since the last written heartbeat.
                metrics["windowTicks"] = Interlocked.Exchange(ref mWindowTicks, 0);
                metrics["bucketsRelisted"] = Interlocked.Exchange(ref mWindowBucketsRelisted, 0);
                metrics["headerReads"] = Interlocked.Exchange(ref mWindowHeaderReads, 0);
                metrics["windowCloudSkipped"] = Interlocked.Exchange(ref mWindowCloudSkipped, 0);
                metrics["windowCloudChecks"] = Interlocked.Exchange(ref mWindowCloudChecks, 0);
                metrics["cloudLookupsSkipped"] = Interlocked.Exchange(ref mWindowCloudLookupsSkipped, 0);
                metrics["emittedLive"] = Interlocked.Exchange(ref mWindowEmittedLive, 0);
                metrics["emittedHistory"] = Interlocked.Exchange(ref mWindowEmittedHistory, 0);
                metrics["emittedFollowUp"] = Interlocked.Exchange(ref mWindowEmittedFollowUp, 0);
                metrics["windowHistoryHanded"] = Interlocked.Exchange(ref mWindowHistoryHanded, 0);
                metrics["windowMaxTickMs"] = Interlocked.Exchange(ref mWindowMaxTickMs, 0);
                // The last problem text was already copied into the properties above, so it is
                // cleared for the next window.
                mWindowLastProblem = string.Empty;
                // Cumulative counters are read with Interlocked.Read, which gives an atomic 64-bit
                // read, and they are not reset.
                metrics["acqHanded"] = Interlocked.Read(ref mAcquisitionsHanded);
                metrics["acqHandedLive"] = Interlocked.Read(ref mAcquisitionsHandedLive);
                metrics["acqHandedHistory"] = Interlocked.Read(ref mAcquisitionsHandedHistory);
                metrics["followUpsHanded"] = Interlocked.Read(ref mFollowUpsHanded);
                metrics["followUpsDeferred"] = Interlocked.Read(ref mFollowUpsDeferred);
                metrics["acqFailed"] = Interlocked.Read(ref mAcquisitionsFailed);
                metrics["acqHeld"] = Interlocked.Read(ref mAcquisitionsHeld);
                metrics["acqGone"] = Interlocked.Read(ref mAcquisitionsGone);
                metrics["acqInterrupted"] = Interlocked.Read(ref mAcquisitionsInterrupted);
                metrics["filesStaged"] = Interlocked.Read(ref mFilesStaged);
                metrics["filesAlreadyInWorking"] = Interlocked.Read(ref mFilesAlreadyInWorking);
                metrics["filesNotConverted"] = Interlocked.Read(ref mFilesNotConverted);
                metrics["sidecarsKept"] = Interlocked.Read(ref mSidecarsKept);
                metrics["bytesStaged"] = Interlocked.Read(ref mBytesStaged);
                metrics["waitingInSaveLane"] = Volatile.Read(ref mLastWaitingInSaveLane);
                var store = mStore;
                // -1 means the state store is not open.
                metrics["stateBytes"] = store == null ? -1 : store.TotalBytes();
                // The filesystem, cloud, numbers and step collaborators each add their own keys to
                // the same dictionary; a later writer overwrites an earlier key of the same name.
                mFs.AppendMetrics(metrics);
                mCloud.AppendMetrics(metrics);
                AppendNumbersMetrics(metrics);
                mSteps.AppendAndReset(metrics);
                // Memory metrics are added last, so they replace any key of the same name.
                foreach (var memoryMetric in App.ReadMemoryMetrics(null))
                    metrics[memoryMetric.Key] = memoryMetric.Value;
                // All of the above goes out as a single "CirrusPoll" event.
                App.LogTelemetry("CirrusPoll", null, properties, metrics);
            }
            catch { }
        }
        /// <summary>
        /// Follows the history transfer of the current backfill window and records its start,
        /// its snapshots while it runs and its completion. A completed transfer only refreshes
        /// its shelf copy when that is due.
        /// </summary>
        private void TrackTransfer(CirrusProgress progress)
        {
            // A failure here is recorded as a stage carrying only the exception type name, and the
            // pass goes on.
            try
            {
                // An unknown or empty setting counts as "today", as NormalizeWindow returns it.
                string window = NormalizeWindow(App.aCirrusBackfillWindow);
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // With backfill off, the tracker is told so and nothing else is tracked.
                if (string.Equals(window, "off", StringComparison.OrdinalIgnoreCase))
                {
                    mTransfer.NoteOff(now);
                    return;
                }
                // Progress that was computed for a different window than the current setting is
                // ignored; for example, a pass that ran under "7d" while the setting is now "30d"
                // records nothing.
                if (progress == null || !string.Equals(progress.TransferWindow, window, StringComparison.OrdinalIgnoreCase))
                    return;
                // The scope combines the window with the archive root, so changing either one
                // counts as a different transfer.
                string scope = LORVIDEX.Core.Transfers.HistoryTransferTracker.ScopeOf(window, new[] { mFs.RootPath });
                bool effectiveChange = mTransfer.WouldStart(scope);
                // With nothing new to start and nothing running, the only work is to refresh the
                // shelf copy of a completed transfer when that is due. shelfOnly is true, so no
                // event is logged.
                if (!effectiveChange && !mTransfer.IsRunning)
                {
                    if (mTransfer.CompletedUtcTicks > 0 &&
                        HistoryTransferHost.ShelfRefreshDue("Cirrus", now))
                        EmitTransfer("complete", progress, window, mTransfer.CompletedUtcTicks, now, true);
                    return;
                }
                // Settled needs both no new scope and progress that CirrusTransferRecord judges
                // settled.
                bool settled = !effectiveChange && CirrusTransferRecord.IsSettled(progress);
                // mTransferSettledSinceUtcTicks keeps the moment settling began. Any unsettled
                // pass resets it to 0, so the hold starts over.
                if (!settled)
                    mTransferSettledSinceUtcTicks = 0L;
                else if (mTransferSettledSinceUtcTicks == 0L)
                    mTransferSettledSinceUtcTicks = now;
                // The tracker is told the transfer is finished only once it has stayed settled for
                // TransferSettleHold: settled from tick T with hold H, this argument first becomes
                // true at T+H.
                var step = mTransfer.Observe(scope, progress.TransferCame, progress.TransferEarliestHandedUtcTicks,
                    settled && !(now - mTransferSettledSinceUtcTicks < TransferSettleHold.Ticks), now);
                if (step == LORVIDEX.Core.Transfers.HistoryTransferTracker.Step.Started)
                {
                    // On start, the snapshot clock is stamped with TryBegin's third argument set
                    // to true. The snapshot branch below emits only when TryBegin returns true.
                    LORVIDEX.Core.Diagnostics.IntakeHeartbeat.TryBegin(ref mLastTransferSnapshotUtcTicks, now, true);
                    // A started record has no end time, so 0 is passed.
                    EmitTransfer("started", progress, window, 0, now);
                }
                else if (step == LORVIDEX.Core.Transfers.HistoryTransferTracker.Step.Completed)
                    EmitTransfer("complete", progress, window, now, now);
                else if (mTransfer.IsRunning && progress.TransferListed > 0 &&
                    LORVIDEX.Core.Diagnostics.IntakeHeartbeat.TryBegin(ref mLastTransferSnapshotUtcTicks, now, false))
                    EmitTransfer("snapshot", progress, window, 0, now);
            }
            catch (Exception ex)
            {
                // The stage task is discarded; the method never awaits it.
                _ = RecordStageAsync("cirrus-transfer-record-failed", ex.GetType().Name);
            }
        }
        private void EmitTransfer(string state, CirrusProgress progress, string window, long endedUtcTicks,
            long nowUtcTicks, bool shelfOnly = false)
        {
            // The record starts from the progress counts, and the tracker's and host's own values
            // are then stamped onto it.
            var record = CirrusTransferRecord.Build(progress);
            record.State = state;
            record.Window = window;
            record.Order = HistoryTransferHost.OrderWord;
            record.Source = "DATAFILES";
            record.Adopted = mTransfer.Adopted;
            record.StartedUtcTicks = mTransfer.StartedUtcTicks;
            record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = mTransfer.CameAtStart;
            // The record is always shelved, even when it is not logged.
            HistoryTransferHost.Shelve(record);
            // Shelf refreshes of an already completed transfer stop here, so they never repeat the
            // event or the stage.
            if (shelfOnly)
                return;
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            // Records marked as sent once also ask for telemetry to be sent soon, rather than
            // waiting for the next regular send.
            if (record.IsSentOnce)
                App.SendTelemetrySoon();
            _ = RecordStageAsync("cirrus-transfer", record.ToStageDetail());
        }
        /// <summary>
        /// The stage is recorded only when TryClaimProblemTelemetry grants its name; otherwise an
        /// already completed task is returned and nothing is recorded.
        /// </summary>
        private Task RecordThrottledStageAsync(string stage, string detail)
        {
            if (!TryClaimProblemTelemetry(stage))
                return Task.CompletedTask;
            return RecordStageAsync(stage, detail);
        }
        /// <summary>
        /// The first call for a kind always passes. A later call passes only once
        /// ProblemTelemetryThrottle has elapsed since the last call that passed, and a call that is
        /// refused does not move that time. With a one-hour throttle, calls at 0, 30 and 61 minutes
        /// give true, false, true. The dictionary itself is the lock object.
        /// </summary>
        private bool TryClaimProblemTelemetry(string kind)
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mLastProblemTelemetryUtcTicks)
            {
                if (mLastProblemTelemetryUtcTicks.TryGetValue(kind, out var last) &&
                    now - last < ProblemTelemetryThrottle.Ticks)
                    return false;
                mLastProblemTelemetryUtcTicks[kind] = now;
                return true;
            }
        }
        /// <summary>The five windows name DATAFILES only. Anything else is "today", fail closed.</summary>
        internal static string NormalizeWindow(string value)
        {
            // Case and surrounding spaces are ignored, so " 7D " gives "7d". Null, empty and any
            // other value, such as "14d", give "today".
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "off":
                    return "off";
                case "7d":
                    return "7d";
                case "30d":
                    return "30d";
                case "all":
                    return "all";
                default:
                    return "today";
            }
        }
        /// <summary>
        /// A stable stage verb for each failure kind, so a dashboard can count folder outages apart from access problems.
        /// </summary>
        private static string StateFor(CirrusIoFailureKind kind)
        {
            // NotAnswering and Gone share one state. Every kind not listed here counts as folder
            // unreachable.
            switch (kind)
            {
                case CirrusIoFailureKind.NotAnswering:
                case CirrusIoFailureKind.Gone:
                    return StateShareNotAnswering;
                case CirrusIoFailureKind.NotAllowed:
                    return StateAccessDenied;
                default:
                    return StateFolderUnreachable;
            }
        }
        /// <summary>
        /// Uses the same grouping as StateFor, so each state word pairs with one stage name.
        /// </summary>
        private static string StageFor(CirrusIoFailureKind kind)
        {
            switch (kind)
            {
                case CirrusIoFailureKind.NotAnswering:
                case CirrusIoFailureKind.Gone:
                    return "cirrus-share-not-answering";
                case CirrusIoFailureKind.NotAllowed:
                    return "cirrus-access-denied";
                default:
                    return "cirrus-folder-unreachable";
            }
        }
        /// <summary>The failure kind a health state belongs to. Anything unclassified is unreachable.</summary>
        private static CirrusIoFailureKind KindFor(CirrusHealthState state)
        {
            // ShareNotAnswering maps to Gone, which StateFor and StageFor treat like NotAnswering.
            // CannotSave maps to Other, which those two methods send to their unreachable default.
            switch (state)
            {
                case CirrusHealthState.NotAllowed: return CirrusIoFailureKind.NotAllowed;
                case CirrusHealthState.ShareNotAnswering: return CirrusIoFailureKind.Gone;
                case CirrusHealthState.CannotSave: return CirrusIoFailureKind.Other;
                default: return CirrusIoFailureKind.Unreachable;
            }
        }
        /// <summary>
        /// Equal reasons are grouped, with null counted as empty, and repeats get a count: ["a",
        /// "b", "a"] gives "a x2; b". LINQ grouping keeps first-appearance order, and only the
        /// first five distinct reasons are kept.
        /// </summary>
        private static string Summarize(List<string> reasons)
        {
            if (reasons == null || reasons.Count == 0)
                return string.Empty;
            return string.Join("; ", reasons
                .GroupBy(r => r ?? string.Empty)
                .Select(g => g.Count() > 1 ? g.Key + " x" + g.Count().ToString(CultureInfo.InvariantCulture) : g.Key)
                .Take(5));
        }
        /// <summary>
        /// Null or empty names become "file.dcm", and each invalid file-name character becomes '_'.
        /// A name longer than 80 characters keeps its last 80 characters, which keeps the
        /// extension: a 100-character name keeps characters 20 through 99.
        /// </summary>
        private static string SafeLocalName(string name)
        {
            string result = string.IsNullOrEmpty(name) ? "file.dcm" : name;
            foreach (char c in Path.GetInvalidFileNameChars())
                result = result.Replace(c, '_');
            return result.Length <= 80 ? result : result.Substring(result.Length - 80);
        }
        /// <summary>
        /// Returns the first 8 bytes of the SHA-256 of the UTF-8 text as 16 lowercase hex
        /// characters. Null is hashed the same as an empty string.
        /// </summary>
        private static string Hex16(string value)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Blank input gives an empty string. Line breaks become spaces and the text is trimmed;
        /// longer text is cut and "..." is appended, so the result can be up to maximumLength + 3
        /// characters. A 405-character value with limit 400 gives 403 characters.
        /// </summary>
        private static string SafeText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            string result = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return result.Length <= maximumLength ? result : result.Substring(0, maximumLength) + "...";
        }
        /// <summary>
        /// An answer that means the cloud refused what the device sent, rather than that the cloud was down.
        /// 4xx covers validation, ownership and forbidden, none of which a repeat answers. 401, 408 and
        /// 429 are circumstances a repeat can clear, and a 5xx is the cloud's own problem: those stay on the ordinary
        /// retry schedule rather than being set aside on one answer.
        /// </summary>
        private static bool IsPictureRefusal(int? status)
        {
            // For example, 400, 403 and 404 count as refusals; 401, 408, 429, 500 and null do not.
            return status.HasValue && status.Value >= 400 && status.Value < 500
                && status.Value != 401 && status.Value != 408 && status.Value != 429;
        }
        /// <summary>Whether the numbers list is holding back because the server has not caught up with its own schema. False while the server has the column or the lane has not met it.</summary>
        public bool NumbersWaitingForServer => Volatile.Read(ref mNumbersServerNotReady) != 0;
        /// <summary>
        /// Everything the eye loop needs about one eye whose map was written, taken while that item is still whole. Null, with
        /// the reason, when the map analysis did not parse or the block could not be built that pass: the picture is uploaded
        /// either way, so a numbers defect never holds it back, and the block is rebuilt on the next visit if the parts
        /// arrive later.
        /// </summary>
        private static PendingNumbers BuildPendingNumbers(LORVIDEX.Dicom.Zenlelio.CirrusPachymetryMapResult result, CirrusWorkFile source,
            List<WrittenOutput> mapsOfThisAnalysis, ItemRun run)
        {
            // Any exception becomes a "build <type>" problem on the run and a null result, so
            // building the numbers never throws into the eye loop.
            try
            {
                var maps = mapsOfThisAnalysis;
                // Map kinds are matched case-insensitively, and the first match of each kind wins.
                // The epithelial map is optional.
                var corneal = maps.FirstOrDefault(m => string.Equals(m.Kind, "pachy-corneal", StringComparison.OrdinalIgnoreCase));
                var epithelial = maps.FirstOrDefault(m => string.Equals(m.Kind, "pachy-epithelial", StringComparison.OrdinalIgnoreCase));
                // The block needs a corneal map that has a SOP instance UID, plus a parsed
                // analysis; without them nothing is queued for this eye.
                if (corneal == null || string.IsNullOrEmpty(corneal.SopInstanceUid) || result.Analysis == null)
                {
                    run.PachyNumbersProblem = "no corneal map";
                    return null;
                }
                // The note can be set even when the build succeeds; it then becomes a warning
                // rather than a problem.
                if (!LORVIDEX.Core.Zenlelio.CirrusPachymetryMeasurements.TryBuildBlock(result.Analysis, result.Facts,
                    source == null ? null : source.Name, NumbersAppVersion(), DateTime.UtcNow, out var document, out string note))
                {
                    run.PachyNumbersProblem = note;
                    return null;
                }
                string json = LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson.Serialize(document);
                // An oversized block is dropped, with its byte count given in the problem text.
                if (!LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson.FitsSizeLimit(json))
                {
                    run.PachyNumbersProblem = "block is " + LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson.CountBytes(json)
                        .ToString(CultureInfo.InvariantCulture) + " bytes, over the limit";
                    return null;
                }
                // A note from a successful build is kept, shortened to 200 characters.
                if (note != null)
                    run.PachyNumbersNote = SafeText(note, 200);
                var analysis = result.Analysis;
                // The corneal map's SOP UID is the entry's key: the ledger and the identity
                // dictionary both look rows up by MapSop.
                return new PendingNumbers
                {
                    Entry = new LORVIDEX.Core.Zenlelio.CirrusNumbersEntry
                    {
                        MapSop = corneal.SopInstanceUid,
                        OtherMapSop = epithelial == null ? null : epithelial.SopInstanceUid,
                        WorkingName = corneal.WorkingName,
                        Eye = document.Exam == null ? null : document.Exam.Eye,
                        ScanLocal = document.Exam == null ? null : document.Exam.ExamTime,
                        AnalysisBucket = source == null ? null : source.Bucket,
                        AnalysisName = source == null ? null : source.Name,
                        Json = json
                    },
                    // The patient fields come from the same machine read as the numbers, and are kept only until the
                    // identity envelope is sent.
                    Identity = new LORVIDEX.Core.Zenlelio.CirrusPatientIdentity(analysis.PatientId, analysis.PatientName,
                        analysis.PatientBirthDate, analysis.PatientSex)
                };
            }
            catch (Exception ex)
            {
                run.PachyNumbersProblem = "build " + ex.GetType().Name;
                return null;
            }
        }
        /// <summary>Queues the eyes of an item for the numbers lane's next pass.</summary>
        private void QueuePachymetryNumbers(ItemRun run)
        {
            // An item with no eyes leaves the ledger untouched and does not save it.
            if (run.PachyNumbers.Count == 0)
                return;
            try
            {
                DateTime now = DateTime.UtcNow;
                int droppedAtCapBefore;
                // The ledger is loaded lazily and is used only under mNumbersLock.
                lock (mNumbersLock)
                {
                    var ledger = EnsureNumbersLedgerLocked();
                    // The cap counter is read before and after the adds. The difference is the
                    // number of rows dropped by this call: 12 before and 15 after means 3.
                    droppedAtCapBefore = ledger.DroppedPendingAtCap;
                    foreach (var pending in run.PachyNumbers)
                    {
                        // Only adds that the ledger reports as true are counted as queued for this
                        // item.
                        if (ledger.Add(pending.Entry, now))
                            run.PachyNumbersQueued++;
                        // The patient identity is kept in memory only while the row is still
                        // Pending, keyed by the same map SOP.
                        if (ledger.TryGet(pending.Entry.MapSop, out var current) &&
                            current.State == LORVIDEX.Core.Zenlelio.CirrusNumbersState.Pending)
                            mNumbersIdentity[pending.Entry.MapSop] = pending.Identity;
                    }
                    // The ledger is saved once, after every eye has been added.
                    ledger.Save();
                    droppedAtCapBefore = ledger.DroppedPendingAtCap - droppedAtCapBefore;
                }
                // The item's queued count is added to the connector-wide total outside the lock.
                Interlocked.Add(ref mNumbersQueued, run.PachyNumbersQueued);
                // The cap warning is throttled per stage name; the 5000 in the text is written
                // into the message itself.
                if (droppedAtCapBefore > 0)
                    _ = RecordThrottledStageAsync("cirrus-pachy-numbers-cap",
                        "The pachymetry numbers list is full (" + 5000.ToString(CultureInfo.InvariantCulture)
                        + " rows): the oldest waiting blocks were dropped, count="
                        + droppedAtCapBefore.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // A queueing failure is recorded on the run and not thrown.
                run.PachyNumbersProblem = "queue " + ex.GetType().Name;
            }
        }
        /// <summary>
        /// Callers must hold mNumbersLock. The first call creates the ledger over a new store
        /// adapter and loads it; later calls return the same instance.
        /// </summary>
        private CirrusPachymetryNumbersLedger EnsureNumbersLedgerLocked()
        {
            if (mNumbers == null)
            {
                mNumbers = new CirrusPachymetryNumbersLedger(new CirrusStateStoreAdapter());
                LoadNumbersLedgerLocked();
            }
            return mNumbers;
        }
        /// <summary>
        /// There are two outcomes. An unreadable list gets a throttled stage. A list that was read
        /// with a problem gets an unthrottled stage plus a DeviceMeasurementsLedger event.
        /// </summary>
        private void LoadNumbersLedgerLocked()
        {
            mNumbers.Load();
            if (mNumbers.ReadFailed)
            {
                _ = RecordThrottledStageAsync("cirrus-pachy-numbers-ledger",
                    "The pachymetry numbers list could not be read (" + mNumbers.LoadProblem
                    + "); it stays on disk as it is and is read again on the next pass.");
                return;
            }
            if (mNumbers.LoadProblem != null)
            {
                _ = RecordStageAsync("cirrus-pachy-numbers-ledger",
                    "The pachymetry numbers list did not read cleanly (" + mNumbers.LoadProblem +
                    "); what could not be read is left out and the old text is kept as cirrus-pachymetry-numbers.broken.");
                App.LogTelemetry("DeviceMeasurementsLedger", null, new Dictionary<string, string>
                {
                    ["connector"] = ConnectorName,
                    ["problem"] = SafeText(mNumbers.LoadProblem, 120)
                }, null);
            }
        }
        /// <summary>The numbers lane's half of a pass: claims the lane and hands it to the thread pool.</summary>
        private void StartPachymetryNumbersLane(int generation, CancellationToken ct)
        {
            // Any exception during the claim lands in the catch below, which releases the
            // in-flight flag.
            try
            {
                // Spaced out, so a long list is not re-sent every pass.
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // The lane is skipped when its next allowed time has not come or the pass is
                // cancelled.
                if (now < Interlocked.Read(ref mNumbersNextLaneUtcTicks) || ct.IsCancellationRequested)
                    return;
                // Sending needs auto-save on, a working folder and an authenticated storage
                // session.
                if (!App.aAutoSave || App.aWorkingFolder == null || !StorageMgr.CheckIfAuthenticated())
                    return;
                // CompareExchange from 0 to 1 lets only one lane run at a time; a lane still
                // running keeps later passes out.
                if (Interlocked.CompareExchange(ref mNumbersLaneInFlight, 1, 0) != 0)
                    return;
                // The gap is set when the lane is claimed, so a lane on a broken disk paces itself like any other.
                Interlocked.Exchange(ref mNumbersNextLaneUtcTicks, now + NumbersLaneSpacing.Ticks);
                // The lane runs on the thread pool and is not awaited. Its finally block sets the
                // in-flight flag back to 0.
                _ = Task.Run(() => RunPachymetryNumbersLaneAsync(generation, ct));
            }
            catch
            {
                Interlocked.Exchange(ref mNumbersLaneInFlight, 0);   // a failed start may not hold the lane shut for good
            }
        }
        private async Task RunPachymetryNumbersLaneAsync(int generation, CancellationToken ct)
        {
            try
            {
                // Once set, this stops the loop for the rest of this pass.
                bool stopSendingNumbers = false;
                CirrusPachymetryNumbersLedger.Row[] rows;
                lock (mNumbersLock)
                    rows = EnsureNumbersLedgerLocked().Due(DateTime.UtcNow).ToArray();
                // At most NumbersLaneCapPerPass rows are sent per pass, and the rest wait for
                // later passes.
                for (int i = 0; i < rows.Length && i < NumbersLaneCapPerPass; i++)
                {
                    // The loop stops when the pass is cancelled or a newer run generation has
                    // started.
                    if (ct.IsCancellationRequested || generation != Volatile.Read(ref mRunGeneration))
                        break;
                    LORVIDEX.Core.Zenlelio.CirrusNumbersEntry row;
                    LORVIDEX.Core.Zenlelio.CirrusPatientIdentity identity;
                    lock (mNumbersLock)
                    {
                        // A row that has left the ledger since the snapshot was taken is skipped.
                        if (!EnsureNumbersLedgerLocked().TryGet(rows[i].MapSop, out row))
                            continue;
                        // Never mutate the stored ledger row: the sender reads a copy.
                        row = Copy(row);
                        // A missing identity leaves identity null, so only the block is sent.
                        mNumbersIdentity.TryGetValue(row.MapSop, out identity);
                    }
                    // The send is awaited without the lock held.
                    var attempt = await TrySendNumbersAsync(row, identity, ct).ConfigureAwait(false);
                    // A refusal caused by the missing scan-date column ends this pass. The stage
                    // is recorded only when the server-not-ready flag first goes from 0 to 1.
                    if (attempt.Result == LORVIDEX.Core.Zenlelio.CirrusNumbersStore.Result.Refused && !stopSendingNumbers &&
                        LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson.IsScanDateColumnRefusal(attempt.Detail))
                    {
                        // Stays off for this pass only.
                        stopSendingNumbers = true;
                        if (!NumbersWaitingForServer)
                        {
                            Interlocked.Exchange(ref mNumbersServerNotReady, 1);
                            _ = RecordStageAsync("cirrus-pachy-numbers-waiting",
                                "The cloud server has no scan-date column yet; the rows stay queued until it deploys, then send with no action here.");
                        }
                        break;
                    }
                }
                // After the loop, the ledger counts are read under the lock to choose the notice.
                bool refused = false, parked = false;
                lock (mNumbersLock)
                {
                    var ledger = EnsureNumbersLedgerLocked();
                    refused = ledger.RefusedCount > 0;
                    parked = ledger.HistoricalAwaitingEntryCount > 0;
                }
                // A notice is recorded only when rows are awaiting entry; refusals change only its
                // wording. Both wordings share one throttled stage name.
                if (parked)
                    _ = RecordThrottledStageAsync("cirrus-pachy-numbers-parked",
                        refused ? "Some pachymetry numbers blocks were refused by the cloud. They are set aside; everything else still sends."
                                : "Pachymetry numbers are backing off: the cloud has not taken them in this pass. They are retried on a pace.");
            }
            catch (Exception ex)
            {
                // A failed lane rides its own stage; numbers work never moves the main lane's failure streak.
                _ = RecordStageAsync("cirrus-pachy-numbers-lane-failed",
                    ex.GetType().Name + " hr=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) + ". " + FailureDetail(ex));
            }
            finally
            {
                // Releasing the flag in finally lets the next spaced pass claim the lane, whatever
                // happened in this run.
                Interlocked.Exchange(ref mNumbersLaneInFlight, 0);
            }
        }
        /// <summary>A copy of one eye's stored row, so a send works from the state it started with.</summary>
        private static LORVIDEX.Core.Zenlelio.CirrusNumbersEntry Copy(LORVIDEX.Core.Zenlelio.CirrusNumbersEntry e)
        {
            // Copies field by field. A field added to CirrusNumbersEntry must also be added here,
            // or the sender sees its default value.
            return new LORVIDEX.Core.Zenlelio.CirrusNumbersEntry
            {
                MapSop = e.MapSop, OtherMapSop = e.OtherMapSop, WorkingName = e.WorkingName, Eye = e.Eye,
                ScanLocal = e.ScanLocal, AnalysisBucket = e.AnalysisBucket, AnalysisName = e.AnalysisName,
                Json = e.Json, State = e.State, CreatedUtc = e.CreatedUtc, NextUtc = e.NextUtc,
                Tries = e.Tries, LastTryUtc = e.LastTryUtc,
                KeptIdRefusals = e.KeptIdRefusals, LookAgainUtc = e.LookAgainUtc,
                ImageId = e.ImageId, CloudPatientId = e.CloudPatientId,
                AnnotationId = e.AnnotationId, LastOutcome = e.LastOutcome, DoneUtc = e.DoneUtc
            };
        }
        /// <summary>One send of one row: sends its identity first if it still owes one, then its block. A failed identity send never consumes the block's retry.</summary>
        private async Task<NumbersAttempt> TrySendNumbersAsync(LORVIDEX.Core.Zenlelio.CirrusNumbersEntry entry,
            LORVIDEX.Core.Zenlelio.CirrusPatientIdentity identity, CancellationToken ct)
        {
            try
            {
                // With no open ledger database the row is left for later and nothing is sent.
                var store = PicturesLedgerHost.OpenExisting(() => mStore);
                if (store == null)
                    return new NumbersAttempt { Result = CirrusNumbersStore.Result.TryLater, Detail = "the ledger database is not open" };
                string customerId = null;
                // The customer id is read under the audit observation lock; a null id is passed on
                // as an empty string.
                lock (mAudit.ObservationLock)
                    customerId = mLastObservation.CustomerId;
                // The client and the numbers store are created for each send and disposed once it
                // ends.
                using (var client = Cirrus.CreateCloudClient("Settings"))
                {
                    using (var audit = new CirrusNumbersStore(client, store, customerId ?? "", App.aCIPHparms, 60))
                    {
                        // The identity is sent first. If it must wait, the block is not sent, so
                        // it keeps its retry. Any other identity result goes on to the block.
                        if (identity != null)
                        {
                            var idResult = await audit.SendPatientIdentityAsync(entry.MapSop, identity, ct).ConfigureAwait(false);
                            if (idResult == CirrusNumbersStore.Result.TryLater)
                                return new NumbersAttempt { Result = CirrusNumbersStore.Result.TryLater, Detail = audit.LastFailureDetail ?? "" };
                        }
                        var result = await audit.SendEntryAsync(entry, ct).ConfigureAwait(false);
                        return new NumbersAttempt { Result = result, Detail = audit.LastFailureDetail ?? "" };
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported as TryLater with its type and HResult, so the row
                // stays queued.
                return new NumbersAttempt { Result = LORVIDEX.Core.Zenlelio.CirrusNumbersStore.Result.TryLater, Detail = FailureDetail(ex) };
            }
        }
        /// <summary>
        /// Builds "exceptionType=&lt;name&gt;", adds " http=&lt;code&gt;" for ApiRequestException,
        /// then the HResult as 8 uppercase hex digits; a null exception gives an empty string.
        /// </summary>
        private static string FailureDetail(Exception ex)
        {
            if (ex == null)
                return string.Empty;
            string status = ex is ApiRequestException api ? " http=" + ((int)api.StatusCode).ToString(CultureInfo.InvariantCulture) : string.Empty;
            return "exceptionType=" + ex.GetType().Name + status + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
