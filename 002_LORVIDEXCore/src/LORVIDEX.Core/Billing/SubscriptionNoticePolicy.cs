using System;

namespace LORVIDEX.Core.Billing
{
    /// <summary>
    /// The single policy for a <c>subscription_status</c> value, and what the launch reminder does about it.
    /// </summary>
    /// <remarks>
    /// Two values are acted on:
    ///   - "past_due"          → a payment warning,
    ///   - "no subscriptions"  → that the account has no active subscription,
    /// and every other value is silence.
    /// </remarks>
    public static class SubscriptionNoticePolicy
    {
        /// <summary>The status the payment warning is keyed on.</summary>
        public const string PastDueStatus = "past_due";
        /// <summary>The status the "no active subscription" reminder is keyed on.</summary>
        public const string NoSubscriptionsStatus = "no subscriptions";

        /// <summary>What the launch reminder shows for a <c>subscription_status</c> value.</summary>
        public static SubscriptionNoticeKind Decide(string subscriptionStatus) {
            if (string.Equals(subscriptionStatus, PastDueStatus, StringComparison.Ordinal)) return SubscriptionNoticeKind.PastDueWarning;
            if (string.Equals(subscriptionStatus, NoSubscriptionsStatus, StringComparison.Ordinal)) return SubscriptionNoticeKind.NoActiveSubscription;
            return SubscriptionNoticeKind.None;
        }

        /// <summary>The most times one reminder may be put up.</summary>
        public const int MaxShowAttempts = 3;
        /// <summary>How long a reminder waits before trying again.</summary>
        public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
        /// <summary>How long an unattended blocking reminder stays before it is closed.</summary>
        public static readonly TimeSpan UnattendedAutoClose = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Whether a reminder that lost the race for the screen should be tried again: only while another dialog was
        /// open and we are still under the cap.
        /// </summary>
        public static bool ShouldRetryShow(int attemptsMade, bool anotherDialogWasOpen) { return anotherDialogWasOpen && attemptsMade >= 1 && attemptsMade < MaxShowAttempts; }
    }
}
