// Stand-in for CSJ2K's CSJ2K.J2kImage (the CSJ2K library is not served here). Decoding is handed on to
// Sdcb.SimdCodecs.Jpeg2000; encoding is not available: no served package encodes JPEG 2000, so the encoder
// entry points throw NotSupportedException.
using System;
using System.IO;
using CSJ2K.j2k.image;
using CSJ2K.j2k.util;
using CSJ2K.Util;
using Sdcb.SimdCodecs.Jpeg2000;

namespace CSJ2K
{
    public static class J2kImage
    {
        private const string EncodeUnsupported =
            "JPEG 2000 encoding is not available: this build uses a CSJ2K stand-in that only decodes (via Sdcb.SimdCodecs.Jpeg2000).";

        /// <summary>Decodes a raw J2K codestream or a JP2 file. The parameters are not used by the stand-in.</summary>
        public static PortableImage FromBytes(byte[] j2kdata, ParameterList parameters)
        {
            if (j2kdata == null)
            {
                throw new ArgumentNullException("j2kdata");
            }

            Jpeg2000Image image = Jpeg2000Decoder.Decode(j2kdata);
            return new PortableImage(image.Width, image.Height, image.Components, image.Samples);
        }

        /// <summary>The encoder parameters: each row of pinfo is { name, kind, description, default }.</summary>
        public static ParameterList GetDefaultEncoderParameterList(string[][] pinfo)
        {
            ParameterList list = new ParameterList();
            if (pinfo != null)
            {
                for (int i = pinfo.Length - 1; i >= 0; i--)
                {
                    list[pinfo[i][0]] = pinfo[i][3];
                }
            }

            return list;
        }

        public static BlkImgDataSrc CreateEncodableSource(Stream stream)
        {
            throw new NotSupportedException(EncodeUnsupported);
        }

        public static byte[] ToBytes(BlkImgDataSrc imgsrc, ParameterList parameters)
        {
            throw new NotSupportedException(EncodeUnsupported);
        }
    }
}
