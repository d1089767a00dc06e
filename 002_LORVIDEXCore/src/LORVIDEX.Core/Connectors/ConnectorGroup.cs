/*
 * Groups a connector can fall into: in use, found, more, or hidden.
 */
namespace LORVIDEX.Core.Connectors
{
    public enum ConnectorGroup
    {
        InUse,

        Found,

        More,

        Hidden
    }
}
