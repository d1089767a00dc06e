/*
 * Health states of sync, from off and needing setup through not verified, retrying and failing to
 * verified.
 */
namespace LORVIDEX.Core.Edc
{
    public enum TrialKitSyncHealthState
    {
        Off,

        NeedsSetup,

        NotVerified,

        Retrying,

        Failing,

        Verified
    }
}
