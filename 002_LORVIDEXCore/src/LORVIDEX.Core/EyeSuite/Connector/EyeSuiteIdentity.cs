using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The patient and exam identity LORVIDEX needs for a row, resolved from one unit. Anything not
    /// resolved is held back with a reason; a row is never invented.
    /// </summary>
    public sealed class EyeSuiteIdentity
    {
        /// <summary>The device name a row takes when EyeSuite's own device is not on the database yet.</summary>
        public const string NewDeviceName = "Octopus (EyeSuite)";

        /// <summary>The patient ID of EyeSuite's undefined patient.</summary>
        public const string UndefinedPatientId = "undefined_patient_96242919f5696a2ad0b0a17953b9e95b";

        private static readonly DateTime PlaceholderBirthDate = new DateTime(1900, 1, 1);

        private EyeSuiteIdentity(EyeSuitePrintoutUnit unit, EyeSuiteHoldReason reason)
        {
            Unit = unit;
            HoldReason = reason;
            if (reason != EyeSuiteHoldReason.None) return;

            var patient = unit.Patient;
            LastName = patient.LastName.Trim();
            FirstName = patient.FirstName.Trim();
            DateOfBirth = patient.BirthDate.Value.Date;
            // An unknown sex leaves the column empty rather than given a guess.
            Sex = SexCode(patient.GenderCode);
            Eye = unit.Eye;
            CapturedAt = unit.CapturedAt.Value;
        }

        public EyeSuitePrintoutUnit Unit { get; }
        public EyeSuiteHoldReason HoldReason { get; }
        public bool IsResolved => HoldReason == EyeSuiteHoldReason.None;

        public string LastName { get; }
        public string FirstName { get; }
        public DateTime? DateOfBirth { get; }
        public string Sex { get; }
        public string Eye { get; }
        public DateTime? CapturedAt { get; }

        public static EyeSuiteIdentity Resolve(EyeSuitePrintoutUnit unit, DateTime nowLocal) =>
            Resolve(unit, nowLocal, false);

        /// <summary>
        /// <param name="seriesLayoutConfirmed">Defaults to false: a lone Series PDF stays held.</param>
        /// </summary>
        public static EyeSuiteIdentity Resolve(
            EyeSuitePrintoutUnit unit, DateTime nowLocal, bool seriesLayoutConfirmed)
        {
            if (unit == null) throw new ArgumentNullException("unit");
            return new EyeSuiteIdentity(unit, ReasonFor(unit, nowLocal, seriesLayoutConfirmed));
        }

        public static string SexCode(int genderCode)
        {
            switch (genderCode)
            {
                case 1: return "M";
                case 2: return "F";
                default: return null;
            }
        }

        /// <summary>
        /// Whether EyeSuite's stored birth date can be used for matching and as the row's date of birth:
        /// set, after the placeholder date, at most 120 years and strictly before the exam date.
        /// </summary>
        public static bool IsPlausibleBirthDate(DateTime? dateOfBirth, DateTime examDate) =>
            dateOfBirth.HasValue
            && dateOfBirth.Value.Date > PlaceholderBirthDate
            && dateOfBirth.Value.Date >= examDate.Date.AddYears(-120)
            && dateOfBirth.Value.Date < examDate.Date;

        /// <summary>
        /// An EyeSuite instrument already present on the LORVIDEX database, so that a handed-over row can
        /// take its name and the table's match can find it again. Null when the database has none.
        /// </summary>
        public static string PickExistingDeviceName(IEnumerable<string> deviceNames) =>
            (deviceNames ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name) && name.IndexOf("Octopus", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(name => name.Trim())
                .FirstOrDefault();

        /// <summary>The main ingest columns for this unit, with an EyeSuite-specific device name when none is given.</summary>
        public Dictionary<string, string> ToExtractedData(string deviceName)
        {
            if (!IsResolved) return null;
            var row = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "device", string.IsNullOrWhiteSpace(deviceName) ? NewDeviceName : deviceName.Trim() },
                { "emrid", string.Empty },
                { "firstname", FirstName },
                { "lastname", LastName },
                { "dob", IngestDateParsing.ConvertDOBToMillis(DateOfBirth.Value).ToString(CultureInfo.InvariantCulture) },
                { "eye", Eye },
                { "capturedate", IngestDateParsing.ConvertDateTimeToMillis(CapturedAt.Value).ToString(CultureInfo.InvariantCulture) }
            };
            if (Sex != null) row.Add("sex", Sex);
            MultiPageHandoff.Mark(row);
            return row;
        }

        public static bool IsUndefinedPatient(EyeSuitePatientRow patient) =>
            patient != null && string.Equals((patient.PatientId ?? string.Empty).Trim(), UndefinedPatientId, StringComparison.Ordinal);

        private static EyeSuiteHoldReason ReasonFor(EyeSuitePrintoutUnit unit, DateTime nowLocal, bool seriesLayoutConfirmed)
        {
            if (unit.Conflict == EyeSuiteLedgerConflict.ExamNumberReused) return EyeSuiteHoldReason.ExamNumberReused;
            if (unit.Conflict == EyeSuiteLedgerConflict.MovedToAnotherPatient) return EyeSuiteHoldReason.MovedToAnotherPatient;

            foreach (var exam in unit.Exams)
            {
                if (!exam.IsStaticPerimetry) return EyeSuiteHoldReason.NotStaticPerimetry;
                if (exam.Exam.Deleted) return EyeSuiteHoldReason.ExamDeleted;
                if (!exam.HasRecord) return EyeSuiteHoldReason.PerimetryRecordMissing;
                if (exam.RecordState == EyeSuiteRecordState.Undecodable) return EyeSuiteHoldReason.ExamUndecodable;
                if (exam.Eye == null) return EyeSuiteHoldReason.EyeUnknown;
                if (!exam.Timestamp.HasValue) return EyeSuiteHoldReason.MissingExamDate;
                if (!EyeSuiteExamTime.IsPlausible(exam.Timestamp.Value, nowLocal)) return EyeSuiteHoldReason.ImplausibleExamDate;
            }

            // A trend printout whose layout is not proven stays held with its own reason.
            if (unit.IsTrend && !EyeSuiteTrendPrintouts.IsProven(unit.Progression, unit.TrendProgram))
                return EyeSuiteHoldReason.TrendNotReplicated;
            // A Series page stays held until its layout is confirmed.
            if (unit.IsTrend && unit.Progression == EyeSuiteProgressionKind.Series && !seriesLayoutConfirmed)
                return EyeSuiteHoldReason.SeriesLayoutUnconfirmed;

            if (unit.Kind == EyeSuitePrintoutKind.BothEyes)
            {
                var examDays = unit.Exams.Select(exam => exam.Timestamp.Value.Date).Distinct().Count();
                if (examDays > 1) return EyeSuiteHoldReason.PageSpansTwoDays;
            }

            foreach (var exam in unit.Exams)
            {
                if (exam.PatientKey != unit.PatientKey) return EyeSuiteHoldReason.ExamsOfTwoPatients;
            }

            return PatientReasonFor(unit.Patient, () => unit.Exams.Min(exam => exam.Timestamp.Value));
        }

        /// <summary>
        /// The identity part on its own. The earliest exam date is asked for only when the birth date is checked.
        /// </summary>
        internal static EyeSuiteHoldReason PatientReasonFor(EyeSuitePatientRow patient, Func<DateTime> earliest)
        {
            if (patient == null) return EyeSuiteHoldReason.PatientRecordMissing;
            if (IsUndefinedPatient(patient)) return EyeSuiteHoldReason.UndefinedPatient;
            if (patient.Deleted) return EyeSuiteHoldReason.PatientDeleted;
            if (string.IsNullOrWhiteSpace(patient.LastName)) return EyeSuiteHoldReason.MissingLastName;
            if (string.IsNullOrWhiteSpace(patient.FirstName)) return EyeSuiteHoldReason.MissingFirstName;
            if (!IsPlausibleBirthDate(patient.BirthDate, earliest())) return EyeSuiteHoldReason.MissingOrInvalidBirthDate;
            return EyeSuiteHoldReason.None;
        }
    }
}
