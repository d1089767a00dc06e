using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.OptosLocal;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>A file size as a long, capped at long.MaxValue.</summary>
        private static long CheckedSize(ulong size)
        {
            return size <= long.MaxValue ? (long)size : long.MaxValue;
        }

        /// <summary>The lower-case hex SHA-256 of the bytes (no bytes hash as empty).</summary>
        private static string Sha256Hex(byte[] bytes)
        {
            var hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256)
                .HashData(CryptographicBuffer.CreateFromByteArray(bytes ?? new byte[0]));
            return CryptographicBuffer.EncodeToHexString(hash).ToLowerInvariant();
        }

        /// <summary>The text on one line (line breaks and tabs become spaces), cut to max
        /// characters.</summary>
        private static string SafeText(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            string flat = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return flat.Length > max ? flat.Substring(0, max) : flat;
        }

        private void TouchSnapshot()
        {
            Interlocked.Increment(ref mStateVersion);
        }

        /// <summary>Drops the rows and keeps the sentence that says why the table is empty.</summary>
        private void DropSnapshot(string why)
        {
            lock (mStateLock)
            {
                mSnapshot = null;
                mSnapshotDropSentence = why;
            }
            mPublishedVersion = -1;
            TouchSnapshot();
        }

        /// <summary>Why there is no snapshot, or null while there is one.</summary>
        public string SnapshotDropSentence
        {
            get
            {
                lock (mStateLock)
                    return mSnapshot == null ? mSnapshotDropSentence : null;
            }
        }

        /// <summary>Publishes a new snapshot of the rows when the state changed since the
        /// last one, and only while this run is active on a consistent database.</summary>
        private void PublishSnapshotIfChanged(int generation)
        {
            try
            {
                if (!IsRunActive(generation) || mStateScope == null || mLedger == null || mExamsDatabasePath == null
                    || !string.Equals(mExamsDatabasePath, mLayoutDatabasePath, StringComparison.OrdinalIgnoreCase))
                    return;
                int version = Volatile.Read(ref mStateVersion);
                if (version == mPublishedVersion)
                    return;
                var snapshot = new CellChekBrowseSnapshot
                {
                    Exams = mExams,
                    ExamIndex = mExamIndex,
                    Ledger = CellChekLedger.Snapshot(mLedger),
                    ReportIndex = mReportIndex,
                    ReportLedgerTicks = ReportLedgerTicksOf(mLedger),
                    MeasurementsLedgerTicks = MeasurementsLedgerTicksOf(mLedger),
                    MeasurementsCopyGone = new HashSet<string>(mMeasurementsCopyGone, StringComparer.Ordinal),
                    ReservedKeys = ReservedKeysOfScope(mStateScope),
                    Notes = new Dictionary<string, CellChekPictureNote>(mNotes, StringComparer.Ordinal),
                    HeldInScope = new HashSet<string>(HeldInScopeFor().Keys, StringComparer.Ordinal),
                    DatabaseFingerprint = mDatabaseFingerprint,
                    DeviceName = Volatile.Read(ref mLastDeviceName),
                    SnapshotUtc = DateTimeOffset.UtcNow,
                    Version = version,
                };
                lock (mStateLock)
                {
                    snapshot.ImageFolder = mTableImageFolder;
                    mSnapshot = snapshot;
                }
                mPublishedVersion = version;
            }
            catch
            {
            }
        }

        /// <summary>The send time of every report row of the ledger, by key.</summary>
        private static IReadOnlyDictionary<string, long> ReportLedgerTicksOf(OptosLocalSeenLedger ledger)
        {
            var ticks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (ledger == null)
                return ticks;
            foreach (var row in ledger.Rows)
            {
                if (row.FileName.StartsWith(ReportKeyPrefix, StringComparison.Ordinal))
                    ticks[row.FileName] = row.LastWriteUtcTicks;
            }
            return ticks;
        }

        /// <summary>The copy time of every measurements row of the ledger that holds a copy,
        /// by key.</summary>
        private static IReadOnlyDictionary<string, long> MeasurementsLedgerTicksOf(OptosLocalSeenLedger ledger)
        {
            var ticks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (ledger == null)
                return ticks;
            foreach (var row in ledger.Rows)
            {
                if (row.SizeBytes > 0L && row.FileName.StartsWith("cellchek-meas|", StringComparison.Ordinal))
                    ticks[row.FileName] = row.LastWriteUtcTicks;
            }
            return ticks;
        }

        /// <summary>The latest rows, under the lock.</summary>
        private CellChekBrowseSnapshot CurrentSnapshot { get { lock (mStateLock) return mSnapshot; } }

        /// <summary>The table's version now: equal to the one the rows were built from
        /// means nothing has changed since; -1 while there are no rows.</summary>
        public int SnapshotVersion { get { var s = CurrentSnapshot; return s == null ? -1 : s.Version; } }

        /// <summary>The device name the table shows: the last one seen, else an existing
        /// device of this location, else the default.</summary>
        public string TableDeviceName
        {
            get
            {
                string name = Volatile.Read(ref mLastDeviceName);
                if (name != null)
                    return name;
                try
                {
                    if (DeviceListLoadGate.Shared.IsLoadedFor(App.aLocationId))
                    {
                        var devices = StorageMgr.Instance.Devices;
                        if (devices != null)
                            return CellChekIdentity.PickExistingDeviceName(devices.Where((device) => device != null).Select((device) => device.Name).ToList()) ?? "Garvilia CellChek";
                    }
                }
                catch
                {
                }
                return "Garvilia CellChek";
            }
        }

        /// <summary>
        /// True while today's exams are still waiting to go, and for LiveBusyAfterHandOver
        /// after the last live handoff.
        /// </summary>
        public bool IsLiveBusy
        {
            get
            {
                long t = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
                // Busy while today's exams are still waiting, and for LiveBusyAfterHandOver
                // after the last handoff.
                return LastPlan.TodayPending > 0 || (t != 0
                    && DateTimeOffset.UtcNow.UtcDateTime.Ticks - t < LiveBusyAfterHandOver.Ticks);
            }
        }

        public Task<CellChekBrowseResult> BrowseAsync(CellChekBrowseQuery query)
        {
            // The rows are in memory already (see CellChekBrowseSnapshot); the per-result
            // work runs on a background thread here, so a busy service never stalls the table.
            var snapshot = CurrentSnapshot;
            bool enabled = App.aCellChekConnectorEnabled;
            bool running = IsRunning;
            string state = HealthState;
            string window = App.aCellChekBackfillWindow;
            long catchUpTicks = Interlocked.Read(ref mTableCatchUpTicks);
            var manual = GetManualSendStates();
            return Task.Run(() =>
            {
                if (snapshot == null)                    return new CellChekBrowseResult(enabled ? "The table fills once DradeZa has read CellChek's database (a few seconds after watching starts). If it stays empty, see the line above."
                    : "The table fills once DradeZa has read CellChek's database. Turn on 'Watch CellChek on this PC'.");
                var pictures = FileLooksNow();
                var input = new CellChekBrowseInput
                {
                    Exams = snapshot.Exams,
                    Ledger = snapshot.Ledger,
                    ReservedKeys = snapshot.ReservedKeys,
                    Notes = snapshot.Notes,
                    FileState = (name) => name != null && pictures.TryGetValue(name, out var look) ? look : CellChekFileState.NotChecked,
                    ManualSends = manual,
                    HistoryWindow = ParseBackfillWindow(window),
                    CatchUpSinceLocal = catchUpTicks > 0 ? new DateTime(catchUpTicks, DateTimeKind.Local) : null,
                    HeldInScope = snapshot.HeldInScope,
                    NowLocal = DateTime.Now,
                    // An exam with results shows one more line (its report line).
                    ExtraLinesPerExam = (exam) => CellChekReport.HasResults(exam) ? 1 : 0,
                };
                var model = CellChekBrowse.Page(input, query);
                var results = new Dictionary<string, string>(StringComparer.Ordinal);
                var reports = new Dictionary<string, CellChekReportLine>(StringComparer.Ordinal);
                var builtLines = new Dictionary<string, CellChekReportLine>(StringComparer.Ordinal);
                foreach (var picture in model.Patients.SelectMany((p) => p.Pictures))
                {
                    if (!results.ContainsKey(picture.Key) && snapshot.ExamIndex.TryGetValue(picture.Key, out var exam))
                    {
                        results.Add(picture.Key, ResultsTextOf(exam.Eye) + NumbersChangedText(snapshot, exam.Exam, exam.Eye));
                        string examKey = CellChekReport.KeyOf(exam.Exam);
                        if (!builtLines.TryGetValue(examKey, out var line))
                        {
                            line = ReportLineFor(snapshot, exam.Exam, examKey, input.NowLocal, input.HistoryWindow, input.CatchUpSinceLocal);
                            builtLines[examKey] = line;
                            if (line != null && manual != null && manual.TryGetValue(examKey, out var send))
                                line.ManualSend = send;
                        }
                        if (line != null)
                            reports[picture.Key] = line;
                    }
                }
                string stopped = null;
                string asOf = snapshot.SnapshotUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
                if (!running)
                    stopped = "As of " + asOf + " (CellChek watching is not running).";
                else if (Array.IndexOf(FailureStates, state) >= 0)
                    stopped = "As of " + asOf + " (see the line above for why it is not up to date).";
                else if (DateTimeOffset.UtcNow - snapshot.SnapshotUtc > SnapshotStaleAfter)
                    stopped = "As of " + asOf + ".";
                return new CellChekBrowseResult(model, snapshot.Version, snapshot.SnapshotUtc, stopped, results, reports);
            });
        }

        /// <summary>
        /// " · CellChek's numbers changed ...": the eye's analysis is newer than the last
        /// copy of its numbers in the ledger. Empty otherwise (nothing copied yet, or no
        /// analysis date). Cheap, so it runs inside the same rebuild as the rows.
        /// </summary>
        private static string NumbersChangedText(CellChekBrowseSnapshot snapshot, CellChekExam exam, CellChekEyeResult eye)
        {
            if (snapshot.MeasurementsLedgerTicks == null || eye == null || !eye.AnalysisDate.HasValue)
                return string.Empty;
            if (!snapshot.MeasurementsLedgerTicks.TryGetValue(CellChekMeasurements.KeyOf(exam, eye), out long copiedTicks))
                return string.Empty;
            if (StampSeconds(copiedTicks) >= StampSeconds(eye.AnalysisDate.Value.Ticks))
                return string.Empty;
            return snapshot.MeasurementsCopyGone != null
                    && snapshot.MeasurementsCopyGone.Contains(CellChekMeasurements.KeyOf(exam, eye))
                ? " · CellChek's numbers changed; Unified's copy was deleted or made by another sign-in"
                : " · CellChek's numbers changed; Unified shows the earlier ones";
        }

        /// <summary>The report line for this one exam, or null when the exam has no
        /// results. The wording answers, in order: reserved and saving; already in the
        /// chart; sent; held back with a reason; a problem; why waiting.</summary>
        private static CellChekReportLine ReportLineFor(CellChekBrowseSnapshot snapshot, CellChekExam exam, string key,
            DateTime nowLocal, OptosLocalBackfillWindow window, DateTime? catchUpSinceLocal)
        {
            if (exam == null || !CellChekReport.HasResults(exam))
                return null;
            CellChekParkReason reason = CellChekReport.ParkReasonOf(exam);
            bool sendable = reason == CellChekParkReason.None;
            DateTime resultsMoved = CellChekReport.ResultsChangedAt(exam);
            // The reservation first — while a report sits under it the *handed over*
            // wording reads, whatever the ledger says.
            if (snapshot.ReservedKeys.Contains(key))
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.Saving, "Report handed over, saving", "The CellChek report of this exam was handed over to DradeZa; the save to the chart has not finished yet.", CellChekSendMode.None);
            if (snapshot.Ledger.TryGetValue(key, out var fact))
            {
                CellChekSendMode recordOnlyMode = sendable ? CellChekSendMode.Again : CellChekSendMode.None;
                if (fact.HandledWithoutSend && fact.CopyOfExam != null)
                {
                    string original = fact.CopyOfExam.Value.ToString(CultureInfo.InvariantCulture);
                    return new CellChekReportLine(key, exam, CellChekReportLineStatus.InCloud, "Same as exam " + original + "'s report", "CellChek saved this exam twice with the same picture and results; the report went once, under exam " + original + ".", recordOnlyMode);
                }
                if (fact.HandledWithoutSend)
                    return new CellChekReportLine(key, exam, CellChekReportLineStatus.InCloud, "Report already in DradeZa", "DradeZa already held this exam's report (found in the chart, not sent by this PC).", recordOnlyMode);
                // Sent. Raised again only for results CellChek changed after the send, and
                // only for a sendable exam.
                string when = WhenText(new DateTime(Math.Max(0L, fact.IngestedUtcTicks), DateTimeKind.Utc).ToLocalTime(), nowLocal);
                long sentTicks = 0L;
                bool hasSentTicks = snapshot.ReportLedgerTicks != null && snapshot.ReportLedgerTicks.TryGetValue(key, out sentTicks);
                if (hasSentTicks && StampSeconds(sentTicks) < StampSeconds(resultsMoved.Ticks) && sendable)
                    return new CellChekReportLine(key, exam, CellChekReportLineStatus.SentNewResults, "Report sent " + when + "; CellChek's results changed", "CellChek analysed this exam again after its report was sent. A new report goes by itself if the page changed.", recordOnlyMode);
                // A report made with CellChek files missing says how many of the exam's
                // report files it went without.
                int sentFiles = hasSentTicks ? StampFilesPresent(sentTicks) : -1;
                int wanted = CellChekReportFiles.For(exam).Count;
                string made = sentFiles >= 0 && sentFiles < wanted
                    ? " It was made without " + (wanted - sentFiles).ToString(CultureInfo.CurrentCulture)
                      + " of CellChek's " + wanted.ToString(CultureInfo.CurrentCulture)
                      + " files; it is made again if they appear."
                    : string.Empty;
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.Sent, "Report sent from this PC, " + when, "The CellChek report of this exam was sent from this PC, " + when + "." + made, recordOnlyMode);
            }
            if (!sendable)
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.HeldBack, "Report held back: " + HeldWordsOf(reason), HeldSentence(reason), CellChekSendMode.None);
            if (snapshot.Notes != null && snapshot.Notes.TryGetValue(key, out var note))
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.Problem, ReportNoteStatus(note.Kind), ReportNoteReason(note.Kind), CellChekSendMode.None);
            bool inScope = IsInPlannerScope(exam.ExamDate, nowLocal, window, catchUpSinceLocal);
            var examAge = nowLocal - exam.ExamDate;
            // The pictures this exam's report waits for: every eye with a cell image that
            // is not yet in DradeZa. Past ReportPictureWaitFor, an in-scope picture
            // with a lasting problem note is no longer waited for.
            bool waiting = false;
            var missingEyeNames = new List<string>();
            bool bothGaveUp = true;
            foreach (var eye in exam.Eyes.Where((e) => e != null && e.HasCellImage))
            {
                waiting = true;
                string pictureKey = CellChekTransferItem.KeyOf(exam, eye);
                if (!snapshot.Ledger.ContainsKey(pictureKey))
                {
                    // Not "in DradeZa"; whether it is still coming is decided by the
                    // overall wait below.
                    missingEyeNames.Add(eye.Eye);
                    bothGaveUp = bothGaveUp && inScope && examAge >= ReportPictureWaitFor
                        && snapshot.Notes != null && snapshot.Notes.TryGetValue(pictureKey, out var pictureNote)
                        && IsLastingPictureProblem(pictureNote.Kind);
                }
            }
            string pictureWord = string.Join(" and ", missingEyeNames) + (missingEyeNames.Count == 1 ? " picture" : " pictures");
            if (missingEyeNames.Count > 0 && !bothGaveUp)
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.WaitingForPictures, "Report waits for the " + pictureWord, "The CellChek report of this exam goes once every picture of the exam is in DradeZa (not yet: the " + pictureWord + "). If a picture cannot go, the report goes without it 24 hours after the exam. Send now sends it without waiting.", CellChekSendMode.None);
            if (!ReportResultsSettled(resultsMoved, nowLocal))
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.Settling, "Report waits for CellChek to finish", "CellChek changed this exam's results a moment ago; the report goes 2 minutes after the last change.", CellChekSendMode.None);
            // Wait for CellChek to analyse every picture eye, up to ReportAnalysisWaitFor,
            // so the report does not go with one eye un-analysed.
            if (examAge < ReportAnalysisWaitFor && !EveryPictureEyeAnalysed(exam))
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.WaitingForAnalysis, "Report waits for CellChek's analysis of both eyes", "One eye of this exam is not analysed in CellChek yet. The report goes once both are (at most an hour after the exam), so it is complete. Send now sends it as it is.", CellChekSendMode.None);
            if (missingEyeNames.Count > 0)
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.Waiting, "Report waiting to send, without the " + pictureWord, "The " + pictureWord + " of this exam did not go to DradeZa (see its line). The report goes without it and says so.", CellChekSendMode.None);
            if (!waiting && !inScope)
                return new CellChekReportLine(key, exam, CellChekReportLineStatus.OlderThanChoice, "Report older than 'Also bring in exams from'", "Older than 'Also bring in exams from'. Not sent unless you press Send now or widen that choice.", CellChekSendMode.None);
            bool today = exam.ExamDate.Date == nowLocal.Date;
            return new CellChekReportLine(key, exam, CellChekReportLineStatus.Waiting, today ? "Report waiting to send (today)" : "Report waiting to send (history, in line)",
                today ? "The CellChek report goes right after this exam's pictures."
                    : "History reports go patient by patient, after that patient's pictures.", CellChekSendMode.None);
        }

        /// <summary>The short status of a report line whose exam carries a problem note.</summary>
        private static string ReportNoteStatus(CellChekPictureNoteKind kind)
        {
            switch (kind)
            {
                case CellChekPictureNoteKind.Missing: return "Report waits for CellChek's files";
                case CellChekPictureNoteKind.StillWriting: return "Report waits: CellChek is writing its files";
                case CellChekPictureNoteKind.FolderSlow: return "CellChek folder slow";
                case CellChekPictureNoteKind.ReadFailed: return "Couldn't read CellChek's files";
                case CellChekPictureNoteKind.Rejected: return "Report could not be made";
                case CellChekPictureNoteKind.CloudSlow: return "DradeZa slow to answer";
                default: return "Couldn't hand the report over";
            }
        }

        private static string ReportNoteReason(CellChekPictureNoteKind kind)
        {
            switch (kind)
            {
                case CellChekPictureNoteKind.Missing: return "A file CellChek lists for this exam's report (tracing, histogram or picture) is not in CellChek's folders yet. The report waits up to an hour after the exam, then goes and says which file is missing.";
                case CellChekPictureNoteKind.StillWriting: return "CellChek changed one of the report's files while it was read; it is read again in a minute.";
                case CellChekPictureNoteKind.FolderSlow: return "The CellChek folder did not answer in time (the PC, share or disk is slow or asleep). Tried again soon.";
                case CellChekPictureNoteKind.ReadFailed: return "One of the report's files could not be read from the CellChek folder. Tried again soon.";
                case CellChekPictureNoteKind.Rejected: return "DradeZa could not make this exam's report from CellChek's files. Tried again later; Send support log if it stays.";
                case CellChekPictureNoteKind.CloudSlow: return "DradeZa did not answer the already-there check in time, so nothing was sent. Tried again soon.";
                default: return "The report could not be handed over (DradeZa's save area, sign-in or disk was not ready). Tried again soon.";
            }
        }

        /// <summary>The held-back words of a park reason (part of a report line's
        /// status).</summary>
        private static string HeldWordsOf(CellChekParkReason reason)
        {
            switch (reason)
            {
                case CellChekParkReason.MissingName: return "no name in CellChek";
                case CellChekParkReason.MissingOrInvalidBirthDate: return "no usable birth date in CellChek";
                case CellChekParkReason.DeletedInCellChek: return "deleted in CellChek";
                default: return "no usable name and birth date in CellChek";
            }
        }

        /// <summary>The time alone for today, else date and time.</summary>
        private static string WhenText(DateTime local, DateTime nowLocal)
        {
            return local.Date == nowLocal.Date
                ? local.ToString("t", CultureInfo.CurrentCulture)
                : local.ToString("g", CultureInfo.CurrentCulture);
        }

        /// <summary>The card's one results line: CD, CV, hexagonality and cell count of an
        /// analysed eye, then the central pachymetry and each pachy region — always in the
        /// same order; a number the analysis does not give is left out.</summary>
        internal static string ResultsTextOf(CellChekEyeResult eye)
        {
            if (eye == null) return string.Empty;
            var parts = new List<string>();
            if (eye.IsAnalyzed)
            {
                AddResult(parts, "CD", eye.CellDensity);
                AddResult(parts, "CV", eye.CoefficientOfVariation);
                AddResult(parts, "HEX", eye.Hexagonality);
                AddResult(parts, "NUM", eye.CellCount);
            }
            // Pachy does not ride on IsAnalyzed: CellChek often leaves that flag 0 on
            // analysed eyes. A missing pachy file arrives as 0, so > 0 and != 999 decide
            // what shows.
            if (eye.PachyMicrons.HasValue && eye.PachyMicrons.Value > 0 && eye.PachyMicrons.Value != 999)
                AddResult(parts, "Pachy", eye.PachyMicrons);
            foreach (var reading in eye.PachyReadings ?? new LORVIDEX.Core.Garvilia.Report.CellChekPachyReading[0])
            {
                if (reading == null || reading.AverageMicrons <= 0 || reading.AverageMicrons == 999) continue;
                parts.Add("Pachy " + reading.Region.ToLowerInvariant() + " "
                    + reading.AverageMicrons.ToString("N0", CultureInfo.CurrentCulture)
                    + (reading.Readings > 1 ? " (" + reading.Readings.ToString(CultureInfo.CurrentCulture) + " readings)" : string.Empty));
            }
            return string.Join(" · ", parts);
        }

        private static void AddResult(List<string> parts, string label, int? value)
        {
            if (value.HasValue) parts.Add(label + " " + value.Value.ToString("N0", CultureInfo.CurrentCulture));
        }

        /// <summary>Every picture's state known *right now*: a file never looked at is
        /// left out, and so is a file whose check is older than FileLookLifetime.</summary>
        private IReadOnlyDictionary<string, CellChekFileState> FileLooksNow()
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mFileLooks)
                return mFileLooks.Where((pair) => now - pair.Value.LookedUtcTicks < FileLookLifetime.Ticks).ToDictionary((pair) => pair.Key, (pair) => pair.Value.State, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Clears the picture-state record.</summary>
        private void ForgetTableFileLooks()
        {
            lock (mFileLooks)
                mFileLooks.Clear();
        }
    }
}
