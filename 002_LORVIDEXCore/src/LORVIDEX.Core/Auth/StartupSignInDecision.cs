namespace LORVIDEX.Core.Auth
{
    /// <summary>What a startup does about signing in, and which path decided it.</summary>
    public sealed class StartupSignInDecision
    {
        public StartupSignInDecision(StartupSignInAction action, string trigger, string skipReason)
        {
            Action = action;
            Trigger = trigger;
            SkipReason = skipReason;
        }

        public StartupSignInAction Action { get; private set; }

        public string Trigger { get; private set; }

        public string SkipReason { get; private set; }
    }
}
