/*
 * Loads the per-scope EyeSuite state from local storage and finds the own-folder copy of a
 * printout. LoadScopeStateAsync reads four TSV files named by a prefix plus the scope key into
 * locals. Only after every read does it overwrite the shared fields, clear the device name and
 * drop the snapshot. On a real scope change it also fails queued manual requests.
 * TryResolveOwnPrintoutCandidateAsync tries each candidate file name in order and returns a result
 * for the first file that exists: found, unusable, failed, timed out or no file.
 */
using CSJ2K;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosLocal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Loads the seen ledger, printout source notes, handoff journal and size notes of the given
        /// scope from local storage. Nothing is loaded when the scope is already current. An unreadable
        /// ledger is renamed aside and a new one is started; other unreadable files start empty.
        /// </summary>
        private async Task LoadScopeStateAsync(LocalQueueOwnershipStamp scope)
        {
            // The mLedger check makes the first call load state even before any scope has been
            // recorded.
            var scopeKey = ScopeKeyOf(scope);
            if (string.Equals(this.mStateScope, scopeKey, StringComparison.Ordinal) && this.mLedger != null)
            {
                return;
            }
            // This runs while mLedger and mStateScope still hold the old scope, before they are
            // replaced below.
            await this.FlushLedgerAsync().ConfigureAwait(false);
            var folder = ApplicationData.Current.LocalFolder;

            var ledgerFile = await folder.TryGetItemAsync($"{LedgerFilePrefix}{scopeKey}.tsv") as StorageFile;
            OptosLocalSeenLedger ledger = null;
            if (ledgerFile != null)
            {
                if (!EyeSuiteLedger.TryDeserialize(await FileIO.ReadTextAsync(ledgerFile), out ledger))
                {
                    ledger = null;
                    // Renaming frees the ledger name so the new ledger can take it. The tick stamp
                    // plus GenerateUniqueName keeps repeated resets from colliding. A null ledger
                    // becomes a new one further down.
                    await ledgerFile.RenameAsync(
                        "eyesuite-ledger.invalid-" + DateTimeOffset.UtcNow.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture) + ".tsv",
                        NameCollisionOption.GenerateUniqueName);
                    await RecordStageAsync("eyesuite-ledger-reset",
                        "The EyeSuite seen ledger was unreadable; it was kept aside and a new one started.");
                }
            }

            // Keys are compared without case here; on a good read the deserialized dictionaries
            // replace these. An unreadable sources file is left in place, and the tables start
            // empty.
            var ownPrintouts = new Dictionary<string, EyeSuitePrintoutSource>(StringComparer.OrdinalIgnoreCase);
            var recreatedBecause = new Dictionary<string, EyeSuiteOwnHoldReason>(StringComparer.OrdinalIgnoreCase);
            var sourcesFile = await folder.TryGetItemAsync($"{SourcesFilePrefix}{scopeKey}.tsv") as StorageFile;
            if (sourcesFile != null)
            {
                if (EyeSuiteOwnPrintouts.TryDeserializeSources(await FileIO.ReadTextAsync(sourcesFile), out var readSources, out var readReasons))
                {
                    ownPrintouts = readSources;
                    recreatedBecause = readReasons;
                }
                else
                {
                    await RecordStageAsync("eyesuite-sources-reset",
                        "The EyeSuite printout-source notes were unreadable; the table shows the source of new sends only.");
                }
            }

            var reservations = new Dictionary<string, EyeSuiteHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            var handoffFile = await folder.TryGetItemAsync($"{HandoffFilePrefix}{scopeKey}.tsv") as StorageFile;
            if (handoffFile != null)
            {
                if (EyeSuiteHandoffJournal.TryDeserialize(await FileIO.ReadTextAsync(handoffFile), out var readReservations))
                {
                    // Copying puts the entries under a case-insensitive comparer. Two keys that
                    // differ only in case end as one entry, and the later one wins.
                    foreach (var entry in readReservations)
                    {
                        reservations[entry.Key] = entry.Value;
                    }
                }
                else
                {
                    await RecordStageAsync("eyesuite-journal-reset",
                        "The EyeSuite handoff journal was unreadable; it was ignored.");
                }
            }

            var sizeNotes = new EyeSuiteSizeNotes();
            var sizeNotesDirty = false;
            // Only the sizes read is wrapped. A read failure on the ledger, sources or journal
            // file propagates before any field is changed.
            try
            {
                var sizesFile = await folder.TryGetItemAsync($"{SizesFilePrefix}{scopeKey}.tsv") as StorageFile;
                if (sizesFile != null)
                {
                    if (EyeSuiteSizeNotes.TryDeserialize(await FileIO.ReadTextAsync(sizesFile), out var readSizeNotes))
                    {
                        sizeNotes = readSizeNotes;
                    }
                    else
                    {
                        // The notes in memory are flagged dirty because they no longer match the
                        // unreadable file on disk.
                        sizeNotesDirty = true;
                        await RecordStageAsync("eyesuite-sizes-reset",
                            "The EyeSuite sizes file was unreadable and starts empty; earlier sends count as not sized.");
                    }
                }
            }
            catch (Exception exception)
            {
                // A sizes file that cannot be read is treated as empty.
                sizeNotes = new EyeSuiteSizeNotes();
                sizeNotesDirty = true;
                await RecordStageAsync("eyesuite-sizes-reset",
                    $"The EyeSuite sizes file could not be read and starts empty. exceptionType={exception.GetType().Name}");
            }

            // A freshly created ledger is marked not dirty, just like a loaded one.
            this.mLedger = ledger ?? EyeSuiteLedger.NewLedger();
            this.mLedgerDirty = false;
            this.mSizeNotes = sizeNotes;
            this.mSizeNotesDirty = sizeNotesDirty;
            // The existing dictionaries are cleared and refilled rather than replaced, so the
            // field references stay the same.
            this.mSources.Clear();
            foreach (var entry in ownPrintouts)
            {
                this.mSources[entry.Key] = entry.Value;
            }
            this.mRecreatedBecause.Clear();
            foreach (var entry in recreatedBecause)
            {
                this.mRecreatedBecause[entry.Key] = entry.Value;
            }
            this.mHandoffReservations.Clear();
            foreach (var entry in reservations)
            {
                this.mHandoffReservations[entry.Key] = entry.Value;
            }

            // mStateScope is null only before the first load. The first load therefore drops the
            // snapshot with no message and fails no queued requests; a later switch to another
            // scope does both.
            var scopeChanged = this.mStateScope != null;
            this.mStateScope = scopeKey;
            // No device is recognized for this scope yet.
            Volatile.Write(ref this.mLastDeviceName, null);
            this.DropSnapshot(scopeChanged ? "Reading EyeSuite's list for this sign-in…" : null);
            if (scopeChanged)
            {
                this.FailQueuedManualRequests("Not sent: the sign-in changed. Press the button again if this printout belongs here.");
            }
        }

        /// <summary>
        /// Looks up each candidate file name of the printout in the own folder. The file's size is
        /// read first; the bytes are read only when that size is usable, and the read is checked
        /// against that size because the file may change between the two steps.
        /// </summary>
        private async Task<OwnLookupResult> TryResolveOwnPrintoutCandidateAsync(EyeSuitePassContext pass, EyeSuitePrintoutUnit unit)
        {
            // Without a healthy own folder nothing is touched on disk and the result is NoFile.
            if (pass.OwnFolder == null || pass.OwnFolderState != EyeSuiteOwnFolderState.Healthy)
            {
                return new OwnLookupResult { Lookup = EyeSuiteOwnLookup.NoFile };
            }
            // A name with no file moves on to the next name. Any existing file ends the loop with
            // a result, so later candidates are never tried.
            foreach (var candidateName in EyeSuiteOwnPrintouts.CandidateFileNames(unit))
            {
                // reasonStage names the step in progress, so the catch blocks can report where the
                // failure happened.
                var reasonStage = "printout lookup";
                try
                {
                    var item = await GuardAsync(pass.OwnFolder.TryGetItemAsync(candidateName), FolderLookupTimeout, pass.Ct, reasonStage).ConfigureAwait(false);
                    if (!(item is StorageFile candidate))
                    {
                        continue;
                    }
                    reasonStage = "printout stat";
                    var statProperties = await GuardAsync(candidate.GetBasicPropertiesAsync(), FolderLookupTimeout, pass.Ct, reasonStage).ConfigureAwait(false);
                    // The size is read before the bytes so that an empty or oversized file is
                    // rejected without being read.
                    var candidateSize = CheckedSize(statProperties.Size);
                    if (!EyeSuiteOwnPrintouts.IsUsableSize(candidateSize))
                    {
                        // Empty or oversized: never read or matched as the own file.
                        return new OwnLookupResult { Lookup = EyeSuiteOwnLookup.NotUsable, FileName = candidateName, Size = candidateSize };
                    }
                    reasonStage = "printout read";
                    var buffer = await GuardAsync(FileIO.ReadBufferAsync(candidate), FolderLookupTimeout, pass.Ct, reasonStage).ConfigureAwait(false);
                    CryptographicBuffer.CopyToByteArray(buffer, out var candidateBytes);
                    // Example: the stat reports 1000 bytes but the read returns 1200; the lengths
                    // differ, so the result is ReadFailed with detail size-changed.
                    if (candidateBytes == null || candidateBytes.Length != candidateSize)
                    {
                        // The size changed mid-read: do not admit mixed bytes.
                        return new OwnLookupResult { Lookup = EyeSuiteOwnLookup.ReadFailed, FileName = candidateName, Size = candidateSize, Detail = "size-changed" };
                    }
                    if (!EyeSuiteOwnPrintouts.IsUsablePdf(candidateBytes))
                    {
                        // Right size, but not a usable PDF: not treated as ours.
                        return new OwnLookupResult { Lookup = EyeSuiteOwnLookup.NotUsable, FileName = candidateName, Size = candidateSize };
                    }
                    // The manifest field is read once into a local, so the lookup and the check
                    // use the same manifest.
                    var manifest = this.mOwnManifest;
                    // A missing manifest or row only leaves ManifestAgrees false. The file is
                    // still returned as Found with its bytes.
                    var manifestAgrees = manifest != null
                        && manifest.TryGetValue(candidateName, out var manifestRow)
                        && EyeSuiteOwnPrintouts.Agrees(manifestRow, unit, candidateSize);
                    return new OwnLookupResult
                    {
                        Lookup = EyeSuiteOwnLookup.Found,
                        FileName = candidateName,
                        Bytes = candidateBytes,
                        Size = candidateSize,
                        ManifestAgrees = manifestAgrees,
                        FolderPath = pass.OwnFolder.Path
                    };
                }
                catch (OperationCanceledException) when (pass.Ct.IsCancellationRequested)
                {
                    // Only cancellation of the pass's own token is rethrown. Any other
                    // OperationCanceledException falls to the general catch and becomes
                    // ReadFailed.
                    throw;
                }
                catch (EyeSuiteFolderTimeoutException)
                {
                    // A timeout reports the stage that timed out, and the remaining candidate
                    // names are not tried.
                    return new OwnLookupResult { Lookup = EyeSuiteOwnLookup.TimedOut, FileName = candidateName, Detail = reasonStage };
                }
                catch (Exception exception)
                {
                    // Stat and read failures do not reset the index time; only a failed lookup
                    // does.
                    if (reasonStage == "printout lookup")
                    {
                        // A failed lookup makes the own folder due for re-indexing.
                        Interlocked.Exchange(ref this.mOwnFolderNextIndexUtcTicks, 0);
                    }
                    // The detail records the stage, the exception type and its HRESULT as eight
                    // hex digits.
                    return new OwnLookupResult
                    {
                        Lookup = EyeSuiteOwnLookup.ReadFailed,
                        FileName = candidateName,
                        Detail = $"{reasonStage} exceptionType={exception.GetType().Name} hresult=0x{exception.HResult:X8}"
                    };
                }
            }
            // None of the candidate names exists in the own folder.
            return new OwnLookupResult { Lookup = EyeSuiteOwnLookup.NoFile };
        }
    }
}
