using System;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// Whether an exam's time is usable: EyeSuite's stored time, checked for
    /// plausibility and against the decoded exam data.
    /// </summary>
    public sealed class EyeSuiteExamTime
    {
        /// <summary>
        /// Exam times before this are not plausible.
        /// </summary>
        public static readonly DateTime EarliestPlausible = new DateTime(1990, 1, 1);

        private EyeSuiteExamTime(
            DateTime? examDateTime,
            string holdReason,
            bool blobAgrees,
            string disagreement)
        {
            ExamDateTime = examDateTime;
            HoldReason = holdReason;
            BlobAgrees = blobAgrees;
            Disagreement = disagreement;
        }

        /// <summary>The exam's time; null exactly when HoldReason is not.</summary>
        public DateTime? ExamDateTime { get; }

        /// <summary>Why the time must not be used; null when
        /// ExamDateTime is usable.</summary>
        public string HoldReason { get; }

        /// <summary>True exactly when ExamDateTime is usable and the decoded
        /// exam data agrees with EyeSuite's own timestamp to the second;
        /// false with ExamDateTime set where the two differ, and false with
        /// it unset where there is nothing to compare.</summary>
        public bool BlobAgrees { get; }

        /// <summary>One line on how the exam data differs from EyeSuite's
        /// timestamp; null wherever BlobAgrees holds.</summary>
        public string Disagreement { get; }

        public bool IsUsable => this.HoldReason == null;

        public static bool IsPlausible(DateTime value, DateTime now) =>
            value >= EarliestPlausible && value <= now.AddDays(1);

        /// <summary>
        /// Resolves the time from the row's own timestamp.
        /// </summary>
        public static EyeSuiteExamTime Resolve(
            EyeSuiteStaticExamRow row, EyeSuiteStaticExam exam, DateTime now)
        {
            if (row == null) { throw new ArgumentNullException(nameof(row)); }
            return Resolve(row.Timestamp, exam, now);
        }

        /// <summary>
        /// EyeSuite's stored exam time is the time; an exam without one, or
        /// with one that is not plausible, is held. A usable time is then
        /// compared with the decoded exam data.
        /// </summary>
        public static EyeSuiteExamTime Resolve(
            DateTime? databaseTimestamp, EyeSuiteStaticExam exam, DateTime now)
        {
            if (databaseTimestamp == null)
            {
                return new EyeSuiteExamTime(
                    null,
                    "EyeSuite stored no time for this exam (tbl_basic_examination.timestamp is empty).",
                    false,
                    "There is no timestamp to compare the exam data with.");
            }
            var databaseTime = DateTime.SpecifyKind(databaseTimestamp.Value, DateTimeKind.Unspecified);
            if (!IsPlausible(databaseTime, now))
            {
                return new EyeSuiteExamTime(
                    null,
                    "EyeSuite's exam time " + Text(databaseTime) + " is outside " + Text(EarliestPlausible) + " .. " + Text(now.AddDays(1)) + ".",
                    false,
                    "The timestamp itself is not plausible.");
            }
            var disagreement = Compare(databaseTime, exam, now);
            return new EyeSuiteExamTime(databaseTime, null, disagreement == null, disagreement);
        }

        // Null when the decoded exam data confirms the timestamp; otherwise a
        // line saying how the two differ.
        private static string Compare(DateTime timestamp, EyeSuiteStaticExam exam, DateTime now)
        {
            if (exam == null)
            {
                return "The exam data was not decoded, so the timestamp could not be checked against it.";
            }
            if (!IsPlausible(exam.ExamDate, now))
            {
                return "The exam data's date " + exam.ExamDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + " is not plausible; EyeSuite's exam list says " + Text(timestamp) + ".";
            }
            if (exam.ExamDate != timestamp.Date)
            {
                return "The exam data's date " + exam.ExamDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + " differs from EyeSuite's exam list (" + Text(timestamp)
                    + "); check the time zone given to the decoder.";
            }
            if (exam.ExamTimeOfDay == null)
            {
                return "The exam data has no time of day; EyeSuite's exam list says " + Text(timestamp) + ".";
            }
            var ofDay = new TimeSpan(timestamp.Hour, timestamp.Minute, timestamp.Second);
            if (exam.ExamTimeOfDay.Value != ofDay)
            {
                return "The exam data's time " + exam.ExamTimeOfDay.Value.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                    + " differs from EyeSuite's exam list (" + Text(timestamp) + ").";
            }
            return null;
        }

        private static string Text(DateTime value) =>
            value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
