/*
 * Kinds of printout: standard, both eyes, or trend.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuitePrintoutKind
    {
        Standard,

        BothEyes,

        Trend
    }
}
