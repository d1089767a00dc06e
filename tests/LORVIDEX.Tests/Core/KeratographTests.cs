using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LORVIDEX.Core.Oculus;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class KeratographTests
    {
        static byte[] BE(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        static IEnumerable<byte> Chunk(string type, byte[] data)
        {
            return BE(data.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(data).Concat(new byte[4]);
        }

        // A PNG as the Keratograph stores it: IHDR, one IDAT, IEND (CRCs are not checked).
        static byte[] Png(int width, int height)
        {
            byte[] ihdr = BE(width).Concat(BE(height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray();
            return new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }
                .Concat(Chunk("IHDR", ihdr)).Concat(Chunk("IDAT", new byte[] { 1, 2, 3 })).Concat(Chunk("IEND", new byte[0])).ToArray();
        }

        // The C3P container: signature, part count, then every part as (length - 1) and its block.
        static byte[] C3p(string signature, params byte[][] parts)
        {
            var b = new List<byte>(Encoding.ASCII.GetBytes(signature + "\0"));
            b.AddRange(BitConverter.GetBytes(parts.Length));
            foreach (byte[] part in parts) { b.AddRange(BitConverter.GetBytes(part.Length - 1)); b.AddRange(part); }
            return b.ToArray();
        }

        static readonly byte[] Big = Png(64, 48);

        static byte[] Exam(byte[] secondPicture)
        {
            return C3p("C3P",
                Encoding.ASCII.GetBytes("CPR\0measurements"),
                new byte[] { 0x21, 0x00, 9, 9, 9 }.Concat(Big).Concat(new byte[] { 7, 7 }).ToArray(),
                secondPicture,
                new byte[] { 0x30, 0x00, 1, 2, 3, 4 });
        }

        // The exam's data file as the connector reads it from the station folder: the pictures are found
        // part by part, and the half-size copy of a picture is not sent.
        [Fact]
        public void ExamFileYieldsItsPicturesAndDropsTheHalfSizeCopy()
        {
            string folder = Path.Combine(Path.GetTempPath(), "kerato-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllBytes(Path.Combine(folder, "00000042.C3P"), Exam(new byte[] { 0x22, 0x00 }.Concat(Png(32, 24)).ToArray()));

                KeratographExamFileResult read = KeratographExamFile.Read(File.ReadAllBytes(Path.Combine(folder, "00000042.C3P")));

                Assert.Equal((KeratographExamFileKind.PicturesPresent, 4), (read.Kind, read.PartCount));
                Assert.Equal(new[] { "2:33:64x48", "3:34:32x24" }, read.Pictures.Select(p => p.Part + ":" + p.Tag + ":" + p.Width + "x" + p.Height));
                Assert.Equal(Big, read.Pictures[0].Bytes);
                Assert.True(KeratographExamFile.IsWholePng(read.Pictures[0].Bytes));
                Assert.Same(read.Pictures[0], read.ToSend.Single());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // A file that cannot be imported as it stands, each for its own reason.
        [Theory]
        [InlineData("cut short", KeratographExamFileKind.Incomplete)]
        [InlineData("picture without its end", KeratographExamFileKind.Damaged)]
        [InlineData("another signature", KeratographExamFileKind.NotRecognized)]
        [InlineData("no parts", KeratographExamFileKind.NotRecognized)]
        public void DamagedExamFileSaysWhy(string damage, KeratographExamFileKind expected)
        {
            byte[] cutPicture = Png(32, 24).Take(30).ToArray();
            byte[] file = damage == "picture without its end" ? Exam(cutPicture)
                : damage == "another signature" ? C3p("CPX", Big)
                : damage == "no parts" ? C3p("C3P")
                : Exam(Png(32, 24)).Take(Big.Length + 80).ToArray();

            KeratographExamFileResult read = KeratographExamFile.Read(file);

            Assert.Equal(expected, read.Kind);
        }
    }
}
