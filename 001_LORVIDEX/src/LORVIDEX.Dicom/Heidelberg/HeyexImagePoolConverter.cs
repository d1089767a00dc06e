using System;
using System.IO;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// Turns a HEYEX "ImagePool" DICOM object (an exam image, an SCR, or a presentation state)
    /// into an ordinary DICOM object any viewer can open.
    /// </summary>
    /// <remarks>
    /// The private block in group 0051 is removed. Exam images and SCRs whose pixel data is a
    /// lossless JPEG (process 14) codestream are decoded and stored as Explicit VR Little Endian
    /// native frames; everything else is passed through untouched. Where the frames cannot be
    /// decoded the failure is recorded and the object keeps its encoded pixel data.
    /// </remarks>
    public static class HeyexImagePoolConverter
    {
        /// <summary>Appended to ProcessingEquipment where the pixel data was re-encoded.</summary>
        public const string ProcessingNote = "HEYEX 2 ImagePool object: private group 0051 removed, lossless JPEG frames stored uncompressed";

        /// <summary>Converts one object. <paramref name="vendorFile"/> is unchanged; options may be null.</summary>
        public static HeyexImagePoolConversion Convert(byte[] vendorFile, HeyexExportOptions options)
        {
            if (vendorFile == null) throw new ArgumentNullException("vendorFile");
            var result = new HeyexImagePoolConversion { BytesIn = vendorFile.Length };
            var stripped = HeyexImagePoolDicom.StripPrivateGroup(vendorFile, 0x0051);
            result.PrivateStripped = !ReferenceEquals(stripped, vendorFile);
            DicomFile file;
            using (var input = new MemoryStream(stripped, false))
                file = DicomFile.Open(input, FileReadOption.ReadAll);
            var ds = file.Dataset;
            var sopClass = ds.GetSingleValueOrDefault(DicomTag.SOPClassUID, string.Empty);
            result.SopInstanceUid = ds.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);
            result.FrameOfReferenceUid = ds.GetSingleValueOrDefault(DicomTag.FrameOfReferenceUID, string.Empty);
            result.Kind = KindOf(sopClass);
            result.FrameCount = ds.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);
            var ts = file.FileMetaInfo.TransferSyntax ?? ds.InternalTransferSyntax;
            bool wantsTranscode = result.Kind == HeyexImagePoolObjectKind.Opt
                || result.Kind == HeyexImagePoolObjectKind.Op;
            bool encapsulated = ts == DicomTransferSyntax.JPEGProcess14SV1
                || ts == DicomTransferSyntax.JPEGProcess14;
            DicomFile output;
            if (wantsTranscode && encapsulated)
            {
                try
                {
                    output = Transcode(ds, result);
                    result.Transcoded = true;
                }
                catch (Exception ex)
                {
                    // The private group is still gone and the pixel data is the device's own
                    // lossless bytes; say what went wrong rather than refusing the object.
                    result.TranscodeFailure = ex.GetType().Name + ": " + ex.Message;
                    output = file;
                }
            }
            else
            {
                output = file;
            }
            Stamp(output.Dataset, options, result);
            result.File = output;
            return result;
        }

        private static DicomFile Transcode(DicomDataset ds, HeyexImagePoolConversion result)
        {
            int bits = ds.GetSingleValueOrDefault<ushort>(DicomTag.BitsAllocated, 0);
            int rows = ds.GetSingleValueOrDefault<ushort>(DicomTag.Rows, 0);
            int columns = ds.GetSingleValueOrDefault<ushort>(DicomTag.Columns, 0);
            int spp = ds.GetSingleValueOrDefault<ushort>(DicomTag.SamplesPerPixel, 1);
            // Native pixels are 8 or 16 bit per sample only; other depths pass through encoded.
            if (bits != 8 && bits != 16) throw new InvalidDataException("BitsAllocated " + bits + " is not handled.");
            if (rows <= 0 || columns <= 0) throw new InvalidDataException("Rows/Columns missing.");
            var src = DicomPixelData.Create(ds, false);
            var frames = src.NumberOfFrames;
            var decoded = new System.Collections.Generic.List<byte[]>(frames);
            for (int f = 0; f < frames; f++)
            {
                var frame = JpegLosslessDecoder.Decode(src.GetFrame(f).Data);
                if (frame.Width != columns || frame.Height != rows || frame.Components != spp)
                    throw new InvalidDataException("Frame " + (f + 1) + " decodes to "
                        + frame.Width + "x" + frame.Height + "x" + frame.Components + ", tags say "
                        + columns + "x" + rows + "x" + spp + ".");
                decoded.Add(bits == 8 ? frame.ToBytes() : frame.ToLittleEndianWords());
            }
            var ndd = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
            // The dataset is otherwise carried over item for item -- every remaining tag is
            // preserved, PixelData excepted.
            foreach (var item in ds)
                if (!(item.Tag == DicomTag.PixelData)) ndd.AddOrUpdate(item);
            if (spp > 1) ndd.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
            var pd = DicomPixelData.Create(ndd, true);
            for (int f = 0; f < decoded.Count; f++) pd.AddFrame(new MemoryByteBuffer(decoded[f]));
            result.FrameCount = decoded.Count;
            return new DicomFile(ndd);
        }

        private static void Stamp(DicomDataset ds, HeyexExportOptions options, HeyexImagePoolConversion result)
        {
            var note = ProcessingNoteFor(result);
            if (note == null) return;
            HeyexDicomCommon.AddProcessingEquipment(ds, note);
            if (options != null && !string.IsNullOrWhiteSpace(options.StationName))
                ds.AddOrUpdate(DicomTag.StationName, options.StationName.Trim());
        }

        /// <summary>
        /// The string Stamp writes to ProcessingEquipment, or null where nothing changed to
        /// describe.
        /// </summary>
        public static string ProcessingNoteFor(HeyexImagePoolConversion result)
        {
            if (result.Transcoded)
                return result.PrivateStripped ? ProcessingNote : "HEYEX 2 ImagePool object: lossless JPEG frames stored uncompressed";
            if (result.PrivateStripped)
                return "HEYEX 2 ImagePool object: private group 0051 removed, frames kept in the vendor transfer syntax";
            return null;
        }

        /// <summary>Maps the SOP class UID to an object role.</summary>
        public static HeyexImagePoolObjectKind KindOf(string sopClassUid)
        {
            switch (sopClassUid)
            {
                case "1.2.840.10008.5.1.4.1.1.77.1.5.4": return HeyexImagePoolObjectKind.Opt;
                case "1.2.840.10008.5.1.4.1.1.77.1.5.1": return HeyexImagePoolObjectKind.Op;
                case "1.2.840.10008.5.1.4.1.1.104.1": return HeyexImagePoolObjectKind.Pdf;
                default: return HeyexImagePoolObjectKind.Unknown;
            }
        }
    }
}
