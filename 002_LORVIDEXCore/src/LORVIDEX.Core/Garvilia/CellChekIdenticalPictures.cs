/*
 * Finds other exams of the same patient that hold a picture for the same eye, decides which exam
 * keeps a shared picture, and counts how many pictures a match has to account for. SiblingsOf uses
 * PictureOf to pick exams from the same day that have a picture for the eye. Evaluate compares one
 * picture hash with those siblings' hashes and picks the lowest exam number as keeper. The
 * PicturesNeeded variants count pictures on the exam side, and CountPicturesAtSecond counts them
 * on the cloud side; known copies are left out of the exam-side counts. Patients are matched by
 * CellChekTransferPlanner.PatientKey, compared ordinally.
 */
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Garvilia.Report;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Garvilia
{
    public static class CellChekIdenticalPictures
    {
        /// <summary>
        /// Returns an empty list, never null, for a null exam or an empty eye; a null exams
        /// sequence gives no siblings. A sibling needs the exact same ExamDate rather than a
        /// tolerance, the same patient key, no deletion flag, a different reference and Number, and
        /// a picture accepted by PictureOf. Results are sorted by ascending Number.
        /// </summary>
        public static IReadOnlyList<CellChekExam> SiblingsOf(IEnumerable<CellChekExam> exams, CellChekExam exam,
            string eye)
        {
            if (exam == null || string.IsNullOrEmpty(eye)) return new CellChekExam[0];
            string person = CellChekTransferPlanner.PatientKey(exam);
            return (exams ?? Enumerable.Empty<CellChekExam>()).Where(other =>
                    other != null && !ReferenceEquals(other, exam) && other.Number != exam.Number && !other.Deleted &&
                    other.ExamDate == exam.ExamDate &&
                    string.Equals(CellChekTransferPlanner.PatientKey(other), person, StringComparison.Ordinal) &&
                    PictureOf(other, eye) != null)
                .OrderBy(other => other.Number).ToList();
        }

        /// <summary>
        /// Returns the trimmed file name only when the first eye result matching this eye ordinally
        /// has a cell image and CellChekReportFiles.IsExamFileName accepts the name for this exam
        /// and eye. Otherwise it returns null, which includes a null exam or null Eyes.
        /// </summary>
        public static string PictureOf(CellChekExam exam, string eye)
        {
            CellChekEyeResult eyeResult = exam?.Eyes == null
                ? null : exam.Eyes.FirstOrDefault(candidate =>
                    candidate != null && string.Equals(candidate.Eye, eye, StringComparison.Ordinal));
            if (eyeResult == null || !eyeResult.HasCellImage) return null;
            string cellImageFile = eyeResult.CellImageFile.Trim();
            return CellChekReportFiles.IsExamFileName(cellImageFile, exam, eye) ? cellImageFile : null;
        }

        /// <summary>
        /// A sibling is a copy when its Number differs from exam's and siblingShas maps that Number
        /// to sha, ignoring case; siblings absent from the dictionary are skipped, and repeated
        /// numbers collapse. The lowest number keeps the picture. Exam 7 with copies 9 and 12 gives
        /// (false, 7, [9, 12]), while exam 9 with copies 7 and 12 gives (true, 7, []).
        /// </summary>
        public static CellChekIdenticalVerdict Evaluate(CellChekExam exam, string sha,
            IEnumerable<CellChekExam> siblings, IReadOnlyDictionary<int, string> siblingShas)
        {
            if (exam == null || string.IsNullOrEmpty(sha) || siblings == null || siblingShas == null)
                return CellChekIdenticalVerdict.None;
            List<int> copies = siblings.Where(sibling => sibling != null && sibling.Number != exam.Number)
                .Select(sibling => sibling.Number)
                .Where(number => siblingShas.TryGetValue(number, out string theirs) &&
                                 string.Equals(theirs, sha, StringComparison.OrdinalIgnoreCase))
                .Distinct().ToList();
            if (copies.Count == 0) return CellChekIdenticalVerdict.None;
            int keeper = Math.Min(exam.Number, copies.Min());
            return keeper == exam.Number
                ? new CellChekIdenticalVerdict(false, exam.Number, copies)
                : new CellChekIdenticalVerdict(true, keeper, new int[0]);
        }

        /// <summary>
        /// Same count, with the exam's own pictures included.
        /// </summary>
        public static int PicturesNeeded(IEnumerable<CellChekExam> exams, CellChekExam exam, string eye,
            IEnumerable<int> copyNumbers, Func<string, bool> isCopyKey)
            => PicturesNeeded(exams, exam, eye, copyNumbers, isCopyKey, true);

        /// <summary>
        /// Counts eye results, not exams, so an exam with two results for this eye adds two. Exams
        /// of the same patient within CellChekCloudMatch.PhotoTolerance on either side qualify. The
        /// exam itself, matched by reference or Number, counts only when countSelf is true. Others
        /// count unless their Number is in copyNumbers or isCopyKey accepts their transfer key.
        /// Example: the exam plus siblings 9 and 12, with 9 listed as a copy, gives 2; the result
        /// never drops below 1.
        /// </summary>
        public static int PicturesNeeded(IEnumerable<CellChekExam> exams, CellChekExam exam, string eye,
            IEnumerable<int> copyNumbers, Func<string, bool> isCopyKey, bool countSelf)
        {
            if (exam == null) return 1;
            HashSet<int> copies = new HashSet<int>(copyNumbers ?? Enumerable.Empty<int>());
            string person = CellChekTransferPlanner.PatientKey(exam);
            int count = 0;
            foreach (CellChekExam other in exams ?? Enumerable.Empty<CellChekExam>())
            {
                if (other == null || (other.ExamDate - exam.ExamDate).Duration() > CellChekCloudMatch.PhotoTolerance ||
                    !string.Equals(CellChekTransferPlanner.PatientKey(other), person, StringComparison.Ordinal)) continue;
                foreach (CellChekEyeResult eyeResult in other.Eyes)
                {
                    if (!eyeResult.HasCellImage || !string.Equals(eyeResult.Eye, eye, StringComparison.Ordinal)) continue;
                    bool self = ReferenceEquals(other, exam) || other.Number == exam.Number;
                    if (self && !countSelf) continue;
                    if (self || (!copies.Contains(other.Number) &&
                                 (isCopyKey == null || !isCopyKey(CellChekTransferItem.KeyOf(other, eyeResult))))) count++;
                }
            }
            return Math.Max(1, count);
        }

        /// <summary>
        /// Counts distinct ImageIds of this device's cloud pictures for the eye, skipping date-only
        /// facts, whose capture time is less than one second before or after capturedLocal. Unlike
        /// the exam-side counts, this can return 0.
        /// </summary>
        public static int CountPicturesAtSecond(IEnumerable<CloudImageFact> facts, string deviceName, string eye,
            DateTime capturedLocal)
        {
            return (facts ?? Enumerable.Empty<CloudImageFact>()).Where(fact => CellChekCloudMatch.IsDevicePicture(fact, deviceName) &&
                !fact.IsDateOnly && string.Equals(fact.Eye, eye, StringComparison.Ordinal) &&
                (fact.CapturedLocal - capturedLocal).Duration() < TimeSpan.FromSeconds(1))
                .Select(fact => fact.ImageId).Distinct().Count();
        }

        /// <summary>
        /// Pictures of this person and eye taken at the exam's own instant, not counting
        /// the identical copies, but always counting the exam itself. At least 1.
        /// </summary>
        public static int PicturesAtSecondNeeded(IEnumerable<CellChekExam> exams, CellChekExam exam, string eye,
            IEnumerable<int> copyNumbers, Func<string, bool> isCopyKey)
        {
            if (exam == null) return 1;
            HashSet<int> copies = new HashSet<int>(copyNumbers ?? Enumerable.Empty<int>());
            string person = CellChekTransferPlanner.PatientKey(exam);
            int count = 0;
            foreach (CellChekExam other in exams ?? Enumerable.Empty<CellChekExam>())
            {
                // Requires exact ExamDate equality, not the PhotoTolerance window used by
                // PicturesNeeded.
                if (other == null || other.ExamDate != exam.ExamDate ||
                    !string.Equals(CellChekTransferPlanner.PatientKey(other), person, StringComparison.Ordinal)) continue;
                foreach (CellChekEyeResult eyeResult in other.Eyes)
                {
                    if (!eyeResult.HasCellImage || !string.Equals(eyeResult.Eye, eye, StringComparison.Ordinal)) continue;
                    if (ReferenceEquals(other, exam) || other.Number == exam.Number ||
                        (!copies.Contains(other.Number) &&
                         (isCopyKey == null || !isCopyKey(CellChekTransferItem.KeyOf(other, eyeResult))))) count++;
                }
            }
            return Math.Max(1, count);
        }

        /// <summary>
        /// Two eye results are identical results iff their analysis state and all
        /// measured values agree.
        /// </summary>
        public static bool SameResults(CellChekEyeResult a, CellChekEyeResult b)
        {
            // A null on either side is never identical. AnalysisDate is compared only for
            // presence, not value, and AnalysisMethod treats null as empty and ignores surrounding
            // spaces, so null and "  " agree.
            if (a == null || b == null) return false;
            return a.IsAnalyzed == b.IsAnalyzed && a.AnalysisDate.HasValue == b.AnalysisDate.HasValue &&
                   string.Equals((a.AnalysisMethod ?? string.Empty).Trim(), (b.AnalysisMethod ?? string.Empty).Trim(),
                       StringComparison.Ordinal) &&
                   a.CellDensity == b.CellDensity && a.CoefficientOfVariation == b.CoefficientOfVariation &&
                   a.Hexagonality == b.Hexagonality && a.CellCount == b.CellCount &&
                   a.MaxCellArea == b.MaxCellArea && a.MinCellArea == b.MinCellArea &&
                   a.AverageCellArea == b.AverageCellArea && a.CellAreaStandardDeviation == b.CellAreaStandardDeviation &&
                   a.PachyMicrons == b.PachyMicrons;
        }

        /// <summary>
        /// Unlike PictureOf, this returns the first matching eye result whether or not it has a
        /// picture; it returns null when the exam, its Eyes or a match is missing.
        /// </summary>
        public static CellChekEyeResult EyeOf(CellChekExam exam, string eye)
        {
            return exam?.Eyes?.FirstOrDefault(candidate =>
                candidate != null && string.Equals(candidate.Eye, eye, StringComparison.Ordinal));
        }
    }
}
