/*
 * Why sending is paused; None, the zero default, means not paused.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuitePauseReason
    {
        None,

        LedgerMissing,

        AnotherOffice,

        DatabaseChanged,

        NotConfirmed
    }
}
