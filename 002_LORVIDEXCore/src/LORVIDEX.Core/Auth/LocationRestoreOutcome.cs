/*
 * Lists four outcomes of trying to restore a stored location for the signed-in user.
 */
namespace LORVIDEX.Core.Auth
{
    public enum LocationRestoreOutcome
    {
        NoSignedInUser,

        NothingStored,

        Honour,

        Mismatch
    }
}
