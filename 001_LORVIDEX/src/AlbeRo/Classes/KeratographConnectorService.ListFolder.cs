/*
 * Lists a folder's files either through a date-modified-descending query or through a plain
 * GetFilesAsync call, choosing the path from a per-folder FolderListing that this method both
 * reads and updates on every call. Because that state carries counters and flags from one call to
 * the next, each folder needs its own FolderListing, reused across calls. Every folder operation
 * is awaited through GuardAsync with a timeout and the cancellation token. The predicate is
 * applied only after the files are listed, and Mode and LastSorted record which path produced the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Lists a folder, newest written first where the share allows it,
        /// then filtered by the passed predicate. A share that cannot answer
        /// the sorted query falls back to a plain listing - remembered per
        /// folder, with the sorted query retried after a run of plain ones.
        /// </summary>
        private static async Task<List<StorageFile>> ListFolderAsync(
            StorageFolder folder, Func<StorageFile, bool> wanted,
            FolderListing listing, string[] fileTypes,
            CancellationToken ct, string what)
        {
            Exception sortFailure = null;
            bool retryTimedOut = false;
            // TryPlainNext is read once and cleared, so an earlier timeout forces exactly one
            // plain listing.
            bool tryPlain = listing.TryPlainNext;
            listing.TryPlainNext = false;
            bool retrying = false;
            if (!listing.NewestFirst)
            {
                // While sorting is off, plain listings are counted; at SortedRetryAfter the sort
                // is re-enabled with SortedFailures preset to 1, so a single further failure
                // reaches 2 and switches it off again.
                if (++listing.ByNameListings >= SortedRetryAfter)
                {
                    listing.NewestFirst = true;
                    // Clearing Checked makes the retried sort repeat the support check.
                    listing.Checked = false;
                    listing.ByNameListings = 0;
                    listing.SortedFailures = 1;
                    retrying = true;
                }
            }
            // A retried sort waits ShortStatTimeout rather than FolderLookupTimeout.
            TimeSpan timeout = retrying ? ShortStatTimeout : FolderLookupTimeout;

            if (listing.NewestFirst && !tryPlain)
            {
                // Passive staging outranks every other path: whatever goes wrong in
                // the sorted one falls through to the plain listing below. The
                // cancellation must propagate, so it is not swallowed.
                try
                {
                    QueryOptions options = new QueryOptions(
                        CommonFileQuery.DefaultQuery, fileTypes);
                    options.FolderDepth = FolderDepth.Shallow;
                    // The query reads the folder itself rather than the system index.
                    options.IndexerOption = IndexerOption.DoNotUseIndexer;
                    options.SortOrder.Clear();
                    options.SortOrder.Add(new SortEntry { PropertyName = "System.DateModified", AscendingOrder = false });

                    IReadOnlyList<StorageFile> result;
                    try
                    {
                        // Checked caches a passed support check, so later sorted listings skip it.
                        if (!listing.Checked)
                        {
                            bool supported = await GuardAsync(Task.Run(
                                () => folder.AreQueryOptionsSupported(options)),
                                timeout, ct, what + " query check").ConfigureAwait(false);
                            if (!supported)
                            {
                                // This is caught by the outer handler, and the call falls through
                                // to the plain listing.
                                throw new NotSupportedException(
                                    "The folder cannot be listed newest written first.");
                            }
                            listing.Checked = true;
                        }

                        result =
                            await GuardAsync(folder.CreateFileQueryWithOptions(options).GetFilesAsync(),
                            timeout, ct, what + " listing").ConfigureAwait(false);
                    }
                    catch (KeratographFolderTimeoutException)
                    {
                        // A first timeout makes the next listing a plain one; a
                        // timeout on the retried sort counts as its failure.
                        if (!retrying)
                        {
                            // A timeout that is not a retry escapes to the caller, since the outer
                            // filter excludes it, and TryPlainNext makes the next call list
                            // plainly.
                            listing.TryPlainNext = true;
                            throw;
                        }
                        // A timeout on a retry is turned into a TimeoutException below, which the
                        // outer handler catches, so this same call falls back to the plain
                        // listing.
                        result = null;
                        retryTimedOut = true;
                    }

                    if (result == null)
                    {
                        throw new TimeoutException("The retried sorted listing timed out.");
                    }
                    // Success clears the failure count, so only consecutive failures disable
                    // sorting.
                    listing.SortedFailures = 0;
                    listing.LastSorted = true;
                    listing.Mode = "newest-written";
                    return result.Where(wanted).ToList();
                }
                catch (Exception e) when (!(e is OperationCanceledException)
                    && !(e is KeratographFolderTimeoutException))
                {
                    sortFailure = e;
                }
            }

            IReadOnlyList<StorageFile> all =
                await GuardAsync(folder.GetFilesAsync(), FolderLookupTimeout, ct, what + " listing").ConfigureAwait(false);
            // The failure count rises when the sort threw, when this call was forced plain, or
            // when the retry timed out. For example, the first failure takes the count from 0 to 1
            // and the second from 1 to 2.
            if (sortFailure != null | tryPlain | retryTimedOut)
            {
                listing.SortedFailures++;
            }
            // At two failures sorting is turned off, and the plain-listing counter restarts toward
            // the next retry.
            if (listing.NewestFirst && listing.SortedFailures >= 2)
            {
                listing.NewestFirst = false;
                listing.ByNameListings = 0;
            }
            // ByNameTold keeps the stage record to once per FolderListing, because nothing here
            // resets it. The reason is reported as a timeout whenever no exception was caught in
            // this call.
            if (!listing.NewestFirst && !listing.ByNameTold)
            {
                listing.ByNameTold = true;
                await RecordStageAsync("keratograph-list-by-name",
                    "The Keratograph's " + what + " cannot be listed newest written first; it is"
                    + " listed by name, the newest created kept. "
                    + (sortFailure != null
                        ? "exceptionType=" + sortFailure.GetType().Name
                            + " hresult=0x" + sortFailure.HResult.ToString("X8", CultureInfo.InvariantCulture)
                        : "reason=timeout")).ConfigureAwait(false);
            }
            // The result was not sorted, so callers reading LastSorted must not assume
            // newest-first order.
            listing.LastSorted = false;
            listing.Mode = "by-name";
            return all.Where(wanted).ToList();
        }
    }
}
