/*
 * Colour modes with explicit values, so default(EyeSuitePrintColourMode) is 0 and matches neither
 * member.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    public enum EyeSuitePrintColourMode
    {
        Monochrome = 7030,


        Colour = 7040
    }
}
