/*
 * Statuses of an image in sending, including settling and waiting for printouts; Waiting is the
 * zero default.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageStatus
    {
        Waiting,

        Settling,

        Saving,

        Sent,

        InCloud,

        OlderThanChoice,

        HeldBack,

        Failed,

        Moved,

        Paused,

        WaitingForPrintouts,


        ChartHeld
    }
}
