using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Dialogs
{
    /// <summary>Listing the files a scan (or any capture folder) produced, page by page.</summary>
    public static class WIAHelper
    {
        private const uint PageSize = 100;

        /// <summary>
        /// Every file <paramref name="fetchPage"/> gives (start, count), leaving out the paths <paramref name="isExcluded"/>
        /// names; <paramref name="progress"/> hears the count so far. Stops early when <paramref name="cancel"/> is cancelled.
        /// </summary>
        public static async Task<List<StorageFile>> ListFilesAsync(
            Func<uint, uint, Task<IReadOnlyList<StorageFile>>> fetchPage,
            IProgress<int> progress,
            Func<string, bool> isExcluded,
            CancellationTokenSource cancel)
        {
            var files = new List<StorageFile>();
            uint start = 0;
            while (cancel == null || !cancel.IsCancellationRequested)
            {
                IReadOnlyList<StorageFile> page = await fetchPage(start, PageSize).ConfigureAwait(false);
                if (page == null || page.Count == 0)
                {
                    break;
                }
                foreach (StorageFile file in page)
                {
                    if (isExcluded == null || !isExcluded(file.Path))
                    {
                        files.Add(file);
                    }
                }
                progress?.Report(files.Count);
                if (page.Count < PageSize)
                {
                    break;
                }
                start += (uint)page.Count;
            }
            return files;
        }
    }
}
