using System;
using System.IO;
using System.Threading.Tasks;
using AlbeRo.Entities;
using BitMiracle.LibTiff.Classic;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>A cloud TIFF decoded to one 8-bit RGB frame, for wrapping as a DICOM image.</summary>
    internal sealed class GeneratedDicomTiffSourceImage
    {
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public byte[] RgbPixels { get; set; }
        public string PhotometricInterpretation { get; set; }

        /// <summary>Bytes of the uncompressed frame written (rows × columns × 3).</summary>
        public int EncodedFrameLength { get; set; }

        /// <summary>True when the TIFF named no photometric interpretation and RGB was assumed.</summary>
        public bool ImplicitMetadataApplied { get; set; }
        public string SourceSeriesInstanceUid { get; set; }
        public string SourceSopInstanceUid { get; set; }
        public long SourceTiffFileLength { get; set; }
        public string SourceDocumentUrlKind { get; set; }
        public string SourceUrlState { get; set; }
        public string SourceContentSha256 { get; set; }
    }

    internal sealed class GeneratedDicomTiffSourceImageResult
    {
        public GeneratedDicomTiffSourceImage Source { get; set; }
        public string FailureCode { get; set; }
        public string FailureDetail { get; set; }
    }

    /// <summary>The TIFF path of the cloud materialisation: read the cloud TIFF, wrap its pixels, check what was written.</summary>
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        private const int MaxTiffPixels = 100000000;

        private static async Task<GeneratedDicomTiffSourceImageResult> TryLoadTiffSourceImageAsync(Img image, LocalDicomRetrieveCriteria criteria, string hdUrlState)
        {
            if (!IsDownloadableCloudImageUrl(image?.HdImgUrl, out string sourceUrlState))
            {
                return new GeneratedDicomTiffSourceImageResult { FailureCode = "tiff-source-unavailable", FailureDetail = "tiff-source-unavailable hdUrlState=" + hdUrlState };
            }

            StorageFile sourceFile = await TryDownloadCloudBackedLocalCacheFileAsync(image, criteria, hdUrlState).ConfigureAwait(false);
            if (sourceFile == null)
            {
                return new GeneratedDicomTiffSourceImageResult { FailureCode = "tiff-source-download-failed", FailureDetail = "tiff-source-download-failed sourceUrlState=" + sourceUrlState };
            }

            byte[] tiffBytes = await ReadStorageFileBytesAsync(sourceFile).ConfigureAwait(false);
            using (var stream = new MemoryStream(tiffBytes))
            using (Tiff tiff = Tiff.ClientOpen("cloud-tiff", "r", stream, new TiffStream()))
            {
                if (tiff == null)
                {
                    return new GeneratedDicomTiffSourceImageResult { FailureCode = "tiff-source-invalid", FailureDetail = "tiff-source-invalid bytes=" + tiffBytes.Length };
                }

                int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                if (width <= 0 || height <= 0 || width > ushort.MaxValue || height > ushort.MaxValue || (long)width * height > MaxTiffPixels)
                {
                    return new GeneratedDicomTiffSourceImageResult { FailureCode = "tiff-invalid-dimensions", FailureDetail = "tiff-invalid-dimensions size=" + width + "x" + height };
                }

                int[] raster = new int[width * height];
                if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                {
                    return new GeneratedDicomTiffSourceImageResult { FailureCode = "tiff-decode-failed", FailureDetail = "tiff-decode-failed size=" + width + "x" + height };
                }

                var rgb = new byte[raster.Length * 3];
                for (int i = 0; i < raster.Length; i++)
                {
                    rgb[i * 3] = (byte)Tiff.GetR(raster[i]);
                    rgb[i * 3 + 1] = (byte)Tiff.GetG(raster[i]);
                    rgb[i * 3 + 2] = (byte)Tiff.GetB(raster[i]);
                }

                return new GeneratedDicomTiffSourceImageResult
                {
                    Source = new GeneratedDicomTiffSourceImage
                    {
                        PixelWidth = width,
                        PixelHeight = height,
                        RgbPixels = rgb,
                        PhotometricInterpretation = FellowOakDicom.Imaging.PhotometricInterpretation.Rgb.Value,
                        EncodedFrameLength = rgb.Length,
                        ImplicitMetadataApplied = tiff.GetField(TiffTag.PHOTOMETRIC) == null,
                        SourceTiffFileLength = tiffBytes.LongLength,
                        SourceDocumentUrlKind = "hd",
                        SourceUrlState = sourceUrlState,
                        SourceContentSha256 = ComputeSha256Hex(tiffBytes)
                    }
                };
            }
        }

        /// <summary>The TIFF's pixels in the generated wrapper's dataset (BuildGeneratedDicomDataset).</summary>
        private static DicomDataset BuildTiffDicomDataset(Patient patient, Img image, CloudImageDicomIdentity identity, GeneratedDicomTiffSourceImage source)
        {
            return BuildGeneratedDicomDataset(patient, image, identity, new GeneratedDicomSourceImage
            {
                Rows = checked((ushort)source.PixelHeight),
                Columns = checked((ushort)source.PixelWidth),
                RgbPixels = source.RgbPixels,
                SourceUrlKind = source.SourceDocumentUrlKind,
                SourceUrlState = source.SourceUrlState,
                SourceFileType = "TIFF",
                SourceFileLength = (ulong)source.SourceTiffFileLength,
                SourceBytesRead = (ulong)source.SourceTiffFileLength,
                SourceContentSha256 = source.SourceContentSha256,
                SourceKind = "tiff"
            });
        }

        /// <summary>The written file holds one frame of the expected size.</summary>
        private static bool TiffPayloadLooksValid(string path, int encodedFrameLength)
        {
            try
            {
                DicomPixelData pixelData = DicomPixelData.Create(DicomFile.Open(path).Dataset);
                return pixelData.NumberOfFrames == 1 && pixelData.GetFrame(0).Size == encodedFrameLength;
            }
            catch
            {
                return false;
            }
        }
    }
}
