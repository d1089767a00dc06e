using System;
using System.IO;
using System.Linq;
using System.Text;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX.Core.Topcon;
using LORVIDEX.Dicom.Topcon;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // IMAGEnet 5's OCT lane: Core's FdaReader reads the .fda, TopconFdaConverter writes the OPT, and the
    // connector saves it (SaveDicomToBytes) as a Part 10 file.
    public class TopconDicomWriterTests
    {
        const int Width = 6, Height = 4;

        // The frames are the .fda's own raw 8-bit slices; the decoder hands them back as they are.
        sealed class RawDecoder : IFrameDecoder
        {
            public DecodedFrame Decode(byte[] encoded) => new DecodedFrame(Width, Height, 1, 8, encoded);
        }

        static void Chunk(BinaryWriter w, string name, byte[] payload)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write((uint)payload.Length);
            w.Write(payload);
        }

        static void Put(byte[] b, int at, string s) { Encoding.ASCII.GetBytes(s).CopyTo(b, at); }

        static void Shorts(byte[] b, int at, params int[] values)
        {
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes((ushort)values[i]).CopyTo(b, at + 2 * i);
        }

        // A .fda laid out as TopconTests builds one: patient, capture, and an @IMG_JPEG stack of the given slices.
        static byte[] Fda(string patientId, params byte[][] slices)
        {
            var patient = new byte[111];
            Put(patient, 0, patientId);
            Put(patient, 32, "ANNA");
            Put(patient, 64, "LEE");
            patient[104] = 2;
            Shorts(patient, 105, 1980, 5, 17);

            var capture = new byte[118];
            capture[0] = 1;
            Put(capture, 6, "3D Macula");
            Shorts(capture, 106, 2024, 2, 29, 13, 45, 10);

            var volume = new MemoryStream();
            var v = new BinaryWriter(volume);
            var head = new byte[25];
            BitConverter.GetBytes(Width).CopyTo(head, 9);
            BitConverter.GetBytes(Height).CopyTo(head, 13);
            BitConverter.GetBytes(slices.Length).CopyTo(head, 17);
            v.Write(head);
            foreach (byte[] s in slices) { v.Write(s.Length); v.Write(s); }

            var memory = new MemoryStream();
            var w = new BinaryWriter(memory);
            w.Write(Encoding.ASCII.GetBytes("FOCTFDA"));
            w.Write(3u);
            w.Write(1u);
            Chunk(w, "@PATIENT_INFO_02", patient);
            Chunk(w, "@CAPTURE_INFO_02", capture);
            Chunk(w, "@IMG_JPEG", volume.ToArray());
            w.Write((byte)0);
            return memory.ToArray();
        }

        static byte[] Slice(int seed) => Enumerable.Range(0, Width * Height).Select(i => (byte)(10 + seed * 50 + i)).ToArray();

        static DicomFile WriteAndReadBack(FdaFile fda, OptExportOptions options, out TopconConversionResult result)
        {
            var identity = new TopconPatientIdentity(fda.Patient.PatientId, fda.Patient.LastName, fda.Patient.FirstName, fda.Patient.Sex, fda.Patient.BirthDate);
            result = TopconFdaConverter.Convert(fda, identity, options, new RawDecoder(), null, "scan-0001", "IA IMAGEnet5");
            string path = Path.Combine(Path.GetTempPath(), "topcon-" + Guid.NewGuid().ToString("N") + ".dcm");
            try
            {
                using (var ms = new MemoryStream())
                {
                    result.Opt.Save(ms);
                    File.WriteAllBytes(path, ms.ToArray());
                }
                return DicomFile.Open(path, FileReadOption.ReadAll);
            }
            finally
            {
                File.Delete(path);
            }
        }

        static void AssertOptHolds(DicomFile back, TopconConversionResult result, byte[][] slices)
        {
            DicomDataset ds = back.Dataset;
            Assert.Equal("LEE^ANNA", ds.GetString(DicomTag.PatientName));
            Assert.Equal("P-77", ds.GetString(DicomTag.PatientID));
            Assert.Equal(result.StudyInstanceUid, ds.GetString(DicomTag.StudyInstanceUID));
            Assert.False(string.IsNullOrEmpty(result.StudyInstanceUid));
            Assert.Equal("1.2.840.10008.5.1.4.1.1.77.1.5.4", ds.GetString(DicomTag.SOPClassUID));
            Assert.Equal("OPT", ds.GetString(DicomTag.Modality));
            Assert.Equal((Height, Width), ((int)ds.GetSingleValue<ushort>(DicomTag.Rows), (int)ds.GetSingleValue<ushort>(DicomTag.Columns)));
            DicomPixelData pixels = DicomPixelData.Create(ds);
            Assert.Equal(slices.Length, pixels.NumberOfFrames);
            for (int i = 0; i < slices.Length; i++) Assert.Equal(slices[i], pixels.GetFrame(i).Data.Take(slices[i].Length).ToArray());
        }

        // The connector's "raw" OCT encoding setting: each B-scan is one uncompressed frame.
        [Fact]
        public void FdaStackIsWrittenAsAnOptWithItsPatientStudyAndFrames()
        {
            byte[][] slices = { Slice(0), Slice(1), Slice(2) };
            FdaFile fda = FdaReader.Read(Fda("P-77", slices));

            DicomFile back = WriteAndReadBack(fda, new OptExportOptions { Encoding = OptEncoding.Raw }, out TopconConversionResult result);

            AssertOptHolds(back, result, slices);
            Assert.Equal(DicomTransferSyntax.ExplicitVRLittleEndian, back.FileMetaInfo.TransferSyntax);
            Assert.Equal(3, result.FrameCount);
        }

        // The connector's default setting ("lossless", BuildExportOptions in ImageNet5ConnectorService) on a
        // stack of raw slices: with no JPEG 2000 codestream to carry the frames can only be written uncompressed.
        [Fact]
        public void ConnectorDefaultEncodingStillWritesARawStack()
        {
            byte[][] slices = { Slice(0), Slice(1) };
            FdaFile fda = FdaReader.Read(Fda("P-77", slices));

            DicomFile back = WriteAndReadBack(fda, new OptExportOptions { Encoding = OptEncoding.Lossless }, out TopconConversionResult result);

            AssertOptHolds(back, result, slices);
        }

        // The fundus points back at its OPT the way the OPT points at the fundus: the series item names the instance
        // in its ReferencedInstanceSequence.
        [Fact]
        public void FundusReferencesItsOptInstanceWithinTheReferencedSeries()
        {
            DicomFile Instance(string sop, string series) => new DicomFile(new DicomDataset { { DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.77.1.5.4" }, { DicomTag.SOPInstanceUID, sop }, { DicomTag.SeriesInstanceUID, series } });
            DicomFile opt = Instance("1.2.3.1", "1.2.3.10"), op = Instance("1.2.3.2", "1.2.3.20");

            FrameLocationLinker.Link(opt, op, FdaReader.Read(Fda("P-77", Slice(0))));

            DicomDataset series = op.Dataset.GetSequence(DicomTag.ReferencedSeriesSequence).Items.Single();
            Assert.Equal("1.2.3.10", series.GetString(DicomTag.SeriesInstanceUID));
            Assert.Equal("1.2.3.1", series.GetSequence(DicomTag.ReferencedInstanceSequence).Items.Single().GetString(DicomTag.ReferencedSOPInstanceUID));
        }

        // An exam whose B-scan stack is empty: nothing is written as an OPT.
        [Fact]
        public void ExamWithAnEmptyBscanStackIsRefused()
        {
            FdaFile fda = FdaReader.Read(Fda("P-77"));

            var error = Assert.Throws<InvalidOperationException>(() => WriteAndReadBack(fda, new OptExportOptions { Encoding = OptEncoding.Raw }, out _));
            Assert.Contains("no @IMG_JPEG B-scan stack", error.Message);
        }
    }
}
