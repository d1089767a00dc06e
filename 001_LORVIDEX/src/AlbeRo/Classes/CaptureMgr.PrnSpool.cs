/*
 * Incoming print-job files and other stabilized capture files are handled here. Size and spool
 * files are renamed in place to one shared working name built from mTempFileNameRoot, so a new
 * arrival of the same kind replaces the previous working copy; a status line naming the device is
 * posted first. Other files are routed by extension to type-specific handlers, and the caller's
 * pass observation counts those handed to a handler.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        private static async System.Threading.Tasks.Task ProcessPrnSizeFile(Windows.Storage.StorageFile sourcePrnFile)
        {
            // The extension is dropped and the name lower-cased before the device part is taken
            // from it; that part is upper-cased again for the status text.
            var baseName = System.IO.Path.GetFileNameWithoutExtension(sourcePrnFile.Name).ToLower();
            var argdevice = Utils.GetFileNamePart(baseName, "device");
            App.PostLiveTower(true, $"{argdevice.ToUpper()} Sending");
            // Rename size file to the working name
            var errorMsg = string.Empty;
            try
            {
                // ReplaceExisting lets a new size file overwrite a working .size file left by an
                // earlier job instead of throwing on the name collision.
                await sourcePrnFile.RenameAsync($"{mTempFileNameRoot}.size", Windows.Storage.NameCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                // A failed rename is not rethrown; only its message is kept for the log below, so
                // the caller carries on without an exception.
                errorMsg = ex.Message;
            }

            // The log also runs whenever App.aDebug is set, then with an empty message, and its
            // task is discarded unawaited, so a slow or failing log write neither delays nor fails
            // this method.
            if (!string.IsNullOrWhiteSpace(errorMsg) || App.aDebug)
            {
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), errorMsg, "ProcessPrnSpoolFile: renaming size file received " + baseName);
            }
        }

        private static async System.Threading.Tasks.Task ProcessPrnSpoolFile(Windows.Storage.StorageFile sourcePrnFile)
        {
            var baseName = System.IO.Path.GetFileNameWithoutExtension(sourcePrnFile.Name).ToLower();
            var argdevice = Utils.GetFileNamePart(baseName, "device");
            App.PostLiveTower(true, $"{argdevice.ToUpper()} Printing");
            // We have an *.spool file to process.
            var errorMsg = string.Empty;
            try
            {
                // Same rename as the size file but with the .spool extension; both working files
                // share one root name and differ only by extension.
                await sourcePrnFile.RenameAsync($"{mTempFileNameRoot}.spool", Windows.Storage.NameCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }

            if (!string.IsNullOrWhiteSpace(errorMsg) || App.aDebug)
            {
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), errorMsg, "ProcessPrnSpoolFile: renaming spool file received " + baseName);
            }
        }

        /// <summary>
        /// Per-type dispatch for one stabilized incoming file. Routes PDF / IMG (PNG /
        /// JPG / JPS / JPEG / BMP / AVI / MP4) / TIF / DCM / PRN / camera command extensions
        /// to their handlers; PRE and IMAGEINFO files are deleted; unsupported file types
        /// are set aside.
        /// </summary>
        private static async System.Threading.Tasks.Task ProcessStabilizedFile(Windows.Storage.StorageFile workingFile, CaptureMgr.WatchPassObservation passObservation)
        {
            // Upper-casing makes the match case-insensitive, e.g. "scan.Jpg" gives ".JPG";
            // FileType includes the leading dot.
            switch (workingFile.FileType.ToUpper())
            {
                case ".PDF":
                    await ProcessNewPdfFileAsync(workingFile).ConfigureAwait(false);
                    passObservation.Processed++;
                    break;
                case ".PNG":
                case ".JPG":
                case ".JPS":
                case ".AVI":
                case ".MP4":
                case ".JPEG":
                case ".BMP":
                    await ProcessNewImgFileAsync(workingFile).ConfigureAwait(false);
                    passObservation.Processed++;
                    break;
                case ".TIF":
                case ".TIFF":
                    await HandleNewTifFileAsync(workingFile).ConfigureAwait(false);
                    passObservation.Processed++;
                    break;
                case ".DCM":
                    await ProcessNewDicomAsync(workingFile).ConfigureAwait(false);
                    passObservation.Processed++;
                    break;
                case ".PRE":
                    // Delete failures are swallowed, and a deleted PRE file is not counted in
                    // Processed.
                    try { await workingFile.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
                    break;
                case ".PRN":
                    await ProcessPrnFileAsync(workingFile).ConfigureAwait(false);
                    passObservation.Processed++;
                    break;
                case ".CANON":
                case ".NIKON":
                    // Unlike the other handler calls, this await does not use
                    // ConfigureAwait(false), so it resumes on the captured context.
                    await ProcessNewCameraCmdAsync(workingFile);
                    passObservation.Processed++;
                    break;
                case ".IMAGEINFO":
                    try { await workingFile.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
                    break;
                // Files reaching this branch are not counted in Processed.
                default:
                    // Unsupported file types are set aside.
                    await SetAsideUnsupportedWorkingFileAsync(workingFile).ConfigureAwait(false);
                    break;
            }
        }
    }
}
