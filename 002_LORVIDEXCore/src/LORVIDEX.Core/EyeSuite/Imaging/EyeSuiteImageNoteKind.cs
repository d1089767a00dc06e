/*
 * Kinds of note on an image: file, slow cloud, failed handoff, uncertain chart, failed row check,
 * or failed save.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageNoteKind
    {
        File,

        CloudSlow,

        HandOffFailed,

        ChartUncertain,


        RowCheckFailed,


        SaveFailed
    }
}
