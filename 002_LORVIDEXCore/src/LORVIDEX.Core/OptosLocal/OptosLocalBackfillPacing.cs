using System;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// How much history work one pass may hand over without getting in the way of live work.
    /// </summary>
    public static partial class OptosLocalBackfillPacing
    {
        /// <summary>
        /// Nothing while live work is running or ran less than <paramref name="liveQuietTicks"/> ago;
        /// otherwise the room left in the save lane below <paramref name="maxWaitingInSaveLane"/>.
        /// </summary>
        public static int AllowByQueueDepth(bool liveBusy, long ticksSinceLastLive, int waitingInSaveLane,
            int maxWaitingInSaveLane, long liveQuietTicks)
        {
            if (liveBusy || ticksSinceLastLive < liveQuietTicks) return 0;
            return Math.Max(0, maxWaitingInSaveLane - Math.Max(0, waitingInSaveLane));
        }
    }
}
