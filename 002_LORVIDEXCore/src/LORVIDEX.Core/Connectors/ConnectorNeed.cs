/*
 * What a connector needs configured: nothing, a folder, a database or a server.
 */
namespace LORVIDEX.Core.Connectors
{
    public enum ConnectorNeed
    {
        None,

        Folder,

        Database,

        Server
    }
}
