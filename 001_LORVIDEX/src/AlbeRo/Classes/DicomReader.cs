using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX.Core.Ingest;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Reads what the app needs from a DICOM file: the patient/exam fields of a received object, its exam dates, its
    /// pixel size, and a display copy of its middle frame (or, for an encapsulated PDF, of its pages).
    /// </summary>
    internal static class DicomReader
    {
        private const string EncapsulatedPdfSopClassUid = DicomExamMoment.EncapsulatedPdfSopClassUid;
        private static readonly DicomTag EncapsulatedDocumentTag = new DicomTag(0x0042, 0x0011);
        private const int DisplayJpegQuality = 90;

        /// <summary>The exam/context dates and times of a dataset (empty values stay null).</summary>
        public static DicomExamDates ExamDatesOf(DicomDataset dataset)
        {
            string Value(DicomTag tag)
            {
                string text = dataset?.GetSingleValueOrDefault<string>(tag, null);
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }

            return new DicomExamDates
            {
                SopClassUid = Value(DicomTag.SOPClassUID),
                StudyDate = Value(DicomTag.StudyDate),
                StudyTime = Value(DicomTag.StudyTime),
                ContentDate = Value(DicomTag.ContentDate),
                ContentTime = Value(DicomTag.ContentTime),
                AcquisitionDate = Value(DicomTag.AcquisitionDate),
                AcquisitionTime = Value(DicomTag.AcquisitionTime),
                AcquisitionDateTime = Value(DicomTag.AcquisitionDateTime),
                CreationDate = Value(new DicomTag(0x0008, 0x0012)),
                CreationTime = Value(new DicomTag(0x0008, 0x0013)),
                SeriesDate = Value(DicomTag.SeriesDate),
                SeriesTime = Value(DicomTag.SeriesTime)
            };
        }

        /// <summary>
        /// The patient and exam fields of a DICOM file, under the keys the import uses (lastname, firstname, dob, emrid,
        /// gender, eye, capturedate, modality); null when the file is not DICOM.
        /// </summary>
        public static Dictionary<string, string> ExtractDicom(StorageFile dicomFile)
        {
            DicomDataset dataset;
            try
            {
                dataset = DicomFile.Open(dicomFile.Path).Dataset;
            }
            catch (Exception)
            {
                return null;
            }

            string Value(DicomTag tag) => dataset.GetSingleValueOrDefault<string>(tag, string.Empty)?.Trim() ?? string.Empty;

            string[] name = Value(DicomTag.PatientName).Split('^');
            DicomExamMoment.Pick(ExamDatesOf(dataset), out string examDate, out _);
            string sex = Value(DicomTag.PatientSex).ToUpperInvariant();
            string laterality = Value(DicomTag.ImageLaterality);
            if (laterality.Length == 0)
            {
                laterality = Value(DicomTag.Laterality);
            }

            var data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["lastname"] = name.Length > 0 ? name[0].Trim() : string.Empty,
                ["firstname"] = name.Length > 1 ? name[1].Trim() : string.Empty,
                ["dob"] = Value(DicomTag.PatientBirthDate),
                ["emrid"] = Value(DicomTag.PatientID),
                ["eye"] = laterality == "R" ? "OD" : laterality == "L" ? "OS" : laterality == "B" ? "OU" : laterality,
                ["capturedate"] = examDate ?? string.Empty,
                ["modality"] = Value(DicomTag.Modality)
            };
            if (sex == "M" || sex == "F")
            {
                data["gender"] = sex == "M" ? bool.TrueString : bool.FalseString;
            }

            return data;
        }

        /// <summary>Columns and Rows of a DICOM file's image.</summary>
        public static bool TryGetPixelDimensions(StorageFile dicomFile, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                DicomDataset dataset = DicomFile.Open(dicomFile.Path).Dataset;
                width = dataset.GetSingleValueOrDefault<int>(DicomTag.Columns, 0);
                height = dataset.GetSingleValueOrDefault<int>(DicomTag.Rows, 0);
                return width > 0 && height > 0;
            }
            catch
            {
                return false;
            }
        }

        private static int MiddleFrameOf(DicomDataset dataset)
        {
            int frames = dataset.GetSingleValueOrDefault<int>(DicomTag.NumberOfFrames, 1);
            return frames > 1 ? frames / 2 : 0;
        }

        /// <summary>The rendered middle frame (null when the file holds no image).</summary>
        public static FellowOakDicom.Imaging.IImage GetMiddleFrameBitmap(DicomFile dicomFile)
        {
            if (dicomFile?.Dataset == null || !dicomFile.Dataset.Contains(DicomTag.PixelData))
            {
                return null;
            }

            return new DicomImage(dicomFile.Dataset).RenderImage(MiddleFrameOf(dicomFile.Dataset));
        }

        /// <summary>
        /// A JPEG Baseline object's middle frame is already a display copy: its bytes are written as they are (not when
        /// a lossless copy is required).
        /// </summary>
        public static async Task<bool> TrySaveMiddleFrameJpegBaselineAsync(DicomFile dicomFile, StorageFile destinationFile, bool lossless)
        {
            if (lossless || dicomFile?.Dataset == null
                || dicomFile.Dataset.InternalTransferSyntax != DicomTransferSyntax.JPEGProcess1
                || !dicomFile.Dataset.Contains(DicomTag.PixelData))
            {
                return false;
            }

            byte[] frame = DicomPixelData.Create(dicomFile.Dataset).GetFrame(MiddleFrameOf(dicomFile.Dataset))?.Data;
            if (frame == null || frame.Length < 4 || frame[0] != 0xFF || frame[1] != 0xD8)
            {
                return false;
            }

            await FileIO.WriteBytesAsync(destinationFile, frame);
            return true;
        }

        /// <summary>A JPEG 2000 object's middle frame, decoded and written as PNG (lossless) or JPEG.</summary>
        public static async Task<bool> TrySaveMiddleFrameJpeg2000Async(DicomFile dicomFile, StorageFile destinationFile, string sourceName, bool lossless)
        {
            var syntax = dicomFile?.Dataset?.InternalTransferSyntax;
            if (syntax != DicomTransferSyntax.JPEG2000Lossless && syntax != DicomTransferSyntax.JPEG2000Lossy)
            {
                return false;
            }

            try
            {
                using (FellowOakDicom.Imaging.IImage rendered = GetMiddleFrameBitmap(dicomFile))
                using (Image<Bgra32> image = rendered?.AsSharpImage())
                {
                    if (image == null)
                    {
                        return false;
                    }

                    await WriteImageAsync(image, destinationFile, lossless);
                    return true;
                }
            }
            catch (Exception ex)
            {
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Render.ToString(), ex.Message, "TrySaveMiddleFrameJpeg2000Async: decode failed for " + sourceName);
                return false;
            }
        }

        private static async Task WriteImageAsync(Image<Bgra32> image, StorageFile destinationFile, bool lossless)
        {
            using (var buffer = new MemoryStream())
            {
                if (lossless)
                {
                    image.Save(buffer, new PngEncoder());
                }
                else
                {
                    image.Save(buffer, new JpegEncoder { Quality = DisplayJpegQuality });
                }

                await FileIO.WriteBytesAsync(destinationFile, buffer.ToArray());
            }
        }

        /// <summary>An encapsulated PDF object: its document is rendered (all pages, one under the other) to the PNG.</summary>
        public static async Task<bool> TrySaveEncapsulatedPdfPngAsync(DicomFile dicomFile, StorageFile destinationPngFile)
        {
            var dataset = dicomFile?.Dataset;
            if (dataset == null
                || !string.Equals(dataset.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, null), EncapsulatedPdfSopClassUid, StringComparison.Ordinal)
                || !dataset.Contains(EncapsulatedDocumentTag))
            {
                return false;
            }

            byte[] pdf = dataset.GetValues<byte>(EncapsulatedDocumentTag);
            if (pdf == null || pdf.Length == 0)
            {
                return false;
            }

            using (var stream = new InMemoryRandomAccessStream())
            {
                await stream.WriteAsync(pdf.AsBuffer());
                stream.Seek(0);
                PdfDocument document = await PdfDocument.LoadFromStreamAsync(stream);
                return await TrySaveAllPdfPagesPngAsync(document, destinationPngFile, "dicom-encapsulated-pdf", dataset.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, string.Empty), dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, string.Empty));
            }
        }

        /// <summary>Renders every page of a PDF and writes them one under the other as one PNG.</summary>
        public static async Task<bool> TrySaveAllPdfPagesPngAsync(PdfDocument document, StorageFile destinationPngFile, string source, string sopInstanceUid, string studyInstanceUid)
        {
            if (document == null || document.PageCount == 0)
            {
                return false;
            }

            var pages = new List<Image<Bgra32>>();
            try
            {
                for (uint index = 0; index < document.PageCount; index++)
                {
                    using (PdfPage page = document.GetPage(index))
                    using (var pageStream = new InMemoryRandomAccessStream())
                    {
                        await page.RenderToStreamAsync(pageStream);
                        pageStream.Seek(0);
                        using (Stream managed = pageStream.AsStreamForRead())
                        {
                            pages.Add(SixLabors.ImageSharp.Image.Load<Bgra32>(managed));
                        }
                    }
                }

                int width = pages.Max(p => p.Width);
                int height = pages.Sum(p => p.Height);
                using (var sheet = new Image<Bgra32>(width, height, new Bgra32(255, 255, 255, 255)))
                {
                    int top = 0;
                    foreach (var page in pages)
                    {
                        int y = top;
                        sheet.Mutate(context => context.DrawImage(page, new Point(0, y), 1f));
                        top += page.Height;
                    }

                    await WriteImageAsync(sheet, destinationPngFile, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Render.ToString(), ex.Message,
                    "TrySaveAllPdfPagesPngAsync: source=" + source + " sopInstanceUid=" + sopInstanceUid + " studyInstanceUid=" + studyInstanceUid);
                return false;
            }
            finally
            {
                foreach (var page in pages)
                {
                    page.Dispose();
                }
            }
        }
    }
}
