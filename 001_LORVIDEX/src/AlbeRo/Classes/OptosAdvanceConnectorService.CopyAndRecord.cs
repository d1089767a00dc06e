/*
 * Copies one DICOM file seen in the OptosAdvance store into the app's Working folder and records
 * it in a ledger. It also tracks which history files were placed in Working and counts, per visit,
 * how many photos were copied or skipped. The copy path reads the bytes and checks for the DICM
 * marker at offset 128. It then hashes the bytes with SHA-256, writes them to a temporary stage
 * file, copies that into Working under a hash-tagged name, and finally marks the ledger. The
 * ledger is shared under mLedgerLock and the history map under its own lock. Timestamps written
 * during the copy are later aged out by the purge, and the visit count reads the same ledger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>
        /// Returns true only when the file was copied or already present in Working and the ledger
        /// was updated. A non-DICOM file, an inactive run, missing auto-save or authentication, or
        /// any exception all yield false. The stage file is cleaned up in every case.
        /// </summary>
        private async Task<bool> CopyAndRecordAsync(
            ObservedFile source, int generation, bool prepareAhead)
        {
            StorageFile stage = null;
            // Internal outcome: 0 means failure or exception, 1 means skipped as non-DICOM, and 2
            // means copied and recorded.
            var result = 0;
            try
            {
                var bytes = await ReadAllBytesAsync(source);
                // At least 132 bytes are needed so that indexes 128 to 131 exist; a shorter file
                // is reported as not DICOM rather than throwing.
                if (bytes.Length < 132 ||
                    bytes[128] != (byte)'D' ||
                    bytes[129] != (byte)'I' ||
                    bytes[130] != (byte)'C' ||
                    bytes[131] != (byte)'M')
                {
                    await RecordStageAsync(
                        "optos-advance-not-dicom",
                        "A .dcm file in the store had no DICM preamble and was skipped. " +
                        $"file={source.Observation.RelativePath}");
                    result = 1;
                }
                else
                {
                    string contentSha256;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // Gives 64 lowercase hex characters with dashes removed; the first 8 feed
                        // the working name and the whole string keys the PNG cache and the ledger.
                        contentSha256 =
                            System.BitConverter.ToString(sha.ComputeHash(bytes))
                                .Replace("-", string.Empty)
                                .ToLowerInvariant();
                    }
                    stage = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                        sStaging.Next(StageSuffix),
                        CreationCollisionOption.FailIfExists);
                    await FileIO.WriteBytesAsync(stage, bytes);
                    // For example, "img.dcm" becomes "img", then WorkingNameMarker, then 8 hash
                    // characters, then StageSuffix. Identical content under the same file name
                    // therefore maps to the same working name, which the collision catch below
                    // relies on.
                    var workingName = Path.GetFileNameWithoutExtension(source.FileName) +
                        WorkingNameMarker + contentSha256.Substring(0, 8) + StageSuffix;
                    // Returning false here still runs the finally that removes the stage file, and
                    // leaves the ledger unmarked so the file can be tried again.
                    if (IsRunActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated())
                    {
                        CaptureMgr.TrackWorkingFileOrigin(
                            null,
                            workingName,
                            source.SeriesFolderPath,
                            source.FileName);
                        if (prepareAhead)
                        {
                            // The preview is prepared before the copy lands; the finally below
                            // drops it when the copy failed with any error other than the handled
                            // collision.
                            PreparedPngCache.Prepare(
                                contentSha256, bytes, workingName,
                                App.LosslessDisplayCopyFor("optos-advance"));
                        }
                        var workingReferenced = false;
                        var prepareNotDelivered = false;
                        try
                        {
                            var copiedFile = await stage.CopyAsync(
                                App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                            workingReferenced = true;
                            prepareNotDelivered = true;
                            await CaptureMgr.NoteWorkingArrivalAsync(copiedFile);
                        }
                        catch (Exception ex) when (ex.HResult == unchecked((int)0x800700B7))
                        {
                            // The file is already in the Working folder.
                            prepareNotDelivered = true;
                        }
                        finally
                        {
                            // This holds only when CopyAsync threw an unhandled error; that
                            // exception then reaches the outer catch and is persisted as a fatal
                            // failure.
                            if (prepareAhead && !prepareNotDelivered)
                            {
                                PreparedPngCache.Drop(contentSha256);
                            }
                        }
                        if (prepareAhead)
                        {
                            lock (mHistoryInWorking)
                            {
                                // The first timestamp wins, so re-copying the same content does
                                // not extend its retention in PurgeStaleWorkingFilesAsync.
                                if (!mHistoryInWorking.ContainsKey(workingName))
                                {
                                    mHistoryInWorking[workingName] =
                                        DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                                }
                            }
                            // A name that already existed is tracked for retention but not
                            // reported as newly handed over.
                            if (workingReferenced)
                            {
                                CaptureMgr.NoteHistoryHandedToWorking(1);
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                    lock (mLedgerLock)
                    {
                        // An existing entry is revised in place; only when MarkRevision reports no
                        // match is a new entry added, so a path is never recorded twice.
                        if (!mLedger.MarkRevision(
                            source.Observation.RelativePath,
                            source.Observation.SizeBytes,
                            source.Observation.LastWriteUtcTicks,
                            contentSha256,
                            DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                        {
                            mLedger.Add(
                                source.Observation.RelativePath,
                                source.Observation.SizeBytes,
                                source.Observation.LastWriteUtcTicks,
                                contentSha256,
                                DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                        }
                    }
                    mUploadSizesFile.Store.Record(source.Observation.RelativePath, bytes.Length);
                    mLedgerDirty = true;
                    Interlocked.Increment(ref mCopiedCount);
                    // Throttled: at most one diagnostic every five minutes, never per file.
                    var copiedNowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    // Only a diagnostic is throttled here; the count is still incremented for
                    // every copy.
                    if (copiedNowTicks - Interlocked.Read(
                            ref mLastCopiedSupportDiagnosticUtcTicks) >=
                        TimeSpan.FromMinutes(5).Ticks)
                    {
                        Interlocked.Exchange(
                            ref mLastCopiedSupportDiagnosticUtcTicks, copiedNowTicks);
                        await RecordStageAsync(
                            "optos-advance-copied",
                            "OptosAdvance store DICOM copied into the existing Working " +
                            $"pipeline. total={CopiedCount.ToString(CultureInfo.InvariantCulture)}");
                    }
                    result = 2;
                }
            }
            catch (Exception ex)
            {
                await PersistFatalFailureAsync("copy", ex);
            }
            finally
            {
                if (stage != null)
                {
                    // Truncating before deleting means a stage file whose delete fails is left
                    // empty; each step swallows its own error so cleanup cannot mask the result.
                    try { await FileIO.WriteBytesAsync(stage, new byte[0]); } catch { }
                    try { await stage.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
                }
            }
            return result == 2;
        }

        /// <summary>
        /// Returns -1 when no Working folder is set. Otherwise it returns how many tracked names
        /// are still present in Working or could not be looked up. It deletes no files itself; it
        /// only prunes tracking entries.
        /// </summary>
        private async Task<int> PurgeStaleWorkingFilesAsync()
        {
            var workingFolder = App.aWorkingFolder;
            if (workingFolder == null) { return -1; }
            var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            List<string> candidates;
            lock (mHistoryInWorking)
            {
                // Entries at least HistoryWorkingRetentionDays old stop being tracked; for
                // example, an entry stamped 10 days ago goes whenever retention is 10 days or
                // less. The remaining names are snapshotted so the lock is not held across the
                // awaits below.
                foreach (var entry in mHistoryInWorking
                    .Where(x => (new TimeSpan(nowTicks - x.Value)).TotalDays >=
                        HistoryWorkingRetentionDays)
                    .ToList())
                {
                    mHistoryInWorking.Remove(entry.Key);
                }
                candidates = mHistoryInWorking.Keys.ToList();
            }
            var removed = 0;
            foreach (var name in candidates)
            {
                IStorageItem item = null;
                // A failed lookup is counted as present, so its entry stays tracked for a later
                // pass.
                try { item = await workingFolder.TryGetItemAsync(name); }
                catch { removed++; continue; }
                if (item == null)
                {
                    // A file already gone from Working no longer needs tracking.
                    lock (mHistoryInWorking) { mHistoryInWorking.Remove(name); }
                }
                else
                {
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Counts by the ledger first and consults the index database only when the ledger does not
        /// yet account for the visit's PhotoCount.
        /// </summary>
        private async Task<VisitLedgerCounts> CountCopiedSkippedForVisitAsync(
            OptosAdvanceVisitRow visit,
            OptosAdvanceIndexReader reader,
            string rootPath)
        {
            var copied = 0;
            var skipped = 0;
            if (!string.IsNullOrEmpty(visit.StudyInstanceUid))
            {
                // Ledger entries of a visit are keyed under the "{study-uid}\\" prefix.
                lock (mLedgerLock)
                {
                    copied = mLedger.CountWithPrefix(
                        visit.StudyInstanceUid + "\\",
                        OptosAdvanceCloudSkips.IsCopied);
                    skipped = mLedger.CountWithPrefix(
                        visit.StudyInstanceUid + "\\",
                        OptosAdvanceCloudSkips.IsCloudSkip);
                }
            }
            // A PhotoCount of zero or less, or ledger counts that already cover it, skip the index
            // read. For example, with 4 photos, 3 copied plus 1 skipped returns at once.
            if (visit.PhotoCount <= 0 || copied + skipped >= visit.PhotoCount)
            {
                return new VisitLedgerCounts { Copied = copied, Skipped = skipped };
            }
            // Cross-check against the visit's image files when the ledger does not
            // account for every photo; a count from the index never lowers the
            // ledger's count.
            try
            {
                var visitFiles = (await reader.ReadVisitFilesAsync(visit.StudyDbId)
                    .ConfigureAwait(false)) ?? new List<OptosAdvanceIndexRow>();
                var indexCopied = 0;
                var indexSkipped = 0;
                lock (mLedgerLock)
                {
                    foreach (var file in visitFiles)
                    {
                        // Companion rows and rows without a path are not photos and are not
                        // counted.
                        if (file == null || file.IsCompanion ||
                            string.IsNullOrWhiteSpace(file.FilePath)) { continue; }
                        if (!OptosAdvanceIndexPlanner.TryGetLedgered(
                            mLedger, rootPath, file.FilePath,
                            mIndexMapsOntoGrant, mIndexStoreDatabasePath,
                            out var entry)) { continue; }
                        if (OptosAdvanceCloudSkips.IsCloudSkip(entry)) { indexSkipped++; }
                        else { indexCopied++; }
                    }
                }
                // Each figure is maxed separately. For example, a ledger count of 1 copied and 0
                // skipped against an index count of 3 and 1 gives 3 copied and 1 skipped.
                copied = Math.Max(copied, indexCopied);
                skipped = Math.Max(skipped, indexSkipped);
            }
            catch { }
            // An exception while reading the index is swallowed, and the ledger-only counts are
            // returned.
            return new VisitLedgerCounts { Copied = copied, Skipped = skipped };
        }
    }
}
