/*
 * Medium of an image: unknown, picture, or video.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageMedium
    {
        Unknown,

        Picture,

        Video
    }
}
