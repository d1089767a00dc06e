namespace LORVIDEX.Core.Patients
{
    /// <summary>
    /// Day arithmetic on dates of birth held as Unix milliseconds.
    /// </summary>
    public static partial class DobDayMath
    {
        private const long MillisecondsPerDay = 24L * 60 * 60 * 1000;

        /// <summary>The start of the UTC day holding <paramref name="unixMillis"/>; dates before 1970 floor downwards too.</summary>
        public static long FloorToUtcDay(long unixMillis)
        {
            long remainder = unixMillis % MillisecondsPerDay;
            return remainder < 0 ? unixMillis - remainder - MillisecondsPerDay : unixMillis - remainder;
        }
    }
}
