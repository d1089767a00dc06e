/*
 * Send modes: none, now, or again.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteSendMode
    {
        None,

        Now,

        Again
    }
}
