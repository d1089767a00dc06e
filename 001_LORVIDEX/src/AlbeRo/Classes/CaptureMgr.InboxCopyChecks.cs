/*
 * Decides how files arriving in the capture inbox are handled: whether they are ready to read,
 * whether a working copy matches what was already set aside, and what happens when a copy into the
 * working folder cannot be proven equal to its source. The static inbox copy ledger ties the steps
 * together. It lets a known zero-length copy pass the readiness check, and it is written when an
 * unproven copy is promoted under the keep-both action. Batch listing shares the static retry book
 * with the batch rules and stamps each selection with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        public static async Task<bool> TryRememberedSolosFolderXmlAsync(string pdfDisplayName)
        {
            // A remembered tag answers true at once, without the asynchronous search for a
            // matching XML.
            if (IsRememberedSolosFolderTag(pdfDisplayName))
                return true;

            return await FindSolosXmlForPdfAsync(pdfDisplayName).ConfigureAwait(false) is not null;
        }

        /// <summary>
        /// True while the file is still held open elsewhere, or when it is
        /// empty and not a copy the inbox ledger already knows about.
        /// </summary>
        private static async Task<bool> IsInboxFileBusyOrEmptyAsync(StorageFile file)
        {
            if (await Utils.IsFileOpenAsync(file).ConfigureAwait(false))
                return true;

            // Only a zero-length file whose path the ledger does not hold is treated as empty. A
            // file the ledger knows passes at any size, and a failed open-check still wins first.
            return !sInboxCopyLedger.Contains(file.Path) &&
                await GetBasicSizeSafeAsync(file).ConfigureAwait(false) == 0UL;
        }

        private static async Task<bool> IsInInstrumentOutputFolderAsync(StorageFolder folder)
        {
            var current = folder;

            // Walks up from the folder itself through each ancestor, lowercasing every name before
            // matching. The walk ends at the first match or when no parent is returned.
            while (current is not null)
            {
                if (ExtensionlessFileRules.MatchesAllowedExtensionlessFolderName(current.Name.ToLower()))
                    return true;

                try
                {
                    current = await current.GetParentAsync();
                }
                catch
                {
                    // Any failure while reading a parent ends the walk as if the root had been
                    // reached, so the result is false.
                    current = null;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the working folder holds a file named setAsideName, its size equals the
        /// incoming file's, and their contents compare equivalent. A null folder, a missing item, a
        /// non-file item or any exception gives false.
        /// </summary>
        private static async Task<bool> TryMigrateWorkingFileAsync(StorageFile workingFile, StorageFolder working, string setAsideName)
        {
            try
            {
                if (working is null)
                    return false;

                if (await working.TryGetItemAsync(setAsideName) is not StorageFile existing)
                    return false;

                var existingProps = await existing.GetBasicPropertiesAsync();
                var incomingProps = await workingFile.GetBasicPropertiesAsync();

                // 4194304 bytes is 4 × 1024 × 1024. Equal sizes above that are never compared, so
                // a 5 MiB pair returns false even if identical.
                if (existingProps.Size != incomingProps.Size ||
                    incomingProps.Size > 4194304UL)
                {
                    return false;
                }

                var existingPath = existing.Path;
                var incomingPath = workingFile.Path;

                // Paths are read before the call so that the file comparison runs on the thread
                // pool with plain strings.
                return await Task.Run(() => AreFilesEquivalent(existingPath, incomingPath)).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handles a working-folder copy that could not be proven equal to its
        /// source: the staged copy is either dropped (the incoming file is kept)
        /// or promoted and registered, and the case is written to the capture
        /// diagnostics and telemetry.
        /// </summary>
        private static async Task<InboxFileOutcome> SettleUnprovenWatchCopyAsync(
            StorageFile newFile,
            string newFileName,
            StorageFolder subFolder,
            StorageFile stagedCopy,
            InboxCopyAction copyAction,
            InboxSourceStamp before,
            InboxStampRead after,
            ulong? workingCopySize,
            DateTimeOffset watchFileSeenAtUtc,
            InboxRoundTally tally)
        {
            var reason = InboxCopyProof.WhyNotProven(before, after.Stamp, workingCopySize);

            bool copyKept;
            // Dropping the staged copy is only considered for the two keep-source actions. Every
            // other action keeps the copy.
            if (copyAction == InboxCopyAction.DiscardCopyKeepSource || copyAction == InboxCopyAction.KeepSource)
            {
                var recheck = await ReadInboxStampAsync(newFile).ConfigureAwait(false);
                // Counts as changed when all three values are readable and the working copy size
                // equals the after-copy size, yet a fresh stamp differs from that after-copy
                // stamp. For example, with after size 100, working size 100 and a recheck at size
                // 120, the copy is kept.
                var sourceChangedAfterCopy =
                    recheck.Stamp.HasValue &&
                    after.Stamp.HasValue &&
                    workingCopySize.HasValue &&
                    workingCopySize.Value == after.Stamp.Value.Size &&
                    !recheck.Stamp.Value.Equals(after.Stamp.Value);

                // If the source can no longer be stamped, the staged copy is kept rather than
                // withdrawn.
                if (recheck.Stamp.HasValue && !sourceChangedAfterCopy)
                {
                    await WithdrawUnsentToFolderLegacyAsync(stagedCopy).ConfigureAwait(false);
                    copyKept = false;
                }
                else
                {
                    copyKept = true;
                }
            }
            else
            {
                copyKept = true;
            }

            var workingName = "(dropped)";
            if (copyKept)
            {
                // When promotion returns null, no arrival is recorded and no ledger entry is
                // written; only the label changes.
                var promoted = await PromoteStagedCopyAsync(stagedCopy, newFileName, newFile.FileType).ConfigureAwait(false);
                if (promoted is not null)
                {
                    workingName = promoted.Name;
                    await RecordWorkingArrivalAsync(promoted, newFileName, subFolder, newFile.Name, watchFileSeenAtUtc, tally).ConfigureAwait(false);
                    // The ledger entry uses the source stamp from before the copy and the promoted
                    // name, so the busy check later recognises this path.
                    if (copyAction == InboxCopyAction.KeepBothRememberCopy)
                        sInboxCopyLedger.RecordCopiedNotDeleted(newFile.Path, before, promoted.Name, DateTimeOffset.UtcNow);
                }
                else
                {
                    workingName = stagedCopy.Name + " (not renamed)";
                }
            }

            // Reports "gone" ahead of "unreadable" when no after-copy stamp exists.
            var afterText = after.Stamp.HasValue
                ? after.Stamp.Value.ToString()
                : after.Gone ? "gone" : "unreadable";
            var workingSizeText = workingCopySize.HasValue
                ? workingCopySize.Value.ToString(CultureInfo.InvariantCulture)
                : "unreadable";
            var incomingDiagnostic = await BuildStorageFileDiagnosticAsync("incoming", newFile);

            await AppendCapturePipelineDiagnosticAsync(
                "watch-copy-unverified",
                string.Format(
                    "The copy of {0} into the working folder could not be proven ({1}); the incoming file is kept. action={2} copy={3} before=[{4}] after=[{5}] workingSize={6} {7}",
                    newFile.Name, reason, copyAction, workingName, before, afterText, workingSizeText, incomingDiagnostic));

            App.LogTelemetry("WatchCopyUnverified",
                properties: new Dictionary<string, string>
                {
                    { "fileName", newFile.Name ?? string.Empty },
                    { "workingName", workingName },
                    { "reason", reason ?? string.Empty },
                    { "action", copyAction.ToString() },
                    { "copyKept", copyKept ? "true" : "false" },
                    { "sourceSize", before.Size.ToString(CultureInfo.InvariantCulture) },
                    { "workingSize", workingSizeText },
                    { "sourceGone", after.Gone ? "true" : "false" }
                });

            // The outcome ignores copyKept. A vanished source gives Gone, an after-copy stamp that
            // differs from the before stamp gives the source-changed outcome, and anything else is
            // CopyUnverified.
            if (after.Gone)
                return InboxFileOutcome.Gone;

            if (after.Stamp.HasValue && !after.Stamp.Value.Equals(before))
                return SourceChangedOutcome(newFile);

            return InboxFileOutcome.CopyUnverified;
        }

        /// <summary>
        /// Lists the next batch of inbox files through the shared batch rules,
        /// leaving out any path in <paramref name="skip"/>.
        /// </summary>
        private static async Task<List<StorageFile>> ListInboxBatchAsync(StorageFolder inbox, int batchSize, HashSet<string> skip)
        {
            var query = inbox.CreateFileQueryWithOptions(BuildInboxQueryOptions());
            // A null skip set passes a null predicate instead of an always-false one.
            Func<string, bool> isSkipped = skip is null ? null : path => skip.Contains(path);

            // The batch rules page through the query by start and count, key files by path, and
            // consult the retry book at the current UTC time.
            var batch = await InboxBatchRules.SelectBatchAsync<StorageFile>(
                (start, count) => query.GetFilesAsync(start, count).AsTask(),
                file => file.Path,
                sInboxRetryBook,
                DateTimeOffset.UtcNow,
                batchSize,
                isSkipped).ConfigureAwait(false);

            // Recorded only after selection returns; an exception from SelectBatchAsync skips it.
            NoteInboxListed();
            return batch;
        }
    }
}
