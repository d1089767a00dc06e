/*
 * Loads the stored exam record for each chosen exam through the query executor, decodes it into a
 * trend exam, and counts the exams it refuses, keeping the first refusal's reason. Read must run
 * before Render, because Render takes Read's result. Render keeps only the right eye's comparable
 * series followed by the left eye's, then builds the report in Hfa mode, or returns null when
 * neither eye has a comparable series.
 */
namespace LORVIDEX.Core.EyeSuite.Connector {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using LORVIDEX.Core.EyeSuite.Analysis;
    using LORVIDEX.Core.EyeSuite.Report;

    /// <summary>Decoded EyeSuite exams in the order they were given.</summary>
    public sealed class EyeSuiteOwnTrendRead {
        /// <summary>Stores the rows.</summary>
        public EyeSuiteOwnTrendRead(IReadOnlyList<EyeSuiteTrendExam> exams, int skipped, string firstProblem) {
            // A null list becomes empty, so Render can test Exams.Count without a null check.
            Exams = exams ?? new EyeSuiteTrendExam[0];
            Skipped = skipped;
            FirstProblem = firstProblem;
        }
        /// <summary>Usable rows.</summary>
        public IReadOnlyList<EyeSuiteTrendExam> Exams { get; }
        /// <summary>Refused rows.</summary>
        public int Skipped { get; }
        /// <summary>One short reason.</summary>
        public string FirstProblem { get; }
    }

    /// <summary>Reads the selected exams' records already stored in the source database.</summary>
    public static class EyeSuiteOwnTrendSource {
        /// <summary>Decodes the ticked exams in the requested order.</summary>
        public static EyeSuiteOwnTrendRead Read(IMySqlQueryExecutor executor, IReadOnlyList<EyeSuiteExamRecord> exams, TimeZoneInfo zone, DateTime? birthDate, CancellationToken cancellationToken) {
            if (executor == null) throw new ArgumentNullException("executor");
            // A null zone falls back to the machine's local zone, which is passed to the record
            // decoder.
            zone = zone ?? TimeZoneInfo.Local;
            EyeSuiteDatabase database = new EyeSuiteDatabase(executor);
            List<EyeSuiteTrendExam> rows = new List<EyeSuiteTrendExam>();
            int skipped = 0;
            string first = null;
            foreach (EyeSuiteExamRecord exam in exams ?? new EyeSuiteExamRecord[0]) {
                // Checked once per exam, so a cancel throws instead of returning a partial read.
                cancellationToken.ThrowIfCancellationRequested();
                string problem = null;
                // A PeriKey of zero skips the lookup entirely and is reported as having no exam
                // data.
                EyeSuiteExamBinaryRow record = exam.Exam.PeriKey == 0 ? null : database.ReadExamBinaryByPeriKey(exam.Exam.PeriKey, cancellationToken);
                // A record found by PeriKey is refused when its ExaminationKey is not this exam's
                // key.
                if (record == null || record.Length == 0) problem = "exam " + exam.ExamKey + ": no exam data";
                else if (record.ExaminationKey != exam.ExamKey) problem = "exam " + exam.ExamKey + ": its record belongs to another exam";
                else {
                    // Only these three exception types turn into a refused exam; any other
                    // exception leaves Read.
                    try {
                        EyeSuitePrintoutExam decoded = EyeSuitePrintoutExam.FromDatabase(exam.Exam, record.ToArray(), zone);
                        rows.Add(EyeSuiteTrendExam.FromPrintoutExam(exam.ExamKey, decoded, birthDate, EyeSuiteRepresentationMode.Hfa));
                    }
                    catch (EyeSuiteFormatException error) { problem = "exam " + exam.ExamKey + ": " + error.Kind; }
                    catch (JavaStreamFormatException) { problem = "exam " + exam.ExamKey + ": not a readable record"; }
                    catch (NotSupportedException error) { problem = "exam " + exam.ExamKey + ": " + error.Message; }
                }
                // Every refusal adds to the count, but only the earliest reason is kept: three
                // refused exams give Skipped 3 and the first one's message.
                if (problem != null) { skipped++; first = first ?? problem; }
            }
            return new EyeSuiteOwnTrendRead(rows, skipped, first);
        }

        /// <summary>Renders the trend report from the right eye's then the left eye's comparable series; null when none is comparable.</summary>
        public static byte[] Render(EyeSuiteOwnTrendRead read, EyeSuitePatientRow patient, DateTime createdAt) {
            if (read == null || read.Exams.Count == 0) return null;
            // Right-eye rows come first, then left-eye rows, whatever order Read produced.
            List<EyeSuiteTrendExam> series = EyeSuiteOwnTrendReport.ComparableSeries(read.Exams, "OD").Concat(EyeSuiteOwnTrendReport.ComparableSeries(read.Exams, "OS")).ToList();
            // Exams that all fail the comparability test give null, the same result as an empty
            // read.
            if (series.Count == 0) return null;
            // A null patient gives a printout patient whose fields are all null rather than an
            // exception.
            return EyeSuiteOwnTrendReport.Render(new EyeSuiteOwnTrendInput {
                Patient = new EyeSuitePrintoutPatient { LastName = patient == null ? null : patient.LastName, FirstName = patient == null ? null : patient.FirstName, BirthDate = patient == null ? null : patient.BirthDate, PatientId = patient == null ? null : patient.PatientId },
                Exams = series, Mode = EyeSuiteRepresentationMode.Hfa, CreatedAt = createdAt,
            });
        }
    }
}
