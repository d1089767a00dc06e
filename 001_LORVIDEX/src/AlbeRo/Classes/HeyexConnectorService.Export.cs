/*
 * Writes training-export copies of HEYEX series and pool objects into the configured export
 * folder, and resolves the folder a series lives in. Each export method fetches the export folder,
 * opens or creates a nested folder path under it, writes the payload files and increments shared
 * counters with Interlocked. Failures are logged through a throttled stage record and returned as
 * false rather than thrown. The series lookup either defers to the image-pool lookup or does a
 * guarded, time-limited lookup in the patients folder.
 */
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Heidelberg;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        #region Orchestration internals

        /// <summary>
        /// Folder segments are opened in order with OpenIfExists, so a repeated export reuses the
        /// existing path. The manifest is written only after every payload file, so an exception in
        /// any earlier write leaves no manifest from this call.
        /// </summary>
        private async Task<bool> ExportTrainingBundleAsync(HeyexExportBundle bundle, byte[] optBytes, byte[] irBytes)
        {
            StorageFolder exportFolder;
            try
            {
                exportFolder = await ConfigService.GetHeyexExportFolder();
            }
            catch (Exception e)
            {
                // An exception while resolving the folder counts as a failure and is logged.
                Interlocked.Increment(ref mExportFailedCount);
                await RecordThrottledStageAsync("heyex-export-folder-missing", "The training export folder grant no longer opens; the series was still handed to Working. exceptionType=" + e.GetType().Name);
                return false;
            }

            // A null folder returns false without counting a failure or logging anything, unlike
            // the exception path above.
            if (exportFolder == null)
            {
                return false;
            }

            try
            {
                StorageFolder parent = exportFolder;
                foreach (string desiredName in bundle.RelativeFolderSegments)
                {
                    parent = await parent.CreateFolderAsync(desiredName, CreationCollisionOption.OpenIfExists);
                }

                await WriteExportFileAsync(parent, bundle.FileNames.Opt, optBytes);
                // The IR file is written only when both its bytes and its file name are present;
                // otherwise it is skipped without error.
                if (irBytes != null && bundle.FileNames.Ir != null)
                {
                    await WriteExportFileAsync(parent, bundle.FileNames.Ir, irBytes);
                }

                // Segmentation JSON and binary are written as a pair, only when the bundle reports
                // layers.
                if (bundle.HasLayers)
                {
                    await WriteExportTextAsync(parent, bundle.FileNames.SegmentationJson, bundle.SegmentationJson);
                    await WriteExportFileAsync(parent, bundle.FileNames.SegmentationBin, bundle.SegmentationBinary);
                }

                await WriteExportTextAsync(parent, "manifest.json", bundle.ManifestJson);
                Interlocked.Increment(ref mExportedCount);
                return true;
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref mExportFailedCount);
                // The HResult is formatted as eight uppercase hex digits, so -2147024891 is logged
                // as hresult=0x80070005.
                await RecordThrottledStageAsync("heyex-export-failed", "The training export could not be written; the series was still handed to Working. exceptionType=" + e.GetType().Name + " hresult=0x" + e.HResult.ToString("X8", CultureInfo.InvariantCulture));
                return false;
            }
        }

        private async Task<bool> ExportPoolObjectAsync(HeyexSeriesIndexEntry entry, PoolObject main, PoolObject ir)
        {
            StorageFolder exportFolder;
            try
            {
                exportFolder = await ConfigService.GetHeyexExportFolder();
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref mExportFailedCount);
                await RecordThrottledStageAsync("heyex-export-folder-missing", "The training export folder grant no longer opens; the object was still handed to Working. exceptionType=" + e.GetType().Name);
                return false;
            }

            if (exportFolder == null)
            {
                return false;
            }

            try
            {
                // The target path is heyex2/Pid/Eid/Sid, with numbers formatted in the invariant
                // culture. For example, Pid 42, Eid 7 and Sid 3 give heyex2/42/7/3.
                StorageFolder parent = await exportFolder.CreateFolderAsync("heyex2", CreationCollisionOption.OpenIfExists);
                parent = await parent.CreateFolderAsync(entry.Pid.ToString(CultureInfo.InvariantCulture), CreationCollisionOption.OpenIfExists);
                parent = await parent.CreateFolderAsync(entry.Eid.ToString(CultureInfo.InvariantCulture), CreationCollisionOption.OpenIfExists);
                parent = await parent.CreateFolderAsync(entry.Sid.ToString(CultureInfo.InvariantCulture), CreationCollisionOption.OpenIfExists);

                await WriteExportFileAsync(parent, main.Name, main.Bytes);
                // The IR object is optional; only the main object is required.
                if (ir != null)
                {
                    await WriteExportFileAsync(parent, ir.Name, ir.Bytes);
                }

                Interlocked.Increment(ref mExportedCount);
                return true;
            }
            catch (Exception e)
            {
                Interlocked.Increment(ref mExportFailedCount);
                await RecordThrottledStageAsync("heyex-export-failed", "The training export could not be written; the object was still handed to Working. exceptionType=" + e.GetType().Name + " hresult=0x" + e.HResult.ToString("X8", CultureInfo.InvariantCulture));
                return false;
            }
        }

        /// <summary>
        /// Returns null rather than throwing for a null entry, a missing folder name or a negative
        /// Pid.
        /// </summary>
        private static async Task<StorageFolder> TryGetSeriesFolderAsync(HeyexSeriesIndexEntry entry, HeyexRootLayout layout, CancellationToken ct)
        {
            if (entry == null || string.IsNullOrEmpty(entry.FolderName) || entry.Pid < 0)
            {
                return null;
            }

            // The image-pool path is taken when either the entry or the whole layout is marked as
            // an image pool.
            if (entry.IsImagePool || layout.Kind == HeyexStoreKind.ImagePool)
            {
                return await TryGetImagePoolFolderAsync(layout, entry, ct);
            }

            // The lookup is bounded by the store timeout and the token. The "as" cast yields null
            // when the name resolves to a file instead of a folder.
            IStorageItem item = await GuardAsync(layout.Patients.TryGetItemAsync(entry.FolderName), HeyexSettlePolicy.StoreLookupTimeout, ct, "patient folder");
            return item as StorageFolder;
        }

        #endregion
    }
}
