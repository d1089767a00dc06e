using System;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Patients;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Conversions between DateTime values and the epoch milliseconds the cloud stores.
    /// Capture dates are instants: epoch milliseconds of UTC, shown after ToLocalTime().
    /// Dates of birth are calendar dates: the milliseconds of that date's midnight UTC, so the
    /// date reads the same in every time zone when converted back without ToLocalTime().
    /// </summary>
    public static class DateTimeUtils
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The UTC DateTime (Kind Utc) of epoch milliseconds.</summary>
        public static DateTime ConvertMillisToDateTime(long millis)
        {
            return UnixEpoch.AddMilliseconds(millis);
        }

        /// <summary>The instant of epoch milliseconds, at offset zero.</summary>
        public static DateTimeOffset ConvertMillisToDateTimeOffset(long millis)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(millis);
        }

        /// <summary>Epoch milliseconds of an instant; local and unspecified times count as local.</summary>
        public static long ConvertDateTimeToMillis(DateTime dateTime)
        {
            return IngestDateParsing.ConvertDateTimeToMillis(dateTime);
        }

        /// <summary>Epoch milliseconds of a date of birth, taken as it stands (no conversion to UTC), so midnight of the date reads as midnight UTC.</summary>
        public static long ConvertDOBToMillis(DateTime dateOfBirth)
        {
            return IngestDateParsing.ConvertDOBToMillis(dateOfBirth);
        }

        /// <summary>Epoch milliseconds of now.</summary>
        public static long CurrentDateTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>The date of birth the cloud keeps for a patient without one.</summary>
        public static long GetEmptyDateTimeMillis()
        {
            return PatientMatchEvidenceEvaluator.NoDobPlaceholderMillis;
        }

        /// <summary>The date at midnight, Kind Utc, as dates of birth are kept.</summary>
        public static DateTime GetDateZeroTime(DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}
