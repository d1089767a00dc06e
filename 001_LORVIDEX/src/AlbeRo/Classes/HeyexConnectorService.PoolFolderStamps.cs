/*
 * Records each pool folder's last-modified time as UTC ticks by running a bounded set of workers
 * that take indexes from a shared counter, with a watchdog that abandons the whole scan when it
 * stalls or runs too long. The same partial class also holds the service's stop sequence, a capped
 * sweep of leftover staging files in the app's temporary folder, and a compare-and-swap wait for
 * the single poll slot held in mPollInFlight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        private static async Task StampPoolFolderAsync(StorageFolder folder, long[] stamps, int index, string relativeFolder, CancellationTokenSource stop, CancellationToken ct)
        {
            try
            {
                // A null property result is stored as 0, while a stat that fails for any other
                // reason is stored as -1, so callers can tell an unreadable folder from one with
                // no date.
                BasicProperties properties = await GuardAsync<BasicProperties>(folder.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, stop.Token, "pool stat " + relativeFolder + "\\" + folder.Name);
                stamps[index] = properties == null ? 0L : properties.DateModified.UtcDateTime.Ticks;
            }
            catch (HeyexStoreTimeoutException)
            {
                // Cancelling the shared source stops every sibling worker from taking more folders
                // once a single stat has timed out.
                stop.Cancel();
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation caused by the shared stop is not this folder's failure, so its
                // stamp is left unchanged here and keeps the -1 preset by the caller.
                if (!stop.IsCancellationRequested)
                {
                    stamps[index] = -1L;
                }
            }
            catch (Exception)
            {
                stamps[index] = -1L;
            }
        }

        private static async Task StampPoolFoldersAsync(IReadOnlyList<StorageFolder> folders, long[] stamps, string relativeFolder, long[] statMs, CancellationToken ct)
        {
            for (int i = 0; i < stamps.Length; i++)
            {
                // Presetting every slot to -1 means any folder that is never reached, for example
                // after an abort, already reads as unknown.
                stamps[i] = -1L;
            }

            CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            PoolStatProgress progress = new PoolStatProgress();
            bool joined = false;
            try
            {
                // Increment returns the new value, so starting at -1 makes the first index taken
                // 0, then 1, 2 and so on, with no index handed out twice.
                int next = -1;
                // With no folders the array is empty, WhenAll is already complete, and the loop
                // below is skipped.
                Task[] workers = new Task[Math.Min(PoolStatParallelism, folders.Count)];
                for (int w = 0; w < workers.Length; w++)
                {
                    workers[w] = StampPoolWorkerAsync(folders, stamps, relativeFolder, stop, ct, () => Interlocked.Increment(ref next), statMs, progress);
                }
                Task all = Task.WhenAll(workers);

                Stopwatch phase = Stopwatch.StartNew();
                while (!all.IsCompleted)
                {
                    int completedBefore = Volatile.Read(ref progress.Completed);
                    using (CancellationTokenSource delayStop = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Each round waits at most StoreLookupTimeout. When the workers finish
                        // first, delayStop cancels the pending delay so its timer does not linger.
                        if (await Task.WhenAny(all, Task.Delay(HeyexSettlePolicy.StoreLookupTimeout, delayStop.Token)) == all)
                        {
                            delayStop.Cancel();
                        }
                    }

                    if (all.IsCompleted)
                    {
                        break;
                    }

                    if (ct.IsCancellationRequested)
                    {
                        // The abandoned workers may still fault later, and this continuation reads
                        // their exception so it is observed.
                        all.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                        ct.ThrowIfCancellationRequested();
                    }

                    // The scan is aborted if no folder finished during the last window, or if the
                    // whole phase has reached StatPhaseCeiling, even while it is still making
                    // progress.
                    if (Volatile.Read(ref progress.Completed) == completedBefore || !(phase.Elapsed < HeyexPoolDirectStatPolicy.StatPhaseCeiling))
                    {
                        stop.Cancel();
                        all.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                        throw new HeyexStoreTimeoutException("pool stat " + relativeFolder, HeyexSettlePolicy.StoreLookupTimeout);
                    }
                }

                // The stop source is disposed only after the workers have been joined, because
                // abandoned workers may still read its token.
                joined = true;
                await all;
            }
            finally
            {
                if (joined)
                {
                    stop.Dispose();
                }
            }

            ct.ThrowIfCancellationRequested();
        }

        private static async Task StampPoolWorkerAsync(IReadOnlyList<StorageFolder> folders, long[] stamps, string relativeFolder, CancellationTokenSource stop, CancellationToken ct, Func<int> takeNext, long[] statMs, PoolStatProgress progress)
        {
            int index;
            while (!stop.IsCancellationRequested && (index = takeNext()) < folders.Count)
            {
                Stopwatch watch = statMs != null ? Stopwatch.StartNew() : null;
                try
                {
                    await StampPoolFolderAsync(folders[index], stamps, index, relativeFolder, stop, ct);
                }
                finally
                {
                    // Counting in finally makes a failed stat still count as progress for the
                    // watchdog, which stalls only when nothing finishes.
                    Interlocked.Increment(ref progress.Completed);
                }

                if (watch != null)
                {
                    // A timing is recorded only when the stat returns normally; if it throws, the
                    // slot in statMs is left as it was.
                    statMs[index] = watch.ElapsedMilliseconds;
                }
            }
        }

        public async Task StopAsync()
        {
            StopCore("stopped");

            // Waits for an in-flight poll to clear for at most 200 × 50 ms, about 10 seconds, and
            // then persists the state regardless.
            for (int i = 0; i < 200 && Volatile.Read(ref mPollInFlight) != 0; i++)
            {
                await Task.Delay(50);
            }

            try
            {
                await PersistStateIfDirtyAsync(true);
            }
            catch
            {
            }
        }

        private static async Task SweepStagingLeftoversAsync()
        {
            try
            {
                IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (StorageFile file in files)
                {
                    // At most 100 files are deleted per run. Files that fail to delete do not
                    // count toward this limit.
                    if (removed >= 100)
                    {
                        break;
                    }

                    if (!sStaging.IsLeftover(file.Name))
                    {
                        continue;
                    }

                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch
                    {
                    }
                }

                if (removed > 0)
                {
                    await RecordStageAsync("heyex-stage-swept", "Leftover staging files of an earlier run removed. count=" + removed.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
        }

        private async Task<bool> WaitForPollSlotAsync()
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The slot is taken only by swapping 0 to 1, and a true result means this caller now
            // holds it. The budget is checked before each 200 ms delay, so the wait can exceed
            // ManualWaitBudget by up to one delay.
            while (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
            {
                if (waited.Elapsed > ManualWaitBudget)
                {
                    return false;
                }

                await Task.Delay(200);
            }

            return true;
        }
    }
}
