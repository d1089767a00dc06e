using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The verdict on a Keratograph exam's identity: whether the exam carries a plain map file
    /// name, a patient name and a plausible birthdate, and if not, which one is missing.
    /// </summary>
    public sealed class KeratographIdentity
    {
        /// <summary>The name this import's device carries: found where one exists, created when not.</summary>
        public const string NewDeviceName = "Keratograph";

        private static readonly DateTime PlaceholderBirthDate = new DateTime(1900, 1, 1);

        private KeratographIdentity(KeratographExam exam, KeratographParkReason reason)
        {
            Exam = exam;
            ParkReason = reason;
        }

        public KeratographExam Exam { get; }

        /// <summary>
        /// Which one piece the exam lacks. None only when the exam resolves.
        /// </summary>
        public KeratographParkReason ParkReason { get; }

        public bool IsResolved => ParkReason == KeratographParkReason.None;

        public static KeratographIdentity Resolve(KeratographExam exam)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            KeratographParkReason reason = KeratographParkReason.None;
            if (!IsPlainFileName(exam.BitmapFile)) reason = KeratographParkReason.NoExamFile;
            else if (!exam.PatientFound || string.IsNullOrWhiteSpace(exam.LastName)
                                         || string.IsNullOrWhiteSpace(exam.FirstName)) reason = KeratographParkReason.MissingName;
            else if (!IsPlausibleBirthDate(exam.DateOfBirth, exam.ExamDate)) reason = KeratographParkReason.MissingOrInvalidBirthDate;
            return new KeratographIdentity(exam, reason);
        }

        /// <summary>
        /// A birthdate after the 1900-01-01 placeholder, before the exam day and no more than
        /// 120 years before it.
        /// </summary>
        public static bool IsPlausibleBirthDate(DateTime? dateOfBirth, DateTime examDate)
        {
            return dateOfBirth.HasValue && dateOfBirth.Value.Date > PlaceholderBirthDate
                && dateOfBirth.Value.Date >= examDate.Date.AddYears(-120)
                && dateOfBirth.Value.Date < examDate.Date;
        }

        /// <summary>
        /// The picture route's plainness test: a path portion, a drive colon, a lone . or .. or an
        /// invalid file name character means no map.
        /// </summary>
        public static bool IsPlainFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            string value = fileName.Trim();
            return value != "." && value != ".."
                && value.IndexOfAny(new[] { '\\', '/', ':' }) < 0
                && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// The first existing machine name that contains "Keratograph", trimmed; null when none does.
        /// </summary>
        public static string PickExistingDeviceName(IEnumerable<string> deviceNames)
        {
            foreach (string name in deviceNames ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(name) && name.IndexOf(NewDeviceName, StringComparison.OrdinalIgnoreCase) >= 0)
                    return name.Trim();
            }
            return null;
        }

        /// <summary>
        /// The extracted data for the import: epoch millis for the dates and the filed eye code.
        /// Null unless the exam resolved.
        /// </summary>
        public Dictionary<string, string> ToExtractedData(string deviceName)
        {
            if (!IsResolved) return null;
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "device", string.IsNullOrWhiteSpace(deviceName) ? NewDeviceName : deviceName.Trim() },
                { "emrid", string.Empty },
                { "firstname", Exam.FirstName.Trim() },
                { "lastname", Exam.LastName.Trim() },
                { "dob", IngestDateParsing.ConvertDOBToMillis(Exam.DateOfBirth.Value.Date).ToString(CultureInfo.InvariantCulture) },
                { "capturedate", IngestDateParsing.ConvertDateTimeToMillis(Exam.ExamDate).ToString(CultureInfo.InvariantCulture) },
                { "eye", Exam.FiledEye }
            };
        }
    }
}
