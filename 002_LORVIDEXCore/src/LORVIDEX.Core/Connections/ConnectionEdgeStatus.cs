/*
 * Status levels for a connection edge; default(ConnectionEdgeStatus) is Ok, not Idle or Pending.
 */
namespace LORVIDEX.Core.Connections
{
    public enum ConnectionEdgeStatus
    {
        Ok,


        Warn,

        Err,

        Pending,

        Idle
    }
}
