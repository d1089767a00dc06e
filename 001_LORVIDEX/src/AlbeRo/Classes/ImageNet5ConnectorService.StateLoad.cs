/*
 * Loads the connector's saved state and runs its poll timer. Each loader reads a text file from
 * the app's local folder and falls back to a fresh object when the file is missing. Some loaders
 * also fall back when the file cannot be parsed, but the seen ledger throws instead. The two
 * flag-guarded loaders skip the call entirely when their in-flight flag is already set. The timer
 * callback ignores ticks from a replaced timer and lets only one poll run at a time. It stops the
 * service when no lane is enabled or storage is not authenticated. A failed lane walk backs off
 * only that lane.
 */
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Starts a walk step only when the lane's walk place is still unknown and its back-off
        /// deadline has passed. A failure pushes that lane's deadline out by
        /// ScreenListRetryInterval from the time taken on entry.
        /// </summary>
        private async Task EnsureWalkOrBackOffAsync(ImageNet5SqlReader reader, bool oct, OptosLocalBackfillWindow window, long nowLocalTicks)
        {
            // Back-off deadlines are kept in UTC ticks, separate from the local ticks passed to
            // the walk for its window.
            long utcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if ((oct ? OctWalkPlace : PhotoWalkPlace).Known || utcTicks < (oct ? mNextOctScreenListUtcTicks : mNextPhotoScreenListUtcTicks))
                return;

            try
            {
                await AdvanceLaneWalkAsync(oct, BackfillNewestFirst, reader, window, nowLocalTicks);
            }
            catch (Exception ex)
            {
                // A failed list read backs off this lane only; live work carries on.
                if (oct)
                    mNextOctScreenListUtcTicks = utcTicks + ScreenListRetryInterval.Ticks;
                else
                    mNextPhotoScreenListUtcTicks = utcTicks + ScreenListRetryInterval.Ticks;
                await RecordThrottledStageAsync(
                    "imagenet5-screen-list-failed-" + (oct ? OwedOctLane : OwedPhotoLane),
                    "The walk's list could not be read for the card; live work goes on, tried again in 5 min. " + SafeDiagnosticText(ex.Message, 300));
            }
        }

        private static async Task<OptosLocalSeenLedger> LoadSeenLedgerAsync(string fileName)
        {
            // The null check covers both a missing item and an item that is not a file, since the
            // as cast yields null in that case. Either case gives a new ledger with the v1 header.
            StorageFile file = await ApplicationData.Current.LocalFolder.TryGetItemAsync(fileName) as StorageFile;
            if (file == null)
                return new OptosLocalSeenLedger("# imagenet5-ledger v1");

            string text = await FileIO.ReadTextAsync(file);
            // Unlike the outcomes and upload-size files, unreadable text here throws rather than
            // starting over.
            if (!OptosLocalSeenLedger.TryDeserialize(text, "# imagenet5-ledger v1", out OptosLocalSeenLedger ledger))
                throw new InvalidDataException("The IMAGEnet seen ledger " + fileName + " is invalid.");
            return ledger;
        }

        private async Task LoadOutcomesAsync()
        {
            // If the flag is already set, nothing is read and mOutcomesLoadedFromFile keeps its
            // current value.
            if (Interlocked.CompareExchange(ref mOutcomesPersistInFlight, 1, 0) != 0)
                return;
            try
            {
                try
                {
                    string text = null;
                    StorageFile file = await ApplicationData.Current.LocalFolder.TryGetItemAsync(OutcomesFileName) as StorageFile;
                    if (file != null)
                        text = await FileIO.ReadTextAsync(file);

                    TransferOutcomeLedger ledger = null;
                    // A missing file leaves text null and yields a fresh ledger silently. Only
                    // text that exists but fails to parse is logged before being replaced.
                    if (text != null && !TransferOutcomeLedger.TryDeserialize(text, OutcomesHeader, out ledger))
                    {
                        ledger = null;
                        await RecordStageAsync("imagenet5-outcomes-invalid", "The transfer outcomes could not be read; starting them again.");
                    }
                    // Volatile.Write makes the new ledger visible to other threads that read the
                    // field.
                    Volatile.Write(ref mOutcomesLoadedFromFile, ledger ?? new TransferOutcomeLedger(OutcomesHeader));
                }
                catch (Exception ex)
                {
                    // After an I/O failure mOutcomesLoadedFromFile is left unchanged.
                    await RecordThrottledStageAsync("imagenet5-outcomes-io-failed", "read " + ex.GetType().Name);
                }
            }
            finally
            {
                Interlocked.Exchange(ref mOutcomesPersistInFlight, 0);
            }
        }

        private async Task LoadUploadSizesAsync()
        {
            if (Interlocked.CompareExchange(ref mUploadSizesIoInFlight, 1, 0) != 0)
                return;
            try
            {
                try
                {
                    string text = null;
                    StorageFile file = await ApplicationData.Current.LocalFolder.TryGetItemAsync(UploadSizesFileName) as StorageFile;
                    if (file != null)
                        text = await FileIO.ReadTextAsync(file);

                    ImageNet5UploadSizes loaded = null;
                    // This is true only when a file existed and its text failed to parse. A
                    // missing file is not counted as unreadable.
                    bool unreadable = text != null && !ImageNet5UploadSizes.TryDeserialize(text, out loaded);
                    lock (mUploadSizesLock)
                    {
                        ImageNet5UploadSizes sizes = unreadable || loaded == null ? new ImageNet5UploadSizes() : loaded;
                        // Sizes already recorded in memory are merged into the loaded set, so
                        // entries gathered before the load completed are kept.
                        sizes.MergeFrom(mUploadSizes);
                        mUploadSizes = sizes;
                        mUploadSizesLoaded = true;
                        // The |= marks the set dirty after a reset and keeps any dirty state that
                        // was already set.
                        mUploadSizesDirty |= unreadable;
                    }
                    if (unreadable)
                        await RecordStageAsync("imagenet5-upload-sizes-reset", "The upload sizes file was unreadable and starts empty; earlier uploads count as not sized.");
                }
                catch (Exception ex)
                {
                    await RecordThrottledStageAsync("imagenet5-upload-sizes-io-failed",
                        "read " + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                }
            }
            finally
            {
                Interlocked.Exchange(ref mUploadSizesIoInFlight, 0);
            }
        }

        /// <summary>
        /// This is async void because it is a timer callback. Everything after the generation check
        /// runs inside try blocks that catch exceptions.
        /// </summary>
        private async void OnPollTimer(ThreadPoolTimer timer)
        {
            int runGeneration;
            lock (mTimerLock)
            {
                // A tick from a timer that has since been replaced is ignored.
                if (timer != mTimer)
                    return;
                // The generation is read under the same lock as the timer check, so this poll is
                // tagged with the run the timer belonged to.
                runGeneration = mRunGeneration;
            }
            // A tick that arrives while a poll is still running is dropped rather than queued.
            // Either early return skips the telemetry report.
            if (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
                return;

            Stopwatch stopwatch = Stopwatch.StartNew();
            PollTelemetrySample sample = new PollTelemetrySample();
            bool failed = false;
            try
            {
                try
                {
                    mActivePollGeneration = runGeneration;
                    // If lanes are enabled but storage is not authenticated, the service stops as
                    // "stopped". Only when every lane is disabled are store sizes forgotten and
                    // the reason given as "disabled".
                    if (!AnyLaneEnabled || !StorageMgr.CheckIfAuthenticated())
                    {
                        if (!AnyLaneEnabled)
                            ForgetStoreSizes();
                        StopCore(AnyLaneEnabled ? "stopped" : "disabled");
                        return;
                    }
                    await PollAsync(runGeneration, sample);
                }
                catch (Exception ex)
                {
                    failed = true;
                    await SetFailureAsync("copy failed", "imagenet5-copy-failed",
                        "phase=poll-unhandled exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture),
                        false);
                }
            }
            finally
            {
                ReportPollTelemetry(runGeneration, stopwatch.ElapsedMilliseconds, failed, sample);
                // The field is cleared only if it still holds this poll's generation, so a value
                // written by a later poll is kept.
                if (mActivePollGeneration == runGeneration)
                    mActivePollGeneration = 0;
                Interlocked.Exchange(ref mPollInFlight, 0);
            }
        }

        private static async Task<IReadOnlyList<StorageFolder>> ListArchiveDiskFoldersAsync(string archiveFolder)
        {
            // The configured archive folder is preferred, with the direct path as fallback. Null
            // is returned when neither resolves, and an empty list when no child folder matches.
            StorageFolder root = await ConfigService.GetImageNet5OctArchiveFolderAsync().ConfigureAwait(false)
                ?? await ConfigService.TryGetDirectFolderAsync(archiveFolder).ConfigureAwait(false);
            if (root == null)
                return null;

            IReadOnlyList<StorageFolder> children = await root.GetFoldersAsync();
            return children
                .Where(child => child != null && ImageNet5StoreSize.IsArchiveDiskFolder(child.Name))
                .ToList();
        }
    }
}
