/*
 * Recovery choices for a handoff: keep it, or drop it with a reoffer, with a handled mark, or
 * plainly.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteHandoffRecovery
    {
        Keep,

        DropAndReoffer,

        DropAndRememberHandled,

        Drop
    }
}
