using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LORVIDEX.Core.Zenlelio;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class CirrusTests
    {
        static byte[] BE(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        // SOC, a one-component 8-bit SIZ, EOC.
        static byte[] Codestream(int width, int height)
        {
            var cs = new List<byte> { 0xFF, 0x4F, 0xFF, 0x51, 0, 41, 0, 0 };
            cs.AddRange(BE(width)); cs.AddRange(BE(height)); cs.AddRange(new byte[8]);
            cs.AddRange(BE(width)); cs.AddRange(BE(height)); cs.AddRange(new byte[8]);
            cs.AddRange(new byte[] { 0, 1, 7, 1, 1, 0xFF, 0xD9 });
            return cs.ToArray();
        }

        // A JP2 file of the given total size: signature box, a free box as filler, the jp2c box.
        static byte[] Jp2(byte[] codestream, int total)
        {
            var b = new List<byte> { 0, 0, 0, 12, (byte)'j', (byte)'P', 32, 32, 0x0D, 0x0A, 0x87, 0x0A };
            int free = total - 12 - 8 - codestream.Length;
            b.AddRange(BE(free)); b.AddRange(Encoding.ASCII.GetBytes("free")); b.AddRange(new byte[free - 8]);
            b.AddRange(BE(8 + codestream.Length)); b.AddRange(Encoding.ASCII.GetBytes("jp2c")); b.AddRange(codestream);
            return b.ToArray();
        }

        // The device's frame scrambling, the inverse of the documented recipe: the ranges listed are the
        // order the JP2 is read back in, and every stored byte at a multiple of 7 is XORed with 0x5A.
        static byte[] Scramble(byte[] jp2, int sig)
        {
            var ranges = new[] { (sig, sig + 253), (993, 1016), (276, 763), (23, 276), (1016, sig), (0, 23), (763, 993), (sig + 253, jp2.Length) };
            var raw = new byte[jp2.Length];
            int w = 0;
            foreach (var (from, to) in ranges)
                for (int i = from; i < to; i++, w++) raw[i] = (byte)(jp2[w] ^ (i % 7 == 0 ? 0x5A : 0));
            return raw;
        }

        static void El(MemoryStream s, ushort group, ushort element, string vr, byte[] value, int length)
        {
            s.Write(BitConverter.GetBytes(group), 0, 2);
            s.Write(BitConverter.GetBytes(element), 0, 2);
            s.Write(Encoding.ASCII.GetBytes(vr), 0, 2);
            if (vr == "OB") { s.Write(new byte[2], 0, 2); s.Write(BitConverter.GetBytes(length), 0, 4); }
            else s.Write(BitConverter.GetBytes((ushort)length), 0, 2);
            s.Write(value, 0, value.Length);
        }

        static void Text(MemoryStream s, ushort group, ushort element, string vr, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text.Length % 2 == 0 ? text : text + "\0");
            El(s, group, element, vr, b, b.Length);
        }

        static void Item(MemoryStream s, ushort element, byte[] value)
        {
            s.Write(BitConverter.GetBytes((ushort)0xFFFE), 0, 2);
            s.Write(BitConverter.GetBytes(element), 0, 2);
            s.Write(BitConverter.GetBytes(value.Length), 0, 4);
            s.Write(value, 0, value.Length);
        }

        // A Cirrus OCT archive file with encapsulated B-scans: a basic offset table, then one fragment per frame.
        static byte[] Archive(string transferSyntax, params byte[][] frames)
        {
            var s = new MemoryStream();
            s.Write(new byte[128], 0, 128);
            s.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            Text(s, 0x0002, 0x0002, "UI", CirrusObject.OctFramesSopClassUid);
            Text(s, 0x0002, 0x0010, "UI", transferSyntax);
            Text(s, 0x0008, 0x0016, "UI", CirrusObject.OctFramesSopClassUid);
            Text(s, 0x0010, 0x0020, "LO", "CZ-4411");
            Text(s, 0x0028, 0x0008, "IS", frames.Length.ToString());
            El(s, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)1024), 2);
            El(s, 0x7FE0, 0x0010, "OB", new byte[0], -1);
            Item(s, 0xE000, new byte[0]);
            foreach (byte[] frame in frames) Item(s, 0xE000, frame);
            Item(s, 0xE0DD, new byte[0]);
            return s.ToArray();
        }

        // As the converter reads a scan: header, frame locations, each frame unscrambled to its codestream.
        [Fact]
        public void ArchiveFramesComeBackAsTheirCodestreams()
        {
            byte[] plainCs = Codestream(512, 1024), scrambledCs = Codestream(200, 1024);
            byte[] scrambledJp2 = Jp2(scrambledCs, 1400);
            string path = Path.Combine(Path.GetTempPath(), "cirrus-" + Guid.NewGuid().ToString("N") + ".dcm");
            File.WriteAllBytes(path, Archive("1.2.840.10008.1.2.1", Jp2(plainCs, 200), Scramble(scrambledJp2, 1100)));
            try
            {
                using (FileStream f = File.OpenRead(path))
                {
                    CirrusReadResult read = CirrusArchiveReader.ReadHeader(f, path, new CirrusReadOptions { KeepDataset = true });
                    Assert.True(read.Success, read.Detail);
                    CirrusObject o = read.Object;
                    Assert.Equal((CirrusSopKind.OctFrames, "CZ-4411", 2, 1024), (o.Kind, o.PatientId, o.Frames, o.Rows));

                    CirrusFrameLocations located = CirrusArchiveReader.LocateFrames(f, o);
                    Assert.True(located.Success);
                    Assert.Equal(new[] { 200, 1400 }, located.Locations.Select(l => l.Length));

                    CirrusFrame plain = CirrusArchiveReader.ReadFrame(f, located.Locations[0]);
                    CirrusFrame scrambled = CirrusArchiveReader.ReadFrame(f, located.Locations[1]);
                    Assert.Equal(CirrusFrameStatus.Plain, plain.Status);
                    Assert.Equal(plainCs, plain.GetCodestream());
                    Assert.Equal((CirrusFrameStatus.Unscrambled, 1100), (scrambled.Status, scrambled.SignatureOffset));
                    Assert.Equal(scrambledJp2, scrambled.Jp2);
                    Assert.Equal(scrambledCs, scrambled.GetCodestream());
                    Assert.Equal((200, 1024), (scrambled.Info.Width, scrambled.Info.Height));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        // A damaged file: refused with a reason, and a cut file still reports what it declared.
        [Theory]
        [InlineData("cut inside a fragment", CirrusReadFailure.Truncated)]
        [InlineData("no DICM and no dataset", CirrusReadFailure.NotDicom)]
        [InlineData("big-endian", CirrusReadFailure.UnsupportedTransferSyntax)]
        public void DamagedArchiveIsRefusedWithItsReason(string damage, CirrusReadFailure expected)
        {
            byte[] file = Archive(damage == "big-endian" ? "1.2.840.10008.1.2.2" : "1.2.840.10008.1.2.1", Jp2(Codestream(8, 8), 200));
            if (damage == "cut inside a fragment") Array.Resize(ref file, file.Length - 60);
            if (damage == "no DICM and no dataset") file = Enumerable.Repeat((byte)0x33, 400).ToArray();

            CirrusReadResult read = CirrusArchiveReader.ReadHeader(new MemoryStream(file));

            Assert.Equal(expected, read.Failure);
            Assert.False(read.Success);
            if (expected == CirrusReadFailure.Truncated) Assert.Equal("CZ-4411", read.Object.PatientId);
        }

        // A fragment that is not a B-scan: a short stub, or a frame with no JP2 signature anywhere.
        [Theory]
        [InlineData(100, CirrusFrameStatus.Stub)]
        [InlineData(1500, CirrusFrameStatus.NoSignature)]
        public void FrameWithoutSignatureIsNotACodestream(int length, CirrusFrameStatus expected)
        {
            byte[] file = Archive("1.2.840.10008.1.2.1", Enumerable.Repeat((byte)0x11, length).ToArray());
            var stream = new MemoryStream(file);
            CirrusObject o = CirrusArchiveReader.ReadHeader(stream).Object;

            CirrusFrame frame = CirrusArchiveReader.ReadFrame(stream, CirrusArchiveReader.LocateFrames(stream, o).Locations[0]);

            Assert.Equal(expected, frame.Status);
            Assert.Null(frame.GetCodestream());
        }
    }
}
