/*
 * Resolves which folder under a user's folder grant holds the OptosAdvance Database, and retries
 * owed items by copying them or settling them. CheckStoreLayoutAsync caches its result in fields
 * keyed on the grant path (mStoreLayoutCheckedFor, mIndexStoreDatabasePath, mStoreDatabaseFolder,
 * mGrantAboveStore), and RetryOwedItemsAsync passes mIndexStoreDatabasePath to the planner. The
 * retry reads due items from mOwed under mStateLock, fetches their index rows in one reader call,
 * and plans each item on its own. Each item is then cleared, owed again with a reason, skipped, or
 * copied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Search;
using Windows.UI.Popups;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        // Finds the Database folder for the chosen grant: the grant itself when it is the Monaco folder,
        // otherwise a Monaco child of the grant. A layout already known for the grant is left as it is.
        private async Task CheckStoreLayoutAsync(StorageFolder root)
        {
            if (root == null)
            {
                // With no grant, any cached layout is dropped so paths from an earlier grant are
                // not reused.
                ForgetStoreLayout();
                return;
            }
            // The check runs once per grant path; a later call with the same path returns at once.
            if (StoreLayoutKnownFor(root.Path))
            {
                return;
            }
            // The layout is forgotten before probing, so every early return below leaves nothing
            // recorded and the next call probes again.
            ForgetStoreLayout();
            string databasePath = root.Path;
            StorageFolder databaseFolder = root;
            try
            {
                StorageFolder monaco;
                if (string.Equals(root.Name ?? string.Empty, "Monaco", StringComparison.OrdinalIgnoreCase))
                {
                    monaco = root;
                }
                else
                {
                    // Only the first 64 subfolders are searched; if none is named Monaco, the
                    // grant itself stays the database path.
                    IReadOnlyList<StorageFolder> children = await root.GetFoldersAsync(CommonFolderQuery.DefaultQuery, 0u, 64u);
                    if (children == null)
                    {
                        // A null listing counts as an unreachable share; returning here skips the
                        // field assignments below.
                        await SetShareUnreachableAsync("listing the folder answered nothing");
                        return;
                    }
                    monaco = children.FirstOrDefault(child => string.Equals(child.Name, "Monaco", StringComparison.OrdinalIgnoreCase));
                }

                // TryGetItemAsync gives null when the item is absent, and the cast gives null when
                // "Database" is a file.
                StorageFolder database = monaco == null
                    ? null
                    : await monaco.TryGetItemAsync("Database") as StorageFolder;
                if (database != null)
                {
                    databasePath = database.Path;
                    databaseFolder = database;
                }
                else if (monaco == root)
                {
                    // When the grant is a Monaco folder without a Database child, a one-item
                    // listing confirms the folder is still readable before the grant is accepted
                    // as the database path.
                    IReadOnlyList<StorageFolder> probe = await root.GetFoldersAsync(CommonFolderQuery.DefaultQuery, 0u, 1u);
                    if (probe == null)
                    {
                        await SetShareUnreachableAsync("listing the folder answered nothing");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure marks the share unreachable and leaves the layout forgotten.
                await SetShareUnreachableAsync(ex);
                return;
            }

            mStoreLayoutCheckedFor = root.Path;
            mIndexStoreDatabasePath = databasePath;
            mStoreDatabaseFolder = databaseFolder;
            // Example: for a grant at X\Monaco with a Database child, databasePath is
            // X\Monaco\Database, which differs from the grant, so the flag is true; if no Database
            // folder is found, both paths match and it is false.
            mGrantAboveStore = !string.Equals(databasePath, root.Path, StringComparison.OrdinalIgnoreCase);
            ClearShareUnreachableLine();
            if (mGrantAboveStore)
            {
                await RecordThrottledStageAsync(
                    "optos-advance-folder-above-store",
                    string.Concat("The chosen OptosAdvance folder is above the Database folder; the folder lane cannot list it. grant=", root.Path, " database=", databasePath)).ConfigureAwait(false);
            }
        }

        // Retries the owed items that are due: each is looked up again in the index and then cleared,
        // owed again, or copied (at most two copies per pass; history items only while budget remains).
        private async Task RetryOwedItemsAsync(OptosAdvanceIndexReader reader, int generation, StorageFolder root)
        {
            // One timestamp serves both due queries so they agree on which items are due.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            bool anyDue;
            lock (mStateLock)
            {
                // This cheap probe, with a limit of 1 that includes history, avoids fetching the
                // history budget when nothing is due.
                anyDue = mOwed.Count > 0 && mOwed.Due(nowTicks, 1, true).Count > 0;
            }
            if (!anyDue)
            {
                return;
            }

            int historyBudget = await HistoryCopyBudgetAsync();
            IReadOnlyList<OwedItem> due;
            lock (mStateLock)
            {
                // The real query is capped at OwedRetryRowsPerTick and includes history items only
                // while budget remains.
                due = mOwed.Due(nowTicks, OwedRetryRowsPerTick, historyBudget > 0);
            }
            if (due.Count == 0)
            {
                return;
            }

            var ids = new List<long>();
            foreach (OwedItem item in due)
            {
                // Keys that are not integers are left out of the lookup, so they are treated as
                // index misses in the loop.
                if (long.TryParse(item.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                {
                    ids.Add(id);
                }
            }
            List<OptosAdvanceIndexRow> rows = ids.Count == 0
                ? new List<OptosAdvanceIndexRow>()
                : await reader.ReadBackfillRowsAsync(ids);
            var rowsById = new Dictionary<long, OptosAdvanceIndexRow>();
            foreach (OptosAdvanceIndexRow row in rows)
            {
                // If the same id is returned twice, the later row replaces the earlier one.
                rowsById[row.Id] = row;
            }

            int copied = 0;
            var cloudChecks = new Dictionary<string, int>(StringComparer.Ordinal);
            // The flag stays set for the whole loop; the finally block resets it after a break or
            // an exception.
            mOwedRetryInProgress = true;
            try
            {
                foreach (OwedItem item in due)
                {
                    // Stops when the run generation passed in is no longer active.
                    if (!IsRunActive(generation))
                    {
                        break;
                    }

                    if (!long.TryParse(item.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out long rowId)
                        || !rowsById.TryGetValue(rowId, out OptosAdvanceIndexRow row))
                    {
                        // Misses are counted in memory: the first miss owes the item again as
                        // "notInIndex" with a fresh time, and the next miss clears it as gone.
                        // Example: a count of 0 becomes 1 and the item is owed again; on a later
                        // pass the count is 1, so the counter is removed and the item is cleared.
                        mOwedIndexMisses.TryGetValue(item.Key, out int misses);
                        if (misses < 1)
                        {
                            mOwedIndexMisses[item.Key] = misses + 1;
                            lock (mStateLock)
                            {
                                mOwed.Owe(item.Key, "notInIndex", item.Lane, item.Detail, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                            }
                            mOwedScheduleDirty = true;
                            continue;
                        }
                        mOwedIndexMisses.Remove(item.Key);
                        OwedItem gone;
                        lock (mStateLock)
                        {
                            gone = mOwed.Clear(item.Key);
                        }
                        await ClearOwedFromMemoryAsync(null, gone, "gone", "retry");
                        continue;
                    }

                    // Finding the row resets any earlier miss count.
                    mOwedIndexMisses.Remove(item.Key);
                    bool isHistory = string.Equals(item.Lane, "history", StringComparison.Ordinal);
                    OptosAdvanceIndexPlan plan = OptosAdvanceIndexPlanner.Plan(
                        new OptosAdvanceIndexRow[] { row }, -1L, root.Path, mLedger, mIndexMapsOntoGrant, mIndexStoreDatabasePath);
                    // With no candidate, an offline row that is not rejected stays owed; any other
                    // row is settled as gone when rejected and as saved otherwise.
                    if (plan.Candidates.Count == 0)
                    {
                        if (row.IsOffline && !row.IsRejected)
                        {
                            await RecordOwedAsync(row, item, "offline");
                            continue;
                        }
                        OwedItem settled;
                        lock (mStateLock)
                        {
                            settled = mOwed.Clear(item.Key);
                        }
                        await ClearOwedFromMemoryAsync(row, settled, row.IsRejected ? "gone" : "saved", "retry");
                        continue;
                    }

                    OptosAdvanceIndexCandidate candidate = plan.Candidates[0];
                    // A candidate with no source path stays owed as "unmapped".
                    if (candidate.SourcePath == null)
                    {
                        await RecordOwedAsync(row, item, "unmapped");
                        continue;
                    }
                    // The two-copy cap is checked only after the steps that need no copy, so items
                    // before this point can still be settled; the first item needing a copy after
                    // two copies ends the pass.
                    if (copied >= 2)
                    {
                        break;
                    }
                    // When the budget is spent, history items are passed over and left owed
                    // unchanged, while live items go on.
                    if (isHistory && historyBudget <= 0)
                    {
                        continue;
                    }

                    // cloudChecks is shared across the pass, and history items also use the
                    // catch-up batch.
                    if (await IsVisitAlreadyInCloudAsync(reader, row, cloudChecks, isHistory ? mCatchUpCloudBatch : null))
                    {
                        RememberHandledWithoutCopy(candidate.LedgerKey);
                        Interlocked.Increment(ref mIndexCloudSkipCount);
                        OwedItem alreadyIn;
                        lock (mStateLock)
                        {
                            alreadyIn = mOwed.Clear(item.Key);
                        }
                        await ClearOwedFromMemoryAsync(row, alreadyIn, "alreadyIn", "retry");
                        continue;
                    }

                    IndexCopyOutcome outcome = await CopyIndexCandidateAsync(candidate, root, generation, false, false);
                    if (outcome == IndexCopyOutcome.Copied)
                    {
                        copied++;
                        // Copies of history items spend budget; live copies record the last live
                        // copy time and note live activity instead.
                        if (isHistory)
                        {
                            historyBudget--;
                        }
                        else
                        {
                            Interlocked.Exchange(ref mLastLiveCopyUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                            PreparedPngCache.NoteLiveActivity();
                        }
                        // Cached cloud presence for the patient is dropped so later checks query
                        // again.
                        InvalidateCloudPresence(row.PatientId);
                        OwedItem saved;
                        lock (mStateLock)
                        {
                            saved = mOwed.Clear(item.Key);
                        }
                        await ClearOwedFromMemoryAsync(row, saved, "saved", "retry");
                        continue;
                    }
                    if (outcome == IndexCopyOutcome.WaitForStore)
                    {
                        // WaitForStore ends the pass, leaving this item and the rest owed as they
                        // were.
                        break;
                    }
                    // Any other outcome owes the item again, with "missing" or the last copy
                    // failure text, or "(none)" when no failure was recorded.
                    await RecordOwedAsync(row, item, outcome == IndexCopyOutcome.Missing
                        ? "missing"
                        : string.Concat("copy:", mIndexLastCopyFailure ?? "(none)"));
                }
            }
            finally
            {
                mOwedRetryInProgress = false;
            }
        }
    }
}
