/*
 * Why a chart is held: none, several charts, a differing birth date, or charts not counted.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteChartHoldReason
    {
        None,

        SeveralCharts,

        BirthDateDiffers,

        ChartsNotCounted
    }
}
