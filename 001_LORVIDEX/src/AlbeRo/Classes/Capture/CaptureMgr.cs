/*
 * Handles what happens to capture files around a save: settling save claims, finding a capture's
 * oldest working file, rebuilding missing inbox media for ingested images, and reading a file into
 * bytes. PublishSavedWorkingFileAsync sets claim.Published and deletes the working file.
 * FinishSaveClaimAsync later reads that flag and checks whether the file still exists to decide
 * between clearing the unsent mark and recording a failed resend. Both go through the shared
 * sUnsentImageRetry store, keyed by the claim's RetryKey. The other methods work on the static
 * aWorkingFolder and aImgInboxFolder folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using StorageFile = Windows.Storage.StorageFile;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Marks the claim as published, drops its retry bookkeeping and deletes the
        /// working file once the capture has been saved.
        /// </summary>
        private static async Task PublishSavedWorkingFileAsync(SaveClaimHolder claim, StorageFile workingFile, Guid imgId)
        {
            // A null claim counts as not resumed, so no resume telemetry is logged for it.
            bool resumed = claim != null && claim.Resumed;
            if (claim != null)
            {
                // The flag is set before the null working-file check, so a claim is still marked
                // published when there is no file to clean up; FinishSaveClaimAsync relies on this
                // flag.
                claim.Published = true;
            }
            if (workingFile == null) return;

            // When the claim has no retry key, the key is derived from the working file; the value
            // returned by Forget is reported as failedResends below.
            var clearedSends = sUnsentImageRetry.Forget(
                claim != null && claim.RetryKey != null ? claim.RetryKey : UnsentRetryKey(workingFile));
            if (resumed)
            {
                App.LogTelemetry("UnsentImageResumeQueued", null, new Dictionary<string, string> {
                    { "appImageId", imgId.ToString("D") },
                    { "file", workingFile.Name ?? "(unknown)" },
                    { "failedResends", clearedSends.ToString() } });
            }

            // A failed delete is only logged and not rethrown, so publishing still counts as done.
            try { await workingFile.DeleteAsync(StorageDeleteOption.PermanentDelete); }
            catch (Exception cleanupEx)
            {
                App.LogTelemetry("Capture working cleanup delete failed", cleanupEx,
                    new Dictionary<string, string> { { "fileName", workingFile.Name } });
            }
        }

        /// <summary>
        /// Rebuilds the inbox PNG and thumbnail for an ingested image when they are
        /// missing, unless ingest media preparation already handled it.
        /// </summary>
        public static async Task EnsureIngestMediaReadyAsync(Img img)
        {
            if (img == null || img.Id == Guid.Empty) return;

            try
            {
                // When the shared preparation step reports true for this id, its media are taken
                // as ready and nothing is rebuilt here.
                if (await IngestMediaPreparation.JoinAsync(img.Id).ConfigureAwait(false)) return;
                if (aImgInboxFolder == null) return;

                string pngName = img.Id.ToString() + ".PNG";
                bool pngExists = false;
                long pngSize = 0L;
                // Any failure to open or stat the PNG, including a missing file, leaves pngExists
                // false and pngSize 0.
                try
                {
                    var pngFile = await aImgInboxFolder.GetFileAsync(pngName);
                    var props = await pngFile.GetBasicPropertiesAsync();
                    pngExists = true;
                    pngSize = (long)props.Size;
                }
                catch
                {
                    pngExists = false;
                }

                // Whether to rebuild depends on the file type, the local-thumbnail setting, and
                // whether the PNG exists and how large it is.
                if (!IngestMediaPlan.NeedsMediaRebuild(img.FileType, App.aCreateLocalThumbnails, pngExists, pngSize)) return;

                App.LogTelemetry("Ingest media rebuild", null, new Dictionary<string, string>
                {
                    { "imageId", img.Id.ToString() },
                    { "fileType", img.FileType ?? "" }
                });

                // The original is expected as "HD_" + id + "." + the upper-cased file type; a null
                // FileType throws here and ends up in the outer catch.
                StorageFile hdFile = await aImgInboxFolder.GetFileAsync("HD_" + img.Id.ToString() + "." + img.FileType.ToUpper());
                StorageFile pngVersion = await new ImgLoadMgr().CreatePngVersion(hdFile, img.Id);
                // When no PNG can be made, the bundled placeholder image is copied under the PNG
                // name and no thumbnail is created.
                if (pngVersion == null)
                {
                    StorageFile placeholder = await aAppFolder.GetFileAsync("Assets\\PlaceholderImage.png");
                    StorageFile target = await aImgInboxFolder.CreateFileAsync(pngName, CreationCollisionOption.ReplaceExisting);
                    await placeholder.CopyAndReplaceAsync(target);
                }
                else
                {
                    StorageFile thumbFile = await aImgInboxFolder.CreateFileAsync("THUMBNAIL_" + img.Id.ToString() + ".PNG", CreationCollisionOption.ReplaceExisting);
                    await CreateThumbnail(img, pngVersion, thumbFile, hdFile);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the image id rather than rethrown, so callers carry on
                // after a failed rebuild.
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                    "EnsureIngestMediaReadyAsync: media rebuild failed for image " + (img != null ? img.Id.ToString() : "(null)"));
            }
        }

        /// <summary>
        /// Oldest dropped file in the i folder that belongs to the given capture (each
        /// capture is an .xml+.pdf pair sharing one tag). Prefers the .xml sidecar
        /// (v=2 carousel resume) and remembers the tag. Null when nothing is found —
        /// the card then shows no image.
        /// </summary>
        public static async Task<StorageFile> TryGetOldestWorkingFileAsync(string pdfDisplayName)
        {
            // Prefer the .xml sidecar (v=2 carousel resume) over the paired .pdf.
            try
            {
                // TryGetItemAsync yields null for a missing name, and a folder with that name is
                // not a StorageFile, so both cases fall through to the tag sweep.
                var item = await aWorkingFolder.TryGetItemAsync(pdfDisplayName + ".xml");
                if (item is StorageFile sidecar) return sidecar;
            }
            catch { /* not a plain item — fall through to the sweep */ }

            // Without a tag there is nothing to match files against, so the result is null.
            string tag = ExtractWorkingFolderTag(pdfDisplayName);
            if (string.IsNullOrEmpty(tag)) return null;

            try
            {
                // Files are ordered by capture time, then by name. For example, times 1000 and 500
                // put the 500 file first. A file whose name gives no time sorts as long.MaxValue,
                // after every timed file.
                var files = await aWorkingFolder.GetFilesAsync();
                // Instrument sequence first; file name as tie-break and fallback for
                // no-timestamp sets. Oldest = the first instrument reading captured.
                var ordered = files
                    .Where(f => string.Equals(ExtractWorkingFolderTag(f.Name), tag, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new
                    {
                        File = f,
                        Identity = SolosLensmeterExport.ParseFileName(WorkingFileKey.Of(f.Name))
                    })
                    .OrderBy(x => x.Identity?.CaptureMillis ?? long.MaxValue)
                    .ThenBy(x => x.File.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (ordered.Count > 0)
                {
                    // The tag is remembered from the chosen oldest file, not from the display name
                    // passed in.
                    RememberSolosFolderTag(WorkingFileKey.Of(ordered[0].File.Name));
                    return ordered[0].File;
                }
            }
            catch { /* unreadable folder — fall through to empty state */ }

            return null;
        }

        /// <summary>
        /// Settles a save claim: clears the unsent mark when the capture went out (or its
        /// working file is gone), records a failed resend otherwise, and always releases
        /// the claim.
        /// </summary>
        private static async Task FinishSaveClaimAsync(SaveClaimHolder claim, StorageFile workingFile)
        {
            // Without a claim or an image id there is no save to release, so the method returns at
            // once.
            if (claim == null || claim.ImageId == Guid.Empty) return;

            try
            {
                bool clearUnsent = false;
                if (claim.Published)
                {
                    // A published capture clears the unsent mark only when it was resumed or had
                    // been marked unsent.
                    clearUnsent = claim.Resumed || claim.UnsentMarked;
                }
                else if (claim.Resumed)
                {
                    // The working file is gone, for example deleted by
                    // PublishSavedWorkingFileAsync or removed elsewhere, so there is nothing left
                    // to resend: the retry entry is dropped and the mark cleared.
                    if (!(workingFile != null && File.Exists(workingFile.Path)))
                    {
                        sUnsentImageRetry.Forget(claim.RetryKey);
                        clearUnsent = true;
                    }
                    else if (!DiskSpaceGuard.WaitingAfterDiskFull)
                    {
                        // While DiskSpaceGuard is waiting after a full disk, a failed resend is
                        // not recorded.
                        sUnsentImageRetry.RecordFailedResend(claim.RetryKey, DateTimeOffset.UtcNow);
                    }
                }

                if (clearUnsent)
                {
                    try
                    {
                        await LocalDicomIndexStore.Instance.TryClearUnsentSaveAsync(claim.ImageId).ConfigureAwait(false);
                    }
                    catch (Exception clearEx)
                    {
                        App.LogTelemetry("UnsentMarkClearFailed", clearEx, new Dictionary<string, string> {
                            { "appImageId", claim.ImageId.ToString("D") } });
                    }
                }
            }
            finally
            {
                // The claim is released in finally, so it is freed even when clearing the mark
                // throws.
                ReleaseSave(claim.ImageId, claim.Token);
            }
        }

        /// <summary>
        /// Reads the whole file into one array sized from the stream, and returns null when opening
        /// or reading fails.
        /// </summary>
        public static async Task<byte[]> GetBytesFromFile(StorageFile storageFile)
        {
            byte[] fileBytes = null;
            string errorMessage = string.Empty;
            try
            {
                var stream = await storageFile.OpenReadAsync();
                using (var reader = new DataReader(stream))
                {
                    fileBytes = new byte[stream.Size];
                    await reader.LoadAsync((uint)stream.Size);
                    reader.ReadBytes(fileBytes);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            // The log is written on error, and also on success when the debug flag is set.
            if (!string.IsNullOrWhiteSpace(errorMessage) || App.aDebug)
            {
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), errorMessage,
                    "GetBytesFromFile: error pulling file into byte array, probably in preparation for calling cloud rendering service");
            }
            return fileBytes;
        }
    }
}
