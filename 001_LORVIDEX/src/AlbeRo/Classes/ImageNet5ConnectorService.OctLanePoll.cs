/*
 * Runs one poll of the OCT lane, in order: the live page, then owed retries, then today's step,
 * then a paged backfill walk. Each stage returns a PageOutcome. A Failed outcome ends the poll
 * with true. Copies or a pending stop end it early with false, so later stages wait for a later
 * tick. The live cursor and the walk key are persisted as pages advance, and
 * IsRunActive(generation) is rechecked between stages so that a superseded run stops.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        #region Running one walk: backlog merge, lock-step pairs, and the pass orchestration

        /// <summary>
        /// One poll of the OCT lane: the live page, then (when the live page
        /// copied nothing) the owed retries and today's step, then the
        /// bounded backfill walk. Returns true when a page failed.
        /// </summary>
        private async Task<bool> PollOctLaneAsync(ImageNet5SqlReader reader, int generation, PollTelemetrySample telemetry)
        {
            ImageNet5DatabaseDiagnostics diagnostics = CurrentDatabaseDiagnostics;
            // Without a recognized OCT schema the lane stays idle, and it returns false so this is
            // not counted as a failed page.
            if (diagnostics == null || !diagnostics.OctSchemaRecognized)
            {
                SetOctLaneState("schema not recognized");
                await RecordThrottledStageAsync("imagenet5-schema-not-recognized", "OCTDS lacks the columns the OCT lane needs; the OCT lane is idle. lane=oct");
                return false;
            }

            OptosLocalBackfillWindow window = ParseBackfillWindow(App.aImageNet5BackfillWindow);
            // One local timestamp is taken once and passed to every stage, so the whole poll
            // judges dates against the same moment.
            long nowLocalTicks = DateTime.Now.Ticks;

            List<OctDatasetRow> rows = await ReadPollPageAsync(() => ReadOctLivePageAsync(reader, window, nowLocalTicks), telemetry);
            PageOutcome live = await ProcessOctPageAsync(reader, rows, false, window, nowLocalTicks, 1, generation, false, false);
            if (live.AdvancedTo != null)
            {
                // The live cursor moves only when the page reports a row to advance to, and it is
                // persisted at once so a restart resumes after that row.
                mOctCursors = mOctCursors.AdvanceLive(live.AdvancedTo);
                PersistCursors();
            }
            if (live.ArchivedNoFolder > 0)
            {
                // Archived rows with no folder are recorded on the walk place before the failure
                // check, so the count survives even if the live page then reports failure.
                KeepWalkPlace(true, OctWalkPlace.PlusNeedsArchiveFolder(live.ArchivedNoFolder));
            }
            if (live.Failed)
            {
                return true;
            }
            if (!IsRunActive(generation))
            {
                return false;
            }

            // Owed retries run only when the live page copied nothing and did not stop on pending
            // work, and today's step runs only when the owed retries also produced nothing.
            if (live.Copies == 0 && !live.StoppedPending)
            {
                PageOutcome owed = await DrainOwedOctAsync(reader, telemetry, generation, window, nowLocalTicks);
                if (owed.Failed)
                {
                    return true;
                }
                if (owed.Copies != 0 || owed.StoppedPending || !IsRunActive(generation))
                {
                    SetOctLaneStateIfIdle();
                    return false;
                }

                PageOutcome today = await RunTodayRowsStepAsync(true, () => TodayFirstOctAsync(reader, window, nowLocalTicks, telemetry, generation));
                if (today.Failed)
                {
                    return true;
                }
                if (today.Copies != 0 || today.StoppedPending || !IsRunActive(generation))
                {
                    SetOctLaneStateIfIdle();
                    return false;
                }
            }

            if (window == OptosLocalBackfillWindow.Off || mOctCursors.BackfillDone || CaptureMgr.HistoryLanesPaused)
            {
                ClearHistoryHold();
                SetOctLaneStateIfIdle();
                return false;
            }

            await EnsureWalkOrBackOffAsync(reader, true, window, nowLocalTicks);
            if (await HistoryHeldForUploadsAsync())
            {
                SetOctLaneStateIfIdle();
                return false;
            }
            // A live page that copied or stopped pending still lets the walk be ensured above, but
            // no backfill page is read in the same poll.
            if (live.Copies != 0 || live.StoppedPending)
            {
                SetOctLaneStateIfIdle();
                return false;
            }

            bool newestFirst = BackfillNewestFirst;
            LaneWalk walk = await AdvanceLaneWalkAsync(true, newestFirst, reader, window, nowLocalTicks);
            // The budget of 3 is passed to each page and reduced by its copies. Because any copy
            // breaks the loop below, every page that is processed starts with the full 3.
            int budget = 3;
            for (int page = 0; page < MaxBackfillPagesPerTick && budget > 0 && IsRunActive(generation); page++)
            {
                // Peek reads up to 50 ids without moving the walk. An empty peek means the walk is
                // exhausted, so backfill is completed, persisted and reported as finished.
                var ids = walk.Walk.Peek(50);
                if (ids.Count == 0)
                {
                    mOctCursors = mOctCursors.CompleteBackfill();
                    PersistCursors();
                    KeepWalkPlace(true, OctWalkPlace.At(walk.Walk.Position, walk.Walk.Count).AsFinished());
                    await ReportWalkCompleteAsync(true, walk);
                    break;
                }

                List<OctDatasetRow> fetched = await ReadPollPageAsync(() => ReadOctRowsByIdAsync(reader, ids), telemetry);
                // Fetched rows are put back into the peeked id order, and ids whose row no longer
                // exists are dropped.
                List<OctDatasetRow> pageRows = HistoryWalk.InWalkOrder(fetched, row => ImageNet5WalkRow.IdOf(row.Cursor), ids);
                if (pageRows.Count == 0)
                {
                    // If none of the peeked ids still exist, the walk skips all of them so the
                    // next page does not reread the same gap.
                    WriteWalkKey(OctWalkKeySetting, walk.Walk.Skip(ids.Count));
                    KeepWalkPlace(true, OctWalkPlace.At(walk.Walk.Position, walk.Walk.Count));
                    continue;
                }

                PageOutcome outcome = await ProcessOctPageAsync(reader, pageRows, true, window, nowLocalTicks, budget, generation, false, false);
                if (outcome.AdvancedTo != null)
                {
                    // The stored walk key moves past the row the page advanced to, not
                    // automatically past every peeked id.
                    WriteWalkKey(OctWalkKeySetting, walk.Walk.AdvancePast(ImageNet5WalkRow.IdOf(outcome.AdvancedTo), ids.Count));
                    KeepWalkPlace(true, OctWalkPlace.At(walk.Walk.Position, walk.Walk.Count).PlusNeedsArchiveFolder(outcome.ArchivedNoFolder));
                }
                budget -= outcome.Copies;
                if (outcome.Failed)
                {
                    return true;
                }
                // Only pages with no copies and no pending stop let the loop read another page, up
                // to MaxBackfillPagesPerTick.
                if (outcome.StoppedPending || outcome.Copies != 0)
                {
                    break;
                }
            }

            SetOctLaneStateIfIdle();
            return false;
        }

        #endregion
    }
}
