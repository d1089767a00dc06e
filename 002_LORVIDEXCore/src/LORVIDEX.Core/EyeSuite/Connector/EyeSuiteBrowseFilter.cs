/*
 * Filters for browsing items by send state, from everything to failed.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteBrowseFilter
    {
        Everything,

        NotSentYet,

        WaitingToSend,

        HeldBack,

        AlreadySent,

        Failed
    }
}
