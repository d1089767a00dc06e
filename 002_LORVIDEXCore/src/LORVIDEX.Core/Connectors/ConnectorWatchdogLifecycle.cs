/*
 * Lifecycle gates for the watchdog: act, or hold while suspended, after resume, or until a resume
 * is reported.
 */
namespace LORVIDEX.Core.Connectors
{
    public enum ConnectorWatchdogLifecycle
    {
        Act,

        HoldSuspended,

        HoldAfterResume,

        NoResumeReportedYet
    }
}
