using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        private static readonly TimeSpan ThrottledDiagnosticStageInterval = TimeSpan.FromMinutes(5);

        private string mPathFailureFingerprint;
        private string mFileFailureKey;
        private long mLastThrottledDiagnosticStageUtcTicks;

        /// <summary>Exception facts for a diagnostic line: type and HRESULT only, never the message (it may carry a path or a name).</summary>
        private static string ExceptionDiagnosticText(Exception ex)
        {
            if (ex == null)
                return "exceptionType=(none)";
            return "exceptionType=" + ex.GetType().Name
                + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>Reads one page of rows, adding the read time and row count to the poll's telemetry.</summary>
        private static async Task<List<T>> ReadPollPageAsync<T>(Func<Task<List<T>>> read, PollTelemetrySample telemetry)
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<T> rows = await read().ConfigureAwait(false) ?? new List<T>();
            watch.Stop();
            if (telemetry != null)
            {
                telemetry.DbReadMs = Math.Max(0L, telemetry.DbReadMs) + watch.ElapsedMilliseconds;
                telemetry.Rows = Math.Max(0L, telemetry.Rows) + rows.Count;
            }
            return rows;
        }

        /// <summary>The folder a declared IMAGEnet location resolves to, kept per location; one still needing a grant is asked again.</summary>
        private async Task<RootHandle> ResolveRootAsync(string declaredLocation)
        {
            string key = declaredLocation ?? string.Empty;
            RootHandle root;
            lock (mRootHandles)
            {
                if (mRootHandles.TryGetValue(key, out root) && root.State != ImageNet5RootState.NeedsGrant)
                    return root;
            }
            root = await ResolveRootHandleAsync(declaredLocation, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            lock (mRootHandles)
                mRootHandles[key] = root;
            return root;
        }

        /// <summary>True when this OCT dataset was already converted and saved (its key is in the OCT ledger).</summary>
        private bool IsConverted(OctDatasetRow row)
        {
            OptosLocalSeenLedger ledger = mOctLedger;
            OptosLocalSeenLedgerRow seen;
            return row != null && ledger != null && ledger.TryGet(LedgerKey(row.OctDatasetUid), out seen);
        }

        /// <summary>Records that a lane's backfill walk checked every row it listed, with how long it took.</summary>
        private async Task ReportWalkCompleteAsync(bool oct, LaneWalk walk)
        {
            long started;
            string startedText = ReadSetting(oct ? OctWalkStartedSetting : PhotoWalkStartedSetting);
            long minutes = long.TryParse(startedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out started) && started > 0L
                ? (DateTimeOffset.UtcNow.UtcDateTime.Ticks - started) / TimeSpan.TicksPerMinute
                : -1L;
            await RecordStageAsync("imagenet5-backfill-walk-complete",
                "lane=" + (oct ? OwedOctLane : OwedPhotoLane)
                + " total=" + (walk != null ? walk.Walk.Count : 0).ToString(CultureInfo.InvariantCulture)
                + " minutes=" + minutes.ToString(CultureInfo.InvariantCulture)
                + " window=" + (App.aImageNet5BackfillWindow ?? "today"));
        }

        /// <summary>An owed row's own stability memory, kept until the row is saved or gone.</summary>
        private OptosLocalScanPolicy OwedSettlePolicy(string key)
        {
            OptosLocalScanPolicy policy;
            if (!mOwedSettlePolicies.TryGetValue(key, out policy))
            {
                policy = new OptosLocalScanPolicy();
                mOwedSettlePolicies[key] = policy;
            }
            return policy;
        }

        /// <summary>The OCT lane's live page: the rows after the live cursor (the window is applied row by row by the page).</summary>
        private Task<List<OctDatasetRow>> ReadOctLivePageAsync(ImageNet5SqlReader reader, OptosLocalBackfillWindow window, long nowLocalTicks)
        {
            return reader.PollOctAsync(mOctCursors.Live, OctPageSize, OctArchiveColumns);
        }

        /// <summary>The OCT rows of walk ids, through the OCT walk's id-to-uid map.</summary>
        private Task<List<OctDatasetRow>> ReadOctRowsByIdAsync(ImageNet5SqlReader reader, IReadOnlyList<long> ids)
        {
            LaneWalk walk = mOctWalk;
            if (walk == null)
                return Task.FromResult(new List<OctDatasetRow>());
            return reader.ReadOctRowsAsync(walk.UidsOf(ids), OctArchiveColumns);
        }

        /// <summary>The OCT rows owed a retry.</summary>
        private Task<List<OctDatasetRow>> ReadOwedOctRowsAsync(ImageNet5SqlReader reader, IReadOnlyList<Guid> uids)
        {
            return reader.ReadOctRowsAsync(uids, OctArchiveColumns);
        }

        /// <summary>
        /// Moves today's rows on after one page: past the row the page advanced to; a page that failed is looked at
        /// again up to <see cref="MaxTodayRowFailedLooks"/> times, then stepped over; a page waiting for a file stays.
        /// </summary>
        private async Task RecordTodayPageAsync(bool oct, TodayRows today, PageOutcome page, int idsCount)
        {
            if (today == null || page == null)
                return;
            if (page.AdvancedTo != null)
            {
                today.Rows.AdvancePast(ImageNet5WalkRow.IdOf(page.AdvancedTo), idsCount);
                today.FailedLooks = 0;
                return;
            }
            if (page.StoppedPending)
                return;
            if (page.Failed && ++today.FailedLooks < MaxTodayRowFailedLooks)
                return;
            today.Rows.Skip(idsCount);
            if (today.FailedLooks > 0)
            {
                today.FailedLooks = 0;
                await RecordThrottledStageAsync("imagenet5-today-rows-stepped-over",
                    "Rows captured today failed " + MaxTodayRowFailedLooks.ToString(CultureInfo.InvariantCulture)
                    + " looks; the walk reaches them later. lane=" + (oct ? OwedOctLane : OwedPhotoLane)
                    + " rows=" + idsCount.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Whether OCTDS has the archive columns; reads the database's diagnostics first when no pass has yet.</summary>
        private async Task<bool> EnsureOctArchiveColumnsKnownAsync(ImageNet5SqlReader reader)
        {
            ImageNet5DatabaseDiagnostics current;
            lock (mStateLock) { current = mDiagnostics; }
            if (current == null)
                await EnsureDiagnosticsAsync(reader, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            return OctArchiveColumns;
        }

        /// <summary>Takes a lane's walk place and keeps it in the settings, so the screen's count survives a restart.</summary>
        private void KeepWalkPlace(bool oct, HistoryWalkPlace place)
        {
            if (place == null)
                return;
            if (oct)
                Volatile.Write(ref mOctPlace, place);
            else
                Volatile.Write(ref mPhotoPlace, place);
            WriteSetting(oct ? OctWalkPlaceSetting : PhotoWalkPlaceSetting, place.ToSetting());
        }

        /// <summary>Saves both lanes' live and backfill cursors.</summary>
        private void PersistCursors()
        {
            LaneCursors photo = mPhotoCursors;
            if (photo != null)
                photo.Save(PhotoCursorSetting, PhotoBackfillCursorSetting, PhotoBackfillTopSetting, PhotoBackfillEndSetting);
            LaneCursors oct = mOctCursors;
            if (oct != null)
                oct.Save(OctCursorSetting, OctBackfillCursorSetting, OctBackfillTopSetting, OctBackfillEndSetting);
        }

        /// <summary>Puts a row on the owed list (a row already owed keeps its schedule) and saves the list.</summary>
        private async Task OweAsync(string lane, string key, string reason, bool slow, DateTime? capturedLocal)
        {
            await EnsureOwedLoadedAsync();
            if (!mOwed.Owe(key, lane, reason, slow, capturedLocal, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
            {
                await PersistOwedAsync();
                return;
            }
            await PersistOwedAsync();
            ConnectorOwedTelemetry.Owed(OwedConnector, lane, key, reason, capturedLocal, mOwed.Count);
            await RecordStageAsync("imagenet5-owed",
                "A row is owed a later look. lane=" + lane + " reason=" + reason + " key=" + key
                + " owedNow=" + mOwed.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A row whose file is not there: owed when Core's live scope says a missing file is owed (new since
        /// watching, or recent) or, on an owed retry, while it is still on the list; never when the ledger
        /// already holds it. Returns whether the row is owed.
        /// </summary>
        private async Task<bool> OweIfMissingAsync(string lane, string key, string reason, bool isBackfill, bool owedRetry,
            DateTime? capturedLocal, long nowLocalTicks, OptosLocalSeenLedger ledger)
        {
            await EnsureOwedLoadedAsync();
            OptosLocalSeenLedgerRow saved;
            bool alreadySaved = ledger != null && ledger.TryGet(key, out saved);
            bool owe = owedRetry
                ? !alreadySaved && mOwed.Contains(key)
                : ImageNet5LiveScope.MissingFileIsOwed(isBackfill, capturedLocal, new DateTime(nowLocalTicks),
                    WatchingSinceLocal(), alreadySaved);
            if (owe)
                await OweAsync(lane, key, reason, false, capturedLocal);
            return owe;
        }

        /// <summary>After an owed row's retry: soon again while its file settles, else the next step of its back-off.</summary>
        private async Task RescheduleOwedAsync(string key, bool stoppedPending)
        {
            await EnsureOwedLoadedAsync();
            if (!mOwed.Contains(key))
                return;
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (stoppedPending)
                mOwed.RetrySoon(key, nowUtcTicks);
            else
                mOwed.Retried(key, nowUtcTicks);
            await PersistOwedAsync();
        }

        /// <summary>Publishes the owed counts per lane for the settings page.</summary>
        private void PublishOwedCounts()
        {
            ConnectorOwedList owed = mOwed;
            Volatile.Write(ref mOwedPhotoCount, owed != null ? owed.CountFor(OwedPhotoLane) : 0);
            Volatile.Write(ref mOwedOctCount, owed != null ? owed.CountFor(OwedOctLane) : 0);
        }

        private DateTime? WatchingSinceLocal()
        {
            long ticks = Interlocked.Read(ref mWatchingSinceUtcTicks);
            return ticks > 0L ? new DateTime(ticks, DateTimeKind.Utc).ToLocalTime() : null;
        }

        /// <summary>Whether a row captured at <paramref name="capturedLocal"/> belongs to this pass (Core's IMAGEnet live scope).</summary>
        private bool InScope(bool isBackfill, DateTime? capturedLocal, OptosLocalBackfillWindow window, long nowLocalTicks)
        {
            return ImageNet5LiveScope.InScope(isBackfill, capturedLocal, window, nowLocalTicks, WatchingSinceLocal());
        }

        /// <summary>
        /// The name of a lane's backfill walk: the lane, the order and the end of the backfill span it lists
        /// up to, and the window applied. A walk is resumed only under the same name.
        /// </summary>
        private static string WalkNameFor(bool oct, bool newestFirst, LaneCursors cursors)
        {
            ImageNet5Cursor end = cursors != null ? cursors.BackfillEnd : null;
            return (oct ? OwedOctLane : OwedPhotoLane)
                + "|" + (newestFirst ? "patient-newest" : "patient-oldest")
                + "|" + (end != null ? end.ToHex() : "-")
                + "|" + (App.aImageNet5BackfillWindow ?? string.Empty);
        }

        /// <summary>The persisted resume key of a walk; null when none is stored or it does not read.</summary>
        private static HistoryWalkKey? ReadWalkKey(string setting)
        {
            string text = ReadSetting(setting);
            if (string.IsNullOrEmpty(text))
                return null;
            string[] parts = text.Split('|');
            long latest, group, captured, id;
            if (parts.Length != 4
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out latest)
                || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out group)
                || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out captured)
                || !long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                return null;
            return new HistoryWalkKey(latest, group, captured, id);
        }

        /// <summary>Stores a walk's resume key; null clears it (the walk starts from its beginning).</summary>
        internal static void WriteWalkKey(string setting, HistoryWalkKey? key)
        {
            WriteSetting(setting, key.HasValue
                ? string.Join("|",
                    key.Value.PatientLatestTicks.ToString(CultureInfo.InvariantCulture),
                    key.Value.PatientGroup.ToString(CultureInfo.InvariantCulture),
                    key.Value.CapturedTicks.ToString(CultureInfo.InvariantCulture),
                    key.Value.Id.ToString(CultureInfo.InvariantCulture))
                : null);
        }
    }
}
