/*
 * Writes the connector's in-memory state (series index, pool walk progress, ledger, saved scans,
 * upload sizes) to files under a shared throttle and a gate that lets one save run at a time. A
 * save takes JSON snapshots and clears their dirty flags under mStateLock, writes the files with
 * no lock held, and sets the flags again if a write fails. The same lock guards the ledger check
 * that lets an owed retry be postponed when the series file has not changed since its recorded
 * verdict.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using LORVIDEX.Core;
using LORVIDEX.Core.Heidelberg;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using Windows.UI.Xaml;
using Windows.UI.Core;
using Windows.UI;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Storage.FileProperties;
using Newtonsoft.Json;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Channel;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        // Postpones an owed retry when the series file is unchanged since the
        // verdict recorded for the current build.
        private async Task<bool> TryPostponeUnchangedRetryAsync(HeyexSeriesIndexEntry entry, HeyexRootLayout layout, CancellationToken ct)
        {
            // Only a content verdict decided by this same build qualifies; any other ledger row,
            // or no ledger, means the retry goes ahead normally.
            HeyexLedgerRow row;
            lock (mStateLock)
            {
                if (mLedger == null || !mLedger.TryGet(entry.Sid, out row) || !HeyexOwedPolicy.IsContentVerdict(row.Reason) || !string.Equals(row.DecidedBuild, AppBuild, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            HeyexFileStamp? stamp;
            try
            {
                // Folder lookup and file stamping happen outside the lock because they await
                // storage calls; a store timeout or a missing folder or file lets the retry
                // proceed.
                StorageFolder folder = await TryGetSeriesFolderAsync(entry, layout, ct);
                if (folder == null)
                {
                    return false;
                }
                stamp = await TryStampAsync(folder, entry.SdbFileName, ct);
            }
            catch (HeyexStoreTimeoutException)
            {
                return false;
            }

            if (!stamp.HasValue)
            {
                return false;
            }

            lock (mStateLock)
            {
                // The row is read again because the ledger may have changed during the awaits, and
                // RetryCanSkipRead compares the file's current size and last write ticks with what
                // the row holds.
                if (!mLedger.TryGet(entry.Sid, out row) || !HeyexOwedPolicy.RetryCanSkipRead(row, stamp.Value.SizeBytes, stamp.Value.LastWriteUtcTicks, AppBuild))
                {
                    return false;
                }
                // Postponing changes only the schedule, so it sets the schedule flag rather than
                // mLedgerDirty, and that flag is written on its own slower interval.
                mLedgerScheduleDirty |= mLedger.Postpone(entry.Sid, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            return true;
        }

        private async Task PersistStateAsync()
        {
            // Throttled save; nothing is written if the last save was within PersistThrottle.
            await PersistStateIfDirtyAsync(false);
        }

        private async Task PersistStateIfDirtyAsync(bool force)
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Cheap check before waiting on the gate; passing true skips the throttle.
            if (!force && now - mLastPersistUtcTicks < PersistThrottle.Ticks)
            {
                return;
            }

            await mPersistGate.WaitAsync();
            try
            {
                // The throttle is checked again inside because another caller may have saved while
                // this one waited on the gate.
                await PersistStateLockedAsync(force);
            }
            finally
            {
                mPersistGate.Release();
            }
        }

        private async Task PersistStateLockedAsync(bool force)
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (!force && now - mLastPersistUtcTicks < PersistThrottle.Ticks)
            {
                return;
            }
            // The time is stamped before any write, so a failed save also waits out the throttle
            // unless it is forced.
            mLastPersistUtcTicks = now;

            string indexJson = null;
            string ledgerJson = null;
            string savedScansJson = null;
            string uploadSizesJson = null;
            string poolWalkJson = null;
            string poolWalkDoneRoot = null;

            // Snapshots are taken and dirty flags cleared under the lock, so changes made during
            // the writes set the flags again and are caught by the next save.
            lock (mStateLock)
            {
                bool imagePool = mCurrentLayout != null && mCurrentLayout.Kind == HeyexStoreKind.ImagePool;
                // For an image pool store, an unforced save writes the index only after
                // IndexPersistInterval for the current entry count has passed since the last index
                // write; a forced save, any other store kind, or no index makes it due at once.
                bool indexDue = !force && mIndex != null && imagePool
                    ? now - mLastIndexPersistUtcTicks >= HeyexPoolRefreshPolicy.IndexPersistInterval(mIndex.Count).Ticks
                    : true;
                if (mIndexDirty && mIndex != null && indexDue)
                {
                    indexJson = mIndex.Serialize();
                    mIndexDirty = false;
                }

                bool sweepDue = mPoolWalk != null && mPoolWalk.SweepChanged
                    && (force || now - mLastWalkPersistUtcTicks >= WalkSweepPersistInterval.Ticks);
                // Pool walk progress is not snapshotted while the index still has unsaved changes,
                // and IndexGeneration records which index generation the snapshot goes with.
                if (mPoolWalk != null && (mPoolWalk.Dirty || sweepDue) && !mIndexDirty)
                {
                    mPoolWalk.IndexGeneration = mIndex?.Generation;
                    poolWalkJson = mPoolWalk.Serialize();
                    mPoolWalk.MarkSaved();
                }

                // The finished-walk root is taken on the same condition, so it is not recorded
                // before the index.
                poolWalkDoneRoot = mPoolWalkDoneUnsavedRoot != null && !mIndexDirty ? mPoolWalkDoneUnsavedRoot : null;

                // Ledger changes that only move the schedule are saved once per
                // OwedSchedulePersistInterval; any other ledger change is saved on this pass.
                bool scheduleDue = mLedgerScheduleDirty && now - mLedgerSchedulePersistUtcTicks >= OwedSchedulePersistInterval.Ticks;
                if ((mLedgerDirty || scheduleDue) && mLedger != null)
                {
                    ledgerJson = mLedger.Serialize();
                    mLedgerDirty = false;
                    mLedgerScheduleDirty = false;
                    mLedgerSchedulePersistUtcTicks = now;
                }

                if (mSavedScansDirty && mSavedScans != null)
                {
                    savedScansJson = mSavedScans.Serialize();
                    mSavedScansDirty = false;
                }

                if (mUploadSizesDirty && mUploadSizes != null)
                {
                    uploadSizesJson = mUploadSizes.Serialize();
                    mUploadSizesDirty = false;
                }
            }

            // An upload sizes write failure is handled here and does not stop the other writes.
            if (uploadSizesJson != null)
            {
                try
                {
                    await WriteAtomicAsync(UploadSizesTempFileName, UploadSizesFileName, uploadSizesJson);
                }
                catch (Exception ex)
                {
                    lock (mStateLock)
                    {
                        mUploadSizesDirty = true;
                    }
                    await RecordThrottledStageAsync("heyex-upload-sizes-write-failed",
                        "The upload sizes file could not be written; it is tried again at the next save. exceptionType="
                        + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                }
            }

            // True when there is no index to write, so the catch below marks the index dirty only
            // if its write did not complete.
            bool indexSaved = indexJson == null;
            try
            {
                if (indexJson != null)
                {
                    // The index is written first; if it throws, the pool walk and later files are
                    // skipped and marked dirty again.
                    await WriteAtomicAsync(IndexTempFileName, IndexFileName, indexJson);
                    indexSaved = true;
                    mLastIndexPersistUtcTicks = now;
                }

                if (poolWalkJson != null)
                {
                    await WriteAtomicAsync(PoolWalkTempFileName, PoolWalkFileName, poolWalkJson);
                    // Cleared after a good write so the catch does not mark the walk dirty again
                    // for a write that completed.
                    poolWalkJson = null;
                    mLastWalkPersistUtcTicks = now;
                }

                if (poolWalkDoneRoot != null)
                {
                    lock (mStateLock)
                    {
                        // Cleared only if no other root was marked done while this save ran.
                        if (string.Equals(mPoolWalkDoneUnsavedRoot, poolWalkDoneRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            mPoolWalkDoneUnsavedRoot = null;
                        }
                    }
                    // The setting is stored only when the root still matches the applied root
                    // path.
                    if (string.Equals(mAppliedRootPath ?? string.Empty, poolWalkDoneRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        App.mAppSettings.Values[PoolWalkDoneSetting] = poolWalkDoneRoot;
                    }
                }

                if (ledgerJson != null)
                {
                    await WriteAtomicAsync(LedgerTempFileName, LedgerFileName, ledgerJson);
                }

                if (savedScansJson != null)
                {
                    await WriteAtomicAsync(SavedScansTempFileName, SavedScansFileName, savedScansJson);
                }
            }
            catch (Exception ex)
            {
                // Every snapshot still pending when the exception hit has its dirty flag set
                // again, so the next save tries it again.
                lock (mStateLock)
                {
                    if (!indexSaved)
                    {
                        mIndexDirty = true;
                    }
                    if (poolWalkJson != null && mPoolWalk != null)
                    {
                        mPoolWalk.MarkDirty();
                    }
                    if (ledgerJson != null)
                    {
                        mLedgerDirty = true;
                    }
                    if (savedScansJson != null)
                    {
                        mSavedScansDirty = true;
                    }
                }
                // The last argument is false; the failure is reported as a copy failure with
                // phase, exception type and HRESULT.
                await SetFailureAsync("copy failed", "heyex-copy-failed",
                    "phase=state-persist exceptionType=" + ex.GetType().Name
                    + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture), false);
            }
        }
    }
}
