/*
 * Deletes a stored map's files from the stored-maps folder, and gives two helpers that wait on
 * folder work with a timeout. Each helper races the work against a delay. If the delay wins, it
 * observes any later fault from the abandoned work and throws either a cancellation exception or
 * KeratographFolderTimeoutException. Forgetting a map reports failures through
 * RecordThrottledStageAsync instead of throwing them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        private async Task ForgetStoredMapCoreAsync(KeratographConnectorService.PendingMap map)
        {
            // A map that was never stored has no files to remove.
            if (!map.Stored)
            {
                return;
            }

            try
            {
                StorageFolder folder = await StoredMapsFolderAsync(false).ConfigureAwait(false);
                if (folder != null)
                {
                    // TryGetItemAsync skips missing files, so a map with only some of these three
                    // files is still cleaned up.
                    foreach (string suffix in new string[] { ".meta", PictureStageSuffix, ".xml" })
                    {
                        if (await folder.TryGetItemAsync(map.Key + suffix) is StorageFile file)
                        {
                            await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        }
                    }
                }

                // This is reached even when the folder is null. If any delete throws, this is
                // skipped and Stored stays true.
                map.Stored = false;
            }
            catch (Exception ex)
            {
                await RecordThrottledStageAsync("keratograph-export-store-failed", "forget " + ex.GetType().Name).ConfigureAwait(false);
            }
        }

        private async Task<T> AwaitFolderOperationAsync<T>(IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            Task<T> task = operation.AsTask();
            // Task.Delay bound to ct ends as soon as ct is cancelled, so WhenAny returns on
            // cancellation as well as on timeout.
            Task completed = await Task.WhenAny(new Task[] { task, Task.Delay(timeout, ct) }).ConfigureAwait(false);
            if (completed == task)
            {
                return await task.ConfigureAwait(false);
            }

            try
            {
                operation.Cancel();
            }
            catch
            {
            }

            // This reads the abandoned task's exception so its later failure does not go
            // unobserved.
            task.ContinueWith(t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            // Cancellation takes precedence over the timeout exception.
            ct.ThrowIfCancellationRequested();
            throw new KeratographFolderTimeoutException(what, timeout);
        }

        private async Task<T> AwaitFolderTaskAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct, string what)
        {
            Task completed = await Task.WhenAny(new Task[] { task, Task.Delay(timeout, ct) }).ConfigureAwait(false);
            if (completed == task)
            {
                return await task.ConfigureAwait(false);
            }

            // Unlike the operation overload, this one cannot cancel the work, so the task keeps
            // running after the timeout.
            task.ContinueWith(t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            ct.ThrowIfCancellationRequested();
            throw new KeratographFolderTimeoutException(what, timeout);
        }
    }
}
