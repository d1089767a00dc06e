/*
 * Loads and saves the connector's per-sign-in state: the seen ledger, the handoff journal and the
 * size notes, each kept in the app's local folder under a name built from the scope key.
 * LoadDurableStateAsync does nothing when the scope is unchanged and a ledger is loaded. Otherwise
 * it flushes the previous scope's pending ledger, reads the three files with empty fallbacks, and
 * then replaces the in-memory fields. FlushLedgerIfDirtyAsync keeps the dirty flag set after a
 * failed write so a later pass retries. The two TaskWithTimeoutAsync overloads race work against a
 * delay and raise either cancellation or a timeout exception.
 */
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        private async Task LoadDurableStateAsync(LocalQueueOwnershipStamp scope)
        {
            string scopeKey = ScopeKeyOf(scope);
            // The comparison is ordinal, so keys that differ only in letter case count as a
            // different scope and cause a full reload.
            if (string.Equals(mStateScope, scopeKey, StringComparison.Ordinal) && mLedger != null)
            {
                return;
            }

            // This runs while mLedger and mStateScope still hold the previous scope, so unsaved
            // ledger changes are written before those fields are replaced below.
            await FlushLedgerIfDirtyAsync().ConfigureAwait(false);

            StorageFolder folder = ApplicationData.Current.LocalFolder;

            // Seen ledger: an unreadable one is renamed aside and a new one is started.
            string ledgerName = LedgerFilePrefix + scopeKey + ".tsv";
            StorageFile ledgerFile = await AdoptLegacyFileAsync(folder, ledgerName, LegacyLedgerFileName, "ledger", scope).ConfigureAwait(false);
            OptosLocalSeenLedger ledger = null;
            if (ledgerFile != null)
            {
                string ledgerText = await FileIO.ReadTextAsync(ledgerFile);
                // A failed parse nulls the ledger, and the file is renamed with a UTC tick stamp.
                // GenerateUniqueName keeps two resets within the same tick from colliding, and the
                // file's name no longer matches the ledger name.
                if (!OptosLocalSeenLedger.TryDeserialize(ledgerText, LedgerHeader, out ledger))
                {
                    ledger = null;
                    string invalidName = "cellchek-ledger.invalid-" + DateTimeOffset.UtcNow.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture) + ".tsv";
                    await ledgerFile.RenameAsync(invalidName, NameCollisionOption.GenerateUniqueName);
                    await RecordStageAsync("cellchek-ledger-reset", "The CellChek seen ledger was unreadable; it was kept aside and a new one started.");
                }
            }

            // Handoff journal: an unreadable one is ignored.
            string handoffName = HandoffFilePrefix + scopeKey + ".tsv";
            StorageFile handoffFile = await AdoptLegacyFileAsync(folder, handoffName, LegacyHandoffFileName, "journal", scope).ConfigureAwait(false);
            // Copying loaded entries into this case-insensitive dictionary merges keys that differ
            // only in case, and the last one read wins.
            Dictionary<string, DurableHandoffReservation> reservations = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            if (handoffFile != null)
            {
                string handoffText = await FileIO.ReadTextAsync(handoffFile);
                if (TryDeserializeHandoffReservations(handoffText, out Dictionary<string, DurableHandoffReservation> loaded))
                {
                    foreach (KeyValuePair<string, DurableHandoffReservation> pair in loaded)
                    {
                        reservations[pair.Key] = pair.Value;
                    }
                }
                else
                {
                    await RecordStageAsync("cellchek-journal-reset", "The CellChek handoff journal was unreadable; it was ignored.");
                }
            }

            // Sizes notes: an unreadable file starts empty and is marked dirty.
            CellChekSizeNotes sizeNotes = new CellChekSizeNotes();
            bool sizeNotesDirty = false;
            // Only the sizes file is guarded here, so an exception while reading the ledger or
            // journal propagates out of this method.
            try
            {
                StorageFile sizesFile = await folder.TryGetItemAsync(SizesFilePrefix + scopeKey + ".tsv") as StorageFile;
                if (sizesFile != null)
                {
                    string sizesText = await FileIO.ReadTextAsync(sizesFile);
                    if (CellChekSizeNotes.TryDeserialize(sizesText, out CellChekSizeNotes loadedNotes))
                    {
                        sizeNotes = loadedNotes;
                    }
                    else
                    {
                        sizeNotesDirty = true;
                        await RecordStageAsync("cellchek-sizes-reset", "The CellChek sizes file was unreadable and starts empty; earlier pictures found in the cloud count as not sized.");
                    }
                }
            }
            catch (Exception ex)
            {
                sizeNotes = new CellChekSizeNotes();
                sizeNotesDirty = true;
                await RecordStageAsync("cellchek-sizes-reset", "The CellChek sizes file could not be read and starts empty. exceptionType=" + ex.GetType().Name);
            }

            // The fields are assigned only after every file has been read, so an exception above
            // leaves the in-memory state unchanged.
            mLedger = ledger ?? new OptosLocalSeenLedger(LedgerHeader);
            mLedgerDirty = false;
            mSizeNotes = sizeNotes;
            mSizeNotesDirty = sizeNotesDirty;
            ResetMeasurementsLane();
            ForgetPictureShas();
            // The sent count is rebuilt from the loaded ledger. Interlocked publishes it for
            // readers on other threads.
            Interlocked.Exchange(ref mMeasurementsSentCount, CountSentMeasurements(mLedger));

            mHandoffReservations.Clear();
            foreach (KeyValuePair<string, DurableHandoffReservation> pair in reservations)
            {
                mHandoffReservations[pair.Key] = pair.Value;
            }

            // On the first load of a session, no snapshot message is shown and no queued manual
            // requests are failed. Only a change between scopes does that.
            bool hadPreviousScope = mStateScope != null;
            mStateScope = scopeKey;
            Volatile.Write(ref mLastDeviceName, null);
            DropSnapshot(hadPreviousScope ? "Reading CellChek's list for this sign-in…" : null);
            if (hadPreviousScope)
            {
                FailQueuedManualRequests("Not sent: the sign-in changed. Press the button again if this picture belongs here.");
            }
        }

        private async Task FlushLedgerIfDirtyAsync()
        {
            if (!mLedgerDirty || mLedger == null || mStateScope == null)
            {
                return;
            }

            try
            {
                // The flag is cleared before the write, so a change that sets it again during the
                // await stays pending. The catch sets it back so the next pass retries.
                mLedgerDirty = false;
                await WriteLedgerAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                mLedgerDirty = true;
                await RecordStageThrottledAsync(
                    "cellchek-ledger-write-failed",
                    "The CellChek seen ledger could not be written at the end of a pass; it is written again next pass. exceptionType=" + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            }
        }

        private static async Task<T> TaskWithTimeoutAsync<T>(Windows.Foundation.IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            Task<T> task = operation.AsTask();
            // The delay uses ct, so cancelling ends the delay early. ThrowIfCancellationRequested
            // then throws OperationCanceledException rather than the timeout exception. For
            // example, with a 10 s timeout, an operation that finishes in 3 s returns its result.
            Task finished = await Task.WhenAny(task, Task.Delay(timeout, ct)).ConfigureAwait(false);
            if (finished == task)
            {
                return await task.ConfigureAwait(false);
            }

            try
            {
                // Cancel is attempted as best effort, and any exception from it is ignored.
                operation.Cancel();
            }
            catch
            {
            }
            // Observe a late failure so it does not surface as unobserved.
            task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            ct.ThrowIfCancellationRequested();
            throw new CellChekFolderTimeoutException(what, timeout);
        }

        private static async Task<T> TaskWithTimeoutAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct, string what)
        {
            // Here there is no handle to cancel the task, so after a timeout it keeps running.
            // Only its fault is observed.
            Task finished = await Task.WhenAny(task, Task.Delay(timeout, ct)).ConfigureAwait(false);
            if (finished == task)
            {
                return await task.ConfigureAwait(false);
            }

            task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            ct.ThrowIfCancellationRequested();
            throw new CellChekFolderTimeoutException(what, timeout);
        }
    }
}
