/*
 * Decisions for an image, including settling and waiting for printout history; AlreadySent is the
 * zero default.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageDecision
    {
        AlreadySent,

        Held,

        Settling,

        OutsideWindow,

        PendingToday,

        PendingHistory,

        Paused,


        WaitingForPrintoutHistory
    }
}
