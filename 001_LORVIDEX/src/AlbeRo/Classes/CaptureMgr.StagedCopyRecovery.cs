/*
 * Maintains the capture Working folder. Leftover "~inbox-*.copying" staged copies are either
 * promoted under a recovered name or set aside as ".partial", and old partials are deleted. Other
 * members restart the watchers after a fault, record a copied file's arrival, run a Working pass
 * after a disk-full wait, and resize an image by transcoding. These members share static state:
 * the next-recovery timestamp, the Working pass gate, the watcher flag, the inbox round lock and
 * the two retry collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Recovers staged inbox copies left in the Working folder: whole copies are promoted,
        /// partial ones are set aside and reclaimed once they are old enough.
        /// </summary>
        private static async Task StagedCopyRecoveryAsync()
        {
            // The field is read once into a local, so the rest of the run uses one folder value
            // even if the field changes meanwhile.
            StorageFolder? storageFolder = aWorkingFolder;

            if (storageFolder == null)
            {
                return;
            }

            // Push the next recovery attempt an hour ahead, so a folder that stays unlistable
            // cannot stampede the store.
            Interlocked.Exchange(ref sNextStagingRecoveryUtcTicks, DateTimeOffset.UtcNow.AddHours(1).UtcTicks);

            DateTime utcNow = DateTime.UtcNow;
            // A copy counts as settled only if it was created before this cutoff; at 12:00 UTC, a
            // file created at 11:55 is skipped and one created at 11:45 is handled.
            DateTime safeBefore = utcNow - TimeSpan.FromMinutes(10);
            List<string> stagedCopies;
            List<string> partialCopies;

            try
            {
                // Both lists are taken before any rename, so a copy turned into ".partial" during
                // this run is not in partialCopies and cannot be deleted until a later run.
                stagedCopies = Directory.EnumerateFiles(storageFolder.Path, "~inbox-*.copying").ToList();
                partialCopies = Directory.EnumerateFiles(storageFolder.Path, "~inbox-*.partial").ToList();
            }
            catch (Exception ex)
            {
                await AppendCapturePipelineDiagnosticAsync("watch-staging-recovery-failed",
                    string.Format("Listing staged copies in the working folder threw. exceptionType={0} message={1}",
                        ex.GetType().Name, ex.Message));
                // A listing failure ends the whole run; the next attempt was already pushed an
                // hour ahead above.
                return;
            }

            foreach (string stagedCopyPath in stagedCopies)
            {
                try
                {
                    // A copy stamped in the last ten minutes may belong to the in-flight drain.
                    if (File.GetCreationTimeUtc(stagedCopyPath) > safeBefore)
                    {
                        continue;
                    }

                    string stagedName = Path.GetFileName(stagedCopyPath);

                    if (!InboxStagingName.TryParse(stagedName, out string ingestId, out long expectedSize, out string extension))
                    {
                        // Names that do not parse are left in place untouched.
                        continue;
                    }

                    // The on-disk length is the actual size; expectedSize comes from the name
                    // itself.
                    long actualSize = new FileInfo(stagedCopyPath).Length;
                    StorageFile stagedCopyFile = await StorageFile.GetFileFromPathAsync(stagedCopyPath).AsTask().ConfigureAwait(false);

                    if (InboxStagingName.IsRecoverable(expectedSize, actualSize, extension))
                    {
                        StorageFile? promoted = await PromoteStagedCopyAsync(
                            stagedCopyFile, "INBOX_RECOVERED_" + ingestId + extension, extension).ConfigureAwait(false);

                        // When promotion returns null, the copy stays staged and is not noted or
                        // passed on. It is still logged and counted, and the continue below keeps
                        // it from being renamed, so a later run can try it again.
                        if (promoted != null)
                        {
                            await NoteWorkingArrivalAsync(promoted).ConfigureAwait(false);
                            StartWorkingFolderPass();
                        }

                        await AppendCapturePipelineDiagnosticAsync("watch-staging-recovered",
                            string.Format("A whole staged copy was left in the working folder ({0}); it is {1}.",
                                stagedName, promoted == null ? "still staged" : promoted.Name));

                        App.LogTelemetry("InboxStagingRecovered", null, new Dictionary<string, string>
                        {
                            ["stagedName"] = stagedName,
                            ["workingName"] = promoted == null ? string.Empty : promoted.Name
                        });

                        continue;
                    }

                    // Anything else is partial and can never be a complete DICOM. Keep it a week for
                    // diagnosis, then reclaim it.
                    string partialName = "~inbox-" + stagedName.Substring("~inbox-".Length,
                        stagedName.Length - "~inbox-".Length - ".copying".Length) + ".partial";
                    // The new name swaps the ".copying" suffix for ".partial" and keeps the middle
                    // unchanged, e.g. "~inbox-abc.copying" becomes "~inbox-abc.partial"; an
                    // existing partial with that name is overwritten.
                    await stagedCopyFile.RenameAsync(partialName, NameCollisionOption.ReplaceExisting);

                    // stagedCopyFile.Name is read after the rename, so the message shows the new
                    // ".partial" name.
                    await AppendCapturePipelineDiagnosticAsync("watch-staging-partial",
                        string.Format("A partial staged copy was left in the working folder ({0}, {1} of {2} bytes); set aside as {3} for a week.",
                            stagedName, actualSize, expectedSize, stagedCopyFile.Name));
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the loop moves on to the next copy.
                    await AppendCapturePipelineDiagnosticAsync("watch-staging-recovery-failed",
                        string.Format("Recovering a staged copy threw. file={0} exceptionType={1} message={2}",
                            Path.GetFileName(stagedCopyPath), ex.GetType().Name, ex.Message));
                }
            }

            // The cutoff uses the current time after the first loop, so anything created more than
            // PartialKeptFor ago is due for deletion.
            DateTime partialCutoff = DateTime.UtcNow - InboxStagingName.PartialKeptFor;

            foreach (string partialCopyPath in partialCopies)
            {
                try
                {
                    if (File.GetCreationTimeUtc(partialCopyPath) < partialCutoff)
                    {
                        // Deletion is permanent, bypassing the recycle bin; any error is
                        // swallowed, and the file is considered again on a later run.
                        await (await StorageFile.GetFileFromPathAsync(partialCopyPath).AsTask().ConfigureAwait(false))
                            .DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                }
                catch { }
            }
        }

        private static async Task RestartWatchersAsync()
        {
            // Clear the Working pass gate and an idle round lock, drop the Working watch,
            // then rebuild the inbox watchers.
            sWorkingPassGate.ResetAfterFault();
            isWatcherWorking = false;
            // The round lock is released only if it has been idle for two minutes, so a round
            // active more recently keeps its lock.
            sInboxRoundLock.ReleaseIfIdleFor(TimeSpan.FromMinutes(2), InboxClockTicks());
            DropWorkingWatch();
            await WatchFolder(true);
        }

        /// <summary>
        /// Registers a copied file's origin and inbox tracking before announcing its arrival, then
        /// counts it in the round's tally; subFolder may be null, in which case a null path is
        /// recorded.
        /// </summary>
        private static async Task RecordWorkingArrivalAsync(StorageFile copiedWorkingFile, string newFileName, StorageFolder subFolder,
            string originalFileName, DateTimeOffset watchFileSeenAtUtc, InboxRoundTally tally)
        {
            TrackWorkingFileOrigin(copiedWorkingFile, newFileName, subFolder?.Path,
                originalFileName, watchFileSeenAtUtc);
            TrackInboxWorkingFile(copiedWorkingFile, newFileName);
            await NoteWorkingArrivalAsync(copiedWorkingFile).ConfigureAwait(false);
            tally.WorkingArrivals++;
        }

        private static async Task RunWorkingPassAfterDiskFullAsync()
        {
            // No pass runs unless storage is authenticated and the tenant is Production or
            // Preprod.
            if (!StorageMgr.CheckIfAuthenticated())
            {
                return;
            }

            if (App.aTenantStatus != TenantStatus.Production && App.aTenantStatus != TenantStatus.Preprod)
            {
                return;
            }

            // Both retry collections are emptied first, so earlier retry bookkeeping does not
            // carry into this pass.
            sUnsentImageRetry.Clear();
            sWorkingRetry.Clear();

            try
            {
                await ProcessWorkingFolder();
            }
            catch (Exception ex)
            {
                // The exception is logged with its HResult as eight hex digits and not rethrown,
                // so callers waiting on disk-full recovery continue.
                await AppendCapturePipelineDiagnosticAsync("disk-full-recovery-pass-exception",
                    string.Format("The Working pass after a disk-full wait threw. exceptionType={0} hresult=0x{1:X8} message={2}",
                        ex.GetType().Name, ex.HResult, ex.Message));
            }
        }

        /// <summary>
        /// Writes a scaled copy of sourceFile into resizedImageFile and returns that same file
        /// object; toWidth serves as both the width and height bound.
        /// </summary>
        public static async Task<StorageFile> ResizeImageAsync(StorageFile sourceFile, StorageFile resizedImageFile, int toWidth)
        {
            using IRandomAccessStream sourceStream = await sourceFile.OpenReadAsync();
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(sourceStream);

            using (IRandomAccessStream resizedStream = await resizedImageFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                // The sizes are computed from the oriented pixel dimensions; index 0 is used as
                // the scaled width and index 1 as the scaled height.
                int[] sampleSize = Utils.CalculateSampleSize(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight, toWidth, toWidth);
                // Transcoding from the decoder keeps the source image's format while applying the
                // transform set below.
                BitmapEncoder encoder = await BitmapEncoder.CreateForTranscodingAsync(resizedStream, decoder);
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Linear;
                encoder.BitmapTransform.ScaledWidth = (uint)sampleSize[0];
                encoder.BitmapTransform.ScaledHeight = (uint)sampleSize[1];
                // The flush happens inside the using block, so the resized data is written before
                // the stream is disposed and the file is returned.
                await encoder.FlushAsync();
            }

            return resizedImageFile;
        }
    }
}
