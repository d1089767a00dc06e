using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System.Threading;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>A tick runs at most one poll at a time; a tick that finds a poll in flight
        /// is dropped.</summary>
        private async void TimerTriggerAsync(ThreadPoolTimer timer)
        {
            int generation;
            CancellationToken runToken;
            lock (mTimerLock)
            {
                // A superseded callback exits without touching any state; the newer timer owns the poll.
                if (!ReferenceEquals(timer, mTimer))
                {
                    return;
                }
                generation = mRunGeneration;
                runToken = mRunCts == null ? CancellationToken.None : mRunCts.Token;
            }
            if (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
            {
                return;
            }
            Interlocked.Exchange(ref mPollOwnerGeneration, generation);
            var pollWatch = Stopwatch.StartNew();
            var pollTelemetry = new PollTelemetrySample();
            var pollFailed = false;
            try
            {
                try
                {
                    mActivePollGeneration = generation;
                    Interlocked.Exchange(ref mPassFailed, 0);
                    if (App.aKeratographConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                    {
                        await RunConnectorLoopAsync(generation, pollTelemetry, runToken).ConfigureAwait(false);
                    }
                    else
                    {
                        if (!App.aKeratographConnectorEnabled)
                        {
                            // The OFF path deliberately has no reader, so forget any tally left by a prior ON run rather than showing it as current.
                            ForgetExamStoreSize();
                        }
                        StopCore(App.aKeratographConnectorEnabled ? "stopped" : "disabled");
                        return;
                    }
                }
                catch (OperationCanceledException) when (runToken.IsCancellationRequested)
                {
                    // Normal teardown under this run's exact token.
                }
                catch (Exception error)
                {
                    pollFailed = true;
                    await SetFailureAsync(
                        "copy failed",
                        "keratograph-copy-failed",
                        "phase=poll-unhandled exceptionType=" + error.GetType().Name +
                        " hresult=0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture))
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                if (mActivePollGeneration == generation)
                {
                    try { await FlushLedgerIfDirtyAsync().ConfigureAwait(false); } catch { }
                    try { await FlushExamSizesIfDirtyAsync().ConfigureAwait(false); } catch { }
                }
                Interlocked.Exchange(
                    ref mLastPollUtcTicks,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                ReportPollTelemetry(generation, pollWatch.ElapsedMilliseconds, pollFailed, pollTelemetry);
                mTransferPlan = null;
                if (mActivePollGeneration == generation)
                {
                    mActivePollGeneration = 0;
                }
                if (Interlocked.CompareExchange(ref mPollOwnerGeneration, 0, generation) == generation)
                {
                    Interlocked.Exchange(ref mPollInFlight, 0);
                }
            }
        }

        /// <summary>Walks from the root to the folder one segment at a time. A path outside the
        /// root is opened directly; a failure to open it yields null.</summary>
        private static async Task<StorageFolder> ResolveFolderAsync(string path, StorageFolder root)
        {
            var relative = KeratographInstall.RelativeToRoot(path, root.Path);
            if (relative == null)
            {
                try
                {
                    return await StorageFolder.GetFolderFromPathAsync(path);
                }
                catch
                {
                    return null;
                }
            }
            var folder = root;
            foreach (var part in relative.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = await folder.TryGetItemAsync(part) as StorageFolder;
                if (folder == null)
                {
                    return null;
                }
            }
            return folder;
        }

        /// <summary>Parks a printout that cannot be sent and tells the user once why it is held.</summary>
        private async Task<SendOutcome> HoldPrintoutAsync(
            PrintoutLook look, KeratographPrintoutState state, string verdict,
            string fileName, string why)
        {
            look.State = state;
            ParkPrintout(look, verdict, long.MaxValue);
            await TellHeldOnceAsync(look, fileName, why).ConfigureAwait(false);
            return SendOutcome.Skipped;
        }

        /// <summary>Writes the handoff journal to a candidate file, reads it back and validates
        /// it, and only then renames it over the committed journal.</summary>
        private async Task PersistHandoffReservationsAsync()
        {
            var scope = mStateScope;
            var content = SerializeHandoffReservations(mHandoffReservations);
            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(
                HandoffFilePrefix + scope + ".tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, content);
            var written = await FileIO.ReadTextAsync(file);
            if (!TryDeserializeHandoffReservations(written, out _))
            {
                throw new InvalidDataException("The candidate Keratograph handoff journal failed validation.");
            }
            await file.RenameAsync(HandoffFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);
        }

        /// <summary>Writes the seen ledger to a candidate file, reads it back and validates it,
        /// and only then renames it over the committed ledger.</summary>
        private async Task PersistLedgerAsync()
        {
            var scope = mStateScope;
            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(
                LedgerFilePrefix + scope + ".tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, mLedger.Serialize());
            var written = await FileIO.ReadTextAsync(file);
            if (!OptosLocalSeenLedger.TryDeserialize(written, LedgerHeader, out _))
            {
                throw new InvalidDataException("The candidate Keratograph seen ledger failed validation.");
            }
            await file.RenameAsync(LedgerFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);
        }
    }
}
