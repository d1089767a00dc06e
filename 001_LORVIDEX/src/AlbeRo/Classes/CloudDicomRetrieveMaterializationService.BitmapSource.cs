/*
 * Turns a cloud image record into inputs for generated DICOM objects. It picks a downloadable HD
 * or display URL, caches that file locally, decodes it with Windows imaging, bounds its size and
 * builds an RGB pixel buffer with source metadata. It also resolves a stable virtual DICOM
 * identity for bitmap or encapsulated PDF candidates and writes a source fingerprint text file to
 * the inbox folder. The bitmap and identity paths log each rejection through
 * AppendRetrieveDiagnosticAsync under its own reason code before returning a failure result or
 * null.
 */
using CSJ2K;
using LORVIDEX.Core;
using Microsoft.Data.Sqlite;
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinBitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;

namespace AlbeRo.Classes
{
    internal sealed partial class CloudDicomRetrieveMaterializationService
    {
        /// <summary>
        /// The HD URL is preferred and the display URL is the fallback. sourceUrlKind records which
        /// one was used ("hd" or "display"), and every exit after the URL choice returns a failure
        /// or success result built by the CreateGeneratedSourceImage helpers.
        /// </summary>
        private static async Task<GeneratedDicomSourceImageResult> TryExtractGeneratedBitmapSourceAsync(AlbeRo.Entities.Img image, LocalDicomRetrieveCriteria criteria, string hdUrlState)
        {
            string sourceUrl = null;
            string sourceUrlKind = null;
            string sourceUrlState = null;
            // The second IsDownloadableCloudImageUrl call overwrites sourceUrlState. When the HD
            // URL is rejected, the state carried forward therefore comes from the display URL
            // check.
            if (IsDownloadableCloudImageUrl(image?.HdImgUrl, out sourceUrlState))
            {
                sourceUrl = image.HdImgUrl;
                sourceUrlKind = "hd";
            }
            else if (IsDownloadableCloudImageUrl(image?.ImgUrl, out sourceUrlState))
            {
                sourceUrl = image.ImgUrl;
                sourceUrlKind = "display";
            }

            // hdUrlState is used only in this message, and a null or whitespace value is reported
            // as "unknown".
            if (string.IsNullOrWhiteSpace(sourceUrl))
            {
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "generated-wrapper-source-unavailable hdUrlState=" + (string.IsNullOrWhiteSpace(hdUrlState) ? "unknown" : hdUrlState));
                return CreateGeneratedSourceImageFailure("generated-wrapper-source-unavailable", "generated-wrapper-source-unavailable hdUrlState=" + (string.IsNullOrWhiteSpace(hdUrlState) ? "unknown" : hdUrlState));
            }

            StorageFile sourceFile;
            try
            {
                // Download exceptions are caught apart from decode exceptions so the two get
                // distinct reason codes. A null file with no exception is handled below as a
                // download failure.
                sourceFile = await new ImgLoadMgr().EnsureLocalCacheFileAsync(sourceUrl).ConfigureAwait(false);
            }
            catch (Exception sourceDownloadException)
            {
                await AppendRetrieveDiagnosticAsync("error", criteria, image, "generated-wrapper-source-download-exception sourceUrlKind=" + sourceUrlKind, sourceDownloadException);
                return CreateGeneratedSourceImageFailure("generated-wrapper-source-download-exception", sourceDownloadException.Message);
            }

            if (sourceFile == null)
            {
                await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "generated-wrapper-source-download-failed sourceUrlKind=" + sourceUrlKind + " sourceUrlState=" + sourceUrlState);
                return CreateGeneratedSourceImageFailure("generated-wrapper-source-download-failed", "generated-wrapper-source-download-failed sourceUrlKind=" + sourceUrlKind + " sourceUrlState=" + sourceUrlState);
            }

            try
            {
                // Length and hash are read from the cached file before decoding and are only
                // returned on success, as source metadata.
                ulong sourceFileLength = await GetStorageFileLengthAsync(sourceFile).ConfigureAwait(false);
                string sourceContentSha256 = await TryComputeStorageFileSha256Async(sourceFile).ConfigureAwait(false);

                using (IRandomAccessStreamWithContentType sourceStream = await sourceFile.OpenReadAsync())
                {
                    BitmapDecoder decoder = await BitmapDecoder.CreateAsync(sourceStream);
                    // Oriented dimensions match the buffer requested below with
                    // RespectExifOrientation. For example, a 4000x3000 image whose EXIF tag
                    // rotates it by 90 degrees gives 3000 columns and 4000 rows.
                    uint columns = decoder.OrientedPixelWidth;
                    uint rows = decoder.OrientedPixelHeight;
                    // DICOM Rows and Columns are 16-bit unsigned values, so each must lie in
                    // 1..65535. This also lets the checked ushort casts in the success result go
                    // through.
                    if (columns == 0u || rows == 0u || columns > ushort.MaxValue || rows > ushort.MaxValue)
                    {
                        await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "generated-wrapper-invalid-dimensions rows=" + rows.ToString() + " columns=" + columns.ToString());
                        return CreateGeneratedSourceImageFailure("generated-wrapper-invalid-dimensions", "generated-wrapper-invalid-dimensions rows=" + rows.ToString() + " columns=" + columns.ToString());
                    }

                    // With each side at most 65535 the ulong product cannot overflow. The
                    // 83886080-byte cap is 80 MiB of RGB, so 4096x4096x3 = 50331648 passes while
                    // 6000x5000x3 = 90000000 is rejected before any pixels are decoded.
                    ulong rgbByteCount = (ulong)rows * columns * 3ul;
                    if (rgbByteCount == 0ul || rgbByteCount > 83886080ul)
                    {
                        await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "generated-wrapper-pixel-buffer-too-large bytes=" + rgbByteCount.ToString());
                        return CreateGeneratedSourceImageFailure("generated-wrapper-pixel-buffer-too-large", "generated-wrapper-pixel-buffer-too-large bytes=" + rgbByteCount.ToString());
                    }

                    // Pixels come out as 4-byte BGRA with alpha ignored, no scaling or cropping
                    // (empty transform) and no color management. They are then repacked as 3-byte
                    // RGB.
                    PixelDataProvider pixelDataProvider = await decoder.GetPixelDataAsync(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Ignore,
                        new BitmapTransform(),
                        ExifOrientationMode.RespectExifOrientation,
                        ColorManagementMode.DoNotColorManage);

                    // The checked int casts cannot fail after the 65535 bound above. A null result
                    // from ConvertBgraToRgb is treated as a malformed buffer rather than an
                    // exception.
                    byte[] rgbPixels = ConvertBgraToRgb(pixelDataProvider.DetachPixelData(), checked((int)rows), checked((int)columns));
                    if (rgbPixels == null)
                    {
                        await AppendRetrieveDiagnosticAsync("unavailable", criteria, image, "generated-wrapper-pixel-buffer-invalid");
                        return CreateGeneratedSourceImageFailure("generated-wrapper-pixel-buffer-invalid", "generated-wrapper-pixel-buffer-invalid");
                    }

                    // A missing file type is recorded as "(none)" whenever NormalizeText yields
                    // null.
                    return CreateGeneratedSourceImageSuccess(new GeneratedDicomSourceImage
                    {
                        Rows = checked((ushort)rows),
                        Columns = checked((ushort)columns),
                        RgbPixels = rgbPixels,
                        SourceUrlKind = sourceUrlKind,
                        SourceUrlState = sourceUrlState,
                        SourceFileType = NormalizeText(sourceFile.FileType) ?? "(none)",
                        SourceFileLength = sourceFileLength,
                        SourceContentSha256 = sourceContentSha256
                    });
                }
            }
            catch (Exception generatedDecodeException)
            {
                // sourceFile is non-null here because the null case returned before this try
                // block.
                await AppendRetrieveDiagnosticAsync("error", criteria, image, "generated-wrapper-decode-exception sourceUrlKind=" + sourceUrlKind + " sourceFileType=" + NormalizeText(sourceFile.FileType), generatedDecodeException);
                return CreateGeneratedSourceImageFailure("generated-wrapper-decode-exception", generatedDecodeException.Message);
            }
        }

        /// <summary>
        /// Maps the export identity service's answer onto a CloudImageDicomIdentity. The flags are
        /// tested in a fixed order (generated bitmap, encapsulated PDF, deferred PDF), so the first
        /// one set decides the outcome. Only the first two return an identity; every other case
        /// logs a diagnostic and returns null.
        /// </summary>
        private static async Task<CloudImageDicomIdentity> TryResolveVirtualDicomIdentityAsync(AlbeRo.Entities.Patient patient, AlbeRo.Entities.Img image, LocalDicomRetrieveCriteria criteria)
        {
            VirtualDicomExportIdentity identity = VirtualDicomExportIdentityService.Instance.Resolve(patient, image);
            if (identity.IsGeneratedBitmapCandidate)
            {
                await AppendRetrieveDiagnosticAsync(
                    "virtual-generated-identity",
                    criteria,
                    image,
                    "studyInstanceUid=" + identity.StudyInstanceUid +
                    " seriesInstanceUid=" + identity.SeriesInstanceUid +
                    " sopInstanceUid=" + identity.SopInstanceUid +
                    " sopClassUid=" + identity.SopClassUid +
                    " detail=stable-native-bitmap-identity");
                return new CloudImageDicomIdentity
                {
                    StudyInstanceUid = identity.StudyInstanceUid,
                    SeriesInstanceUid = identity.SeriesInstanceUid,
                    SopInstanceUid = identity.SopInstanceUid,
                    SopClassUid = identity.SopClassUid,
                    IsVirtualGenerated = true
                };
            }

            if (identity.IsEncapsulatedPdfCandidate)
            {
                await AppendRetrieveDiagnosticAsync(
                    "virtual-encapsulated-pdf-identity",
                    criteria,
                    image,
                    "studyInstanceUid=" + identity.StudyInstanceUid +
                    " seriesInstanceUid=" + identity.SeriesInstanceUid +
                    " sopInstanceUid=" + identity.SopInstanceUid +
                    " sopClassUid=" + identity.SopClassUid +
                    " detail=stable-native-pdf-identity");
                return new CloudImageDicomIdentity
                {
                    StudyInstanceUid = identity.StudyInstanceUid,
                    SeriesInstanceUid = identity.SeriesInstanceUid,
                    SopInstanceUid = identity.SopInstanceUid,
                    SopClassUid = identity.SopClassUid,
                    IsVirtualEncapsulatedPdf = true
                };
            }

            // A deferred PDF returns null just like an unsupported file, and callers can tell the
            // two apart only by the diagnostic kind logged here.
            if (identity.IsPdfDeferred)
            {
                await AppendRetrieveDiagnosticAsync(
                    "virtual-pdf-deferred",
                    criteria,
                    image,
                    "studyInstanceUid=" + identity.StudyInstanceUid +
                    " seriesInstanceUid=" + identity.SeriesInstanceUid +
                    " sopInstanceUid=" + identity.SopInstanceUid +
                    " sopClassUid=" + identity.SopClassUid +
                    " detail=encapsulated-pdf-storage-not-implemented");
                return null;
            }

            // The reported file type falls back from the identity to the image and then to
            // "(none)". A missing unsupported reason is logged as "not-eligible".
            await AppendRetrieveDiagnosticAsync(
                "virtual-native-unsupported",
                criteria,
                image,
                "fileType=" +
                (NormalizeText(identity.FileType) ?? NormalizeText(image?.FileType) ?? "(none)") +
                " detail=" + (NormalizeText(identity.UnsupportedReason) ?? "not-eligible"));
            return null;
        }

        /// <summary>
        /// Writes a fingerprint text file, named from image.Id, into App.aImgInboxFolder and
        /// replaces any earlier file of that name. Every exception is swallowed, including one from
        /// a null image, so a failed write never reaches the caller.
        /// </summary>
        private static async Task AppendGeneratedDicomSourceFingerprintAsync(AlbeRo.Entities.Img image, ulong sourceFileLength)
        {
            try
            {
                StorageFile diagnosticFile = await App.aImgInboxFolder.CreateFileAsync(BuildGeneratedDicomSourceFingerprintFileName(image.Id), CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(diagnosticFile, BuildGeneratedDicomSourceFingerprint(image, sourceFileLength));
            }
            catch
            {
            }
        }
    }
}
