/*
 * Loads and resets the connector's saved state in the app's local folder: a seen ledger, a
 * transfer outcome ledger and an upload sizes record, each read at most once per load flag.
 * Loading the seen ledger always goes on to load outcomes, and outcomes are read only once a store
 * path is set. Loading outcomes rebuilds missing-file marks into mMissingRows and mOwedTrack,
 * which other code shares under mOwedTrack's lock. Changing the store path clears per-folder
 * caches, and when the folder is a repick it swaps in empty ledgers marked dirty before calling
 * RestoreLedgerAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// A missing ledger file gives an empty ledger. Unreadable text throws before mLedgerLoaded
        /// is set, so the next call reads the file again.
        /// </summary>
        private async Task EnsureLedgerLoadedAsync()
        {
            if (mLedgerLoaded)
            {
                // Outcomes can still be unloaded here, for example when no store path was set at
                // the first load or the read failed, so they are retried.
                await EnsureOutcomesLoadedAsync();
                return;
            }

            StorageFile ledgerFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync(LedgerFileName) as StorageFile;
            if (ledgerFile == null)
            {
                mLedger = new OptosLocalSeenLedger();
                mLedgerLoaded = true;
                await EnsureOutcomesLoadedAsync();
                return;
            }

            string text = await FileIO.ReadTextAsync(ledgerFile);
            OptosLocalSeenLedger ledger;
            if (!OptosLocalSeenLedger.TryDeserialize(text, out ledger))
            {
                throw new InvalidDataException("The Optos local seen ledger is invalid.");
            }

            mLedger = ledger;
            mLedgerLoaded = true;
            await EnsureOutcomesLoadedAsync();
        }

        /// <summary>
        /// The outcome ledger is tied to the current folder through OutcomesHeader. With no store
        /// path the method returns with mOutcomesLoaded still false, so a later call loads it.
        /// </summary>
        private async Task EnsureOutcomesLoadedAsync()
        {
            if (mOutcomesLoaded)
            {
                return;
            }

            if (mCurrentStorePath == null)
            {
                return;
            }

            string header = OutcomesHeader;
            string text;
            try
            {
                StorageFile storageFile = await ApplicationData.Current.LocalFolder
                    .TryGetItemAsync(OutcomesFileName) as StorageFile;
                if (storageFile == null)
                {
                    AdoptOutcomes(new TransferOutcomeLedger(header));
                    mOutcomesLoaded = true;
                    return;
                }

                text = await FileIO.ReadTextAsync(storageFile);
            }
            catch (Exception e)
            {
                // An I/O failure is recorded and the loaded flag stays false, so the read is tried
                // again on the next call.
                await RecordStageAsync("optos-local-outcomes-io-failed", "read " + e.GetType().Name);
                return;
            }

            // The flag is set before parsing, so a bad file is not read again. It is replaced by a
            // fresh ledger marked dirty so that it gets written out.
            mOutcomesLoaded = true;
            TransferOutcomeLedger ledger;
            if (!TransferOutcomeLedger.TryDeserialize(text, header, out ledger))
            {
                await RecordStageAsync("optos-local-outcomes-invalid",
                    "The outcome ledger is for another folder or could not be read; starting it again. bytes=" +
                    text.Length.ToString(CultureInfo.InvariantCulture));
                AdoptOutcomes(new TransferOutcomeLedger(header));
                mOutcomesDirty = true;
                return;
            }

            AdoptOutcomes(ledger);
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Missing marks are rebuilt only from NotInUnified rows with reason "fileMissing", and
            // keys already tracked in memory are skipped.
            foreach (TransferOutcomeRow row in ledger.RowsOf(TransferOutcomeKind.NotInUnified))
            {
                if (string.Equals(row.Reason, "fileMissing", StringComparison.Ordinal) &&
                    !mMissingRows.ContainsKey(row.Key))
                {
                    // 36000000000 ticks is one hour. A row first seen 30 minutes ago is recent and
                    // gets LastProbeUtcTicks 0. A row first seen two hours ago keeps its recorded
                    // last time.
                    bool isRecent = nowUtcTicks - row.FirstUtcTicks < 36000000000L;
                    mMissingRows[row.Key] = new MissingRowMark
                    {
                        FirstMissingUtcTicks = row.FirstUtcTicks,
                        LastProbeUtcTicks = (isRecent ? 0L : row.LastUtcTicks)
                    };
                    // An existing owed entry is left as it is. A new one starts at one attempt,
                    // owed since the row's first time.
                    lock (mOwedTrack)
                    {
                        if (!mOwedTrack.ContainsKey(row.Key))
                        {
                            mOwedTrack[row.Key] = new OwedItem
                            {
                                Key = row.Key,
                                Reason = "missing",
                                Attempts = 1,
                                OwedSinceUtcTicks = row.FirstUtcTicks
                            };
                        }
                    }
                }
            }

            // Volatile.Write publishes the count to readers on other threads.
            Volatile.Write(ref mMissingRowCount, mMissingRows.Count);
        }

        private async Task EnsureUploadSizesLoadedAsync()
        {
            if (mUploadSizesLoaded)
            {
                return;
            }

            string text;
            try
            {
                StorageFile storageFile = await ApplicationData.Current.LocalFolder
                    .TryGetItemAsync(UploadSizesFileName) as StorageFile;
                if (storageFile == null)
                {
                    mUploadSizesLoaded = true;
                    return;
                }

                text = await FileIO.ReadTextAsync(storageFile);
            }
            catch (Exception e)
            {
                // Only the first failure is recorded. mUploadSizesLoaded stays false, so later
                // calls retry the read without adding more log entries.
                if (!mUploadSizesReadFailureLogged)
                {
                    mUploadSizesReadFailureLogged = true;
                    await RecordStageAsync("optos-local-upload-sizes-io-failed", "read " + e.GetType().Name);
                }

                return;
            }

            OptosUploadSizes sizes;
            if (!OptosUploadSizes.TryDeserialize(text, mUploadSizes.Header, out sizes))
            {
                // After a parse failure the in-memory sizes stay as they are and nothing from the
                // file is merged.
                mUploadSizesLoaded = true;
                mUploadSizesSavedVersion = -1L;
                await RecordStageAsync("optos-local-upload-sizes-reset",
                    "The upload sizes file could not be read and starts empty; earlier copies count as not sized.");
                return;
            }

            // The file's sizes go to AdoptOlder on the existing instance instead of replacing
            // mUploadSizes.
            mUploadSizes.AdoptOlder(sizes);
            mUploadSizesLoaded = true;
        }

        private async Task SetStorePathAsync(string rootPath)
        {
            // The comparison ignores case, so the same path in different casing changes nothing.
            if (string.Equals(rootPath, mCurrentStorePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string savedPath = ApplicationData.Current.LocalSettings.Values.ContainsKey(LedgerStorePathSetting)
                ? (ApplicationData.Current.LocalSettings.Values[LedgerStorePathSetting] as string)
                : null;
            // A repick means a path was already set in this session, or the saved setting holds a
            // different path that is not blank. Example: with no current path and a saved path
            // equal to rootPath, repicked is false and only the caches below are reset.
            bool repicked = mCurrentStorePath != null ||
                            ((!string.IsNullOrWhiteSpace(savedPath)) && (!string.Equals(savedPath, rootPath,
                                StringComparison.OrdinalIgnoreCase)));
            if (mCurrentStorePath != null)
            {
                mStartedAtUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            }

            // Baseline, cache, scan policy and database state are reset for every new path,
            // whether or not it is a repick.
            mCurrentStorePathBefore = mCurrentStorePath;
            mCurrentStorePath = rootPath;
            mInitialBaselineCaptured = false;
            mBaselineLoaded = false;
            mInitialUnledgeredBaseline.Clear();
            mLiveObservationCache.Clear();
            mLedgeredRefreshCursor = 0;
            mBaselineRefreshCursor = 0;
            mBaselineCutoffUtcTicks = 0L;
            mBaselineDirty = false;
            mLastBaselinePersistUtcTicks = 0L;
            Interlocked.Exchange(ref mBackfillPlanComputedOnce, 0);
            mScanPolicy = new OptosLocalScanPolicy();
            ResetDatabaseState();
            if (repicked)
            {
                string previousPath = mCurrentStorePathBefore ?? savedPath;
                // Only the first repick captures the previous ledger and watch start. A ledger
                // with no entries is stored as null. previousPath falls back to the saved setting
                // on the first call of a session.
                if (mLedgerBeforeRepick == null)
                {
                    mLedgerBeforeRepick = ((mLedger != null) && (mLedger.Count > 0))
                        ? mLedger
                        : null;
                    mWatchBeganBeforeRepick = ReadWatchBeganFor(previousPath);
                }

                mCompletedCopies.Clear();
                mLedger = new OptosLocalSeenLedger();
                mLedgerLoaded = true;
                mLedgerDirty = true;
                // mOutcomes is replaced under mLedgerLock, the same lock that guards the
                // removed-while-unloaded sets.
                lock (mLedgerLock)
                {
                    mOutcomes = new TransferOutcomeLedger(OutcomesHeader);
                }

                mOutcomesLoaded = true;
                mOutcomesDirty = true;
                mLastOutcomesPersistUtcTicks = 0L;
                mNextOutcomesPersistAttemptUtcTicks = 0L;
                lock (mLedgerLock)
                {
                    mMissingRemovedWhileUnloaded.Clear();
                    mAlreadyThereRemovedWhileUnloaded.Clear();
                }

                mMissingRows.Clear();
                Volatile.Write(ref mMissingRowCount, 0);
                WriteSetting(TransferScopeSetting, null);
                WriteSetting(TransferStartedSetting, null);
                WriteSetting(TransferCompletedSetting, null);
                // It runs only after every old-folder structure and the transfer settings are
                // cleared.
                await RestoreLedgerAsync();
            }

            // The path is saved last. The next session compares against this value to decide
            // whether it is a repick.
            ApplicationData.Current.LocalSettings.Values[LedgerStorePathSetting] = rootPath;
        }
    }
}
