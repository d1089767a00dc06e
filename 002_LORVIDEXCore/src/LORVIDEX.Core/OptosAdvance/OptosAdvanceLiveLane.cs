using System;
using System.Globalization;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// Where the live lane ends and history begins, for a window setting ("off", "today", "7d", "30d", "all").
    /// </summary>
    public static class OptosAdvanceLiveLane
    {
        /// <summary>
        /// The earliest local time a capture may carry and still be inside <paramref name="window"/>. The window counts
        /// back from the start of the day the watcher started (or today, if earlier), so captures made while the watcher
        /// ran never fall out of it. "all" has no floor; "off" and unknown values are today only.
        /// </summary>
        public static DateTime FloorLocal(string window, DateTime nowLocal, DateTime watcherStartedLocal)
        {
            DateTime anchor = (watcherStartedLocal < nowLocal ? watcherStartedLocal : nowLocal).Date;
            string value = (window ?? string.Empty).Trim().ToLowerInvariant();
            if (value == "all") return DateTime.MinValue;
            int days;
            if (value.Length > 1 && value.EndsWith("d", StringComparison.Ordinal)
                && int.TryParse(value.Substring(0, value.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out days)
                && days > 0)
                return anchor.AddDays(-Math.Min(days, (anchor - DateTime.MinValue).Days));
            return anchor;
        }

        /// <summary>A dated capture older than the floor is history; an undated one never is.</summary>
        public static bool IsHistory(DateTime? capturedLocal, DateTime floorLocal)
        {
            return capturedLocal.HasValue && capturedLocal.Value < floorLocal;
        }
    }
}
