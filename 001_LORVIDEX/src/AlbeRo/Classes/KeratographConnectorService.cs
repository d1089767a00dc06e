/*
 * Builds the ordered list of printout-folder files to examine, parks printouts and screen images
 * with a recheck time, and reports transfer progress and connector health. SelectPrintFolderFiles
 * puts the PDFs picked by ChooseListed first, then screen images newest first with a soft cap of
 * 200, then at most 20 names that look like screen names but do not parse. Per-file state lives in
 * mPrintouts, mScreenIdentities and mSentScreenFiles, and the seen ledger shows which screens were
 * already sent. The async hold helpers all end in HoldPrintoutAsync, which stamps State and
 * NextTryUtcTicks and reports Skipped. Health and throttled stage fields are changed under
 * mStateLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// True only for the five states listed; every other state, Sent included, gives false.
        /// </summary>
        private static bool IsHeld(LORVIDEX.Core.Oculus.KeratographPrintoutState state)
        {
            return state == LORVIDEX.Core.Oculus.KeratographPrintoutState.NoExam
                || state == LORVIDEX.Core.Oculus.KeratographPrintoutState.NotAPdf
                || state == LORVIDEX.Core.Oculus.KeratographPrintoutState.Ambiguous
                || state == LORVIDEX.Core.Oculus.KeratographPrintoutState.NameNotRead
                || state == LORVIDEX.Core.Oculus.KeratographPrintoutState.ExamHeld;
        }

        /// <summary>
        /// Stores the file's UTC creation ticks under its name. SelectPrintFolderFiles reads the
        /// same expression back, so this exact file counts as already sent even when no ledger row
        /// matches it. Nothing is stored for non-screen or non-ImageNet looks, or for a null file
        /// or name.
        /// </summary>
        private void RememberSentScreen(string fileName,
                                        PrintoutLook look,
                                        Windows.Storage.StorageFile file)
        {
            if (look.IsScreen && look.IsImageNet && file != null && fileName != null)
                mSentScreenFiles[fileName] = file.DateCreated.UtcDateTime.Ticks;
        }

        /// <summary>
        /// Path.GetExtension keeps the leading dot, so "scan.PDF" yields ".PDF", and the comparison
        /// ignores case.
        /// </summary>
        private static bool IsPdfName(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName), PrintoutStageSuffix,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Also publishes the folder's PDF count, the number of screens dropped by the cap, and the
        /// number listed, using Volatile.Write.
        /// </summary>
        private List<Windows.Storage.StorageFile> SelectPrintFolderFiles(
            IReadOnlyList<Windows.Storage.StorageFile> files,
            HashSet<string> previousNames,
            bool newestFirst)
        {
            List<Windows.Storage.StorageFile> allPdfs = files
                .Where(file => IsPdfName(file.Name))
                .ToList();
            // ChooseListed returns indexes into allPdfs. Creation ticks are passed only when
            // newestFirst is false. The predicate trusts IsOnItsWay for a tracked name. An
            // untracked name passes only when a previous listing exists, the name was not in it,
            // and it is not in mPrintoutFirstNames, so with previousNames null it always fails.
            List<Windows.Storage.StorageFile> pdfs = LORVIDEX.Core.Oculus.KeratographPrintouts.ChooseListed(
                    allPdfs.Select(file => file.Name).ToList(),
                    newestFirst ? null : allPdfs.Select(file => file.DateCreated.UtcTicks).ToList(),
                    previousNames,
                    name =>
                    {
                        PrintoutLook known;
                        return mPrintouts.TryGetValue(name, out known)
                            ? IsOnItsWay(known)
                            : previousNames != null
                              && !previousNames.Contains(name)
                              && !mPrintoutFirstNames.Contains(name);
                    },
                    500)
                .Select(index => allPdfs[index])
                .ToList();
            // Counts every PDF in the folder, not only the chosen ones.
            Volatile.Write(ref mPrintoutsInFolder, allPdfs.Count);

            var screens = new List<KeyValuePair<long, Windows.Storage.StorageFile>>();
            var unparsed = new List<Windows.Storage.StorageFile>();
            foreach (Windows.Storage.StorageFile file in files)
            {
                if (IsPdfName(file.Name))
                    continue;
                // A parsed screen sorts by the later of its exam date and its local creation time.
                // An exam at 09:00 copied at 10:30 sorts as 10:30, so a late copy of an old exam
                // still lands near the top.
                LORVIDEX.Core.Oculus.KeratographScreenName screen = default;
                if (LORVIDEX.Core.Oculus.KeratographScreenName.TryParse(file.Name, out screen))
                {
                    long created = file.DateCreated.LocalDateTime.Ticks;
                    screens.Add(new KeyValuePair<long, Windows.Storage.StorageFile>(
                        Math.Max(screen.ExamDate.Ticks, created), file));
                }
                else if (LORVIDEX.Core.Oculus.KeratographScreenName.LooksLikeOne(file.Name)
                         && unparsed.Count < 20)
                {
                    unparsed.Add(file);
                }
            }

            // Maps each sent identity to the newest LastWriteUtcTicks among ledger rows that carry
            // it. Rows whose key gives no identity are ignored, and duplicates keep the larger
            // tick value.
            var sentWrites = new Dictionary<string, long>(StringComparer.Ordinal);
            if (mLedger != null)
            {
                foreach (LORVIDEX.Core.OptosLocal.OptosLocalSeenLedgerRow row in mLedger.Rows)
                {
                    string identity = LORVIDEX.Core.Oculus.KeratographScreens.SentIdentityOfKey(row.FileName);
                    if (identity == null)
                        continue;
                    long known;
                    if (!sentWrites.TryGetValue(identity, out known) || row.LastWriteUtcTicks > known)
                        sentWrites[identity] = row.LastWriteUtcTicks;
                }
            }

            // Cache entries are dropped for any name that is no longer a parsed screen in this
            // listing. Each key set is copied with ToList before removal, so the dictionary is not
            // changed while it is being enumerated.
            var present = new HashSet<string>(screens.Select(p => p.Value.Name),
                StringComparer.OrdinalIgnoreCase);
            foreach (string name in mScreenIdentities.Keys.Where(name => !present.Contains(name)).ToList())
                mScreenIdentities.Remove(name);
            foreach (string name in mSentScreenFiles.Keys.Where(name => !present.Contains(name)).ToList())
                mSentScreenFiles.Remove(name);

            var listed = new List<Windows.Storage.StorageFile>();
            var alreadySent = new List<Windows.Storage.StorageFile>();
            int overCap = 0;
            // Newest sort key first. Equal keys are ordered by name, descending and ignoring case,
            // which keeps the order stable between polls.
            foreach (KeyValuePair<long, Windows.Storage.StorageFile> entry in screens
                         .OrderByDescending(p => p.Key)
                         .ThenByDescending(p => p.Value.Name, StringComparer.OrdinalIgnoreCase))
            {
                Windows.Storage.StorageFile file = entry.Value;
                string identity;
                // The identity is worked out once per file name and cached. Unparsed or
                // non-ImageNet screens get an empty identity, which skips the sent check below.
                if (!mScreenIdentities.TryGetValue(file.Name, out identity))
                {
                    LORVIDEX.Core.Oculus.KeratographScreenName screen = default;
                    identity = LORVIDEX.Core.Oculus.KeratographScreenName.TryParse(file.Name, out screen)
                               && screen.Source == LORVIDEX.Core.Oculus.KeratographScreenSource.ImageNet
                        ? LORVIDEX.Core.Oculus.KeratographScreens.SentIdentityOf(screen)
                        : string.Empty;
                    mScreenIdentities[file.Name] = identity;
                }

                long created = file.DateCreated.UtcDateTime.Ticks;
                if (identity.Length > 0)
                {
                    long sentWrite;
                    long sentAt;
                    // Already sent means a ledger write for the identity at or after this file's
                    // creation, or this very file recorded by RememberSentScreen. With creation
                    // 100 and ledger write 120 the file is already sent. With creation 130 it is a
                    // newer copy and goes through the normal path.
                    if ((sentWrites.TryGetValue(identity, out sentWrite) && created <= sentWrite)
                        || (mSentScreenFiles.TryGetValue(file.Name, out sentAt) && sentAt == created))
                    {
                        alreadySent.Add(file);
                        continue;
                    }
                }

                PrintoutLook look;
                // A tracked, in-scope screen not yet Sent is always listed, even past 200, so the
                // list can exceed the cap. Only inactive screens beyond 200 add to overCap.
                bool active = mPrintouts.TryGetValue(file.Name, out look)
                              && look.IsScreen && look.InScope
                              && look.State != LORVIDEX.Core.Oculus.KeratographPrintoutState.Sent;
                if (listed.Count < 200 || active)
                    listed.Add(file);
                else
                    overCap++;
            }

            // Already-sent screens only fill whatever room is left under 200, after all other
            // screens. They never add to overCap.
            foreach (Windows.Storage.StorageFile file in alreadySent)
            {
                if (listed.Count >= 200)
                    break;
                listed.Add(file);
            }

            Volatile.Write(ref mScreensOverCap, overCap);
            Volatile.Write(ref mScreensListed, listed.Count);
            // Order: chosen PDFs, then screens, then unparsed lookalikes.
            return pdfs.Concat(listed).Concat(unparsed).ToList();
        }

        private void ResetScreensIfWindowChanged()
        {
            // A null setting counts as empty, and it is trimmed and lowercased, so "  Week " and
            // "week" count as the same window.
            string seen = (App.aKeratographBackfillWindow ?? string.Empty)
                .Trim().ToLowerInvariant();
            if (string.Equals(seen, mPrintoutWindowSeen, StringComparison.Ordinal))
                return;
            mPrintoutWindowSeen = seen;
            // When the window changes, every out-of-scope screen gets NextTryUtcTicks 0, which
            // makes it due at once for a fresh scope check.
            foreach (PrintoutLook look in mPrintouts.Values.Where(
                         l => l.IsScreen && !l.InScope))
            {
                look.NextTryUtcTicks = 0;
            }
        }

        private Task<SendOutcome> HoldScreenAsync(
            PrintoutLook look, string fileName, LORVIDEX.Core.Oculus.KeratographScreenName screen,
            string reason, string why, string parkVerdict = null)
        {
            // Forgets the settle entry keyed by eye, device, embedded date and kind, so a later
            // look at this screen starts settling from scratch.
            mSettle.Forget(LORVIDEX.Core.Oculus.KeratographScreens.KeyOf(screen.Eye, screen.Device,
                screen.EmbeddedDate, screen.Kind));
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // The recheck is 5 hours ahead. For "held-complete" with HeldRunKilledAt still 0 it is
            // the shorter of 5 hours and the backfill window. A 2-hour window gives 2 hours and a
            // 12-hour window gives 5.
            long recheck = string.Equals(reason, "held-complete",
                StringComparison.OrdinalIgnoreCase) && look.HeldRunKilledAt == 0L
                ? Math.Min(
                    now + TimeSpan.FromHours(5).Ticks,
                    now + App.KeratographBackfillWindowDuration().Ticks)
                : now + TimeSpan.FromHours(5).Ticks;
            look.ScreenHeldReason = reason;
            // A null parkVerdict leaves the current Verdict as it is.
            if (parkVerdict != null)
                look.Verdict = parkVerdict;
            return HoldPrintoutAsync(
                look, fileName,
                LORVIDEX.Core.Oculus.KeratographPrintoutState.ExamHeld,
                TimeSpan.FromTicks(recheck - now),
                why);
        }

        private Task<SendOutcome> ParkHeldPrintoutAsync(
            PrintoutLook look, string fileName,
            LORVIDEX.Core.Oculus.KeratographPrintoutState state, string verdict, string why)
        {
            // Holds with PrintoutGaveUpRecheck as the delay, and adds a sentence to the reason
            // text.
            look.Verdict = verdict;
            return HoldPrintoutAsync(look, fileName, state, PrintoutGaveUpRecheck,
                why + " So it is not looked at again.");
        }

        private static void ParkSentPrintout(PrintoutLook look, string verdict,
                                             long size, long lastWrite, long now)
        {
            // long.MaxValue goes to ParkPrintout, and then size, last write and the current time
            // are kept as the watch baseline.
            ParkPrintout(look, verdict, long.MaxValue);
            look.WatchSize = size;
            look.WatchLastWriteUtcTicks = lastWrite;
            look.WatchedUtcTicks = now;
        }

        private Task<SendOutcome> HoldPrintoutAsync(
            PrintoutLook look, string fileName,
            LORVIDEX.Core.Oculus.KeratographPrintoutState state,
            TimeSpan recheck, string why)
        {
            // The next try is this moment plus recheck. HoldScreenAsync turns its absolute time
            // into a span, which is added again to a fresh UtcNow reading here.
            look.NextTryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + recheck.Ticks;
            look.State = state;
            // Keyed on "printout", the file name, the lowercased state name, the reason and the
            // watch time. The record is sent only when the Try call returns one.
            HeldRetryDedupRecord retryHeldPrintout = TryRecordHeldRetryDedupFirstSeen(
                "printout",
                fileName,
                state.ToString().ToLowerInvariant(),
                why ?? string.Empty,
                look.WatchedUtcTicks,
                DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            if (retryHeldPrintout != null)
                SendHeldRetryDedupRecord(retryHeldPrintout);
            // Finishes synchronously. Every hold reports Skipped to the caller.
            return Task.FromResult(SendOutcome.Skipped);
        }

        private Task<SendOutcome> HoldPrintoutContentAsync(
            PrintoutLook look, string fileName, string settleKey,
            long size, long lastWrite, string reason, string why)
        {
            mSettle.Forget(settleKey);
            // A new reason clears HeldTold so TellHeldOnceAsync will tell again. Repeating the
            // same reason keeps it quiet.
            if (!string.Equals(look.HeldReason, reason, StringComparison.Ordinal))
                look.HeldTold = false;
            look.HeldReason = reason;
            look.HeldSize = size;
            // A negative size also sets the stored last write to -1. For example, size -1 with any
            // lastWrite stores -1 and -1.
            look.HeldLastWriteUtcTicks = size >= 0 ? lastWrite : -1;
            return HoldPrintoutAsync(look, fileName,
                LORVIDEX.Core.Oculus.KeratographPrintoutState.ExamHeld,
                PrintoutGaveUpRecheck, why);
        }

        private async Task TellHeldOnceAsync(PrintoutLook look, string fileName, string why)
        {
            if (look.HeldTold)
                return;
            // The flag is set before the first await, so a call made after this point returns
            // early even while the first one is still running.
            look.HeldTold = true;

            bool armed = false;
            // The history work runs on the thread pool. EnqueueOnHold is called even when history
            // is not configured, but a stage is recorded only when it is.
            await Task.Run(() =>
            {
                var history = new HistorySend();
                armed = history.Configured;
                history.EnqueueOnHold(fileName, why);
            });

            if (armed)
                await RecordStageAsync("keratograph-printout-held",
                    fileName + " " + why);
        }

        private IEnumerable<LORVIDEX.Core.Oculus.KeratographPrintoutLook> PrintoutLooks()
        {
            // Only in-scope looks are included. Uploaded bytes count only for Sent looks and are
            // -1 otherwise. ToList returns a copy, so callers never enumerate mPrintouts directly.
            return mPrintouts.Values
                    .Where(look => look.InScope)
                    .Select(look => new LORVIDEX.Core.Oculus.KeratographPrintoutLook(
                        look.State, look.Size,
                        look.State == LORVIDEX.Core.Oculus.KeratographPrintoutState.Sent
                            ? look.UploadedBytes
                            : -1))
                    .ToList();
        }

        private long PrintoutUploadedBytes(string key, string sentKey)
        {
            LORVIDEX.Core.OptosLocal.OptosLocalSeenLedgerRow row;
            // Returns -1 when there is no ledger, no row for key, or a row whose ContentSha256
            // does not match sentKey exactly. Otherwise returns the row's size.
            if (mLedger == null || !mLedger.TryGet(key, out row)
                || !string.Equals(row.ContentSha256, sentKey, StringComparison.Ordinal))
                return -1;
            return row.SizeBytes;
        }

        private void TrackPrintoutTransfer()
        {
            try
            {
                string window = TransferWindowWord();
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (mPrintoutFolderPath == null || mLedger == null)
                    return;

                var looks = PrintoutLooks().ToList();
                // The scope combines the window word with the folder path and mStateScope, so a
                // change to any of them counts as a different transfer.
                string scope = LORVIDEX.Core.Transfers.HistoryTransferTracker.ScopeOf(
                    window, new[] { mPrintoutFolderPath, mStateScope });
                bool adopting = mPrintoutTransfer.WouldStart(scope);
                if (!adopting && !mPrintoutTransfer.IsRunning)
                    return;

                // Settling needs at least one look and none Waiting or Pending, so an empty folder
                // never settles. Three Sent looks and one ExamHeld settle, but a single Pending
                // look does not.
                bool settling = !adopting && looks.Count > 0
                    && looks.All(look =>
                        look.State != LORVIDEX.Core.Oculus.KeratographPrintoutState.Waiting
                        && look.State != LORVIDEX.Core.Oculus.KeratographPrintoutState.Pending);

                var record = LORVIDEX.Core.Oculus.KeratographPrintouts.BuildRecord(looks);
                // The arrival count goes in only while adopting. Otherwise it is 0.
                var step = mPrintoutTransfer.Observe(
                    scope,
                    adopting ? record.Came : 0,
                    0, settling, now);
                // A "started" record has end ticks 0. A "complete" record uses the current time
                // for both end and now.
                if (step == LORVIDEX.Core.Transfers.HistoryTransferTracker.Step.Started)
                    EmitPrintoutRecord("started", looks, 0, now);
                else if (step == LORVIDEX.Core.Transfers.HistoryTransferTracker.Step.Completed)
                    EmitPrintoutRecord("complete", looks, now, now);
            }
            catch (Exception ex)
            {
                // Failures become a stage entry naming only the exception type. The task is not
                // awaited, so tracking never throws to its caller.
                RecordStageAsync("keratograph-transfer-record-failed",
                    "printout " + ex.GetType().Name);
            }
        }

        private void EmitPrintoutSnapshotIfRunning()
        {
            try
            {
                // Snapshots are sent only while a transfer runs and a folder is set.
                if (mPrintoutTransfer.IsRunning && mPrintoutFolderPath != null)
                    EmitPrintoutRecord("snapshot", PrintoutLooks().ToList(),
                        0, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            catch (Exception ex)
            {
                RecordStageAsync("keratograph-transfer-record-failed",
                    "printout " + ex.GetType().Name);
            }
        }

        private void EmitPrintoutRecord(string state,
                                        IList<LORVIDEX.Core.Oculus.KeratographPrintoutLook> looks,
                                        long endedUtcTicks, long nowUtcTicks)
        {
            var record = LORVIDEX.Core.Oculus.KeratographPrintouts.BuildRecord(looks);
            // An empty snapshot is skipped, but "started" and "complete" records go out even when
            // nothing is listed.
            if (record.Listed == 0 && string.Equals(state, "snapshot", StringComparison.Ordinal))
                return;
            record.State = state;
            record.Window = TransferWindowWord();
            record.Order = HistoryTransferHost.OrderWord;
            record.Source = "printouts";
            record.Adopted = mPrintoutTransfer.Adopted;
            record.StartedUtcTicks = mPrintoutTransfer.StartedUtcTicks;
            record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = mPrintoutTransfer.CameAtStart;
            SendRecord(record, false);
        }

        public static string SentenceFor(string state)
        {
            // Matching is exact and case-sensitive. An unknown state, or null, falls through to
            // default, so "Watching" with a capital letter gets the stopped sentence.
            switch (state)
            {
                case "disabled":
                    return
                        "Off.";
                case "starting":
                    return "Starting.";
                case "watching":
                    return "Watching the Keratograph.";
                case "stalled":
                    return "Keratograph watching got stuck and is starting again by itself. Nothing is lost.";
                case "folder not chosen":
                    return
                        "Choose the Keratograph folder (usually C:\\TOPO on the Keratograph PC).";
                case "not a keratograph folder":
                    return "That folder does not hold the Keratograph's database (catalog.mdb) and its TOPO.BMP folder. Choose the Keratograph folder, usually C:\\TOPO.";
                case "pdms on sql server":
                    return "This Keratograph keeps its patients on a SQL Server, which DradeZa does not read yet. Nothing is sent. Call Contoso support.";
                case "keratograph not turned on":
                    return "The Oculus patient program on this PC does not have the Keratograph turned on, so there is nothing to send. Choose the Keratograph PC's C:\\TOPO folder.";
                case "access denied":
                    return "DradeZa has no permission to read the Keratograph folder. Choose the Keratograph folder again.";
                case "folder missing":
                    return "The Keratograph folder could not be opened. Choose the Keratograph folder again if it moved.";
                case "database unreadable":
                    return "The Keratograph's database could not be read just now (the Keratograph may be busy). Trying again.";
                case "database not recognized":
                    return "The database in that folder is not the Keratograph's. Choose the Keratograph folder, usually C:\\TOPO.";
                case "autosave disabled":
                    return AutosaveOffSentence;
                case "copy failed":
                    return "A picture could not be handed over (DradeZa's save area, sign-in or disk was not ready); it tries again in a minute. If this stays, sign out and in again, or restart DradeZa.";
                case "folder not answering":
                    return "The Keratograph folder is not answering. Check the Keratograph PC is on and its folder is reachable. DradeZa keeps trying; nothing is lost.";
                default:
                    return "Stopped. It starts again when you are signed in and the Keratograph is switched on.";
            }
        }

        private void PublishPlan(LORVIDEX.Core.Oculus.KeratographTransferPlan plan)
        {
            // The counts are built outside the lock. Both fields are then replaced together, so a
            // reader holding mStateLock sees a plan count and evaluation list that belong to each
            // other.
            var counts = LORVIDEX.Core.Oculus.KeratographPlanCounts.FromPlan(plan);
            lock (mStateLock)
            {
                mLastPlan = counts;
                mLastEvaluations = plan.Evaluated;
            }
        }

        private void SetHealthState(string state)
        {
            string previous;
            string stage;
            // The previous state and failure stage are read and the new state written in one
            // locked step. Moving to a state outside FailureStates clears the stored stage.
            lock (mStateLock)
            {
                previous = mCurrentHealthState;
                stage = mLastFailureStage;
                mCurrentHealthState = state;
                if (Array.IndexOf(FailureStates, state) < 0)
                    mLastFailureStage = null;
            }
            // Recovery is reported outside the lock, and only when leaving a failure state for
            // "watching" or "autosave disabled". A move to any other non-failure state is not
            // reported.
            if (Array.IndexOf(FailureStates, previous) >= 0
                && Array.IndexOf(FailureStates, state) < 0
                && (state == "watching" || state == "autosave disabled"))
            {
                ConnectorHealthTelemetry.Report(
                    "keratograph",
                    state,
                    "keratograph-recovered",
                    "from=" + previous + " stage=" + stage);
            }
        }

        private Task SetRootFailureAsync(Exception ex)
        {
            // Every root failure shows the "folder not chosen" state, and the detail keeps the
            // exception type and message.
            return SetFailureAsync("folder not chosen", "keratograph-material-root-failed",
                ex.GetType().Name + ": " + ex.Message);
        }

        private Task SetFileFailureAsync(string phase, Exception ex)
        {
            // Phases "file" and "committed" map to "copy failed", and any other phase maps to
            // "folder not answering". Phase "list" gives that state with stage
            // "keratograph-list-failed".
            string healthState = phase == "file"
                ? "copy failed"
                : phase == "committed"
                    ? "copy failed"
                    : "folder not answering";
            return SetFailureAsync(healthState, "keratograph-" + phase + "-failed",
                ex.GetType().Name + ": " + ex.Message);
        }

        private static async Task RecordStageAsync(string stage, string detail)
        {
            // When history is not configured, nothing is written. Otherwise the stage is queued
            // and queued writes are committed, with 10000 passed to the commit.
            await Task.Run(() =>
            {
                var history = new HistorySend();
                if (!history.Configured)
                    return;
                history.RecordConnectorStage(stage, detail);
                history.CommitQueuedWrites(
                    "keratograph-stage-history", stage, 10000);
            });
        }

        private async Task RecordThrottledStageAsync(string stage, string detail)
        {
            // The key joins stage and detail with a newline, and a null detail counts as empty.
            string throttleKey = stage + "\n" + (detail ?? string.Empty);
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // The throttle check runs only when mStateLock and mLastStageDetail are set. Otherwise
            // every call is written.
            if (mStateLock != null && mLastStageDetail != null)
            {
                lock (mStateLock)
                {
                    if (throttleKey == mLastStageDetail && mLastStage == stage)
                    {
                        long lastWrite = mLastStageWriteUtcTicks;
                        const long fiveMinutes = TimeSpan.TicksPerMinute * 5;
                        // The same stage and detail are dropped within five minutes of the last
                        // write. Writes at 10:00 and 10:03 keep only the first, and a repeat at
                        // 10:06 is written. A skipped call leaves the timestamp alone, and
                        // alternating between two stages writes each one.
                        if (now - lastWrite < fiveMinutes)
                            return;
                    }

                    mLastStageDetail = throttleKey;
                    mLastStage = stage;
                    mLastStageWriteUtcTicks = now;
                }
            }
            await RecordStageAsync(stage, detail);
        }
    }
}
