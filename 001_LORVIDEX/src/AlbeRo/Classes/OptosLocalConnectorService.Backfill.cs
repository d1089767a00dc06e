/*
 * Runs one backfill pass: it sets how many secondary files may be copied this tick, builds a
 * reconcile plan from the database manifest and the ledger, then copies plan candidates one at a
 * time through ProcessStableFileAsync. Shared state, such as the ledger, backfill status, missing
 * rows and retry clocks, is updated under mLedgerLock and mBackfillStatusLock. The ledger and
 * baseline are saved once after the loop. The generation is rechecked after awaits so that a
 * superseded run stops early. The result is true only when planning, a copy or the save step
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.UI.Xaml;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Returns false both when nothing was done and when the run ended early. True means a step
        /// failed, either reported through SetFileFailureAsync or by ProcessStableFileAsync
        /// returning false.
        /// </summary>
        private async Task<bool> TryReconcileAsync(StorageFolder secondaryFolder, int generation, bool fileFailure,
            OptosLocalScanDecision decision, string storePath, Dictionary<string, SecondaryEntry> filesByName)
        {
            // Without a database adapter there is no manifest to plan from, so the pass does
            // nothing.
            if (mDatabaseAdapter == null)
            {
                return false;
            }
            var window = ParseBackfillWindow(App.aOptosLocalBackfillWindow);
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long lastIngestTicks = Interlocked.Read(ref mLastLiveIngestUtcTicks);
            // Live work this tick counts toward pacing: a file failure, or any file that is ready,
            // changed or still settling.
            bool hadWork = fileFailure
                || decision.ReadyToIngest.Count != 0
                || decision.SeenButChanged.Count != 0
                || decision.PendingStability.Count != 0;
            // Only handoff reservations that have a pre-resolved identity and no scope mismatch
            // are counted as a pacing input.
            int reservedTicks = mHandoffReservations.Keys.Count(name =>
                HasPreResolvedIdentity(name) && !HasPreResolvedIdentityScopeMismatch(name));
            // A zero last-ingest time means no live ingest has been recorded, so elapsed time is
            // passed as long.MaxValue rather than the time since tick zero.
            int maxPerPass = OptosLocalBackfillPacing.AllowByQueueDepth(hadWork,
                lastIngestTicks == 0 ? long.MaxValue : nowUtcTicks - lastIngestTicks,
                reservedTicks, 3, 10 * TimeSpan.TicksPerSecond);
            if (CaptureMgr.HistoryLanesPaused)
            {
                // Paused history lanes force a zero budget, but the plan below can still run to
                // refresh status.
                maxPerPass = 0;
            }
            // With no budget, planning is skipped only after one plan has succeeded and the
            // transfer scope window is unchanged. Otherwise the plan runs so status follows the
            // current window.
            if (maxPerPass == 0
                && Volatile.Read(ref mBackfillPlanComputedOnce) != 0
                && TransferScopeWindowUnchanged())
            {
                return false;
            }
            OptosLocalTransferSizes sizes = OptosLocalTransferSizes.NotCounted;
            OptosLocalReconcilePlan plan;
            try
            {
                await LedgerSupersededCopiesAsync(generation, storePath);
                var phaseTimer = Stopwatch.StartNew();
                var manifest = mDatabaseAdapter.ListSecondaryManifest();
                var nowTick = DateTime.Now.Ticks;
                // A zero budget gives the planner a limit of zero. Otherwise the limit is the
                // budget plus 25, so a budget of 3 gives 28, leaving spare candidates for those
                // the loop skips with continue.
                plan = OptosLocalReconcilePlanner.Plan(
                    manifest, mLedger, window, nowTick, maxPerPass == 0 ? 0 : maxPerPass + 25,
                    name => IsAlreadyThere(name), App.aProcessNewestFirst, IsAlreadyThere);
                mHandoffMetrics.Record("plan", phaseTimer.ElapsedMilliseconds);
                // A counting fault must never cost the backfill its plan.
                try
                {
                    sizes = OptosLocalTransferSizes.Count(
                        manifest, mLedger, window, nowTick, IsAlreadyThere, mUploadSizes);
                }
                catch
                {
                    sizes = OptosLocalTransferSizes.NotCounted;
                }
                // The status fields are written together under the lock. Source rows include the
                // image rows that could not be listed.
                lock (mBackfillStatusLock)
                {
                    mBackfillNotListable = mDatabaseAdapter.NotListableImageRows;
                    mBackfillSourceRows = manifest.Count + mBackfillNotListable;
                    mBackfillPlanUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    mBackfillPlanWindow = WindowWord();
                }
            }
            catch (Exception ex)
            {
                // A planning fault ends the pass, and it is reported as a failure.
                await SetFileFailureAsync(generation, "backfill-plan", ex);
                return true;
            }
            // This flag is set only after a plan succeeds, which lets the zero-budget shortcut
            // above apply on later ticks.
            Interlocked.Exchange(ref mBackfillPlanComputedOnce, 1);
            lock (mBackfillStatusLock)
            {
                mBackfillStatus = plan.Status;
                mBackfillSizes = sizes;
                mBackfillMissingOnDiskCount = mMissingRows.Count;
            }
            TrackTransfer(plan.Status);
            if (!hadWork)
            {
                // Missing rows are probed only on ticks with no live work.
                await ProbeMissingRowsAsync(generation, filesByName, secondaryFolder);
            }
            if (!IsRunActive(generation))
            {
                return false;
            }
            if (maxPerPass == 0 || plan.Candidates.Count == 0)
            {
                // With no budget or no candidates, outcomes are still persisted if they are due.
                await PersistOutcomesIfDueAsync();
                return false;
            }
            var anyFailure = false;
            var copiedThisTick = 0;
            // One clock value is taken for the whole loop, so every candidate is checked against
            // the same time for retry back-off.
            long copyClockTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            foreach (string candidateName in plan.Candidates)
            {
                if (!IsRunActive(generation) || copiedThisTick >= maxPerPass)
                {
                    break;
                }
                long probeTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // A listed, stamped candidate clears its missing mark. Any other candidate is
                // looked at only when its probe is due, and an unlisted name is then marked
                // missing again.
                bool listed = filesByName.TryGetValue(candidateName, out SecondaryEntry entry);
                if (listed && entry.HasStamp)
                {
                    ClearMissingRow(candidateName);
                }
                else if (!ShouldProbeMissingRow(candidateName, probeTicks))
                {
                    continue;
                }
                if (!listed)
                {
                    MarkMissingRow(candidateName, probeTicks);
                    continue;
                }
                try
                {
                    // Stamping can find that the file has vanished. StillRunning is checked after
                    // each await and before shared state is touched.
                    await TimedAsync("stamp", () => entry.EnsureStampAsync(secondaryFolder));
                    if (!StillRunning(generation))
                    {
                        return false;
                    }
                    CountProbeError(entry);
                    if (entry.Missing)
                    {
                        MarkMissingRow(candidateName, probeTicks);
                        continue;
                    }
                    ClearMissingRow(candidateName);
                    var observation = new OptosLocalFileObservation
                    {
                        FileName = entry.Name,
                        SizeBytes = entry.SizeBytes,
                        LastWriteUtcTicks = entry.LastWriteUtcTicks,
                    };
                    if (IsWaitingForRetry(entry.Name, entry.SizeBytes, entry.LastWriteUtcTicks, copyClockTicks))
                    {
                        continue;   // backing off a transient failure; the tick loop never sleeps on a file
                    }
                    StorageFile file = entry.File
                        ?? await secondaryFolder.GetFileAsync(entry.Name);
                    ValidatedSecondarySnapshot snapshot = await TimedAsync("validate", () =>
                        ReadValidatedSecondaryAsync(file, observation));
                    if (!StillRunning(generation))
                    {
                        return false;
                    }
                    // A file already in the ledger after superseded copies were recorded is
                    // skipped, so it is not copied twice.
                    if (await IsLedgeredAfterSupersededCopiesAsync(generation, storePath, observation.FileName))
                    {
                        continue;
                    }
                    // A false result from the transfer stops the whole loop and marks the pass as
                    // failed.
                    if (!await TimedAsync(TransferLane, () => ProcessStableFileAsync(generation, secondaryFolder, file, snapshot)))
                    {
                        anyFailure = true;
                        break;
                    }
                    if (!StillRunning(generation))
                    {
                        // The copy finished but the run ended, so it is queued in mCompletedCopies
                        // instead of being written to mLedger here.
                        mCompletedCopies.Enqueue(new OptosLocalCompletedCopy(observation.FileName, observation.SizeBytes,
                            observation.LastWriteUtcTicks, snapshot.ContentSha256, false, storePath));
                        return false;
                    }
                    lock (mLedgerLock)
                    {
                        // A successful copy records its name, size, write time and content hash,
                        // then clears the file's baseline entry and retry clock.
                        mLedger.Add(observation.FileName, observation.SizeBytes, observation.LastWriteUtcTicks,
                            snapshot.ContentSha256, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    }
                    mLedgerDirty = true;
                    if (mInitialUnledgeredBaseline.Remove(observation.FileName))
                    {
                        mBaselineDirty = true;
                    }
                    ClearRetryClock(observation.FileName);
                    Interlocked.Exchange(ref mLastBackfillItemUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    copiedThisTick++;
                }
                catch (Exception ex)
                {
                    if (!IsRunActive(generation))
                    {
                        return false;
                    }
                    // A true result escalates the error to a failure and ends the loop. Otherwise
                    // the file stays on its retry clock and the next candidate is tried.
                    if (await ScheduleFileRetryAsync("backfill", entry.Name, entry.SizeBytes, entry.LastWriteUtcTicks, ex))
                    {
                        anyFailure = true;
                        await SetFileFailureAsync(generation, "backfill", entry.Name, ex);
                        break;
                    }
                }
            }
            if (!IsRunActive(generation))
            {
                return false;
            }
            try
            {
                // The ledger and baseline are saved once per pass, not once per file. A save fault
                // marks the pass as failed but does not undo copies already made.
                if (mLedgerDirty)
                {
                    await RestoreLedgerAsync();
                }
                else
                {
                    await PersistOutcomesIfDueAsync();
                }
                if (mBaselineDirty)
                {
                    await RestoreBaselineAsync();
                }
            }
            catch (Exception ex)
            {
                anyFailure = true;
                await SetFileFailureAsync(generation, "backfill-ledger", ex);
            }
            if (copiedThisTick > 0)
            {
                // For example, two copies with 15 pending give "count=2 pendingBeforeTick=15 "
                // followed by the memory description. The pending count comes from the plan, taken
                // before any copying.
                string detail = "count=" + copiedThisTick.ToString(CultureInfo.InvariantCulture)
                    + " pendingBeforeTick=" + plan.Status.PendingCount.ToString(CultureInfo.InvariantCulture)
                    + " ";
                await RecordStageAsync("optos-local-backfill-ingested", detail + App.DescribeMemory());
            }
            return anyFailure;
        }
    }
}
