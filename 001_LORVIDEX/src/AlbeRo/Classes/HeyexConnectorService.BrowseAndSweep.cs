/*
 * Lists HEYEX scans for a browse page and applies the results of a direct folder date sweep over
 * the active image pool. BrowseAsync may start a background refresh, then pages mIndex and mLedger
 * under mStateLock and adds counts, notes and timing; an exception becomes a result with Ok false
 * instead of escaping. ApplyPoolDirectSweepAsync asks HeyexPoolDirectStatPolicy for a decision and
 * applies it to the pool walk under mStateLock. Outside the lock it adds to the caller's outcome,
 * manages the abort backoff and writes telemetry and stage records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>HeyexBrowseResult.</summary>
        public async Task<HeyexBrowseResult> BrowseAsync(HeyexBrowseQuery query, bool mayRefresh, bool refreshIndex)
        {
            // Created before the try so the catch block can fill in and return the same object.
            var result = new HeyexBrowseResult();
            // A null query is replaced by a default query rather than rejected.
            query ??= new HeyexBrowseQuery();
            try
            {
                await EnsureStateLoadedAsync();
                // Read once under the lock; this snapshot later sets NothingReadYet and the note
                // wording, even if the refresh started below changes the index.
                bool hasIndex;
                lock (mStateLock)
                    hasIndex = mIndex != null && mIndex.Count > 0;

                // A refresh runs only when the caller allows it, and then only if it is forced,
                // the service is not running, or the index is empty. Example: mayRefresh true,
                // refreshIndex false, IsRunning true and 40 indexed series starts no refresh.
                if (mayRefresh && (refreshIndex || !IsRunning || !hasIndex))
                    result.BackgroundRefresh = StartBrowseRefresh(refreshIndex);

                var baseline = BaselineUtcTicks;
                lock (mStateLock)
                {
                    if (mIndex != null && mLedger != null)
                    {
                        // The page is computed against the current UTC time, with a converter that
                        // shows times in local time.
                        result.Page = HeyexBrowse.Page(mIndex, mLedger, query, DateTime.UtcNow,
                            utc => utc.ToLocalTime(), baseline);
                        result.IndexedPatients = mDbPatients;
                        result.IndexedSeries = mIndex.Count;
                        result.IndexGeneration = mIndex.Generation;
                    }
                }
                // If either the index or the ledger was null, Page is still null here, so an empty
                // page is returned and the counts keep their defaults.
                result.Page ??= new HeyexBrowsePage();
                result.NothingReadYet = !hasIndex;
                // Read with Volatile.Read so the latest stored note is seen without taking the
                // lock.
                var refreshNote = Volatile.Read(ref mBrowseRefreshNote);
                // A refresh note takes precedence over the image-pool history note; when an older
                // list exists, the note also says that list is being shown.
                if (!string.IsNullOrEmpty(refreshNote))
                    result.Note = hasIndex ? refreshNote + " Showing the last list." : refreshNote;
                else if (CurrentStoreKind() == "imagepool" && !ImagePoolHistoryListed)
                    result.Note = "Still listing older HEYEX history (" + ImagePoolFoldersQueued.ToString("N0", CultureInfo.CurrentCulture) + " folders to go); the newest scans are here already.";
                var indexUtcTicks = IndexUtcTicks;
                // Zero ticks means the index time is unknown, so IndexUtc is null.
                result.IndexUtc = indexUtcTicks > 0 ? new DateTime(indexUtcTicks, DateTimeKind.Utc) : null;
                result.IndexMilliseconds = LastIndexMilliseconds;
                result.Ok = true;
                // Card counts are refreshed only when due, after the result is already marked Ok.
                if (CardCountsDue)
                    RefreshCardCounts();
                return result;
            }
            catch (Exception ex)
            {
                // The user-facing sentence keeps at most 160 characters of the message; the stage
                // record keeps 200.
                result.Ok = false;
                result.FailureSentence = "Listing HEYEX's scans failed: "
                    + SafeDiagnosticText(ex.Message, 160) + " (" + ex.GetType().Name + ")";
                await RecordStageAsync("heyex-browse", "ok=false exception=" + ex.GetType().Name
                    + " message=" + SafeDiagnosticText(ex.Message, 200));
                return result;
            }
        }

        /// <summary>
        /// Applies one direct folder date sweep of the active pool: moved pools and changed
        /// patient folders are stamped, recent ones promoted to the live lane, older ones
        /// queued for listing; aborts and the first working sweep are reported.
        /// </summary>
        private async Task<PoolDirectSweepOutcome> ApplyPoolDirectSweepAsync(HeyexRootLayout layout,
            PoolDirectSweep sweep, bool late, PoolDirectSweepOutcome outcome)
        {
            // A null sweep, or one for a different root or pool (compared case-insensitively),
            // leaves the outcome unchanged.
            if (sweep == null
                || !string.Equals(sweep.Root, layout.Granted.Path, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(sweep.Pool, mPoolActiveName, StringComparison.OrdinalIgnoreCase))
                return outcome;

            int promoted = 0, changed = 0, oldChanged = 0;
            bool poolMoved = false;
            long activeStamp = 0;
            // One timestamp is used for every recency check and promotion in this sweep.
            var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            var liveFolders = new List<string>();
            var olderPoolsListed = new List<string>();
            var aborted = Volatile.Read(ref sweep.Aborted) != 0;
            HeyexPoolDirectStatDecision decision;
            lock (mStateLock)
            {
                var walk = PoolWalkLocked();
                decision = HeyexPoolDirectStatPolicy.Decide(sweep.Pool, walk.DirectStamps, sweep.Pools,
                    walk.DirectStamps, sweep.Folders);
                if (!decision.Refused)
                {
                    foreach (var moved in decision.MovedPools)
                    {
                        // If the active pool itself moved, its stamp is kept for the outcome, and
                        // it is not promoted.
                        if (string.Equals(moved.Folder, sweep.Pool, StringComparison.OrdinalIgnoreCase))
                        {
                            poolMoved = true;
                            activeStamp = moved.Stamp;
                        }
                        else if (!mPoolsPendingHistory.Contains(moved.Folder))
                        {
                            PromoteToLiveLocked(moved.Folder, nowTicks, false);
                            olderPoolsListed.Add(moved.Folder);
                        }
                    }
                    foreach (var pool in decision.PoolStamps)
                    {
                        // When the active pool moved, its stamp is not noted here.
                        if (!poolMoved || !string.Equals(pool.Folder, sweep.Pool, StringComparison.OrdinalIgnoreCase))
                            walk.NoteDirectStamp(pool.Folder, pool.Stamp, true);
                    }
                    foreach (var change in decision.Changed)
                    {
                        // In a late sweep, a change older than the stamp already known is skipped
                        // so that stale results cannot roll a folder's stamp back. Example: known
                        // 500, change 400 is skipped.
                        if (late && walk.DirectStamps.TryGetValue(change.Folder, out var known) && change.Stamp < known)
                            continue;
                        changed++;
                        walk.NoteDirectStamp(change.Folder, change.Stamp, false);
                        walk.OnChildChanged(change.Folder);
                        // Recent changes go to the live lane. promoted counts only the cases where
                        // PromoteToLiveLocked returns true, and only the first 8 folder names are
                        // kept for telemetry.
                        if (HeyexPoolDirectStatPolicy.IsRecent(change.Stamp, nowTicks, PoolLiveWindow))
                        {
                            if (PromoteToLiveLocked(change.Folder, nowTicks, true))
                                promoted++;
                            if (liveFolders.Count < 8)
                                liveFolders.Add(change.Folder);
                        }
                        else
                        {
                            // Changes outside PoolLiveWindow are queued for ordinary listing
                            // instead.
                            EnqueueListingLocked(change.Folder, false);
                            oldChanged++;
                        }
                    }
                    foreach (var baselined in decision.Baselined)
                        walk.NoteDirectStamp(baselined.Folder, baselined.Stamp, true);
                }
            }

            // A refused decision applied nothing. A refusal with no folders is not noted again
            // after a working sweep has been reported, unless the error is 5 or -1.
            if (decision.Refused)
            {
                var denied = decision.RefusalError == 5 || decision.RefusalError == -1;
                if (sweep.Folders.Length == 0 && mPoolDirectReported && !denied)
                    return outcome;
                await NoteDirectRefusedAsync(decision.RefusalError, "sweep " + sweep.Pool);
                return outcome;
            }

            // The outcome builds up across calls: PoolMoved is OR-ed and the counts are added.
            outcome.PoolMoved |= poolMoved;
            if (poolMoved)
                outcome.ActivePoolStamp = activeStamp;
            outcome.Changed += changed;
            outcome.Promoted += promoted;
            // Folders counts both the reads that succeeded and the reads that failed.
            outcome.Folders += decision.ReadCount + decision.FailedCount;

            if (aborted)
            {
                // Backoff: the abort streak is capped at 8, and the rest time is AbortRest ×
                // 2^(n−1), capped at RetryAfterRefusal. Subtraction binds tighter than the shift.
                // Example: a third abort in a row gives 4 × AbortRest.
                mPoolDirectAbortsInARow = Math.Min(mPoolDirectAbortsInARow + 1, 8);
                var restTicks = Math.Min(
                    HeyexPoolDirectStatPolicy.AbortRest.Ticks * (1L << mPoolDirectAbortsInARow - 1),
                    HeyexPoolDirectStatPolicy.RetryAfterRefusal.Ticks);
                // Math.Max keeps any later next-sweep time that is already set.
                mPoolDirectNextSweepUtcTicks = Math.Max(mPoolDirectNextSweepUtcTicks, nowTicks + restTicks);
                var win32 = Volatile.Read(ref sweep.AbortError).ToString(CultureInfo.InvariantCulture);
                var restSeconds = TimeSpan.FromTicks(restTicks).TotalSeconds.ToString(CultureInfo.InvariantCulture);
                var read = decision.ReadCount.ToString(CultureInfo.InvariantCulture);
                App.LogTelemetry("HeyexPoolDirectStat", null, new Dictionary<string, string>
                {
                    { "state", "aborted" },
                    { "win32", win32 },
                    { "restSeconds", restSeconds },
                    { "read", read },
                    { "inARow", mPoolDirectAbortsInARow.ToString(CultureInfo.InvariantCulture) }
                }, null);
                await RecordThrottledStageAsync("heyex-pool-direct-stat-aborted",
                    "The direct folder date sweep stopped after consecutive failed reads (the share stopped answering); what it read is applied, the next sweep waits. win32="
                    + win32 + " read=" + read + " restSeconds=" + restSeconds);
            }
            else if (sweep.Folders.Length != 0)
            {
                // Only a completed sweep that covered folders resets the abort streak; an empty
                // sweep leaves the streak as it is.
                mPoolDirectAbortsInARow = 0;
            }

            // The working report is written once, on the first sweep that read at least one
            // folder.
            if (!mPoolDirectReported && decision.ReadCount > 0)
            {
                mPoolDirectReported = true;
                var visited = decision.ReadCount + decision.FailedCount + sweep.Pools.Length;
                // Cost per visited entry is the elapsed time over read, failed and pool entries.
                // Example: 1200 ms over 100 + 10 + 10 gives 10.
                var perFolderMs = visited > 0 ? Math.Round((double)sweep.ElapsedMs / visited, 2) : 0d;
                var swept = sweep.Folders.Length.ToString(CultureInfo.InvariantCulture);
                var pools = sweep.Pools.Length.ToString(CultureInfo.InvariantCulture);
                var read = decision.ReadCount.ToString(CultureInfo.InvariantCulture);
                var failed = decision.FailedCount.ToString(CultureInfo.InvariantCulture);
                var ms = sweep.ElapsedMs.ToString(CultureInfo.InvariantCulture);
                var perFolder = perFolderMs.ToString(CultureInfo.InvariantCulture);
                App.LogTelemetry("HeyexPoolDirectStat", null, new Dictionary<string, string>
                {
                    { "state", "working" },
                    { "pool", sweep.Pool ?? string.Empty },
                    { "swept", swept },
                    { "pools", pools },
                    { "read", read },
                    { "failed", failed },
                    { "ms", ms },
                    { "perFolderMs", perFolder }
                }, new Dictionary<string, double>
                {
                    { "swept", sweep.Folders.Length },
                    { "read", decision.ReadCount },
                    { "failed", decision.FailedCount },
                    { "ms", sweep.ElapsedMs },
                    { "perFolderMs", perFolderMs }
                });
                await RecordStageAsync("heyex-pool-direct-stat",
                    "HEYEX 2 patient folders are date-read directly, paced by the sweep's own duration (a returning patient's new visit is found within a sweep or two). pool="
                    + sweep.Pool + " swept=" + swept + " pools=" + pools + " read=" + read + " failed=" + failed
                    + " ms=" + ms + " perFolderMs=" + perFolder);
            }

            // A move of the active pool is reported only when its stamp differs from the last
            // reported one, so the same move is not logged twice.
            var activeMoveNew = poolMoved && activeStamp != mPoolDirectLastReportedActiveStamp;
            if (activeMoveNew)
                mPoolDirectLastReportedActiveStamp = activeStamp;
            // Reported when folders changed, other pools were listed, or there is a new move of
            // the active pool.
            if (changed > 0 || olderPoolsListed.Count > 0 || activeMoveNew)
            {
                var changedText = changed.ToString(CultureInfo.InvariantCulture);
                var promotedText = promoted.ToString(CultureInfo.InvariantCulture);
                var olderText = string.Join(",", olderPoolsListed);
                var foldersText = string.Join(",", liveFolders);
                var sweepMs = sweep.ElapsedMs.ToString(CultureInfo.InvariantCulture);
                App.LogTelemetry("HeyexPoolLiveFound", null, new Dictionary<string, string>
                {
                    { "pool", sweep.Pool ?? string.Empty },
                    { "changed", changedText },
                    { "promoted", promotedText },
                    { "poolMoved", poolMoved.ToString() },
                    { "olderPoolsListed", olderText },
                    { "oldChanged", oldChanged.ToString(CultureInfo.InvariantCulture) },
                    { "vanished", decision.Vanished.Count.ToString(CultureInfo.InvariantCulture) },
                    { "folders", foldersText },
                    { "late", late.ToString() },
                    { "sweepMs", sweepMs }
                }, new Dictionary<string, double>
                {
                    { "changed", changed },
                    { "promoted", promoted },
                    { "sweepMs", sweep.ElapsedMs }
                });
                await RecordThrottledStageAsync("heyex-pool-live-found",
                    "A HEYEX 2 patient folder's own date moved (or a pool's: a new patient): listed in the live lane now. changed="
                    + changedText + " promoted=" + promotedText + " poolMoved=" + poolMoved.ToString()
                    + " olderPoolsListed=" + olderText + " folders=" + foldersText + " sweepMs=" + sweepMs);
            }
            // Returns the same outcome instance that was passed in, now updated.
            return outcome;
        }
    }
}
