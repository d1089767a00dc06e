/*
 * Runs one poll pass for the photo lane. It handles the live page first, then the owed retry and
 * today-first step when that page was idle, and finally a paced history walk. Every step shares
 * mPhotoCursors, the persisted walk keys and the tick counters, and IsRunActive(generation) is
 * checked after awaits so a stopped or replaced run quits without reporting failure.
 * TodayFirstOctAsync applies the same page-by-page, stop-on-first-result loop to today's OCT rows.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        #region Poll pass

        /// <summary>
        /// Processes the live image-set page. When that page did nothing, the
        /// owed retry and the today-first step run next. After that, a paced
        /// walk over the history backfill pages follows. Returns true only when
        /// a processed page failed.
        /// </summary>
        private async Task<bool> PollOnceAsync(ImageNet5SqlReader reader, int generation, PollTelemetrySample telemetry)
        {
            // The window is re-parsed on every pass, so a changed setting takes effect on the next
            // poll.
            var window = ParseBackfillWindow(App.ImageNet5BackfillWindow);
            // Captured once so that every step in this pass receives the same local time.
            var nowLocalTicks = DateTime.Now.Ticks;

            var photoPage = await ReadPollPageAsync(
                () => reader.PollAsync(mPhotoCursors.Live, PhotoPageSize), telemetry);

            var photoOutcome = await ProcessPhotoPageAsync(reader, photoPage, scanLaneFirst: false,
                window, nowLocalTicks, pageLimit: 4, generation, markDayDecided: false);
            // The live cursor is advanced and persisted before the failure check, so rows handled
            // before a failure are not read again.
            if (photoOutcome.AdvancedTo != null)
            {
                mPhotoCursors = mPhotoCursors.AdvanceLive(photoOutcome.AdvancedTo);
                PersistCursors();
            }

            if (photoOutcome.Failed)
            {
                return true;
            }

            if (!IsRunActive(generation)) { return false; }

            // The retry and today-first steps run only when the live page sent nothing and did not
            // stop on a pending item.
            if (photoOutcome.Copies == 0 && !photoOutcome.StoppedPending)
            {
                var retry = await DrainOwedPhotosAsync(reader, telemetry, generation, window, nowLocalTicks);
                if (retry.Failed)
                {
                    return true;
                }

                // A retry that sent anything ends the pass, so the history walk never runs in the
                // same pass as sent retries.
                if (retry.Copies != 0 || !IsRunActive(generation))
                {
                    return false;
                }

                var todayFirstOutcome = await RunTodayRowsStepAsync(false,
                    () => PhotoTodayFirstPageAsync(reader, window, nowLocalTicks, telemetry, generation));
                if (todayFirstOutcome.Failed) { return true; }
                if (todayFirstOutcome.Copies != 0 || todayFirstOutcome.StoppedPending || !IsRunActive(generation))
                {
                    return false;
                }
            }

            // With backfill off, already complete or paused, any history hold is cleared and the
            // pass ends without error.
            if (window == OptosLocalBackfillWindow.Off || mPhotoCursors.BackfillDone ||
                CaptureMgr.HistoryLanesPaused)
            {
                ClearHistoryHold();
                return false;
            }

            await EnsureWalkOrBackOffAsync(reader, false, window, nowLocalTicks);

            if (await HistoryHeldForUploadsAsync()) { return false; }

            var nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Interlocked.Read gives an atomic 64-bit read of counters written elsewhere. A value
            // of zero means the event has not happened, and it is passed on as long.MaxValue,
            // meaning an unbounded gap.
            var lastLiveIngestTicks = Interlocked.Read(ref mLastLiveIngestUtcTicks);
            var lastBackfillItemTicks = Interlocked.Read(ref mLastBackfillItemUtcTicks);
            var sentBudget = OptosLocalBackfillPacing.Allow(
                photoOutcome.Copies != 0 || photoOutcome.StoppedPending,
                lastLiveIngestTicks == 0L ? long.MaxValue : nowUtcTicks - lastLiveIngestTicks,
                lastBackfillItemTicks == 0L ? long.MaxValue : nowUtcTicks - lastBackfillItemTicks,
                100000000L,
                20000000L);
            // Caps history sends at two per pass. For example, an allowance of 5 becomes 2, and 0
            // ends the pass here.
            sentBudget = Math.Min(sentBudget, 2);
            if (sentBudget == 0) { return false; }

            var walkNewestFirst = BackfillNewestFirst;
            var photoWalk = await AdvanceLaneWalkAsync(false, walkNewestFirst, reader, window, nowLocalTicks);
            var ingested = 0;

            // The loop stops after MaxBackfillPagesPerTick pages, when the budget is spent, or
            // when the run is no longer active.
            for (var pageIndex = 0; pageIndex < MaxBackfillPagesPerTick && sentBudget > 0 && IsRunActive(generation); pageIndex++)
            {
                var ids = photoWalk.Walk.Peek(PhotoPageSize);
                // An empty peek means no ids remain. The backfill is marked complete, the cursors
                // are persisted and the walk place is kept as finished.
                if (ids.Count == 0)
                {
                    // Nothing left to walk: the backfill is complete.
                    mPhotoCursors = mPhotoCursors.CompleteBackfill();
                    PersistCursors();
                    KeepWalkPlace(false, PhotoWalkPlace.At(photoWalk.Walk.Position, photoWalk.Walk.Count).AsFinished());
                    await ReportWalkCompleteAsync(false, photoWalk);
                    break;
                }

                var rows = await ReadPollPageAsync(() => reader.ReadPhotoRowsAsync(photoWalk.UidsOf(ids)), telemetry);
                var page = HistoryWalk.InWalkOrder(rows, row => ImageNet5WalkRow.IdOf(row.Cursor), ids);
                // Skipping these ids and saving the key keeps the next pass from peeking the same
                // unreadable ids again.
                if (page.Count == 0)
                {
                    // The ids read back no rows: step past them.
                    ImageNet5ConnectorService.WriteWalkKey(PhotoWalkKeySetting, photoWalk.Walk.Skip(ids.Count));
                    KeepWalkPlace(false, PhotoWalkPlace.At(photoWalk.Walk.Position, photoWalk.Walk.Count));
                    continue;
                }

                // The remaining budget becomes the page limit, so this page cannot send more than
                // the pace allows.
                var pageOutcome = await ProcessPhotoPageAsync(reader, page, scanLaneFirst: true,
                    window, nowLocalTicks, pageLimit: sentBudget, generation, markDayDecided: false);
                if (pageOutcome.AdvancedTo != null)
                {
                    // The walk moves past the id of the last row the page reached, and the new key
                    // is written at once.
                    ImageNet5ConnectorService.WriteWalkKey(PhotoWalkKeySetting, photoWalk.Walk.AdvancePast(ImageNet5WalkRow.IdOf(pageOutcome.AdvancedTo), ids.Count));
                    KeepWalkPlace(false, PhotoWalkPlace.At(photoWalk.Walk.Position, photoWalk.Walk.Count));
                }

                ingested += pageOutcome.Copies;
                // The first page that sends anything ends the loop. For example, with a budget of
                // 2 and a page sending 1, the budget drops to 1, but the break below still fires.
                sentBudget -= pageOutcome.Copies;
                if (pageOutcome.Failed) { return true; }
                if (pageOutcome.StoppedPending || pageOutcome.Copies != 0)
                {
                    break;
                }
            }

            if (ingested != 0)
            {
                // Logged only when history rows were sent, with the walk order, position, total
                // and backfill end.
                await ImageNet5ConnectorService.RecordStageAsync("imagenet5-backfill-ingested",
                    "count=" + ingested.ToString(CultureInfo.InvariantCulture) +
                    " order=" + (walkNewestFirst ? "patient-newest" : "patient-oldest") +
                    " position=" + photoWalk.Walk.Position.ToString(CultureInfo.InvariantCulture) +
                    " total=" + photoWalk.Walk.Count.ToString(CultureInfo.InvariantCulture) +
                    " backfillEnd=" + mPhotoCursors.BackfillEnd.ToHex());
            }

            return false;
        }

        /// <summary>
        /// Today-first pass over the OCT backfill walk: processes today's OCT
        /// rows page by page until a page sends, holds or fails.
        /// </summary>
        private async Task<PageOutcome> TodayFirstOctAsync(ImageNet5SqlReader reader, OptosLocalBackfillWindow window,
            long nowLocalTicks, PollTelemetrySample telemetry, int generation)
        {
            var outcome = new PageOutcome();
            // An off window or a finished OCT backfill returns a default outcome, so the caller
            // sees zero copies and no failure.
            if (window == OptosLocalBackfillWindow.Off || mOctCursors.BackfillDone)
            {
                return outcome;
            }

            var octWalk = await AdvanceLaneWalkAsync(true, BackfillNewestFirst, reader, window, nowLocalTicks);
            var todayRows = await GetTodayRowsAsync(octWalk, nowLocalTicks, true);

            for (var pageIndex = 0; pageIndex < MaxBackfillPagesPerTick && IsRunActive(generation); pageIndex++)
            {
                var ids = todayRows.Rows.Peek(TodayRowsPageSize);
                if (ids.Count == 0)
                {
                    break;
                }

                var rows = await ReadPollPageAsync(() => ReadOctRowsByIdAsync(reader, ids), telemetry);
                var page = HistoryWalk.InWalkOrder(rows, row => ImageNet5WalkRow.IdOf(row.Cursor), ids);
                if (page.Count == 0)
                {
                    // Today's ids that read back no rows are stepped past so the next page moves
                    // on.
                    todayRows.Rows.Skip(ids.Count);
                    continue;
                }

                var pageOutcome = await ProcessOctPageAsync(reader, page, false, window, nowLocalTicks, 1, generation, false, true);
                await RecordTodayPageAsync(true, todayRows, pageOutcome, ids.Count);
                // Interlocked.Add keeps the running today-first OCT count safe against concurrent
                // readers.
                Interlocked.Add(ref mOctTodayFirstCount, pageOutcome.Copies);

                // Each page overwrites the outcome, and the loop continues only after a page that
                // sent nothing, held nothing and did not fail. The result therefore reflects the
                // last page processed.
                outcome.Copies = pageOutcome.Copies;
                outcome.StoppedPending = pageOutcome.StoppedPending;
                outcome.Failed = pageOutcome.Failed;
                if (pageOutcome.Failed || pageOutcome.StoppedPending || pageOutcome.Copies != 0)
                {
                    break;
                }
            }

            return outcome;
        }

        #endregion
    }
}
