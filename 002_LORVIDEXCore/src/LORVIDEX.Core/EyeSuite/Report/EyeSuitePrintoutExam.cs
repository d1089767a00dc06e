using System;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// One exam's inputs to the printout: the calculation inputs
    /// (EyeSuiteExamInput), the library row's own values and the texts
    /// printed for the exam.
    /// </summary>
    public sealed class EyeSuitePrintoutExam
    {
        public EyeSuiteExamInput Input { get; set; } = new EyeSuiteExamInput();

        /// <summary>Exam day as decoded from the exam bin.</summary>
        public DateTime ExamDate { get; set; }

        /// <summary>The session timestamp of the library row; the exam date when it has none.</summary>
        public DateTime SessionTimestamp { get; set; }

        /// <summary>The library row's exam duration.</summary>
        public TimeSpan? Duration { get; set; }

        /// <summary>The decoded exam time of day.</summary>
        public TimeSpan? ExamTimeOfDay { get; set; }

        /// <summary>The library row's strategy.</summary>
        public int DatabaseStrategy { get; set; }

        /// <summary>The program abbreviation, trimmed.</summary>
        public string ProgramLabel { get; set; } = String.Empty;

        /// <summary>The pupil text.</summary>
        public string PupilText { get; set; } = String.Empty;

        /// <summary>The exam comment.</summary>
        public string CommentText { get; set; } = String.Empty;

        /// <summary>The visual acuity, printed verbatim.</summary>
        public string VisualAcuity { get; set; } = String.Empty;

        public int StimulusMaxIntensity { get; set; }

        public int StimulusCount { get; set; }
        public int Repetitions { get; set; }
        public int FixationFigure { get; set; }

        /// <summary>The intraocular pressure, printed verbatim.</summary>
        public string Iop { get; set; } = String.Empty;

        /// <summary>The refraction sphere, printed verbatim.</summary>
        public string RefractionSphere { get; set; } = String.Empty;

        public string RefractionCylinder { get; set; } = String.Empty;
        public string RefractionAxis { get; set; } = String.Empty;
        /// <summary>
        /// Builds the printout exam from a library row and its exam bin.
        /// </summary>
        public static EyeSuitePrintoutExam FromDatabase(EyeSuiteStaticExamRow row, byte[] exambin, TimeZoneInfo examTimeZone)
        {
            if (row == null) { throw new ArgumentNullException("row"); }
            EyeSuiteStaticExam exam = EyeSuiteStaticExam.Decode(exambin, examTimeZone);
            EyeSuiteRawFields raw = EyeSuiteRawFields.Read(exambin);
            var printout = new EyeSuitePrintoutExam
            {
                Input = EyeSuiteExamInput.From(exam),
                ExamDate = exam.ExamDate,
                SessionTimestamp = row.Timestamp ?? exam.ExamDate,
                Duration = row.Duration,
                ExamTimeOfDay = exam.ExamTimeOfDay,
                DatabaseStrategy = row.Strategy,
                ProgramLabel = JavaTrim(raw.ProgramAbbreviation),
                PupilText = raw.PupilSize,
                CommentText = raw.Comment,
                FixationFigure = exam.FixationFigure,
                StimulusMaxIntensity = exam.StimulusMaxIntensityAsb,
                StimulusCount = exam.StimulusCount,
                Repetitions = exam.Repetitions
            };
            return printout;
        }
        /// <summary>Java String.trim() (characters at or below U+0020 on both ends).</summary>
        public static string JavaTrim(string? s)
        {
            if (s == null) { return String.Empty; }
            int start = 0, end = s.Length;
            while (start < end && s[start] <= ' ') { start++; }
            while (end > start && s[end - 1] <= ' ') { end--; }
            return s.Substring(start, end - start);
        }
        /// <summary>
        /// Age in completed years at the given date.
        /// </summary>
        public static int AgeAt(DateTime birth, DateTime date)
        {
            int age = date.Year - birth.Year;
            int birthMonth = birth.Month;
            int birthDay = birth.Day;
            if (birthMonth == 2 && birthDay == 29 && !DateTime.IsLeapYear(date.Year))
            {
                // A Feb 29 birthday in a common year counts from Mar 1.
                birthMonth = 3;
                birthDay = 1;
            }
            if (date.Month < birthMonth || (date.Month == birthMonth && date.Day < birthDay))
            {
                age--;
            }
            return age;
        }
    }
}
