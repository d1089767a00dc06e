/*
 * Font style codes with fixed numbers: plain 0, bold 1, italic 2.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    internal enum JavaFontStyle { Plain = 0, Bold = 1, Italic = 2 }
}
