/*
 * Verdicts from gating an image file: ok, video, unsupported extension, empty, or too large.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageGateVerdict
    {
        Ok,

        Video,

        ExtensionNotSupported,

        Empty,

        TooLarge
    }
}
