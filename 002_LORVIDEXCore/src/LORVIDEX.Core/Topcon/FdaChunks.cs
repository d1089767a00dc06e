using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// Decoders for the known .fda/.faa chunks, one per chunk layout. Each takes the chunk's
    /// payload offset and size from the chunk table; all numbers are little endian, text is
    /// NUL-padded ASCII. The layouts follow the public description of the format (uocte's
    /// "Topcon File Format" notes, as refined by OCT-Converter). A payload shorter than its
    /// layout needs raises <see cref="FdaFormatException"/>.
    /// </summary>
    internal static class FdaChunks
    {
        private const int ImgJpegHeaderSize = 25;
        private const int MotCompHeaderSize = 22;
        private const int FundusHeaderSize = 24;
        private const int TrcHeaderSize = 21;
        private const int ProjectionHeaderSize = 20;
        private const int ContourHeaderSize = 34;
        private const int CorneaHeaderSize = 60;

        /// <summary>The whole payload, undecoded.</summary>
        internal static byte[] ReadRaw(BinaryReader reader, long offset, long size, string name)
        {
            if (size > int.MaxValue)
            {
                throw FdaFormatException.ForChunk(name, offset, "payload of " + size + " bytes is too large to read");
            }

            reader.BaseStream.Position = offset;
            byte[] bytes = reader.ReadBytes((int)size);
            if (bytes.Length < size)
            {
                throw FdaFormatException.ForChunk(name, offset, "payload truncated (" + bytes.Length + " of " + size + " bytes)");
            }

            return bytes;
        }

        internal static FdaFileInfo ParseFileInfo(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@FDA_FILE_INFO", 8);
            return new FdaFileInfo { Version = Ascii(b, 8, 32) };
        }

        internal static FdaHardwareInfo ParseHwInfo03(BinaryReader reader, long offset, long size)
        {
            return Hardware(Head(reader, offset, size, "@HW_INFO_03", 64), 3);
        }

        /// <summary>@HW_INFO_02 and @HW_INFO_01 share the first 64 bytes: model, serial, spectrometer serial, ROM version.</summary>
        internal static FdaHardwareInfo ParseHwInfo02Or01(BinaryReader reader, long offset, long size, int layoutVersion)
        {
            string name = layoutVersion == 1 ? "@HW_INFO_01" : "@HW_INFO_02";
            return Hardware(Head(reader, offset, size, name, 64), layoutVersion);
        }

        internal static FdaPatientInfo ParsePatientInfo02(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@PATIENT_INFO_02", 111);
            string sex;
            switch (b[104])
            {
                case 1:
                    sex = "M";
                    break;
                case 2:
                    sex = "F";
                    break;
                case 3:
                    sex = "O";
                    break;
                default:
                    sex = null;
                    break;
            }

            return new FdaPatientInfo
            {
                PatientId = Ascii(b, 0, 32),
                FirstName = Ascii(b, 32, 32),
                LastName = Ascii(b, 64, 32),
                Sex = sex,
                BirthDate = Date(b, 105, false)
            };
        }

        internal static FdaCaptureInfo ParseCaptureInfo02(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@CAPTURE_INFO_02", 118);
            return new FdaCaptureInfo
            {
                Laterality = Eye(b[0]),
                ScanMode = b[1],
                SessionId = BitConverter.ToUInt32(b, 2),
                Label = Ascii(b, 6, 100),
                CaptureLocal = Date(b, 106, true)
            };
        }

        internal static FdaCaptureInfo ParseCaptureInfo(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@CAPTURE_INFO", 13);
            return new FdaCaptureInfo { Laterality = Eye(b[0]), CaptureLocal = Date(b, 1, true) };
        }

        /// <summary>Fixation, mirror position and polarity (three int32), then the extents.</summary>
        internal static FdaScanParams ParseParamScan04(BinaryReader reader, long offset, long size)
        {
            return ScanParams(Head(reader, offset, size, "@PARAM_SCAN_04", 36), 12);
        }

        /// <summary>Scan mode (byte) and five int32 settings, then the extents.</summary>
        internal static FdaScanParams ParseParamScan02(BinaryReader reader, long offset, long size)
        {
            return ScanParams(Head(reader, offset, size, "@PARAM_SCAN_02", 45), 21);
        }

        /// <summary>Scan mode, two unknown int32, width, height, slice count, one unknown int32; then per slice an int32 size and the encoded bytes.</summary>
        internal static FdaVolume ParseImgJpeg(BinaryReader reader, long offset, long size)
        {
            const string name = "@IMG_JPEG";
            byte[] b = Head(reader, offset, size, name, ImgJpegHeaderSize);
            int width = BitConverter.ToInt32(b, 9);
            int height = BitConverter.ToInt32(b, 13);
            int slices = BitConverter.ToInt32(b, 17);
            if (slices < 0)
            {
                throw FdaFormatException.ForChunk(name, offset, "negative slice count " + slices);
            }

            long end = offset + size;
            long at = offset + ImgJpegHeaderSize;
            List<byte[]> encoded = new List<byte[]>();
            for (int i = 0; i < slices; i++)
            {
                if (at + 4 > end)
                {
                    throw FdaFormatException.ForChunk(name, offset, "slice " + i + " of " + slices + " has no size field (truncated)");
                }

                reader.BaseStream.Position = at;
                int sliceSize = reader.ReadInt32();
                if (sliceSize < 0 || at + 4 + sliceSize > end)
                {
                    throw FdaFormatException.ForChunk(name, offset, "slice " + i + " of " + sliceSize + " bytes runs past the chunk end (truncated)");
                }

                encoded.Add(reader.ReadBytes(sliceSize));
                at += 4 + sliceSize;
            }

            return new FdaVolume
            {
                Width = width,
                Height = height,
                EncodedSlices = encoded.AsReadOnly(),
                Codec = encoded.Count > 0 ? Codec(encoded[0], 8) : FdaImageCodec.Unknown
            };
        }

        /// <summary>Scan mode, width, height, bits per pixel, slice count, format byte, declared size; then the samples.</summary>
        internal static FdaRawVolume ParseImgMotComp03(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@IMG_MOT_COMP_03", MotCompHeaderSize);
            uint declared = BitConverter.ToUInt32(b, 18);
            long available = Math.Min(declared, size - MotCompHeaderSize);
            reader.BaseStream.Position = offset + MotCompHeaderSize;
            return new FdaRawVolume
            {
                ScanMode = b[0],
                Width = BitConverter.ToInt32(b, 1),
                Height = BitConverter.ToInt32(b, 5),
                BitsPerPixel = BitConverter.ToInt32(b, 9),
                SliceCount = BitConverter.ToInt32(b, 13),
                Format = b[17],
                DeclaredSize = declared,
                Payload = reader.ReadBytes((int)Math.Min(available, int.MaxValue))
            };
        }

        /// <summary>Width, height, bits per pixel, slice count, a four-character format tag, size; then the image.</summary>
        internal static FdaEncodedImage ParseImgFundus(BinaryReader reader, long offset, long size)
        {
            const string name = "@IMG_FUNDUS";
            byte[] b = Head(reader, offset, size, name, FundusHeaderSize);
            return Image(reader, offset, size, name, FundusHeaderSize, BitConverter.ToUInt32(b, 20),
                BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), BitConverter.ToInt32(b, 12), Ascii(b, 16, 4));
        }

        /// <summary>Width, height, bits per pixel, slice count, a format byte, size; then the image.</summary>
        internal static FdaEncodedImage ParseImgTrc02(BinaryReader reader, long offset, long size)
        {
            const string name = "@IMG_TRC_02";
            byte[] b = Head(reader, offset, size, name, TrcHeaderSize);
            return Image(reader, offset, size, name, TrcHeaderSize, BitConverter.ToUInt32(b, 17),
                BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), BitConverter.ToInt32(b, 12),
                b[16].ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Width, height, bits per pixel, one unknown int32, size; then the image.</summary>
        internal static FdaEncodedImage ParseImgProjection(BinaryReader reader, long offset, long size)
        {
            const string name = "@IMG_PROJECTION";
            byte[] b = Head(reader, offset, size, name, ProjectionHeaderSize);
            return Image(reader, offset, size, name, ProjectionHeaderSize, BitConverter.ToUInt32(b, 16),
                BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), 1, null);
        }

        /// <summary>A size, then the image; its geometry is not stated.</summary>
        internal static FdaEncodedImage ParseThumbnail(BinaryReader reader, long offset, long size)
        {
            const string name = "@THUMBNAIL";
            byte[] b = Head(reader, offset, size, name, 4);
            return Image(reader, offset, size, name, 4, BitConverter.ToUInt32(b, 0), 0, 0, 8, 1, null);
        }

        /// <summary>A zero byte, two unknown uint32, the fundus box, a 32-character version, the TRC box; older files carry the two boxes only.</summary>
        internal static FdaRegistration ParseRegistInfo(BinaryReader reader, long offset, long size)
        {
            if (size < 73)
            {
                byte[] old = Head(reader, offset, size, "@REGIST_INFO", 32);
                return new FdaRegistration { Unknown = new uint[0], FundusBoundingBox = Ints(old, 0, 4), TrcBoundingBox = Ints(old, 16, 4) };
            }

            byte[] b = Head(reader, offset, size, "@REGIST_INFO", 73);
            return new FdaRegistration
            {
                Unknown0 = b[0],
                Unknown = new[] { BitConverter.ToUInt32(b, 1), BitConverter.ToUInt32(b, 5) },
                FundusBoundingBox = Ints(b, 9, 4),
                Version = Ascii(b, 25, 32),
                TrcBoundingBox = Ints(b, 57, 4)
            };
        }

        internal static FdaEffectiveScanRange ParseEffectiveScanRange(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@EFFECTIVE_SCAN_RANGE", 32);
            return new FdaEffectiveScanRange { FundusBoundingBox = Ints(b, 0, 4), TrcBoundingBox = Ints(b, 16, 4) };
        }

        /// <summary>
        /// Two unlabeled bytes, a width and a data size; width * 2 uint16 of alignment data when
        /// the size is non-zero; four uint32 (two keyframes, two unlabeled) when 16 bytes remain after it.
        /// </summary>
        internal static FdaAlignInfo ParseAlignInfo(BinaryReader reader, long offset, long size)
        {
            const string name = "@ALIGN_INFO";
            byte[] b = Head(reader, offset, size, name, 10);
            FdaAlignInfo align = new FdaAlignInfo
            {
                Unlabeled1 = b[0],
                Unlabeled2 = b[1],
                Width = BitConverter.ToInt32(b, 2),
                NSize = BitConverter.ToUInt32(b, 6),
                AlignData = new ushort[0]
            };
            if (align.NSize > 0)
            {
                long count = (long)Math.Max(0, align.Width) * 2;
                if (10 + count * 2 > size)
                {
                    throw FdaFormatException.ForChunk(name, offset, "alignment data of " + count + " values runs past the chunk end (truncated)");
                }

                reader.BaseStream.Position = offset + 10;
                align.AlignData = new ushort[count];
                for (long i = 0; i < count; i++)
                {
                    align.AlignData[i] = reader.ReadUInt16();
                }
            }

            long keyframesAt = 10 + (long)align.NSize;
            if (size - keyframesAt >= 16)
            {
                reader.BaseStream.Position = offset + keyframesAt;
                align.HasKeyframes = true;
                align.Keyframe1 = reader.ReadUInt32();
                align.Keyframe2 = reader.ReadUInt32();
                align.Unlabeled3 = reader.ReadUInt32();
                align.Unlabeled4 = reader.ReadUInt32();
            }

            return align;
        }

        internal static float[] ParseFastQ2Info(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@FAST_Q2_INFO", 24);
            float[] statistics = new float[6];
            for (int i = 0; i < statistics.Length; i++)
            {
                statistics[i] = BitConverter.ToSingle(b, i * 4);
            }

            return statistics;
        }

        /// <summary>
        /// A uint16 and two more; the long form (72 bytes or more) goes on with the camera model,
        /// the image quality, three uint16 and the color temperature.
        /// </summary>
        internal static FdaParamObs ParseParamObs02(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@PARAM_OBS_02", 6);
            FdaParamObs obs = new FdaParamObs
            {
                Lead = BitConverter.ToUInt16(b, 0),
                Lead2 = new[] { BitConverter.ToUInt16(b, 2), BitConverter.ToUInt16(b, 4) },
                IsShort = b.Length < 72
            };
            if (!obs.IsShort)
            {
                obs.CameraModel = Ascii(b, 6, 12);
                obs.ImageQuality = Ascii(b, 18, 24);
                obs.ColorTemperature = Ascii(b, 48, 24);
            }

            return obs;
        }

        /// <summary>A 128-character software name, four uint16 of file version, 128 characters of text.</summary>
        internal static FdaMainModuleInfo ParseMainModuleInfo(BinaryReader reader, long offset, long size)
        {
            byte[] b = Head(reader, offset, size, "@MAIN_MODULE_INFO", 136);
            ushort[] version = new ushort[4];
            for (int i = 0; i < version.Length; i++)
            {
                version[i] = BitConverter.ToUInt16(b, 128 + i * 2);
            }

            return new FdaMainModuleInfo { SoftwareName = Ascii(b, 0, 128), FileVersion = version, Text = Ascii(b, 136, 128) };
        }

        /// <summary>A 20-character layer id, method, format, width, height, data size; then width * height uint16 depths.</summary>
        internal static FdaContour ParseContourInfo(BinaryReader reader, long offset, long size)
        {
            const string name = "@CONTOUR_INFO";
            byte[] b = Head(reader, offset, size, name, ContourHeaderSize);
            FdaContour contour = new FdaContour
            {
                Id = Ascii(b, 0, 20),
                Method = b[20],
                Format = b[21],
                Width = BitConverter.ToInt32(b, 22),
                Height = BitConverter.ToInt32(b, 26),
                DeclaredSize = BitConverter.ToUInt32(b, 30)
            };
            contour.LayerName = FdaLayerNames.Resolve(contour.Id);
            long count = Math.Min((long)Math.Max(0, contour.Width) * Math.Max(0, contour.Height), contour.DeclaredSize / 2);
            if (ContourHeaderSize + count * 2 > size)
            {
                throw FdaFormatException.ForChunk(name, offset, "contour " + contour.Id + " of " + count + " values runs past the chunk end (truncated)");
            }

            reader.BaseStream.Position = offset + ContourHeaderSize;
            ushort[] values = new ushort[count];
            for (long i = 0; i < count; i++)
            {
                values[i] = reader.ReadUInt16();
            }

            contour.BottomReferenced = values;
            return contour;
        }

        /// <summary>
        /// A 60-byte header, then the result itself (recorded by location). The curve header is
        /// id, width, height, version; the thickness header is version, id, width, height.
        /// </summary>
        internal static FdaCorneaResult ParseCorneaResult(BinaryReader reader, long offset, long size, string name)
        {
            byte[] b = Head(reader, offset, size, name, CorneaHeaderSize);
            bool thickness = name == "@RESULT_CORNEA_THICKNESS";
            int at = thickness ? 32 : 0;
            return new FdaCorneaResult
            {
                ChunkName = name,
                Id = Ascii(b, at, 20),
                Width = BitConverter.ToInt32(b, at + 20),
                Height = BitConverter.ToInt32(b, at + 24),
                Version = Ascii(b, thickness ? 0 : 28, 32),
                PayloadOffset = offset + CorneaHeaderSize,
                PayloadSize = size - CorneaHeaderSize
            };
        }

        // The first `needed` bytes of the payload (all of it when shorter than 4 KiB, so optional tails can be read).
        private static byte[] Head(BinaryReader reader, long offset, long size, string name, int needed)
        {
            if (size < needed)
            {
                throw FdaFormatException.ForChunk(name, offset, "payload of " + size + " bytes is shorter than the " + needed + " bytes its layout needs");
            }

            return ReadRaw(reader, offset, Math.Max(needed, Math.Min(size, 4096)), name);
        }

        private static FdaHardwareInfo Hardware(byte[] b, int layoutVersion)
        {
            return new FdaHardwareInfo
            {
                LayoutVersion = layoutVersion,
                ModelName = Ascii(b, 0, 16),
                SerialNumber = Ascii(b, 16, 16),
                RomVersion = Ascii(b, 48, 16)
            };
        }

        private static FdaScanParams ScanParams(byte[] b, int at)
        {
            return new FdaScanParams
            {
                XDimensionMm = BitConverter.ToDouble(b, at),
                YDimensionMm = BitConverter.ToDouble(b, at + 8),
                ZResolutionUm = BitConverter.ToDouble(b, at + 16)
            };
        }

        private static FdaEncodedImage Image(BinaryReader reader, long offset, long size, string name, int headerSize,
            uint payloadSize, int width, int height, int bitsPerPixel, int sliceCount, string formatTag)
        {
            if (headerSize + payloadSize > size)
            {
                throw FdaFormatException.ForChunk(name, offset, "image of " + payloadSize + " bytes runs past the chunk end (truncated)");
            }

            reader.BaseStream.Position = offset + headerSize;
            byte[] payload = reader.ReadBytes((int)payloadSize);
            return new FdaEncodedImage
            {
                Width = width,
                Height = height,
                BitsPerPixel = bitsPerPixel,
                SliceCount = sliceCount,
                FormatTag = formatTag,
                Payload = payload,
                Codec = Codec(payload, bitsPerPixel)
            };
        }

        // Read from the payload's own signature; raw samples otherwise.
        private static FdaImageCodec Codec(byte[] data, int bitsPerPixel)
        {
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8)
            {
                return FdaImageCodec.Jpeg;
            }

            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0x4F && data[2] == 0xFF && data[3] == 0x51)
            {
                return FdaImageCodec.Jpeg2000Codestream;
            }

            if (data.Length >= 8 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00 && data[3] == 0x0C
                && data[4] == 0x6A && data[5] == 0x50 && data[6] == 0x20 && data[7] == 0x20)
            {
                return FdaImageCodec.Jpeg2000Jp2;
            }

            if (data.Length == 0 || bitsPerPixel <= 0)
            {
                return FdaImageCodec.Unknown;
            }

            return bitsPerPixel <= 8 ? FdaImageCodec.Raw8 : FdaImageCodec.Raw16;
        }

        private static string Ascii(byte[] b, int at, int length)
        {
            int end = Math.Min(b.Length, at + length);
            int stop = at;
            while (stop < end && b[stop] != 0)
            {
                stop++;
            }

            return stop <= at ? string.Empty : Encoding.ASCII.GetString(b, at, stop - at).Trim();
        }

        private static int[] Ints(byte[] b, int at, int count)
        {
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = BitConverter.ToInt32(b, at + i * 4);
            }

            return values;
        }

        private static string Eye(byte value)
        {
            return value == 0 ? "R" : (value == 1 ? "L" : null);
        }

        // uint16 year, month, day (and hour, minute, second when withTime); null when not a valid date.
        private static DateTime? Date(byte[] b, int at, bool withTime)
        {
            int year = BitConverter.ToUInt16(b, at);
            int month = BitConverter.ToUInt16(b, at + 2);
            int day = BitConverter.ToUInt16(b, at + 4);
            int hour = withTime ? BitConverter.ToUInt16(b, at + 6) : 0;
            int minute = withTime ? BitConverter.ToUInt16(b, at + 8) : 0;
            int second = withTime ? BitConverter.ToUInt16(b, at + 10) : 0;
            if (year < 1 || year > 9999 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
                || hour > 23 || minute > 59 || second > 59)
            {
                return null;
            }

            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
        }
    }
}
