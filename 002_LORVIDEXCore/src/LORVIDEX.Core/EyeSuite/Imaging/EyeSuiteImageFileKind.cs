/*
 * Kinds of image file: still, video, or unsupported.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageFileKind
    {
        Still,

        Video,

        Unsupported
    }
}
