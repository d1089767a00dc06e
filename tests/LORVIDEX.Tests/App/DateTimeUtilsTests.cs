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
        }
    }
}
