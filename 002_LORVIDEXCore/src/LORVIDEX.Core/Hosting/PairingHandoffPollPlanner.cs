using System;

namespace LORVIDEX.Core.Hosting
{
    // Pure scheduling rules for polling a pairing handoff between heartbeats.
    public sealed class PairingHandoffPollPlanner
    {
        private string mLastTriggeredSignature;

        // The wait until the next heartbeat is split into slices no longer than
        // the poll interval; a non-positive interval waits the whole remainder.
        public static TimeSpan GetSliceDelay(TimeSpan remainingUntilHeartbeat, TimeSpan pollInterval)
        {
            if (remainingUntilHeartbeat <= TimeSpan.Zero)
                return TimeSpan.Zero;
            if (pollInterval <= TimeSpan.Zero || pollInterval >= remainingUntilHeartbeat)
                return remainingUntilHeartbeat;
            return pollInterval;
        }

        // An early import is triggered at most once per pending handoff signature.
        public bool ShouldTriggerEarlyImport(string pendingHandoffSignature)
        {
            if (string.IsNullOrEmpty(pendingHandoffSignature))
                return false;
            if (string.Equals(pendingHandoffSignature, mLastTriggeredSignature, StringComparison.Ordinal))
                return false;
            mLastTriggeredSignature = pendingHandoffSignature;
            return true;
        }
    }
}
