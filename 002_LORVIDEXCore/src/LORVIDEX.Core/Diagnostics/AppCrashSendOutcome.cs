/*
 * Outcomes of sending a crash report: sent, retry, or refused.
 */
namespace LORVIDEX.Core.Diagnostics
{
    public enum AppCrashSendOutcome
    {
        Sent,

        Retry,

        Refused
    }
}
