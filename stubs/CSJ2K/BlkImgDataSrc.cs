// Stand-in for CSJ2K's CSJ2K.j2k.image.BlkImgDataSrc: the image source the encoder reads. The stand-in's source
// holds the PNM image it was given; J2kImage.ToBytes hands its encoding on to Magick.NET.
namespace CSJ2K.j2k.image
{
    public interface BlkImgDataSrc
    {
    }

    internal sealed class PnmImageSource : BlkImgDataSrc
    {
        internal PnmImageSource(byte[] pnm)
        {
            Pnm = pnm;
        }

        internal byte[] Pnm { get; private set; }
    }
}
