namespace LORVIDEX.Core.EyeSuite.Connector
{
    using System;

    /// <summary>
    /// Times the costly progression printouts (Cluster, Polar, Series) against the other sends of a pass: how long
    /// one has cost, and how many passes one has waited. After <see cref="MaxPassesWaited"/> passes a waiting
    /// progression takes its turn ahead of the other printouts.
    /// </summary>
    public sealed class EyeSuiteProgressionTurns
    {
        public const int MaxPassesWaited = 3;

        public TimeSpan Cost { get; private set; }

        public int PassesWaited { get; private set; }

        public bool HasTimeFor(TimeSpan elapsed, TimeSpan pollInterval)
        {
            return EyeSuiteHistoryDrip.HasTimeForSend(elapsed, Cost, pollInterval);
        }

        public void NoteSend(TimeSpan took)
        {
            if (took > Cost)
            {
                Cost = took;
            }
        }

        /// <summary>Whether a progression takes its turn before the other printouts still pending this pass.</summary>
        public bool ShouldYield(bool otherPending, bool turnTaken)
        {
            return !turnTaken && otherPending && PassesWaited >= MaxPassesWaited;
        }

        /// <summary>
        /// Ends a pass and says whether a progression waited through it. A pass that sent one forgets the passes
        /// waited; a pass with other printouts pending and no progression turn spends one and halves the cost estimate.
        /// </summary>
        public bool EndPass(bool turnTaken, bool otherPending, bool yielded)
        {
            if (turnTaken || yielded)
            {
                PassesWaited = 0;
                return false;
            }
            if (!otherPending)
            {
                return false;
            }
            PassesWaited++;
            Cost = TimeSpan.FromTicks(Cost.Ticks / 2L);
            return true;
        }
    }
}
