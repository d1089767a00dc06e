/*
 * Loads thumbnails and HD bitmaps for Img entities from a local inbox cache, downloading missing
 * files over HTTP and turning PDF, TIF and DICOM sources into a decodable display copy.
 * EnsureLocalCacheFileAsync is the shared entry for getting a file: it looks in aImgInboxFolder
 * under the query-less blob name and otherwise calls DownloadFromCloud.
 * LoadBitmapWithDecryptionAndCacheingAsync, and the split PrepareHdBitmapForPublicationAsync then
 * ApplyPreparedHdBitmapAsync pair, turn that file into XAML BitmapImages, sending PDF and DCM
 * sources through GetPngVersion, which reuses, regenerates or downloads a PNG named after the
 * image id. DICOM conversion tries several writers in a fixed order and records timing and output
 * format in instance fields that each conversion overwrites. OCT frame prefetching shares a static
 * in-flight set so concurrent callers don't download the same frame twice.
 */
using Windows.UI.Xaml.Media.Imaging;
using Utils = AlbeRo.Classes.Utils;
using AlbeRo.Entities;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Resources;
using Windows.UI.Xaml;
using Windows.Storage.FileProperties;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using Windows.Graphics.Imaging;

namespace AlbeRo.Classes
{
    public partial class ImgLoadMgr
    {
        /// <summary>
        /// Once CreatePngVersion sets this to true for a remembered-lossless image it stays true
        /// for later DICOM conversions on this instance, since no code here sets it back to false.
        /// </summary>
        internal bool LosslessDisplayCopy = false;
        /// <summary>
        /// Set after a successful DICOM conversion to "document" for an encapsulated PDF, or
        /// otherwise to whatever DisplayCopyPolicy.FormatOf reports for the file's first bytes;
        /// null when that header can't be read.
        /// </summary>
        internal string LastDisplayCopyFormat = null;
        // True when the last DICOM conversion wrote an encapsulated PDF page instead of an image.
        private bool mLastDisplayCopyWasDocument = false;
        // Milliseconds spent decoding and encoding in the last DICOM conversion; -1 until set.
        internal long LastPngDecodeMs = -1;
        internal long LastPngEncodeMs = -1;

        // folder variables
        private Windows.Storage.StorageFolder aUnsavedFolder
        {
            // Each folder property reads the App static on every access, so a folder that App
            // reassigns is picked up without a stale local copy.
            get { return App.aUnsavedFolder; }
        }

        private Windows.Storage.StorageFolder aUploadingFolder
        {
            get { return App.aUploadingFolder; }
        }

        private Windows.Storage.StorageFolder aImgInboxFolder
        {
            get { return App.aImgInboxFolder; }
        }

        private Windows.Storage.StorageFolder aWorkingFolder
        {
            get { return App.aWorkingFolder; }
        }

        private Windows.Storage.StorageFolder aAppFolder
        {
            get { return App.aAppFolder; }
        }



        // Frame file names currently being prefetched, so a frame is only downloaded once at a time.
        private static readonly object sOctFramePrefetchLock = new object();
        /// <summary>
        /// OrdinalIgnoreCase makes file names that differ only in letter case count as the same
        /// in-flight frame.
        /// </summary>
        private static readonly HashSet<string> sOctFramePrefetchFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built once when the type is initialized and shared by every windowed copy; the table
        /// itself comes from LegacyCirrusWindow.
        /// </summary>
        private static readonly byte[] sZenlelioWindowLookup = LORVIDEX.Core.Imaging.LegacyCirrusWindow.Lookup();

        /// <summary>
        /// Carries a BMP-encoded, already downscaled HD image from the background preparation step
        /// to the UI-thread apply step; the caller owns it and must dispose it.
        /// </summary>
        public sealed class PreparedHdBitmap : IDisposable
        {
            /// <summary>
            /// Positioned at 0 once preparation finishes, so SetSourceAsync can read it from the
            /// start.
            /// </summary>
            internal Windows.Storage.Streams.InMemoryRandomAccessStream Stream { get; set; }
            public string SourceUrl { get; internal set; }
            /// <summary>
            /// Pixel size of the decoded source before the 1024-wide downscale, later copied to
            /// img.HdSourcePixelWidth/Height.
            /// </summary>
            internal int SourcePixelWidth { get; set; }
            internal int SourcePixelHeight { get; set; }

            /// <summary>
            /// Nulling Stream makes a second Dispose a no-op and makes ApplyPreparedHdBitmapAsync
            /// reject a disposed instance.
            /// </summary>
            public void Dispose()
            {
                Stream?.Dispose();
                Stream = null;
            }
        }

        /// <summary>
        /// Does the file, conversion and decode work on the thread pool and returns null when the
        /// source or its PNG can't be obtained; no XAML object is created here, which leaves
        /// BitmapImage creation to ApplyPreparedHdBitmapAsync.
        /// </summary>
        public Task<PreparedHdBitmap> PrepareHdBitmapForPublicationAsync(Img img)
        {
            if (img == null)
            {
                throw new ArgumentNullException(nameof(img));
            }

            // A current OCT frame URL wins over HdImgUrl, and a frame file is decoded directly
            // with no PDF or DICOM conversion.
            bool hasFrameNavigation = img.HasFrameNavigation && !string.IsNullOrWhiteSpace(img.CurrentFrameUrl);
            string sourceUrl = hasFrameNavigation ? img.CurrentFrameUrl : img.HdImgUrl;
            bool needsConversion = !hasFrameNavigation && (img.FileType == "PDF" || img.FileType == "DCM");
            // GetPngVersion only needs Id, for the PNG file name, and ImgUrl, for the HTTP
            // fallback, so a small copy carries just those two.
            Img conversionImg = new Img { Id = img.Id, ImgUrl = img.ImgUrl };

            return Task.Run(async () =>
            {
                // allowConnectionDialog is false because a dialog must not be raised from this
                // background task.
                StorageFile sourceFile = await EnsureLocalCacheFileAsync(sourceUrl, false).ConfigureAwait(false);
                if (sourceFile == null)
                {
                    return null;
                }

                StorageFile decodableFile = sourceFile;
                if (needsConversion)
                {
                    decodableFile = await GetPngVersion(sourceFile, conversionImg, false).ConfigureAwait(false);
                }
                if (decodableFile == null)
                {
                    return null;
                }

                var prepared = new PreparedHdBitmap { SourceUrl = sourceUrl };
                try
                {
                    using (var sourceStream = await decodableFile.OpenReadAsync())
                    {
                        var decoder = await BitmapDecoder.CreateAsync(sourceStream);
                        prepared.SourcePixelWidth = (int)decoder.PixelWidth;
                        prepared.SourcePixelHeight = (int)decoder.PixelHeight;
                        // Only downscales, never upscales: a 2048-pixel-wide image gives 0.5, so
                        // 2048x1536 becomes 1024x768, while a 800-wide image keeps scale 1.0.
                        double scale = Math.Min(1.0, 1024.0 / decoder.OrientedPixelWidth);
                        var transform = new BitmapTransform
                        {
                            ScaledWidth = Math.Max(1, (uint)Math.Round(decoder.PixelWidth * scale)),
                            ScaledHeight = Math.Max(1, (uint)Math.Round(decoder.PixelHeight * scale)),
                            InterpolationMode = BitmapInterpolationMode.Fant
                        };
                        using (var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                                   BitmapPixelFormat.Bgra8,
                                   BitmapAlphaMode.Straight,
                                   transform,
                                   ExifOrientationMode.RespectExifOrientation,
                                   ColorManagementMode.ColorManageToSRgb))
                        {
                            prepared.Stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                            var properties = new Windows.Graphics.Imaging.BitmapPropertySet();
                            // The V5 header lets the BMP keep 32-bit BGRA with its alpha channel
                            // instead of dropping to 24-bit.
                            properties.Add("EnableV5Header32bppBGRA", new Windows.Graphics.Imaging.BitmapTypedValue(true, Windows.Foundation.PropertyType.Boolean));
                            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                                Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
                                prepared.Stream,
                                properties);
                            encoder.SetSoftwareBitmap(softwareBitmap);
                            await encoder.FlushAsync();
                            // Rewinds after encoding, because the encoder leaves the position at
                            // the end of the data.
                            prepared.Stream.Seek(0);
                        }
                    }
                    return prepared;
                }
                catch
                {
                    // Frees the partly built stream before rethrowing so a failed preparation
                    // leaves nothing open.
                    prepared.Dispose();
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns true only when the bitmap was decoded and published onto img; prepared is not
        /// disposed here, so the caller still owns it.
        /// </summary>
        public async Task<bool> ApplyPreparedHdBitmapAsync(Img img, PreparedHdBitmap prepared, Func<bool> canPublish = null)
        {
            // canPublish lets the caller cancel publication, for example when the user has moved
            // to another image, before any decode work starts.
            if (prepared == null || prepared.Stream == null || (canPublish != null && !canPublish()))
            {
                return false;
            }

            var bitmap = new BitmapImage();
            bitmap.DecodePixelWidth = 1024;
            // DecodePixelWidth of 1024 matches the width used for HD loads in
            // LoadBitmapWithDecryptionAndCacheingAsync.
            await bitmap.SetSourceAsync(prepared.Stream);
            // Checked again because the user may have navigated away while SetSourceAsync was
            // awaited; a stale bitmap is then dropped.
            if (canPublish != null && !canPublish())
            {
                return false;
            }

            img.HdSourcePixelWidth = prepared.SourcePixelWidth;
            img.HdSourcePixelHeight = prepared.SourcePixelHeight;
            img.HdBitmap = bitmap;
            img.LastLoadedHdSourceUrl = prepared.SourceUrl;
            // Resets ModifiedDate to 0, the same value the direct load path writes.
            img.ModifiedDate = 0;
            return true;
        }

        // Applies the legacy Cirrus window lookup to a BMP copy of the image.
        internal static async Task<Windows.Storage.Streams.IRandomAccessStream> ZenlelioWindowedCopyAsync(Windows.Storage.Streams.IRandomAccessStream source)
        {
            // Decodes without colour management so the lookup table sees the file's raw channel
            // values, applies it in place to the BGRA buffer, and re-encodes as a 32-bit BMP; the
            // caller owns the returned stream.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
            var ras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            try
            {
                using (SoftwareBitmap softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                           BitmapPixelFormat.Bgra8,
                           BitmapAlphaMode.Straight,
                           new BitmapTransform(),
                           ExifOrientationMode.RespectExifOrientation,
                           ColorManagementMode.DoNotColorManage))
                {
                    // Bgra8 uses 4 bytes per pixel, so a 512x496 frame needs 1,015,808 bytes.
                    var pixels = new byte[4 * softwareBitmap.PixelWidth * softwareBitmap.PixelHeight];
                    softwareBitmap.CopyToBuffer(pixels.AsBuffer());
                    // Rewrites the pixel bytes in place with the shared lookup table before they
                    // are copied back into the bitmap.
                    LORVIDEX.Core.Imaging.LegacyCirrusWindow.ApplyToBgra(pixels, sZenlelioWindowLookup);
                    softwareBitmap.CopyFromBuffer(pixels.AsBuffer());

                    var properties = new Windows.Graphics.Imaging.BitmapPropertySet();
                    properties.Add("EnableV5Header32bppBGRA", new Windows.Graphics.Imaging.BitmapTypedValue(true, Windows.Foundation.PropertyType.Boolean));
                    var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                        Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
                        ras,
                        properties);
                    encoder.SetSoftwareBitmap(softwareBitmap);
                    await encoder.FlushAsync();
                }
                // Rewound so the consumer reads the encoded BMP from its first byte.
                ras.Seek(0);
                return ras;
            }
            catch
            {
                // Disposes the output stream only on failure; on success ownership passes to the
                // caller.
                ras.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Chooses a source URL and decode width for thumbnail or HD, returns early when that same
        /// source is already shown, makes sure the file is cached locally, then decodes it either
        /// directly or through a PNG display copy. Failures other than out-of-memory are logged,
        /// and the method still goes on to assign bmp and the source URL to img.
        /// </summary>
        public async Task LoadBitmapWithDecryptionAndCacheingAsync(Img img, bool getThumbnail)
        {
            StorageFile bitmapSourceFile = null;
            StorageFile localImageFileToUse = null;

            int numOfPages = 0;
            long modifiedDate = 0;
            BitmapImage bmp = new BitmapImage();

            // octFrame marks that CurrentFrameUrl was used; it forces direct decoding and enables
            // the windowed path for HD loads.
            bool octFrame = false;
            string usedImageSource = string.Empty;
            bool zenlelioWindowOk = false;
            bool isTifFormat = false;
            bool isPdfFormat = false;
            bool isDcmFormat = false;
            // The format flags come from img.FileType and not from the cached file's extension.
            if (img.FileType == "TIF")
            {
                isTifFormat = true;
            }
            else if (img.FileType == "PDF")
            {
                isPdfFormat = true;
            }
            else if (img.FileType == "DCM")
            {
                isDcmFormat = true;
            }

            if (getThumbnail)
            {
                // Thumbnails decode at 160 pixels wide and HD at 1024, whatever the source size.
                bmp.DecodePixelWidth = 160;
                if (img.HasFrameNavigation && !string.IsNullOrWhiteSpace(img.CurrentFrameUrl))
                {
                    usedImageSource = img.CurrentFrameUrl;
                    octFrame = true;
                }
                else
                {
                    usedImageSource = img.ThumbnailUrl;
                }
            }
            else
            {
                bmp.DecodePixelWidth = 1024;
                if (img.HasFrameNavigation && !string.IsNullOrWhiteSpace(img.CurrentFrameUrl))
                {
                    usedImageSource = img.CurrentFrameUrl;
                    octFrame = true;
                }
                else
                {
                    usedImageSource = img.HdImgUrl;
                }
            }
            // Skip if this exact source is already applied (debounced OCT frame steps, etc.).
            if (getThumbnail)
            {
                // PixelHeight > 1 treats an empty or failed earlier bitmap as not loaded, so it is
                // retried even when the URL matches.
                if (img.ThumbnailBitmap != null &&
                    img.ThumbnailBitmap.PixelHeight > 1 &&
                    string.Equals(img.LastLoadedThumbnailSourceUrl, usedImageSource, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            else
            {
                if (img.HdBitmap != null &&
                    img.HdBitmap.PixelHeight > 1 &&
                    string.Equals(img.LastLoadedHdSourceUrl, usedImageSource, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            string blobFilename = ExtractBlobFilename(usedImageSource);

            // The load stops here with img untouched when the file is neither cached nor
            // downloadable.
            bitmapSourceFile = await EnsureLocalCacheFileAsync(usedImageSource);
            if (bitmapSourceFile == null)
            {
                return;
            }

            string errorMessage = string.Empty;
            try
            {
                // Only HD loads of PDF or DCM sources that aren't OCT frames take the conversion
                // path below; everything else is handed straight to the bitmap decoder.
                if (getThumbnail || octFrame || (!isPdfFormat && !isDcmFormat))
                {
                    localImageFileToUse = bitmapSourceFile;
                    if (!getThumbnail)
                    {
                        // HD loads record the source's own pixel size, since bmp is decoded at a
                        // fixed 1024 width.
                        await PopulateHdSourcePixelDimensionsAsync(img, localImageFileToUse);
                    }

                    // open the source, count its pages and load it into the bitmap.
                    using (var sourceStream = await bitmapSourceFile.OpenAsync(FileAccessMode.Read))
                    using (var localImagePhoneStream = sourceStream.AsStreamForRead())
                    using (var decryptedRASStream = localImagePhoneStream.AsRandomAccessStream())
                    {
                        numOfPages = await CountPagesInFileStream(decryptedRASStream);
                        if (!getThumbnail && octFrame && img.UseZenlelioWindow)
                        {
                            // Rewinds so the windowed copy's decoder starts at the beginning of
                            // the stream.
                            decryptedRASStream.Seek(0);
                            using (var windowed = await ZenlelioWindowedCopyAsync(decryptedRASStream))
                            {
                                await bmp.SetSourceAsync(windowed);
                            }
                            zenlelioWindowOk = true;
                        }
                        else
                        {
                            await bmp.SetSourceAsync(decryptedRASStream);
                        }
                    }
                }
                else
                {
                    // GetPngVersion throws when no PNG, regenerated, downloaded or placeholder,
                    // can be found; that exception is caught below and logged.
                    var decodeBmp = await GetPngVersion(bitmapSourceFile, img);
                    localImageFileToUse = decodeBmp;
                    await PopulateHdSourcePixelDimensionsAsync(img, localImageFileToUse);
                    bmp = await SetBitmapStreamSource(bmp, decodeBmp);
                    decodeBmp = null;
                }
            }
            catch (OutOfMemoryException e)
            {
                errorMessage = e.Message;
                // Out-of-memory is rethrown instead of being logged and swallowed like other
                // errors.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure only sets errorMessage, which drives the log below and blocks
                // the windowed reload at the end.
                errorMessage = e.Message;
            }

            // The log call isn't awaited, so logging never delays the image load; with App.aDebug
            // set, a log entry is written even on success.
            if (!string.IsNullOrWhiteSpace(errorMessage) || App.aDebug)
            {
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), errorMessage,
                    "LoadBitmapWithDecryptionAndCacheingAsync: loading and decrypting bitmap for img " + img.Id.ToString());
            }

            if (bmp == null)
            {
                return;
            }

            // The loaded URL is stored with the bitmap, which is what the early-return check above
            // compares against.
            if (getThumbnail)
            {
                img.ThumbnailBitmap = bmp;
                img.LastLoadedThumbnailSourceUrl = usedImageSource;
            }
            else
            {
                img.HdBitmap = bmp;
                img.LastLoadedHdSourceUrl = usedImageSource;
                // True only when the Zenlelio/Cirrus window step ran for an OCT frame.
                img.HdBitmapZenlelioWindowApplied = zenlelioWindowOk;
            }
            if (numOfPages > 0)
            {
                img.TotalPages = numOfPages;
            }

            img.ModifiedDate = modifiedDate;

            // LastLoadedHdSourceUrl is cleared first because the early-return check would
            // otherwise see the same URL and skip the reload.
            if (!getThumbnail && octFrame && !zenlelioWindowOk && img.UseZenlelioWindow && string.IsNullOrWhiteSpace(errorMessage))
            {
                img.LastLoadedHdSourceUrl = null;
                await LoadBitmapWithDecryptionAndCacheingAsync(img, false);
            }
        }

        /// <summary>
        /// Failure to open or decode the file is swallowed, leaving the previous
        /// HdSourcePixelWidth/Height values on img.
        /// </summary>
        private async Task PopulateHdSourcePixelDimensionsAsync(Img img, StorageFile bitmapSourceFile)
        {
            if (img == null || bitmapSourceFile == null)
            {
                return;
            }

            try
            {
                using (var sourceStream = await bitmapSourceFile.OpenAsync(FileAccessMode.Read))
                {
                    var decoder = await BitmapDecoder.CreateAsync(sourceStream);
                    img.HdSourcePixelWidth = (int)decoder.PixelWidth;
                    img.HdSourcePixelHeight = (int)decoder.PixelHeight;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cache file names are the blob name without its query string, so URLs differing only in
        /// query parameters share one cached file.
        /// </summary>
        private string ExtractBlobFilename(string imgUrl)
        {
            return Utils.GetQuerylessBlobFilename(imgUrl);
        }

        /// <summary>
        /// Returns null both when the name is blank and when the file is missing or can't be
        /// opened, so callers treat every failure as a cache miss.
        /// </summary>
        private async Task<StorageFile> TryGetCachedImageFileAsync(string imgFileName)
        {
            if (string.IsNullOrWhiteSpace(imgFileName))
            {
                return null;
            }

            try
            {
                return await aImgInboxFolder.GetFileAsync(imgFileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cache-first lookup: a file already in aImgInboxFolder is returned without a network
        /// check; only a miss goes to DownloadFromCloud, which may show the connection dialog when
        /// allowed.
        /// </summary>
        public async Task<StorageFile> EnsureLocalCacheFileAsync(string imgUrl, bool allowConnectionDialog = true)
        {
            if (string.IsNullOrWhiteSpace(imgUrl))
            {
                return null;
            }

            string imgFileName = ExtractBlobFilename(imgUrl);
            if (string.IsNullOrWhiteSpace(imgFileName))
            {
                return null;
            }

            StorageFile localFile = await TryGetCachedImageFileAsync(imgFileName);
            if (localFile != null)
            {
                return localFile;
            }

            return await DownloadFromCloud(imgUrl, imgFileName, allowConnectionDialog);
        }

        /// <summary>
        /// Downloads every frame of a set that isn't cached yet, starting nearest the shown frame
        /// and limiting how many downloads run at once.
        /// </summary>
        public async Task PrefetchOctFrameSetAsync(IReadOnlyList<string> frameUrls, int centerFrameIndex, int maxConcurrentDownloads = 4)
        {
            if (frameUrls == null || frameUrls.Count == 0)
            {
                return;
            }

            // The center is clamped into range: with 5 frames, -3 becomes 0 and 10 becomes 4.
            int safeCenter = Math.Max(0, Math.Min(centerFrameIndex, frameUrls.Count - 1));
            var orderedUrls = new List<string>();
            orderedUrls.Add(frameUrls[safeCenter]);

            // Alternates outward from the center, so 5 frames with center 2 are ordered 2, 1, 3,
            // 0, 4 and each index appears once.
            for (int offset = 1; offset < frameUrls.Count; offset++)
            {
                int lower = safeCenter - offset;
                int upper = safeCenter + offset;
                if (lower >= 0)
                {
                    orderedUrls.Add(frameUrls[lower]);
                }
                if (upper < frameUrls.Count)
                {
                    orderedUrls.Add(frameUrls[upper]);
                }
            }

            // A value of zero or less is raised to 1 so at least one download can run.
            var prefetchSemaphore = new SemaphoreSlim(Math.Max(1, maxConcurrentDownloads));
            var tasks = new List<Task>();
            foreach (string frameUrl in orderedUrls)
            {
                // Every task is started right away but blocks on the semaphore, so at most
                // maxConcurrentDownloads PrefetchFrameAsync calls run at the same time.
                tasks.Add(Task.Run(async () =>
                {
                    await prefetchSemaphore.WaitAsync();
                    try
                    {
                        await PrefetchFrameAsync(frameUrl);
                    }
                    finally
                    {
                        prefetchSemaphore.Release();
                    }
                }));
            }

            // Completes once every frame has finished; a failed download inside PrefetchFrameAsync
            // yields null rather than an exception, since DownloadFromCloud catches its own
            // errors.
            await Task.WhenAll(tasks);
        }

        private async Task PrefetchFrameAsync(string frameUrl)
        {
            if (string.IsNullOrWhiteSpace(frameUrl))
            {
                return;
            }

            string imgFileName = ExtractBlobFilename(frameUrl);
            if (string.IsNullOrWhiteSpace(imgFileName))
            {
                return;
            }

            // A frame already in the cache needs no download.
            if (await TryGetCachedImageFileAsync(imgFileName) != null)
            {
                return;
            }

            // The in-flight set is static, so two ImgLoadMgr instances prefetching the same frame
            // still download it only once.
            lock (sOctFramePrefetchLock)
            {
                if (sOctFramePrefetchFiles.Contains(imgFileName))
                {
                    return;
                }

                sOctFramePrefetchFiles.Add(imgFileName);
            }

            // The name is removed in finally so a failed or finished download lets a later call
            // try that frame again.
            try
            {
                await DownloadFromCloud(frameUrl, imgFileName, false);
            }
            finally
            {
                lock (sOctFramePrefetchLock)
                {
                    sOctFramePrefetchFiles.Remove(imgFileName);
                }
            }
        }

        /// <summary>
        /// Returns the saved inbox file, or null when offline or when the request or save fails;
        /// failures are reported through telemetry, not thrown.
        /// </summary>
        public async Task<StorageFile> DownloadFromCloud(string imgUrl, string imgFileName, bool allowConnectionDialog = true)
        {
            // The dialog is optional so background callers such as prefetching can fail silently.
            if (!App.IsConnectedToInternet())
            {
                if (allowConnectionDialog)
                {
                    await Utils.ShowOKDialogAsync("Internet connectivity appears to have been lost.  Please check your connection and try again", "Internet Connection Lost");
                }
                return null;
            }

            StorageFile file = null;
            // The timing covers both the download and the file write.
            var downloadStopwatch = Stopwatch.StartNew();
            long downloadBytes = 0;
            try
            {
                using (var client = new System.Net.Http.HttpClient { MaxResponseContentBufferSize = 20000000 })
                {
                    client.DefaultRequestHeaders.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
                    using (var localStream = await client.GetStreamAsync(imgUrl))
                    {
                        using (var memStream = new System.IO.MemoryStream())
                        {
                            // The whole response is buffered in memory first, so the cache file is
                            // only created or replaced after the download has fully succeeded.
                            await localStream.CopyToAsync(memStream);
                            downloadBytes = memStream.Length;
                            // ReplaceExisting overwrites any older file of the same name.
                            file = await aImgInboxFolder.CreateFileAsync(imgFileName, CreationCollisionOption.ReplaceExisting).AsTask();
                            using (var newFileStream = await file.OpenStreamForWriteAsync())
                            {
                                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                                await memStream.CopyToAsync(newFileStream);
                                await newFileStream.FlushAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the result is forced to null, even if the file was already created
                // before the error.
                file = null;
                string imageId = imgFileName ?? "";
                App.LogTelemetry("ImageDownload failed", e,
                    new System.Collections.Generic.Dictionary<string, string> { { "imageId", imageId } }, null);
            }

            // Success telemetry reports duration and byte count; failure was already reported in
            // the catch block.
            downloadStopwatch.Stop();
            if (file != null)
            {
                string imageId = imgFileName ?? "";
                App.LogTelemetry("ImageDownload", null,
                    new System.Collections.Generic.Dictionary<string, string> { { "imageId", imageId } },
                    new System.Collections.Generic.Dictionary<string, double>
                    {
                        { "durationMs", downloadStopwatch.ElapsedMilliseconds },
                        { "bytes", downloadBytes }
                    });
            }

            return file;
        }

        /// <summary>
        /// Loads the whole file into bmp and returns the same instance, so callers can assign the
        /// result back.
        /// </summary>
        private async Task<BitmapImage> SetBitmapStreamSource(BitmapImage bmp, StorageFile sourceFile)
        {
            using (var sourceStream = await sourceFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                await bmp.SetSourceAsync(sourceStream);
            }

            return bmp;
        }

        private async Task<int> CountPagesInFileStream(IRandomAccessStream decryptedRASStream)
        {
            return 0;
        }

        /// <summary>
        /// Returns the pixel width and height, or null when the file can't be opened or decoded.
        /// </summary>
        private async Task<Tuple<uint, uint>> TryGetBitmapDimensionsAsync(StorageFile sourceFile)
        {
            try
            {
                using (var sourceStream = await sourceFile.OpenReadAsync())
                {
                    var decoder = await BitmapDecoder.CreateAsync(sourceStream);
                    return Tuple.Create(decoder.PixelWidth, decoder.PixelHeight);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the PNG copy of a DICOM file must be regenerated; any exception counts
        /// as needing a refresh.
        /// </summary>
        private async Task<bool> NeedsDicomPngRefreshAsync(StorageFile sourceDicomFile, StorageFile convertedPngFile)
        {
            if (sourceDicomFile == null || convertedPngFile == null)
            {
                return true;
            }

            try
            {
                // A zero-byte PNG is treated as a failed earlier conversion.
                var convertedProperties = await convertedPngFile.GetBasicPropertiesAsync();
                if (convertedProperties.Size == 0)
                {
                    return true;
                }

                var sourceProperties = await sourceDicomFile.GetBasicPropertiesAsync();
                // A PNG older than its DICOM source was made from an older version of that file.
                if (convertedProperties.DateModified < sourceProperties.DateModified)
                {
                    return true;
                }

                // A PNG that no longer decodes must be rebuilt.
                Tuple<uint, uint> cachedDimensions = await TryGetBitmapDimensionsAsync(convertedPngFile);
                if (cachedDimensions == null)
                {
                    return true;
                }

                int currentWidth;
                int currentHeight;
                // When the DICOM file's size can't be read, the cached PNG is kept rather than
                // rebuilt.
                if (!DicomReader.TryGetPixelDimensions(sourceDicomFile, out currentWidth, out currentHeight))
                {
                    return false;
                }

                // A size mismatch, say a cached 512x512 copy against a 1024x1024 source, forces
                // regeneration.
                return cachedDimensions.Item1 != (uint)currentWidth || cachedDimensions.Item2 != (uint)currentHeight;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns a decodable PNG for a PDF, TIF or DICOM source: a valid cached copy first, then
        /// a fresh conversion, then a download from img.ImgUrl when it is an HTTP(S) URL. It falls
        /// back to the placeholder image when only that was found, and throws when nothing at all
        /// was obtained.
        /// </summary>
        private async Task<StorageFile> GetPngVersion(StorageFile encryptedLocalFile, Img img, bool allowConnectionDialog = true)
        {
            StorageFile fileToDecode = null;
            StorageFile placeholderFile = null;
            bool fileIsValid = false;
            // DICOM staleness is judged from the local file's extension, not from img.FileType.
            bool isDcmSource = encryptedLocalFile != null &&
                encryptedLocalFile.FileType.ToUpper() == ".DCM";
            bool isHttpSource = Uri.TryCreate(img.ImgUrl, UriKind.Absolute, out Uri sourceUri) &&
                (sourceUri.Scheme == Uri.UriSchemeHttp || sourceUri.Scheme == Uri.UriSchemeHttps);
            // The cached PNG is named after the image id, so each image has exactly one display
            // copy in the inbox folder.
            string fileName = img.Id.ToString().ToUpper() + ".PNG";

            try
            {
                // GetFileAsync throws when no copy exists, which lands in the catch below and
                // triggers conversion.
                fileToDecode = await aImgInboxFolder.GetFileAsync(fileName);

                // A copy that is byte-for-byte the placeholder is kept only as a last resort,
                // while a real copy is looked for.
                if (await IsPlaceholderPngAsync(fileToDecode))
                {
                    placeholderFile = fileToDecode;
                    fileIsValid = false;
                    fileToDecode = null;
                }
                else if (isDcmSource && await NeedsDicomPngRefreshAsync(encryptedLocalFile, fileToDecode))
                {
                    fileIsValid = false;
                    fileToDecode = null;
                }
                else
                {
                    fileIsValid = true;
                }
            }
            catch
            {
                fileIsValid = false;
            }

            // Only reached with a real cached PNG, since placeholder or stale copies clear
            // fileIsValid.
            if (fileIsValid)
            {
                return fileToDecode ?? placeholderFile;
            }

            try
            {
                // CreatePngVersion returns null instead of throwing on failure; a result equal to
                // the placeholder also counts as failed.
                fileToDecode = await CreatePngVersion(encryptedLocalFile, img.Id);
                if (fileToDecode != null && !await IsPlaceholderPngAsync(fileToDecode))
                {
                    fileIsValid = true;
                }
            }
            catch
            {
            }

            if (!fileIsValid)
            {
                try
                {
                    // The download is saved under the same id-based PNG name, so it becomes the
                    // cached copy for later calls.
                    if (isHttpSource)
                    {
                        StorageFile downloadedFile = await DownloadFromCloud(img.ImgUrl, fileName, allowConnectionDialog);
                        if (downloadedFile != null)
                        {
                            if (await IsPlaceholderPngAsync(downloadedFile))
                            {
                                placeholderFile = downloadedFile;
                            }
                            else
                            {
                                fileToDecode = downloadedFile;
                                fileIsValid = true;
                            }
                        }
                    }
                }
                catch
                {
                }

                // The exception is thrown only when neither a real PNG nor a placeholder was
                // found.
                if (!fileIsValid && fileToDecode == null && placeholderFile == null)
                {
                    throw new Exception("Unable to create PNG when loading file");
                }
            }

            return fileToDecode ?? placeholderFile;
        }

        /// <summary>
        /// Like GetPngVersion for DICOM but never downloads or throws: it returns a fresh or
        /// still-valid PNG, or null when conversion fails or only the placeholder is produced.
        /// </summary>
        public async Task<StorageFile> EnsureLocalDicomPngAsync(StorageFile sourceDicomFile, Guid imgId)
        {
            if (sourceDicomFile == null)
            {
                return null;
            }

            string fileName = imgId.ToString().ToUpper() + ".PNG";

            try
            {
                StorageFile localPngFile = await aImgInboxFolder.GetFileAsync(fileName);
                // The cached PNG is reused only when it is neither the placeholder nor stale; a
                // missing file throws into the empty catch and falls through to conversion.
                if (await IsPlaceholderPngAsync(localPngFile) == false &&
                    await NeedsDicomPngRefreshAsync(sourceDicomFile, localPngFile) == false)
                {
                    return localPngFile;
                }
            }
            catch
            {
            }

            StorageFile createdFile = await CreatePngVersion(sourceDicomFile, imgId);
            if (createdFile == null || await IsPlaceholderPngAsync(createdFile))
            {
                return null;
            }

            return createdFile;
        }

        /// <summary>
        /// Compares the file with the app's Assets\PlaceholderImage.png: different sizes return
        /// false at once, otherwise every byte is compared; any error, including a missing asset,
        /// yields false.
        /// </summary>
        private async Task<bool> IsPlaceholderPngAsync(StorageFile file)
        {
            if (file == null)
            {
                return false;
            }

            try
            {
                StorageFile placeholderFile = await aAppFolder.GetFileAsync("Assets\\PlaceholderImage.png");
                var currentProperties = await file.GetBasicPropertiesAsync();
                var placeholderProperties = await placeholderFile.GetBasicPropertiesAsync();
                if (currentProperties.Size != placeholderProperties.Size)
                {
                    return false;
                }

                var currentBuffer = await FileIO.ReadBufferAsync(file);
                var currentBytes = currentBuffer.ToArray();
                var placeholderBuffer = await FileIO.ReadBufferAsync(placeholderFile);
                var placeholderBytes = placeholderBuffer.ToArray();
                // The equal-size check above keeps the placeholder array index within bounds.
                for (int i = 0; i < currentBytes.Length; i++)
                {
                    if (currentBytes[i] != placeholderBytes[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the source's first frame into raw pixels and re-encodes it as PNG with the
        /// decoder's own pixel format, alpha mode, size and DPI.
        /// </summary>
        private async Task<StorageFile> ConvertImageToPngAsync(StorageFile sourceFile, StorageFile outputFile)
        {
            using (IRandomAccessStreamWithContentType sourceStream = await sourceFile.OpenReadAsync())
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(sourceStream);
                byte[] pixels;
                // DetachPixelData hands over the byte array without a further copy.
                PixelDataProvider pixelData = await decoder.GetPixelDataAsync();
                pixels = pixelData.DetachPixelData();
                pixelData = null;

                using (IRandomAccessStream destStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite))
                {
                    BitmapEncoder pngEncoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, destStream);
                    pngEncoder.SetPixelData(
                        decoder.BitmapPixelFormat,
                        decoder.BitmapAlphaMode,
                        decoder.OrientedPixelWidth,
                        decoder.OrientedPixelHeight,
                        decoder.DpiX,
                        decoder.DpiY,
                        pixels);
                    await pngEncoder.FlushAsync();
                    await destStream.FlushAsync();
                }
            }

            return outputFile;
        }

        /// <summary>
        /// Writes a PNG display copy into the inbox folder by source extension: TIF is re-encoded,
        /// PDF is rendered, DCM goes through the prepared-copy cache or CreateDicomPng. Errors are
        /// logged and yield null.
        /// </summary>
        public async Task<StorageFile> CreatePngVersion(StorageFile sourceFile, Guid imgId)
        {
            // The name differs from GetPngVersion's only in letter case, and Windows file names
            // are not case-sensitive, so both refer to the same inbox file.
            string fileName = imgId.ToString() + ".PNG";
            StorageFile outputFile = null;

            try
            {
                outputFile = await aImgInboxFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

                // Extension checks are upper-cased, so .tif and .TIF match alike.
                if (sourceFile.FileType.ToUpper() == ".TIF")
                {
                    await ConvertImageToPngAsync(sourceFile, outputFile);
                }
                else if (sourceFile.FileType.ToUpper() == ".PDF")
                {
                    var pdfDoc = await PdfDocument.LoadFromFileAsync(sourceFile);
                    // Multi-page PDFs first try to save all pages into the output; single-page
                    // documents or a failed multi-page save fall through to rendering page 0.
                    bool savedAllPages = pdfDoc.PageCount > 1;
                    if (savedAllPages)
                    {
                        savedAllPages = await DicomReader.TrySaveAllPdfPagesPngAsync(pdfDoc, outputFile, "pdf-file", "", "");
                    }
                    if (savedAllPages)
                    {
                        return outputFile;
                    }

                    // Only the first page is rendered here.
                    PdfPage pdfPage = pdfDoc.GetPage(0);
                    await pdfPage.PreparePageAsync();

                    using (IRandomAccessStream destStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite))
                    {
                        await pdfPage.RenderToStreamAsync(destStream);
                    }
                }
                else if (sourceFile.FileType.ToUpper() == ".DCM")
                {
                    // A lossless copy remembered for this image id switches LosslessDisplayCopy on
                    // before the cache lookup, so both the cache check and conversion use the
                    // lossless setting.
                    if (!LosslessDisplayCopy && DisplayCopyWriter.IsRememberedLossless(imgId))
                    {
                        LosslessDisplayCopy = true;
                    }
                    // Cleared up front so a cached copy reused through PreparedPngCache is never
                    // reported as a document.
                    mLastDisplayCopyWasDocument = false;
                    // Reuse an existing prepared copy when it still matches; otherwise convert again.
                    if (!await PreparedPngCache.TryUseAsync(sourceFile, outputFile, LosslessDisplayCopy))
                    {
                        // When conversion fails the empty output file is deleted so it can't be
                        // mistaken for a valid cached copy later.
                        if (!await CreateDicomPng(sourceFile, outputFile))
                        {
                            // No valid DICOM image/PDF.
                            await outputFile.DeleteAsync();
                            outputFile = null;
                        }
                    }
                    if (outputFile != null)
                    {
                        // The format is read from the written file's header unless conversion
                        // marked it as an encapsulated PDF page.
                        LastDisplayCopyFormat = mLastDisplayCopyWasDocument
                            ? "document"
                            : await ReadDisplayCopyFormatAsync(outputFile);
                    }
                }
            }
            catch (Exception e)
            {
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), e.Message,
                    "CreatePngVersion: failed creating PNG version of img: " + imgId.ToString());
                outputFile = null;
            }

            return outputFile;
        }

        /// <summary>
        /// Reads at most the first 4 bytes for DisplayCopyPolicy.FormatOf; a shorter file passes a
        /// shorter array, and an empty one passes an empty array.
        /// </summary>
        private static async Task<string> ReadDisplayCopyFormatAsync(StorageFile file)
        {
            try
            {
                using (var stream = await file.OpenStreamForReadAsync())
                {
                    byte[] header = new byte[4];
                    int count = await stream.ReadAsync(header, 0, header.Length);
                    if (count < header.Length)
                    {
                        // Trimming keeps unread zero bytes out of what FormatOf receives.
                        Array.Resize(ref header, Math.Max(count, 0));
                    }
                    return LORVIDEX.Core.Imaging.DisplayCopyPolicy.FormatOf(header);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Passes an open delegate so CreateDicomPngCore can run the file parse on the thread pool.
        /// </summary>
        public Task<bool> CreateDicomPng(StorageFile sourceFile, StorageFile destPngFile)
        {
            return CreateDicomPngCore(
                () => FellowOakDicom.DicomFile.Open(sourceFile.Path, System.Text.Encoding.UTF8),
                sourceFile.Name,
                destPngFile);
        }

        /// <param name="nameForLog">Label used in log messages.</param>
        public Task<bool> CreateDicomPngFromBytesAsync(byte[] dicomBytes, string nameForLog, StorageFile destPngFile)
        {
            // The MemoryStream is created read-only over the caller's array; a null nameForLog is
            // logged as "(prepared)".
            return CreateDicomPngCore(
                () => FellowOakDicom.DicomFile.Open(new MemoryStream(dicomBytes, false), System.Text.Encoding.UTF8),
                nameForLog ?? "(prepared)",
                destPngFile);
        }

        /// <summary>
        /// Tries the writers in order and stops at the first success: encapsulated PDF page,
        /// baseline JPEG of the middle frame, JPEG 2000 of the middle frame, then a rendered middle
        /// frame written as a compact JPEG or as a PNG. Returns false on a render gap or any
        /// exception, which is logged.
        /// </summary>
        private async Task<bool> CreateDicomPngCore(Func<DicomFile> open, string sourceName, StorageFile destPngFile)
        {
            bool wroteOutput = false;
            // Reset so only a successful encapsulated-PDF write leaves this flag true.
            mLastDisplayCopyWasDocument = false;
            var pngStopwatch = Stopwatch.StartNew();
            FellowOakDicom.Imaging.IImage middleFrameImage = null;
            try
            {
                // Parsing runs on the thread pool so a large DICOM file doesn't block the caller's
                // thread.
                DicomFile df = await Task.Run(open);

                // Encapsulated PDF DICOM: pixels are a PDF, not a displayable image.
                if (await DicomReader.TrySaveEncapsulatedPdfPngAsync(df, destPngFile))
                {
                    mLastDisplayCopyWasDocument = true;
                    return true;
                }

                // Read into a local once, so every writer below uses the same setting for this
                // conversion.
                bool lossless = LosslessDisplayCopy;
                if (await Task.Run(() =>
                        DicomReader.TrySaveMiddleFrameJpegBaselineAsync(
                            df, destPngFile, lossless)))
                {
                    return true;
                }

                if (await DicomReader.TrySaveMiddleFrameJpeg2000Async(df, destPngFile, sourceName, lossless))
                {
                    return true;
                }

                // Reached only when neither the PDF writer nor either JPEG writer produced output.
                middleFrameImage = await Task.Run(() => DicomReader.GetMiddleFrameBitmap(df));

                // The timing fields are set only on this render path; early returns above leave
                // the previous conversion's values in place.
                LastPngDecodeMs = pngStopwatch.ElapsedMilliseconds;
                pngStopwatch.Restart();
                if (middleFrameImage == null)
                {
                    await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Render.ToString(), null,
                        "CreateDicomPng: render returned no image for " + sourceName);
                    return false;
                }

                // Write a compact display copy unless the lossless PNG is required.
                if (!lossless)
                {
                    // Only a failure to rasterize returns false and falls back to PNG; an
                    // exception from the writer itself reaches the catch block and fails the whole
                    // conversion.
                    bool wroteJpeg = await TryWriteRenderedJpegAsync(middleFrameImage, destPngFile, sourceName);
                    if (wroteJpeg)
                    {
                        LastPngEncodeMs = pngStopwatch.ElapsedMilliseconds;
                        wroteOutput = true;
                    }
                }

                // PNG is written when lossless output is required or the JPEG attempt returned
                // false.
                if (!wroteOutput)
                {
                    DisplayCopyWriter.CountPng();
                    using (var pngStream = await destPngFile.OpenStreamForWriteAsync())
                    {
                        // Truncating first keeps a shorter new PNG from leaving trailing bytes of
                        // older content in the file.
                        pngStream.SetLength(0);
                        await Task.Run(async () =>
                        {
                            using (var ims = middleFrameImage.AsSharpImage())
                            {
                                await ims.SaveAsync(pngStream,
                                    new SixLabors.ImageSharp.Formats.Png.PngEncoder
                                    {
                                        CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.BestSpeed
                                    });
                            }
                            await pngStream.FlushAsync();
                        });
                    }

                    LastPngEncodeMs = pngStopwatch.ElapsedMilliseconds;
                    wroteOutput = true;
                }
            }
            catch (Exception e)
            {
                wroteOutput = false;
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Render.ToString(), e.Message,
                    "CreateDicomPng: failed converting " + sourceName + " to " + destPngFile.Name);
            }
            finally
            {
                // The rendered frame is disposed on every path, including early returns and
                // exceptions.
                middleFrameImage?.Dispose();
            }

            return wroteOutput;
        }

        /// <summary>Writes the rendered frame through the display-copy writer; false when the frame cannot be rasterized.</summary>
        private static async Task<bool> TryWriteRenderedJpegAsync(FellowOakDicom.Imaging.IImage rendered, StorageFile destFile, string sourceName)
        {
            // Width and height are filled inside the thread-pool lambda and read only after it
            // completes.
            uint width = 0;
            uint height = 0;
            byte[] pixels;
            try
            {
                // Rasterizing runs on the thread pool, copying the image as 4 bytes per pixel.
                pixels = await Task.Run(() =>
                {
                    using (var sharp = rendered.AsSharpImage())
                    {
                        width = (uint)sharp.Width;
                        height = (uint)sharp.Height;
                        // checked turns an oversized frame into an OverflowException, which the
                        // catch counts as a failed JPEG; a 512x512 frame needs 1,048,576 bytes.
                        var raw = new byte[checked(sharp.Width * sharp.Height * 4)];
                        sharp.CopyPixelDataTo(raw);
                        return raw;
                    }
                });
            }
            catch (Exception e)
            {
                // A rasterization failure is counted and reported as false so the caller can fall
                // back to PNG.
                DisplayCopyWriter.CountJpegFailed(e, sourceName);
                return false;
            }

            // The display-copy writer gets the raw 4-byte pixels with 96 DPI; its exceptions are
            // not caught here.
            await DisplayCopyWriter.WriteBgraAsync(destFile, pixels, width, height, 96.0, 96.0, false, sourceName);
            return true;
        }

        private async Task SaveBitmapToFile(WriteableBitmap bitmap, StorageFile outputFile)
        {
            using (var destinationStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                var pngEncoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, destinationStream);
                var pixelStream = bitmap.PixelBuffer.AsStream();
                var pixels = new byte[pixelStream.Length];
                await pixelStream.ReadAsync(pixels, 0, pixels.Length);

                // BitmapAlphaMode.Ignore leaves the bitmap's alpha values out of the PNG, so the
                // result is opaque.
                pngEncoder.SetPixelData(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore,
                    (uint)bitmap.PixelWidth,
                    (uint)bitmap.PixelHeight,
                    96,
                    96,
                    pixels);

                await pngEncoder.FlushAsync();
            }
        }
    }
}
