using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>EyeSuite's trend printouts: which exams they take, which programs DradeZa draws them for, and their names.</summary>
    public static class EyeSuiteTrendPrintouts
    {
        /// <summary>The <c>tblPrograms</c> ids of the programs a trend is made for, with the names EyeSuite prints.</summary>
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 14, "G" }, { 16, "M" }, { 20, "32" }, { 40, "CT" }, { 10002, "30-2" }, { 10010, "10-2" }, { 10025, "24-2" },
        };

        /// <summary>An exam a trend can take: printable, timed, and of a known program.</summary>
        public static bool IsTrendExam(EyeSuiteExamRecord exam)
        {
            return exam != null && exam.IsPrintable && exam.Timestamp.HasValue && ProgramOf(exam.Exam.Program).HasValue;
        }

        /// <summary>The program id of an exam's program column: its number, or the id of a name EyeSuite prints.</summary>
        public static int? ProgramOf(string program)
        {
            string text = (program ?? string.Empty).Trim();
            int id;
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0)
                return id;
            foreach (KeyValuePair<int, string> pair in Names)
                if (string.Equals(pair.Value, text, StringComparison.OrdinalIgnoreCase))
                    return pair.Key;
            return null;
        }

        public static string ProgramName(int program)
        {
            string name;
            return Names.TryGetValue(program, out name) ? name : "program " + program.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether DradeZa's copy of this trend printout has been checked against EyeSuite's own:
        /// the global trend for G and M, cluster and polar trends for G, the Series for its own programs.</summary>
        public static bool IsProven(EyeSuiteProgressionKind kind, int program)
        {
            switch (kind)
            {
                case EyeSuiteProgressionKind.GlobalTrend:
                    return program == 14 || program == 16;
                case EyeSuiteProgressionKind.Series:
                    return EyeSuiteProgression.SeriesPrograms.Contains(program);
                default:
                    return program == 14;
            }
        }

        /// <summary>A printout of the trend's newest visit: same patient, same day, sharing an exam with the trend.</summary>
        public static bool IsVisitPrintoutOf(EyeSuitePrintoutUnit trend, EyeSuitePrintoutUnit visit)
        {
            return trend != null && visit != null && trend.IsTrend && !visit.IsTrend
                   && trend.PatientKey == visit.PatientKey
                   && trend.CapturedAt.HasValue && visit.CapturedAt.HasValue
                   && trend.CapturedAt.Value.Date == visit.CapturedAt.Value.Date
                   && visit.Exams.Any(exam => trend.Exams.Any(other => other.ExamKey == exam.ExamKey));
        }
    }
}
