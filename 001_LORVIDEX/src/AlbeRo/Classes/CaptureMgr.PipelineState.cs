/*
 * Provides image and payload helpers for the capture pipeline, plus the process-wide static state
 * that the rest of the partial class shares. The diagnostic builders read only file metadata and
 * turn any failure inside their try blocks into formatted text, so a logging call does not abort
 * its caller. The image helpers decode with the Windows imaging API and re-encode the pixels.
 * Cropping writes back into the same file, while rescaling and thumbnailing write into a second
 * file. Payload handling reads a file's bytes, finds an embedded base64 archive, writes it to the
 * import folder, extracts it and deletes the extracted file afterward. Most string-keyed
 * collections below compare keys case-insensitively.
 */
using AlbeRo.Entities;
using Windows.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Graphics.Imaging;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using Windows.Storage.Streams;
using LORVIDEX;
using AlbeRo.Classes;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Returns one line in the form "label: fingerprint, size=N bytes, lastWriteUtc=ISO-time".
        /// If metadata cannot be read, it returns the same label and fingerprint followed by the
        /// exception type, the HRESULT and a message.
        /// </summary>
        private static async Task<string> BuildStorageFileDiagnosticAsync(string label, StorageFile file)
        {
            try
            {
                BasicProperties props = await file.GetBasicPropertiesAsync();
                // A null properties object is reported as size 0 rather than treated as an error.
                ulong fileSize = props != null ? props.Size : 0;
                // Without properties, the file's creation time stands in for the last write time,
                // so the timestamp field is always filled.
                DateTimeOffset lastWriteUtc = props != null ? props.DateModified.ToUniversalTime() : file.DateCreated.ToUniversalTime();
                // The "o" format is the round-trip ISO 8601 form, so log lines sort and parse
                // consistently.
                return string.Format("{0}: {1}, size={2} bytes, lastWriteUtc={3}",
                    label,
                    PayloadDiagnostics.Fingerprint(file.Name, file.Path),
                    fileSize,
                    lastWriteUtc.ToString("o"));
            }
            catch (Exception ex)
            {
                string exceptionType;
                int hResult;
                string message;
                PayloadDiagnostics.DescribeException(ex, out exceptionType, out hResult, out message);

                // X8 prints the HRESULT as eight hex digits. For example, an hResult of -1 prints
                // as 0xFFFFFFFF. The message is cut to 192 characters so one log line stays
                // bounded.
                return string.Format("{0}: {1}, metadata unavailable exceptionType={2} hresult=0x{3:X8} message={4}",
                    label,
                    PayloadDiagnostics.Fingerprint(file.Name, file.Path),
                    exceptionType,
                    hResult,
                    PayloadDiagnostics.Truncate(message, 192));
            }
        }

        /// <summary>
        /// Read-only metadata probe for one working-folder file. It never opens a
        /// stream, so it cannot move or delete the file and cannot disturb the
        /// watcher's own access. Distinguishes "reachable" from "exists but has
        /// no size yet", which is the state an in-progress vendor write leaves.
        /// </summary>
        private static async Task<string> BuildFileAvailabilityDiagnosticAsync(StorageFile file)
        {
            try
            {
                // Only the basic properties are requested, which matches the read-only promise in
                // the summary.
                BasicProperties props = await file.GetBasicPropertiesAsync();
                ulong fileSize = props != null ? props.Size : 0;
                return string.Format("{0}; size={1} bytes status={2}",
                    PayloadDiagnostics.Fingerprint(file.Name, file.Path),
                    fileSize,
                    fileSize == 0UL ? "zero-byte-or-unsettled" : "apparently-settled");
            }
            catch (Exception ex)
            {
                string exceptionType;
                int hResult;
                // Uses the ingest-specific error description rather than
                // PayloadDiagnostics.DescribeException, and this line prints only the type and the
                // raw message.
                DescribeIngestFileAccessError(ex, out exceptionType, out hResult);

                return string.Format("{0}; metadata unavailable exceptionType={1} message={2}",
                    PayloadDiagnostics.Fingerprint(file.Name, file.Path),
                    exceptionType,
                    PayloadDiagnostics.Truncate(ex.Message, 192));
            }
        }

        /// <summary>
        /// Looks up a named sidecar in the watch folder. A missing sidecar gives "type;
        /// fingerprint" with "&lt;working-root&gt;" in place of a path and no size field. A present
        /// sidecar is described by BuildStorageFileDiagnosticAsync, with the sidecar type as the
        /// label.
        /// </summary>
        private static async Task<string> BuildExpectedSidecarFileDiagnosticAsync(string sidecarType, string sidecarName)
        {
            try
            {
                // TryGetItemAsync returns null for a missing item. The "as StorageFile" cast also
                // turns a folder with that name into null, so a folder is reported as absent.
                StorageFile sidecarFile = await ConfigService.WatchFolder.TryGetItemAsync(sidecarName) as StorageFile;
                if (sidecarFile == null)
                {
                    return string.Format("{0}; {1}", sidecarType, PayloadDiagnostics.Fingerprint(sidecarName, "<working-root>"));
                }

                return await BuildStorageFileDiagnosticAsync(sidecarType, sidecarFile);
            }
            catch (Exception ex)
            {
                string exceptionType;
                int hResult;
                string message;
                PayloadDiagnostics.DescribeException(ex, out exceptionType, out hResult, out message);

                return string.Format("{0}; {1}; lookup unavailable exceptionType={2} hresult=0x{3:X8} message={4}",
                    sidecarType,
                    PayloadDiagnostics.Fingerprint(sidecarName, "<working-root>"),
                    exceptionType,
                    hResult,
                    PayloadDiagnostics.Truncate(ex.Message, 192));
            }
        }

        /// <summary>
        /// Joins the keys in sorted order so the same set always prints the same way. For example,
        /// keys "b" and "a" give "a,b". A null or empty dictionary gives "(none)".
        /// </summary>
        private static string FormatDictionaryKeys(Dictionary<string, string> values)
        {
            if (values == null || values.Count == 0)
            {
                return "(none)";
            }

            return string.Join(",", values.Keys.OrderBy(x => x));
        }

        /// <summary>
        /// Prints at most the first five pages, ordered by page number, as "pageN:keys" joined by
        /// semicolons. For example, page 2 with key "x" and page 1 with no keys give
        /// "page1:(none);page2:x".
        /// </summary>
        private static string FormatExtractedDataKeys(Dictionary<int, Dictionary<string, string>> extractedData)
        {
            if (extractedData == null || extractedData.Count == 0)
            {
                return "(none)";
            }

            return string.Join(";", extractedData.OrderBy(x => x.Key)
                .Take(5)
                .Select(x => string.Format("page{0}:{1}", x.Key, FormatDictionaryKeys(x.Value))));
        }

        /// <summary>
        /// Crops the image in place: it reads the rectangle starting at (pixelsToCropX,
        /// pixelsToCropY) with size croppedWidth × croppedHeight, then re-encodes it over the same
        /// file with the source codec. Callers must pass non-negative values that lie inside the
        /// image, because the uint casts do not check the sign.
        /// </summary>
        private static async Task CropImageFileAsync(
            StorageFile fullSizeImageFile,
            int pixelsToCropX,
            int pixelsToCropY,
            int croppedWidth,
            int croppedHeight)
        {
            IRandomAccessStream inputStream = await fullSizeImageFile.OpenAsync(FileAccessMode.Read);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(inputStream);

            BitmapBounds bounds = new BitmapBounds();
            bounds.Width = (uint)croppedWidth;
            bounds.Height = (uint)croppedHeight;
            bounds.X = (uint)pixelsToCropX;
            bounds.Y = (uint)pixelsToCropY;

            // EXIF orientation is ignored, so the bounds are in stored pixel coordinates, not in
            // the rotated view. The source pixel format and alpha mode are kept, so the encoder
            // receives data in the layout it expects.
            PixelDataProvider pixelProvider = await decoder.GetPixelDataAsync(
                decoder.BitmapPixelFormat,
                decoder.BitmapAlphaMode,
                new BitmapTransform() { Bounds = bounds },
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            // The second stream, opened for writing, targets the same file. The pixel data has
            // already been fetched by this point, so reading finishes before any byte is
            // overwritten.
            IRandomAccessStream raStream = await fullSizeImageFile.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(decoder.DecoderInformation.CodecId, raStream);
            encoder.SetPixelData(
                decoder.BitmapPixelFormat,
                decoder.BitmapAlphaMode,
                (uint)croppedWidth,
                (uint)croppedHeight,
                decoder.DpiX,
                decoder.DpiY,
                pixelProvider.DetachPixelData());
            // Both streams are released only after the flush, which is when the encoded bytes are
            // actually written.
            try
            {
                await encoder.FlushAsync();
            }
            finally
            {
                if (raStream != null)
                {
                    raStream.Dispose();
                }
                if (inputStream != null)
                {
                    inputStream.Dispose();
                }
            }
        }

        /// <summary>
        /// When originalFile is given, the thumbnail is shaped from the full-size image, using a
        /// width stretch taken from the original's proportions. Otherwise the image is first scaled
        /// down to 75 pixels wide in a temporary export file and shaped with a stretch of 1.0.
        /// </summary>
        private static async Task CreateThumbnail(
            Img img,
            StorageFile fullSizeImageFile,
            StorageFile thumbnailFile,
            StorageFile originalFile)
        {
            // Access is granted on the thumbnail target before either branch writes to it.
            AlbeRo.Classes.FileSecurityService.Grant(thumbnailFile);


            if (originalFile != null)
            {
                double widthStretch = await ReadThumbnailWidthStretchAsync(originalFile);
                await CreateShapedThumbnailAsync(fullSizeImageFile, thumbnailFile, widthStretch);
            }
            else
            {
                StorageFolder exportFolder = await ConfigService.GetExportFolder();
                // Keep the system thumbnail in export so the target file can be
                // shaped afterward. The supplied work copy may be the final
                // source file in its destination folder.
                StorageFile scaledFile = FilesNaming.TempExportFile(exportFolder, ".png");
                try
                {
                    // The temporary file also needs access granted before RescaleImage opens it
                    // for writing.
                    AlbeRo.Classes.FileSecurityService.Grant(scaledFile);
                    StorageFile scaledFile2 = await CaptureMgr.RescaleImage(fullSizeImageFile, scaledFile, 75, -1);
                    // Clearing scaledFile marks the rescale as successful, so the cleanup below
                    // runs only when RescaleImage threw.
                    scaledFile = null;
                    await CaptureMgr.CreateShapedThumbnailAsync(scaledFile2, thumbnailFile, 1.0);
                }
                finally
                {
                    if (scaledFile != null)
                    {
                        // The leftover is looked up again by name and deleted quietly. Any error
                        // here is swallowed, so cleanup cannot replace the exception that caused
                        // it.
                        try
                        {
                            StorageFile leftoverScaledFile = await exportFolder.TryGetItemAsync(scaledFile.Name) as StorageFile;
                            if (leftoverScaledFile != null)
                            {
                                await CsjExport.DeleteIfExistsQuietlyAsync(leftoverScaledFile);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Computes (width / height) / 1.5 from the oriented dimensions, so rotation is taken into
        /// account. For example, 3000×2000 gives 1.0 and 2000×2000 gives about 0.667. A zero
        /// dimension is replaced by 1 to avoid dividing by zero.
        /// </summary>
        private static async Task<double> ReadThumbnailWidthStretchAsync(StorageFile originalFile)
        {
            double result;
            using (IRandomAccessStream stream = await originalFile.OpenAsync(FileAccessMode.Read))
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                double width = (decoder.OrientedPixelWidth <= 0) ? 1.0 : decoder.OrientedPixelWidth;
                double height = (decoder.OrientedPixelHeight <= 0) ? 1.0 : decoder.OrientedPixelHeight;
                result = (width / height) / 1.5;
            }
            return result;
        }

        /// <summary>
        /// Scales the source to toWidth pixels wide, derives the height from the source's
        /// width-to-height ratio, and always encodes the result as JPEG into resizedImageFile,
        /// which it returns. For example, a 4000×3000 source at toWidth 75 has a ratio of 1.333,
        /// giving a height of (int)56.25 = 56.
        /// </summary>
        private static async Task<StorageFile> RescaleImage(
            StorageFile sourceFile,
            StorageFile resizedImageFile,
            int toWidth,
            int toHeight)
        {
            IRandomAccessStream sourceStream = await sourceFile.OpenAsync(FileAccessMode.Read);

            BitmapDecoder sourceDecoder = await BitmapDecoder.CreateAsync(sourceStream);
            double aspectRatio = (double)sourceDecoder.PixelWidth / sourceDecoder.PixelHeight;

            int scaledHeight = (int)(toWidth / aspectRatio);

            IRandomAccessStream resizedImageStream = await resizedImageFile.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, resizedImageStream);

            Guid decoderId = sourceDecoder.DecoderInformation.CodecId;
            // GIF, PNG and TIFF sources use nearest-neighbour interpolation. All other codecs use
            // Fant interpolation.
            if (decoderId == BitmapDecoder.GifDecoderId || decoderId == BitmapDecoder.PngDecoderId || decoderId == BitmapDecoder.TiffDecoderId)
            {
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.NearestNeighbor;
            }
            else
            {
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            }

            encoder.BitmapTransform.ScaledWidth = (uint)toWidth;
            encoder.BitmapTransform.ScaledHeight = (uint)scaledHeight;

            // The decoder already produces pixels at the target size, in Rgba8 premultiplied
            // format, with EXIF orientation applied. These match the format and dimensions passed
            // to SetPixelData.
            PixelDataProvider pixelDataResult = await sourceDecoder.GetPixelDataAsync(
                BitmapPixelFormat.Rgba8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform() { ScaledWidth = encoder.BitmapTransform.ScaledWidth, ScaledHeight = encoder.BitmapTransform.ScaledHeight },
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);

            encoder.SetPixelData(
                BitmapPixelFormat.Rgba8,
                BitmapAlphaMode.Premultiplied,
                encoder.BitmapTransform.ScaledWidth,
                encoder.BitmapTransform.ScaledHeight,
                sourceDecoder.DpiX,
                sourceDecoder.DpiY,
                pixelDataResult.DetachPixelData());

            // Both streams are disposed only after the flush has completed or failed, so the
            // returned file holds the finished encoding.
            try
            {
                await encoder.FlushAsync();
                return resizedImageFile;
            }
            finally
            {
                if (resizedImageStream != null)
                {
                    resizedImageStream.Dispose();
                }
                if (sourceStream != null)
                {
                    sourceStream.Dispose();
                }
            }
        }

        public static async Task<Img> CopyImageEntityAsync(Img oldImg, StorageFile newImageFile)
        {
            return null;
        }

        /// <summary>
        /// Extracts an archive embedded as base64 text in the file, writes it to the import folder,
        /// unpacks it, and checks that the single extracted file deserializes as a PrintEnvelope.
        /// The extracted file is always deleted afterward.
        /// </summary>
        private static async Task ProcessPrnSendFile(StorageFile sourcePrnFile)
        {
            byte[] prnBytes = await CaptureMgr.GetBtyesFromFile(sourcePrnFile);
            // ASCII decoding turns each byte above 127 into '?', so a mostly binary file still
            // yields searchable text of the same length.
            string prnContent = Encoding.ASCII.GetString(prnBytes);
            if (!string.IsNullOrEmpty(prnContent))
            {
                // The search finds the first occurrence of the marker and ignores case. Everything
                // from the marker to the end of the file is treated as base64.
                int marker = prnContent.IndexOf("UEsDB", StringComparison.OrdinalIgnoreCase);
                if (marker >= 0)
                {
                    string zipData = prnContent.Substring(marker, prnContent.Length - marker);
                    // Pads with '=' to a multiple of four characters, which
                    // Convert.FromBase64String requires. For example, a tail of 10 characters
                    // gains two '=' signs and becomes 12. Any other non-base64 character in the
                    // tail makes the conversion throw FormatException, and that exception
                    // propagates from this method.
                    while (zipData.Length % 4 != 0)
                    {
                        zipData += "=";
                    }

                    byte[] zipBytes = Convert.FromBase64String(zipData);
                    StorageFolder importFolder = await StorageFolder.GetFolderFromPathAsync(ConfigService.GetImportFolder());
                    // GenerateUniqueName keeps repeated payloads from overwriting an earlier
                    // archive in the import folder.
                    StorageFile zipFile = await importFolder.CreateFileAsync("OptosSend.GX.zip", CreationCollisionOption.GenerateUniqueName);
                    using (MemoryStream zipMemStream = new MemoryStream(zipBytes))
                    {
                        using (Stream zipStream = await zipFile.OpenStreamForWriteAsync())
                        {
                            // Rewinding is needed because the MemoryStream constructor leaves the
                            // position at 0 only by default. Resetting it makes the copy start at
                            // the first byte regardless.
                            zipMemStream.Position = 0L;
                            await zipMemStream.CopyToAsync(zipStream);
                        }
                    }

                    StorageFile unzippedFile = await CsjExport.ExtractZipToImportFolder(zipFile);
                    try
                    {
                        if (unzippedFile == null)
                        {
                            return;
                        }

                        // The extracted file is read as text. An empty result is deleted right
                        // away, and the finally block then repeats the quiet delete without harm.
                        string extractedJsonContent = await FileIO.ReadTextAsync(unzippedFile);
                        if (string.IsNullOrEmpty(extractedJsonContent))
                        {
                            await CsjExport.DeleteIfExistsQuietlyAsync(unzippedFile);
                            return;
                        }

                        // The result is discarded, so the only effect of this call is that
                        // malformed JSON raises an exception. The finally block still removes the
                        // extracted file.
                        _ = JsonConvert.DeserializeObject<PrintEnvelope>(extractedJsonContent);
                    }
                    finally
                    {
                        if (unzippedFile != null)
                        {
                            await CsjExport.DeleteIfExistsQuietlyAsync(unzippedFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Type detection uses the name from ResolveOriginalFileNameAsync, while the extension test
        /// uses the working file's own FileType. Only an unrecognised name on a file with no
        /// extension reaches the embedded-archive path. A file with an unrecognised extension
        /// returns at once.
        /// </summary>
        private static async Task ProcessPayloadFile(StorageFile sourceFile, bool isPRN)
        {
            string detectionSourceName = await ResolveOriginalFileNameAsync(sourceFile);
            FileExtensionDetection detection = FileExtensionDetector.DetectFromFileName(detectionSourceName);
            if (!detection.IsKnown && !string.IsNullOrEmpty(sourceFile.FileType))
            {
                return;
            }

            if (detection.IsUnknown && string.IsNullOrEmpty(sourceFile.FileType))
            {
                await ProcessPrnSendFile(sourceFile);
            }
        }

        private static async Task ReadPrnBytes(byte[] workingBytes)
        {
        }

        /// <summary>
        /// Loads the whole file into memory in one read. An empty file yields a zero-length array,
        /// which the payload path then skips as empty text.
        /// </summary>
        private static async Task<byte[]> GetBtyesFromFile(StorageFile storageFile)
        {
            byte[] inputBytes;
            using (IRandomAccessStreamWithContentType inputStream = await storageFile.OpenReadAsync())
            {
                using (DataReader dataReader = new DataReader(inputStream))
                {
                    // The stream size is cast to uint for LoadAsync, so files are assumed to be
                    // smaller than 4 GiB.
                    await dataReader.LoadAsync((uint)inputStream.Size);
                    inputBytes = new byte[inputStream.Size];
                    dataReader.ReadBytes(inputBytes);
                }
            }
            return inputBytes;
        }

        private static string mTempFileNameRoot = string.Empty;

        /// <summary>
        /// Read during type initialization, so ApplicationData.Current must be available the first
        /// time any CaptureMgr member is touched.
        /// </summary>
        private static ApplicationDataContainer mAppSettings = ApplicationData.Current.LocalSettings;

        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so paths or names that differ only in letter
        /// case share one entry. The same holds for the case-insensitive maps and sets that follow.
        /// </summary>
        private static readonly Dictionary<string, string> workingFilesOrigins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> workingFilesOriginalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object sWorkingFileOriginLock = new object();

        private static readonly Dictionary<string, DateTimeOffset> workingFilesFirstSeenAtUtc = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        private static readonly InboxArrivalMarks sInboxArrivalMarks = new InboxArrivalMarks();

        private static readonly object sCStoreReceivedWorkingDicomLock = new object();

        private static readonly HashSet<string> sCStoreReceivedWorkingDicomKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> sCStoreSourceKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object sSaveClaimsLock = new object();

        /// <summary>
        /// Holds at most one SaveClaim per image Guid, recording since when the claim has been held
        /// and its token.
        /// </summary>
        private static readonly Dictionary<Guid, SaveClaim> sSaveClaims = new Dictionary<Guid, SaveClaim>();

        private static readonly TimeSpan SaveClaimExpiry = TimeSpan.FromMinutes(30.0);

        private static readonly object sSerPublicationFailedLock = new object();

        private static readonly Dictionary<string, DateTimeOffset> sSerPublicationFailedLastReport = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        private static readonly UnsentImageRetryPolicy sUnsentImageRetry = new UnsentImageRetryPolicy();

        private static readonly TimeSpan CapturePipelineDiagnosticThrottle = TimeSpan.FromMinutes(5.0);

        private static readonly TimeSpan CapturePipelineSlackThrottle = TimeSpan.FromMinutes(15.0);

        private static readonly object sCapturePipelineSlackLock = new object();

        private static readonly Dictionary<string, DateTimeOffset> sLastCapturePipelineSlackAlertAt = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stage names are matched ignoring case, so "Watch-Self-Heal" matches the entry
        /// "watch-self-heal".
        /// </summary>
        private static readonly HashSet<string> CapturePipelineSlackAlertStages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "watch-folder-start-process-exception",
            "watch-preprocess-unhandled",
            "watch-self-heal",
            "process-working-folder-event-exception",
            "incoming-file-open-timeout",
            "watch-to-working-copy-failed",
            "watch-delete-failed",
            "working-folder-missing",
            "source-image-unavailable",
            "dicom-invalid-deleted",
            "dicom-extraction-failed",
            "fallback-autosave-failed",
            "optos-local-database-unreadable",
            "optos-local-database-not-recognized",
            "optos-local-copy-failed",
            "imagenet5-database-unreachable",
            "imagenet5-login-failed",
            "imagenet5-copy-failed",
            "heyex-copy-failed",
            "cellchek-database-unreadable",
            "cellchek-copy-failed",
            "eyesuite-database-list-failed",
            "eyesuite-copy-failed",
            "keratograph-database-unreadable",
            "keratograph-copy-failed"
        };

        /// <summary>
        /// DateTimeOffset.MinValue is earlier than any real timestamp, so the time elapsed since it
        /// exceeds any throttle interval. The same starting value is used by the other "last"
        /// timestamps below.
        /// </summary>
        private static DateTimeOffset sLastBackgroundUploadGateDiagnosticAt = DateTimeOffset.MinValue;

        private static DateTimeOffset sLastWorkerBusyDiagnosticAt = DateTimeOffset.MinValue;

        private static readonly WorkingPassGate sWorkingPassGate = new WorkingPassGate();

        private static DateTimeOffset sLastWatchSelfHealAttemptUtc = DateTimeOffset.MinValue;

        private static readonly TimeSpan WatchSelfHealMinInterval = TimeSpan.FromMinutes(2.0);

        private static readonly TimeSpan WatchSelfHealAgedWorkingFileAge = TimeSpan.FromMinutes(5.0);

        private static readonly TimeSpan WorkingPassGateStuckCeiling = TimeSpan.FromMinutes(20.0);

        public static double presetEye = 1.0;

        /// <summary>
        /// Has no initializer, so this field and processingWaitEvent stay null until they are
        /// assigned.
        /// </summary>
        private static AutoResetEvent workingWatcherChanged;

        private static StorageFileQueryResult newFileQuery = null;

        private static StorageFileQueryResult workingFileQuery = null;

        private static bool isWatcherWorking = false;

        private static AutoResetEvent processingWaitEvent;

        private static readonly InboxCopyLedger sInboxCopyLedger = new InboxCopyLedger();

        private static readonly InboxRetryBook sInboxRetryBook = new InboxRetryBook();

        private static readonly InboxRoundLock sInboxRoundLock = new InboxRoundLock(TimeSpan.FromMinutes(30.0));

        private static readonly InboxRoundLock sInboxSweepLock = new InboxRoundLock(TimeSpan.FromMinutes(10.0));

        private static readonly DiskFullBackoff sInboxDiskFullBackoff = new DiskFullBackoff();

        private static readonly object sInboxDiskFullLock = new object();

        private static readonly TimeSpan InboxSettleRelistInterval = TimeSpan.FromSeconds(5.0);

        private static readonly TimeSpan InboxRoundRelistWindow = TimeSpan.FromMinutes(10.0);

        private static readonly TimeSpan InboxEventCoalesce = TimeSpan.FromSeconds(1.0);

        private static readonly TimeSpan InboxPassStartSpacing = TimeSpan.FromSeconds(2.0);

        /// <summary>
        /// Starts when the type is initialized, so its elapsed time measures from the first use of
        /// CaptureMgr and is unaffected by changes to the system clock.
        /// </summary>
        private static readonly Stopwatch sInboxClock = Stopwatch.StartNew();

        private static readonly object sWatchHeartbeatLock = new object();

        private static readonly Dictionary<string, DateTime?> sWorkingExamDayCache = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);

        private static readonly HistoryBacklogEstimate sWorkingHistoryBacklog = new HistoryBacklogEstimate();

        private static readonly WorkingFileClaims sWorkingFileClaims = new WorkingFileClaims();

        private static readonly LiveLaneQueue sLiveLaneQueue = new LiveLaneQueue();

        private static readonly HistoryLaneStatus sHistoryLaneStatus = new HistoryLaneStatus();

        private static readonly HistoryFileTracker sHistoryFiles = new HistoryFileTracker();

        private static readonly WatchPassObservation sLiveLaneObservation = new WatchPassObservation();

        /// <summary>
        /// An AsyncLocal value follows its async flow. A scope set in one flow is seen by the
        /// continuations it awaits and the tasks it starts, but not by unrelated flows.
        /// </summary>
        private static readonly AsyncLocal<QuietHistoryScope> sQuietHistoryScope = new AsyncLocal<QuietHistoryScope>();

        private static readonly WorkingRetryBook sWorkingRetry = new WorkingRetryBook();

        private static readonly TimeSpan WorkingWatchRenewAfter = TimeSpan.FromMinutes(30.0);

        private static readonly object sWorkingRetryWakeLock = new object();

        /// <summary>
        /// Captured during the same type initialization as sWorkingRetryClock, which starts right
        /// after it. Adding that stopwatch's elapsed time to this value gives a UTC-style time that
        /// moves steadily even if the wall clock is changed.
        /// </summary>
        private static readonly DateTimeOffset sWorkingRetryClockStart = DateTimeOffset.UtcNow;

        private static readonly Stopwatch sWorkingRetryClock = Stopwatch.StartNew();

        private static readonly OncePerKeyGate sUnsupportedFileLogged = new OncePerKeyGate();

        private static readonly OncePerKeyGate sUnsupportedRenameFailedLogged = new OncePerKeyGate();

        private static DateTimeOffset sLastWorkingLeftoverRescanUtc = DateTimeOffset.MinValue;

        private static readonly HashSet<string> sSolosFolderTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan SolosPdfWaitForXml = TimeSpan.FromSeconds(45.0);

        private static readonly TimeSpan SolosXmlWithoutPdfGrace = TimeSpan.FromMinutes(10.0);

        /// <summary>
        /// Unlike most maps here, this one uses Ordinal, so keys differing only in case are kept
        /// apart.
        /// </summary>
        private static readonly Dictionary<string, OwedEventLimiter> sHandoffUnassignedEvents = new Dictionary<string, OwedEventLimiter>(StringComparer.Ordinal);

        /// <summary>
        /// Records one inbox file being copied: when it was seen, the deadline for the copy, and
        /// the seconds of budget behind that deadline.
        /// </summary>
        private sealed class InboxFileInFlight
        {
            public StorageFile File;

            public DateTimeOffset SeenAtUtc;

            public DateTimeOffset DeadlineUtc;

            public int BudgetSeconds;
        }

        private sealed partial class InboxRoundTally
        {
            public int FilesMoved;
        }

        private sealed class WatchPassObservation
        {
            public long ElapsedMs;

            public long CompletedUtcTicks;

            public int Visited;

            public int Processed;

            public bool Failed;

            /// <summary>
            /// Files starts at -1 and UiThread at "unknown", values that no real file count or
            /// thread name produces.
            /// </summary>
            public int Files = -1;

            public string UiThread = "unknown";
        }

        private sealed partial class QuietHistoryScope
        {
            /// <summary>
            /// Volatile, so a change made on one thread is seen by readers on other threads without
            /// stale caching. A new scope starts active.
            /// </summary>
            public volatile bool Active = true;
        }

        private sealed class VisitedHistoryFile
        {
            public string Key;

            public string Name;

            public string Path;

            public long ArrivedUtcTicks;

            /// <summary>
            /// Builds an identity of the form "path|ticks" from the path and the creation time in
            /// UTC ticks, formatted with the invariant culture. A file recreated at the same path
            /// with a new creation time therefore gets a new key. Any failure returns null, so
            /// callers must handle null.
            /// </summary>
            public static VisitedHistoryFile Of(StorageFile file)
            {
                try
                {
                    long ticks = file.DateCreated.UtcTicks;
                    return new VisitedHistoryFile
                    {
                        Key = file.Path + "|" + ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Name = file.Name,
                        Path = file.Path,
                        ArrivedUtcTicks = ticks
                    };
                }
                catch
                {
                    return null;
                }
            }
        }

        private sealed partial class RetainedDicomStopResult
        {
            public bool Stopped { get; set; }
            public bool RecoveredCStoreReceive { get; set; }
            public string SopInstanceUid { get; set; }
            public Guid ResumeAppImageId { get; set; }
            public bool ResumeIsCStoreReceive { get; set; }
            public bool KeptForLater { get; set; }
            public long ResumeClaimToken { get; set; }
        }

        /// <summary>
        /// Pairs a claim's start time with its token, so a holder can compare its own token against
        /// the current claim for that image.
        /// </summary>
        private sealed class SaveClaim
        {
            public DateTimeOffset SinceUtc;

            public long Token;
        }

        private sealed partial class SaveClaimHolder
        {
            public Guid ImageId;

            public long Token;

            public bool Resumed;

            public bool UnsentMarked;

            public bool Published;

            public string RetryKey;
        }
    }
}
