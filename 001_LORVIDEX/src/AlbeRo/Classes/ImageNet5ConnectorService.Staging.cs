/*
 * Moves fetched bytes into the app's working folder through a temporary staging file, and manages
 * a single in-flight poll flag. The staging file is written, size-checked and copied, and is
 * always emptied and deleted afterwards; a separate sweep clears staging files left by earlier
 * runs. mPollInFlight is claimed by TryEnterPollAsync through compare-exchange, and StopAsync
 * waits on it for a bounded time. Today's catch-up rows are cached per lane for the current local
 * day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// The staging name comes from sStaging.Next and is created with FailIfExists, so an
        /// existing file of that name makes the call throw before any bytes are written.
        /// </summary>
        private static async Task StageWorkingFileAsync(OctCandidate candidate, byte[] bytes, string workingName, string stageSuffix)
        {
            StorageFile staged = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(sStaging.Next(stageSuffix), CreationCollisionOption.FailIfExists);
            try
            {
                await FileIO.WriteBytesAsync(staged, bytes);
                BasicProperties properties = await staged.GetBasicPropertiesAsync();
                // A size mismatch throws, but the finally block below still empties and deletes
                // the staged file.
                if (CheckedSize(properties.Size) != bytes.Length)
                {
                    throw new IOException("The app-owned DICOM staging copy size did not match the written object.");
                }
                // The origin is recorded before the copy, so it already exists when the file
                // reaches the working folder and NoteWorkingArrivalAsync runs.
                CaptureMgr.TrackWorkingFileOrigin(null, workingName, candidate.SourceFolderPath, candidate.SourceFileName, null);
                try
                {
                    // FailIfExists keeps an existing working file; an exception with the HResult
                    // filtered below is swallowed, and cleanup still runs.
                    StorageFile working = await staged.CopyAsync(App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                    await CaptureMgr.NoteWorkingArrivalAsync(working);
                }
                catch (Exception ex) when (ex.HResult == -2147024713)
                {
                }
            }
            finally
            {
                // Each cleanup step has its own try, so a failed truncate does not stop the
                // delete, and cleanup errors never replace an exception from the body.
                try
                {
                    await FileIO.WriteBytesAsync(staged, new byte[0]);
                }
                catch
                {
                }
                try
                {
                    await staged.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// StopCore runs first, then the method waits at most PhotoPageSize times 50 ms for an
        /// in-flight poll to finish, and then persists upload sizes with true.
        /// </summary>
        private async Task StopAsync()
        {
            StopCore("stopped");
            for (int attempt = 0; attempt < PhotoPageSize && Volatile.Read(ref mPollInFlight) != 0; attempt++)
            {
                await Task.Delay(50);
            }
            PersistUploadSizesIfDue(true);
        }

        /// <summary>
        /// All errors are swallowed, so a failed sweep never stops the caller.
        /// </summary>
        private static async Task SweepStagingLeftoversAsync()
        {
            try
            {
                IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (StorageFile file in files)
                {
                    // At most 100 files are deleted per sweep; a failed delete is skipped and not
                    // counted.
                    if (removed >= 100)
                        break;
                    if (!sStaging.IsLeftover(file.Name))
                        continue;
                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch
                    {
                    }
                }
                // Only a non-zero count is recorded.
                if (removed > 0)
                {
                    await RecordStageAsync("imagenet5-stage-swept", "Leftover staging files of an earlier run removed. count=" + removed.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
        }

        private async Task<TodayRows> GetTodayRowsAsync(LaneWalk walk, long nowLocalTicks, bool oct)
        {
            // Date truncates to local midnight, e.g. 14:30 on a day gives that day's 00:00, and
            // the window is that midnight up to the next.
            long dayStart = new DateTime(nowLocalTicks).Date.Ticks;
            // Each lane keeps one cached result, reused only while IsFor matches the same walk and
            // day start.
            TodayRows cached = oct ? mOctTodayRows : mPhotoTodayRows;
            if (cached != null && cached.IsFor(walk, dayStart))
            {
                return cached;
            }
            OptosLocalSeenLedger ledger = oct ? mOctLedger : mPhotoLedger;
            // The predicate returns true when an id has no uid, or when its ledger key is in the
            // lane's ledger or in mOwed.
            HistoryWalk rows = walk.Walk.AheadCapturedIn(dayStart, dayStart + TimeSpan.TicksPerDay, (long id) =>
            {
                Guid uid;
                OptosLocalSeenLedgerRow seen;
                return walk.TryGetUid(id, out uid)
                    ? ledger.TryGet(LedgerKey(uid), out seen) || mOwed.Contains(LedgerKey(uid))
                    : true;
            });
            TodayRows today = new TodayRows(walk, dayStart, rows);
            if (oct)
            {
                mOctTodayRows = today;
            }
            else
            {
                mPhotoTodayRows = today;
            }
            // The stage is recorded only when rows were found, though the empty result is still
            // cached.
            if (rows.Count != 0)
            {
                await RecordStageAsync("imagenet5-today-rows-first", string.Concat(new string[]
                {
                    "Catch-up rows captured today go before the hold and the walk. lane=",
                    oct ? OwedOctLane : OwedPhotoLane,
                    " rows=", rows.Count.ToString(CultureInfo.InvariantCulture),
                    " walkTotal=", walk.Walk.Count.ToString(CultureInfo.InvariantCulture),
                    " workingHistoryBacklog=", WorkingHistoryBacklog.ToString(CultureInfo.InvariantCulture),
                    " heldForUploads=", HistoryHeldForUploadsState ? "true" : "false"
                }));
            }
            return today;
        }

        private async Task<bool> TryEnterPollAsync(TimeSpan timeout)
        {
            // Deadline uses UTC ticks; a zero timeout makes one attempt and returns false if the
            // flag is held.
            long deadline = DateTimeOffset.UtcNow.UtcDateTime.Ticks + timeout.Ticks;
            // CompareExchange sets the flag to 1 only when it is 0, so a single caller at a time
            // gets true.
            while (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
            {
                if (DateTimeOffset.UtcNow.UtcDateTime.Ticks >= deadline)
                {
                    return false;
                }
                await Task.Delay(50);
            }
            return true;
        }

        private static async Task<StorageFile> TryGetFileUnderRootAsync(RootHandle root, string fullPath)
        {
            if (root.Folder == null || string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }
            // Both paths pass through RewriteLocation before the case-insensitive prefix test, and
            // the path must be longer than the root.
            string rootPath = ImageNet5PathResolver.RewriteLocation(root.Folder.Path, null);
            string path = ImageNet5PathResolver.RewriteLocation(fullPath, null);
            if (path.Length <= rootPath.Length || string.Compare(path, 0, rootPath, 0, rootPath.Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return null;
            }
            // E.g. root C:\R and path C:\R\a\b.dcm give segments a and b.dcm: folder a is opened,
            // then file b.dcm.
            string relative = path.Substring(rootPath.Length).TrimStart('\\');
            string[] segments = relative.Split(new char[]
            {
                '\\'
            }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return null;
            }
            StorageFolder folder = root.Folder;
            for (int index = 0; index < segments.Length - 1; index++)
            {
                // A missing segment, or one that is not a folder, returns null.
                StorageFolder next = await folder.TryGetItemAsync(segments[index]) as StorageFolder;
                if (next == null)
                {
                    return null;
                }
                folder = next;
            }
            // A last segment that is a folder yields null through the as cast.
            return await folder.TryGetItemAsync(segments[segments.Length - 1]) as StorageFile;
        }
    }
}
