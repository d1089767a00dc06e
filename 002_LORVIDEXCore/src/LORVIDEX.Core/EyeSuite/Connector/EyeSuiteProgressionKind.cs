/*
 * Kinds of progression: global, cluster or polar trend, or a series.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteProgressionKind
    {
        GlobalTrend,

        ClusterTrend,

        PolarTrend,

        Series
    }
}
