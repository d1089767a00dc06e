using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.OptosLocal;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// A clerk's button press for one picture or report, on the UI thread. Checks every stop
        /// before the press is queued — CellChek watching off, autosave off, an unknown, held or
        /// reserved row, a send that does not fit whether the row was already sent — so the sentence
        /// returned says exactly why nothing will be sent.
        /// </summary>
        /// <returns>Null when queued, otherwise the plain sentence the button shows.</returns>
        public string RequestSend(string key, CellChekSendMode mode)
        {
            if (mode != CellChekSendMode.Now && mode != CellChekSendMode.Again)
            {
                return "Only Send now and Send again can be asked for here.";
            }
            if ((!App.aCellChekConnectorEnabled || !IsRunning))
            {
                return "Not sent: CellChek watching is off. Turn on 'Watch CellChek on this PC' first.";
            }
            if (!App.aAutoSave)
            {
                return "Not sent: Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.";
            }
            CellChekBrowseSnapshot snapshot = CurrentSnapshot;
            if (snapshot == null || string.IsNullOrEmpty(key))
            {
                return "This line is no longer in CellChek's list. Press Refresh list.";
            }
            string logText;
            if (snapshot.ExamIndex.TryGetValue(key, out CellChekExamEye row))
            {
                // Planned with the same clock the send lane uses, at the moment the button is
                // pressed, so a press the lane would park reports its reason instead.
                CellChekTransferItem plannedNow = CellChekTransferPlanner.ItemFor(
                    row.Exam, row.Eye, DateTime.Now);
                CellChekIdentity held;
                if (plannedNow == null)
                {
                    held = CellChekIdentity.Resolve(row.Exam, row.Eye);
                    return HeldSentence(held.ParkReason);
                }
                logText = "exam " + row.Exam.Number.ToString(CultureInfo.InvariantCulture) + " " + row.Eye.Eye;
            }
            else if (snapshot.ReportIndex != null && snapshot.ReportIndex.TryGetValue(key, out CellChekExam reportExam))
            {
                string refused = ReportRefusal(snapshot, reportExam, mode);
                if (refused != null)
                {
                    return refused;
                }
                logText = ReportLogText(reportExam);
            }
            else
            {
                return "This line is no longer in CellChek's list. Press Refresh list.";
            }
            if (snapshot.ReservedKeys.Contains(key))
            {
                return "An earlier copy is still waiting to be saved. Press the button again once the line says Sent.";
            }
            bool alreadySent = snapshot.Ledger.ContainsKey(key);
            if (mode == CellChekSendMode.Now && alreadySent)
            {
                return "This was already sent. Press Refresh list.";
            }
            if (mode == CellChekSendMode.Again && !alreadySent)
            {
                return "This has not gone from this PC yet. Press Refresh list, then Send now.";
            }
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mManualLock)
            {
                ExpireManualRequestsLocked(nowUtcTicks);
                if (mManualRequests.TryGetValue(key, out ManualRequest existing)
                    && (existing.State == CellChekManualSendState.Queued
                    || existing.State == CellChekManualSendState.Working))
                {
                    return "This is already being sent.";
                }
                if (mManualRequests.Values.Count(request => request.State == CellChekManualSendState.Queued
                    || request.State == CellChekManualSendState.Working) >= MaxManualOutstanding)
                {
                    return "Many pictures are already waiting to be sent by hand. Wait for them to finish, then try again.";
                }
                mManualRequests[key] = new ManualRequest
                {
                    Key = key,
                    LogText = logText,
                    Mode = mode,
                    State = CellChekManualSendState.Queued,
                    Text = mode == CellChekSendMode.Again
                        ? "Send again asked for: goes after today's pictures"
                        : "Send now asked for: goes after today's pictures",
                    QueuedUtcTicks = nowUtcTicks,
                    UpdatedUtcTicks = nowUtcTicks
                };
                mManualVersion++;
            }
            RecordStageAsync("cellchek-manual-send-requested", logText + " mode=" + (mode == CellChekSendMode.Again ? "again" : "now"));
            return null;
        }

        // Only a CellChek report with results and nothing holding it may be sent by hand; otherwise
        // the reason is returned.
        private static string ReportRefusal(
            CellChekBrowseSnapshot snapshot,
            CellChekExam exam,
            CellChekSendMode mode)
        {
            if (!CellChekReport.HasResults(exam))
            {
                return "Nothing to send: CellChek has no results for this exam.";
            }
            CellChekParkReason park = CellChekReport.ParkReasonOf(exam);
            if (park != CellChekParkReason.None)
            {
                return HeldSentence(park);
            }
            return null;
        }

        /// <summary>Changes whenever a press changes; read under the same lock the presses are changed under.</summary>
        public int ManualSendVersion
        {
            get
            {
                lock (mManualLock)
                {
                    ExpireManualRequestsLocked(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    return mManualVersion;
                }
            }
        }

        /// <summary>
        /// The button words per press, keyed by the same keys as the snapshot, newest first. A sent
        /// press is shown only for a short while.
        /// </summary>
        public IReadOnlyDictionary<string, CellChekManualSend> GetManualSendStates()
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mManualLock)
            {
                ExpireManualRequestsLocked(nowUtcTicks);
                return mManualRequests.Values.Where(request => request.State != CellChekManualSendState.Done
                    || nowUtcTicks - request.UpdatedUtcTicks < ManualDoneShownFor.Ticks)
                    .OrderByDescending(request => request.UpdatedUtcTicks)
                    .Take(MaxManualStates)
                    .ToDictionary(request => request.Key, request => new CellChekManualSend(request.State, request.Text), StringComparer.Ordinal);
            }
        }

        // True while a press is still waiting to be sent.
        private bool HasManualRequests
        {
            get
            {
                long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                lock (mManualLock)
                {
                    ExpireManualRequestsLocked(nowUtcTicks);
                    return mManualRequests.Values.Any(request => request.State == CellChekManualSendState.Queued);
                }
            }
        }

        // A press still waiting after its lifetime fails with its sentence; a finished one is
        // dropped after the same time, and a sent one stops being shown after a short while.
        private void ExpireManualRequestsLocked(long nowUtcTicks)
        {
            List<string> staleSentenceKeys = null;
            foreach (ManualRequest request in mManualRequests.Values)
            {
                bool outstanding = request.State == CellChekManualSendState.Queued
                    || request.State == CellChekManualSendState.Working;
                if (outstanding && nowUtcTicks - request.QueuedUtcTicks >= ManualRequestLifetime.Ticks)
                {
                    request.State = CellChekManualSendState.Failed;
                    request.Text = "Not sent: it waited more than 10 minutes (today's pictures go first, or DradeZa was not ready). Press the button again.";
                    request.UpdatedUtcTicks = nowUtcTicks;
                    mManualVersion++;
                }
                else if (!outstanding && nowUtcTicks - request.UpdatedUtcTicks >= ManualRequestLifetime.Ticks)
                {
                    (staleSentenceKeys ?? (staleSentenceKeys = new List<string>())).Add(request.Key);
                }
                else if (request.State == CellChekManualSendState.Done && !request.DoneHidden
                    && nowUtcTicks - request.UpdatedUtcTicks >= ManualDoneShownFor.Ticks)
                {
                    request.DoneHidden = true;
                    mManualVersion++;
                }
            }
            if (staleSentenceKeys != null)
            {
                foreach (string key in staleSentenceKeys)
                {
                    mManualRequests.Remove(key);
                }
                mManualVersion++;
            }
        }

        private void FinishManual(ManualRequest request, CellChekManualSendState state, string text)
        {
            lock (mManualLock)
            {
                request.State = state;
                request.Text = text;
                request.UpdatedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                request.DoneHidden = false;
                mManualVersion++;
            }
        }

        // Fails every press still queued with the same sentence, so it says why now instead of
        // after its lifetime runs out.
        private void FailQueuedManualRequests(string text)
        {
            lock (mManualLock)
            {
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                foreach (ManualRequest request in mManualRequests.Values.Where(r => r.State == CellChekManualSendState.Queued).ToArray())
                {
                    request.State = CellChekManualSendState.Failed;
                    request.Text = text;
                    request.UpdatedUtcTicks = now;
                    mManualVersion++;
                }
            }
        }

        // Fails every press in the list from the given position on with the same sentence.
        private void FailManualRest(List<ManualRequest> due, int from, string text)
        {
            foreach (ManualRequest request in due.Skip(from))
            {
                FinishManual(request, CellChekManualSendState.Failed, text);
            }
        }

        // Builds the work for one queued press. A row still in this pass's list supplies a fresh
        // plan (its name and cell picture), or the row's reason when CellChek no longer accepts it.
        // A CellChek report is found among the pass's exams by its own key.
        private CellChekWork ManualWorkFor(ManualRequest request, CellChekPassContext pass, IReadOnlyDictionary<string, CellChekExamEye> examIndex)
        {
            if (examIndex != null && examIndex.TryGetValue(request.Key, out CellChekExamEye current))
            {
                CellChekTransferItem plannedNow = CellChekTransferPlanner.ItemFor(current.Exam, current.Eye, DateTime.Now);
                if (plannedNow == null)
                {
                    CellChekIdentity held = CellChekIdentity.Resolve(current.Exam, current.Eye);
                    FinishManual(request, CellChekManualSendState.Failed, HeldSentence(held.ParkReason));
                    return null;
                }
                return new CellChekWork { Picture = plannedNow };
            }
            CellChekExam exam = pass.Exams.FirstOrDefault(candidate =>
                candidate != null
                && string.Equals(CellChekReport.KeyOf(candidate), request.Key, StringComparison.Ordinal));
            if (exam == null)
            {
                FinishManual(request, CellChekManualSendState.Failed, "Not sent: this exam is no longer in CellChek's list.");
                return null;
            }
            if (!CellChekReport.HasResults(exam) || CellChekReport.ParkReasonOf(exam) != CellChekParkReason.None)
            {
                FinishManual(request, CellChekManualSendState.Failed,
                    CellChekReport.HasResults(exam)
                        ? HeldSentence(CellChekReport.ParkReasonOf(exam))
                        : "Nothing to send: CellChek has no results for this exam.");
                return null;
            }
            var manual = new CellChekReportWork { Exam = exam, Key = request.Key };
            manual.IsToday = exam.ExamDate.Date == DateTime.Now.Date;
            manual.ChangedAt = CellChekReport.ResultsChangedAt(exam);
            return new CellChekWork { Report = manual };
        }

        // A press is a new try for that work, so a note left by an earlier try must not cover
        // whatever happens to this one.
        private void ClearNoteForManualTry(string key)
        {
            // Any account of where that upload stopped is a fact about one try at it, never
            // about the next one asked for.
            ClearCopyWait(key);
            if (mNotes.Remove(key))
            {
                TouchSnapshot();
            }
        }

        // The plain sentence the clerk sees right after asking; null when the hand-over has run and
        // left nothing to explain.
        private string NoteSentence(string key)
        {
            if (!mNotes.TryGetValue(key, out CellChekPictureNote note))
            {
                return null;
            }
            if (key.StartsWith(ReportKeyPrefix, StringComparison.Ordinal))
            {
                return "Not sent: " + ReportNoteReason(note.Kind);
            }
            switch (note.Kind)
            {
                case CellChekPictureNoteKind.Missing:
                    return "Not sent: the picture file is not in CellChek's Image folder.";
                case CellChekPictureNoteKind.StillWriting:
                    return "Not sent yet: CellChek is still writing the picture. Press the button again in a minute.";
                case CellChekPictureNoteKind.EmptyFile:
                    return "Not sent: The picture file in CellChek's Image folder is empty (0 bytes). It is looked at again later.";
                case CellChekPictureNoteKind.ForeignFileName:
                    return "Not sent: CellChek names a picture file that does not belong to this exam. Check the exam in CellChek.";
                case CellChekPictureNoteKind.TooLarge:
                    return "Not sent: the picture is too large. Check it in CellChek.";
                case CellChekPictureNoteKind.NotWholeJpeg:
                    return "Not sent: the picture is not a whole JPEG (CellChek may still be saving it). Press the button again in a minute.";
                case CellChekPictureNoteKind.FolderSlow:
                    return "Not sent: CellChek's folder did not answer in time. Check the CellChek PC is on and its folder is reachable.";
                case CellChekPictureNoteKind.ReadFailed:
                    return "Not sent: the picture could not be read from the CellChek folder. Press the button again in a minute.";
                case CellChekPictureNoteKind.CloudSlow:
                    return "Not sent: DradeZa could not check whether it already has this picture. Press the button again in a minute.";
                default:
                    return "Not sent: the hand-over failed (DradeZa's save area, sign-in or disk not ready). If this stays, sign out and in again, or restart DradeZa.";
            }
        }

        private static string HeldSentence(CellChekParkReason reason)
        {
            switch (reason)
            {
                case CellChekParkReason.MissingName:
                    return "Not sent: no name in CellChek. Add the name in CellChek first.";
                case CellChekParkReason.MissingOrInvalidBirthDate:
                    return "Not sent: no usable birth date in CellChek. Fix it in CellChek first.";
                case CellChekParkReason.DeletedInCellChek:
                    return "Not sent: this exam is deleted in CellChek.";
                case CellChekParkReason.NoPicture:
                    return "Nothing to send: this eye has no cell picture.";
                default:
                    return "Not sent: CellChek has no usable name and birth date for it. Fix it in CellChek first.";
            }
        }

        // Measurement blocks this PC has handed to DradeZa's server since it started.
        public long MeasurementsSentCount => Interlocked.Read(ref mMeasurementsSentCount);

        // True while CellChek's numbers are waiting because DradeZa's server did not have
        // the picture yet.
        public bool MeasurementsWaitingForServer => Volatile.Read(ref mMeasurementsServerNotReady) != 0;

        private void ResetMeasurementsLane()
        {
            mMeasurementsRetry.Clear();
            mMeasurementsHistogramRecheckAt.Clear();
            mMeasurementsCopyGone.Clear();
        }

        private void SetMeasurementsCopyGone(string key, bool gone)
        {
            if (gone ? mMeasurementsCopyGone.Add(key) : mMeasurementsCopyGone.Remove(key))
            {
                TouchSnapshot();
            }
        }

        // True when the block's exam carries the eye's analysis time, written the same way; an eye
        // without an analysis time matches only a block whose exam has none.
        internal static bool IsSameAnalysis(ImageAnnotationInfo annotation, CellChekEyeResult eye)
        {
            JObject analysis = annotation == null
                ? null
                : ApiService.PropertyOf(annotation.Data as JObject, "exam") as JObject;
            JToken when = analysis == null ? null : ApiService.PropertyOf(analysis, "analysisTime");
            if (eye != null && !eye.AnalysisDate.HasValue)
            {
                return analysis != null && when == null;
            }
            if (when == null || eye == null)
            {
                return false;
            }
            string saved = when.Type == JTokenType.Date
                ? LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson.LocalTimeText(when.Value<DateTime>())
                : when.ToString();
            return string.Equals(saved, LORVIDEX.Core.DeviceMeasurements.DeviceMeasurementsJson.LocalTimeText(eye.AnalysisDate.Value), StringComparison.Ordinal);
        }

        // The ledger's rows for measurements this PC has sent.
        private static long CountSentMeasurements(OptosLocalSeenLedger ledger)
        {
            return ledger == null ? 0 : ledger.Rows.Count(row => row.FileName.StartsWith("cellchek-meas|", StringComparison.Ordinal) && row.SizeBytes > 0);
        }

        internal static long MeasurementsStamp(CellChekEyeResult eye, int histogramFlag)
        {
            return StampSeconds(AnalysisTicksOf(eye)) + Math.Max(0, Math.Min(2, histogramFlag));
        }

        // The shared ledger's 64-hex file name spelled as well as a SHA can be: the annotation's own
        // GUID in its first 32 hex, then 32 zeros, lower-case.
        internal static string LedgerShaOfAnnotation(Guid annotationId)
        {
            return annotationId.ToString("N") + new string('0', 32);
        }

        internal static Guid? AnnotationIdOfLedgerSha(string sha)
        {
            if (sha == null || sha.Length != 64 || sha.Substring(32) != new string('0', 32)
                || !Guid.TryParseExact(sha.Substring(0, 32), "N", out Guid id) || id == Guid.Empty)
            {
                return null;
            }
            return id;
        }

        private static long AnalysisTicksOf(CellChekEyeResult eye)
        {
            return eye.AnalysisDate.HasValue ? Math.Max(0L, eye.AnalysisDate.Value.Ticks) : 0L;
        }

        // Cheap test whether this pass should start the measurements lane at all: the lane's wait
        // has run out and at least one candidate is due.
        private bool MeasurementsLaneMayHaveWork(IReadOnlyList<CellChekExam> exams, HashSet<string> reservedKeys)
        {
            try
            {
                long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                return nowUtcTicks >= Interlocked.Read(ref mMeasurementsLaneWaitUntilUtcTicks)
                    && MeasurementsCandidatesOf(exams, DateTime.Now, reservedKeys, nowUtcTicks).Any();
            }
            catch (Exception e)
            {
                _ = RecordStageThrottledAsync("cellchek-measurements-plan-failed", "CellChek's numbers could not be planned this pass; pictures go on. exceptionType=" + e.GetType().Name);
                return false;
            }
        }

        // True when the eye has at least one real pachymetry reading (999 means no reading).
        internal static bool HasPachyReading(CellChekEyeResult eye)
        {
            return eye != null && eye.PachyReadings != null
                && eye.PachyReadings.Any(reading => reading != null && reading.AverageMicrons > 0 && reading.AverageMicrons != 999);
        }

        // The exam's PDF reports already in the cloud: same device, both eyes or no eye, a real
        // capture time close to the exam's, one per image.
        internal static List<CloudImageFact> ExamReportsInCloud(IEnumerable<CloudImageFact> facts, string deviceName, DateTime examLocal)
        {
            string device = (deviceName ?? string.Empty).Trim();
            return (facts ?? Enumerable.Empty<CloudImageFact>())
                .Where(fact => fact != null
                    && !fact.IsDateOnly
                    && device.Length > 0
                    && string.Equals(fact.DeviceName, device, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(fact.FileType, "PDF", StringComparison.Ordinal)
                    && (fact.Eye == null || string.Equals(fact.Eye, "OU", StringComparison.Ordinal))
                    && (fact.CapturedLocal - examLocal).Duration() <= MeasurementsPictureMatch)
                .GroupBy(fact => fact.ImageId)
                .Select(group => group.First())
                .ToList();
        }

        private void WriteMeasurementsRow(string key, long bytes, long stamp, string sha)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (!mLedger.MarkRevision(key, bytes, stamp, sha, nowUtcTicks))
            {
                mLedger.Add(key, bytes, stamp, sha, nowUtcTicks);
            }
        }

        // Waits a little longer each time the numbers are not there yet, up to the last step.
        private void MeasurementsNotYet(string key)
        {
            mMeasurementsRetry.TryGetValue(key, out MeasurementsRetry retry);
            TimeSpan wait = MeasurementsNotYetSteps[Math.Min(retry.Tries, MeasurementsNotYetSteps.Length - 1)];
            retry.Tries++;
            retry.AtUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + wait.Ticks;
            mMeasurementsRetry[key] = retry;
        }

        private void RetryMeasurementsAt(string key, TimeSpan wait)
        {
            mMeasurementsRetry.TryGetValue(key, out MeasurementsRetry retry);
            retry.AtUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + wait.Ticks;
            mMeasurementsRetry[key] = retry;
        }

        // True when the annotation is a device-measurements block for the same device exam and eye.
        internal static bool IsSameMeasurementsBlock(ImageAnnotationInfo annotation, string deviceExamId, string eye)
        {
            if (annotation == null || !string.Equals(annotation.Type, DeviceMeasurementsAnnotationType, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            JObject exam = ApiService.PropertyOf(annotation.Data as JObject, "exam") as JObject;
            if (exam == null)
            {
                return false;
            }
            JToken examId = ApiService.PropertyOf(exam, "deviceExamId");
            JToken examEye = ApiService.PropertyOf(exam, "eye");
            return examId != null && examEye != null
                && string.Equals(examId.ToString(), deviceExamId, StringComparison.Ordinal)
                && string.Equals(examEye.ToString(), eye, StringComparison.OrdinalIgnoreCase);
        }

        private static void ReportMeasurements(string deviceName, string eye, string outcome)
        {
            try
            {
                var properties = new Dictionary<string, string>
                {
                    { "connector", "cellchek" },
                    { "device", deviceName ?? string.Empty },
                    { "eye", eye ?? string.Empty },
                    { "outcome", outcome }
                };
                App.LogTelemetry("DeviceMeasurementsSent", null, properties, null);
            }
            catch
            {
                // Telemetry never stops the lane.
            }
        }
    }
}
