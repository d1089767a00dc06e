// OptosLocalConnectorService.Health.cs - health state, failure recording, database
// failure diagnostics, stop waiting, staging sweeps and handoff timing (partial class).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Applies backoff to the next database refresh, builds a one-line diagnostic from the
        /// current candidate set, and reports a database failure through SetFailureAsync, forcing a
        /// new record whenever the candidate signature differs from the last one logged.
        /// </summary>
        private async Task LogDatabaseFailureDiagnosticsAsync(
            int generation,
            string phase,
            bool unreadable = false,
            string exceptionType = "",
            int hresult = 0)
        {
            // A call from a superseded generation returns here, before the refresh schedule or the
            // stored signature are touched.
            if (!IsRunActive(generation)) { return; }

            // The retry delay comes from the refresh policy, and the next attempt time is now plus
            // that delay; for example, 3,000,000,000 ticks gives retrySeconds=300 in the
            // diagnostic.
            long retryTicks = mDbRefreshPolicy.OnRefreshFailed();
            mNextDatabaseRefreshAttemptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + retryTicks;

            string diagnostic = "phase=" + phase + " retrySeconds=" +
                TimeSpan.FromTicks(retryTicks).TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The candidate-set fingerprint and the exception fields are appended only when they
            // are non-blank, so these keys are absent from the text otherwise.
            if (!string.IsNullOrWhiteSpace(mCurrentDatabaseAttemptFingerprintSha256))
            {
                diagnostic += " candidateSetFingerprint=" + mCurrentDatabaseAttemptFingerprintSha256;
            }
            if (!string.IsNullOrWhiteSpace(exceptionType))
            {
                // The HRESULT is written as eight uppercase hex digits, so -2147024891 appears as
                // hresult=0x80070005.
                diagnostic += " exceptionType=" + exceptionType + " hresult=0x" +
                    hresult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            }

            IReadOnlyList<OptosLocalDatabaseCandidateDiagnostic> candidates = CurrentDatabaseCandidateDiagnostics;
            // Each candidate is listed by number and qualification, with either its unreadable
            // reason or its diagnostic summary, joined by " | " and passed through
            // SafeDiagnosticText with 1800.
            if (candidates.Count > 0)
            {
                diagnostic += " candidates=" + SafeDiagnosticText(string.Join(
                    " | ",
                    candidates.Select((OptosLocalDatabaseCandidateDiagnostic candidate) =>
                        "#" + candidate.CandidateNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " qualifies=" + candidate.Qualifies +
                        " " + (candidate.Diagnostics == null
                            ? "unreadable reason=" + candidate.Reason
                            : BuildDatabaseDiagnosticSummary(candidate.Diagnostics)))), 1800);
            }

            // The signature holds only the candidate versions, schema fingerprints, error counts
            // and set fingerprint, not the retry delay, so a growing backoff alone does not make
            // two failures look different.
            string diagnosticSignature = string.Join(
                "|",
                candidates.Select((OptosLocalDatabaseCandidateDiagnostic candidate) =>
                    candidate.Diagnostics == null
                        ? "unreadable:" + candidate.Reason
                        : candidate.Diagnostics.JetVersionLabel + ":" +
                            candidate.Diagnostics.DatabaseVersion + ":" +
                            candidate.Diagnostics.SchemaFingerprint + ":" +
                            candidate.Diagnostics.Errors.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                + "|set=" + mCurrentDatabaseAttemptFingerprintSha256;
            bool forceRecord;
            // The comparison and the update of the last signature happen under the same lock, so
            // two concurrent callers cannot both read the old signature.
            lock (mStateLock)
            {
                forceRecord = !string.Equals(
                    diagnosticSignature,
                    mLastDatabaseFailureDiagnosticSignature,
                    StringComparison.Ordinal);
                mLastDatabaseFailureDiagnosticSignature = diagnosticSignature;
            }

            // The unreadable flag picks both the health state and the stage name; forceRecord
            // carries the signature change past SetFailureAsync's duplicate check.
            await SetFailureAsync(
                generation,
                unreadable ? "database unreadable" : "database version not recognized",
                unreadable ? "optos-local-database-unreadable" : "optos-local-database-not-recognized",
                diagnostic,
                forceRecord: forceRecord
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Records a failure only when forced or when the health state or stage differs from the
        /// current one, so a repeated identical failure updates nothing visible.
        /// </summary>
        private async Task SetFailureAsync(int generation, string healthState, string stage, string detail, bool forceRecord = false)
        {
            if (!IsRunActive(generation)) { return; }

            bool doRecord;
            lock (mStateLock)
            {
                doRecord = forceRecord ||
                           !string.Equals(mCurrentHealthState, healthState, StringComparison.Ordinal) ||
                           !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);

                // The current state is stored even when recording is skipped, which is what lets
                // the next identical failure be suppressed.
                mCurrentHealthState = healthState;
                mLastFailureStage = stage;
            }

            if (!doRecord) { return; }

            // The error count rises only for recorded failures, not for every failed attempt.
            System.Threading.Interlocked.Increment(ref mErrorCount);
            ConnectorHealthTelemetry.Report("optos-local", healthState, stage, detail);
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        /// <summary>
        /// Both read-failure helpers share the "copy failed" state and stage, so after the first
        /// one, later copy failures with a different phase or file name are not recorded again
        /// until the state changes.
        /// </summary>
        private async Task SetDatabaseReadFailureAsync(int generation, string phase, Exception ex)
        {
            DiskSpaceGuard.ReportIfDiskFull("optos-local-" + phase, ex);

            await SetFailureAsync(
                generation,
                "copy failed",
                "optos-local-copy-failed",
                "phase=" + phase + " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture),
                forceRecord: false
            ).ConfigureAwait(false);
        }

        private async Task SetPackageReadFailureAsync(int generation, string phase, string fileName, Exception ex)
        {
            DiskSpaceGuard.ReportIfDiskFull("optos-local-" + phase, ex);

            await SetFailureAsync(
                generation,
                "copy failed",
                "optos-local-copy-failed",
                "phase=" + phase + " file=" + fileName + " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture),
                forceRecord: false
            ).ConfigureAwait(false);
        }

        private async Task SetUnreadableAsync(int generation, string path, Exception exception)
        {
            // An UnauthorizedAccessException or an HRESULT of 0x80070005 counts as access denied;
            // any other exception is reported as a missing path.
            bool isAccessDenied = exception is UnauthorizedAccessException ||
                                  exception.HResult == unchecked((int)0x80070005);

            await SetFailureAsync(
                generation,
                isAccessDenied ? "access denied" : "path missing",
                isAccessDenied ? "optos-local-access-denied" : "optos-local-path-missing",
                "exceptionType=" + exception.GetType().Name +
                " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture),
                forceRecord: false
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits up to 200 polls of 50 ms, about ten seconds, for the poll claim to be released,
        /// and returns after that even if it is still held.
        /// </summary>
        internal async Task StopAndWaitAsync()
        {
            StopCore("stopped");
            StoreSizeService.Forget("OptosLocal", TransferLane);
            for (int i = 0; i < 200 && mPollClaim.IsHeld; i++) { await Task.Delay(50); }
        }

        private static async Task SweepLeftoverStagingFilesAsync()
        {
            try
            {
                // Any failure while listing the temporary folder or recording the stage is
                // swallowed, so the sweep never throws to its caller.
                IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (StorageFile file in files)
                {
                    // At most 100 files are removed per call; only successful deletions count
                    // toward that limit, and a file that fails to delete is skipped.
                    if (removed >= 100) { break; }
                    if (!sStaging.IsLeftover(file.Name)) { continue; }

                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch
                    {
                    }
                }

                // A stage is recorded only when at least one file was removed.
                if (removed > 0)
                {
                    await RecordStageAsync(
                        "optos-local-stage-swept",
                        "Leftover staging files removed. count=" + removed.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The duration is recorded in finally, so a step that throws is still timed before its
        /// exception propagates to the caller.
        /// </summary>
        private async Task TimeHandoffStepAsync(string step, Func<Task> work)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                await work();
            }
            finally
            {
                mHandoffMetrics.Record(step, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Same timing as the non-generic overload, returning the step's result unchanged.
        /// </summary>
        private async Task<T> TimeHandoffStepAsync<T>(string step, Func<Task<T>> work)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                return await work();
            }
            finally
            {
                mHandoffMetrics.Record(step, stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
