/*
 * Planning decisions for an exam, ranging from already sent and held to waiting, outside window,
 * pending and paused; AlreadySent is the zero default.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuitePlanDecision
    {
        AlreadySent,

        Held,

        WaitingForFellowEye,

        OutsideWindow,

        PendingToday,

        PendingHistory,

        HistoryPaused,


        WaitingForVisitPrintouts
    }
}
