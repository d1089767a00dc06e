namespace LORVIDEX.Core.Patients
{
    public static partial class DobDayMath
    {
        /// <summary>Whether two dates of birth (Unix milliseconds) fall on the same UTC day.</summary>
        public static bool IsSameUtcDay(long leftUnixMillis, long rightUnixMillis)
        {
            return FloorToUtcDay(leftUnixMillis) == FloorToUtcDay(rightUnixMillis);
        }
    }
}
