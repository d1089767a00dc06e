/*
 * Watchdog actions for a connector: none, start it, or restart a stalled one.
 */
namespace LORVIDEX.Core.Connectors
{
    public enum ConnectorWatchdogAction
    {
        None,

        Start,

        RestartStalled
    }
}
