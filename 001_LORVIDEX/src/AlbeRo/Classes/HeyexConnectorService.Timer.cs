using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using LORVIDEX.Core.Heidelberg;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>The poll timer's callback. A tick runs at most one pass at a time; a tick from a
        /// replaced timer, or one that finds a pass in flight, is dropped.</summary>
        private async void OnTimerElapsed(ThreadPoolTimer timer)
        {
            int generation;
            CancellationToken runToken;
            lock (mTimerLock)
            {
                if (!ReferenceEquals(timer, mTimer))
                    return;
                generation = mRunGeneration;
                runToken = mRunCts == null ? CancellationToken.None : mRunCts.Token;
            }
            if (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
                return;
            var pollWatch = Stopwatch.StartNew();
            var pollTelemetry = new PollTelemetrySample();
            var pollFailed = false;
            try
            {
                try
                {
                    mActivePollGeneration = generation;
                    if (App.aHeyexConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                    {
                        await RunPassAsync(generation, runToken, pollTelemetry).ConfigureAwait(false);
                    }
                    else
                    {
                        StopCore(App.aHeyexConnectorEnabled ? "stopped" : "disabled");
                        return;
                    }
                }
                catch (OperationCanceledException) when (runToken.IsCancellationRequested)
                {
                    // Normal teardown under this run's token.
                }
                catch (Exception error)
                {
                    pollFailed = true;
                    await SetFailureAsync(
                        "copy failed",
                        "heyex-copy-failed",
                        "phase=poll-unhandled exceptionType=" + error.GetType().Name +
                        " hresult=0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture),
                        false).ConfigureAwait(false);
                }
            }
            finally
            {
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                ReportPollTelemetry(generation, pollWatch.ElapsedMilliseconds, pollFailed, pollTelemetry, null);
                if (mActivePollGeneration == generation)
                    mActivePollGeneration = 0;
                Interlocked.Exchange(ref mPollInFlight, 0);
            }
        }

        /// <summary>The pass's failure report (see <see cref="RecordHealthFailureAsync"/>).</summary>
        private Task SetFailureAsync(string healthState, string stage, string detail, bool forceRecord)
        {
            return RecordHealthFailureAsync(healthState, stage, detail, forceRecord);
        }

        /// <summary>Records a stage at most once per <see cref="StageThrottle"/> for each stage name.</summary>
        private async Task RecordThrottledStageAsync(string stage, string detail)
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mStateLock)
            {
                long last;
                if (mLastStageUtcTicks.TryGetValue(stage, out last) && now - last < StageThrottle.Ticks)
                    return;
                mLastStageUtcTicks[stage] = now;
            }
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        /// <summary>Awaits a store operation for at most <paramref name="timeout"/>; a share that does
        /// not answer in time raises <see cref="HeyexStoreTimeoutException"/>.</summary>
        internal static async Task<T> GuardAsync<T>(IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (operation == null) return default(T);
            return await GuardAsync(operation.AsTask(ct), timeout, ct, what).ConfigureAwait(false);
        }

        internal static async Task<T> GuardAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (task == null) return default(T);
            var delay = Task.Delay(timeout, ct);
            var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (completed == task) return await task.ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            throw new HeyexStoreTimeoutException(what, timeout);
        }

        /// <summary>The settings page's and the coordinator's stop: records who stopped it, then stops and
        /// waits for a pass in flight (see <see cref="StopAsync()"/>).</summary>
        public Task StopAsync(string source)
        {
            _ = RecordStageAsync("heyex-watch-stop", "source=" + (source ?? "(none)"));
            return StopAsync();
        }

        /// <summary>
        /// Loads, once per process, what earlier runs kept: the ledger and the saved scans (a file
        /// that no longer reads stops the pass rather than starting over and sending everything
        /// again), the upload sizes and the index (caches: they start empty when unreadable), and
        /// the baseline moment and the root they were applied to.
        /// </summary>
        private async Task EnsureStateLoadedAsync()
        {
            if (mStateLoaded)
                return;
            string ledgerText = await ReadLocalTextAsync(LedgerFileName);
            string savedText = await ReadLocalTextAsync(SavedScansFileName);
            string sizesText = await ReadLocalTextAsync(UploadSizesFileName);
            string indexText = await ReadLocalTextAsync(IndexFileName);

            HeyexLedger ledger = null;
            if (ledgerText != null && !HeyexLedger.TryDeserialize(ledgerText, out ledger))
                throw new System.IO.InvalidDataException("The HEYEX ledger could not be read.");
            HeyexSavedScans saved = null;
            if (savedText != null && !HeyexSavedScans.TryDeserialize(savedText, out saved))
                throw new System.IO.InvalidDataException("The HEYEX saved-scans list could not be read.");
            HeyexUploadSizes sizes;
            if (sizesText == null || !HeyexUploadSizes.TryDeserialize(sizesText, out sizes))
                sizes = new HeyexUploadSizes();
            HeyexIndex index;
            if (indexText == null || !HeyexIndex.TryDeserialize(indexText, out index))
                index = null;

            object value;
            long baseline = 0;
            if (App.mAppSettings.Values.TryGetValue(BaselineUtcSetting, out value) && value != null)
                long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out baseline);
            string appliedRoot = App.mAppSettings.Values.TryGetValue(AppliedRootSetting, out value) && value != null
                ? value.ToString()
                : null;

            lock (mStateLock)
            {
                mLedger = ledger ?? new HeyexLedger();
                mLedger.CurrentBuild = AppBuild;
                mSavedScans = saved ?? new HeyexSavedScans();
                mUploadSizes = sizes;
                if (index != null)
                    mIndex = index;
                if (!string.IsNullOrEmpty(appliedRoot))
                    mAppliedRootPath = appliedRoot;
                mStateLoaded = true;
            }
            if (baseline > 0)
                Volatile.Write(ref mBaselineUtcTicks, baseline);
        }

        /// <summary>A file of the app's local folder as text, or null when there is none.</summary>
        private static async Task<string> ReadLocalTextAsync(string fileName)
        {
            var item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(fileName);
            var file = item as StorageFile;
            return file == null ? null : await FileIO.ReadTextAsync(file);
        }
    }
}
