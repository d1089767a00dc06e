namespace AlbeRo.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using LORVIDEX.Core.Ingest;
    using LORVIDEX.Core.Garvilia;
    using LORVIDEX.Core.Garvilia.Report;
    using LORVIDEX.Core.OptosLocal;

    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// The packaged app's own version, read once per process.
        /// </summary>
        private static string AppVersion()
        {
            string lVersion = sAppVersion;
            if (lVersion != null) { return lVersion; }

            try
            {
                global::Windows.ApplicationModel.PackageVersion lPackage = global::Windows.ApplicationModel.Package.Current.Id.Version;
                lVersion = string.Join(".", lPackage.Major, lPackage.Minor, lPackage.Build, lPackage.Revision);
            }
            catch
            {
                lVersion = "unknown";
            }

            sAppVersion = lVersion;
            return lVersion;
        }

        /// <summary>
        /// Pictures found byte-for-byte identical to one sent under another name and
        /// accounted for in the ledger.
        /// </summary>
        public long IdenticalSkippedCount
        {
            get { return Interlocked.Read(ref mIdenticalSkippedCount); }
        }

        /// <summary>
        /// Remembers a picture's hash under its file name, size and modification time.
        /// </summary>
        private void PrimePictureSha(string fileName, ulong size, DateTimeOffset modified, string sha)
        {
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrEmpty(sha))
            {
                return;
            }

            lock (mPictureShaLock)
            {
                mPictureShas[fileName] = new PictureSha()
                {
                    Size = size, Modified = modified, Sha = sha,
                };
            }
        }

        /// <summary>
        /// The exam of the same pass and the same patient (and takings of the same
        /// day) under exactly the given number.
        /// </summary>
        private static CellChekExam KeeperExamOf(CellChekPassContext pass, CellChekExam exam, int keeperNumber)
        {
            return pass == null || exam == null ? null :
                pass.Exams.FirstOrDefault(candidate => candidate != null && candidate.Number == keeperNumber && candidate.ExamDate == exam.ExamDate &&
                    string.Equals(CellChekTransferPlanner.PatientKey(candidate), CellChekTransferPlanner.PatientKey(exam), StringComparison.Ordinal));
        }

        private bool IsInOrSaving(string key)
        {
            return key != null && (IsLedgered(key) || IsReservedInCurrentScope(key));
        }

        /// <summary>
        /// The exam the ledger recorded as this key's copy, or null for an eye with
        /// its own account.
        /// </summary>
        private int? CopyOfExamForKey(string key)
        {
            if (mLedger == null || key == null || !mLedger.TryGet(key, out var lRow) || lRow.SizeBytes != 0 || !CellChekLedger.TryReadCopyMarker(lRow.ContentSha256, out int lKeeperExam))
            {
                return null;
            }

            return lKeeperExam;
        }

        private bool IsCopyKey(string key)
        {
            return CopyOfExamForKey(key) != null;
        }

        /// <summary>
        /// Holds a copy back for its keeper exam; each further wait takes the next,
        /// longer step of the wait schedule.
        /// </summary>
        private void WaitForKeeper(string key, int keeper)
        {
            lock (mCopyWaits)
            {
                mCopyWaits.TryGetValue(key, out var lWait);
                TimeSpan lDelay = CopyWaitSteps[Math.Min(lWait.Tries, CopyWaitSteps.Length - 1)];
                ++lWait.Tries;
                lWait.Keeper = keeper;
                lWait.UntilUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + lDelay.Ticks;
                mCopyWaits[key] = lWait;
            }
        }

        private void ClearCopyWait(string key)
        {
            lock (mCopyWaits) { mCopyWaits.Remove(key); }
        }

        /// <summary>
        /// Whether a copy's wait for its keeper has not run out yet.
        /// </summary>
        private bool IsWaitingForKeeper(string key, long nowUtcTicks)
        {
            lock (mCopyWaits)
            {
                return key != null && mCopyWaits.TryGetValue(key, out var lWait) && nowUtcTicks < lWait.UntilUtcTicks;
            }
        }

        /// <summary>
        /// Names the exam a waiting copy waits for, or null when it waits for none.
        /// </summary>
        private string CopyWaitSentence(string key)
        {
            lock (mCopyWaits)
            {
                return key != null && mCopyWaits.TryGetValue(key, out var lWait) ? "Waits for exam " + lWait.Keeper.ToString(CultureInfo.InvariantCulture) +
                    " (CellChek saved this exam twice with the same picture): that one goes first, this one is then not sent again. Send again makes a second copy." : null;
            }
        }

        /// <summary>
        /// Forgets the remembered picture hashes and copy waits.
        /// </summary>
        private void ForgetPictureShas()
        {
            lock (mPictureShaLock) { mPictureShas.Clear(); }
            lock (mCopyWaits) { mCopyWaits.Clear(); }
        }

        /// <summary>
        /// Whether a picture note marks a problem that does not clear on its own, so
        /// the exam's report may go without that picture.
        /// </summary>
        internal static bool IsLastingPictureProblem(CellChekPictureNoteKind kind)
        {
            return kind == CellChekPictureNoteKind.NotWholeJpeg || kind == CellChekPictureNoteKind.EmptyFile || kind == CellChekPictureNoteKind.Missing ||
                kind == CellChekPictureNoteKind.TooLarge || kind == CellChekPictureNoteKind.ForeignFileName;
        }

        /// <summary>
        /// Reports waiting to be sent.
        /// </summary>
        public long ReportsWaitingCount
        {
            get { return Interlocked.Read(ref mReportsWaitingCount); }
        }

        /// <summary>
        /// `exam <number> report`, the spelling of an exam's report in log messages.
        /// </summary>
        private static string ReportLogText(CellChekExam exam)
        {
            return "exam " + exam.Number.ToString(CultureInfo.InvariantCulture) + " report";
        }

        /// <summary>
        /// The ledger stamp of a report: the whole seconds of the result change plus
        /// the files present plus one, kept below one second; a negative file count
        /// leaves the files out.
        /// </summary>
        internal static long ReportStamp(DateTime changedAt, int filesPresent)
        {
            long lStamp = StampSeconds(changedAt.Ticks);
            if (filesPresent >= 0)
            {
                lStamp += Math.Min(filesPresent + 1, 9999999);
            }

            return lStamp;
        }

        /// <summary>
        /// The given ticks cut down to whole seconds.
        /// </summary>
        internal static long StampSeconds(long stamp)
        {
            return stamp - (stamp % TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Files present in a stamp, or a negative value when the stamp carries none.
        /// </summary>
        internal static int StampFilesPresent(long stamp)
        {
            return (int)(stamp % TimeSpan.TicksPerSecond) - 1;
        }

        /// <summary>
        /// The report work of this pass: one entry for each exam whose report is due.
        /// </summary>
        private System.Collections.Generic.List<CellChekReportWork> PlanReports(System.Collections.Generic.IReadOnlyList<CellChekExam> exams,
            System.Collections.Generic.HashSet<string> reservedKeys, System.DateTime nowLocal, OptosLocalBackfillWindow window, System.DateTime? catchUpSinceLocal)
        {
            var lWork = new System.Collections.Generic.List<CellChekReportWork>();
            long lNowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            foreach (var lExam in exams ?? new CellChekExam[0])
            {
                var lPlanned = ReportWorkFor(lExam, reservedKeys, nowLocal, lNowUtcTicks, window, catchUpSinceLocal);
                if (lPlanned != null) { lWork.Add(lPlanned); }
            }

            return lWork;
        }

        private CellChekReportWork ReportWorkFor(CellChekExam exam, System.Collections.Generic.HashSet<string> reservedKeys, System.DateTime nowLocal,
            long nowUtcTicks, OptosLocalBackfillWindow window, System.DateTime? catchUpSinceLocal)
        {
            if (exam == null || !CellChekReport.HasResults(exam) || CellChekReport.ParkReasonOf(exam) != CellChekParkReason.None) { return null; }
            string lKey = CellChekReport.KeyOf(exam);
            if (reservedKeys.Contains(lKey) || IsReservedInCurrentScope(lKey)) { return null; }
            var resultsClosed = CellChekReport.ResultsChangedAt(exam);
            long lStamp = StampSeconds(resultsClosed.Ticks);
            if (mLedger != null && mLedger.TryGet(lKey, out var lRow))
            {
                if (StampSeconds(lRow.LastWriteUtcTicks) < lStamp)
                {
                    // Results changed after the ledgered send: once they settled, the
                    // report goes again from the new results.
                    return ReportResultsSettled(resultsClosed, nowLocal) ? new CellChekReportWork() { Exam = exam, Key = lKey, IsToday = exam.ExamDate.Date == nowLocal.Date, ChangedAt = resultsClosed, IsReanalysis = true } : null;
                }

                int lSowFilesPresent = StampFilesPresent(lRow.LastWriteUtcTicks);
                if (!CellChekLedger.IsHandledWithoutSend(lRow.SizeBytes) && lSowFilesPresent >= 0 && lSowFilesPresent < CellChekReportFiles.For(exam).Count &&
                    (!mReportFilesRecheckAtUtcTicks.TryGetValue(lKey, out long lNext) || nowUtcTicks >= lNext))
                {
                    // More report files are listed now than were present at the send:
                    // look at them again once the recheck is due.
                    return new CellChekReportWork() { Exam = exam, Key = lKey, IsToday = exam.ExamDate.Date == nowLocal.Date, ChangedAt = resultsClosed, IsFilesRecheck = true };
                }

                return null;
            }

            if (!ReportResultsSettled(resultsClosed, nowLocal))
            {
                // The results may still change: wait until they settle.
                return null;
            }

            TimeSpan lYearsSinceExam = nowLocal - exam.ExamDate;
            if (lYearsSinceExam < ReportAnalysisWaitFor && !EveryPictureEyeAnalysed(exam))
            {
                // An eye still waiting for its analysis holds the report back for a while.
                return null;
            }

            // Every pictured eye is sent before the report; once the picture wait has
            // passed, an eye of an exam in scope whose picture has a lasting problem
            // lets the report go without that picture.
            bool inScope = IsInPlannerScope(exam.ExamDate, nowLocal, window, catchUpSinceLocal);
            bool lAnalyzable = false; System.Collections.Generic.List<string> lEyes = null;
            foreach (var lEye in exam.Eyes.Where(eye => eye != null && eye.HasCellImage))
            {
                lAnalyzable = true;
                string lTake = CellChekTransferItem.KeyOf(exam, lEye);
                if (IsLedgered(lTake)) { continue; }
                if (inScope && lYearsSinceExam >= ReportPictureWaitFor && mNotes.TryGetValue(lTake, out var lNote) && IsLastingPictureProblem(lNote.Kind))
                {
                    (lEyes ?? (lEyes = new System.Collections.Generic.List<string>())).Add(lEye.Eye);
                }
                else
                {
                    return null;
                }
            }

            // An exam without pictures goes only when it is in scope.
            if (!lAnalyzable && !inScope) { return null; }
            return new CellChekReportWork() { Exam = exam, Key = lKey, IsToday = exam.ExamDate.Date == nowLocal.Date, ChangedAt = resultsClosed, GoesWithoutPictures = lEyes };
        }

        /// <summary>
        /// Whether every eye with a cell picture has been analysed.
        /// </summary>
        internal static bool EveryPictureEyeAnalysed(CellChekExam exam)
        {
            return exam.Eyes.Where(eye => eye != null && eye.HasCellImage).All(eye => eye.IsAnalyzed);
        }

        /// <summary>
        /// Whether the results have stayed unchanged for the settle time, or lie
        /// further in the future than the slack allows.
        /// </summary>
        private static bool ReportResultsSettled(System.DateTime changedAt, System.DateTime nowLocal)
        {
            return nowLocal - changedAt >= ReportResultsSettle || changedAt - nowLocal > ReportFutureSlack;
        }

        /// <summary>
        /// Whether the exam is today's, lies within the backfill window or is not
        /// older than the catch-up start.
        /// </summary>
        private static bool IsInPlannerScope(System.DateTime examDate, System.DateTime nowLocal, OptosLocalBackfillWindow window, System.DateTime? catchUpSinceLocal)
        {
            return examDate.Date == nowLocal.Date || (window != null && window.Includes(examDate, nowLocal.Ticks)) || (catchUpSinceLocal != null && examDate >= catchUpSinceLocal.Value);
        }

        /// <summary>
        /// Sets when the report's files are looked at again: after ten minutes for an
        /// exam younger than a day, after an hour within a week, after a day later on.
        /// </summary>
        private void ScheduleReportFilesRecheck(string key, CellChekExam exam)
        {
            TimeSpan lExam = DateTime.Now - exam.ExamDate;
            TimeSpan lInterval = lExam < TimeSpan.FromDays(1) ? TimeSpan.FromMinutes(10) : lExam < TimeSpan.FromDays(7) ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1);
            mReportFilesRecheckAtUtcTicks[key] = DateTimeOffset.UtcNow.UtcDateTime.Ticks + lInterval.Ticks;
        }

        /// <summary>
        /// Today's send units in send order: newest exam first, then by exam number,
        /// an exam's pictures before its report, eyes in ordinal order.
        /// </summary>
        private static IEnumerable<CellChekWork> TodayWork(CellChekTransferPlan plan, System.Collections.Generic.List<CellChekReportWork> reports)
        {
            return plan.Pending.Where(item => item.IsToday).Select(item => new CellChekWork() { Picture = item })
                .Concat(reports.Where(report => report.IsToday && !report.IsFilesRecheck).Select(report => new CellChekWork() { Report = report }))
                .OrderByDescending(work => work.Exam.ExamDate).ThenBy(work => work.Exam.Number).ThenBy(work => work.Report != null ? 1 : 0)
                .ThenBy(work => work.Picture == null ? string.Empty : work.Picture.EyeResult.Eye, StringComparer.Ordinal);
        }

        /// <summary>
        /// The backfill's send units in send order: grouped by patient, then by exam
        /// number, an exam's pictures before its report, eyes in ordinal order.
        /// </summary>
        private static IEnumerable<CellChekWork> HistoryWork(CellChekTransferPlan plan, System.Collections.Generic.List<CellChekReportWork> reports,
            IReadOnlyList<CellChekExam> exams, bool newestFirst)
        {
            var lHistory = plan.Pending.Where(lItem => !lItem.IsToday).Select(lItem => new CellChekWork() { Picture = lItem })
                .Concat(reports.Where(lReport => !lReport.IsToday && !lReport.IsFilesRecheck).Select(lReport => new CellChekWork() { Report = lReport })).ToList();

            if (lHistory.Count == 0) { return lHistory; }

            return HistoryOrder.ByPatient(lHistory, lWork => CellChekTransferPlanner.PatientKey(lWork.Exam), lWork => lWork.Exam.ExamDate.Ticks, LatestByPatientOf(exams), newestFirst)
                .ThenBy(lWork => lWork.Exam.Number).ThenBy(lWork => lWork.Report != null ? 1 : 0)
                .ThenBy(lWork => lWork.Picture == null ? string.Empty : lWork.Picture.EyeResult.Eye, StringComparer.Ordinal);
        }

        /// <summary>
        /// Each patient's newest exam date among the exams with cell pictures.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, long> LatestByPatientOf(IReadOnlyList<CellChekExam> exams)
        {
            return HistoryOrder.LatestByPatient(exams.Where(exam => exam != null && exam.Eyes.Any(eye => eye.HasCellImage)),
                CellChekTransferPlanner.PatientKey, exam => exam.ExamDate.Ticks);
        }

        /// <summary>
        /// Reports sent.
        /// </summary>
        public long ReportsSentCount
        {
            get { return Interlocked.Read(ref mReportsSentCount); }
        }

        private static CellChekReportRowFacts RowFactsOf(IReadOnlyDictionary<int, CellChekReportRowFacts> rowFacts, CellChekExam exam)
        {
            if (rowFacts == null || !rowFacts.TryGetValue(exam.Number, out var lFacts))
            {
                return null;
            }

            return lFacts;
        }

        /// <summary>
        /// Whether the bytes are within the report size limit, begin with the PDF
        /// header and carry the end-of-file marker within their last 64 bytes.
        /// </summary>
        internal static bool IsWholePdf(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 16 || bytes.Length > MaxReportBytes)
            {
                return false;
            }

            if (bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' || bytes[4] != '-')
            {
                return false;
            }

            for (int lLowest = Math.Max(0, bytes.Length - 64), lAt = bytes.Length - 5; lAt >= lLowest; lAt--)
            {
                if (bytes[lAt] == '%' && bytes[lAt + 1] == '%' && bytes[lAt + 2] == 'E' && bytes[lAt + 3] == 'O' && bytes[lAt + 4] == 'F')
                {
                    return true;
                }
            }

            return false;
        }
    }
}
