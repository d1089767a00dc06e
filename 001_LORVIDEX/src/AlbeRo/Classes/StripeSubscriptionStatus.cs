namespace AlbeRo.Classes
{
    /// <summary>The subscription statuses (as the billing provider names them) under which background saving runs.</summary>
    public static class StripeSubscriptionStatus
    {
        public const string Active = "active";
        public const string Trial = "trialing";
        public const string PastDue = "past_due";
    }
}
