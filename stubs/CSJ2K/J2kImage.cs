// Stand-in for CSJ2K's CSJ2K.J2kImage (the CSJ2K library is not served here). Decoding is handed on to
// Sdcb.SimdCodecs.Jpeg2000; encoding is handed on to Magick.NET (Magick.NET-Q8-AnyCPU).
using System;
using System.IO;
using CSJ2K.j2k.image;
using CSJ2K.j2k.util;
using CSJ2K.Util;
using ImageMagick;
using Sdcb.SimdCodecs.Jpeg2000;

namespace CSJ2K
{
    public static class J2kImage
    {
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

        /// <summary>The PNM image (PGM or PPM) read from stream, as the source to encode.</summary>
        public static BlkImgDataSrc CreateEncodableSource(Stream stream)
        {
            MemoryStream pnm = new MemoryStream();
            stream.CopyTo(pnm);
            return new PnmImageSource(pnm.ToArray());
        }

        /// <summary>Encodes through Magick.NET: a raw codestream when "file_format" is "off", a JP2 file otherwise;
        /// the reversible 5/3 wavelet when "lossless" is "on". The other parameters are not used by the stand-in.</summary>
        public static byte[] ToBytes(BlkImgDataSrc imgsrc, ParameterList parameters)
        {
            string value;
            using (MagickImage image = new MagickImage(((PnmImageSource)imgsrc).Pnm, new MagickReadSettings { Format = MagickFormat.Pnm }))
            {
                if (parameters.TryGetValue("lossless", out value) && value == "on")
                {
                    image.Quality = 100;
                }

                bool raw = parameters.TryGetValue("file_format", out value) && value == "off";
                return image.ToByteArray(raw ? MagickFormat.J2k : MagickFormat.Jp2);
            }
        }
    }
}
