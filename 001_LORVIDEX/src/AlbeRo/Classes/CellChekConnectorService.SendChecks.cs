/*
 * Decides, before an exam report is sent, whether the cloud already holds it, finds the exam whose
 * pictures an exam's eyes copy, and picks the eyes whose measurements are due to be read.
 * ReportCloudCheckAsync returns null to let sending go on, or an outcome that ends the work.
 * IdenticalKeeperNumberAsync asks IdenticalPictureVerdictAsync about each eye and accepts only one
 * keeper shared by all eyes. MeasurementsCandidatesOf filters the pass's exams lazily against the
 * ledger (mLedger), the keys this pass has reserved, and two per-key timing maps
 * (mMeasurementsRetry, mMeasurementsHistogramRecheckAt).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        // The already-there check of an exam report: a PDF of this device, taken at the
        // exam's time and covering both eyes, means the report is not sent again. Returns
        // null when the report should go on to be sent.
        private async Task<SendOutcome?> ReportCloudCheckAsync(CellChekReportWork work, CellChekPassContext pass, string logText)
        {
            CellChekExam exam = work.Exam;
            CellChekPersonCloudFacts facts = null;
            bool timedOut = false;
            try
            {
                // GuardAsync bounds the lookup by CloudCheckTimeout and the pass's cancellation
                // token. Only its timeout exception is caught here, so any other exception reaches
                // the caller.
                facts = await GuardAsync(OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(exam.LastName, exam.FirstName, exam.DateOfBirth), CloudCheckTimeout, pass.Ct, "report cloud check").ConfigureAwait(false);
            }
            catch (CellChekFolderTimeoutException)
            {
                timedOut = true;
            }

            // A timeout and a failed lookup both go to HoldForSlowCloudAsync under different stage
            // names, so the report is never sent without the check having answered.
            if (timedOut)
            {
                return await HoldForSlowCloudAsync(work.Key, "cellchek-cloud-check-slow", "DradeZa's already-there check of an exam report did not answer in time; nothing was sent.").ConfigureAwait(false);
            }

            if (facts == null || facts.Status == OptosAdvanceCloudPresence.Failed)
            {
                return await HoldForSlowCloudAsync(work.Key, "cellchek-cloud-check-failed", "DradeZa's already-there check of an exam report could not look the patient up; nothing was sent.").ConfigureAwait(false);
            }

            // With no patient in the cloud no fact can match, so the report goes on to be sent.
            if (!facts.PatientFound)
            {
                return null;
            }

            // A missing device name compares as empty, and device matching below ignores case.
            string deviceName = (pass.DeviceName ?? string.Empty).Trim();
            bool typeUnknown = false;
            foreach (CloudImageFact fact in facts.Facts)
            {
                if (fact == null || fact.IsDateOnly || !string.Equals(fact.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Duration makes the tolerance work both ways. With a tolerance of, say, two
                // minutes, a fact captured 90 seconds before or after the exam date passes, while
                // one three minutes off is skipped.
                if ((fact.CapturedLocal - exam.ExamDate).Duration() > ReportCloudTolerance)
                {
                    continue;
                }

                // Only a PDF whose eye is absent or exactly "OU" counts, and both comparisons are
                // case-sensitive. A fact with no file type at all is remembered, so the doubt can
                // be logged if nothing matches.
                if (!string.Equals(fact.FileType, "PDF", StringComparison.Ordinal) || (fact.Eye != null && !string.Equals(fact.Eye, "OU", StringComparison.Ordinal)))
                {
                    if (fact.FileType == null)
                    {
                        typeUnknown = true;
                    }

                    continue;
                }

                // The first matching fact ends the loop. The key is copied into a local for the
                // lambda, and if WriteLedgerAsync returns false the outcome is Skipped rather than
                // AlreadyInCloud.
                var changedTicks = ReportStamp(work.ChangedAt, -1);
                string key = work.Key;
                if (!await WriteLedgerAsync(key, logText, false, () => MarkReportAlreadyInCloud(key, changedTicks)).ConfigureAwait(false))
                {
                    return SendOutcome.Skipped;
                }

                ClearNote(key);
                await RecordStageThrottledAsync("cellchek-report-cloud-skip", "An exam report the cloud already held (a PDF of this device at the exam time) was not sent again. " + logText).ConfigureAwait(false);
                return SendOutcome.AlreadyInCloud;
            }

            // This is reached only when no fact matched. An untyped file near the exam time is
            // logged, but the report still goes on to be sent.
            if (typeUnknown)
            {
                await RecordStageThrottledAsync("cellchek-report-cloud-unclear", "The cloud holds a file of this device at an exam's time whose type it does not say; the report goes by the ledger alone. " + logText).ConfigureAwait(false);
            }

            return null;
        }

        // The number of the exam whose pictures every eye of this exam copies, when all of
        // them copy the same exam and carry the same results; null otherwise.
        private async Task<int?> IdenticalKeeperNumberAsync(CellChekExam exam, string onlyEye, CellChekPassContext pass)
        {
            // Pachy-only exams never have a keeper.
            if (exam == null || exam.IsPachyOnly)
            {
                return null;
            }

            // With onlyEye set, only that eye is checked, and eyes without a picture are skipped.
            // Any checked eye with no siblings, no copy verdict, different results from the
            // keeper's same eye, or a different keeper from an earlier eye makes the whole answer
            // null. For example, right eye copying exam 7 and left eye copying exam 9 gives null.
            int? keeperNumber = null;
            bool anyPicture = false;
            foreach (CellChekEyeResult eye in exam.Eyes)
            {
                if (eye == null || (onlyEye != null && !string.Equals(eye.Eye, onlyEye, StringComparison.Ordinal)))
                {
                    continue;
                }

                string picture = CellChekIdenticalPictures.PictureOf(exam, eye.Eye);
                if (picture == null)
                {
                    continue;
                }

                anyPicture = true;
                // Checking for siblings first avoids hashing a picture that the verdict would turn
                // away anyway.
                if (CellChekIdenticalPictures.SiblingsOf(pass.Exams, exam, eye.Eye).Count == 0)
                {
                    return null;
                }

                string sha = await GetPictureShaAsync(pass, picture).ConfigureAwait(false);
                CellChekIdenticalVerdict verdict = await IdenticalPictureVerdictAsync(exam, eye.Eye, sha, pass).ConfigureAwait(false);
                if (!verdict.IsCopy || (keeperNumber.HasValue && keeperNumber.Value != verdict.KeeperNumber))
                {
                    return null;
                }

                keeperNumber = verdict.KeeperNumber;
                // The keeper is looked up by number among the pass's exams, never the exam itself.
                CellChekExam keeper = pass.Exams.FirstOrDefault(candidate => !ReferenceEquals(candidate, exam) && candidate.Number == verdict.KeeperNumber);
                if (!CellChekIdenticalPictures.SameResults(eye, CellChekIdenticalPictures.EyeOf(keeper, eye.Eye)))
                {
                    return null;
                }
            }

            return anyPicture ? keeperNumber : null;
        }

        // Compares an eye's picture with the same eye's pictures of its sibling exams.
        private async Task<CellChekIdenticalVerdict> IdenticalPictureVerdictAsync(CellChekExam exam, string eye, string sha, CellChekPassContext pass)
        {
            // The verdict is None when there are no siblings or the hash is empty. Otherwise each
            // sibling's same-eye picture is hashed, keyed by exam number, so a later sibling with
            // a repeated number overwrites an earlier one, and Evaluate decides.
            IReadOnlyList<CellChekExam> siblings = CellChekIdenticalPictures.SiblingsOf(pass.Exams, exam, eye);
            if ((siblings.Count == 0) || string.IsNullOrEmpty(sha))
            {
                return CellChekIdenticalVerdict.None;
            }
            Dictionary<int, string> siblingShas = new Dictionary<int, string>();
            foreach (CellChekExam sibling in siblings)
            {
                siblingShas[sibling.Number] = await this.GetPictureShaAsync(pass, CellChekIdenticalPictures.PictureOf(sibling, eye)).ConfigureAwait(false);
            }
            return CellChekIdenticalPictures.Evaluate(exam, sha, siblings, siblingShas);
        }

        // The exams' eyes whose measurements are due to be read: analysed (or, for pachy
        // exams, read) long enough ago, ledgered, not reserved by this pass, not waiting
        // for a retry, and resolved to a patient.
        private IEnumerable<MeasurementsCandidate> MeasurementsCandidatesOf(IReadOnlyList<CellChekExam> exams, DateTime nowLocal, HashSet<string> reservedKeys, long nowUtcTicks)
        {
            // A null list is treated as empty.
            foreach (CellChekExam exam in exams ?? new CellChekExam[0])
            {
                if (exam == null || exam.Deleted)
                {
                    continue;
                }

                foreach (CellChekEyeResult eye in exam.Eyes)
                {
                    if (eye == null)
                    {
                        continue;
                    }

                    if (exam.IsPachyOnly)
                    {
                        // A future exam date also makes the first difference negative, so the
                        // second clause lets dates more than ReportFutureSlack ahead through. For
                        // example, with a ten-minute settle time, an exam three minutes old is
                        // skipped, while one far in the future is kept.
                        if (!HasPachyReading(eye) || (nowLocal - exam.ExamDate < MeasurementsSettle && exam.ExamDate - nowLocal <= ReportFutureSlack))
                        {
                            continue;
                        }

                        // Pachy eyes wait on the exam's report being ledgered, and other eyes wait
                        // on their transfer. In both cases a key reserved by this pass holds the
                        // eye back.
                        string reportKey = CellChekReport.KeyOf(exam);
                        if (!IsLedgered(reportKey) || reservedKeys.Contains(reportKey))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (!eye.HasCellImage || !eye.IsAnalyzed || !eye.AnalysisDate.HasValue)
                        {
                            continue;
                        }

                        DateTime analysisLocal = eye.AnalysisDate.Value;
                        if (nowLocal - analysisLocal < MeasurementsSettle && analysisLocal - nowLocal <= ReportFutureSlack)
                        {
                            continue;
                        }

                        string transferKey = CellChekTransferItem.KeyOf(exam, eye);
                        if (!IsLedgered(transferKey) || reservedKeys.Contains(transferKey))
                        {
                            continue;
                        }
                    }

                    string key = CellChekMeasurements.KeyOf(exam, eye);
                    MeasurementsRetry retry;
                    // A failed read leaves a retry time, and the eye is skipped until that UTC
                    // tick is reached.
                    if (mMeasurementsRetry.TryGetValue(key, out retry) && nowUtcTicks < retry.AtUtcTicks)
                    {
                        continue;
                    }

                    MeasurementsCandidate candidate = new MeasurementsCandidate
                    {
                        Exam = exam,
                        Eye = eye,
                        Key = key
                    };

                    OptosLocalSeenLedgerRow row;
                    if (mLedger != null && mLedger.TryGet(key, out row))
                    {
                        // Comparing whole seconds makes the row stale only when the eye was
                        // analysed in a later second than the ledger write.
                        bool stale = StampSeconds(row.LastWriteUtcTicks) < StampSeconds(AnalysisTicksOf(eye));
                        // A zero-size row is left alone unless it has gone stale.
                        if (row.SizeBytes == 0L)
                        {
                            if (!stale)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // A sized row must yield an annotation id from its stored hash;
                            // without one the eye is skipped even when stale.
                            candidate.AnnotationId = AnnotationIdOfLedgerSha(row.ContentSha256);
                            if (!candidate.AnnotationId.HasValue)
                            {
                                continue;
                            }

                            if (!stale)
                            {
                                long recheckAt;
                                // 10,000,000 ticks are one second, so this tests whether the write
                                // time's sub-second part is exactly one tick. Only such rows, for
                                // exams younger than MeasurementsHistogramLateFor and past any
                                // recheck time, are read again for histograms alone.
                                if (row.LastWriteUtcTicks % 10000000L != 1L
                                    || nowLocal - exam.ExamDate >= MeasurementsHistogramLateFor
                                    || (mMeasurementsHistogramRecheckAt.TryGetValue(key, out recheckAt) && nowUtcTicks < recheckAt))
                                {
                                    continue;
                                }

                                candidate.HistogramsOnly = true;
                            }
                        }
                    }

                    // Identity is checked last. Pachy exams need no park reason, and other eyes
                    // need a resolved patient identity.
                    bool resolved = exam.IsPachyOnly
                        ? CellChekReport.ParkReasonOf(exam) == CellChekParkReason.None
                        : CellChekIdentity.Resolve(exam, eye).IsResolved;
                    if (!resolved)
                    {
                        continue;
                    }

                    yield return candidate;
                }
            }
        }
    }
}
