/*
 * Runs one refresh pass over the HEYEX ImagePool folders and folds newly read images into the
 * shared series index. The pass is serialized by mDbGate, and all queue and index state is touched
 * under mStateLock. It first decides whether a pass is due and applies pool-watch changes. It then
 * does a direct sweep of the active pool, may relist (restat) that pool, and fills the listing
 * queues from three sources: recent studies, a rotating sweep cursor and, one pool at a time,
 * history pools. Next it drains the listing queue and then the head queue within count and
 * wall-clock budgets, upserting each entry it builds. Finally it pairs rows, marks the history
 * walk done when everything has drained, saves settings, logs telemetry, and turns a store timeout
 * into a failed outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Returns an outcome for one pass. Checked is set once the gate is held and the pass has
        /// started, and Changed is set only when at least one entry was upserted. force bypasses
        /// the schedule and selects the larger forced budgets. Both work loops keep going only
        /// while IsRunActive(generation) holds or generation equals ManualGeneration. Cancellation
        /// and store timeouts are the only exceptions allowed to interrupt a listing or head read.
        /// </summary>
        private async Task<DbRefreshOutcome> DoRefreshAsync(HeyexRootLayout layout, bool force, int generation, CancellationToken ct)
        {
            DbRefreshOutcome outcome = new DbRefreshOutcome();
            // Declared outside the inner try so the timeout handler can still report a restat that
            // was in progress when the store stopped answering.
            PoolListTiming? restat = null;
            string? restatPool = null;
            // The gate is awaited before the try, so the finally releases only a gate that was
            // actually acquired; a cancelled wait throws without releasing.
            await mDbGate.WaitAsync(ct);
            try
            {
                try
                {
                    // One timestamp for the whole pass, so every schedule comparison and every
                    // stamp written below agrees.
                    long epochTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    bool firstRun;
                    // An empty or missing index counts as a first run, which always does the full
                    // pass regardless of timing.
                    lock (mStateLock) firstRun = mIndex is null || mIndex.Count == 0;
                    outcome.Checked = true;
                    await RequestPoolWatchAsync(layout, epochTicks);
                    // Changes are collected before the skip test, so a watcher change alone is
                    // enough to make an otherwise idle pass run.
                    List<HeyexPoolWatchChange> changes = TakePoolWatchChanges(layout, DateTimeOffset.UtcNow);
                    // The pass is skipped only when all four conditions hold: not forced, the
                    // index has rows, the next refresh time has not been reached, and no changes
                    // are pending. The caller then gets an outcome with only Checked set.
                    if (!force && !firstRun && epochTicks < mPoolNextRefreshUtcTicks && changes.Count == 0)
                    {
                        return outcome;
                    }
                    // The next due time is pushed forward before any work starts, so a pass that
                    // later times out still waits a full interval before the next scheduled pass.
                    mPoolNextRefreshUtcTicks = epochTicks + PoolRefreshInterval.Ticks;
                    if (changes.Count > 0)
                    {
                        int found;
                        // The number of changes that matched existing state is computed under the
                        // lock but reported outside it.
                        lock (mStateLock) found = ApplyPoolWatchChangesLocked(changes, epochTicks);
                        ReportPoolWatchFound(changes, found, DateTimeOffset.UtcNow);
                    }
                    Stopwatch clock = Stopwatch.StartNew();
                    // Forced passes get their own listing count, head count and wall-clock limits;
                    // the loops below stop at whichever limit is reached first.
                    int listingBudget = force ? PoolListingsPerForcedRefresh : PoolListingsPerRefresh;
                    int headBudget = force ? PoolHeadReadsPerForcedRefresh : PoolHeadReadsPerRefresh;
                    TimeSpan wallBudget = force ? PoolForcedRefreshWallClock : PoolRefreshWallClock;
                    int listingsDone = 0;
                    int headsDone = 0;
                    int pairedNow = 0;
                    bool pairedAny = false;
                    // Snapshot taken before this pass enqueues anything; a history pool is only
                    // queued when all three queues were empty at the start.
                    bool studiesIdle;
                    lock (mStateLock)
                        studiesIdle = mPoolListQueueLive.Count == 0 && mPoolListQueueHistory.Count == 0 && mPoolHeadQueue.Count == 0;
                    string activePool = layout.ActivePool.Name;
                    // True whenever the active pool name differs case-insensitively from the
                    // remembered one, including the first pass, because String.Equals returns
                    // false against null.
                    bool nowInSync = !String.Equals(mPoolActiveName, activePool, StringComparison.OrdinalIgnoreCase);

                    // A newly current pool queues every other pool for a history listing, unless the whole history has been walked already.
                    if (nowInSync)
                    {
                        mPoolActiveName = activePool;
                        lock (mStateLock)
                        {
                            // The pending history list is rebuilt from scratch for the new active
                            // pool. Resetting mPoolHistoryQueued lets the history step further
                            // down run again.
                            mPoolsPendingHistory.Clear();
                            if (!mPoolWalkDone)
                            {
                                foreach (StorageFolder pool in layout.Pools)
                                {
                                    if (!String.Equals(pool.Name, activePool, StringComparison.OrdinalIgnoreCase))
                                        mPoolsPendingHistory.Add(pool.Name);
                                }
                            }
                            mPoolHistoryQueued = false;
                        }
                    }

                    App.WorkSection = "heyex:pool-direct " + activePool;
                    // The sweep's own duration is added to the wall budget, so the sweep does not
                    // consume the time meant for listings and heads. For example, a 2 s budget and
                    // a 0.5 s sweep let the loops run until the clock reads 2.5 s.
                    PoolDirectSweepOutcome directPoll = await RunPoolDirectSweepAsync(layout, activePool, epochTicks, ct);
                    wallBudget += directPoll.Elapsed;
                    long directDoneMs = clock.ElapsedMilliseconds;
                    // A pool move seen by the sweep only triggers a relist when the policy allows
                    // it relative to the last restat time.
                    bool justMoved = directPoll.PoolMoved && HeyexPoolRefreshPolicy.MayRelistForPoolMove(epochTicks, mPoolLastRestatUtcTicks);
                    bool restatDue = HeyexPoolRefreshPolicy.ShouldRestatActivePool(force, nowInSync, epochTicks, mPoolNextActiveRestatUtcTicks, justMoved);
                    // The reason follows a fixed precedence: forced, then first (pool change),
                    // then pool-moved, then due. When no restat is due, a move the policy held
                    // back is reported as pool-moved-waits.
                    string restatReason = restatDue ? (force ? "forced" : nowInSync ? "first" : justMoved ? "pool-moved" : "due")
                                                    : (directPoll.PoolMoved ? "pool-moved-waits" : "no");
                    long restatMs = -1;
                    if (restatDue)
                    {
                        App.WorkSection = "heyex:pool-list " + activePool;
                        restat = new PoolListTiming();
                        restatPool = activePool;
                        // The restat listing counts toward listingsDone, so it uses up part of
                        // this pass's listing budget.
                        listingsDone += await ListPoolChildrenAsync(layout, activePool, true, ct, restat);
                        // Measured from the end of the direct sweep, so restatMs covers only the
                        // relist.
                        restatMs = clock.ElapsedMilliseconds - directDoneMs;
                        restat.TotalMs = restatMs;
                        // Adds time spent so far, excluding the sweep already added, so the loops
                        // still get roughly their full budget after a restat. For example, a 0.5 s
                        // sweep and a 3 s restat turn a 2 s budget into about 5.5 s with the clock
                        // near 3.5 s.
                        wallBudget += clock.Elapsed - directPoll.Elapsed;
                        mPoolNextActiveRestatUtcTicks = epochTicks + HeyexPoolRefreshPolicy.ActivePoolRestatInterval.Ticks;
                        // The last restat time is what MayRelistForPoolMove compares against on
                        // later passes.
                        mPoolLastRestatUtcTicks = epochTicks;
                        if (directPoll.PoolMoved)
                        {
                            // After a move-driven relist, the sweep's new stamp for the active
                            // pool is recorded in the walk state.
                            lock (mStateLock) PoolWalkLocked().NoteDirectStamp(activePool, directPoll.ActivePoolStamp, true);
                        }
                    }
                    List<string> recentHits = new List<string>();
                    lock (mStateLock)
                    {
                        // Lapsed keys are collected first because the dictionary cannot be
                        // modified while it is being enumerated.
                        List<string> lapsed = new List<string>();
                        foreach (KeyValuePair<string, long> recent in mPoolRecentStudies)
                        {
                            // Studies older than PoolRecentStudyWindow drop out, and younger ones
                            // are relisted as live on every pass until they age out.
                            if (epochTicks - recent.Value > PoolRecentStudyWindow.Ticks) lapsed.Add(recent.Key);
                            else recentHits.Add(recent.Key);
                        }
                        foreach (string folder in lapsed) mPoolRecentStudies.Remove(folder);
                    }
                    // Uses the non-Locked enqueue because the state lock has already been released
                    // here.
                    foreach (string folder in recentHits) EnqueueListing(folder, true);
                    lock (mStateLock)
                    {
                        if (mPoolSweepOrder.Count > 0)
                        {
                            HeyexPoolWalkState walkForSweep = PoolWalkLocked();
                            // The saved cursor is restored at most once: the cursor moves to just
                            // after the folder recorded as SweepAfter. If that folder is no longer
                            // in the order, the cursor keeps its current value.
                            if (!mPoolSweepCursorRestored)
                            {
                                mPoolSweepCursorRestored = true;
                                int resume = String.IsNullOrEmpty(walkForSweep.SweepAfter) ? -1 : mPoolSweepOrder.FindIndex(folder => String.Equals(folder, walkForSweep.SweepAfter, StringComparison.OrdinalIgnoreCase));
                                if (resume >= 0) mPoolSweepCursor = resume + 1;
                            }
                            // Exactly three sweep folders are queued as non-live per pass,
                            // wrapping around. For example, with 5 folders and the cursor at 4,
                            // indexes 4, 0 and 1 are queued and the cursor ends at 2.
                            for (int minted = 0; minted < 3; minted++)
                            {
                                // The wrap check runs before each use, so a cursor left past the
                                // end of a shortened order starts again at 0.
                                if (mPoolSweepCursor >= mPoolSweepOrder.Count) mPoolSweepCursor = 0;
                                EnqueueListingLocked(mPoolSweepOrder[mPoolSweepCursor], false);
                                mPoolSweepAwaiting.Add(mPoolSweepOrder[mPoolSweepCursor]);
                                mPoolSweepCursor++;
                            }
                        }
                    }
                    lock (mStateLock)
                    {
                        if (!mPoolWalkDone && !mPoolHistoryQueued)
                        {
                            // An empty pending list means every history pool has been handed out,
                            // which is one of the conditions for marking the walk done later.
                            if (mPoolsPendingHistory.Count == 0)
                            {
                                mPoolHistoryQueued = true;
                            }
                            else if (studiesIdle)
                            {
                                // History pools are handed out one per pass, first in first out,
                                // and are removed from the pending list when queued.
                                string historyPool = mPoolsPendingHistory[0];
                                mPoolsPendingHistory.RemoveAt(0);
                                EnqueueListingLocked(historyPool, false);
                            }
                        }
                    }
                    long listWindowStartMs = clock.ElapsedMilliseconds;
                    int listingsAtWindowStart = listingsDone;
                    // Stops at the listing count, the wall budget, or when this run is no longer
                    // current, unless it is a manual run.
                    while (listingsDone < listingBudget && clock.Elapsed < wallBudget && (IsRunActive(generation) || generation == ManualGeneration))
                    {
                        string? folder = null;
                        bool live = false;
                        lock (mStateLock)
                        {
                            if (mPoolListQueueLive.Count > 0)
                            {
                                // Picks the live folder to list next: folders in mPoolLiveFirst
                                // come first, then the highest TrailingId, and ties keep the
                                // earlier position. For example, with a(7), b(9, primary) and
                                // c(12), b wins because primary beats the larger id.
                                int lead = 0;
                                long leadId = -1;
                                bool leadFirst = false;
                                for (int q = 0; q < mPoolListQueueLive.Count; q++)
                                {
                                    string field = mPoolListQueueLive[q];
                                    bool primary = mPoolLiveFirst.Count > 0 && mPoolLiveFirst.Contains(field);
                                    long id = TrailingId(field);
                                    if (q == 0 || (primary && !leadFirst) || (primary == leadFirst && id > leadId))
                                    {
                                        leadId = id;
                                        lead = q;
                                        leadFirst = primary;
                                    }
                                }
                                folder = mPoolListQueueLive[lead];
                                live = true;
                            }
                            else if (mPoolListQueueHistory.Count > 0) folder = mPoolListQueueHistory[0];
                        }
                        // Both queues are empty, so the loop ends early.
                        if (folder is null) break;
                        App.WorkSection = "heyex:pool-list " + folder;
                        Exception? what = null;
                        try
                        {
                            listingsDone += await ListPoolChildrenAsync(layout, folder, live, ct, null);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (HeyexStoreTimeoutException) { throw; }
                        catch (Exception excWhat)
                        {
                            what = excWhat;
                        }
                        if (what is not null)
                        {
                            // A failure still uses one unit of the listing budget, so a folder
                            // that keeps throwing cannot spin this loop. If it is still queued, it
                            // may be picked again in the same pass.
                            listingsDone++;
                            lock (mStateLock)
                            {
                                mPoolListAttempts.TryGetValue(folder, out int tried);
                                tried++;
                                mPoolListAttempts[folder] = tried;
                                // On the third failure the folder is dropped from the queue and
                                // its stamp is forgotten. The walk state is told the child
                                // changed, and the folder is recorded as given up.
                                if (tried >= 3)
                                {
                                    mPoolListAttempts.Remove(folder);
                                    mPoolFoldersGivenUp.Add(folder);
                                    DequeueListingLocked(folder);
                                    mPoolFolderStamps.Remove(folder);
                                    PoolWalkLocked().OnChildChanged(folder);
                                }
                            }
                            await RecordThrottledStageAsync("heyex-pool-list-failed",
                                "One ImagePool folder could not be listed; retried a few times, the rest of the pool goes on. folder=" + SafeDiagnosticText(folder, 120) +
                                " exceptionType=" + what.GetType().Name + " hresult=0x" + what.HResult.ToString("X8", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            lock (mStateLock)
                            {
                                // Success clears any earlier failure count and given-up mark, so a
                                // folder that recovers is treated normally again.
                                DequeueListingLocked(folder);
                                mPoolListAttempts.Remove(folder);
                                mPoolFoldersGivenUp.Remove(folder);
                            }
                        }
                    }
                    long listWindowMs = clock.ElapsedMilliseconds - listWindowStartMs;
                    int listingsInWindow = listingsDone - listingsAtWindowStart;
                    long headWindowStartMs = clock.ElapsedMilliseconds;
                    // Live heads first, then the highest image number.
                    while (headsDone < headBudget && clock.Elapsed < wallBudget && (IsRunActive(generation) || generation == ManualGeneration))
                    {
                        // Chosen like listings: live images first, then the highest image number.
                        // For example, a non-live image 900 loses to a live image 10.
                        PoolImageRef? item = null;
                        lock (mStateLock)
                        {
                            int lead = -1;
                            for (int q = 0; q < mPoolHeadQueue.Count; q++)
                            {
                                PoolImageRef candidate = mPoolHeadQueue[q];
                                if (lead < 0 || (candidate.Live && !mPoolHeadQueue[lead].Live) || (candidate.Live == mPoolHeadQueue[lead].Live && candidate.Image > mPoolHeadQueue[lead].Image))
                                    lead = q;
                            }
                            if (lead >= 0) item = mPoolHeadQueue[lead];
                        }
                        // The head queue is empty, so there is nothing left to read this pass.
                        if (item is null) break;
                        App.WorkSection = "heyex:pool-head " + item.Image.ToString(CultureInfo.InvariantCulture);
                        HeyexSeriesIndexEntry? pc = null;
                        Exception? what = null;
                        try
                        {
                            pc = await TryBuildEntryFromCandidateAsync(item, layout, ct);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (HeyexStoreTimeoutException) { throw; }
                        catch (Exception excWhat)
                        {
                            what = excWhat;
                        }
                        if (what is not null)
                        {
                            headsDone++;
                            // An exception is only logged when NoteHeadAttemptLocked returns true;
                            // otherwise the loop moves straight to the next head.
                            if (!NoteHeadAttemptLocked(item)) continue;
                            await RecordThrottledStageAsync("heyex-pool-head-failed",
                                "One ImagePool object could not be read; given up after a few tries. image=" + item.Image.ToString(CultureInfo.InvariantCulture) +
                                " exceptionType=" + what.GetType().Name + " hresult=0x" + what.HResult.ToString("X8", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            headsDone++;
                            if (pc is null)
                            {
                                // An entry that could not be built without an exception still
                                // counts as an attempt, but nothing is logged.
                                NoteHeadAttemptLocked(item);
                            }
                            else
                            {
                                lock (mStateLock)
                                {
                                    // A built entry clears every trace of the image from the head
                                    // queue, the queued set, the attempt counts and the given-up
                                    // set.
                                    mPoolHeadQueue.Remove(item);
                                    mPoolHeadQueued.Remove(item.Image);
                                    mPoolHeadAttempts.Remove(item.Image);
                                    mPoolHeadsGivenUp.Remove(item.Image);
                                    // A missing index is created with a fresh generation id: a
                                    // Guid formatted "N", which is 32 hex digits with no dashes.
                                    mIndex ??= new HeyexIndex { Generation = Guid.NewGuid().ToString("N") };
                                    mIndex.Upsert(pc);
                                    mIndexDirty = true;
                                    // Marks the entry's folder as done in the walk state.
                                    PoolWalkLocked().OnChildDone(pc.FolderName);
                                    pairedNow++;
                                    pairedAny = true;
                                }
                            }
                        }
                    }
                    long headMs = clock.ElapsedMilliseconds - headWindowStartMs;
                    long bookStartMs = clock.ElapsedMilliseconds;
                    bool historyFinished = false;
                    int liveQueueCount, historyQueueCount, headQueueCount;
                    int recentStudyCount, folderStampCount, walkDoneCount, walkPendingCount;
                    lock (mStateLock)
                    {
                        // Running totals across passes, including failed attempts.
                        mPoolFoldersListed += listingsDone;
                        mPoolHeadsRead += headsDone;
                        if (pairedAny)
                        {
                            // Pairing and the recount of patients and OCT series run only when
                            // rows were added; mIndexVersion is bumped so readers can see the
                            // index changed.
                            mIndex!.PairImagePoolRows();
                            mIndexDirty = true;
                            mIndexVersion++;
                            mDbPatients = mIndex.DistinctPatients;
                            mDbOctSeries = CountKind(mIndex, HeyexIndexKind.ImagePoolOpt);
                        }
                        // The history walk is finished only when history pools were all handed out
                        // and the live, history, head and pending-history lists are all empty.
                        if (!mPoolWalkDone && mPoolHistoryQueued && mPoolListQueueLive.Count == 0 && mPoolListQueueHistory.Count == 0 && mPoolHeadQueue.Count == 0 && mPoolsPendingHistory.Count == 0)
                        {
                            mPoolWalkDone = true;
                            historyFinished = true;
                        }
                        outcome.SeriesRows = mIndex is null ? 0 : mIndex.Count;
                        // Counts are copied under the lock so the telemetry below can use them
                        // without holding it.
                        liveQueueCount = mPoolListQueueLive.Count; historyQueueCount = mPoolListQueueHistory.Count; headQueueCount = mPoolHeadQueue.Count;
                        recentStudyCount = mPoolRecentStudies.Count; folderStampCount = mPoolFolderStamps.Count;
                        HeyexPoolWalkState walk = PoolWalkLocked();
                        walkDoneCount = walk.DoneCount; walkPendingCount = walk.PendingCount;
                    }
                    long bookkeepingMs = clock.ElapsedMilliseconds - bookStartMs;
                    if (historyFinished)
                    {
                        // Records the root the finished walk belongs to, or an empty string when
                        // none is applied, before persisting.
                        lock (mStateLock) mPoolWalkDoneUnsavedRoot = mAppliedRootPath ?? string.Empty;
                        await PersistStateIfDirtyAsync(true);
                        await RecordStageAsync("heyex-pool-history-listed", "Every ImagePool folder has been listed; the table holds the clinic's whole HEYEX 2 history. rows=" + outcome.SeriesRows.ToString(CultureInfo.InvariantCulture));
                    }
                    outcome.ReadMs = clock.ElapsedMilliseconds;
                    // True only when at least one listing or head read was attempted this pass.
                    outcome.ReadMeasured = listingsDone > 0 || headsDone > 0;
                    outcome.Changed = pairedAny;
                    // Forced passes stamp the read time and patient count even when no rows were
                    // added.
                    if (pairedAny | force)
                    {
                        long stampTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                        // Written with Volatile.Write and Interlocked.Exchange so other threads
                        // reading these fields see whole values.
                        Volatile.Write(ref mDbReadUtcTicks, stampTicks);
                        Interlocked.Exchange(ref mLastIndexMs, outcome.ReadMs);
                        App.mAppSettings.Values[DbReadUtcSetting] = stampTicks.ToString(CultureInfo.InvariantCulture);
                        App.mAppSettings.Values[DbPatientsSetting] = mDbPatients.ToString(CultureInfo.InvariantCulture);
                    }
                    if (pairedAny)
                    {
                        int patientCount, seriesCount, oct;
                        lock (mStateLock) { patientCount = mDbPatients; seriesCount = mIndex!.Count; oct = mDbOctSeries; }
                        // String properties for telemetry. jet is always "(none)" because this
                        // pass reads only the ImagePool; listed includes the restat listing, while
                        // listings counts only the queue loop.
                        Dictionary<string,string> raw = new Dictionary<string,string> {
                            {"source","imagepool"}, {"jet","(none)"}, {"patients",patientCount.ToString(CultureInfo.InvariantCulture)}, {"series",seriesCount.ToString(CultureInfo.InvariantCulture)}, {"oct",oct.ToString(CultureInfo.InvariantCulture)},
                            {"rowsAdded",pairedNow.ToString(CultureInfo.InvariantCulture)}, {"listed",listingsDone.ToString(CultureInfo.InvariantCulture)}, {"heads",headsDone.ToString(CultureInfo.InvariantCulture)},
                            {"readMs",outcome.ReadMs.ToString(CultureInfo.InvariantCulture)}, {"historyListed",mPoolWalkDone.ToString()},
                            {"forced",force.ToString()}, {"manual",(generation == ManualGeneration).ToString()},
                            {"restat",restatDue.ToString()}, {"restatMs",restatMs.ToString(CultureInfo.InvariantCulture)}, {"restatWhy",restatReason},
                            {"direct",directPoll.Source}, {"directMs",directPoll.Ms.ToString(CultureInfo.InvariantCulture)}, {"directFolders",directPoll.Folders.ToString(CultureInfo.InvariantCulture)}, {"directChanged",directPoll.Changed.ToString(CultureInfo.InvariantCulture)}, {"directPromoted",directPoll.Promoted.ToString(CultureInfo.InvariantCulture)},
                            {"listMs",listWindowMs.ToString(CultureInfo.InvariantCulture)}, {"headMs",headMs.ToString(CultureInfo.InvariantCulture)}, {"bookMs",bookkeepingMs.ToString(CultureInfo.InvariantCulture)}, {"listings",listingsInWindow.ToString(CultureInfo.InvariantCulture)},
                            {"liveQueue",liveQueueCount.ToString(CultureInfo.InvariantCulture)}, {"historyQueue",historyQueueCount.ToString(CultureInfo.InvariantCulture)}, {"headQueue",headQueueCount.ToString(CultureInfo.InvariantCulture)},
                            {"recentStudies",recentStudyCount.ToString(CultureInfo.InvariantCulture)}, {"folderStamps",folderStampCount.ToString(CultureInfo.InvariantCulture)}, {"walkDone",walkDoneCount.ToString(CultureInfo.InvariantCulture)}, {"walkPending",walkPendingCount.ToString(CultureInfo.InvariantCulture)},
                        };
                        App.LogTelemetry("HeyexIndexRebuilt", null, raw, new Dictionary<string,double> { {"patients",patientCount},{"series",seriesCount},{"rowsAdded",pairedNow},{"readMs",outcome.ReadMs},{"listMs",listWindowMs},{"headMs",headMs},{"bookMs",bookkeepingMs},{"directMs",directPoll.Ms} });
                        await RecordThrottledStageAsync("heyex-index-rebuilt", "source=imagepool patients=" + patientCount.ToString(CultureInfo.InvariantCulture) + " series=" + seriesCount.ToString(CultureInfo.InvariantCulture) + " oct=" + oct.ToString(CultureInfo.InvariantCulture)
                            + " rowsAdded=" + pairedNow.ToString(CultureInfo.InvariantCulture) + " listed=" + listingsDone.ToString(CultureInfo.InvariantCulture) + " heads=" + headsDone.ToString(CultureInfo.InvariantCulture)
                            + " readMs=" + outcome.ReadMs.ToString(CultureInfo.InvariantCulture) + " restatMs=" + restatMs.ToString(CultureInfo.InvariantCulture) + " listMs=" + listWindowMs.ToString(CultureInfo.InvariantCulture) + " headMs=" + headMs.ToString(CultureInfo.InvariantCulture)
                            + " bookMs=" + bookkeepingMs.ToString(CultureInfo.InvariantCulture) + " direct=" + directPoll.Source + "/" + directPoll.Ms.ToString(CultureInfo.InvariantCulture) + "ms/" + directPoll.Changed.ToString(CultureInfo.InvariantCulture) + "changed restatWhy=" + restatReason
                            + " queues=" + liveQueueCount.ToString(CultureInfo.InvariantCulture) + "/" + historyQueueCount.ToString(CultureInfo.InvariantCulture) + "/" + headQueueCount.ToString(CultureInfo.InvariantCulture)
                            + " walkDone=" + walkDoneCount.ToString(CultureInfo.InvariantCulture) + " historyListed=" + mPoolWalkDone.ToString());
                    }
                    // A restat report is sent only when a restat ran; false marks a pass that
                    // completed.
                    if (restat is not null) await ReportPoolRestatAsync(layout, restatPool, restat, false, ct);
                    return outcome;
                }
                catch (HeyexStoreTimeoutException what)
                {
                    // Reports the restat that was in progress with true before the outcome is
                    // marked failed.
                    if (restat is not null) await ReportPoolRestatAsync(layout, restatPool, restat, true, ct);
                    outcome.Failed = true;
                    outcome.HealthState = ShareNotAnsweringState;
                    outcome.Stage = "heyex-store-timeout";
                    // The detail carries which store operation timed out and its timeout in
                    // seconds.
                    outcome.Detail = "what=" + what.What + " timeoutSeconds=" + what.Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                    outcome.FailureSentence = ShareNotAnsweringSentence;
                    LogStoreTimeout(what, 0, 0);
                    return outcome;
                }
            }
            finally
            {
                // Always returns the gate, whether the pass skipped, completed, timed out or was
                // cancelled after acquiring it.
                mDbGate.Release();
            }
        }
    }
}
