/*
 * Runs a catch-up pass over the photo rows captured today and keeps the connector's failure and
 * owed-row bookkeeping. The today pass peeks row ids from a today queue, reads the matching photo
 * rows, puts them back in walk order and hands them to the shared page processor, stopping at the
 * first page that copies, stops or fails. RunTodayRowsStepAsync wraps a today-rows step so that a
 * database exception pauses only that lane for a while. The database, copy and store-root
 * reporters all go through SetFailureAsync, which records a health change only when the state or
 * stage differs from the last one, unless forced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using ImageNet5MediaRow = LORVIDEX.Core.ImageNet5.MediaRow;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The ImageNet5 intake lane, reading the live database for its archived images.
    /// </summary>
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Works through the photo rows captured today, newest first, a page at a time,
        /// until a page copies something, stops or fails.
        /// </summary>
        private async Task<PageOutcome> PhotoTodayFirstPageAsync(ImageNet5SqlReader reader, OptosLocalBackfillWindow window, long nowLocalTicks, PollTelemetrySample telemetry, int generation)
        {
            // Stays empty when nothing runs; each processed page overwrites its fields, so the
            // result reflects the last page processed, not a sum.
            var outcome = new PageOutcome();
            if (ReferenceEquals(window, OptosLocalBackfillWindow.Off) || mPhotoCursors.BackfillDone)
                return outcome;

            var walk = await AdvanceLaneWalkAsync(false, BackfillNewestFirst, reader, window, nowLocalTicks);
            // The today rows are built from the walk just advanced, so the walk must be advanced
            // first.
            var today = await GetTodayRowsAsync(walk, nowLocalTicks, false);

            // Ends early when the run generation is no longer active, so a superseded poll stops
            // mid-pass.
            for (var pageIndex = 0; pageIndex < MaxBackfillPagesPerTick && IsRunActive(generation); pageIndex++)
            {
                // Peek leaves the ids in the queue; the empty-fetch branch below skips them
                // explicitly.
                var ids = today.Rows.Peek(TodayRowsPageSize);
                if (ids.Count == 0)
                    break;

                var fetched = await ReadPollPageAsync<ImageNet5MediaRow>(() => reader.ReadPhotoRowsAsync(walk.UidsOf(ids)), telemetry);
                // Reorders the fetched rows to follow the peeked ids, matching each row by the id
                // taken from its cursor; ids with no fetched row drop out.
                var rows = HistoryWalk.InWalkOrder<ImageNet5MediaRow>(fetched, row => ImageNet5WalkRow.IdOf(row.Cursor), ids);
                if (rows.Count == 0)
                {
                    // Without this skip the next iteration would peek the same ids again; the
                    // wasted pass still counts toward the page limit.
                    today.Rows.Skip(ids.Count);
                    continue;
                }

                var page = await ProcessPhotoPageAsync(reader, rows, false, window, nowLocalTicks, 4, generation, false);
                await RecordTodayPageAsync(false, today, page, ids.Count);
                // The running total is added atomically because the counter is shared outside this
                // call.
                Interlocked.Add(ref mPhotoTodayFirstCount, page.Copies);
                outcome.Copies = page.Copies;
                outcome.StoppedPending = page.StoppedPending;
                outcome.Failed = page.Failed;
                if (page.Failed || page.StoppedPending || page.Copies != 0)
                    break;
            }

            return outcome;
        }

        /// <summary>
        /// Runs one read of today's rows for a lane; a database failure holds that lane
        /// back for a while and yields an empty outcome.
        /// </summary>
        private async Task<PageOutcome> RunTodayRowsStepAsync(bool oct, Func<Task<PageOutcome>> step)
        {
            var nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Each lane has its own retry time, so a failure in one lane does not hold back the
            // other.
            if (nowUtcTicks < (oct ? mOctTodayRetryUtcTicks : mPhotoTodayRetryUtcTicks))
                return new PageOutcome();

            try
            {
                return await step();
            }
            catch (ImageNet5SqlException ex)
            {
                // For example, with a five-minute TodayRowsSqlRetry, a failure now keeps this lane
                // returning empty outcomes for five minutes; only ImageNet5SqlException is caught,
                // other exceptions propagate.
                var retryAtUtcTicks = nowUtcTicks + TodayRowsSqlRetry.Ticks;
                if (oct)
                    mOctTodayRetryUtcTicks = retryAtUtcTicks;
                else
                    mPhotoTodayRetryUtcTicks = retryAtUtcTicks;

                await RecordThrottledStageAsync("imagenet5-today-rows-read-failed", string.Concat(new[]
                {
                    "A database read for the catch-up rows captured today failed; the live page goes on and this looks again later. lane=",
                    oct ? OwedOctLane : OwedPhotoLane,
                    " sqlNumber=",
                    ex.Number.ToString(CultureInfo.InvariantCulture),
                    " innerType=",
                    ex.InnerException == null ? "(none)" : ex.InnerException.GetType().Name,
                    " retrySeconds=",
                    TodayRowsSqlRetry.TotalSeconds.ToString(CultureInfo.InvariantCulture)
                }));
                return new PageOutcome();
            }
        }

        private async Task ReportDatabaseFailureAsync(string phase, ImageNet5SqlException ex)
        {
            // The refresh policy decides the back-off, and the next database attempt is pushed out
            // by that many ticks from now.
            var retryTicks = mDbRefreshPolicy.OnRefreshFailed();
            mNextDatabaseAttemptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + retryTicks;
            var detail = string.Concat(new[]
            {
                "phase=",
                phase,
                " sqlNumber=",
                ex.Number.ToString(CultureInfo.InvariantCulture),
                " innerType=",
                ex.InnerException == null ? "(none)" : ex.InnerException.GetType().Name,
                " retrySeconds=",
                TimeSpan.FromTicks(retryTicks).TotalSeconds.ToString(CultureInfo.InvariantCulture),
                " target=",
                SafeDiagnosticText(mAppliedTargetLabel, PhotoPageSize)
            });
            // Only the LoginFailed category maps to the login state; every other SQL failure is
            // reported as unreachable.
            var loginFailed = ex.Category == ImageNet5SqlFailureCategory.LoginFailed;
            await SetFailureAsync(
                loginFailed ? "login failed" : "database unreachable",
                loginFailed ? "imagenet5-login-failed" : "imagenet5-database-unreachable",
                detail,
                false);
        }

        private async Task SetFailureAsync(string healthState, string stage, string detail, bool forceRecord)
        {
            var generation = mActivePollGeneration;
            // A generation of zero means no poll is active, so the report goes through; otherwise
            // a report from a stale generation is dropped.
            if (generation != 0 && !IsRunActive(generation))
                return;

            bool changed;
            lock (mStateLock)
            {
                // Repeating the same health state and stage counts as no change, so the same
                // failure is recorded once, not on every poll, unless forceRecord is set.
                changed = forceRecord
                    || !string.Equals(mCurrentHealthState, healthState, StringComparison.Ordinal)
                    || !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);
                mCurrentHealthState = healthState;
                mLastFailureStage = stage;
            }
            if (!changed)
                return;

            // The error count, telemetry and stage record all happen only on a change.
            Interlocked.Increment(ref mErrorCount);
            ConnectorHealthTelemetry.Report(OwedConnector, healthState, stage, detail);
            await RecordStageAsync(stage, detail);
        }

        private async Task ReportCopyFailureAsync(string phase, Exception ex)
        {
            DiskSpaceGuard.ReportIfDiskFull("imagenet5-" + phase, ex);
            await SetFailureAsync(
                "copy failed",
                "imagenet5-copy-failed",
                string.Concat(new[]
                {
                    "phase=",
                    phase,
                    " exceptionType=",
                    ex.GetType().Name,
                    " hresult=0x",
                    ex.HResult.ToString("X8", CultureInfo.InvariantCulture)
                }),
                false);
        }

        private async Task ReportStoreRootFailureAsync(Exception ex)
        {
            // Access denied is chosen either by exception type or by this HResult, so a wrapped
            // error with that code is classed the same way.
            var accessDenied = ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
            await SetFailureAsync(
                accessDenied ? "access denied" : "store root missing",
                accessDenied ? "imagenet5-access-denied" : "imagenet5-store-root-missing",
                "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture),
                false);
        }

        private async Task MarkOwedSavedAsync(string key, string via)
        {
            await EnsureOwedLoadedAsync();
            // Remove returns null when the key is not owed, which makes a repeat call a no-op with
            // nothing persisted or recorded.
            var entry = mOwed.Remove(key);
            if (entry == null)
                return;

            mOwedSettlePolicies.Remove(key);
            // Persisting follows both removals so the stored owed list and the settle policies
            // agree.
            await PersistOwedAsync();
            // The owed count reported here is taken after the removal.
            ConnectorOwedTelemetry.Saved(OwedConnector, entry.Lane, key, entry.Reason, entry.FirstOwedUtcTicks, entry.Attempts, via, mOwed.Count);
            await RecordStageAsync("imagenet5-owed-saved", string.Concat(new[]
            {
                "An owed row was saved. lane=",
                entry.Lane,
                " reason=",
                entry.Reason,
                " key=",
                key,
                " via=",
                via,
                " attempts=",
                entry.Attempts.ToString(CultureInfo.InvariantCulture),
                " owedNow=",
                mOwed.Count.ToString(CultureInfo.InvariantCulture)
            }));
        }
    }
}
