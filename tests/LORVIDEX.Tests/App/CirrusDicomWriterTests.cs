using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using AlbeRo.Classes;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Zenlelio;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // CirrusConnectorService's convert step: the copied archive files are read by Core's CirrusArchiveReader, grouped
    // by CirrusBundleBuilder, and each acquisition goes through CirrusDicomConverter.Convert into an output folder.
    public class CirrusDicomWriterTests
    {
        const int Columns = 16, Rows = 8;

        static byte[] BE(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        // SOC, a one-component 8-bit SIZ, a COD using the reversible wavelet, EOC (as CirrusTests builds one).
        static byte[] Codestream(int width, int height, byte tail)
        {
            var cs = new List<byte> { 0xFF, 0x4F, 0xFF, 0x51, 0, 41, 0, 0 };
            cs.AddRange(BE(width)); cs.AddRange(BE(height)); cs.AddRange(new byte[8]);
            cs.AddRange(BE(width)); cs.AddRange(BE(height)); cs.AddRange(new byte[8]);
            cs.AddRange(new byte[] { 0, 1, 7, 1, 1 });
            cs.AddRange(new byte[] { 0xFF, 0x52, 0, 12, 0, 0, 0, 1, 0, 5, 4, 4, 0, 1 });
            cs.AddRange(new byte[] { 0xFF, 0x90, 0, 10, 0, 0, 0, 0, 0, 0, 0, 1, tail, 0xFF, 0xD9 });
            return cs.ToArray();
        }

        // The device stores each B-scan as a JP2 file: the signature box, then the jp2c box.
        static byte[] Jp2(byte[] codestream)
        {
            var b = new List<byte> { 0, 0, 0, 12, (byte)'j', (byte)'P', 32, 32, 0x0D, 0x0A, 0x87, 0x0A };
            b.AddRange(BE(8 + codestream.Length)); b.AddRange(Encoding.ASCII.GetBytes("jp2c")); b.AddRange(codestream);
            return b.ToArray();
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
            byte[] b = Encoding.ASCII.GetBytes(text.Length % 2 == 0 ? text : text + (vr == "UI" ? "\0" : " "));
            El(s, group, element, vr, b, b.Length);
        }

        static void Us(MemoryStream s, ushort group, ushort element, int value) { El(s, group, element, "US", BitConverter.GetBytes((ushort)value), 2); }

        static void Item(MemoryStream s, ushort element, byte[] value)
        {
            s.Write(BitConverter.GetBytes((ushort)0xFFFE), 0, 2);
            s.Write(BitConverter.GetBytes(element), 0, 2);
            s.Write(BitConverter.GetBytes(value.Length), 0, 4);
            s.Write(value, 0, value.Length);
        }

        // A CIRRUS OCT archive file: the patient, study and series of one visit, then one fragment per B-scan.
        static byte[] Archive(string patientId, params byte[][] frames)
        {
            var s = new MemoryStream();
            s.Write(new byte[128], 0, 128);
            s.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            Text(s, 0x0002, 0x0002, "UI", CirrusObject.OctFramesSopClassUid);
            Text(s, 0x0002, 0x0010, "UI", "1.2.840.10008.1.2.4.90");
            Text(s, 0x0008, 0x0016, "UI", CirrusObject.OctFramesSopClassUid);
            Text(s, 0x0008, 0x0018, "UI", "1.2.276.0.75.2.5.80.25.3.900.1.3");
            Text(s, 0x0008, 0x0020, "DA", "20240305");
            Text(s, 0x0008, 0x0070, "LO", "Carl Zeiss Meditec");
            Text(s, 0x0010, 0x0010, "PN", "Rossi^Maria");
            Text(s, 0x0010, 0x0020, "LO", patientId);
            Text(s, 0x0010, 0x0030, "DA", "19610402");
            Text(s, 0x0020, 0x000D, "UI", "1.2.276.0.75.2.5.80.25.3.900.1.1");
            Text(s, 0x0020, 0x000E, "UI", "1.2.276.0.75.2.5.80.25.3.900.1.2");
            Text(s, 0x0020, 0x0013, "IS", "1");
            Us(s, 0x0028, 0x0002, 1);
            Text(s, 0x0028, 0x0004, "CS", "MONOCHROME2");
            Text(s, 0x0028, 0x0008, "IS", frames.Length.ToString());
            Us(s, 0x0028, 0x0010, Rows);
            Us(s, 0x0028, 0x0011, Columns);
            Us(s, 0x0028, 0x0100, 8);
            Us(s, 0x0028, 0x0101, 8);
            El(s, 0x7FE0, 0x0010, "OB", new byte[0], -1);
            Item(s, 0xE000, new byte[0]);
            foreach (byte[] frame in frames) Item(s, 0xE000, Jp2(frame));
            Item(s, 0xE0DD, new byte[0]);
            return s.ToArray();
        }

        static CirrusAcquisition Acquisition(string path)
        {
            using (FileStream f = File.OpenRead(path))
            {
                CirrusReadResult read = CirrusArchiveReader.ReadHeader(f, path, new CirrusReadOptions { KeepDataset = true });
                Assert.True(read.Success, read.Detail);
                return CirrusBundleBuilder.Build(new[] { read.Object }).Acquisitions.Single();
            }
        }

        // The connector's options (CreateExportOptions): each B-scan is decoded, transposed and re-encoded lossless.
        static CirrusExportOptions Options() => new CirrusExportOptions
        {
            OctPixelMode = CirrusOctPixelMode.TransposeLossless,
            IncludeRawLinePairs = true,
            WriteFrameLocations = true,
            WriteAnalysisSidecars = true,
            MaxParallelFrames = 1,
            StationName = "IA CIRRUS",
        };

        [Fact]
        public void ArchiveScanIsWrittenAsAnOptWithItsPatientStudyAndFrames()
        {
            string root = Path.Combine(Path.GetTempPath(), "cirrus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                byte[][] pixels = { Enumerable.Range(0, Columns * Rows).Select(i => (byte)(i * 7)).ToArray(), Enumerable.Range(0, Columns * Rows).Select(i => (byte)(255 - i)).ToArray() };
                byte[][] frames = { CirrusJ2kCodec.EncodeLossless(pixels[0], Columns, Rows, 0), CirrusJ2kCodec.EncodeLossless(pixels[1], Columns, Rows, 1) };
                string source = Path.Combine(root, "000_scan.dcm");
                File.WriteAllBytes(source, Archive("CZ-4411", frames));
                string folder = Path.Combine(root, "00");

                CirrusConversionResult result = CirrusDicomConverter.Convert(Acquisition(source), folder, Options(), CancellationToken.None);

                CirrusObjectReport report = result.Objects.Single();
                Assert.True(report.Outcome == CirrusObjectOutcome.Written, report.Reason + " " + report.Detail);
                Assert.Empty(Directory.GetFiles(folder, "*.partial"));
                DicomFile back = DicomFile.Open(Path.Combine(folder, report.OutputFileName), FileReadOption.ReadAll);
                DicomDataset ds = back.Dataset;
                Assert.Equal("Rossi^Maria", ds.GetString(DicomTag.PatientName));
                Assert.Equal("CZ-4411", ds.GetString(DicomTag.PatientID));
                Assert.Equal(result.StudyInstanceUid, ds.GetString(DicomTag.StudyInstanceUID));
                Assert.Equal("1.2.840.10008.5.1.4.1.1.77.1.5.4", ds.GetString(DicomTag.SOPClassUID));
                Assert.Equal(report.SopInstanceUid, ds.GetString(DicomTag.SOPInstanceUID));
                Assert.Equal((Columns, Rows), ((int)ds.GetSingleValue<ushort>(DicomTag.Rows), (int)ds.GetSingleValue<ushort>(DicomTag.Columns)));
                DicomPixelData written = DicomPixelData.Create(ds);
                Assert.Equal(2, written.NumberOfFrames);
                for (int f = 0; f < 2; f++)
                    Assert.Equal(CirrusJ2kCodec.Transpose(pixels[f], Columns, Rows), Sdcb.SimdCodecs.Jpeg2000.Jpeg2000Decoder.Decode(written.GetFrame(f).Data).Samples.Select(v => (byte)v));

                // The connector's MapConversion hands the written file on for staging under its source file's key.
                MethodInfo map = typeof(CirrusConnectorService).GetMethod("MapConversion", BindingFlags.NonPublic | BindingFlags.Static);
                object[] args = map.GetParameters().Select(p => p.ParameterType == typeof(CirrusConversionResult) ? result
                    : p.ParameterType == typeof(string) ? folder : Activator.CreateInstance(p.ParameterType)).ToArray();
                ((Dictionary<string, string>)args[2])[source] = "cirrus/000_scan.dcm";
                map.Invoke(null, args);
                Assert.Empty((Dictionary<string, string>)args[5]);
                object staged = ((System.Collections.IList)args[4]).Cast<object>().Single();
                Assert.Equal(Path.Combine(folder, report.OutputFileName), staged.GetType().GetField("LocalPath").GetValue(staged));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        // A B-scan whose codestream is not the size the header promises: the object fails with its reason and the
        // half-written .partial file is removed rather than published.
        [Fact]
        public void FrameThatDoesNotMatchTheHeaderLeavesNoFileBehind()
        {
            string root = Path.Combine(Path.GetTempPath(), "cirrus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string source = Path.Combine(root, "000_scan.dcm");
                File.WriteAllBytes(source, Archive("CZ-4411", Codestream(Columns * 2, Rows, 0x11), Codestream(Columns, Rows, 0x22)));
                string folder = Path.Combine(root, "00");

                CirrusConversionResult result = CirrusDicomConverter.Convert(Acquisition(source), folder, Options(), CancellationToken.None);

                CirrusObjectReport report = result.Objects.Single();
                Assert.Equal((CirrusObjectOutcome.Failed, CirrusConvertReason.FrameGeometryMismatch), (report.Outcome, report.Reason));
                Assert.Null(report.OutputFileName);
                Assert.Empty(Directory.GetFiles(folder, "*.dcm*"));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
