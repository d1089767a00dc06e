/*
 * Holds the inputs and outputs of report offering for one patient: a context bundling units,
 * exams, ledger facts, notes and flags; a report kind whose Offer delegate turns such a context
 * into choices; and a per-patient result holding exams and choices. The result can also format its
 * exams into one summary line per program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The context a report type's availability is evaluated against.
    /// </summary>
    public sealed class EyeSuiteReportContext
    {
        public IReadOnlyList<EyeSuitePrintoutUnit> Units { get; set; }
        public IReadOnlyList<EyeSuiteExamRecord> Exams { get; set; }
        public IReadOnlyDictionary<string, EyeSuiteLedgerFact> Ledger { get; set; }
        public ISet<string> Reserved { get; set; }
        public DateTime NowLocal { get; set; }
        public IReadOnlyDictionary<string, EyeSuiteUnitNote> Notes { get; set; }
        public ISet<string> NotSupportedKeys { get; set; }
        public bool SeriesLayoutConfirmed { get; set; }
    }

    /// <summary>
    /// A report kind: an id, a label and the choices it offers for a context.
    /// </summary>
    public sealed class EyeSuiteReportType
    {
        public EyeSuiteReportType(string id, string label, Func<EyeSuiteReportContext, IEnumerable<EyeSuiteReportChoice>> offer)
        {
            // A blank or whitespace id throws, and a null label falls back to the id, so Label is
            // never null.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A report kind needs an id.", nameof(id));
            Id = id;
            Label = label ?? id;
            // A null offer throws here, so Offer can be invoked later without a null check.
            Offer = offer ?? throw new ArgumentNullException(nameof(offer));
        }

        public string Id { get; }
        public string Label { get; }
        public Func<EyeSuiteReportContext, IEnumerable<EyeSuiteReportChoice>> Offer { get; }
    }

    /// <summary>
    /// A patient's collected exams and the report choices offered for them.
    /// </summary>
    public sealed class EyeSuitePatientReports
    {
        public EyeSuitePatientReports(string patientKey, EyeSuitePatientRow patient, IReadOnlyList<EyeSuiteReportExam> exams, IReadOnlyList<EyeSuiteReportChoice> choices)
        {
            PatientKey = patientKey;
            Patient = patient;
            // Null lists become empty arrays so Exams and Choices are never null, while patientKey
            // and patient are kept as given, null included.
            Exams = exams ?? new EyeSuiteReportExam[0];
            Choices = choices ?? new EyeSuiteReportChoice[0];
        }

        public string PatientKey { get; }
        public EyeSuitePatientRow Patient { get; }
        public IReadOnlyList<EyeSuiteReportExam> Exams { get; }
        public IReadOnlyList<EyeSuiteReportChoice> Choices { get; }

        /// <summary>
        /// Short lines, one per program then day then eye:
        /// "Screen tono: 05.06.2026 OD OS · 04.06.2026 OD".
        /// </summary>
        public IReadOnlyList<string> ExamLines(CultureInfo culture)
        {
            // A null culture falls back to the current culture, which only affects how dates
            // print.
            culture = culture ?? CultureInfo.CurrentCulture;
            // Programs with the most exams come first, with ties ordered ordinally by name. Within
            // a program, days run newest first; exams without a time share a DateTime.MinValue
            // bucket, which sorts last and prints as "no date". Eyes sort ordinally, a null eye
            // prints "?", and deleted exams get " (deleted)". For example, three tono exams on two
            // days and one fields exam put the tono line first.
            return Exams.GroupBy(exam => exam.Program, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => group.Key + ": " + string.Join(
                    " · ",
                    group.GroupBy(exam => exam.Time.HasValue ? exam.Time.Value.Date : DateTime.MinValue)
                        .OrderByDescending(day => day.Key)
                        .Select(day => (day.Key == DateTime.MinValue ? "no date" : day.Key.ToString("d", culture)) + " " + string.Join(" ", day.OrderBy(exam => exam.Eye, StringComparer.Ordinal).Select(exam => (exam.Eye ?? "?") + (exam.Deleted ? " (deleted)" : string.Empty))))))
                .ToList();
        }
    }
}
