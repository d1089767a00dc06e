/*
 * Runs the capture inbox work. A locked round first renames extensionless files in instrument
 * output folders to .dcm. For production and preprod tenants it then lists a batch of the watch
 * folder, moves or defers each file, and runs a preprocessing pass; other tenants only sync. Every
 * round that gets the lock ends by rewiring the watcher and calling WatchFolder(true). Camera
 * command files are routed by the device part of their name, and new DICOM files go straight to
 * the image handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.System;

using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        // One full inbox round: rename extensionless files, list and move what the inbox holds, then start the pass
        // for anything that arrived meanwhile. Only the holder of the round lock runs the round; on the way out the
        // lock is released, the watcher is rewired and the watch starts again, also when the round threw.
        public static async Task WatchFolder()
        {
            InboxRoundTally inboxRound = null;

            if (await StorageMgr.LogoutIfUnauthenticated())
            {
                return;
            }

            // The tally is created only after the authentication check. It carries the round token
            // and is passed to the move and arrival helpers, and the loop reads LostRound from it.
            inboxRound = new InboxRoundTally();

            // If the lock is not obtained, nothing runs and no finally exists, so the watcher is
            // neither rewired nor restarted from this call.
            if (TryEnterInboxMove(out inboxRound.RoundToken, out bool sRoundTakenOver))
            {
                try
                {
                    isWatcherWorking = true;

                    if (sRoundTakenOver)
                    {
                        // The diagnostic is discarded rather than awaited, so writing it never
                        // delays the round. StuckAfter is cast to int, so 7.5 minutes is reported
                        // as 7.
                        _ = AppendCapturePipelineDiagnosticAsync("watch-round-taken-over", $"An inbox round made no progress for {(int)sInboxRoundLock.StuckAfter.TotalMinutes} minutes (hung on the inbox); this start takes over.");
                    }

                    if (CaptureMgr.newFileQuery != null)
                    {
                        // The handler stays detached for the whole round, so changes made during
                        // the round raise no WatchFolderContentsChanged calls. The finally rewires
                        // the watcher afterwards.
                        CaptureMgr.newFileQuery.ContentsChanged -= WatchFolderContentsChanged;
                    }

                    try
                    {
                        await ProcessExtensionlessFiles();
                    }
                    catch (Exception sPassEx)
                    {
                        // This diagnostic is awaited, but the exception is swallowed, so a failed
                        // scan never ends the round.
                        await AppendCapturePipelineDiagnosticAsync("watch-extensionless-failed", $"The extensionless-file scan threw; the round goes on. exceptionType={sPassEx.GetType().Name} hresult=0x{sPassEx.HResult:X8} message={sPassEx.Message}");
                    }

                    // The folder is read once into a local, so every later step in this round uses
                    // the same folder even if mWatchFolder is reassigned meanwhile.
                    StorageFolder sWatchFolder = mWatchFolder;

                    if ((App.aTenantStatus == TenantStatus.Production || App.aTenantStatus == TenantStatus.Preprod)
                        && CaptureMgr.newFileQuery != null && sWatchFolder != null)
                    {
                        // The list starts empty, so a failed listing leaves the loop with nothing
                        // to do and sInboxReport empty, which skips the preprocessing pass.
                        List<StorageFile> sRoundSnapshot = new List<StorageFile>();

                        try
                        {
                            sRoundSnapshot = await ListInboxBatchAsync(sWatchFolder, InboxBatchRules.BatchSize, null).ConfigureAwait(false);
                            // A successful listing clears any one-minute hold set by an earlier
                            // failure.
                            Interlocked.Exchange(ref sInboxRoundFailedUntilUtcTicks, 0L);
                        }
                        catch (Exception sPassEx)
                        {
                            // A failed listing holds the next round back for a minute.
                            Interlocked.Exchange(ref sInboxRoundFailedUntilUtcTicks, DateTimeOffset.UtcNow.AddMinutes(1).UtcTicks);
                            await AppendCapturePipelineDiagnosticAsync("watch-round-listing-failed", $"Listing the inbox for a round threw; the next round waits a minute. exceptionType={sPassEx.GetType().Name} hresult=0x{sPassEx.HResult:X8} message={sPassEx.Message}");
                        }

                        // Paths are compared ignoring case, so "A.DCM" and "a.dcm" count as one
                        // entry.
                        HashSet<string> sSnapshotPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        List<InboxFileInFlight> sInboxReport = new List<InboxFileInFlight>();
                        bool sHitFiveLimit = false;

                        foreach (StorageFile sAttempt in sRoundSnapshot)
                        {
                            sSnapshotPaths.Add(sAttempt.Path);

                            // A true result ends the loop and, through sHitFiveLimit, also skips
                            // the preprocessing pass below.
                            if (await MoveOrDeferInboxFileAsync(sAttempt, sInboxReport, inboxRound).ConfigureAwait(false))
                            {
                                sHitFiveLimit = true;
                                break;
                            }

                            // A round that has given its lock away stops here.
                            StartInboxPassIfNewArrivals(inboxRound, false);

                            if (inboxRound.LostRound)
                            {
                                break;
                            }
                        }

                        // After the loop, arrivals are checked again with the second argument
                        // true, and once more after preprocessing.
                        StartInboxPassIfNewArrivals(inboxRound, true);

                        if (!sHitFiveLimit && !inboxRound.LostRound && sInboxReport.Count > 0)
                        {
                            // This runs only when the loop ended without the limit or a lost lock
                            // and at least one file was reported. It also receives the snapshot
                            // paths.
                            await PreProcessWatchFolderAsync(sWatchFolder, inboxRound, sInboxReport, sSnapshotPaths).ConfigureAwait(false);
                        }

                        // A file that arrived while the round was moving is picked up by this round too.
                        StartInboxPassIfNewArrivals(inboxRound, true);
                    }
                    else
                    {
                        // only sync files
                        App.PostLiveTower(false);
                    }

                    // The capture staging orphan recovery, once per interval. A round that gave its lock away leaves it to the new holder.
                    if (!inboxRound.LostRound
                        && CaptureMgr.IsStagingRecoveryDue()
                        && StorageMgr.CheckIfAuthenticated()
                        && (App.aTenantStatus == TenantStatus.Production || App.aTenantStatus == TenantStatus.Preprod))
                    {
                        // The recovery is awaited inside the try, so if it throws, the finally
                        // still releases the lock and restarts the watch.
                        await StagedCopyRecoveryAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The token obtained by TryEnterInboxMove releases exactly this round's hold.
                    ExitInboxMove(inboxRound.RoundToken);

                    RewireInboxWatcher();
                    // Because this is awaited inside the finally, an exception from the round
                    // propagates only after the restart call completes.
                    await WatchFolder(true);
                }
            }
        }



        public static async Task ProcessExtensionlessFiles()
        {
            // Without a watch folder there is nothing to scan.
            if (mWatchFolder == null)
            {
                return;
            }

            // With auto-save on, the query includes subfolders; otherwise it covers only the watch
            // folder itself.
            QueryOptions sQueryOptions = new QueryOptions
            {
                FolderDepth = App.aAutoSave ? FolderDepth.Deep : FolderDepth.Shallow
            };

            foreach (StorageFile newDicomFile in await mWatchFolder.CreateFileQueryWithOptions(sQueryOptions).GetFilesAsync())
            {
                // Candidacy is decided from FileType alone, which is the file's extension string.
                if (!ExtensionlessFileRules.IsExtensionlessCandidate(newDicomFile.FileType))
                {
                    continue;
                }

                // The refresh notice directly in the watch folder is never renamed.
                if (string.Equals(newDicomFile.Name, "refresh", StringComparison.OrdinalIgnoreCase)
                    && mWatchFolder != null
                    && string.Equals((Path.GetDirectoryName(newDicomFile.Path) ?? string.Empty).TrimEnd('\\'), mWatchFolder.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                StorageFolder sStorageFolder = await newDicomFile.GetParentAsync();

                // Only files whose parent is an instrument output folder are renamed; other
                // candidates are left as they are.
                if (await IsInInstrumentOutputFolderAsync(sStorageFolder))
                {
                    // For example, "IMG001" becomes "IMG001.dcm". If that name is taken,
                    // GenerateUniqueName picks a numbered variant instead of failing.
                    try
                    {
                        // could be C-Move DicomDataset Stream format file
                        await newDicomFile.RenameAsync($"{newDicomFile.Name}.dcm", NameCollisionOption.GenerateUniqueName);
                    }
                    catch (Exception sPassEx)
                    {
                        // Both log calls are fire-and-forget, and the loop carries on with the
                        // next file.
                        _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), sPassEx.Message, $"Failed to rename extensionless file: {newDicomFile.Name}");
                        App.LogSlack($"Failed to rename extensionless file: {newDicomFile.Name}", "File System Error");
                    }
                }
            }
        }

        public static async Task ProcessNewCameraCmdAsync(StorageFile newCameraCmdFile)
        {
            // The device part is taken from the lowercased name without its extension. The error
            // and debug parts come from the raw full name.
            string sDevice = Utils.GetFileNamePart(Path.GetFileNameWithoutExtension(newCameraCmdFile.Name).ToLower(), "device");

            string sError = Utils.GetFileNamePart(newCameraCmdFile.Name, "error");
            string sDebug = Utils.GetFileNamePart(newCameraCmdFile.Name, "debug");

            // clear commands at startup
            if (sError != string.Empty || sDebug != string.Empty)
            {
                // A name carrying an error or debug part is left in place untouched.
                return;
            }

            // ToUpper makes the comparison case-insensitive, so a device part of "camera" matches.
            if (sDevice.ToUpper() == "CAMERA")
            {
                if (mWatchFolder == null)
                {
                    // The watch folder is loaded lazily, and the loaded value is stored in the
                    // shared field for later rounds.
                    mWatchFolder = await ConfigService.GetWatchFolder();
                }

                if (mWatchFolder != null)
                {
                    // If no watch folder can be resolved, the command file is neither processed
                    // nor deleted.
                    await CameraMgr.Instance.ProcessCommand(newCameraCmdFile);
                }
            }
            else
            {
                // file has device header, but not appropriate for this app so just delete it and move on
                string sError2 = string.Empty;

                try
                {
                    // PermanentDelete bypasses the recycle bin.
                    await newCameraCmdFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception ex)
                {
                    sError2 = ex.Message;
                }

                // a failed delete is always logged, every delete in debug mode
                if (!string.IsNullOrWhiteSpace(sError2) || App.aDebug)
                {
                    // In debug mode a successful delete is logged with an empty error message.
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Camera.ToString(), sError2, $"ProcessNewCameraCmdAsync: deleting new camera CMD file after handling {newCameraCmdFile.Name}");
                }
            }
        }

        public static async Task ProcessNewDicomAsync(StorageFile newDicomFile)
        {
            // The call simply delegates to HandleNewImgFileAsync. ConfigureAwait(false) means the
            // continuation does not return to the calling UI context.
            await HandleNewImgFileAsync(newDicomFile).ConfigureAwait(false);
        }
    }
}
