/*
 * Who must fix a problem, ranging from app setup and credentials to network, service, support and
 * enrollment.
 */
namespace LORVIDEX.Core.Edc
{
    public enum TrialKitFixOwner
    {
        AppSetup,


        Credentials,


        StudySetup,

        Network,

        TrialKitService,

        UnifiedSupport,

        Enrollment
    }
}
