/*
 * Kinds of subscription notice; None, the zero default, means no notice is shown.
 */
namespace LORVIDEX.Core.Billing
{
    public enum SubscriptionNoticeKind
    {
        None,
        PastDueWarning,
        NoActiveSubscription
    }
}
