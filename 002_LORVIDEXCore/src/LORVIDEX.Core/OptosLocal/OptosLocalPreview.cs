using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>How many captures fall in each of the preview's windows (each window includes the shorter ones).</summary>
    public sealed class OptosLocalPreviewCounts
    {
        public int Today { get; set; }

        public int Last7Days { get; set; }

        public int Last30Days { get; set; }

        public int AllHistory { get; set; }
    }

    /// <summary>The settings cards' count of what a store holds, by capture time.</summary>
    public static class OptosLocalPreview
    {
        /// <summary>Counts the capture times against today, the last 7 days and the last 30 days (local time).</summary>
        public static OptosLocalPreviewCounts Count(IEnumerable<DateTime> capturedLocal, long nowLocalTicks)
        {
            var counts = new OptosLocalPreviewCounts();
            DateTime today = new DateTime(nowLocalTicks).Date;
            foreach (DateTime captured in capturedLocal ?? new DateTime[0])
            {
                counts.AllHistory++;
                if (captured >= today.AddDays(-29))
                    counts.Last30Days++;
                if (captured >= today.AddDays(-6))
                    counts.Last7Days++;
                if (captured >= today)
                    counts.Today++;
            }
            return counts;
        }
    }
}
