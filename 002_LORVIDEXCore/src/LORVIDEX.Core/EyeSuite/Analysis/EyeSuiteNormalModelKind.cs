/*
 * Three kinds of normal model used in analysis; WhiteWhite300 is the zero default.
 */
namespace LORVIDEX.Core.EyeSuite.Analysis
{
    public enum EyeSuiteNormalModelKind
    {
        WhiteWhite300,

        BlueYellow300,

        Flicker300
    }
}
