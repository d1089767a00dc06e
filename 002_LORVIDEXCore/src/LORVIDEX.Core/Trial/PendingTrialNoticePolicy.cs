using System;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// Decides how the pending-trial upload lanes talk about connectivity. A newly seen
    /// office is almost never a missing office - the workstation is offline or off the
    /// office network entirely - so the honest line is "waiting for internet", and it
    /// must clear the moment connectivity returns.
    /// </summary>
    public static class PendingTrialNoticePolicy
    {
        /// <summary>Written by the image lane when an image is queued for a trial origin and no internet is reachable.</summary>
        public const string ImageWaitingForInternet = "Waiting for internet; image is safe on this computer";

        /// <summary>Written by the device lane when a trial origin's catalog upload cannot proceed and no internet is reachable.</summary>
        public const string DeviceWaitingForInternet = "Waiting for internet; trial image is safe on this computer";

        /// <summary>
        /// True when the current pending-trial message is one of the offline "waiting"
        /// lines AND connectivity is back: the owning lane may clear it, and its next
        /// drain pass replays the queue. Actionable messages (secret rejected, HTTP
        /// failure, queue full, device unavailable) are never clearable here - they stay
        /// until a real upload succeeds.
        /// </summary>
        public static bool ShouldClearAfterReconnect(bool isConnected, string currentMessage)
        {
            if (!isConnected || string.IsNullOrWhiteSpace(currentMessage))
                return false;

            return string.Equals(currentMessage, ImageWaitingForInternet, StringComparison.Ordinal)
                || string.Equals(currentMessage, DeviceWaitingForInternet, StringComparison.Ordinal);
        }
    }

}
