/*
 * Marks a connection edge as inbound or outbound; Inbound is the zero default.
 */
namespace LORVIDEX.Core.Connections
{
    public enum ConnectionEdgeDirection
    {
        Inbound,

        Outbound
    }
}
