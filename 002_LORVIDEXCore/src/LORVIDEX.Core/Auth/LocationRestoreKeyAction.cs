/*
 * Chooses whether a stored location restore key is written or forgotten; Write is the zero
 * default.
 */
namespace LORVIDEX.Core.Auth
{
    public enum LocationRestoreKeyAction
    {
        Write,

        ForgetLocation
    }
}
