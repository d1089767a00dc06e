/*
 * Where a printout comes from: recreated, or the source's own.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuitePrintoutSource
    {
        Recreated,

        EyeSuiteOwn
    }
}
