using System;
using System.IO;
using System.Linq;
using System.Text;
using LORVIDEX.Core.Heidelberg;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class HeidelbergTests
    {
        const string ExplicitLe = "1.2.840.10008.1.2.1";

        // Explicit VR little endian element; text values padded to even length.
        static void El(MemoryStream s, ushort group, ushort element, string vr, byte[] value)
        {
            s.Write(BitConverter.GetBytes(group), 0, 2);
            s.Write(BitConverter.GetBytes(element), 0, 2);
            s.Write(Encoding.ASCII.GetBytes(vr), 0, 2);
            if (vr == "OB") { s.Write(new byte[2], 0, 2); s.Write(BitConverter.GetBytes(value.Length), 0, 4); }
            else s.Write(BitConverter.GetBytes((ushort)value.Length), 0, 2);
            s.Write(value, 0, value.Length);
        }

        static byte[] T(string text) { var b = Encoding.UTF8.GetBytes(text); return b.Length % 2 == 0 ? b : b.Concat(new byte[] { 0x20 }).ToArray(); }

        // A HEYEX 2 ImagePool .opt scan: a 20 KB private element sits before the patient module, so the
        // connector's first 16 KB read cannot see the whole header.
        static byte[] Scan(string transferSyntax, byte[] blob)
        {
            var s = new MemoryStream();
            s.Write(new byte[128], 0, 128);
            s.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            El(s, 0x0002, 0x0002, "UI", T(HeyexImagePoolDicomHeader.OptSopClassUid));
            El(s, 0x0002, 0x0010, "UI", T(transferSyntax));
            El(s, 0x0008, 0x0005, "CS", T("ISO_IR 192"));
            El(s, 0x0008, 0x0016, "UI", T(HeyexImagePoolDicomHeader.OptSopClassUid));
            El(s, 0x0008, 0x002A, "DT", T("20240305143000"));
            El(s, 0x0008, 0x0070, "LO", T("Heidelberg Engineering"));
            El(s, 0x0008, 0x1090, "LO", T("Spectralis"));
            El(s, 0x0009, 0x1010, "OB", new byte[20000]);
            El(s, 0x0010, 0x0010, "PN", T("Müller^Anna^Maria"));
            El(s, 0x0010, 0x0020, "LO", T("PID-7"));
            El(s, 0x0010, 0x0030, "DA", T("19610402"));
            El(s, 0x0020, 0x0062, "CS", T("R"));
            El(s, 0x0028, 0x0008, "IS", T("49"));
            El(s, 0x0051, 0x1013, "OB", blob);
            El(s, 0x7FE0, 0x0010, "OB", new byte[16]);
            return s.ToArray();
        }

        // The pool walk of HeyexConnectorService: newest pool, the scan file of an image folder, a 16 KB
        // first read that asks for more, then the index entry; the converter strips the private blob.
        [Fact]
        public void PoolScanBecomesAnIndexEntryAndLosesItsPrivateBlob()
        {
            string root = Path.Combine(Path.GetTempPath(), "heyex-" + Guid.NewGuid().ToString("N"));
            try
            {
                string imageFolder = Path.Combine(root, "MC3", "12", "34", "56");
                Directory.CreateDirectory(imageFolder);
                Directory.CreateDirectory(Path.Combine(root, "MC20"));
                byte[] blob = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(imageFolder, "scan.dcm"), Scan(ExplicitLe, blob));
                File.WriteAllBytes(Path.Combine(imageFolder, "scan.bmp"), new byte[10]);

                var pools = HeyexImagePoolLayout.PoolsNewestFirst(Directory.GetDirectories(root).Select(Path.GetFileName));
                Assert.Equal(new[] { "MC20", "MC3" }, pools);
                string name = HeyexImagePoolLayout.PickDicomFileName(Directory.GetFiles(imageFolder).Select(Path.GetFileName));
                byte[] file = File.ReadAllBytes(Path.Combine(imageFolder, name));

                HeyexImagePoolDicomHeader header = HeyexImagePoolDicom.TryReadHeader(file, HeyexImagePoolDicom.FirstReadBytes, false, out bool needMore);
                Assert.True(needMore);
                Assert.False(header.Complete);
                header = HeyexImagePoolDicom.TryReadHeader(file, file.Length, true, out needMore);
                Assert.True(header.Complete);

                HeyexSeriesIndexEntry entry = HeyexIndex.EntryFromImagePool(header, "MC3", 12, 34, 56, name,
                    new HeyexFileStamp(file.Length, 5), local => local.AddHours(-1), null);
                Assert.Equal(HeyexIndexKind.ImagePoolOpt, entry.Kind);
                Assert.Equal("MC3\\12\\34\\56", entry.FolderName);
                Assert.Equal(("R", 49, "Spectralis", (long)file.Length), (entry.Eye, entry.BscanCount, entry.DeviceName, entry.SdbSizeBytes));
                Assert.Equal(new DateTime(2024, 3, 5, 13, 30, 0).Ticks, entry.ExamUtcTicks);
                Assert.Equal(("Müller", "Anna Maria", "1961-04-02", "PID-7"), (entry.Surname, entry.GivenName, entry.BirthDate, entry.PatientId));

                Assert.Equal(blob, HeyexImagePoolDicom.TryExtractPrivateBlob(file));
                byte[] stripped = HeyexImagePoolDicom.StripPrivateGroup(file, HeyexImagePoolDicom.AshvinsPrivateGroup);
                Assert.Equal(file.Length - 12 - blob.Length, stripped.Length);
                Assert.Null(HeyexImagePoolDicom.TryExtractPrivateBlob(stripped));
                Assert.Equal("PID-7", HeyexImagePoolDicom.TryReadHeader(stripped, stripped.Length, true, out needMore).PatientId);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        // A scan the connector must not index: no header at all, or a header that never completes.
        [Theory]
        [InlineData("no DICM marker", true)]
        [InlineData("big-endian dataset", true)]
        [InlineData("file ends inside an element", false)]
        public void DamagedScanGivesNoCompleteHeader(string damage, bool noHeader)
        {
            byte[] file = Scan(damage == "big-endian dataset" ? "1.2.840.10008.1.2.2" : ExplicitLe, new byte[8]);
            if (damage == "no DICM marker") file[129] = (byte)'X';
            if (damage == "file ends inside an element") Array.Resize(ref file, HeyexImagePoolDicom.FirstReadBytes);

            HeyexImagePoolDicomHeader header = HeyexImagePoolDicom.TryReadHeader(file, file.Length, true, out bool needMore);

            Assert.False(needMore);
            Assert.Equal(noHeader, header == null);
            if (header != null) Assert.False(header.Complete);
        }
    }
}
