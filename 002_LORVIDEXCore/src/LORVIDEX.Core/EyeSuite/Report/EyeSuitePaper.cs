/*
 * Paper sizes for reports: Letter, the zero default, or A4.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    public enum EyeSuitePaper
    {
        Letter,

        A4
    }
}
