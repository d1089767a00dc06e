/*
 * Probes the OptosAdvance index database for a card look, records index outages, and reports
 * photos whose files are missing or that enter or leave the owed list. LookAtDatabaseAsync reads a
 * health row and the newest paths in one reader session, and on failure turns the error into an
 * issue and cause instead of throwing. NoteIndexUnreachableAsync starts a retry backoff, then
 * resets the index lane state under mStateLock, re-checking that the settings are still current
 * after its awaits. The owed methods share mOwed, OwedCount, the dirty flags and
 * mOwedEventLimiter, so telemetry bursts are rate-limited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        public async Task<DatabaseLook> LookAtDatabaseAsync(OptosAdvanceIndexConnectionSettings settings)
        {
            DatabaseLook answer = new DatabaseLook();
            // Filled only on failure, from the diagnosis or the diagnosis's own error type, and
            // used solely in the evidence line.
            string readDetail = string.Empty;

            try
            {
                answer.IsRemote = settings.IsRemote;

                // The look answers "is it there, and what is new" in one session.
                using (OptosAdvanceIndexReader reader = await OptosAdvanceIndexReader
                    .OpenAsync(settings)
                    .ConfigureAwait(false))
                {
                    OptosAdvanceIndexReader.HealthRow health = await reader
                        .ReadHealthAsync()
                        .ConfigureAwait(false);
                    // A missing health row is thrown so it takes the same catch path as an open
                    // failure and gets diagnosed.
                    if (health == null)
                        throw new InvalidDataException("The OptosAdvance index answered with no health row.");

                    answer.Photos = health.Instances;
                    answer.NewestLocal = health.Newest;

                    List<string> newestPaths = await reader
                        .ReadNewestPathsAsync()
                        .ConfigureAwait(false);
                    // The store folder is derived from the newest paths first, then NewestRowsIn
                    // is given that folder and a count of 3 to pick the rows shown.
                    answer.StoreFolder = OptosAdvanceIndexPlanner.StoreFolderOfRows(newestPaths);
                    answer.NewestPaths = OptosAdvanceIndexPlanner.NewestRowsIn(
                        newestPaths,
                        answer.StoreFolder,
                        3);
                    answer.Answered = true;
                }
            }
            catch (Exception openError)
            {
                // Diagnosis can fail too. Then the answer falls back to Other, naming the server
                // and the original exception type, with the diagnosis error type as detail.
                try
                {
                    IndexFailure failure = await DiagnoseIndexSelectionAsync(settings, openError)
                        .ConfigureAwait(false);
                    answer.Issue = failure.Issue;
                    answer.Cause = failure.Cause;
                    readDetail = failure.Why;
                }
                catch (Exception readError)
                {
                    answer.Issue = OptosAdvanceIndexIssue.Other;
                    answer.Cause = "SQL Server at " + settings.Server + " refused the request (" + openError.GetType().Name + ").";
                    readDetail = readError.GetType().Name;
                }

                // Cleared because the try may have set StoreFolder before a later step threw, and
                // a failed look must not show a folder.
                answer.StoreFolder = null;
                answer.Answered = false;
            }

            string evidence = "target=" + settings.TargetLabel
                + " answered=" + (answer.Answered ? "true" : "false")
                + (answer.Answered
                    ? " storeFolder=" + (answer.StoreFolder ?? "(none)")
                    : " issue=" + answer.Issue + " " + readDetail);
            // Exchange stores the new evidence and returns the previous one, so a stage is
            // recorded only when the outcome changes. For example, two looks that both give
            // answered=true storeFolder=X record once.
            if (!string.Equals(Interlocked.Exchange(ref sLastLookRecorded, evidence), evidence, StringComparison.Ordinal))
            {
                // A recording error is swallowed so the look is still returned.
                try { await RecordStageAsync("optos-advance-card-look", evidence).ConfigureAwait(false); }
                catch { }
            }

            return answer;
        }

        private async Task NoteIndexUnreachableAsync(
            OptosAdvanceIndexConnectionSettings settings,
            Exception ex)
        {
            // Settings that are no longer current only leave a stale-failure stage. No backoff or
            // shared state is touched.
            if (!IsCurrentIndexSettings(settings))
            {
                await RecordStageAsync(
                    "optos-advance-index-stale-failure",
                    "target=" + settings.TargetLabel
                        + " " + ex.GetType().Name);
                return;
            }

            // Sets the backoff before the await below, so callers checking
            // mIndexUnavailableUntilUtcTicks stop using the index while the failure is being
            // diagnosed.
            Volatile.Write(ref mIndexUnavailableUntilUtcTicks, DateTime.UtcNow.Ticks + IndexRetryAfterFailure.Ticks);

            IndexFailure failure = await DiagnoseIndexSelectionAsync(settings, ex);

            bool firstForThisProblem;
            lock (mStateLock)
            {
                // Re-check after the awaits above: another thread can have drawn a different
                // target's settings while the failure was described.
                if (!IsCurrentIndexSettings(settings))
                    return;

                // Drops back to the folder lane with cursor -1 and stores the diagnosed issue and
                // a status line for the target.
                mIndexCursor = -1;
                mIndexLane = "folder";
                mIndexTarget = settings.TargetLabel;
                mIndexIssue = failure.Issue;
                mIndexStatusLine = OptosAdvanceCard.SlowerLine(failure.Cause);
                mShareUnreachableShown = false;

                // Telemetry and the stage are reported only when the flag was false before this
                // call, so repeated failures of the same problem report once.
                firstForThisProblem = !mIndexUnreachableRecorded;
                mIndexUnreachableRecorded = true;
            }

            // Reporting runs outside the lock because it awaits.
            if (firstForThisProblem)
            {
                ConnectorHealthTelemetry.Report(
                    "optos-advance",
                    "index unreachable",
                    "optos-advance-index-unreachable",
                    "target=" + settings.TargetLabel + " " + failure.Why);
                await RecordStageAsync(
                    "optos-advance-index-unreachable",
                    "target=" + settings.TargetLabel
                        + " " + failure.Why
                        + " message=" + (ex.Message ?? string.Empty));
            }
        }

        /// <summary>
        /// Every missing file is counted, but a stage is recorded at most once per
        /// PollTelemetryInterval. A last value of 0 means none has been recorded yet.
        /// </summary>
        private async Task NoteIndexedPhotoMissingAsync(OptosAdvanceIndexRow row)
        {
            long count = Interlocked.Increment(ref mIndexMissingCount);

            long nowTicks = DateTime.UtcNow.Ticks;
            long last = Volatile.Read(ref mLastMissingStageUtcTicks);
            if (last != 0 && nowTicks - last < PollTelemetryInterval.Ticks)
                return;

            Volatile.Write(ref mLastMissingStageUtcTicks, nowTicks);

            // The stage name tells a missing file on a remote index apart from a file not present
            // on this PC.
            string stage = IndexIsRemote
                ? "optos-advance-index-file-missing"
                : "optos-advance-index-not-on-this-pc";
            await RecordStageAsync(
                stage,
                "Indexed photos whose file is " + MissingWords
                    + " (older than " + IndexMissingAfter.TotalMinutes.ToString(CultureInfo.InvariantCulture)
                    + " min): total=" + count.ToString(CultureInfo.InvariantCulture)
                    + " latestId=" + row.Id.ToString(CultureInfo.InvariantCulture)
                    + " file=" + row.FilePath);
        }

        /// <summary>
        /// OwedCount is refreshed from mOwed.Count on every call. A row that did not newly become
        /// owed only marks the schedule dirty and records nothing.
        /// </summary>
        private async Task MarkOwedAsync(OptosAdvanceIndexRow row, string lane, string reason, bool becameOwed)
        {
            Volatile.Write(ref mOwedCount, mOwed.Count);
            if (!becameOwed)
            {
                mOwedScheduleDirty = true;
                return;
            }

            mOwedDirty = true;

            // Owed telemetry events are rate-limited by the shared limiter. The stage below is
            // recorded whether or not an event was sent.
            if (mOwedEventLimiter.TryTake(DateTime.UtcNow.Ticks))
            {
                ConnectorOwedTelemetry.Owed(
                    "optos-advance",
                    lane,
                    OptosAdvanceOwedGuard.KeyFor(row.Id),
                    reason,
                    row.CapturedAt,
                    OwedCount);
            }

            string evidence =
                "id=" + row.Id.ToString(CultureInfo.InvariantCulture)
                + " reason=" + reason
                + " lane=" + lane
                + " owedNow=" + OwedCount.ToString(CultureInfo.InvariantCulture)
                + " file=" + row.FilePath;

            // Copy failures are always recorded unthrottled. Other reasons, including a null
            // reason, go through the throttled recorder.
            if (reason != null && reason.StartsWith("copy:", StringComparison.Ordinal))
                await RecordStageAsync(
                    "optos-advance-owed",
                    "A photo could not be copied after 5"
                        + " passes; it is owed and tried again (at most an hour apart) until it comes in. "
                        + evidence);
            else
                await RecordThrottledStageAsync(
                    "optos-advance-owed",
                    "Photos owed (tried again, at most an hour apart, until they come in). latest: "
                        + evidence);
        }

        /// <summary>
        /// Removes an owed item's bookkeeping after it has left mOwed. A null item means the row
        /// was not owed, so nothing changes.
        /// </summary>
        private async Task ClearOwedFromMemoryAsync(
            OptosAdvanceIndexRow row,
            OwedItem item,
            string outcome,
            string via)
        {
            if (item == null)
                return;

            mOwedDirty = true;
            Volatile.Write(ref mOwedCount, mOwed.Count);
            Interlocked.Increment(ref mOwedClearedCount);

            // "gone" sends a Gone event. Any other outcome sends Saved, with "alreadyIn" mapped to
            // "already-in" and every other outcome reported by its via value.
            if (mOwedEventLimiter.TryTake(DateTime.UtcNow.Ticks))
            {
                if (string.Equals(outcome, "gone", StringComparison.Ordinal))
                {
                    ConnectorOwedTelemetry.Gone(
                        "optos-advance",
                        item.Lane,
                        item.Key,
                        item.Reason,
                        item.OwedSinceUtcTicks,
                        item.Attempts,
                        OwedCount);
                }
                else
                {
                    ConnectorOwedTelemetry.Saved(
                        "optos-advance",
                        item.Lane,
                        item.Key,
                        item.Reason,
                        item.OwedSinceUtcTicks,
                        item.Attempts,
                        string.Equals(outcome, "alreadyIn", StringComparison.Ordinal)
                            ? "already-in"
                            : via,
                        OwedCount);
                }
            }

            // owedSeconds truncates to whole seconds and is clamped at 0 if the owed-since ticks
            // lie ahead of now. For example, 90.7 seconds owed shows 90.
            string evidence =
                "An owed photo left the owed list. outcome=" + outcome
                + " via=" + via
                + " id=" + item.Key
                + " attempts=" + item.Attempts.ToString(CultureInfo.InvariantCulture)
                + " was=" + item.Reason
                + " owedSeconds=" + Math.Max(0L, (DateTime.UtcNow.Ticks - item.OwedSinceUtcTicks) / TimeSpan.TicksPerSecond).ToString(CultureInfo.InvariantCulture)
                + " owedNow=" + OwedCount.ToString(CultureInfo.InvariantCulture)
                + " file=" + item.Detail;

            // Only a saved item that had been owed for a copy failure is recorded unthrottled,
            // matching the unthrottled stage written when it became owed.
            if (string.Equals(outcome, "saved", StringComparison.Ordinal)
                && item.Reason != null
                && item.Reason.StartsWith("copy:", StringComparison.Ordinal))
                await RecordStageAsync(
                    "optos-advance-owed-saved",
                    evidence);
            else
                await RecordThrottledStageAsync(
                    "optos-advance-owed-saved",
                    evidence);
        }
    }
}
