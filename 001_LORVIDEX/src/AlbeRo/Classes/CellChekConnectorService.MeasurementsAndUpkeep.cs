/*
 * Runs one measurements pass and the connector's upkeep around it. The pass ranks candidate
 * readings and sends a few of them within a time budget. Failures are written to shared health
 * state under mStateLock, and a failure hold is set. The service can stop and wait for a pass that
 * is still running, delete staging files left in the temporary folder, and read small text files.
 * A failed send sets mMeasurementsLaneWaitUntilUtcTicks, and the next pass checks that value
 * before doing any work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Garvilia;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// One measurements pass: today's readings go first, newest first,
        /// then the older readings ordered per patient. At most six candidates
        /// are considered, and at most three sends succeed within the pass budget.
        /// </summary>
        private async Task FindMeasurementsAsync(CellChekPassContext pass,
                                                 HashSet<string> reservedKeys)
        {
            // UTC ticks are used for the wait stamps, so this comparison is not affected by local
            // clock or time-zone shifts.
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (now < Interlocked.Read(ref mMeasurementsLaneWaitUntilUtcTicks))
                return;

            // Local time decides what counts as today, because exam dates are compared by their
            // local date part.
            DateTime nowLocal = DateTime.Now;
            List<MeasurementsCandidate> candidates =
                MeasurementsCandidatesOf(pass.Exams, nowLocal, reservedKeys, now).ToList();
            if (candidates.Count == 0)
                return;

            // Today's readings sort newest exam first, then by exam number, then by eye compared
            // ordinally, so the order is repeatable from one pass to the next.
            IEnumerable<MeasurementsCandidate> today = candidates
                .Where(candidate => candidate.Exam.ExamDate.Date == nowLocal.Date)
                .OrderByDescending(candidate => candidate.Exam.ExamDate)
                .ThenBy(candidate => candidate.Exam.Number)
                .ThenBy(candidate => candidate.Eye.Eye, StringComparer.Ordinal);

            // Older readings are grouped per patient by HistoryOrder.ByPatient. It uses the
            // patient key and exam ticks, the latest exam per patient taken from all exams, and
            // the App.aProcessNewestFirst flag.
            IEnumerable<MeasurementsCandidate> history = HistoryOrder.ByPatient(
                    candidates.Where(candidate => candidate.Exam.ExamDate.Date != nowLocal.Date),
                    candidate => CellChekTransferPlanner.PatientKey(candidate.Exam),
                    candidate => candidate.Exam.ExamDate.Ticks,
                    LatestByPatientOf(pass.Exams),
                    App.aProcessNewestFirst)
                .ThenBy(candidate => candidate.Exam.Number)
                .ThenBy(candidate => candidate.Eye.Eye, StringComparer.Ordinal);

            Stopwatch budget = Stopwatch.StartNew();
            int sent = 0;
            // At most six candidates are taken, and ToList fixes the set before the first await.
            foreach (MeasurementsCandidate next in today.Concat(history).Take(6).ToList())
            {
                // This check runs before each send, so one send that starts just under the budget
                // can still run past it.
                if (sent >= 3 || budget.Elapsed > MeasurementsPassBudget)
                    return;
                // Cancellation, a newer run generation or lost authentication end the pass without
                // recording a failure.
                if (pass.Ct.IsCancellationRequested
                    || !IsRunActive(pass.Generation)
                    || !StorageMgr.CheckIfAuthenticated())
                    return;

                // The poll stamp is refreshed on both sides of the await, so it is current when a
                // send starts and again when it returns.
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                MeasurementsOutcome outcome =
                    await TrySendMeasurementsAsync(next, pass).ConfigureAwait(false);
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);

                if (outcome == MeasurementsOutcome.Posted)
                {
                    sent++;
                }
                else if (outcome == MeasurementsOutcome.ServerNotReady)
                {
                    // A server that is not ready ends the pass without setting a lane wait, so the
                    // next pass may try again at once.
                    return;
                }
                else if (outcome == MeasurementsOutcome.Failed)
                {
                    // A failed send blocks the whole lane for MeasurementsFailureWait, not just
                    // this key. Any other outcome moves on to the next candidate.
                    MeasurementsNotYet(next.Key);
                    Interlocked.Exchange(ref mMeasurementsLaneWaitUntilUtcTicks,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks + MeasurementsFailureWait.Ticks);
                    return;
                }
            }
        }

        /// <summary>
        /// Marks the pass as failed, holds further work for the failure hold
        /// and reports the stage only when the health state or stage changed.
        /// </summary>
        private async Task SetFailureAsync(string healthState, string stage, string detail)
        {
            // A generation of 0 skips the run check, while a failure from a generation that is no
            // longer active is dropped.
            int generation = mActivePollGeneration;
            if (generation != 0 && !IsRunActive(generation))
                return;

            // The failed flag and the hold are renewed on every call, even when the report below
            // is skipped as a repeat.
            Interlocked.Exchange(ref mPassFailed, 1);
            Interlocked.Exchange(ref mFailureHoldUntilUtcTicks,
                DateTimeOffset.UtcNow.UtcDateTime.Ticks + FailureHold.Ticks);

            bool changed;
            // The comparison and the update share one lock, so when two callers report the same
            // new state, only one of them sees a change.
            lock (mStateLock)
            {
                changed = !string.Equals(mCurrentHealthState, healthState, StringComparison.Ordinal)
                    || !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);
                mCurrentHealthState = healthState;
                mLastFailureStage = stage;
            }
            if (!changed)
                return;

            // The error count, telemetry and stage record move only when the state or stage
            // changes, so a repeated failure counts once.
            Interlocked.Increment(ref mErrorCount);
            ConnectorHealthTelemetry.Report("cellchek", healthState, stage, detail);
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        private async Task ReportCopyFailureAsync(string phase, Exception ex)
        {
            // A possible disk-full condition is reported first, and the generic copy failure is
            // recorded after it.
            DiskSpaceGuard.ReportIfDiskFull("cellchek-" + phase, ex);
            // The HRESULT is shown as eight hex digits, so an HResult of -2147024891 prints as
            // 0x80070005.
            await SetFailureAsync(
                "copy failed",
                "cellchek-copy-failed",
                "phase=" + phase
                    + " exceptionType=" + ex.GetType().Name
                    + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture))
                .ConfigureAwait(false);
        }

        private async Task ReportFolderFailureAsync(Exception ex)
        {
            // 0x80070005 is the Windows access-denied HRESULT. Every other exception is reported
            // as a missing folder.
            bool accessDenied = ex is UnauthorizedAccessException
                || ex.HResult == unchecked((int)0x80070005);
            await SetFailureAsync(
                accessDenied ? "access denied" : "folder missing",
                accessDenied ? "cellchek-access-denied" : "cellchek-folder-missing",
                "exceptionType=" + ex.GetType().Name
                    + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture))
                .ConfigureAwait(false);
        }

        /// <summary>Stops the connector and waits briefly for a running pass to finish.</summary>
        private async Task StopAndWaitAsync()
        {
            StopCore("stopped");
            // The loop polls every 50 ms for at most MaxManualStates rounds, then returns even if
            // a pass is still in flight.
            for (int attempt = 0;
                 attempt < MaxManualStates && Volatile.Read(ref mPollInFlight) != 0;
                 attempt++)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes staging files left behind by an earlier run, at most 100
        /// per sweep. Failures are ignored.
        /// </summary>
        private static async Task SweepStagingLeftoversAsync()
        {
            try
            {
                // sStaging.IsLeftover decides which files in the app's temporary folder are
                // removed.
                IReadOnlyList<StorageFile> files =
                    await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (StorageFile file in files)
                {
                    // Only successful deletions count toward the limit of 100, and a file that
                    // fails to delete is skipped.
                    if (removed >= 100)
                        break;
                    if (!sStaging.IsLeftover(file.Name))
                        continue;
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
                    await RecordStageAsync("cellchek-stage-swept",
                        "Leftover staging files of an earlier run removed. count="
                            + removed.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a file of at most 64 KB from the folder, one character per
        /// byte; null when the item is missing, not a file, or too large.
        /// </summary>
        private static async Task<string> ReadSmallTextAsync(StorageFolder root, string name)
        {
            // The cast gives null for a folder as well as for a missing item.
            StorageFile file = await root.TryGetItemAsync(name) as StorageFile;
            if (file == null)
                return null;

            BasicProperties properties = await file.GetBasicPropertiesAsync();
            // A file of exactly 65536 bytes is still read, while one byte more returns null.
            if (properties.Size > 65536ul)
                return null;

            IBuffer buffer = await FileIO.ReadBufferAsync(file);
            CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
            StringBuilder text = new StringBuilder(bytes == null ? 0 : bytes.Length);
            // Each byte becomes the char with the same code, with no UTF-8 decoding, so byte 0xC3
            // becomes 'Ã'. A null array gives an empty string.
            foreach (byte value in bytes ?? new byte[0])
                text.Append((char)value);
            return text.ToString();
        }
    }
}
