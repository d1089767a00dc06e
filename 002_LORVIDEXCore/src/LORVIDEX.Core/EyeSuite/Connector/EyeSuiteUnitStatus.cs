/*
 * Per-unit sending statuses, from waiting through sent and held to moved, paused and chart held;
 * default(EyeSuiteUnitStatus) is Waiting.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteUnitStatus
    {
        Waiting,

        WaitingForFellowEye,

        Saving,

        Sent,

        InCloud,

        OlderThanChoice,

        HeldBack,

        Failed,

        Moved,

        Paused,

        ChartHeld
    }
}
