/*
 * Copies one index candidate's source file, first reading its size and last write time directly
 * through FileInfo and falling back to a brokered StorageFile lookup when direct access throws.
 * The returned outcome tells the caller whether the row was copied, should be retried, is missing,
 * or must wait for the store. Failure reasons build up in mIndexLastCopyFailure, and share
 * reachability is set or cleared through helpers of the enclosing class. A successful copy also
 * records the lag since the row's StoredAt time.
 */
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        private async Task<IndexCopyOutcome> CopyIndexCandidateAsync(OptosAdvanceIndexCandidate candidate,
            StorageFolder root, int generation, bool allowImmediateMissing, bool prepareAhead)
        {
            OptosAdvanceIndexRow row = candidate.Row;
            string sourcePath = candidate.SourcePath;

            if (sourcePath == null)
            {
                // A null source path means the candidate could not be mapped, which gives Retry
                // rather than Missing.
                mIndexLastCopyFailure = "path=unmapped (no Monaco\\Database segment under the store folder)";
                return IndexCopyOutcome.Retry;
            }

            // When index paths map onto the grant, an unknown store layout means the share is not
            // answering, so the method waits instead of probing files.
            if (mIndexMapsOntoGrant && root != null && !StoreLayoutKnownFor(root.Path))
            {
                mIndexLastCopyFailure = "store=layout-unknown (share not answering)";
                return IndexCopyOutcome.WaitForStore;
            }

            ObservedFile observed = new ObservedFile();
            observed.FileName = Path.GetFileName(sourcePath);
            observed.SeriesFolderPath = Path.GetDirectoryName(sourcePath);

            long length;
            long modifiedTicks;
            bool direct = false;

            try
            {
                FileInfo info = new FileInfo(sourcePath);
                length = info.Length;
                modifiedTicks = info.LastWriteTimeUtc.Ticks;
                observed.FilePath = sourcePath;
                direct = true;
            }
            catch (Exception ex)
            {
                // Any direct failure zeroes the stat values and leaves direct false so the
                // brokered path runs, and the reason is kept so the brokered text is appended to
                // it.
                mIndexLastCopyFailure = "direct=" + ex.GetType().Name;
                length = 0L;
                modifiedTicks = 0L;
            }

            if (!direct)
            {
                try
                {
                    StorageFile file = await StorageFile.GetFileFromPathAsync(sourcePath);
                    BasicProperties properties = await file.GetBasicPropertiesAsync();
                    length = (long)properties.Size;
                    modifiedTicks = properties.DateModified.UtcDateTime.Ticks;
                    observed.File = file;
                }
                catch (FileNotFoundException)
                {
                    mIndexLastCopyFailure = mIndexLastCopyFailure + " brokered=missing";

                    // A missing file counts only once the store root itself answers, because
                    // absence may just mean the share is unreachable.
                    if (!await TouchStoreRootAsync(root, allowImmediateMissing))
                    {
                        mIndexLastCopyFailure = mIndexLastCopyFailure + " store=unreachable";
                        return IndexCopyOutcome.WaitForStore;
                    }

                    // Missing is reported only when immediate missing is allowed or the row is old
                    // enough; a fresh row that cannot be found yet is retried.
                    return allowImmediateMissing || IsOldEnoughToBeMissing(row)
                        ? IndexCopyOutcome.Missing
                        : IndexCopyOutcome.Retry;
                }
                catch (Exception ex)
                {
                    mIndexLastCopyFailure = mIndexLastCopyFailure + " brokered=" + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);

                    // With grant mapping, any other brokered error marks the share unreachable and
                    // waits; otherwise the failure is persisted as fatal and the copy is retried.
                    if (mIndexMapsOntoGrant)
                    {
                        await SetShareUnreachableAsync(ex);
                        return IndexCopyOutcome.WaitForStore;
                    }

                    await PersistFatalFailureAsync("index-open", ex);
                    return IndexCopyOutcome.Retry;
                }
            }

            observed.Observation = new MonacoFileObservation(candidate.LedgerKey, length, modifiedTicks,
                false);
            bool ok = await CopyAndRecordAsync(observed, generation, prepareAhead);

            if (ok)
            {
                ClearShareUnreachableLine();
            }

            if (ok)
            {
                if (row.StoredAt.HasValue)
                {
                    // Lag is local now minus StoredAt, clamped at zero so a future StoredAt gives
                    // 0; a row stored 1500 ms ago gives 1500.
                    double v = (DateTime.Now - row.StoredAt.Value).TotalMilliseconds;
                    Volatile.Write(ref mLastIndexLagMs, (long)Math.Max(0.0, v));
                }
            }

            return ok ? IndexCopyOutcome.Copied : IndexCopyOutcome.Retry;
        }
    }
}
