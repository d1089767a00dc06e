using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Which exams go on one PDF, as EyeSuite prints them: a printout already sent keeps its exams,
    /// a right and a left eye of one patient and day share a page, every other exam has its own,
    /// and the eye pages and trend printouts follow behind their switches.
    /// </summary>
    public static class EyeSuitePrintoutPairing
    {
        /// <summary>How many exams one eye needs before a trend printout is made.</summary>
        private const int TrendMinimumExams = 3;

        public static IReadOnlyList<EyeSuitePrintoutUnit> Group(IEnumerable<EyeSuiteExamRecord> exams, string databaseId,
            EyeSuiteEyeMode eyeMode, IEnumerable<string> claimedKeys, bool showEyePages, bool showTrends,
            bool showClusterPolar, bool showSeries)
        {
            var units = new List<EyeSuitePrintoutUnit>();
            if (!EyeSuiteLedger.IsDatabaseId(databaseId))
                return units;
            List<EyeSuiteExamRecord> all = (exams ?? Enumerable.Empty<EyeSuiteExamRecord>()).Where(exam => exam != null)
                .GroupBy(exam => exam.ExamKey).Select(group => group.First()).OrderBy(exam => exam.ExamKey).ToList();
            Dictionary<uint, EyeSuiteExamRecord> byKey = all.ToDictionary(exam => exam.ExamKey);
            var claimed = new HashSet<string>((claimedKeys ?? Enumerable.Empty<string>()).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<uint>();
            var reused = new HashSet<uint>();

            // A printout already sent keeps its exams, whatever EyeSuite did to them since.
            foreach (string key in claimed.OrderBy(key => key, StringComparer.Ordinal))
            {
                string database;
                IReadOnlyList<EyeSuiteUnitExamRef> references;
                if (!EyeSuiteLedger.TryParseUnitKey(key, out database, out references)
                    || !string.Equals(database, databaseId, StringComparison.Ordinal))
                    continue;
                var pageOrder = new List<EyeSuiteExamRecord>();
                var conflict = EyeSuiteLedgerConflict.None;
                foreach (EyeSuiteUnitExamRef reference in references)
                {
                    EyeSuiteExamRecord exam;
                    byKey.TryGetValue(reference.ExamKey, out exam);
                    EyeSuiteExamMatch match = EyeSuiteLedger.Compare(reference, exam);
                    if (match == EyeSuiteExamMatch.MovedToAnotherPatient)
                        conflict = EyeSuiteLedgerConflict.MovedToAnotherPatient;
                    if (match == EyeSuiteExamMatch.Same || match == EyeSuiteExamMatch.MovedToAnotherPatient)
                        pageOrder.Add(exam);
                    else if (match == EyeSuiteExamMatch.DifferentExam)
                        reused.Add(reference.ExamKey);
                }
                if (pageOrder.Count == 0)
                    continue;
                used.UnionWith(pageOrder.Select(exam => exam.ExamKey));
                units.Add(new EyeSuitePrintoutUnit(databaseId, key,
                    references.Count == 2 ? EyeSuitePrintoutKind.BothEyes : EyeSuitePrintoutKind.Standard,
                    pageOrder, true, references.Count, conflict));
            }

            // The rest: a right and a left eye of one patient and day share a page, the i-th of each eye together.
            List<EyeSuiteExamRecord> rest = all.Where(exam => !used.Contains(exam.ExamKey)).ToList();
            Func<EyeSuiteExamRecord, bool> pairs = exam => eyeMode == EyeSuiteEyeMode.Both && exam.IsStaticPerimetry
                && !exam.Exam.Deleted && exam.Eye != null && exam.Timestamp.HasValue;
            List<List<EyeSuiteExamRecord>> pages = rest.Where(exam => !pairs(exam))
                .Select(exam => new List<EyeSuiteExamRecord> { exam }).ToList();
            foreach (var day in rest.Where(pairs).GroupBy(exam => new { exam.PatientKey, Day = exam.Timestamp.Value.Date }))
            {
                List<EyeSuiteExamRecord> right = day.Where(exam => exam.Eye == "OD").OrderBy(exam => exam.Timestamp).ToList();
                List<EyeSuiteExamRecord> left = day.Where(exam => exam.Eye == "OS").OrderBy(exam => exam.Timestamp).ToList();
                for (int i = 0; i < Math.Max(right.Count, left.Count); i++)
                    pages.Add(new[] { i < right.Count ? right[i] : null, i < left.Count ? left[i] : null }
                        .Where(exam => exam != null).OrderBy(exam => exam.ExamKey).ToList());
            }
            foreach (List<EyeSuiteExamRecord> page in pages)
            {
                string key = EyeSuiteLedger.UnitKey(databaseId, page);
                units.Add(new EyeSuitePrintoutUnit(databaseId, key,
                    page.Count == 2 ? EyeSuitePrintoutKind.BothEyes : EyeSuitePrintoutKind.Standard, page,
                    claimed.Contains(key), page.Count,
                    page.Any(exam => reused.Contains(exam.ExamKey)) ? EyeSuiteLedgerConflict.ExamNumberReused : EyeSuiteLedgerConflict.None));
            }

            // Each eye of a Both-eyes page on a page of its own.
            if (showEyePages)
            {
                foreach (EyeSuitePrintoutUnit visit in units.Where(unit => unit.Kind == EyeSuitePrintoutKind.BothEyes).ToList())
                {
                    foreach (EyeSuiteExamRecord exam in visit.Exams)
                    {
                        string key = EyeSuiteLedger.EyePageKey(databaseId, exam);
                        units.Add(new EyeSuitePrintoutUnit(databaseId, key, EyeSuitePrintoutKind.Standard,
                            new List<EyeSuiteExamRecord> { exam }, claimed.Contains(key), 1, visit.Conflict, true, visit));
                    }
                }
            }

            // One trend printout per patient and program and kind; the cluster and polar trends take
            // the first six exams of each eye, as EyeSuite's own trend window does.
            foreach (var series in all.Where(EyeSuiteTrendPrintouts.IsTrendExam)
                .GroupBy(exam => new { exam.PatientKey, Program = EyeSuiteTrendPrintouts.ProgramOf(exam.Exam.Program).Value }))
            {
                List<EyeSuiteExamRecord> ordered = series.OrderBy(exam => exam.Timestamp.Value).ThenBy(exam => exam.ExamKey).ToList();
                if (showTrends)
                    AddTrend(units, EyeSuiteProgressionKind.GlobalTrend, databaseId, claimed, series.Key.Program, ordered);
                if (showClusterPolar && EyeSuiteProgression.ClusterPolarPrograms.Contains(series.Key.Program))
                {
                    List<EyeSuiteExamRecord> window = ordered.GroupBy(exam => exam.Eye)
                        .SelectMany(eye => eye.OrderBy(exam => exam.ExamKey).Take(EyeSuiteProgression.TrendExams))
                        .OrderBy(exam => exam.Timestamp.Value).ThenBy(exam => exam.ExamKey).ToList();
                    AddTrend(units, EyeSuiteProgressionKind.ClusterTrend, databaseId, claimed, series.Key.Program, window);
                    AddTrend(units, EyeSuiteProgressionKind.PolarTrend, databaseId, claimed, series.Key.Program, window);
                }
                if (showSeries && EyeSuiteProgression.SeriesPrograms.Contains(series.Key.Program))
                    AddTrend(units, EyeSuiteProgressionKind.Series, databaseId, claimed, series.Key.Program, ordered);
            }
            return units;
        }

        private static void AddTrend(List<EyeSuitePrintoutUnit> units, EyeSuiteProgressionKind kind, string databaseId,
            HashSet<string> claimed, int program, List<EyeSuiteExamRecord> exams)
        {
            if (!exams.GroupBy(exam => exam.Eye).Any(eye => eye.Count() >= TrendMinimumExams))
                return;
            EyeSuiteExamRecord newest = exams[exams.Count - 1];
            string key = EyeSuiteLedger.TrendKey(kind, databaseId, newest.PatientKey, program, newest);
            units.Add(EyeSuitePrintoutUnit.TrendOf(kind, databaseId, key, exams, program, claimed.Contains(key),
                EyeSuiteLedgerConflict.None));
        }
    }
}
