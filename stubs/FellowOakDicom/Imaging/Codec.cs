// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the FellowOakDicom.Imaging.Codec namespace, which callers import but use no type of (no codecs here).
namespace FellowOakDicom.Imaging.Codec
{
    internal static class NoCodecs
    {
    }
}
