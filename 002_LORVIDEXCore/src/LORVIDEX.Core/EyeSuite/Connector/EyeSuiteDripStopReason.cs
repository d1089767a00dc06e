/*
 * Why drip sending stops. None, the zero default, means no reason; the others cover waiting work,
 * recent live activity, and time and attempt limits.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteDripStopReason
    {
        None,

        TodayWaiting,

        ManualWaiting,

        NoHistoryLeft,

        LiveRecently,

        OtherWorkWaiting,

        WorkingUnknown,

        NoTimeLeft,

        AttemptsUsed
    }
}
