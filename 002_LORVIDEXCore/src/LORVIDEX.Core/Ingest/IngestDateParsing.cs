using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Millisecond conversions for DICOM and legacy imageinfo date fields.
    /// </summary>
    public static class IngestDateParsing
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts a DateTime to epoch milliseconds. Local times are converted to UTC first.
        /// </summary>
        public static long ConvertDateTimeToMillis(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// DOB conversion takes the date as it stands, without converting it to UTC.
        /// </summary>
        public static long ConvertDOBToMillis(DateTime dt)
        {
            return (long)(dt - UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// Parses a date string in the given format and returns epoch milliseconds.
        /// </summary>
        public static long ParseToMillis(string dateTimeString, string format)
        {
            DateTime dt = DateTime.ParseExact(dateTimeString, format, CultureInfo.InvariantCulture);
            return ConvertDateTimeToMillis(dt);
        }
    }
}
