/*
 * Handles one connector poll tick and the persistent state files around it, plus two helpers that
 * park a measurements item when it cannot be written yet. The timer handler checks that the tick
 * belongs to the current timer, then uses an in-flight flag so only one pass runs at a time. It
 * runs the pass, then always flushes the ledger, publishes the snapshot and reports telemetry. The
 * two writers save to a scope-named .tmp file, read it back and check it, then rename it over the
 * .tsv file, so the old .tsv stays in place if the write or the check fails.
 */
namespace AlbeRo.Classes
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using LORVIDEX.Core.Garvilia;
    using LORVIDEX.Core.OptosLocal;
    using Windows.Storage;
    using Windows.System.Threading;

    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// Flags the key as copy-gone, reports "copy-gone" for this device and eye, and records a
        /// throttled stage message that includes the caller's reason and log text. It returns
        /// NotYet rather than a failure.
        /// </summary>
        private async Task<MeasurementsOutcome> MarkMeasurementsCopyGoneAsync(
            string key,
            CellChekPassContext pass,
            CellChekEyeResult eye,
            string why,
            string logText)
        {
            SetMeasurementsCopyGone(key, true);
            MeasurementsNotYet(key);
            ReportMeasurements(pass.DeviceName, eye.Eye, "copy-gone");
            await RecordStageThrottledAsync(
                "cellchek-measurements-copy-gone",
                "CellChek's changed numbers wait: Unified's copy was deleted or made by another sign-in (" + why + "). " + logText)
                .ConfigureAwait(continueOnCapturedContext: false);
            return MeasurementsOutcome.NotYet;
        }

        /// <summary>
        /// Sets a wait deadline for the whole measurements lane instead of for one key. Given
        /// nowUtcTicks T, the deadline is T plus MeasurementsServerNotReadyWait's ticks. Both
        /// values are set with Interlocked so other threads see them. Unlike copy-gone, the stage
        /// message here is not throttled.
        /// </summary>
        private async Task<MeasurementsOutcome> MarkMeasurementsServerNotReadyAsync(
            long nowUtcTicks,
            CellChekPassContext pass,
            CellChekEyeResult eye,
            string logText)
        {
            Interlocked.Exchange(ref mMeasurementsLaneWaitUntilUtcTicks, nowUtcTicks + MeasurementsServerNotReadyWait.Ticks);
            Interlocked.Exchange(ref mMeasurementsServerNotReady, 1);
            ReportMeasurements(pass.DeviceName, eye.Eye, "pending");
            await RecordStageAsync(
                "cellchek-measurements-server-not-ready",
                "Unified does not accept CellChek's numbers yet (server update not live); nothing was written. Asking again in 1 hour. " + logText)
                .ConfigureAwait(continueOnCapturedContext: false);
            return MeasurementsOutcome.ServerNotReady;
        }

        /// <summary>
        /// A thread-pool timer callback, so this method catches its own failures.
        /// </summary>
        private async void OnPollTimerTick(ThreadPoolTimer timer)
        {
            int generation;
            CancellationToken token;
            lock (mTimerLock)
            {
                // A tick from a timer that has since been replaced or stopped is ignored. The
                // generation and token are read under the same lock, so they match that timer.
                if (timer != mTimer)
                {
                    return;
                }
                generation = mRunGeneration;
                // With no run CTS, the pass runs with a token that cannot be cancelled.
                token = (mRunCts == null) ? CancellationToken.None : mRunCts.Token;
            }

            // If a pass is still running, this tick is dropped, not queued.
            if (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
            {
                return;
            }

            // Records which generation owns the in-flight flag, so the flag is cleared only by its
            // owner.
            Interlocked.Exchange(ref mPollOwnerGeneration, generation);
            Stopwatch stopwatch = Stopwatch.StartNew();
            PollTelemetrySample sample = new PollTelemetrySample();
            bool failed = false;
            try
            {
                mActivePollGeneration = generation;
                Interlocked.Exchange(ref mPassFailed, 0);
                // StopCore is given "disabled" when the setting is off, and "stopped" when the
                // setting is on but there is no sign-in. The finally block still runs after this
                // return.
                if (!App.aCellChekConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
                {
                    StopCore(App.aCellChekConnectorEnabled ? "stopped" : "disabled");
                    return;
                }

                try
                {
                    // Cancellation from this run's token ends the pass quietly. Any other
                    // exception, including cancellation from another token, marks the poll as
                    // failed. Only its type name and HRESULT are recorded.
                    await RunPassAsync(generation, sample, token).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    failed = true;
                    string detail = "phase=poll-unhandled exceptionType=" + exception.GetType().Name + " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture);
                    await SetFailureAsync("copy failed", "cellchek-copy-failed", detail).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            finally
            {
                // The ledger is flushed only while this generation is still the active one. Flush
                // errors are swallowed so that telemetry and the flag release below still happen.
                if (mActivePollGeneration == generation)
                {
                    try
                    {
                        await FlushLedgerIfDirtyAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch
                    {
                    }
                }

                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                PublishSnapshotIfChanged(generation);
                ReportPollTelemetry(generation, stopwatch.ElapsedMilliseconds, failed, sample);
                mTransferPlan = null;
                if (mActivePollGeneration == generation)
                {
                    mActivePollGeneration = 0;
                }
                // Resets the owner to 0 only if it still equals this generation; only then is the
                // in-flight flag cleared.
                if (Interlocked.CompareExchange(ref mPollOwnerGeneration, 0, generation) == generation)
                {
                    Interlocked.Exchange(ref mPollInFlight, 0);
                }
            }
        }

        private async Task WriteHandoffJournalAsync()
        {
            // The scope is read once so that the .tmp and .tsv names use the same scope.
            string scope = mStateScope;
            string text = SerializeHandoffReservations(mHandoffReservations);
            StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(HandoffFilePrefix + scope + ".tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, text);
            // A journal that cannot be read back throws before the rename, which leaves the
            // earlier .tsv unchanged.
            if (!TryDeserializeHandoffReservations(await FileIO.ReadTextAsync(file), out _))
            {
                throw new InvalidDataException("The candidate CellChek handoff journal failed validation.");
            }
            await file.RenameAsync(HandoffFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);
        }

        private async Task WriteLedgerAsync()
        {
            string scope = mStateScope;
            StorageFolder folder = ApplicationData.Current.LocalFolder;
            StorageFile file = await folder.CreateFileAsync(LedgerFilePrefix + scope + ".tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, mLedger.Serialize());
            if (!OptosLocalSeenLedger.TryDeserialize(await FileIO.ReadTextAsync(file), LedgerHeader, out _))
            {
                throw new InvalidDataException("The candidate CellChek seen ledger failed validation.");
            }
            await file.RenameAsync(LedgerFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);

            // The sizes file is only reached after the ledger rename succeeds, and only when it
            // has changed.
            if (!mSizeNotesDirty || mSizeNotes == null)
            {
                return;
            }

            try
            {
                // The dirty flag is cleared before the write and set again in the catch, so a
                // failed write is retried on the next ledger write. Unlike the ledger, this file
                // is not read back and checked before the rename.
                mSizeNotesDirty = false;
                string sizesText = mSizeNotes.Serialize();
                StorageFile sizesFile = await folder.CreateFileAsync(SizesFilePrefix + scope + ".tmp", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(sizesFile, sizesText);
                await sizesFile.RenameAsync(SizesFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);
            }
            catch (Exception exception)
            {
                mSizeNotesDirty = true;
                await RecordStageThrottledAsync(
                    "cellchek-sizes-write-failed",
                    "The CellChek sizes file could not be written; it is tried again at the next ledger write. exceptionType=" + exception.GetType().Name + " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture))
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }
}
