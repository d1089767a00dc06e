/*
 * Converts between DateTime and two raw encodings: a scaled day count used for birth dates, and
 * Windows FILETIME ticks. A raw birth value is divided by 64 and two fixed day offsets are
 * subtracted, giving days from 1 January 2000, which are rounded to whole days. For example, raw
 * 1088662400 gives exactly 2000-01-01, and ToBirthDateRaw reverses the same steps.
 */
using System;

namespace LORVIDEX.Core.Heidelberg
{
    public static class HeyexDate
    {
        public const double BirthDateDivisor = 64.0;
        public const double BirthDateJulianOffset = 14558805.0;
        public const double JulianDayOf2000 = 2451545.0;

        private static readonly DateTime Epoch2000 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        public static DateTime? FromBirthDateRaw(uint raw)
        {
            if (raw == 0)
            {
                return null;
            }
            double days = raw / BirthDateDivisor - BirthDateJulianOffset - JulianDayOf2000;
            // Results from about 400 years before 2000 to 100 years after are accepted; anything
            // outside that range gives null.
            if (double.IsNaN(days) || days < -146000.0 || days > 36500.0)
            {
                return null;
            }
            return Epoch2000.AddDays(Math.Round(days));
        }

        public static uint ToBirthDateRaw(DateTime date)
        {
            double days = (date.Date - Epoch2000).TotalDays;
            return (uint)Math.Round((days + JulianDayOf2000 + BirthDateJulianOffset) * BirthDateDivisor);
        }

        public static DateTime? FromFileTimeUtc(ulong fileTime)
        {
            // Zero, values above long.MaxValue, and ticks past DateTime's range all give null
            // instead of an exception.
            if (fileTime == 0 || fileTime > long.MaxValue)
            {
                return null;
            }
            try
            {
                return DateTime.FromFileTimeUtc((long)fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        public static ulong ToFileTimeUtc(DateTime utc)
        {
            // SpecifyKind only relabels the Kind, so a local time passed in is not converted
            // first.
            return (ulong)DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToFileTimeUtc();
        }
    }
}
