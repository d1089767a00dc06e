using System;
using AlbeRo.Classes;
using Xunit;

namespace LORVIDEX.Tests.App
{
    public class DateTimeUtilsTests
    {
        [Fact]
        public void DateOfBirthRoundTripsAsTheSameCalendarDate()
        {
            long millis = DateTimeUtils.ConvertDOBToMillis(new DateTime(1980, 5, 17));
            DateTime back = DateTimeUtils.ConvertMillisToDateTime(millis);

            Assert.Equal(new DateTime(1980, 5, 17, 0, 0, 0, DateTimeKind.Utc), back);
            Assert.Equal(DateTimeKind.Utc, back.Kind);
            Assert.Equal(millis, DateTimeUtils.ResolveMillisToDay(millis + 13 * 3600000L));
        }

        [Fact]
        public void DayBeforeTheEpochFloorsToItsOwnMidnight()
        {
            long noonOn31Dec1969 = -12 * 3600000L;

            long day = DateTimeUtils.ResolveMillisToDay(noonOn31Dec1969);

            Assert.Equal(new DateTime(1969, 12, 31, 0, 0, 0, DateTimeKind.Utc), DateTimeUtils.ConvertMillisToDateTime(day));
        }
    }
}
