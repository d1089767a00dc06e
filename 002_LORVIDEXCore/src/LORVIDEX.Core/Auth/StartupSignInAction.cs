/*
 * Decides at startup between restoring sign-in silently and waiting for the user.
 */
namespace LORVIDEX.Core.Auth
{
    public enum StartupSignInAction
    {
        SilentRestore,

        WaitForUser
    }
}
