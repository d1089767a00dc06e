using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Heidelberg;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // A HEYEX 2 ImagePool object as the Heyex connector reads it (the bytes of the scan file), written by the
    // connector's DICOM writer HeyexImagePoolConverter and saved as the connector saves it (SaveDicomToBytes).
    public class HeyexDicomWriterTests
    {
        const string ExplicitLe = "1.2.840.10008.1.2.1";
        const string JpegLossless = "1.2.840.10008.1.2.4.70";
        const string StudyUid = "1.2.276.0.75.2.2.42.7";
        const int Rows = 3, Columns = 4;

        static void El(MemoryStream s, ushort group, ushort element, string vr, byte[] value, int length = -2)
        {
            s.Write(BitConverter.GetBytes(group), 0, 2);
            s.Write(BitConverter.GetBytes(element), 0, 2);
            s.Write(Encoding.ASCII.GetBytes(vr), 0, 2);
            if (vr == "OB") { s.Write(new byte[2], 0, 2); s.Write(BitConverter.GetBytes(length == -2 ? value.Length : length), 0, 4); }
            else s.Write(BitConverter.GetBytes((ushort)value.Length), 0, 2);
            s.Write(value, 0, value.Length);
        }

        static byte[] T(string text, byte pad = 0x20) { var b = Encoding.UTF8.GetBytes(text); return b.Length % 2 == 0 ? b : b.Concat(new[] { pad }).ToArray(); }

        static byte[] Us(int v) => BitConverter.GetBytes((ushort)v);

        static void Item(MemoryStream s, ushort element, byte[] value)
        {
            s.Write(BitConverter.GetBytes((ushort)0xFFFE), 0, 2);
            s.Write(BitConverter.GetBytes(element), 0, 2);
            s.Write(BitConverter.GetBytes(value.Length), 0, 4);
            s.Write(value, 0, value.Length);
        }

        // An ImagePool .opt scan laid out as HeidelbergTests builds one, with an image: native frames in Explicit
        // VR Little Endian, or one lossless JPEG fragment per frame.
        static byte[] Scan(string transferSyntax, byte[][] frames)
        {
            var s = new MemoryStream();
            s.Write(new byte[128], 0, 128);
            s.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            El(s, 0x0002, 0x0002, "UI", T(HeyexImagePoolDicomHeader.OptSopClassUid, 0));
            El(s, 0x0002, 0x0010, "UI", T(transferSyntax, 0));
            El(s, 0x0008, 0x0016, "UI", T(HeyexImagePoolDicomHeader.OptSopClassUid, 0));
            El(s, 0x0008, 0x0018, "UI", T("1.2.276.0.75.2.2.42.7.1.1", 0));
            El(s, 0x0008, 0x0060, "CS", T("OPT"));
            El(s, 0x0008, 0x0070, "LO", T("Heidelberg Engineering"));
            El(s, 0x0010, 0x0010, "PN", T("Muller^Anna"));
            El(s, 0x0010, 0x0020, "LO", T("PID-7"));
            El(s, 0x0020, 0x000D, "UI", T(StudyUid, 0));
            El(s, 0x0028, 0x0002, "US", Us(1));
            El(s, 0x0028, 0x0004, "CS", T("MONOCHROME2"));
            El(s, 0x0028, 0x0008, "IS", T(frames.Length.ToString()));
            El(s, 0x0028, 0x0010, "US", Us(Rows));
            El(s, 0x0028, 0x0011, "US", Us(Columns));
            El(s, 0x0028, 0x0100, "US", Us(8));
            El(s, 0x0028, 0x0101, "US", Us(8));
            El(s, 0x0028, 0x0102, "US", Us(7));
            El(s, 0x0028, 0x0103, "US", Us(0));
            El(s, 0x0051, 0x0010, "LO", T("HEYEX"));
            El(s, 0x0051, 0x1013, "OB", Enumerable.Range(0, 64).Select(i => (byte)i).ToArray());
            if (transferSyntax == ExplicitLe)
            {
                El(s, 0x7FE0, 0x0010, "OB", frames.SelectMany(f => f).ToArray());
            }
            else
            {
                El(s, 0x7FE0, 0x0010, "OB", new byte[0], -1);
                Item(s, 0xE000, new byte[0]);
                foreach (byte[] f in frames) Item(s, 0xE000, f.Length % 2 == 0 ? f : f.Concat(new byte[1]).ToArray());
                Item(s, 0xE0DD, new byte[0]);
            }
            return s.ToArray();
        }

        // A lossless JPEG (process 14, predictor 1) of one 8-bit gray frame: one Huffman table with 4-bit codes
        // for every difference category.
        static byte[] LosslessJpeg(byte[] px)
        {
            var o = new List<byte> { 0xFF, 0xD8, 0xFF, 0xC3, 0, 11, 8, 0, Rows, 0, Columns, 1, 1, 0x11, 0 };
            o.AddRange(new byte[] { 0xFF, 0xC4, 0, 28, 0x00, 0, 0, 0, 9, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            o.AddRange(Enumerable.Range(0, 9).Select(i => (byte)i));
            o.AddRange(new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0x00, 1, 0, 0 });
            var bits = new List<bool>();
            void Put(int value, int count) { for (int b = count - 1; b >= 0; b--) bits.Add(((value >> b) & 1) == 1); }
            for (int y = 0; y < Rows; y++)
                for (int x = 0; x < Columns; x++)
                {
                    int pred = x == 0 && y == 0 ? 128 : y == 0 ? px[x - 1] : x == 0 ? px[(y - 1) * Columns] : px[y * Columns + x - 1];
                    int diff = px[y * Columns + x] - pred;
                    int ssss = 0;
                    while ((Math.Abs(diff) >> ssss) > 0) ssss++;
                    Put(ssss, 4);
                    if (ssss > 0) Put(diff > 0 ? diff : diff + (1 << ssss) - 1, ssss);
                }
            while (bits.Count % 8 != 0) bits.Add(true);
            for (int i = 0; i < bits.Count; i += 8)
            {
                byte b = 0;
                for (int k = 0; k < 8; k++) b = (byte)((b << 1) | (bits[i + k] ? 1 : 0));
                o.Add(b);
                if (b == 0xFF) o.Add(0);
            }
            o.AddRange(new byte[] { 0xFF, 0xD9 });
            return o.ToArray();
        }

        static byte[] Frame(int seed) => Enumerable.Range(0, Rows * Columns).Select(i => (byte)(seed * 90 + i * 7)).ToArray();

        static DicomFile WriteAndReadBack(byte[] scan, out HeyexImagePoolConversion conversion)
        {
            conversion = HeyexImagePoolConverter.Convert(scan, null);
            string path = Path.Combine(Path.GetTempPath(), "heyex-" + Guid.NewGuid().ToString("N") + ".dcm");
            try
            {
                using (var ms = new MemoryStream())
                {
                    conversion.File.Save(ms);
                    File.WriteAllBytes(path, ms.ToArray());
                }
                return DicomFile.Open(path, FileReadOption.ReadAll);
            }
            finally
            {
                File.Delete(path);
            }
        }

        static void AssertPatientStudyAndClass(DicomDataset ds)
        {
            Assert.Equal("Muller^Anna", ds.GetString(DicomTag.PatientName));
            Assert.Equal("PID-7", ds.GetString(DicomTag.PatientID));
            Assert.Equal(StudyUid, ds.GetString(DicomTag.StudyInstanceUID));
            Assert.Equal(HeyexImagePoolDicomHeader.OptSopClassUid, ds.GetString(DicomTag.SOPClassUID));
            Assert.DoesNotContain(ds, item => item.Tag.Group == 0x0051);
            Assert.Equal((Rows, Columns), ((int)ds.GetSingleValue<ushort>(DicomTag.Rows), (int)ds.GetSingleValue<ushort>(DicomTag.Columns)));
        }

        // Lossless JPEG frames come out as native frames with the very pixels that were encoded.
        [Fact]
        public void LosslessJpegScanIsWrittenWithItsPatientStudyAndDecodedFrames()
        {
            byte[][] frames = { Frame(0), Frame(1) };

            DicomFile back = WriteAndReadBack(Scan(JpegLossless, frames.Select(LosslessJpeg).ToArray()), out HeyexImagePoolConversion conversion);

            Assert.True(conversion.Transcoded, conversion.TranscodeFailure);
            AssertPatientStudyAndClass(back.Dataset);
            Assert.Equal(DicomTransferSyntax.ExplicitVRLittleEndian, back.FileMetaInfo.TransferSyntax);
            DicomPixelData pixels = DicomPixelData.Create(back.Dataset);
            Assert.Equal(2, pixels.NumberOfFrames);
            Assert.Equal(frames[0], pixels.GetFrame(0).Data.Take(Rows * Columns).ToArray());
            Assert.Equal(frames[1], pixels.GetFrame(1).Data.Take(Rows * Columns).ToArray());
        }

        // Native frames pass through untouched; only the private block goes.
        [Fact]
        public void NativeScanKeepsItsFramesAndLosesThePrivateBlock()
        {
            byte[][] frames = { Frame(0), Frame(1), Frame(2) };

            DicomFile back = WriteAndReadBack(Scan(ExplicitLe, frames), out HeyexImagePoolConversion conversion);

            Assert.True(conversion.PrivateStripped);
            AssertPatientStudyAndClass(back.Dataset);
            DicomPixelData pixels = DicomPixelData.Create(back.Dataset);
            Assert.Equal(3, pixels.NumberOfFrames);
            for (int i = 0; i < 3; i++) Assert.Equal(frames[i], pixels.GetFrame(i).Data.Take(Rows * Columns).ToArray());
        }

        // A frame whose JPEG stops half way (a half-written scan file): the failure is recorded and the object is
        // still written, with the device's own encoded frame.
        [Fact]
        public void CutJpegFrameIsRecordedAndKeptEncoded()
        {
            byte[] cut = LosslessJpeg(Frame(1)).Take(30).ToArray();

            DicomFile back = WriteAndReadBack(Scan(JpegLossless, new[] { cut }), out HeyexImagePoolConversion conversion);

            Assert.False(conversion.Transcoded);
            Assert.False(string.IsNullOrEmpty(conversion.TranscodeFailure));
            AssertPatientStudyAndClass(back.Dataset);
            Assert.Equal(JpegLossless, back.FileMetaInfo.TransferSyntax.UID.UID);
            Assert.Equal(cut, DicomPixelData.Create(back.Dataset).GetFrame(0).Data.Take(cut.Length).ToArray());
        }
    }
}
