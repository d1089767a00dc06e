namespace LORVIDEX.Core.Topcon
{
    /// <summary>How one image inside an FDA file is encoded.</summary>
    public enum FdaImageCodec
    {
        Unknown,
        Jpeg,
        Jpeg2000Codestream,
        Jpeg2000Jp2,
        Raw8,
        Raw16
    }

    public interface IFrameDecoder
    {
        DecodedFrame Decode(byte[] encoded);
    }

    public interface IFrameEncoder
    {
        byte[] EncodeJpegBaseline(DecodedFrame frame, int quality);
    }
}
