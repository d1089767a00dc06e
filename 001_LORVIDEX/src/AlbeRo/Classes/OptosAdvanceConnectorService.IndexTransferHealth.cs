/*
 * Sweeps a root folder of study folders in batches of up to 60, starting from the end of the
 * folder query and moving toward index 0, and publishes history transfer numbers read from an
 * index database. Health and failure states are recorded with telemetry. A sweep spans several
 * calls to IndexOptosStudyFoldersRecentAsync: mSweepOffsetFromNewest and the mSweep totals carry
 * progress between calls until CompleteSweep runs. The census publisher opens
 * mTransferCensusGate's work and always closes it with End. Path and copy failures both go through
 * SetFailureAsync with an exception summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        private async Task IndexOptosStudyFoldersRecentAsync(int totalStudyFolders, StorageFolder root, OptosLocalBackfillWindow window, long nowLocalTicks, int generation)
        {
            // A new sweep, at offset 0, does nothing until mNextSweepStartUtcTicks has passed.
            // Volatile.Read makes sure that field is read fresh rather than from a cached value.
            if (this.mSweepOffsetFromNewest == 0)
            {
                var nowUtc = DateTimeOffset.UtcNow.UtcDateTime;
                if (nowUtc.Ticks < System.Threading.Volatile.Read(ref this.mNextSweepStartUtcTicks))
                {
                    return;
                }
            }

            // Example: with 150 folders and offset 0, the window is 150 and oldest is 90, so
            // indices 90–149 are read. The next call has offset 60, a window of 90 and oldest 30.
            // The third has offset 120, a window of 30 and oldest 0, and finishes the sweep.
            var windowStudyFolderCount = totalStudyFolders - this.mSweepOffsetFromNewest;
            var oldestStudyFolderToIncludeInWorkingSet = System.Math.Max(0, windowStudyFolderCount - 60);
            // The offset has reached or passed the folder total, so no folders remain for this
            // sweep.
            if (windowStudyFolderCount <= 0)
            {
                this.CompleteSweep();
                return;
            }

            var studyFolders = default(IReadOnlyList<StorageFolder>);
            var folderReadFailure = default(Exception);
            var folderReadFailureObserved = false;
            try
            {
                studyFolders = await root.CreateFolderQuery().GetFoldersAsync(
                    (uint)oldestStudyFolderToIncludeInWorkingSet,
                    (uint)(windowStudyFolderCount - oldestStudyFolderToIncludeInWorkingSet));
            }
            catch (Exception ex)
            {
                // The failure is kept and handled after the try block. Returning early leaves the
                // offset unchanged, so the next call retries the same batch.
                folderReadFailure = ex;
                folderReadFailureObserved = true;
            }

            if (folderReadFailureObserved)
            {
                await this.SetPathFailureAsync(folderReadFailure);
                return;
            }

            // This stays false only when every folder name parses and every capture time falls
            // outside the window. In that case the batch is wholly older than the window, and the
            // sweep stops without reading older folders.
            var mayFinishOlderFootprint = false;
            foreach (var folder in studyFolders)
            {
                if (!MonacoStoreScanner.TryParseStudyCaptureLocal(folder.Name, out var localCaptured) ||
                    window.Includes(localCaptured, nowLocalTicks))
                {
                    mayFinishOlderFootprint = true;
                    break;
                }
            }

            var observed = await this.ListBackupStudyEntriesWithCompanionFlagsAsync(studyFolders, generation);

            var folderBudget = await this.HistoryCopyBudgetAsync();
            // Copying is skipped when there is no budget, but the batch is still planned and
            // counted.
            if (folderBudget > 0)
            {
                await this.CopyScanCandidatesAsync(observed, false, window, nowLocalTicks, folderBudget, generation, true);
            }

            // The planner receives the same observations both as a sequence and keyed by relative
            // path, compared case-insensitively.
            var plan = MonacoStoreScanner.Plan(observed.Select(entry => entry.Observation),
                observed.ToDictionary(entry => entry.Observation.RelativePath, entry => entry.Observation, StringComparer.OrdinalIgnoreCase),
                this.mLedger, window, nowLocalTicks, 0);
            this.mSweepInWindowTotal += plan.InWindowTotal;
            this.mSweepAlreadyIngested += plan.AlreadyIngested;
            // The offset advances by exactly the number of folders requested for this batch.
            this.mSweepOffsetFromNewest += (windowStudyFolderCount - oldestStudyFolderToIncludeInWorkingSet);
            // The sweep completes once index 0 has been read or the batch was entirely outside the
            // window.
            if (oldestStudyFolderToIncludeInWorkingSet == 0 || !mayFinishOlderFootprint)
            {
                this.CompleteSweep();
            }
        }

        private async Task PublishHistoryTransferNumbersFromIndexAsync(string rootPath, bool mapOntoGrant, string storeDatabasePath, string countedFolder,
            OptosAdvanceIndexConnectionSettings settings, long ceiling, DateTime sinceLocal, int generation, string scope, int walkRemaining, string window, bool walkEnded)
        {
            try
            {
                try
                {
                    Dictionary<string, OwedItem> owed;
                    lock (this.mStateLock)
                    {
                        owed = this.mOwed.Items.ToDictionary(item => item.Key, StringComparer.Ordinal);
                    }

                    var found = this.mFoundSizesFile.Store;
                    var fileSizes = StoreSizeService.FileSizes("OptosAdvance", "photo");
                    var countAsked = false;
                    var foundNow = 0;
                    // Each census row is counted against the upload and found size stores.
                    var transferCount = new OptosAdvanceTransferCount(this.mUploadSizesFile.Store, found);

                    long[] transferSource;
                    // The index connection is disposed before the results are checked and
                    // published.
                    using (var index = await OptosAdvanceIndexReader.OpenAsync(settings).ConfigureAwait(false))
                    {
                        // The transferred source range is read before the census walk;
                        // the two reads share one connection and never run concurrently.
                        transferSource = await index.ReadTransferSourceAsync().ConfigureAwait(false);
                        await index.ReadTransferCensusAsync(
                            ceiling,
                            sinceLocal,
                            (studyCaptured, ingestFolder, accepted, copied) =>
                            {
                                transferCount.Visit(studyCaptured, ingestFolder, accepted, copied);
                                // A row gets no extra mapped count when mapping is off, when it is
                                // the already counted folder, or when its comparison image already
                                // has an upload size.
                                if (!mapOntoGrant
                                    || string.Equals(countedFolder, ingestFolder, StringComparison.OrdinalIgnoreCase)
                                    || this.mUploadSizesFile.Store.ContainsKey(
                                        ingestFolder + "/" + OptosAdvanceImportModel.ComparisonImageFile))
                                {
                                    return;
                                }

                                // A successful mapping counts the row a second time under the
                                // mapped folder as accepted, using the mapped Ack as its copied
                                // flag.
                                var mapped = OptosAdvanceTransferCount.TryMapToGrant(
                                    ingestFolder, OptosAdvanceImportModel.ComparisonImageFile, rootPath, fileSizes);
                                if (mapped.HasValue)
                                {
                                    foundNow++;
                                    transferCount.Visit(studyCaptured, mapped.Value.IngestFolder, true, mapped.Value.Ack);
                                }
                            }).ConfigureAwait(false);
                    }

                    // Results are dropped if this run's generation has ended, no source range was
                    // read, or the scope recomputed from current app settings no longer matches.
                    // The last case covers a change of window, connection or root during the walk.
                    if (!this.IsRunActive(generation) || transferSource == null ||
                        !string.Equals(scope,
                            TransferScope(TransferWindowWord(), OptosAdvanceIndexConnectionSettings.FromApp(), rootPath),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    var candidate = transferCount.ToRecord(transferSource[0], transferSource[1], walkRemaining);
                    candidate.Source = settings.Database;
                    // The diagnostic stage is written only when sizes were found or rows still
                    // lack a size.
                    if (foundNow > 0 || transferCount.SkipsWithoutSize > 0)
                    {
                        await this.RecordThrottledStageAsync(
                            "optos-advance-found-sizes",
                            "Photos already in Unified sized from the store count. foundNow=" + foundNow.ToString(CultureInfo.InvariantCulture) +
                                " stillWithoutSize=" + transferCount.SkipsWithoutSize.ToString(CultureInfo.InvariantCulture) +
                                " storeCount=" + (fileSizes != null ? fileSizes.Count.ToString(CultureInfo.InvariantCulture) + " files" : "none since start") +
                                " countedFolder=" + (countedFolder ?? "(none)")).ConfigureAwait(false);
                    }

                    this.mTransferCensusGate.NoteNumbers(candidate);
                    var step = this.TrackAndEmit(scope, window, transferCount.Came, transferCount.EarliestCopiedUtcTicks, transferCount.IsSettled(walkEnded), candidate);
                    // The walk end is remembered only when the tracker produced a step from a
                    // finished walk.
                    if (walkEnded && step != HistoryTransferTracker.Step.None)
                    {
                        this.mTransferCensusSawWalkEnd = true;
                    }
                }
                catch (Exception walkEx)
                {
                    this.mTransferCensusGate.NoteFailed();
                    // Clearing mFoundSizesMapLooked makes the next attempt start its mapping
                    // lookup afresh.
                    this.mFoundSizesMapLooked = null;
                    // Only the type name, not the exception's message text.
                    await this.RecordThrottledStageAsync("optos-advance-transfer-census-failed", walkEx.GetType().Name).ConfigureAwait(false);
                }
            }
            finally
            {
                // This runs on every path, including the early return and the caught failure, so
                // the gate is always closed.
                this.mTransferCensusGate.End();
            }
        }

        /// <summary>
        /// Only a change of state or stage counts as new. The detail text is not compared, so
        /// repeating the same pair with new detail reports nothing.
        /// </summary>
        private async Task SetHealthStateAsync(string healthState, string stage, string detail)
        {
            lock (this.mStateLock)
            {
                var changed = !string.Equals(this.mCurrentHealthState, healthState, StringComparison.Ordinal)
                    || !string.Equals(this.mLastFailureStage, stage, StringComparison.Ordinal);
                this.mCurrentHealthState = healthState;
                this.mLastFailureStage = stage;
                if (!changed)
                {
                    return;
                }
            }

            // The error count, telemetry and stage record happen outside the lock because they
            // include an await.
            Interlocked.Increment(ref this.mErrorCount);
            ConnectorHealthTelemetry.Report("optos-advance", healthState, stage, detail);
            await RecordStageAsync(stage, detail);
        }

        private async Task PersistFatalFailureAsync(string phase, Exception ex)
        {
            // The disk-full check runs before either branch, so it happens even for owed retries.
            DiskSpaceGuard.ReportIfDiskFull("optos-advance-" + phase, ex);

            // A failed owed-item retry is recorded without relabelling the
            // connector as a failed copy.
            if (this.mOwedRetryInProgress)
            {
                // The HResult is written as eight uppercase hex digits, for example 0x80070005.
                await this.RecordThrottledStageAsync(
                    "optos-advance-owed-retry-failed",
                    "phase=" + phase + " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                return;
            }
            await this.SetFailureAsync("copy failed", "optos-advance-copy-failed", "phase=" + phase + " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
        }

        private async Task SetPathFailureAsync(Exception ex)
        {
            // 0x80070005 is the Windows access-denied HRESULT. Any other exception, whatever its
            // cause, is reported as a missing path.
            var accessDenied = ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
            var summary = accessDenied ? "access denied" : "path missing";
            await this.SetFailureAsync(summary, accessDenied ? "optos-advance-access-denied" : "optos-advance-path-missing", "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
        }
    }
}
