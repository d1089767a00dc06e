/*
 * Decides whether one exam's eye result can be filed as a patient picture and, if so, turns it
 * into a string dictionary of device, names, birth date, eye, capture time and optional sex.
 * Resolve runs its checks in a fixed order and keeps the first failure as the park reason.
 * ToExtractedData relies on those checks, because it reads the names and birth date without
 * guarding them. A blank device name passed to it falls back to NewDeviceName;
 * PickExistingDeviceName can supply a non-blank one.
 */
using LORVIDEX.Core.Ingest;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// The pictures&#39; own identity: the exam row and the eye result are the subject.
    /// </summary>
    public sealed class CellChekIdentity
    {
        public const string NewDeviceName = "Garvilia CellChek";

        /// <summary>
        /// Private, so within this class only Resolve builds instances, each with its checks
        /// already applied.
        /// </summary>
        private CellChekIdentity(CellChekExam exam, CellChekEyeResult eye, CellChekParkReason parkReason)
        {
            Exam = exam;
            EyeResult = eye;
            ParkReason = parkReason;
        }

        public CellChekExam Exam { get; }
        public CellChekEyeResult EyeResult { get; }
        public CellChekParkReason ParkReason { get; }
        public bool IsResolved => ParkReason == CellChekParkReason.None;

        public static CellChekIdentity Resolve(CellChekExam exam, CellChekEyeResult eye)
        {
            if (exam == null) throw new ArgumentNullException(nameof(exam));
            if (eye == null) throw new ArgumentNullException(nameof(eye));
            CellChekParkReason park = CellChekParkReason.None;
            // The first failing check wins, so a deleted exam without a picture parks as
            // DeletedInCellChek, not NoPicture.
            if (exam.Deleted) park = CellChekParkReason.DeletedInCellChek;
            else if (!eye.HasCellImage) park = CellChekParkReason.NoPicture;
            else if (string.IsNullOrWhiteSpace(exam.FirstName) || string.IsNullOrWhiteSpace(exam.LastName))
                park = CellChekParkReason.MissingName;
            else if (!IsPlausibleBirthDate(exam.DateOfBirth, exam.ExamDate)) park = CellChekParkReason.MissingOrInvalidBirthDate;
            return new CellChekIdentity(exam, eye, park);
        }

        private static readonly DateTime PlaceholderBirthDate = new DateTime(1900, 1, 1);

        /// <summary>
        /// True only when the birth date is after the placeholder date, no more than 120 years
        /// before the exam day, and strictly before it; times of day are ignored. A birth date
        /// exactly 120 years before the exam day passes, one a day earlier fails, and one on the
        /// exam day fails.
        /// </summary>
        public static bool IsPlausibleBirthDate(DateTime? dateOfBirth, DateTime examDate)
        {
            return dateOfBirth.HasValue && dateOfBirth.Value.Date > PlaceholderBirthDate &&
                   dateOfBirth.Value.Date >= examDate.Date.AddYears(-120) && dateOfBirth.Value.Date < examDate.Date;
        }

        /// <summary>
        /// The first known device name that contains "Garvilia", "CellChek" or "Cell Chek"
        /// (OrdinalIgnoreCase), trimmed; otherwise null.
        /// </summary>
        public static string PickExistingDeviceName(IEnumerable<string> deviceNames)
        {
            // A null sequence is treated as empty, and the first match in enumeration order wins.
            foreach (string name in deviceNames ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (name.IndexOf("Garvilia", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("CellChek", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Cell Chek", StringComparison.OrdinalIgnoreCase) >= 0)
                    return name.Trim();
            }
            return null;
        }

        public Dictionary<string, string> ToExtractedData(string deviceName)
        {
            // Unresolved identities give null. For a resolved identity, Resolve has ensured
            // non-blank names and a birth date value, so the Trim and Value calls below never meet
            // null. Dates become millisecond numbers through IngestDateParsing, written in
            // invariant culture; emrid is always empty.
            if (!IsResolved) return null;
            var data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "device", string.IsNullOrWhiteSpace(deviceName) ? NewDeviceName : deviceName.Trim() },
                { "emrid", string.Empty },
                { "firstname", Exam.FirstName.Trim() },
                { "lastname", Exam.LastName.Trim() },
                { "dob", IngestDateParsing.ConvertDOBToMillis(Exam.DateOfBirth.Value.Date).ToString(CultureInfo.InvariantCulture) },
                { "eye", EyeResult.Eye },
                { "capturedate", IngestDateParsing.ConvertDateTimeToMillis(Exam.ExamDate).ToString(CultureInfo.InvariantCulture) }
            };
            string sex = SexCode(Exam.Gender);
            if (sex != null) data.Add("sex", sex);
            return data;
        }

        /// <summary>
        /// Reads only the first letter, ignoring case: "female" gives F, "m" gives M, and anything
        /// else, including blank, gives null so no sex entry is added.
        /// </summary>
        private static string SexCode(string gender)
        {
            if (string.IsNullOrWhiteSpace(gender)) return null;
            string trimmed = gender.Trim();
            if (trimmed.StartsWith("F", StringComparison.OrdinalIgnoreCase)) return "F";
            if (trimmed.StartsWith("M", StringComparison.OrdinalIgnoreCase)) return "M";
            return null;
        }
    }
}
