/*
 * Sends queued manual requests to DradeZa and finds the CellChek folders they draw on.
 * SendQueuedManualRequestsAsync takes a small batch of queued requests under mManualLock and marks
 * them Working. It then sends each one outside the lock and turns the send outcome into a final
 * state and a user-facing sentence through FinishManual. ReadLayoutAsync reads Path.dat and EC.dat
 * to find the database and image folder, and it records a failure reason instead of throwing.
 * FindReportFolderAsync passes each folder lookup, hits and misses alike, to the folders object to
 * remember. ReleaseHandoffReservationAsync removes a reservation and writes the journal again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Garvilia;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// The snapshot is touched and the journal rewritten only when the name really was
        /// reserved; an unknown name returns at once and writes nothing.
        /// </summary>
        private async Task ReleaseHandoffReservationAsync(string displayName)
        {
            if (!mHandoffReservations.Remove(displayName))
            {
                return;
            }
            TouchSnapshot();
            await WriteHandoffJournalAsync().ConfigureAwait(continueOnCapturedContext: false);
        }

        private static async Task<StorageFolder> FindReportFolderAsync(CellChekReportFolders folders, string name, CancellationToken ct)
        {
            if (folders.TryGet(name, out StorageFolder cached))
            {
                return cached;
            }
            StorageFolder storageFolder;
            if (folders.DataFolder == null)
            {
                storageFolder = null;
            }
            else
            {
                // The lookup runs under GuardAsync with FolderLookupTimeout and the caller's
                // token. An item that exists but is a file becomes null through the as cast.
                IStorageItem item = await GuardAsync(folders.DataFolder.TryGetItemAsync(name), FolderLookupTimeout, ct, "report folder lookup").ConfigureAwait(continueOnCapturedContext: false);
                storageFolder = item as StorageFolder;
            }
            // The result is passed to Remember even when it is null, whether the data folder is
            // absent or the item is missing.
            folders.Remember(name, storageFolder);
            return storageFolder;
        }

        private static async Task<CellChekLayout> ReadLayoutAsync(StorageFolder root)
        {
            CellChekLayout layout = new CellChekLayout();
            try
            {
                string pathText = await ReadSmallTextAsync(root, "Path.dat").ConfigureAwait(continueOnCapturedContext: false);
                string ecText = await ReadSmallTextAsync(root, "EC.dat").ConfigureAwait(continueOnCapturedContext: false);
                // Parse gets both file texts plus the root path, and the database and data folder
                // names come from the install it returns.
                CellChekInstall install = CellChekInstall.Parse(root.Path, pathText, ecText);
                layout.Install = install;
                layout.Database = await root.TryGetItemAsync(install.DatabaseFileName) as StorageFile;
                StorageFolder dataFolder = await root.TryGetItemAsync(install.DataFolderName) as StorageFolder;
                layout.DataFolder = dataFolder;
                layout.ImageFolder = dataFolder == null ? null : await dataFolder.TryGetItemAsync("Image") as StorageFolder;
                // A layout with no database or no Image folder is marked as failed, but Install
                // and DataFolder stay set so Detail can name what was looked for.
                if (layout.Database == null || layout.ImageFolder == null)
                {
                    layout.Failure = "not a cellchek folder";
                    layout.Detail = "database=" + (layout.Database != null) + " imageFolder=" + (layout.ImageFolder != null) + " databaseName=" + install.DatabaseFileName + " dataFolder=" + install.DataFolderName;
                }
            }
            catch (Exception ex)
            {
                // -2147024891 is the HRESULT 0x80070005 (access denied). Every other exception,
                // parse errors included, is reported as "folder missing".
                bool accessDenied = ex is UnauthorizedAccessException || ex.HResult == -2147024891;
                layout.Failure = (accessDenied ? "access denied" : "folder missing");
                layout.Detail = "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
            }
            return layout;
        }

        private async Task<int> SendQueuedManualRequestsAsync(int attemptsLeft, CellChekPassContext pass, IReadOnlyDictionary<string, CellChekExamEye> examIndex)
        {
            List<ManualRequest> batch;
            lock (mManualLock)
            {
                // Expired requests are dropped before the batch is picked, so they are never
                // marked Working.
                ExpireManualRequestsLocked(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                // The batch takes the oldest queued requests first, by QueuedUtcTicks, and at most
                // three. For example, attemptsLeft 5 takes 3, attemptsLeft 2 takes 2, and zero or
                // a negative value takes none.
                batch = mManualRequests.Values.Where((ManualRequest request) => request.State == CellChekManualSendState.Queued).OrderBy((ManualRequest request) => request.QueuedUtcTicks).Take(Math.Min(3, Math.Max(0, attemptsLeft)))
                    .ToList();
                foreach (ManualRequest item in batch)
                {
                    item.State = CellChekManualSendState.Working;
                    item.Text = "Being sent now";
                    item.UpdatedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    // The version goes up once per request whose state changed, so readers can see
                    // that the list moved.
                    mManualVersion++;
                }
            }
            int tried = 0;
            for (int index = 0; index < batch.Count; index++)
            {
                ManualRequest request = batch[index];
                // The stop check runs before every send. When the run is no longer active or the
                // token is cancelled, the current and all later requests are failed and only the
                // sends so far are counted.
                if (!IsRunActive(pass.Generation) || pass.Ct.IsCancellationRequested)
                {
                    FailManualRest(batch, index, StoppedFirstSentence);
                    return tried;
                }
                CellChekWork work = ManualWorkFor(request, pass, examIndex);
                if (work == null)
                {
                    // A request with no work is skipped without FinishManual being called here,
                    // and it does not count toward tried.
                    continue;
                }
                if (IsReservedInCurrentScope(request.Key))
                {
                    FinishManual(request, CellChekManualSendState.Failed, "Not sent: an earlier copy is still waiting to be saved. Press the button again once the line says Sent.");
                    continue;
                }
                // Only Now mode checks the ledger; Again mode sends even an item that is already
                // ledgered.
                if (request.Mode == CellChekSendMode.Now && IsLedgered(request.Key))
                {
                    FinishManual(request, CellChekManualSendState.Done, "Already sent");
                    continue;
                }
                ClearNoteForManualTry(request.Key);
                // tried counts only requests that reach TrySendWorkAsync, not ones that are
                // finished early.
                tried++;
                SendOutcome outcome;
                try
                {
                    outcome = await TrySendWorkAsync(work, pass, request.Mode).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the current and remaining requests are failed first, so none
                    // stays stuck in Working, and then the exception is rethrown.
                    FailManualRest(batch, index, StoppedFirstSentence);
                    throw;
                }
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                await RecordStageAsync("cellchek-manual-send", request.LogText + " mode=" + ((request.Mode == CellChekSendMode.Again) ? "again" : "now") + " outcome=" + outcome).ConfigureAwait(continueOnCapturedContext: false);
                switch (outcome)
                {
                case SendOutcome.HandedOver:
                    FinishManual(request, CellChekManualSendState.Done, (request.Mode == CellChekSendMode.Again) ? "Sent again: a second copy shows in DradeZa after the save" : "Sent: it shows in DradeZa after the save");
                    break;
                case SendOutcome.AlreadyWaiting:
                    FinishManual(request, CellChekManualSendState.Done, "Already waiting to be saved in DradeZa, so not copied again");
                    break;
                case SendOutcome.AlreadyInCloud:
                {
                    int? copyOf = CopyOfExamForKey(request.Key);
                    bool isReport = request.Key != null && request.Key.StartsWith(ReportKeyPrefix, StringComparison.Ordinal);
                    // With copyOf 12 and a key that starts with ReportKeyPrefix, the text reads
                    // "Same exam as exam 12 (CellChek saved this exam twice)…"; without a copy
                    // number it reads "Already in DradeZa".
                    FinishManual(request, CellChekManualSendState.Done, copyOf.HasValue ? ((isReport ? "Same exam as exam " : "Same picture as exam ") + copyOf.Value.ToString(CultureInfo.InvariantCulture) + " (CellChek saved this exam twice): it went once. Send again makes a second copy.") : "Already in DradeZa, so not sent again");
                    break;
                }
                case SendOutcome.NotYet:
                    FinishManual(request, CellChekManualSendState.Failed, NoteSentence(request.Key) ?? "Not sent yet: CellChek may still be writing, or sign-in or Autosave changed. Press the button again in a minute.");
                    break;
                case SendOutcome.Skipped:
                    // The text falls back in order: the copy-wait sentence, then the note
                    // sentence, then "Already sent" for a ledgered request not in Again mode, then
                    // the generic advice.
                    FinishManual(request, CellChekManualSendState.Failed, CopyWaitSentence(request.Key) ?? NoteSentence(request.Key) ?? ((IsLedgered(request.Key) && request.Mode != CellChekSendMode.Again) ? "Already sent" : "Not sent. Press Refresh list and look at the line."));
                    break;
                default:
                    // Any other outcome fails this request, puts every later request in the batch
                    // back to Queued, and returns -1, which tells the caller the hand-over failed
                    // rather than giving a count.
                    FinishManual(request, CellChekManualSendState.Failed, NoteSentence(request.Key) ?? "Not sent: the hand-over failed. The line above says why; press the button again in a minute.");
                    foreach (ManualRequest rest in batch.Skip(index + 1))
                    {
                        FinishManual(rest, CellChekManualSendState.Queued, "Waiting for its turn (after today's pictures)");
                    }
                    return -1;
                }
            }
            // After a full pass the result is between 0 and the batch size, which is at most 3.
            return tried;
        }
    }
}
