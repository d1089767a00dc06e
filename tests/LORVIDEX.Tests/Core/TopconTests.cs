using System;
using System.IO;
using System.Linq;
using System.Text;
using LORVIDEX.Core.Topcon;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class TopconTests
    {
        static void Chunk(BinaryWriter w, string name, byte[] payload, int declaredSize = -1)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write((uint)(declaredSize < 0 ? payload.Length : declaredSize));
            w.Write(payload);
        }

        static void Text(byte[] b, int at, string s) { Encoding.ASCII.GetBytes(s).CopyTo(b, at); }

        static void Shorts(byte[] b, int at, params int[] values)
        {
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes((ushort)values[i]).CopyTo(b, at + 2 * i);
        }

        static void Int(byte[] b, int at, int value) { BitConverter.GetBytes(value).CopyTo(b, at); }

        static byte[] Fda(string type, Action<BinaryWriter> chunks)
        {
            var memory = new MemoryStream();
            var w = new BinaryWriter(memory);
            w.Write(Encoding.ASCII.GetBytes("FOCT" + type));
            w.Write(3u);
            w.Write(1u);
            chunks(w);
            w.Write((byte)0);
            return memory.ToArray();
        }

        static byte[] Patient()
        {
            var b = new byte[111];
            Text(b, 0, "P-77");
            Text(b, 32, "ANNA");
            Text(b, 64, "LEE");
            b[104] = 2;
            Shorts(b, 105, 1980, 5, 17);
            return b;
        }

        // A small .fda with patient, capture, a two-slice JPEG volume, one contour and an unknown chunk: each known
        // chunk is decoded from its layout, the unknown one is kept opaque.
        [Fact]
        public void ReadDecodesAFlatChunkFile()
        {
            var capture = new byte[118];
            capture[0] = 1;
            Int(capture, 2, 9001);
            Text(capture, 6, "3D Macula");
            Shorts(capture, 106, 2024, 2, 29, 13, 45, 10);

            var volume = new MemoryStream();
            var v = new BinaryWriter(volume);
            var head = new byte[25];
            Int(head, 9, 512);
            Int(head, 13, 885);
            Int(head, 17, 2);
            v.Write(head);
            v.Write(4); v.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 });
            v.Write(3); v.Write(new byte[] { 0xFF, 0xD8, 0x00 });

            var contour = new byte[34 + 6];
            Text(contour, 0, "MULTILAYERS_1");
            Int(contour, 22, 3);
            Int(contour, 26, 1);
            Int(contour, 30, 6);
            Shorts(contour, 34, 100, 200, 300);

            FdaFile file = FdaReader.Read(Fda("FDA", w =>
            {
                Chunk(w, "@PATIENT_INFO_02", Patient());
                Chunk(w, "@CAPTURE_INFO_02", capture);
                Chunk(w, "@IMG_JPEG", volume.ToArray());
                Chunk(w, "@CONTOUR_INFO", contour);
                Chunk(w, "@VENDOR_X", new byte[5]);
            }));

            Assert.Equal("FDA", file.FileType);
            Assert.Equal(5, file.ChunkIndex.Count);
            Assert.Equal(new object[] { "P-77", "ANNA", "LEE", "F", new DateTime(1980, 5, 17) },
                new object[] { file.Patient.PatientId, file.Patient.FirstName, file.Patient.LastName, file.Patient.Sex, file.Patient.BirthDate });
            Assert.Equal("L", file.Capture.Laterality);
            Assert.Equal(9001u, file.Capture.SessionId);
            Assert.Equal("3D Macula", file.Capture.Label);
            Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 10), file.Capture.CaptureLocal);
            Assert.Equal(512, file.Volume.Width);
            Assert.Equal(885, file.Volume.Height);
            Assert.Equal(new[] { 4, 3 }, file.Volume.EncodedSlices.Select(s => s.Length));
            Assert.Equal(FdaImageCodec.Jpeg, file.Volume.Codec);
            Assert.Equal("ILM", file.Contours.Single().LayerName);
            Assert.Equal(new ushort[] { 785, 685, 585 }, file.Contours[0].TopReferenced(file.Volume.Height));
            Assert.Equal("@VENDOR_X", file.OpaqueChunks.Single().Name);
        }

        // Damaged files are refused with a message that says where: bad magic, a .fds container, a chunk whose
        // payload runs past the end, and a chunk shorter than its layout.
        [Theory]
        [InlineData("bad-magic", "bad magic")]
        [InlineData("fds", ".fds/.fas")]
        [InlineData("past-end", "runs past the end")]
        [InlineData("short-chunk", "shorter than the 111 bytes")]
        public void ReadRefusesDamagedFiles(string damage, string expected)
        {
            byte[] bytes;
            switch (damage)
            {
                case "fds": bytes = Fda("FDS", w => { }); break;
                case "past-end": bytes = Fda("FDA", w => Chunk(w, "@PATIENT_INFO_02", Patient(), 5000)); break;
                case "short-chunk": bytes = Fda("FDA", w => Chunk(w, "@PATIENT_INFO_02", new byte[40])); break;
                default: bytes = Fda("FDA", w => { }); bytes[3] = (byte)'X'; break;
            }

            var error = Assert.Throws<FdaFormatException>(() => FdaReader.Read(bytes));
            Assert.Contains(expected, error.Message);
        }
    }
}
