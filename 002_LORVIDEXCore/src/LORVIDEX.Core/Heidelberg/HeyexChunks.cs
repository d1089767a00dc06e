/*
 * Turns the byte payloads of individual HEYEX chunk types into typed records. Each Parse method
 * first calls Require to check that the payload exists and is long enough for the furthest offset
 * it reads. It then reads fields at fixed offsets with BitConverter, sends text through ReadLatin1
 * or ReadUtf16, and converts raw dates with HeyexDate. ParseLayerRow and ParseImage also check the
 * lengths declared inside the payload against the bytes that actually follow the header. Size
 * failures are raised as HeyexFormatException, tagged with the matching Type constant.
 */
using System;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    public static class HeyexChunks
    {
        public const uint TypePatient = 9, TypeLaterality = 11, TypeDevice = 13,
            TypeExamTime = 10005,
            TypeBscanMeta = 10004, TypeLayerRow = 10019, TypeLocalizerMeta = 10025,
            TypeImage = 0x40000000;

        public const int PatientPayloadSize = 131;
        public const int LateralityPayloadSize = 27;
        public const int LateralityOffset = 14;
        public const int DevicePayloadSize = 200;
        public const int DeviceNameOffset = 64;
        public const int ExamTimePayloadSize = 24;
        public const int ExamTimeOffset = 16;

        public static HeyexPatient ParsePatient(byte[] payload, int heyexPid)
        {
            // 127 is where the last field ends: the patient ID runs from byte 102 for 25 bytes.
            // Before it lie the given name (0–30), the surname (31–96), the birth date uint at 97
            // and the sex byte at 101.
            Require(TypePatient, payload, 127);
            var patient = new HeyexPatient
            {
                HeyexPid = heyexPid,
                GivenName = ReadLatin1(payload, 0, 31),
                Surname = ReadLatin1(payload, 31, 66),
                BirthDateRaw = BitConverter.ToUInt32(payload, 97)
            };
            // The raw birth value is kept beside the converted date, so the original number stays
            // available.
            patient.BirthDate = HeyexDate.FromBirthDateRaw(patient.BirthDateRaw);
            // The sex code is one byte taken as a character, with no check of its value.
            patient.SexCode = (char)payload[101];
            patient.PatientId = ReadLatin1(payload, 102, 25);
            return patient;
        }

        public static string ParseLaterality(byte[] payload)
        {
            // 15 bytes is exactly enough to read the byte at LateralityOffset (14).
            Require(TypeLaterality, payload, 15);
            // Any byte other than 'L' or 'R', including a lowercase letter or zero, yields null
            // rather than an error.
            switch ((char)payload[LateralityOffset])
            {
                case 'L': return "L";
                case 'R': return "R";
                default: return null;
            }
        }

        /// <summary>The instrument model name, stored as UTF-16 text in the device chunk.</summary>
        public static string ParseDeviceName(byte[] payload)
        {
            // 66 is DeviceNameOffset plus one two-byte code unit; the name then runs until a zero
            // code unit or the end of the payload.
            Require(TypeDevice, payload, 66);
            return ReadUtf16(payload, DeviceNameOffset);
        }

        public static DateTime? ParseExamTime(byte[] payload)
        {
            // The time is an 8-byte value at ExamTimeOffset, so 16 + 8 = 24 bytes is the minimum.
            Require(TypeExamTime, payload, ExamTimePayloadSize);
            return HeyexDate.FromFileTimeUtc(BitConverter.ToUInt64(payload, ExamTimeOffset));
        }

        public static HeyexBscanMeta ParseBscanMeta(byte[] payload, int sliceId)
        {
            // 160 bytes covers the last field read, QualityUi at offset 156.
            Require(TypeBscanMeta, payload, 160);
            var meta = new HeyexBscanMeta
            {
                SliceId = sliceId,
                SizeY = BitConverter.ToUInt32(payload, 4),
                SizeX = BitConverter.ToUInt32(payload, 8),
                StartX = BitConverter.ToSingle(payload, 12),
                StartY = BitConverter.ToSingle(payload, 16),
                EndX = BitConverter.ToSingle(payload, 20),
                EndY = BitConverter.ToSingle(payload, 24),
                Unknown32 = BitConverter.ToSingle(payload, 32),
                ScaleY = BitConverter.ToSingle(payload, 36),
                Unknown40 = BitConverter.ToSingle(payload, 40),
                Unknown48 = BitConverter.ToSingle(payload, 48),
                Unknown52 = BitConverter.ToSingle(payload, 52),
                ImageSizeWidth = BitConverter.ToUInt32(payload, 60),
                NumBscans = BitConverter.ToUInt32(payload, 64),
                AktImage = BitConverter.ToUInt32(payload, 68),
                ScanPattern = BitConverter.ToUInt32(payload, 72),
                CenterX = BitConverter.ToSingle(payload, 76),
                CenterY = BitConverter.ToSingle(payload, 80),
                Unknown84 = BitConverter.ToUInt32(payload, 84),
                AcquisitionTimeRaw = BitConverter.ToUInt64(payload, 88)
            };
            // The raw 64-bit value is kept beside the converted time.
            meta.AcquisitionUtc = HeyexDate.FromFileTimeUtc(meta.AcquisitionTimeRaw);
            meta.NumAve = BitConverter.ToUInt32(payload, 96);
            meta.Quality = BitConverter.ToSingle(payload, 100);
            meta.Unknown104 = BitConverter.ToSingle(payload, 104);
            meta.ArtMode = BitConverter.ToUInt32(payload, 120);
            // The firmware bytes are copied into their own 12-byte array, so the record does not
            // hold onto the payload buffer.
            var firmware = new byte[12];
            Buffer.BlockCopy(payload, 124, firmware, 0, 12);
            meta.Firmware = firmware;
            meta.Focus = BitConverter.ToSingle(payload, 140);
            meta.QualityUi = BitConverter.ToSingle(payload, 156);
            return meta;
        }

        public static HeyexLocalizerMeta ParseLocalizerMeta(byte[] payload)
        {
            // 56 = 32 + 6 × 4, the end of the six-float transform; the time is the 8 bytes at
            // offset 24.
            Require(TypeLocalizerMeta, payload, 56);
            var meta = new HeyexLocalizerMeta { TimeRaw = BitConverter.ToUInt64(payload, 24) };
            meta.TimeUtc = HeyexDate.FromFileTimeUtc(meta.TimeRaw);
            var transform = new float[6];
            // Floats are read at offsets 32, 36, … 52, in order.
            for (var i = 0; i < 6; i++) transform[i] = BitConverter.ToSingle(payload, 32 + i * 4);
            meta.Transform = transform;
            return meta;
        }

        public static HeyexLayerRow ParseLayerRow(byte[] payload, int sliceId)
        {
            // The first five 32-bit words form the header; the declared width is the fourth word,
            // at offset 12.
            Require(TypeLayerRow, payload, 20);
            var row = new HeyexLayerRow { SliceId = sliceId };
            row.Unknown0 = BitConverter.ToUInt32(payload, 0);
            row.LayerId = (int)BitConverter.ToUInt32(payload, 4);
            row.Unknown8 = BitConverter.ToUInt32(payload, 8);
            var declaredWidth = BitConverter.ToUInt32(payload, 12);
            row.ManualEdit = BitConverter.ToUInt32(payload, 16);

            // Everything after the 20-byte header, held as long so the arithmetic below cannot
            // overflow int.
            var available = (long)(payload.Length - 20);
            var needed = (long)declaredWidth * 4;
            // Rejects a width whose byte count would not fit in an int, or that needs more bytes
            // than follow the header.
            if (declaredWidth > int.MaxValue / 4 || needed > available)
                throw HeyexFormatException.ForChunk(TypeLayerRow, 0, "layer " + row.LayerId + " declares width " + declaredWidth + " (" + needed + " bytes) but only " + available + " bytes follow the header");
            row.Width = (int)declaredWidth;

            // Depth values are taken from the end of the payload, and the whole words before them
            // are kept as Padding. Example: width 512 and a 2,076-byte payload give available
            // 2,056 and needed 2,048. That leaves two padding words, and the depths start at byte
            // 28.
            var coarseCount = (int)((available - needed) / 4);
            var padding = new uint[coarseCount];
            for (var i = 0; i < coarseCount; i++) padding[i] = BitConverter.ToUInt32(payload, 20 + i * 4);
            row.Padding = padding;

            var depthsOffset = 20 + coarseCount * 4;
            var depth = new float[row.Width];
            for (var x = 0; x < row.Width; x++)
            {
                var value = BitConverter.ToSingle(payload, depthsOffset + x * 4);
                // NaN, infinities and values of one million or more all become NaN, so callers
                // only have to test for NaN to find a missing depth.
                depth[x] = float.IsNaN(value) || float.IsInfinity(value) || value >= 1000000f ? float.NaN : value;
            }
            row.Depth = depth;
            return row;
        }

        public static HeyexImage ParseImage(byte[] payload, int sliceId, ushort ind)
        {
            // The first 12 bytes hold the declared size, the image type and the value count; the
            // type code decides how the rest is read.
            Require(TypeImage, payload, 12);
            var image = new HeyexImage { SliceId = sliceId, Ind = ind };
            image.DeclaredSize = BitConverter.ToUInt32(payload, 0);
            image.ImageType = BitConverter.ToUInt32(payload, 4);
            image.ValueCount = BitConverter.ToUInt32(payload, 8);

            switch (image.ImageType)
            {
                case 0x02010201u: // 8-bit raster
                {
                    Require(TypeImage, payload, 20);
                    // ToInt refuses dimensions above int.MaxValue, and the product is taken as
                    // long so it cannot wrap before the length check.
                    var height = ToInt(BitConverter.ToUInt32(payload, 12), "height");
                    var width = ToInt(BitConverter.ToUInt32(payload, 16), "width");
                    var pixels = (long)height * width;
                    // One byte per pixel follows the 20-byte header: a 4 × 3 raster needs 12
                    // bytes, so the payload must be at least 32 bytes.
                    if (pixels > payload.Length - 20)
                        throw HeyexFormatException.ForChunk(TypeImage, 0, "u8 raster " + width + "x" + height + " needs " + pixels + " bytes but only " + (payload.Length - 20) + " remain");
                    image.Kind = HeyexImageKind.Gray8;
                    image.Height = height;
                    image.Width = width;
                    var data = new byte[(int)pixels];
                    Buffer.BlockCopy(payload, 20, data, 0, (int)pixels);
                    image.Pixels8 = data;
                    break;
                }
                case 0x02200201u: // 16-bit float codes
                {
                    Require(TypeImage, payload, 20);
                    var height = ToInt(BitConverter.ToUInt32(payload, 12), "height");
                    var width = ToInt(BitConverter.ToUInt32(payload, 16), "width");
                    var pixels = (long)height * width;
                    // Two bytes per code: the same 4 × 3 raster needs 24 bytes after the header.
                    if (pixels * 2 > payload.Length - 20)
                        throw HeyexFormatException.ForChunk(TypeImage, 0, "uf16 raster " + width + "x" + height + " needs " + (pixels * 2) + " bytes but only " + (payload.Length - 20) + " remain");
                    image.Kind = HeyexImageKind.UFloat16;
                    image.Height = height;
                    image.Width = width;
                    var data = new ushort[pixels];
                    // The bytes are copied straight into the ushort array, so each code is read in
                    // the machine's byte order.
                    Buffer.BlockCopy(payload, 20, data, 0, (int)pixels * 2);
                    image.Codes16 = data;
                    break;
                }
                case 0x02010101u: // JPEG
                case 0x03010101u: // JPEG
                {
                    // The JPEG starts at byte 16; its length is the value count, cut to what the payload holds.
                    var start = 16;
                    var size = (long)image.ValueCount;
                    // Both clamps make a short payload give a shorter, possibly empty, JPEG
                    // instead of an exception: a ValueCount of 5,000 with a 3,000-byte payload
                    // keeps 2,984 bytes.
                    if (start > payload.Length) start = payload.Length;
                    if (size > payload.Length - start) size = payload.Length - start;
                    image.Kind = HeyexImageKind.Jpeg;
                    var data = new byte[size];
                    Buffer.BlockCopy(payload, start, data, 0, (int)size);
                    image.Jpeg = data;
                    break;
                }
                default:
                {
                    // Unrecognised types keep every byte after the 12-byte header, so nothing is
                    // dropped.
                    image.Kind = HeyexImageKind.Unknown;
                    var rest = payload.Length - 12;
                    var raw = new byte[rest];
                    Buffer.BlockCopy(payload, 12, raw, 0, rest);
                    image.Raw = raw;
                    break;
                }
            }
            return image;
        }

        private static void Require(uint type, byte[] payload, int needed)
        {
            // The null check comes first, so a missing payload raises ArgumentNullException rather
            // than a format error; the format error always reports offset 0.
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.Length < needed)
                throw HeyexFormatException.ForChunk(type, 0, "payload is " + payload.Length + " bytes but the struct needs " + needed);
        }

        private static int ToInt(uint value, string field)
        {
            // Only raster dimensions pass through here, so the error is always tagged with the
            // image chunk type.
            if (value > int.MaxValue)
                throw HeyexFormatException.ForChunk(TypeImage, 0, field + " " + value + " is out of range");
            return (int)value;
        }

        internal static string ReadLatin1(byte[] raw, int offset, int length)
        {
            // Reads up to length bytes and stops early at the first zero byte or at the end of the
            // array. Each byte becomes the character with the same code, which is Latin-1, and an
            // offset past the array gives an empty string.
            var end = offset;
            var stop = Math.Min(raw.Length, offset + length);
            while (end < stop && raw[end] != 0) end++;
            var chars = new char[end - offset];
            for (var i = 0; i < chars.Length; i++) chars[i] = (char)raw[offset + i];
            return new string(chars).Trim();
        }

        internal static string ReadUtf16(byte[] raw, int offset)
        {
            var end = offset;
            while (end + 1 < raw.Length && (raw[end] != 0 || raw[end + 1] != 0)) end += 2;
            return Encoding.Unicode.GetString(raw, offset, end - offset).Trim();
        }
    }
}
