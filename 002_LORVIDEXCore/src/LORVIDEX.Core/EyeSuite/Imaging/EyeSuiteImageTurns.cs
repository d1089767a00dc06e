namespace LORVIDEX.Core.EyeSuite.Imaging {
    using System;
    using Connector;

    /// <summary>
    /// Times image discovery against the history sends that share the receiver: how long a real send has cost, and
    /// how many passes a wait has run on. Whether a send fits is EyeSuiteHistoryDrip's answer.
    /// </summary>
    public sealed class EyeSuiteImageTurns {
        // How many of today's requests may wait in the save lane.
        public const int MaxTodayInSaveLane = 6;

        public TimeSpan Cost { get; private set; }

        public int PassesWaited { get; private set; }

        public bool HasTimeFor(TimeSpan elapsed, TimeSpan pollInterval) {
            return EyeSuiteHistoryDrip.HasTimeForSend(elapsed, Cost, pollInterval);
        }

        public void NoteSend(TimeSpan took, bool realSend) {
            if (realSend && took > Cost) {
                Cost = took;
            }
        }

        /// <summary>
        /// Ends a pass and says whether the wait runs on. A pass that tried a history send ends the wait and forgets
        /// the passes waited. A pass with nothing pending ends it too and leaves everything untouched. A pass with
        /// history still pending spends a turn and halves the cost estimate.
        /// </summary>
        public bool EndPass(bool historyTried, bool historyPending) {
            if (historyTried) {
                PassesWaited = 0;
                return false;
            }
            if (!historyPending) {
                return false;
            }
            PassesWaited++;
            Cost = TimeSpan.FromTicks(Cost.Ticks / 2L);
            return true;
        }

        /// <summary>
        /// Forgets the cost estimate and the passes waited.
        /// </summary>
        public void Reset() {
            Cost = TimeSpan.Zero;
            PassesWaited = 0;
        }

        /// <summary>
        /// How many more of today's requests fit in the save lane beside those already waiting there.
        /// </summary>
        public static int TodayRoom(int waitingInSaveLane) {
            return Math.Max(0, MaxTodayInSaveLane - Math.Max(0, waitingInSaveLane));
        }
    }
}
