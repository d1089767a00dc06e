/*
 * Reasons behind an edge's status. The zero default is WorkingRecently, so an unset field reads as
 * WorkingRecently, not NotConfigured.
 */
namespace LORVIDEX.Core.Connections
{
    public enum ConnectionEdgeReason
    {
        WorkingRecently,


        ListenerBound,

        MissedWindow,

        NoRecentEvidence,

        Failure,

        NotTested,

        Disabled,

        NotConfigured
    }
}
