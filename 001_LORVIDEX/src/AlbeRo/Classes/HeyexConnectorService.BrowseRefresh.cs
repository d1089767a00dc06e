/*
 * Refreshes the HEYEX browse state against the resolved root folder and turns any failure into one
 * user-facing sentence, which is stored in mBrowseRefreshNote and returned in the outcome.
 * BrowseRefreshAsync runs the steps in order: load state, resolve the root, apply a changed root,
 * register the ledger's store kind, persist, refresh the index, then persist again if the index
 * changed. A helper gathers basic properties for the matching files in one shallow query. Another
 * writes a throttled watch request file into the agent-pairing folder. The ledger, saved scans and
 * upload sizes are replaced together under mStateLock when the store kind changes.
 */
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Heidelberg;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Failures inside the outer try do not throw; they leave a sentence in the outcome's Note
        /// instead. The force argument is overridden to true whenever the root path changed since
        /// it was last applied.
        /// </summary>
        public async Task<HeyexBrowseRefreshOutcome> BrowseRefreshAsync(bool force)
        {
            var outcome = new HeyexBrowseRefreshOutcome();
            // A null sentence means success, and it stays null unless a failure path sets it.
            string sentence = null;
            try
            {
                await EnsureStateLoadedAsync();
                RootResolution root = await ResolveRootAsync(CancellationToken.None);
                if (!root.Ok)
                {
                    sentence = root.FailureSentence;
                }
                else
                {
                    bool kindReset = false;
                    // The paths are compared case-insensitively, so "D:\Heyex" and "d:\heyex"
                    // count as the same root and nothing is reapplied. A different path is
                    // applied, forces a full index refresh, and sets kindReset so that state is
                    // persisted below even if the index reports no change.
                    if (!string.Equals(mAppliedRootPath, root.Layout.Granted.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        await ApplyRootAsync(root.Layout.Granted.Path);
                        force = true;
                        kindReset = true;
                        outcome.Changed = true;
                    }

                    // The store kind is registered here, at the one place every
                    // refresh path passes; registering it can itself reset the
                    // ledger.
                    await EnsureLedgerStoreKindAsync(root.Layout);
                    // The reset touched state that only a persist writes back;
                    // a reset that stayed in memory would be gone at the next
                    // first load.
                    if (kindReset)
                    {
                        await PersistStateIfDirtyAsync(true);
                    }

                    // The index is refreshed against the resolved root before it is read.
                    try
                    {
                        DbRefreshOutcome dbRefreshOutcome = await RefreshIndexAsync(root.Layout, force, ManualGeneration, CancellationToken.None);
                        if (!string.IsNullOrEmpty(dbRefreshOutcome.FailureSentence))
                        {
                            sentence = dbRefreshOutcome.FailureSentence;
                        }
                        if (dbRefreshOutcome.Changed)
                        {
                            outcome.Changed = true;
                        }
                        if (dbRefreshOutcome.Changed)
                        {
                            // The argument is true after a root change or for any store that is
                            // not an ImagePool. It is false only for an ImagePool refresh on an
                            // unchanged root.
                            await PersistStateIfDirtyAsync(kindReset || root.Layout.Kind != HeyexStoreKind.ImagePool);
                        }
                    }
                    catch (Exception dbError) when (dbError is UnauthorizedAccessException || dbError is System.IO.FileNotFoundException)
                    {
                        // Only access-denied and file-not-found errors from the index refresh land
                        // here. Other exceptions reach the outer catch and get the generic
                        // "Reading HEYEX again failed" sentence.
                        LogRootUnavailable(dbError);
                        // The root folder is itself unreadable.
                        // Say it where the user sits, not only in the stage log.
                        sentence = IsAccessDenied(dbError) ? AccessDeniedSentence : RootMissingSentence;
                    }
                }
            }
            catch (Exception error)
            {
                // The message goes through SafeDiagnosticText with a limit of 160 for the user
                // note and 200 for the stage log.
                sentence = "Reading HEYEX again failed: " + SafeDiagnosticText(error.Message, 160) + " (" + error.GetType().Name + ")";
                try
                {
                    await RecordStageAsync("heyex-browse-refresh",
                        "ok=false exception=" + error.GetType().Name + " message=" + SafeDiagnosticText(error.Message, 200));
                }
                catch
                {
                    // Diagnostics never mask the real failure.
                }
            }

            // The note is written even when it is null, so a successful refresh clears an earlier
            // failure note for readers on other threads.
            Volatile.Write(ref mBrowseRefreshNote, sentence);
            outcome.Note = sentence;
            if (outcome.Changed)
            {
                // Card counts are recomputed only when the root changed or the index reported a
                // change.
                RefreshCardCounts();
            }
            return outcome;
        }
        /// <summary>
        /// Builds a case-insensitive map from file name to basic properties. It covers only the
        /// files directly in the folder, because the query is shallow and skips the system indexer,
        /// and only those whose names match HeyexFolder.FileNamePattern.
        /// </summary>
        private static async Task<System.Collections.Generic.Dictionary<string, Windows.Storage.FileProperties.BasicProperties>> BulkFilePropertiesAsync(Windows.Storage.StorageFolder folder, CancellationToken ct)
        {
            var properties = new System.Collections.Generic.Dictionary<string, Windows.Storage.FileProperties.BasicProperties>(StringComparer.OrdinalIgnoreCase);
            // Access-denied, missing-folder, cancellation and timeout errors from the query
            // propagate to the caller. Any other query failure clears the map, so the caller gets
            // an empty map rather than a partial one.
            try
            {
                var query = new Windows.Storage.Search.QueryOptions(Windows.Storage.Search.CommonFileQuery.DefaultQuery, new string[0])
                {
                    FolderDepth = Windows.Storage.Search.FolderDepth.Shallow,
                    IndexerOption = Windows.Storage.Search.IndexerOption.DoNotUseIndexer
                };
                query.SetPropertyPrefetch(Windows.Storage.FileProperties.PropertyPrefetchOptions.BasicProperties, new string[0]);
                System.Collections.Generic.IReadOnlyList<Windows.Storage.StorageFile> files =
                    await GuardAsync(folder.CreateFileQueryWithOptions(query).GetFilesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "bulk file properties");
                foreach (Windows.Storage.StorageFile file in files)
                {
                    // Non-matching names are skipped before the per-file properties call is made.
                    if (!HeyexFolder.FileNamePattern.IsMatch(file.Name))
                    {
                        continue;
                    }
                    // A failure on one file drops only that entry. Cancellation and store timeouts
                    // still propagate and abort the whole scan.
                    try
                    {
                        Windows.Storage.FileProperties.BasicProperties fileProperties =
                            await GuardAsync(file.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "file properties " + file.Name);
                        if (fileProperties != null)
                        {
                            properties[file.Name] = fileProperties;
                        }
                    }
                    catch (Exception patchError) when (!(patchError is OperationCanceledException) && !(patchError is HeyexStoreTimeoutException))
                    {
                        // Single entry unreadable right now: it is left out of the map.
                    }
                }
            }
            catch (Exception queryError) when (!(queryError is UnauthorizedAccessException) && !(queryError is System.IO.FileNotFoundException)
                && !(queryError is OperationCanceledException) && !(queryError is HeyexStoreTimeoutException))
            {
                // The query failed for another storage reason: proceed without properties.
                properties.Clear();
            }
            return properties;
        }
        /// <summary>
        /// Maps the layout to "imagepool" or "heyex1" and compares it ordinally with the stored
        /// setting. A null layout or a matching kind changes nothing. On a mismatch, the ledger,
        /// saved scans and upload sizes are replaced and marked dirty, but only if a kind was
        /// stored before and the ledger had rows. A first registration just records the kind. For
        /// example, a stored "heyex1" with 12 rows, now seen as an ImagePool, resets all three,
        /// sets resetRows to 12, invalidates cloud presence and logs "heyex1 -&gt; imagepool".
        /// </summary>
        private async Task EnsureLedgerStoreKindAsync(HeyexRootLayout layout)
        {
            if (layout == null)
            {
                return;
            }
            string kind = layout.Kind == HeyexStoreKind.ImagePool ? "imagepool" : "heyex1";
            string storedKind = App.mAppSettings.Values.TryGetValue(LedgerStoreKindSetting, out object storedValue) && storedValue != null
                ? storedValue.ToString()
                : null;
            if (string.Equals(storedKind, kind, StringComparison.Ordinal))
            {
                return;
            }
            int resetRows = 0;
            lock (mStateLock)
            {
                if (storedKind != null && mLedger != null && mLedger.Count > 0)
                {
                    resetRows = mLedger.Count;
                    mLedger = new HeyexLedger();
                    mLedgerDirty = true;
                    mSavedScans = new HeyexSavedScans();
                    mSavedScansDirty = true;
                    mUploadSizes = new HeyexUploadSizes();
                    mUploadSizesDirty = true;
                }
            }
            // The setting is updated on every mismatch, whether or not a reset happened, so the
            // next call returns early.
            App.mAppSettings.Values[LedgerStoreKindSetting] = kind;
            if (resetRows <= 0)
            {
                return;
            }
            InvalidateAllCloudPresence();
            await RecordStageAsync("heyex-ledger-reset-store-kind",
                "The HEYEX folder is a different kind of store than the ledger was made for (" + (storedKind ?? "(none)") + " -> " + kind
                + "); the ledger starts over, the cloud check on the card is the truth. rows="
                + resetRows.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Writes heyex-pool-watch-request.json, replacing any earlier request, so the agent
        /// watches this root. A changed root always writes. The same root writes again only once
        /// mPoolWatchNextRequestUtcTicks has passed.
        /// </summary>
        private async Task RequestPoolWatchAsync(HeyexRootLayout layout, long nowUtcTicks)
        {
            string root = layout?.Granted?.Path;
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            bool rootChanged = !HeyexPoolWatchPath.SameRoot(root, mPoolWatchRequestedRoot);
            if (!rootChanged && nowUtcTicks < mPoolWatchNextRequestUtcTicks)
            {
                return;
            }
            // The next due time is set before the write, so concurrent refreshes on the same root
            // do not all write.
            mPoolWatchNextRequestUtcTicks = nowUtcTicks + HeyexPoolWatchChannel.RequestRefresh.Ticks;
            try
            {
                Windows.Storage.StorageFolder appRoot = await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(
                    App.aAppDataRootPath, Windows.Storage.CreationCollisionOption.OpenIfExists);
                Windows.Storage.StorageFolder pairing = await appRoot.CreateFolderAsync("agent-pairing", Windows.Storage.CreationCollisionOption.OpenIfExists);
                Windows.Storage.StorageFile request = await pairing.CreateFileAsync("heyex-pool-watch-request.json", Windows.Storage.CreationCollisionOption.ReplaceExisting);
                await Windows.Storage.FileIO.WriteTextAsync(request, HeyexPoolWatchChannel.BuildRequest(root, DateTimeOffset.UtcNow));
                // mPoolWatchRequestedRoot moves only after a successful write. After a failed
                // write on a new root, the next call still sees rootChanged and retries at once,
                // ignoring the one-minute delay.
                if (rootChanged)
                {
                    mPoolWatchRequestedRoot = root;
                    mPoolWatchCursor.Reset();
                    await RecordStageAsync("heyex-pool-watch-requested",
                        "Asked the agent to watch the ImagePool for new scans. root=" + SafeDiagnosticText(root, 160));
                }
            }
            catch (Exception error)
            {
                // After a failure, same-root requests are put off to one minute after now instead
                // of the usual refresh interval.
                mPoolWatchNextRequestUtcTicks = nowUtcTicks + TimeSpan.FromMinutes(1d).Ticks;
                await RecordThrottledStageAsync("heyex-pool-watch-request-failed",
                    "The request to the agent's folder watch could not be written. exceptionType=" + error.GetType().Name
                    + " hresult=0x" + error.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
