// Stand-in for CSJ2K's CSJ2K.j2k.image.BlkImgDataSrc: the image source the encoder reads. The stand-in cannot
// encode, so nothing implements it.
namespace CSJ2K.j2k.image
{
    public interface BlkImgDataSrc
    {
    }
}
