/*
 * Runs one poll of the OptosAdvance store and copies new captures out of it. PollAsync resolves
 * the granted store folder, loads and flushes the ledger, and tries ScanSelectedStoreAsync first.
 * When that scan does not handle the pass, it falls back to a throttled folder pass over the
 * newest study folders, followed by an optional history sweep. CopyScanCandidatesAsync is shared
 * by both passes: it filters observed files by stability, asks MonacoStoreScanner.Plan for
 * candidates, and copies each one through CopyAndRecordAsync. Each pass checks the run generation
 * between steps so that a stopped or restarted run ends early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>
        /// Returns how many files were copied. Plan sees every observed file but only the stable
        /// subset in observations; the observation cache is shared with later calls and is capped
        /// at 4096 entries.
        /// </summary>
        private async Task<int> CopyScanCandidatesAsync(List<ObservedFile> observed, bool historySweep, OptosLocalBackfillWindow window, long nowLocalTicks, int maxCopies, int generation, bool requireCapturedAfterStartWhenWindowOff)
        {
            if (observed.Count == 0)
                return 0;

            long nowUtc = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long ageThresholdTicks = nowUtc - AgeStableThreshold.Ticks;
            Dictionary<string, MonacoFileObservation> observations
                = new Dictionary<string, MonacoFileObservation>(StringComparer.OrdinalIgnoreCase);
            foreach (ObservedFile observedFile in observed)
            {
                // Outside history sweeps, a path seen in an earlier call contributes the
                // observation stored then. The cache is only updated after Plan runs, so that
                // entry comes from the previous call, not this one.
                if (!historySweep
                    && mObservationCache.TryGetValue(
                        observedFile.Observation.RelativePath,
                        out MonacoFileObservation cachedObservation))
                {
                    observations[observedFile.Observation.RelativePath] = cachedObservation;
                    continue;
                }

                // Other files count only once their last write is older than AgeStableThreshold.
                // With a 10-second threshold, a file written 3 seconds ago is left out of this
                // pass.
                if (observedFile.Observation.LastWriteUtcTicks < ageThresholdTicks)
                    observations[observedFile.Observation.RelativePath] = observedFile.Observation;
            }

            MonacoScanResult plan = MonacoStoreScanner.Plan(
                observed.Select(entry => entry.Observation),
                observations,
                mLedger,
                window,
                nowLocalTicks,
                maxCopies);

            foreach (ObservedFile observedFile in observed)
                RememberAndTrim(
                    mObservationCache,
                    mObservationCacheOrder,
                    observedFile.Observation.RelativePath,
                    observedFile.Observation,
                    4096);

            // Duplicate paths, compared case-insensitively, resolve to the first observed entry so
            // the lookup below cannot throw.
            Dictionary<string, ObservedFile> observedByPath = observed
                .GroupBy(entry => entry.Observation.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            int copied = 0;
            // Read once before the loop so every candidate is compared against the same start
            // time.
            long processedStartedAtLocal = Interlocked.Read(ref mStartedAtLocalTicks);
            foreach (MonacoScanCandidate candidate in plan.Candidates)
            {
                if (!IsRunActive(generation))
                    break;

                // When asked, and the backfill setting is "off", captures taken before the run
                // started are skipped. This keeps older files from being copied when backfill is
                // disabled.
                if (requireCapturedAfterStartWhenWindowOff &&
                    String.Equals(App.aOptosAdvanceBackfillWindow, "off", StringComparison.OrdinalIgnoreCase) &&
                    candidate.CapturedLocal.Ticks < processedStartedAtLocal)
                {
                    continue;
                }

                // A candidate is only copyable if its path was observed in this pass and has
                // either a storage file or a file path.
                if (!observedByPath.TryGetValue(candidate.RelativePath, out ObservedFile file) ||
                    (file.File == null && String.IsNullOrEmpty(file.FilePath)))
                {
                    continue;
                }

                // In a history sweep, only captures dated before today are copied historically;
                // same-day captures count as live activity once copied.
                bool copyHistorically = historySweep &&
                    candidate.CapturedLocal.Date < DateTime.Today;
                if (await CopyAndRecordAsync(file, generation, copyHistorically))
                {
                    if (historySweep && !copyHistorically)
                    {
                        Interlocked.Exchange(
                            ref mLastLiveCopyUtcTicks,
                            DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                        PreparedPngCache.NoteLiveActivity();
                    }
                    ++copied;
                }
            }

            return copied;
        }

        /// <summary>
        /// A failure at any stage is reported, and the poll then returns without reaching the later
        /// stages.
        /// </summary>
        private async Task PollAsync(int generation)
        {
            SetLastPollUtc(DateTimeOffset.UtcNow);

            StorageFolder root;
            try
            {
                root = await ConfigService.GetOptosAdvanceStoreFolder();
            }
            catch (Exception exception)
            {
                await SetPathFailureAsync(exception);
                return;
            }

            if (root == null || String.IsNullOrWhiteSpace(root.Path))
            {
                // Without a usable path the cached store size for this store is dropped, so no
                // stale size is reported.
                StoreSizeService.Forget("OptosAdvance", "photo");
                await SetFailureAsync(
                    "path missing",
                    "optos-advance-path-missing",
                    "No OptosAdvance store folder grant is configured.");
                return;
            }

            // Sweep progress belongs to one store; switching to a different path restarts it.
            if (mCurrentStorePath != null &&
                !String.Equals(mCurrentStorePath, root.Path, StringComparison.OrdinalIgnoreCase))
            {
                ResetSweepForNewStore();
            }

            mCurrentStorePath = root.Path;
            await CheckStoreLayoutAsync(root);
            WantStoreSize(root);
            // Layout and size checks still run, but nothing is copied unless a working folder
            // exists and auto-save is on.
            if (App.aWorkingFolder == null || !App.aAutoSave)
            {
                SetHealthState("stopped");
                return;
            }

            try
            {
                await EnsureLedgerLoadedAsync();
                if (mLedgerDirty)
                    await SaveLedgerAtomicallyAsync();
                await PersistSizeFilesAsync();
            }
            catch (Exception exception)
            {
                await PersistFatalFailureAsync("ledger-load", exception);
                return;
            }

            // A true result means the selected-store scan handled this poll, so the folder pass
            // and history sweep are skipped.
            if (await ScanSelectedStoreAsync(root, generation))
            {
                if (mLedgerDirty)
                {
                    try
                    {
                        await SaveLedgerAtomicallyAsync();
                    }
                    catch (Exception exception)
                    {
                        await PersistFatalFailureAsync("ledger-flush", exception);
                        return;
                    }
                }

                // Any ledger changes are saved before FlushOwedAsync runs.
                await FlushOwedAsync().ConfigureAwait(true);

                if (IsRunActive(generation))
                    SetHealthState("watching");

                return;
            }

            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Folder passes are rate-limited by FolderPassInterval. The timestamp is written
            // before the pass starts, so a pass that fails still waits a full interval before the
            // next attempt.
            if (nowUtcTicks - Volatile.Read(ref mLastFolderPassUtcTicks)
                < FolderPassInterval.Ticks)
            {
                return;
            }

            Volatile.Write(ref mLastFolderPassUtcTicks, nowUtcTicks);
            // A grant that sits above the store folder is reported as a failure instead of being
            // scanned.
            if (mGrantAboveStore)
            {
                await SetFailureAsync(
                    "folder above store",
                    "optos-advance-folder-above-store",
                    "grant=" + root.Path + " database=" + (mIndexStoreDatabasePath ?? "(unknown)"));
                return;
            }

            IReadOnlyList<StorageFolder> studyFolders;
            int totalStudyFolders;
            try
            {
                StorageFolderQueryResult order = root.CreateFolderQuery();
                totalStudyFolders = (int)await order.GetItemCountAsync();
                // Only the last 60 folders in query order are read. With 250 folders this starts
                // at index 190 and reads 190 through 249; with 40 folders it starts at 0 and reads
                // all 40.
                int lastIndex = Math.Max(0, totalStudyFolders - 60);
                studyFolders = await order.GetFoldersAsync((uint)lastIndex, 60u);
            }
            catch (Exception exception)
            {
                await SetPathFailureAsync(exception);
                return;
            }

            if (!IsRunActive(generation))
                return;

            DateTime scanStarted = DateTime.Now;
            long refreshTicks = scanStarted.Ticks;

            List<ObservedFile> observed = await ListBackupStudyEntriesWithCompanionFlagsAsync(
                studyFolders,
                generation);
            // Live pass: history mode with the Today window, at most 4 copies, and no start-time
            // filter.
            int copied = await CopyScanCandidatesAsync(
                observed,
                true,
                OptosLocalBackfillWindow.Today,
                refreshTicks,
                4,
                generation,
                false);
            if (copied > 0)
            {
                Interlocked.Exchange(
                    ref mLastLiveCopyUtcTicks,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                PreparedPngCache.NoteLiveActivity();
            }

            // The history sweep window is read from the setting on every poll, so a changed
            // setting takes effect on the next poll.
            OptosLocalBackfillWindow historyWindow =
                OptosLocalConnectorService.ParseBackfillWindow(App.aOptosAdvanceBackfillWindow);

            // Off idles the history sweep.
            if (historyWindow == OptosLocalBackfillWindow.Off)
            {
                lock (mStateLock)
                    mPublishedSweepStatus = null;
            }
            else if (!CaptureMgr.HistoryLanesPaused)
            {
                // The sweep is given the full folder count, not just the 60 folders read above,
                // and is skipped while history lanes are paused.
                await IndexOptosStudyFoldersRecentAsync(
                    totalStudyFolders,
                    root,
                    historyWindow,
                    refreshTicks,
                    generation);
            }

            // Saves any ledger entries recorded by the copies or the sweep; a save failure stops
            // the poll before the health state is set.
            if (mLedgerDirty)
            {
                try
                {
                    await SaveLedgerAtomicallyAsync();
                }
                catch (Exception exception)
                {
                    await PersistFatalFailureAsync("ledger-flush", exception);
                    return;
                }
            }

            if (IsRunActive(generation))
                SetHealthState("watching");
        }
    }
}
