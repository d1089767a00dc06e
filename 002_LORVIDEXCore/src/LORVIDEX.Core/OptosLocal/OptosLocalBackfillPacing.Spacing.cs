using System;

namespace LORVIDEX.Core.OptosLocal
{
    public static partial class OptosLocalBackfillPacing
    {
        /// <summary>
        /// Nothing while live work is running or ran less than <paramref name="liveQuietTicks"/> ago, or while
        /// the last history item went less than <paramref name="itemSpacingTicks"/> ago; otherwise one item for
        /// every spacing passed since the last history item.
        /// </summary>
        public static int Allow(bool liveBusy, long ticksSinceLastLive, long ticksSinceLastHistoryItem,
            long liveQuietTicks, long itemSpacingTicks)
        {
            if (liveBusy || ticksSinceLastLive < liveQuietTicks) return 0;
            if (itemSpacingTicks <= 0) return int.MaxValue;
            return (int)Math.Min(int.MaxValue, Math.Max(0L, ticksSinceLastHistoryItem) / itemSpacingTicks);
        }
    }
}
