using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The Keratograph connector's pass pieces that the lanes call: the state of one sign-in scope, the
    /// export and printout lanes' due checks, the history transfer record, and small helpers.
    /// </summary>
    public sealed partial class KeratographConnectorService
    {
        // The last throttled stage line, so the same line is written at most every five minutes.
        private string mLastStage;
        private string mLastStageDetail = string.Empty;
        private long mLastStageWriteUtcTicks;

        /// <summary>
        /// Loads the state of the signed-in scope (tenant and location) once: its seen ledger, its handoff
        /// journal, its arrivals and exam sizes. A new scope starts from its own files; nothing of the old
        /// one carries over. An unreadable ledger or journal stops the pass rather than forgetting what was sent.
        /// </summary>
        private async Task EnsureStateLoadedAsync(LocalQueueOwnershipStamp ownership)
        {
            string scope = ScopeKeyOf(ownership);
            if (mLedger != null && string.Equals(scope, mStateScope, StringComparison.Ordinal))
                return;

            OptosLocalSeenLedger ledger = new OptosLocalSeenLedger(LedgerHeader);
            string ledgerText = await ReadLocalTextAsync(LedgerFilePrefix + scope + ".tsv").ConfigureAwait(false);
            if (ledgerText != null && !OptosLocalSeenLedger.TryDeserialize(ledgerText, LedgerHeader, out ledger))
                throw new InvalidDataException("The Keratograph seen ledger could not be read.");

            Dictionary<string, DurableHandoffReservation> reservations = null;
            string journal = await ReadLocalTextAsync(HandoffFilePrefix + scope + ".tsv").ConfigureAwait(false);
            if (journal != null && !TryDeserializeHandoffReservations(journal, out reservations))
                throw new InvalidDataException("The Keratograph handoff journal could not be read.");

            mStateScope = scope;
            mLedger = ledger;
            mLedgerDirty = false;
            mHeldInScope = null;
            mHeldInScopeLedger = null;
            mOwedSentVia.Clear();
            mHandoffReservations.Clear();
            if (reservations != null)
            {
                foreach (KeyValuePair<string, DurableHandoffReservation> entry in reservations)
                    mHandoffReservations[entry.Key] = entry.Value;
            }
            mArrivals = KeratographArrivals.Read(ledger);
            mSentPictureShas = new HashSet<string>(
                ledger.Rows.Where(row => row.SizeBytes > 0).Select(row => row.ContentSha256), StringComparer.Ordinal);
            mKnownLoaded = false;
            mKnownKeys = null;
            mNotes.Clear();
            mFailuresInARow.Clear();
            mSettle.Clear();
            mPrintouts.Clear();
            mPrintoutFolderPath = null;
            mExamSizes = new KeratographExamSizes();
            mExamSizesLoaded = false;
            mExamSizesDirty = false;
            await LoadExamSizesAsync().ConfigureAwait(false);
            await ResetExportsAsync().ConfigureAwait(false);
            await RecordStageAsync("keratograph-state-loaded",
                "ledgerRows=" + ledger.Count.ToString(CultureInfo.InvariantCulture)
                + " handoffs=" + mHandoffReservations.Count.ToString(CultureInfo.InvariantCulture)
                + " arrivals=" + mArrivals.Count.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }

        /// <summary>A file of the app's local folder as text, or null when there is none.</summary>
        private static async Task<string> ReadLocalTextAsync(string fileName)
        {
            StorageFile file = await ApplicationData.Current.LocalFolder.TryGetItemAsync(fileName) as StorageFile;
            return file == null ? null : await FileIO.ReadTextAsync(file);
        }

        /// <summary>Asks the store-size count for the exam folder being read.</summary>
        private void WantExamStoreSize(StorageFolder examFolder)
        {
            if (examFolder == null)
            {
                ForgetExamStoreSize();
                return;
            }
            StoreSizeService.Want("Keratograph", OwedLane, new[] { examFolder.Path }, ExamFilePattern, false,
                () => Task.FromResult<IReadOnlyList<StorageFolder>>(new[] { examFolder }));
        }

        /// <summary>Reads the catalog's exams (its patient and exam tables).</summary>
        private static DatabaseRead ParseDatabase(byte[] bytes)
        {
            int skippedRows;
            IReadOnlyList<KeratographExam> exams = KeratographDatabase.ReadExams(
                JetMdbReader.Read(bytes, KeratographDatabase.RequiredTables), out skippedRows);
            return new DatabaseRead { Exams = exams, SkippedRows = skippedRows };
        }

        /// <summary>A message made safe for a one-line log entry: no line breaks or tabs, at most <paramref name="max"/> characters.</summary>
        private static string SafeText(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            string flat = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            return flat.Length <= max ? flat : flat.Substring(0, max);
        }

        /// <summary>The file name a map is kept under until its exam turns up: its exam time, eye and picture.</summary>
        private static string MapKeyOf(KeratographExportPackage package, string mapSha)
        {
            return "map_" + package.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_"
                + (package.Eye ?? "NA") + "_" + (mapSha ?? string.Empty).Substring(0, Math.Min(16, (mapSha ?? string.Empty).Length)).ToLowerInvariant();
        }

        /// <summary>A map that went, or was already there: it leaves the waiting list and its stored copy.</summary>
        private async Task DoneWithMapAsync(PendingMap map)
        {
            mMaps.Remove(map.Key);
            await ForgetStoredMapCoreAsync(map).ConfigureAwait(false);
        }

        /// <summary>An export file still on its way: a known one not yet read, or one new since the last listing.</summary>
        private bool IsExportPending(string name)
        {
            ExportLook look;
            if (mExports.TryGetValue(name, out look))
                return look.State == ExportFileState.Waiting;
            return mExportsListedOnce && mExportNamesListed != null && !mExportNamesListed.Contains(name)
                && (mExportFirstNames == null || !mExportFirstNames.Contains(name));
        }

        /// <summary>Whether an export folder is chosen.</summary>
        private static bool ExportFolderConfigured()
        {
            return !string.IsNullOrWhiteSpace(ConfigService.GetKeratographExportGrantPath())
                || !string.IsNullOrWhiteSpace(App.aKeratographExportFolder);
        }

        /// <summary>An export file still to be read, or a held one due for its recheck.</summary>
        private static bool IsExportFileDue(ExportLook look, long now)
        {
            return (look.State == ExportFileState.Waiting || look.State == ExportFileState.Held)
                && look.File != null && now >= look.NextTryUtcTicks;
        }

        /// <summary>A map due for another match: its time came, or the exams changed since it last looked.</summary>
        private bool IsMapDue(PendingMap map, long now)
        {
            return now >= map.NextTryUtcTicks
                || (map.State == MapState.Waiting && map.ExamsVersion != mExamsVersion);
        }

        private bool ExportListingDue(long now)
        {
            return ExportFolderConfigured()
                && now >= Interlocked.Read(ref mExportFolderBackoffUntilUtcTicks)
                && (now >= Interlocked.Read(ref mNextExportListUtcTicks) || mExportListExamsVersion != mExamsVersion);
        }

        private bool ExportWorkDue(long now)
        {
            return now >= Interlocked.Read(ref mExportFolderBackoffUntilUtcTicks)
                && (mExports.Values.Any(look => IsExportFileDue(look, now)) || mMaps.Values.Any(map => IsMapDue(map, now)));
        }

        private void BackOffExportFolder()
        {
            long step = Interlocked.Read(ref mExportFolderBackoffTicks);
            step = step == 0L ? ExportFolderBackoffFirst.Ticks : Math.Min(step * 2L, ExportFolderBackoffMost.Ticks);
            Interlocked.Exchange(ref mExportFolderBackoffTicks, step);
            Interlocked.Exchange(ref mExportFolderBackoffUntilUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks + step);
        }

        /// <summary>
        /// The printout lane of one pass: lists the print folder when due, then looks at the printouts
        /// that are due, unfinished ones first and the newest named first: at most three sent and fifty
        /// judged. True when the pass must stop (a send failed).
        /// </summary>
        private async Task<bool> RunPrintoutLaneAsync(KeratographPassContext pass, IReadOnlyList<KeratographExam> exams,
            DateTime nowLocal, OptosLocalBackfillWindow window, DateTime? catchUpSinceLocal, KeratographTransferPlan plan)
        {
            CancellationToken ct = pass.Ct;
            await RefreshPrintoutsAsync(ct).ConfigureAwait(false);
            List<KeratographExam> examList = (exams ?? new KeratographExam[0]).ToList();
            mPrintoutFileCalls = 0;
            mPrintoutScopeStats = 0;
            int sent = 0;
            int judged = 0;
            foreach (KeyValuePair<string, PrintoutLook> entry in mPrintouts
                .OrderBy(pair => pair.Value.FailuresInARow > 0 ? 1 : 0)
                .ThenByDescending(pair => pair.Value.NameTimeTicks)
                .ThenByDescending(pair => pair.Value.FirstSeenUtcTicks)
                .ToList())
            {
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (sent >= MaxPrintoutsPerPass || judged >= MaxPrintoutsJudgedPerPass
                    || mPrintoutScopeStats >= MaxPrintoutScopeStatsPerPass
                    || !IsRunActive(pass.Generation) || now < Interlocked.Read(ref mPrintoutFolderBackoffUntilUtcTicks))
                    break;
                PrintoutLook look = entry.Value;
                if (look.File == null || !IsPrintoutDue(look, now))
                    continue;
                judged++;
                ct.ThrowIfCancellationRequested();
                try
                {
                    SendOutcome outcome = await SendPrintoutAsync(look, entry.Key, examList, pass, nowLocal, window, catchUpSinceLocal).ConfigureAwait(false);
                    look.FailuresInARow = 0;
                    look.LastFailureTimedOut = false;
                    if (outcome == SendOutcome.HandedOver)
                        sent++;
                    else if (outcome == SendOutcome.Failed)
                        return true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    bool timedOut = ex is KeratographFolderTimeoutException;
                    look.FailuresInARow++;
                    look.LastFailureTimedOut = timedOut;
                    look.NextTryUtcTicks = now + (look.FailuresInARow >= FailuresBeforeLongRetry ? RepeatedFailureRetry : FailedExamRetry).Ticks;
                    await RecordThrottledStageAsync("keratograph-printout-failed",
                        "A Keratograph printout could not be read; it is tried again later. exceptionType=" + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    if (timedOut)
                    {
                        mPrintoutFolderState = "not-answering";
                        if (SecondFileTimedOut(entry.Key, now))
                        {
                            BackOffPrintoutFolder();
                            break;
                        }
                    }
                }
            }
            PublishPrintoutsHeld();
            TrackPrintoutTransfer();
            return false;
        }

        /// <summary>
        /// What a printout's name says about it against the exams now read: which exam it names, whether
        /// that exam's identity resolves and whether the exam is in the window. A parked printout whose
        /// verdict changes is looked at again.
        /// </summary>
        private string PrintoutVerdictOf(string fileName, IReadOnlyList<KeratographExam> exams,
            ILookup<DateTime, KeratographExam> examsByDate, DateTime nowLocal, OptosLocalBackfillWindow window,
            DateTime? catchUpSinceLocal)
        {
            KeratographPrintoutName pdfName;
            KeratographScreenName screen;
            DateTime when;
            bool isPdf = IsPdfName(fileName);
            if (isPdf && KeratographPrintoutName.TryParse(fileName, out pdfName))
                when = pdfName.ExamDate;
            else if (!isPdf && KeratographScreenName.TryParse(fileName, out screen))
            {
                pdfName = null;
                when = screen.ExamDate;
            }
            else
                return "name";
            IEnumerable<KeratographExam> near = examsByDate != null
                ? examsByDate[when]
                : exams ?? new KeratographExam[0];
            KeratographPrintoutMatch match;
            if (pdfName != null)
                match = KeratographPrintoutMatch.Find(pdfName, near);
            else
            {
                KeratographScreenName.TryParse(fileName, out screen);
                match = KeratographScreens.Find(screen, near);
            }
            if (match.Kind != KeratographPrintoutMatchKind.Matched)
                return match.Kind == KeratographPrintoutMatchKind.NoExam ? "no-exam"
                    : "ambiguous:" + match.Candidates.ToString(CultureInfo.InvariantCulture);
            KeratographExam exam = match.Exam;
            KeratographIdentity identity = KeratographIdentity.Resolve(exam);
            string key = KeratographTransferItem.KeyOf(exam);
            bool inScope = mArrivals.Contains(key)
                || KeratographTransferPlanner.IsInScope(exam.ExamDate, nowLocal, window, catchUpSinceLocal);
            return "exam:" + exam.ExamId.ToString(CultureInfo.InvariantCulture)
                + ":" + (identity.IsResolved ? "ok" : identity.ParkReason.ToString())
                + ":" + (inScope ? "in" : "out");
        }

        // The window's wire word, trimmed and lower-cased.
        private static string TransferWindowWord()
        {
            return (App.aKeratographBackfillWindow ?? "today").Trim().ToLowerInvariant();
        }

        /// <summary>Why a listed exam has not gone yet, from this pass's notes; null when nothing holds it.</summary>
        private string TransferHeldReason(string key)
        {
            if (mMissingKeys.Contains(key))
                return "fileMissing";
            ExamNote note;
            return mNotes.TryGetValue(key, out note) ? KeratographTransferRecord.ReasonFor(note.Kind) : null;
        }

        /// <summary>Tracks the history transfer of the exam lane for the current window and reports its
        /// start and completion; with the window off, notes that once.</summary>
        private void TrackTransfer(KeratographTransferPlan plan)
        {
            try
            {
                mTransferPlan = plan;
                string window = TransferWindowWord();
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (string.Equals(window, "off", StringComparison.Ordinal))
                {
                    mTransfer.NoteOff(now);
                    return;
                }
                if (mLedger == null)
                    return;
                string scope = HistoryTransferTracker.ScopeOf(window, new[] { mExamsDatabasePath, mStateScope });
                bool wouldStart = mTransfer.WouldStart(scope);
                if (!wouldStart && !mTransfer.IsRunning)
                {
                    if (mTransfer.CompletedUtcTicks > 0 && HistoryTransferHost.ShelfRefreshDue("Keratograph", now))
                        EmitTransfer("complete", plan, mTransfer.CompletedUtcTicks, now, true);
                    return;
                }
                bool settled = !wouldStart && KeratographTransferRecord.IsSettled(plan, TransferHeldReason);
                int came = wouldStart ? BuildTransferRecord(plan).Came : 0;
                long earliest = wouldStart ? KeratographTransferRecord.EarliestLedgerUtcTicks(plan, mLedger) : 0;
                HistoryTransferTracker.Step step = mTransfer.Observe(scope, came, earliest, settled, now);
                if (step == HistoryTransferTracker.Step.Started)
                    EmitTransfer("started", plan, 0, now, false);
                else if (step == HistoryTransferTracker.Step.Completed)
                    EmitTransfer("complete", plan, now, now, false);
            }
            catch (Exception ex)
            {
                RecordStageAsync("keratograph-transfer-record-failed", "exam " + ex.GetType().Name);
            }
        }

        private HistoryTransferRecord BuildTransferRecord(KeratographTransferPlan plan)
        {
            return KeratographTransferRecord.Build(plan, mLedger, TransferHeldReason, mSkippedRows, mExamSizes);
        }

        private void EmitTransfer(string state, KeratographTransferPlan plan, long endedUtcTicks, long nowUtcTicks, bool shelfOnly)
        {
            HistoryTransferRecord record = BuildTransferRecord(plan);
            if (record.Listed == 0 && string.Equals(state, "snapshot", StringComparison.Ordinal))
                return;
            record.State = state;
            record.Window = TransferWindowWord();
            record.Order = HistoryTransferHost.OrderWord;
            record.Source = Path.GetFileName(mExamsDatabasePath ?? string.Empty);
            record.Adopted = mTransfer.Adopted;
            record.StartedUtcTicks = mTransfer.StartedUtcTicks;
            record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = mTransfer.CameAtStart;
            record.Errors = mFailuresInARow.Count;
            SendRecord(record, shelfOnly);
        }

        /// <summary>One transfer event: fill in store sizes, shelve it, log it, send it soon once it is
        /// sent-once, and leave its stage line.</summary>
        private void SendRecord(HistoryTransferRecord record, bool shelfOnly)
        {
            StoreSizeService.FillHere(record);
            HistoryTransferHost.Shelve(record);
            if (shelfOnly)
                return;
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            if (record.IsSentOnce)
                App.SendTelemetrySoon();
            RecordStageAsync("keratograph-transfer", record.ToStageDetail());
        }

        private sealed partial class PrintoutLook
        {
            /// <summary>When a held screen picture's run was stopped, UTC ticks; 0 while it was not.</summary>
            internal long HeldRunKilledAt;
        }
    }
}
