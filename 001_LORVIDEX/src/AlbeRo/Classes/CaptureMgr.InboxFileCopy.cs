using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.WindowManagement;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Processes a single file that has arrived in the watch folder (the Inbox): exports it
        /// pass-through if required, copies it into the working folder under a staged name,
        /// proves the copy, promotes it and then deletes the Inbox original.
        /// </summary>
        private static async Task<InboxFileOutcome> HandleFileSystemItemsFoundAsync(StorageFile newFile, DateTime watchFileSeenAtUtc, InboxRoundTally tally = null)
        {
            string renamedFileName = string.Empty;

            // If a prior round already copied this exact file and proved it (same size and
            // last-modified), re-copying it would create a second working-folder copy.
            InboxStampRead inboxRead = await ReadInboxStampAsync(newFile).ConfigureAwait(false);
            if (inboxRead.Gone)
            {
                sInboxCopyLedger.Forget(newFile.Path);
                return InboxFileOutcome.Gone;
            }

            if (inboxRead.Stamp.HasValue && sInboxCopyLedger.IsAlreadyCopied(newFile.Path, inboxRead.Stamp.Value))
            {
                // The file is already safely in the working folder from an earlier round, so
                // the remaining work is deleting the Inbox original: retry that delete here.
                string priorWorkingName = sInboxCopyLedger.WorkingNameFor(newFile.Path);
                int priorDeleteRetries = sInboxCopyLedger.DeleteRetriesFor(newFile.Path);
                InboxFileOutcome deleteOutcome = await DeleteCopiedInboxFileAsync(
                    newFile, inboxRead.Stamp.Value, priorWorkingName,
                    deleteRetry: true).ConfigureAwait(false);
                await AppendCapturePipelineDiagnosticAsync(
                    "watch-recopy-suppressed",
                    $"Skipped re-copying {newFile.Name}: an earlier round copied it into the working folder as {priorWorkingName} and proved the copy ({inboxRead.Stamp.Value}, unchanged since). " +
                    $"Retried the delete of the incoming file: {deleteOutcome}.");
                App.LogTelemetry("WatchRecopySuppressed", properties: new Dictionary<string, string>
                {
                    { "fileName", newFile.Name },
                    { "subfolder", Path.GetFileName(Path.GetDirectoryName(newFile.Path) ?? string.Empty) },
                    { "reason", "delete-owed" },
                    { "workingName", priorWorkingName ?? string.Empty },
                    { "deleteRetries", priorDeleteRetries.ToString(CultureInfo.InvariantCulture) },
                    { "outcome", deleteOutcome.ToString() }
                });
                return deleteOutcome;
            }

            StorageFolder currentFolder = await newFile.GetParentAsync();
            string currentCategoryLower = currentFolder?.Name.ToLower() ?? "";

            // Save off original if required (pass-through export).
            if (App.aExportPassThrough)
            {
                try
                {
                    await StorageMgr.Instance.ExportPassThrough(newFile, currentFolder);
                }
                catch (Exception e)
                {
                    Utils.ShowOKDialogAsync("Unable to Export with Pass-Through", "Export Error");
                    Utils.ErrorCategory _modErrorCategory = Utils.ErrorCategory.FileSystem;
                    Utils.WriteErrorLogAsync(_modErrorCategory.ToString(), e.Message, "Export Pass-Through Error");
                    App.LogSlack("Export Pass-Through Error: " + e.Message, "File Processing Error");
                }
            }

            renamedFileName = newFile.Name;

            // Re-process logic - attempts to shorten the filename!
            if (WatchFolderWorkingNames.ShouldEncodeSubfolderTag(currentCategoryLower, newFile.FileType))
            {
                StorageFolder currentDeviceFolder = await currentFolder.GetParentAsync();
                renamedFileName = WatchFolderWorkingNames.BuildWorkingFileName(
                    newFile.Name, newFile.FileType, currentCategoryLower, currentDeviceFolder?.Name.ToLower());

                // Confirm that the anticipated filepath is not longer than 255 characters!
                if (Path.Combine(aWorkingFolder.Path, renamedFileName).Length > 255)
                {
                    await Utils.WriteErrorLogAsync("AutoSave", "Filepath too long: " + renamedFileName, "Filepath too long");
                    App.LogSlack("Filepath too long: " + renamedFileName, "File System Warning");

                    // Try making it shorter
                    string shorterFileName = DataExtraction.ShortenFileName(renamedFileName, newFile.FileType);

                    // Only valid if it was made shorter
                    if (!string.IsNullOrEmpty(shorterFileName))
                    {
                        App.PostLiveTower(true, "Re-processing");
                        try
                        {
                            await newFile.RenameAsync(shorterFileName, NameCollisionOption.GenerateUniqueName);
                            renamedFileName = newFile.Name;
                        }
                        catch (Exception e)
                        {
                            Utils.ErrorCategory _modErrorCategory = Utils.ErrorCategory.FileSystem;
                            Utils.WriteErrorLogAsync(_modErrorCategory.ToString(), e.Message, "Failed to rename file with shorter name");
                        }
                    }
                }
            }

            // Read the Inbox item's own reported size and last-modified before copying it.
            inboxRead = await ReadInboxStampAsync(newFile).ConfigureAwait(false);
            if (inboxRead.Gone)
            {
                return InboxFileOutcome.Gone;
            }

            if (!inboxRead.Stamp.HasValue)
            {
                // The Inbox item exists but its size/last-modified properties cannot be read.
                string refusedItemDetail = await BuildStorageFileDiagnosticAsync("incoming", newFile);
                await AppendCapturePipelineDiagnosticAsync(
                    "watch-source-unreadable",
                    $"Could not read the incoming file's size and date before copying it; it is kept and tried again later. {refusedItemDetail}");
                return InboxFileOutcome.CopyFailed;
            }

            // Stage under a disposable name; the only rename is the final promotion.
            string stageName = InboxStagingName.Build(
                Guid.NewGuid().ToString("N").Substring(0, 12), inboxRead.Stamp.Value.Size, newFile.FileType);
            Exception copyFailure = null;
            StorageFile stagedCopy = null;

            try
            {
                stagedCopy = await newFile.CopyAsync(aWorkingFolder, stageName, NameCollisionOption.GenerateUniqueName);
            }
            catch (Exception e)
            {
                copyFailure = e;
            }

            if (copyFailure != null)
            {
                // Check for disk full
                bool diskFull = DiskSpaceGuard.ReportIfDiskFull("inbox-to-working", copyFailure);
                if (diskFull)
                {
                    NoteInboxDiskFull();
                }

                // Drop any partial staged file the failed copy left.
                try
                {
                    if (await aWorkingFolder.TryGetItemAsync(stageName) is StorageFile partialStaged)
                    {
                        await WithdrawUnsentToFolderLegacyAsync(partialStaged).ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                string rawStagedWorkingName = renamedFileName;
                string failedType = copyFailure.GetType().Name;
                int failedHResult = copyFailure.HResult;
                string failedMessage = copyFailure.Message;
                string copyFailureItemDetail = await BuildStorageFileDiagnosticAsync("incoming", newFile);
                await AppendCapturePipelineDiagnosticAsync(
                    "watch-to-working-copy-failed",
                    $"Failed copying incoming file into working folder; the incoming file is kept and tried again later. requestedWorkingName={rawStagedWorkingName} exceptionType={failedType} hresult=0x{failedHResult:X8} message={failedMessage} {copyFailureItemDetail}");

                Utils.ErrorCategory _failCategory = Utils.ErrorCategory.FileSystem;
                Utils.WriteErrorLogAsync(_failCategory.ToString(), copyFailure.Message, "Failed to copy file to working folder");
                App.LogSlack("Failed to copy file to working folder: " + newFile.Name, "File System Error");

                // The Inbox original stays put for a later round.
                if (diskFull)
                {
                    return InboxFileOutcome.CopyFailedDiskFull;
                }

                InboxStampRead copyFailedRead = await ReadInboxStampAsync(newFile).ConfigureAwait(false);
                return copyFailedRead.Gone ? InboxFileOutcome.Gone : InboxFileOutcome.CopyFailed;
            }

            // The staged copy succeeded, so close any disk-full episode.
            NoteInboxCopySucceeded();

            // Read the staged copy's own reported size.
            System.Nullable<ulong> copiedReportedSize = await GetBasicSizeSafeAsync(stagedCopy).ConfigureAwait(false);

            // Proof before deletion: the staged copy must be complete before the Inbox original
            // is removed. While it has not proven, the original stays put for the next round.
            InboxStampRead afterCopyRead = await ReadInboxStampAsync(newFile).ConfigureAwait(false);

            InboxCopyAction copyAction = InboxCopyProof.Decide(inboxRead.Stamp.Value, afterCopyRead.Stamp, copiedReportedSize);
            if (copyAction != InboxCopyAction.DeleteSource)
            {
                // The staged copy did not prove: the Inbox original is kept and the file retried.
                return await SettleUnprovenWatchCopyAsync(
                    newFile, renamedFileName, currentFolder, stagedCopy, copyAction,
                    inboxRead.Stamp.Value, afterCopyRead, copiedReportedSize, watchFileSeenAtUtc, tally).ConfigureAwait(false);
            }

            // The copy is proven: promote it, then remove the Inbox original.
            StorageFile workingCopy = await PromoteStagedCopyAsync(stagedCopy, renamedFileName, newFile.FileType).ConfigureAwait(false);
            if (workingCopy == null)
            {
                await WithdrawUnsentToFolderLegacyAsync(stagedCopy).ConfigureAwait(false);
                return InboxFileOutcome.CopyFailed;
            }

            await RecordWorkingArrivalAsync(workingCopy, renamedFileName, currentFolder, newFile.Name, watchFileSeenAtUtc, tally).ConfigureAwait(false);

            return await DeleteCopiedInboxFileAsync(newFile, inboxRead.Stamp.Value, workingCopy.Name, deleteRetry: false).ConfigureAwait(false);
        }
    }
}
