/*
 * Holds raw DICOM date and time element text and chooses one exam moment from it. Pick returns a
 * date and the time from the same source pair. For an Encapsulated PDF, TryReportTestMoment can
 * replace the Study moment with the embedded acquisition moment. Day reduces the choice to a
 * calendar day and otherwise hands the Study, Content, Acquisition and Series dates to
 * WorkingFilePriority. All parsing goes through DicomDateTimeText.Combine, which also supplies the
 * format string used with TryParseExact.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    // The optional exam/context dates and times read from a DICOM dataset. Empty and
    // malformed values remain null.
    public sealed class DicomExamDates
    {
        /// <summary>
        /// Read only to decide whether the report-moment path applies; it is compared after
        /// trimming space and NUL padding.
        /// </summary>
        public string SopClassUid { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string ContentDate { get; set; }
        public string ContentTime { get; set; }
        public string AcquisitionDate { get; set; }
        public string AcquisitionTime { get; set; }
        public string AcquisitionDateTime { get; set; }
        public string CreationDate { get; set; }
        public string CreationTime { get; set; }
        public string SeriesDate { get; set; }
        public string SeriesTime { get; set; }
    }

    // The header time belongs with the native date that Pick selected, not an independent
    // dataset-wide StudyDate/StudyTime pair.
    public static class DicomExamMoment
    {
        /// <summary>
        /// Same text as DicomAcceptanceCatalog.EncapsulatedPdfStorageSopClassUid, but compared
        /// ordinally here, so the case must match.
        /// </summary>
        public const string EncapsulatedPdfSopClassUid = "1.2.840.10008.5.1.4.1.1.104.1";
        /// <summary>
        /// A report moment dated before this year is ignored and the Study moment is kept.
        /// </summary>
        public const int EarliestPlausibleYear = 1980;

        public static void Pick(DicomExamDates dates, out string date, out string time)
        {
            date = null;
            time = null;
            if (dates == null) return;
            // Only the embedded report moment may displace the Study Date; otherwise the
            // first present date wins.
            if (TryReportTestMoment(dates, out date, out time)) return;
            // Each branch tests only the date for null and takes its paired time as is, so a
            // StudyDate with a null StudyTime gives a null time rather than borrowing another
            // element's time.
            if (dates.StudyDate != null) { date = dates.StudyDate; time = dates.StudyTime; return; }
            if (dates.ContentDate != null) { date = dates.ContentDate; time = dates.ContentTime; return; }
            if (dates.AcquisitionDate != null) { date = dates.AcquisitionDate; time = dates.AcquisitionTime; return; }
            if (dates.CreationDate != null) { date = dates.CreationDate; time = dates.CreationTime; return; }
            if (dates.SeriesDate != null) { date = dates.SeriesDate; time = dates.SeriesTime; }
        }

        // Day compatibility for callers/tests that only need the selected dataset date.
        public static DateTime? Day(DicomExamDates dates)
        {
            if (dates == null) return null;
            string date;
            string time;
            DateTime moment;
            bool hasClock;
            // The report moment must also parse here; otherwise the day comes from the ordinary
            // date fallback.
            if (TryReportTestMoment(dates, out date, out time) &&
                TryMoment(date, time, out moment, out hasClock))
                return moment.Date;
            return WorkingFilePriority.ExamDateFromDicomDates(
                dates.StudyDate, dates.ContentDate, dates.AcquisitionDate, dates.SeriesDate);
        }

        // For an Encapsulated PDF with a valid Study moment, the embedded report's acquisition
        // moment wins when it is plausible and earlier than the Study moment.
        public static bool TryReportTestMoment(DicomExamDates dates, out string date, out string time)
        {
            date = null; time = null;
            if (dates == null ||
                !string.Equals(Trimmed(dates.SopClassUid), EncapsulatedPdfSopClassUid, StringComparison.Ordinal))
                return false;
            DateTime completed;
            bool completedHasClock;
            // Without a parseable Study moment there is nothing to compare against, so the PDF
            // path does not apply.
            if (!TryMoment(dates.StudyDate, dates.StudyTime, out completed, out completedHasClock))
                return false;

            string reportDate;
            string reportTime;
            DateTime reported;
            bool reportedHasClock;
            // The combined AcquisitionDateTime is tried first; if it is absent, shorter than 8
            // characters or unparseable, the separate Acquisition elements are used.
            if (!SplitDateTime(dates.AcquisitionDateTime, out reportDate, out reportTime) ||
                !TryMoment(reportDate, reportTime, out reported, out reportedHasClock))
            {
                // Fall back to the separate acquisition date and time.
                reportDate = dates.AcquisitionDate;
                reportTime = dates.AcquisitionTime;
                if (!TryMoment(reportDate, reportTime, out reported, out reportedHasClock)) return false;
            }

            if (reported.Year < EarliestPlausibleYear) return false;
            // Full moments are compared only when both sides have a clock; otherwise a report from
            // the same day as the Study is not earlier and loses.
            bool earlier = reportedHasClock && completedHasClock
                ? reported < completed
                : reported.Date < completed.Date;
            if (!earlier) return false;

            // The returned date is cut to its first 8 characters so any padding or extra text is
            // dropped.
            date = reportDate.Trim().Substring(0, 8);
            time = reportTime;
            return true;
        }

        private static bool SplitDateTime(string dateTime, out string date, out string time)
        {
            date = null; time = null;
            string value = Trimmed(dateTime);
            if (value == null || value.Length < 8) return false;
            date = value.Substring(0, 8);
            string rest = value.Substring(8);
            // Only the text after the first 8 characters is searched, so a trailing offset such as
            // +0100 is removed and the offset plays no part in the comparison.
            int zone = rest.IndexOfAny(new[] { '+', '-' });
            if (zone >= 0) rest = rest.Substring(0, zone);
            time = rest.Length == 0 ? null : rest;
            return true;
        }

        private static bool TryMoment(string date, string time, out DateTime moment, out bool hasClock)
        {
            moment = DateTime.MinValue;
            string format;
            string value = DicomDateTimeText.Combine(date, time, out format);
            // A moment with no clock is a bare day at midnight, which is why callers fall back to
            // comparing days only.
            hasClock = format == DicomDateTimeText.DateTimeFormat;
            return value != null &&
                DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out moment);
        }

        private static string Trimmed(string value)
        {
            if (value == null) return null;
            // Element text can carry space or NUL padding.
            string t = value.Trim().TrimEnd('\0').Trim();
            return t.Length == 0 ? null : t;
        }
    }
}
