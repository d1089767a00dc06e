using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Housekeeping of the image inbox (App.aImgInboxFolder), which holds both the files of images waiting on this computer
    /// and the copies of cloud images downloaded for display. Files of waiting images (unsaved or uploading) are never removed.
    /// </summary>
    public sealed class StorageCacheMgr
    {
        /// <summary>How long a downloaded copy is kept when caching is on (App.aCacheEnabled).</summary>
        private static readonly TimeSpan sCachedCopyRetention = TimeSpan.FromDays(30);

        private static readonly Lazy<StorageCacheMgr> sInstance = new Lazy<StorageCacheMgr>(() => new StorageCacheMgr());
        public static StorageCacheMgr Instance => sInstance.Value;

        private readonly System.Threading.SemaphoreSlim mGate = new System.Threading.SemaphoreSlim(1, 1);

        private StorageCacheMgr()
        {
        }

        /// <summary>With caching off, removes every downloaded copy (all inbox files no waiting image uses).</summary>
        public Task<int> ClearTotalCacheNoUnsaved()
        {
            return App.aCacheEnabled ? Task.FromResult(0) : RemoveCachedCopiesAsync(DateTimeOffset.MaxValue, "clear-total");
        }

        /// <summary>With caching on, removes the downloaded copies older than the retention.</summary>
        public Task<int> PruneCachedSavedImgsAsync(string reason)
        {
            return App.aCacheEnabled ? RemoveCachedCopiesAsync(DateTimeOffset.Now - sCachedCopyRetention, reason) : Task.FromResult(0);
        }

        private async Task<int> RemoveCachedCopiesAsync(DateTimeOffset createdBefore, string reason)
        {
            StorageFolder inbox = App.aImgInboxFolder;
            if (inbox == null)
            {
                return 0;
            }

            await mGate.WaitAsync().ConfigureAwait(false);
            try
            {
                HashSet<string> kept = await StorageMgr.Instance.GetLocalQueueFileNamesAsync().ConfigureAwait(false);
                int removed = 0;
                foreach (StorageFile file in await inbox.GetFilesAsync())
                {
                    if (kept.Contains(file.Name) || file.DateCreated >= createdBefore)
                    {
                        continue;
                    }
                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch (Exception)
                    {
                        // in use (shown right now) or already gone: the next pass tries again
                    }
                }
                if (removed > 0)
                {
                    await App.AppendSupportDiagnosticAsync("ImageCache", $"reason={reason} removed={removed}").ConfigureAwait(false);
                }
                return removed;
            }
            finally
            {
                mGate.Release();
            }
        }
    }
}
