using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.DeviceMeasurements;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The CellChek connector's send units: one piece of work (a picture or an exam report) handed to
    /// the Working pipeline, the exam report made from CellChek's saved results and files, and the
    /// measurements block of an analysed eye. CellChek's own files are only read.
    /// </summary>
    public sealed partial class CellChekConnectorService
    {
        /// <summary>The ledger rows one picture's send writes, each as the outcome decided it.</summary>
        private sealed partial class PictureSend
        {
            /// <summary>The picture is a byte-identical copy of its keeper exam's picture.</summary>
            internal void WriteCopyLedger()
            {
                if (CellChekLedger.RememberIdenticalCopy(owner.mLedger, key, identical.KeeperNumber, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                    owner.NoteFoundSize(key, bytes.Length);
            }

            /// <summary>The cloud already held the picture.</summary>
            internal void WriteCloudLedger()
            {
                if (CellChekLedger.RememberHandledWithoutSend(owner.mLedger, key, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                    owner.NoteFoundSize(key, bytes.Length);
            }

            /// <summary>The picture was handed over.</summary>
            internal void WriteSentLedger()
            {
                owner.AddToLedger(key, bytes.Length, lastWriteUtcTicks, sha);
            }
        }

        /// <summary>The planner's already-sent answer: in the seen ledger, or reserved in the save lane.</summary>
        private bool HasAlreadyArrived(string key)
        {
            return IsLedgered(key) || IsReservedInCurrentScope(key);
        }

        /// <summary>The history pictures of this pass's plan still to go, in the history order.</summary>
        private IEnumerable<CellChekWork> MineMakeUpWork()
        {
            CellChekTransferPlan plan = mTransferPlan;
            if (plan == null)
                return Enumerable.Empty<CellChekWork>();
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            return HistoryWork(plan, new List<CellChekReportWork>(), mExams, App.aProcessNewestFirst)
                .Where(work => !HasAlreadyArrived(work.Key) && !IsBackingOff(work.Key, nowUtcTicks));
        }

        /// <summary>One piece of work: its picture, or its exam report.</summary>
        private async Task<SendOutcome> TrySendWorkAsync(CellChekWork work, CellChekPassContext pass, CellChekSendMode mode)
        {
            if (work == null || (work.Picture == null && work.Report == null))
                return SendOutcome.Skipped;
            return work.Picture != null
                ? await SendPictureAsync(pass, work.Picture, mode).ConfigureAwait(false)
                : await SendReportAsync(work.Report, pass, mode).ConfigureAwait(false);
        }

        /// <summary>The report the cloud already held (a PDF of this device at the exam time): a zero-length
        /// row stamped with the results' time, so results changed later still raise a new report.</summary>
        private void MarkReportAlreadyInCloud(string key, long changedTicks)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            string sha = CellChekLedger.PseudoShaOf(key);
            if (!mLedger.MarkRevision(key, 0L, Math.Max(0L, changedTicks), sha, nowUtcTicks))
                mLedger.Add(key, 0L, Math.Max(0L, changedTicks), sha, nowUtcTicks);
        }

        /// <summary>
        /// One exam's report: the copy check, the already-there check, CellChek's report files read, the
        /// PDF made and handed over under the report's working name. A report of results changed after
        /// the send, or made again with files that appeared later, goes under a revision name.
        /// </summary>
        private async Task<SendOutcome> SendReportAsync(CellChekReportWork work, CellChekPassContext pass, CellChekSendMode mode)
        {
            CellChekExam exam = work.Exam;
            string key = work.Key;
            string logText = ReportLogText(exam);
            CancellationToken ct = pass.Ct;
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            bool again = mode == CellChekSendMode.Again || work.IsReanalysis || work.IsFilesRecheck;
            if (IsReservedInCurrentScope(key) || (mode == CellChekSendMode.Auto && IsBackingOff(key, nowUtcTicks)))
                return SendOutcome.Skipped;
            if (!again && IsLedgered(key))
                return SendOutcome.Skipped;

            try
            {
                if (!again)
                {
                    // An exam CellChek saved twice (same picture, same results) goes once, under the keeper.
                    int? keeper = await IdenticalKeeperNumberAsync(exam, null, pass).ConfigureAwait(false);
                    if (keeper.HasValue)
                    {
                        CellChekExam keeperExam = KeeperExamOf(pass, exam, keeper.Value);
                        if (keeperExam == null || !IsInOrSaving(CellChekReport.KeyOf(keeperExam)))
                        {
                            WaitForKeeper(key, keeper.Value);
                            return SendOutcome.Skipped;
                        }
                        ClearCopyWait(key);
                        int keeperNumber = keeper.Value;
                        if (!await WriteLedgerAsync(key, logText, false,
                                () => CellChekLedger.RememberIdenticalCopy(mLedger, key, keeperNumber, DateTimeOffset.UtcNow.UtcDateTime.Ticks)).ConfigureAwait(false))
                            return SendOutcome.Skipped;
                        ClearNote(key);
                        await RecordIdenticalSkippedAsync("report", exam, null, keeperNumber).ConfigureAwait(false);
                        return SendOutcome.AlreadyInCloud;
                    }

                    SendOutcome? inCloud = await ReportCloudCheckAsync(work, pass, logText).ConfigureAwait(false);
                    if (inCloud.HasValue)
                        return inCloud.Value;
                }

                // CellChek's files of the report; a file CellChek is still writing is read again later.
                IReadOnlyList<CellChekReportFile> files = CellChekReportFiles.For(exam);
                CellChekReportInput input = CellChekReportInput.For(exam, RowFactsOf(pass.RowFacts, exam));
                int present = 0;
                foreach (CellChekReportFile file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    ReportFileRead read = await ReadReportFileAsync(pass.ReportFolders, file, ct).ConfigureAwait(false);
                    if (read.Changed)
                    {
                        Hold(key, CellChekPictureNoteKind.StillWriting, nowUtcTicks + ReportMissingRecheck.Ticks);
                        return SendOutcome.NotYet;
                    }
                    if (read.Bytes == null)
                        continue;
                    input.FilesFor(file.Eye).Accept(file, read.Bytes);
                    present++;
                }

                TimeSpan examAge = DateTime.Now - exam.ExamDate;
                if (present < files.Count && mode == CellChekSendMode.Auto && !work.IsFilesRecheck && examAge < ReportFilesWaitFor)
                {
                    Hold(key, CellChekPictureNoteKind.Missing, nowUtcTicks + ReportMissingRecheck.Ticks);
                    return SendOutcome.NotYet;
                }
                if (work.IsFilesRecheck && mLedger.TryGet(key, out var sentRow) && present <= StampFilesPresent(sentRow.LastWriteUtcTicks))
                {
                    // No file of the report appeared since it was sent.
                    ScheduleReportFilesRecheck(key, exam);
                    return SendOutcome.Skipped;
                }

                string problem;
                byte[] pdf;
                if (!CellChekReport.TryBuild(input, out pdf, out problem) || !IsWholePdf(pdf))
                {
                    HoldAfterFailure(key, CellChekPictureNoteKind.Rejected);
                    await RecordStageThrottledAsync("cellchek-report-rejected",
                        "An exam report could not be made from CellChek's files; it is tried again later. " + logText
                        + " problem=" + (problem ?? "not a whole PDF")).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }

                if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
                    return SendOutcome.NotYet;
                Dictionary<string, string> extracted = CellChekReport.ExtractedDataFor(exam, pass.DeviceName);
                if (extracted == null)
                    return SendOutcome.Skipped;

                string sha = Sha256Hex(pdf);
                long stamp = ReportStamp(work.ChangedAt, present);
                int size = pdf.Length;
                var handOver = new CellChekHandOver
                {
                    Key = key,
                    LogText = logText,
                    WorkingName = CellChekReport.WorkingNameOf(exam, WorkingNameMarker, IsLedgered(key) ? sha : null),
                    StageSuffix = ReportStageSuffix,
                    Bytes = pdf,
                    Sha = sha,
                    ExtractedData = extracted,
                    OriginFolderPath = pass.ReportFolders.DataFolder == null ? null : pass.ReportFolders.DataFolder.Path,
                    OriginFileName = null,
                    ExamDate = exam.ExamDate,
                    RecordLedger = () => CellChekLedger.RecordSend(mLedger, key, size, stamp, sha, DateTimeOffset.UtcNow.UtcDateTime.Ticks)
                };
                SendOutcome outcome = await CopyToWorkingFolderAsync(handOver, pass.Generation).ConfigureAwait(false);
                if (outcome == SendOutcome.HandedOver)
                {
                    Interlocked.Increment(ref mReportsSentCount);
                    if (present < files.Count)
                        ScheduleReportFilesRecheck(key, exam);
                    else
                        mReportFilesRecheckAtUtcTicks.Remove(key);
                    if (work.GoesWithoutPictures != null && work.GoesWithoutPictures.Count > 0)
                        await RecordStageThrottledAsync("cellchek-report-without-pictures",
                            "An exam report went without the picture(s) that could not go: " + string.Join(" and ", work.GoesWithoutPictures) + ". " + logText).ConfigureAwait(false);
                }
                else if (outcome == SendOutcome.Failed)
                {
                    HoldAfterFailure(key, CellChekPictureNoteKind.CopyFailed);
                }
                return outcome;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (CellChekFolderTimeoutException e)
            {
                HoldAfterFailure(key, CellChekPictureNoteKind.FolderSlow);
                await SetFailureAsync("folder not answering", "cellchek-folder-not-answering", "what=" + e.What).ConfigureAwait(false);
                return SendOutcome.Failed;
            }
            catch (Exception e)
            {
                HoldAfterFailure(key, CellChekPictureNoteKind.ReadFailed);
                await RecordStageThrottledAsync("cellchek-report-read-failed",
                    "CellChek's files of an exam report could not be read; it is skipped for now. " + logText
                    + " exceptionType=" + e.GetType().Name + " hresult=0x" + e.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }
        }

        /// <summary>
        /// One eye's measurements: CellChek's own numbers (and its histograms when its file matches the
        /// analysis) written as a DEVICE_MEASUREMENTS block on the eye's picture in DradeZa, or on the
        /// exam's report for a pachymetry exam. The ledger row keeps the block's id and the analysis it
        /// carries.
        /// </summary>
        private async Task<MeasurementsOutcome> TrySendMeasurementsAsync(MeasurementsCandidate candidate, CellChekPassContext pass)
        {
            CellChekExam exam = candidate.Exam;
            CellChekEyeResult eye = candidate.Eye;
            string logText = "exam " + exam.Number.ToString(CultureInfo.InvariantCulture) + " " + eye.Eye + " numbers";
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            try
            {
                // The histogram goes only when its totals agree with the analysis; a missing one is
                // looked for again (flag 1), a matching one closes the block (flag 2).
                string histogramText = null;
                int histogramFlag = 0;
                if (!exam.IsPachyOnly && eye.IsAnalyzed && !string.IsNullOrWhiteSpace(eye.GraphFile))
                {
                    histogramText = await ReadHistogramAsync(eye, exam, pass.ReportFolders, pass.Ct).ConfigureAwait(false);
                    histogramFlag = histogramText != null && CellChekMeasurements.HistogramMatchesAnalysis(histogramText, eye.CellCount) ? 2 : 1;
                    if (histogramFlag == 1)
                    {
                        histogramText = null;
                        mMeasurementsHistogramRecheckAt[candidate.Key] = nowUtcTicks + MeasurementsHistogramRecheck.Ticks;
                    }
                }
                if (candidate.HistogramsOnly && histogramFlag != 2)
                {
                    mMeasurementsHistogramRecheckAt[candidate.Key] = nowUtcTicks + MeasurementsHistogramRecheck.Ticks;
                    return MeasurementsOutcome.NotYet;
                }

                DeviceMeasurementsBlock block = MeasurementsBlockOf(exam, eye, histogramText, nowUtcTicks);
                if (block.Values.Count == 0)
                {
                    await WriteLedgerAsync(candidate.Key, logText, false,
                        () => WriteMeasurementsRow(candidate.Key, 0L, MeasurementsStamp(eye, histogramFlag), CellChekLedger.PseudoShaOf(candidate.Key))).ConfigureAwait(false);
                    return MeasurementsOutcome.NothingToSend;
                }
                string json = DeviceMeasurementsJson.Serialize(block);
                if (!DeviceMeasurementsJson.FitsSizeLimit(json))
                    return MeasurementsOutcome.NothingToSend;

                // The picture (or, for pachymetry, the exam report) the numbers belong to.
                CellChekPersonCloudFacts facts = await GuardAsync(
                    OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(exam.LastName, exam.FirstName, exam.DateOfBirth),
                    CloudCheckTimeout, pass.Ct, "measurements cloud check").ConfigureAwait(false);
                if (facts == null || facts.Status == OptosAdvanceCloudPresence.Failed || !facts.PatientId.HasValue)
                {
                    MeasurementsNotYet(candidate.Key);
                    return MeasurementsOutcome.NotYet;
                }
                string device = (pass.DeviceName ?? string.Empty).Trim();
                List<CloudImageFact> targets = exam.IsPachyOnly
                    ? ExamReportsInCloud(facts.Facts, device, exam.ExamDate)
                    : facts.Facts.Where(fact => fact != null && !fact.IsDateOnly
                            && string.Equals(fact.DeviceName, device, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(fact.FileType, "PDF", StringComparison.Ordinal)
                            && string.Equals(fact.Eye, eye.Eye, StringComparison.OrdinalIgnoreCase)
                            && (fact.CapturedLocal - exam.ExamDate).Duration() <= MeasurementsPictureMatch)
                        .GroupBy(fact => fact.ImageId).Select(group => group.First()).ToList();
                if (targets.Count != 1)
                {
                    MeasurementsNotYet(candidate.Key);
                    return MeasurementsOutcome.NotYet;
                }
                Guid imageId = targets[0].ImageId;

                List<ImageAnnotationInfo> annotations = await GuardAsync(
                    ApiService.Instance.GetImageAnnotationsAsync(imageId, facts.PatientId.Value),
                    CloudCheckTimeout, pass.Ct, "measurements annotations").ConfigureAwait(false) ?? new List<ImageAnnotationInfo>();
                string deviceExamId = exam.Number.ToString(CultureInfo.InvariantCulture);
                ImageAnnotationInfo existing = annotations.FirstOrDefault(annotation => IsSameMeasurementsBlock(annotation, deviceExamId, eye.Eye));
                if (candidate.AnnotationId.HasValue && (existing == null || existing.Id != candidate.AnnotationId.Value))
                {
                    // The block this PC wrote is gone (deleted, or another sign-in's copy).
                    return await MarkMeasurementsCopyGoneAsync(candidate.Key, pass, eye, existing == null ? "deleted" : "another copy", logText).ConfigureAwait(false);
                }
                SetMeasurementsCopyGone(candidate.Key, false);
                if (existing != null && !candidate.AnnotationId.HasValue && IsSameAnalysis(existing, eye))
                {
                    Guid foundId = existing.Id;
                    await WriteLedgerAsync(candidate.Key, logText, false,
                        () => WriteMeasurementsRow(candidate.Key, json.Length, MeasurementsStamp(eye, histogramFlag), LedgerShaOfAnnotation(foundId))).ConfigureAwait(false);
                    ReportMeasurements(pass.DeviceName, eye.Eye, "already-there");
                    return MeasurementsOutcome.AlreadyThere;
                }

                Guid annotationId;
                try
                {
                    annotationId = await GuardAsync(
                        ApiService.Instance.PostImageAnnotationAsync(imageId, DeviceMeasurementsAnnotationType, json, existing?.Id),
                        CloudCheckTimeout, pass.Ct, "measurements save").ConfigureAwait(false);
                }
                catch (AnnotationTypeNotAcceptedException)
                {
                    return await MarkMeasurementsServerNotReadyAsync(nowUtcTicks, pass, eye, logText).ConfigureAwait(false);
                }
                Interlocked.Exchange(ref mMeasurementsServerNotReady, 0);
                await WriteLedgerAsync(candidate.Key, logText, false,
                    () => WriteMeasurementsRow(candidate.Key, json.Length, MeasurementsStamp(eye, histogramFlag), LedgerShaOfAnnotation(annotationId))).ConfigureAwait(false);
                mMeasurementsRetry.Remove(candidate.Key);
                Interlocked.Increment(ref mMeasurementsSentCount);
                ReportMeasurements(pass.DeviceName, eye.Eye, "sent");
                await RecordStageThrottledAsync("cellchek-measurements-sent",
                    "CellChek's numbers were written beside the picture in DradeZa. " + logText).ConfigureAwait(false);
                return MeasurementsOutcome.Posted;
            }
            catch (OperationCanceledException) when (pass.Ct.IsCancellationRequested)
            {
                throw;
            }
            catch (CellChekFolderTimeoutException e)
            {
                RetryMeasurementsAt(candidate.Key, MeasurementsFailureWait);
                await RecordStageThrottledAsync("cellchek-measurements-slow", "what=" + e.What + " " + logText).ConfigureAwait(false);
                return MeasurementsOutcome.Failed;
            }
            catch (Exception e)
            {
                RetryMeasurementsAt(candidate.Key, MeasurementsUnclearRetry);
                await RecordStageThrottledAsync("cellchek-measurements-failed",
                    "CellChek's numbers could not be written; tried again later. " + logText + " exceptionType=" + e.GetType().Name).ConfigureAwait(false);
                return MeasurementsOutcome.Failed;
            }
        }

        /// <summary>The block of one eye: CellChek's own values as it saved them, never recalculated.</summary>
        private static DeviceMeasurementsBlock MeasurementsBlockOf(CellChekExam exam, CellChekEyeResult eye, string histogramText, long nowUtcTicks)
        {
            var block = new DeviceMeasurementsBlock
            {
                Source = new DeviceMeasurementSource("Garvilia", "CellChek"),
                Exam = new DeviceMeasurementExam
                {
                    Eye = eye.Eye,
                    ExamTime = exam.ExamDate,
                    ExamTimeBasis = "CellChek PC clock, as stored in its database",
                    DeviceExamId = exam.Number.ToString(CultureInfo.InvariantCulture),
                    AnalysisTime = eye.AnalysisDate
                },
                Sender = new DeviceMeasurementSender("DradeZa", AppVersion(), ConnectorName, new DateTime(nowUtcTicks, DateTimeKind.Utc))
            };
            if (eye.IsAnalyzed)
            {
                AddMeasurement(block, "CD", "Cell density", eye.CellDensity, "cells/mm²");
                AddMeasurement(block, "CV", "Coefficient of variation", eye.CoefficientOfVariation, "%");
                AddMeasurement(block, "HEX", "Hexagonality", eye.Hexagonality, "%");
                AddMeasurement(block, "NUM", "Cells counted", eye.CellCount, null);
            }
            if (eye.PachyMicrons.HasValue && eye.PachyMicrons.Value > 0 && eye.PachyMicrons.Value != 999)
                AddMeasurement(block, "PACHY", "Central pachymetry", eye.PachyMicrons, "µm");
            foreach (CellChekPachyReading reading in eye.PachyReadings ?? new CellChekPachyReading[0])
            {
                if (reading == null || reading.AverageMicrons <= 0 || reading.AverageMicrons == 999)
                    continue;
                block.Values.Add(DeviceMeasurementValue.FromInteger("PACHY_" + reading.Region.ToUpperInvariant(),
                    "Pachymetry " + reading.Region.ToLowerInvariant(), reading.AverageMicrons, "µm"));
            }
            string problem;
            CellChekHistogram histogram = histogramText == null ? null : CellChekHistogram.Parse(histogramText, out problem);
            if (histogram != null)
            {
                block.Histograms.Add(new DeviceMeasurementHistogram("AREA", "Cell area", "µm²",
                    histogram.AreaCounts.Select((count, index) => new DeviceMeasurementBin(CellChekHistogram.AreaBinLabels[index], count))));
                block.Histograms.Add(new DeviceMeasurementHistogram("SIDES", "Cell sides", null,
                    histogram.SideCounts.Select((count, index) => new DeviceMeasurementBin(CellChekHistogram.SideBinLabels[index], count))));
            }
            return block;
        }

        private static void AddMeasurement(DeviceMeasurementsBlock block, string code, string label, int? value, string unit)
        {
            if (value.HasValue)
                block.Values.Add(DeviceMeasurementValue.FromInteger(code, label, value.Value, unit));
        }
    }
}
