using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    // The index lane of the Optos Advance connector: the rows the SQL Server index adds (live) and the
    // history walk's pages, each copied from the store folder into the working folder.
    public sealed partial class OptosAdvanceConnectorService
    {
        private const string IndexCursorTargetSetting = "optosadvance-index-cursor-target";

        /// <summary>How long history copies are remembered as still in the working folder.</summary>
        private const double HistoryWorkingRetentionDays = 1.0;

        // Set when the cloud answered a request with "too many requests"; the history walk then copies nothing.
        private bool mCloudGet429Seen;

        // Set while the index is backed off after a failure; the history walk copies nothing meanwhile.
        private bool mLocalIndexThrottleActive;

        // Failed copy attempts of live rows, by row id; a row owed after IndexMaxCopyAttempts.
        private readonly Dictionary<long, int> mIndexCopyAttempts = new Dictionary<long, int>();

        private static string WorkingDirectory
        {
            get { return App.aWorkingFolder == null ? string.Empty : App.aWorkingFolder.Path; }
        }

        /// <summary>
        /// Starts the index lane: the live cursor resumes where it stopped for the same index, otherwise it starts at
        /// the newest row (older rows are the history walk's); the status line says what the index holds.
        /// </summary>
        private async Task StartIndexLaneAsync(OptosAdvanceIndexReader reader, OptosAdvanceIndexConnectionSettings settings)
        {
            OptosAdvanceIndexReader.HealthRow health = await reader.ReadHealthAsync().ConfigureAwait(false);
            long[] source = await reader.ReadTransferSourceAsync().ConfigureAwait(false);
            long newestId = source[1];
            long savedCursor = ReadLongSetting(IndexCursorSetting, -1L);
            bool sameTarget = string.Equals(ReadStringSetting(IndexCursorTargetSetting), settings.TargetLabel, StringComparison.OrdinalIgnoreCase);
            long cursor = sameTarget && savedCursor >= 0L && savedCursor <= newestId ? savedCursor : newestId;
            string line = "Reading OptosAdvance's database at " + settings.TargetLabel + ": "
                + (health == null ? 0L : health.Instances).ToString("N0", CultureInfo.CurrentCulture) + " photos"
                + (health != null && health.Newest.HasValue ? ", newest " + health.Newest.Value.ToString("g", CultureInfo.CurrentCulture) : string.Empty) + ".";
            lock (mStateLock)
            {
                mIndexCursor = cursor;
                mIndexLane = "index";
                mIndexTarget = settings.TargetLabel;
                mIndexIssue = OptosAdvanceIndexIssue.None;
                mIndexInstances = health == null ? 0L : health.Instances;
                mIndexNewest = health == null ? null : health.Newest;
                mIndexHints = reader.StoreFolderPath;
                mIndexStatusLine = line;
                mIndexNormalStatusLine = line;
                mIndexUnreachableRecorded = false;
                if (mIndexBackfillCeiling < newestId)
                    mIndexBackfillCeiling = newestId;
            }
            Volatile.Write(ref mLocalIndexThrottleActive, false);
            WriteStringSetting(IndexCursorTargetSetting, settings.TargetLabel);
            WriteLongSetting(IndexCursorSetting, cursor);
            await RecordStageAsync("optos-advance-index-lane-started",
                "target=" + settings.TargetLabel + " cursor=" + cursor.ToString(CultureInfo.InvariantCulture)
                + " newestId=" + newestId.ToString(CultureInfo.InvariantCulture)
                + " resumed=" + (cursor != newestId ? "true" : "false")).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies one page of the index: the rows after the live cursor (<paramref name="live"/>) or the next rows of
        /// the history walk.
        /// </summary>
        private Task CopyIndexPageAsync(OptosAdvanceIndexReader reader, StorageFolder root, int generation, bool live)
        {
            return live ? CopyLivePageAsync(reader, root, generation) : CopyHistoryPageAsync(reader, root, generation);
        }

        private async Task CopyLivePageAsync(OptosAdvanceIndexReader reader, StorageFolder root, int generation)
        {
            long cursor;
            lock (mStateLock)
                cursor = mIndexCursor;
            if (cursor < 0L || root == null)
                return;

            List<OptosAdvanceIndexRow> rows = await reader.ReadRowsAfterAsync(cursor, IndexLivePage).ConfigureAwait(false);
            DateTime floor = OptosAdvanceLiveLane.FloorLocal(App.aOptosAdvanceBackfillWindow, DateTime.Now,
                new DateTime(Interlocked.Read(ref mStartedAtLocalTicks)));
            int copied = 0;
            foreach (OptosAdvanceIndexRow row in rows.OrderBy(r => r.Id))
            {
                if (!IsRunActive(generation) || copied >= MaxLiveCopiesPerPoll)
                    break;
                if (row.StoredAt.HasValue && DateTime.Now - row.StoredAt.Value < IndexSettle)
                    break;

                OptosAdvanceIndexPlan plan;
                lock (mLedgerLock)
                    plan = OptosAdvanceIndexPlanner.Plan(new[] { row }, cursor, root.Path, mLedger, mIndexMapsOntoGrant, mIndexStoreDatabasePath);
                if (plan.Candidates.Count > 0 && OptosAdvanceLiveLane.IsHistory(row.CapturedAt, floor))
                {
                    // Older than the lane's window: left to the history walk.
                    Interlocked.Increment(ref mIndexLiveOutsideWindowCount);
                }
                else if (plan.Candidates.Count > 0)
                {
                    IndexCopyOutcome outcome = await CopyIndexCandidateAsync(plan.Candidates[0], root, generation, false, false).ConfigureAwait(false);
                    if (outcome == IndexCopyOutcome.WaitForStore)
                        break;
                    if (outcome == IndexCopyOutcome.Retry)
                    {
                        int attempts;
                        mIndexCopyAttempts.TryGetValue(row.Id, out attempts);
                        mIndexCopyAttempts[row.Id] = ++attempts;
                        if (attempts < IndexMaxCopyAttempts)
                            break;
                        await RecordOwedAsync(row, new OwedItem { Key = OptosAdvanceOwedGuard.KeyFor(row.Id), Lane = "live" },
                            "copy:" + (mIndexLastCopyFailure ?? "(none)")).ConfigureAwait(false);
                    }
                    else if (outcome == IndexCopyOutcome.Missing)
                    {
                        await NoteIndexedPhotoMissingAsync(row).ConfigureAwait(false);
                        await RecordOwedAsync(row, new OwedItem { Key = OptosAdvanceOwedGuard.KeyFor(row.Id), Lane = "live" }, "missing").ConfigureAwait(false);
                    }
                    else
                    {
                        copied++;
                        Interlocked.Exchange(ref mLastLiveCopyUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                        PreparedPngCache.NoteLiveActivity();
                        InvalidateCloudPresence(row.PatientId);
                    }
                    mIndexCopyAttempts.Remove(row.Id);
                }

                cursor = row.Id;
                lock (mStateLock)
                    mIndexCursor = cursor;
                WriteLongSetting(IndexCursorSetting, cursor);
            }
        }

        private async Task CopyHistoryPageAsync(OptosAdvanceIndexReader reader, StorageFolder root, int generation)
        {
            HistoryWalk walk;
            lock (mStateLock)
                walk = mIndexBackfillWalk;
            if (root == null)
                return;
            if (walk == null || walk.IsDone)
            {
                if (!mIndexBackfillDone)
                {
                    mIndexBackfillDone = true;
                    AdvanceCatchUpProgress(0L, 0L, 0L, 0L, true);
                    await RecordStageAsync("optos-advance-catch-up-done", "window=" + TransferWindowWord()).ConfigureAwait(false);
                }
                PublishIndexBackfillStatus();
                return;
            }

            int budget = Math.Min(await HistoryCopyBudgetAsync().ConfigureAwait(false), MaxBackfillCopiesPerPoll);
            IReadOnlyList<long> ids = walk.Peek(IndexBackfillPage);
            List<OptosAdvanceIndexRow> rows = HistoryWalk.InWalkOrder(
                await reader.ReadBackfillRowsAsync(new List<long>(ids)).ConfigureAwait(false), r => r.Id, ids);
            var rowsById = rows.ToDictionary(r => r.Id);
            var studyPhotoCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            long checkedRows = 0L, copied = 0L, alreadyIn = 0L, missing = 0L;
            int copiesThisPage = 0;
            foreach (long id in ids)
            {
                if (!IsRunActive(generation))
                    break;
                OptosAdvanceIndexRow row;
                if (!rowsById.TryGetValue(id, out row))
                {
                    // Gone from the index since the walk was listed.
                    WriteBackfillKey(walk.AdvancePast(id, IndexBackfillPage));
                    checkedRows++;
                    continue;
                }

                OptosAdvanceIndexPlan plan;
                lock (mLedgerLock)
                    plan = OptosAdvanceIndexPlanner.Plan(new[] { row }, -1L, root.Path, mLedger, mIndexMapsOntoGrant, mIndexStoreDatabasePath);
                if (plan.Candidates.Count == 0)
                {
                    if (row.IsOffline && !row.IsRejected)
                        missing++;
                    else
                        alreadyIn++;
                }
                else
                {
                    OptosAdvanceIndexCandidate candidate = plan.Candidates[0];
                    if (await IsVisitInCloudAsync(row, reader, studyPhotoCounts, mCatchUpCloudBatch).ConfigureAwait(false))
                    {
                        RememberHandledWithoutCopy(candidate.LedgerKey);
                        Interlocked.Increment(ref mIndexCloudSkipCount);
                        alreadyIn++;
                    }
                    else
                    {
                        if (copiesThisPage >= budget)
                            break;
                        IndexCopyOutcome outcome = await CopyIndexCandidateAsync(candidate, root, generation, false, true).ConfigureAwait(false);
                        if (outcome == IndexCopyOutcome.WaitForStore)
                            break;
                        var owed = new OwedItem { Key = OptosAdvanceOwedGuard.KeyFor(row.Id), Lane = "history" };
                        if (outcome == IndexCopyOutcome.Copied)
                        {
                            copiesThisPage++;
                            copied++;
                            NoteCatchUpCopy(row);
                            mCatchUpCloudBatch.NoteHandled(candidate.LedgerKey);
                        }
                        else if (outcome == IndexCopyOutcome.Missing)
                        {
                            missing++;
                            await NoteIndexedPhotoMissingAsync(row).ConfigureAwait(false);
                            await RecordOwedAsync(row, owed, "missing").ConfigureAwait(false);
                        }
                        else
                        {
                            await RecordOwedAsync(row, owed, "copy:" + (mIndexLastCopyFailure ?? "(none)")).ConfigureAwait(false);
                        }
                    }
                }

                WriteBackfillKey(walk.AdvancePast(id, IndexBackfillPage));
                checkedRows++;
            }

            mIndexBackfillInWindow = walk.Count;
            mIndexBackfillAlreadyIn += (int)alreadyIn;
            bool done = walk.IsDone;
            if (done)
            {
                mIndexBackfillDone = true;
                WriteLongSetting(IndexBackfillDoneSetting, 1L);
            }
            AdvanceCatchUpProgress(checkedRows, copied, alreadyIn, missing, done);
            PublishIndexBackfillStatus();
        }

        /// <summary>The settings page's "Test": forgets the last failure, probes the index server and starts the index lane.</summary>
        public async Task<bool> ProbeIndexNowAsync()
        {
            OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();
            await ProbeIndexReachabilityAsync().ConfigureAwait(false);
            return await StartIndexLaneGuardedAsync(settings).ConfigureAwait(false);
        }

        /// <summary>Whether a DICOM file of the store is a companion (a presentation state), not a photo.</summary>
        private static async Task<bool> SniffIsCompanionAsync(StorageFile file)
        {
            try
            {
                using (Stream stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
                    return IsCompanion(await DicomFile.OpenAsync(stream).ConfigureAwait(false));
            }
            catch
            {
                return false;
            }
        }

        private static async Task<bool> SniffIsCompanionAsync(string path)
        {
            try
            {
                return IsCompanion(await DicomFile.OpenAsync(path).ConfigureAwait(false));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsCompanion(DicomFile file)
        {
            string sopClass = file == null || file.Dataset == null
                ? null
                : file.Dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, string.Empty);
            return !string.IsNullOrEmpty(sopClass) && sopClass.StartsWith(PresentationStateSopClassPrefix, StringComparison.Ordinal);
        }

        /// <summary>Shows that the OptosAdvance folder (a share) does not answer, and records why once per state.</summary>
        private async Task SetShareUnreachableAsync(string detail)
        {
            string storePath = Volatile.Read(ref mCurrentStorePath);
            bool first;
            lock (mStateLock)
            {
                first = !mShareUnreachableShown;
                mShareUnreachableShown = true;
                mIndexStatusLine = "The OptosAdvance folder (" + (storePath ?? "not chosen") + ") does not answer; photos are copied again once it does.";
            }
            if (first)
                await RecordThrottledStageAsync("optos-advance-share-unreachable",
                    "store=" + (storePath ?? "(none)") + " " + (detail ?? string.Empty)).ConfigureAwait(false);
        }
    }
}
