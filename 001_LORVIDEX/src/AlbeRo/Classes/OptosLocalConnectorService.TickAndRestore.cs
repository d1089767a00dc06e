/*
 * Runs one timer-driven poll pass and writes the connector's durable state files. A tick goes
 * ahead only if its timer is still the current one and it wins the poll claim. It then sweeps
 * using the generation and telemetry window read under the timer lock, records timing, and turns
 * any unhandled exception into a failure for that generation. Each Restore method serializes
 * in-memory state to a temp file, reads it back and validates it, and only then renames it over
 * the live file, so a failed check throws before the live file is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using Windows.Storage;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// The outer catch keeps sweep exceptions from escaping this async void callback.
        /// </summary>
        private async void OnTimerTick(ThreadPoolTimer timer)
        {
            int generation;
            PollTelemetryWindow telemetry;
            lock (mTimerLock)
            {
                // A replaced timer may still fire; comparing references drops ticks from any timer
                // but the current one. The generation and telemetry are read under the same lock,
                // so the whole pass reports against the run that was current when it began.
                if (!ReferenceEquals(timer, mTimer))
                {
                    return;
                }
                generation = mRunGeneration;
                telemetry = mPollTelemetryWindow;
            }

            // A zero result means this tick did not get the claim, so it returns without sweeping.
            // A nonzero value is the token later handed back to Release.
            int claim = mPollClaim.TryClaim();
            if (claim == 0)
            {
                return;
            }
            try
            {
                // A disabled connector stops as "disabled"; an enabled one that lost
                // authentication stops as "stopped". The finally block still releases the claim.
                if (!App.aOptosLocalConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
                {
                    StopCore(App.aOptosLocalConnectorEnabled ? "stopped" : "disabled");
                    return;
                }

                Stopwatch sw = Stopwatch.StartNew();
                bool failed = false;
                try
                {
                    await SweepAsync(generation, telemetry);
                }
                catch
                {
                    // The flag lets the finally block report a failed poll, and the rethrow lets
                    // the outer catch record the failure.
                    failed = true;
                    throw;
                }
                finally
                {
                    // Timing is recorded for both successful and failed sweeps.
                    mHandoffMetrics.Record("tick", sw.ElapsedMilliseconds);
                    ReportPollTelemetry(sw.ElapsedMilliseconds, failed, generation, telemetry, false);
                }
            }
            catch (Exception exception)
            {
                // Only the exception type name and its HRESULT, as eight uppercase hex digits, go
                // into the failure detail.
                await SetFailureAsync(generation, "copy failed", "optos-local-copy-failed",
                    "phase=poll-unhandled exceptionType=" + exception.GetType().Name +
                    " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture), false);
            }
            finally
            {
                // A false Release means the claim now belongs to a newer pass, so this pass
                // records a stage and leaves that claim in place.
                if (!mPollClaim.Release(claim))
                {
                    RecordStageAsync("optos-local-poll-superseded", "A pass that outlived a watchdog restart ended; the running pass keeps its claim. " +
                        "generation=" + generation.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        private async Task RestoreBaselineAsync()
        {
            string serialized = SerializeBaseline(mCurrentStorePath, mBaselineCutoffUtcTicks, mInitialUnledgeredBaseline);
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            // ReplaceExisting overwrites any temp file left by an earlier write that did not
            // finish.
            StorageFile candidate = await localFolder.CreateFileAsync(BaselineTempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(candidate, serialized);
            // Validation runs on the text read back from disk, not on the in-memory string, so it
            // checks what was actually stored.
            if (!TryDeserializeBaseline(await FileIO.ReadTextAsync(candidate), mCurrentStorePath,
                out Dictionary<string, BaselineFileStamp> restored, out long cutoff))
            {
                throw new InvalidDataException("The candidate Optos baseline failed validation.");
            }
            // The loaded, dirty and timestamp fields change only after the rename succeeds.
            await candidate.RenameAsync(BaselineFileName, NameCollisionOption.ReplaceExisting);
            mBaselineLoaded = true;
            mBaselineDirty = false;
            mLastBaselinePersistUtcTicks = DateTime.UtcNow.Ticks;
        }

        private async Task RestoreHandoffReservationsAsync()
        {
            string serialized = SerializeHandoffReservations(mHandoffReservations);
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            StorageFile candidate = await localFolder.CreateFileAsync(HandoffTempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(candidate, serialized);
            if (!TryDeserializeHandoffReservations(await FileIO.ReadTextAsync(candidate),
                out Dictionary<string, DurableHandoffReservation> restored))
            {
                throw new InvalidDataException("The candidate Optos handoff journal failed validation.");
            }
            await candidate.RenameAsync(HandoffFileName, NameCollisionOption.ReplaceExisting);
            mHandoffReservationsLoaded = true;
        }

        private async Task RestoreLedgerAsync()
        {
            string serialized;
            // The ledger is serialized under its lock so the snapshot cannot interleave with
            // concurrent ledger updates.
            lock (mLedgerLock)
            {
                serialized = mLedger.Serialize();
            }
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            StorageFile candidate = await localFolder.CreateFileAsync(LedgerTempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(candidate, serialized);
            OptosLocalSeenLedger restored = default(OptosLocalSeenLedger);
            if (!OptosLocalSeenLedger.TryDeserialize(await FileIO.ReadTextAsync(candidate), out restored))
            {
                throw new InvalidDataException("The candidate Optos local seen ledger failed validation.");
            }
            await candidate.RenameAsync(LedgerFileName, NameCollisionOption.ReplaceExisting);
            mLedgerDirty = false;
            // Once the ledger is written, the outcome and upload-size files are persisted if they
            // are due.
            await PersistOutcomesIfDueAsync();
            await PersistUploadSizesIfDueAsync();
        }

        private async Task RestoreOutcomesAsync()
        {
            string serialized;
            object ledgerGate = mLedgerLock;
            bool taken = false;
            try
            {
                // The outcome ledger is guarded by the ledger lock; taken ensures Exit runs only
                // if Enter succeeded.
                System.Threading.Monitor.Enter(ledgerGate, ref taken);
                serialized = mOutcomes.Serialize();
            }
            finally
            {
                if (taken)
                {
                    System.Threading.Monitor.Exit(ledgerGate);
                }
            }
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            StorageFile candidate = await localFolder.CreateFileAsync(OutcomesTempFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(candidate, serialized);
            TransferOutcomeLedger restored = default(TransferOutcomeLedger);
            // The candidate must deserialize against the current outcome ledger's header.
            if (!TransferOutcomeLedger.TryDeserialize(await FileIO.ReadTextAsync(candidate), mOutcomes.Header, out restored))
            {
                throw new InvalidDataException("The candidate Optos local outcome ledger failed validation.");
            }
            await candidate.RenameAsync(OutcomesFileName, NameCollisionOption.ReplaceExisting);
            mOutcomesDirty = false;
        }
    }
}
