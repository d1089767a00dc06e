/*
 * Helpers for the config service that set up and adopt import folders and guard background sidecar
 * work. SetUpStandardInboxAsync first tries to create the standard inbox path directly. If that
 * fails, it walks the user through a folder picker, then hands the result to AdoptInboxFolder.
 * UseOptosAdvanceFolderAsync races a path lookup against a timeout and reports a short outcome
 * string. Sidecar cleanup and local-data lookups share the sSidecarFilesGate semaphore, the
 * sLocalDataLeftoverMoveRunning flag and the LocalDataLookupTimeout budget with other parts of the
 * partial class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Setup;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        // Free bytes on the drive holding the folder, or null when the size could not be read.
        private static async Task<long?> LocalDataFreeBytesAsync(StorageFolder folder)
        {
            long? nullable;
            LocalDataDriveSizes localDataDriveSizes = await ConfigService.ReadLocalDataDriveSizesAsync(folder);
            // Any negative FreeBytes counts as unknown, so -1 gives null, while 0 is returned as a
            // real value meaning the drive is full.
            if (localDataDriveSizes.FreeBytes < 0L)
            {
                nullable = null;
            }
            else
            {
                nullable = new long?(localDataDriveSizes.FreeBytes);
            }
            return nullable;
        }

        // Runs the cleanup only when no other sidecar work holds the gate and no
        // local-data move is in progress. Returns whether the cleanup ran.
        private static async Task<bool> RunSidecarCleanupAsync(Func<Task> cleanup)
        {
            // A zero wait only tries the gate, so when another holder has it the cleanup is
            // skipped at once instead of queued.
            if (!await sSidecarFilesGate.WaitAsync(0).ConfigureAwait(false))
            {
                return false;
            }
            try
            {
                // The flag is checked only after the gate is held, and Volatile.Read makes a write
                // from another thread visible here.
                if (Volatile.Read(ref sLocalDataLeftoverMoveRunning) != 0)
                {
                    return false;
                }
                await cleanup().ConfigureAwait(false);
                return true;
            }
            finally
            {
                // The release is reached only after a successful acquire, because the early return
                // above sits outside the try.
                sSidecarFilesGate.Release();
            }
        }

        // Opens the folder the user picked for OPTOS Advance.
        public static async Task<OptosAdvanceFolderUse> UseOptosAdvanceFolderAsync(string path)
        {
            ConfigService.OptosAdvanceFolderUse optosAdvanceFolderUse;
            ConfigService.OptosAdvanceFolderUse handedBackFolder = new ConfigService.OptosAdvanceFolderUse();
            // Null, empty or whitespace input gives "no-path" with Folder left unset.
            if (string.IsNullOrWhiteSpace(path))
            {
                handedBackFolder.Outcome = "no-path";
                optosAdvanceFolderUse = handedBackFolder;
            }
            else
            {
                string raceWon;
                try
                {
                    // The lookup runs on the thread pool so it can be raced against a delay;
                    // nothing cancels it when the delay wins.
                    Task<StorageFolder> possibleNewFolder = Task.Run<StorageFolder>(async () =>
                    {
                        return await StorageFolder.GetFolderFromPathAsync(path);
                    });
                    if (await Task.WhenAny(possibleNewFolder, Task.Delay(ConfigService.OptosAdvanceUseFolderTimeout)) != possibleNewFolder)
                    {
                        // Reading Exception on a late fault marks it as observed, so a lookup that
                        // fails after the timeout does not surface as an unobserved task
                        // exception.
                        possibleNewFolder.ContinueWith<AggregateException>((Task<StorageFolder> late) => {
                            return late.Exception;
                        }, TaskContinuationOptions.OnlyOnFaulted);
                        handedBackFolder.Outcome = "timed-out-10s";
                        optosAdvanceFolderUse = handedBackFolder;
                    }
                    else
                    {
                        StorageFolder deliverableFolder = await possibleNewFolder;
                        // A non-null category means the folder already serves another role, so a
                        // category "Inbox" becomes the outcome "is-the-inbox-folder".
                        string str = await ConfigService.GetOverlappingFolderCategoryAsync(deliverableFolder);
                        raceWon = str;
                        if (str != null)
                        {
                            handedBackFolder.Outcome = "is-the-" + raceWon.ToLowerInvariant() + "-folder";
                            optosAdvanceFolderUse = handedBackFolder;
                        }
                        else
                        {
                            // Only the "direct" case stores the folder under the token, with its
                            // path as metadata, so later launches can reopen it without asking.
                            StorageApplicationPermissions.FutureAccessList.AddOrReplace(ConfigService.OptosAdvanceStoreToken, deliverableFolder, deliverableFolder.Path);
                            handedBackFolder.Folder = deliverableFolder;
                            handedBackFolder.Outcome = "direct";
                        }
                    }
                }
                catch (UnauthorizedAccessException unauthorizedAccessException)
                {
                    // HResult is printed as eight hex digits, so -2147024891 becomes "80070005".
                    handedBackFolder.Outcome = string.Concat("access-denied hresult=0x", unauthorizedAccessException.HResult.ToString("X8", CultureInfo.InvariantCulture));
                }
                catch (Exception exception)
                {
                    handedBackFolder.Outcome = string.Concat(new object[]
                    {
                        exception.GetType().Name,
                        " hresult=0x",
                        exception.HResult.ToString("X8", CultureInfo.InvariantCulture)
                    });
                }
                // Every branch ends here, including the catch paths and the "direct" path, which
                // does not assign the result itself.
                optosAdvanceFolderUse = handedBackFolder;
            }
            return optosAdvanceFolderUse;
        }

        // Sets up the standard inbox C:\unified_imaging\inbox. When Windows refuses the
        // direct creation, the user is asked to pick the C: drive once, and the inbox is
        // made (or adopted) from that pick. Returns the committed inbox, or null.
        public static async Task<StorageFolder> SetUpStandardInboxAsync(string source)
        {
            StorageFolder inboxFolder = null;
            string how = "standard-created";
            try
            {
                // OpenIfExists on both levels reuses folders that already exist, so running setup
                // again neither fails nor duplicates them.
                StorageFolder cFolder = await StorageFolder.GetFolderFromPathAsync("C:\\");
                StorageFolder unifiedImagingFolder = await cFolder.CreateFolderAsync("unified_imaging", CreationCollisionOption.OpenIfExists);
                inboxFolder = await unifiedImagingFolder.CreateFolderAsync("inbox", CreationCollisionOption.OpenIfExists);
            }
            catch (Exception exception)
            {
                // Any failure in the direct chain is logged and falls through to the picker path
                // instead of ending setup.
                inboxFolder = null;
                Dictionary<string, string> strs = new Dictionary<string, string>()
                {
                    { "exceptionType", exception.GetType().Name },
                    { "hresult", "0x" + exception.HResult.ToString("X8") },
                    { "source", source ?? string.Empty }
                };
                LogSetupEvent("InboxCreateDirectFailed", strs);
            }

            if (inboxFolder == null)
            {
                how = "standard-picked";
                try
                {
                    await Utils.ShowSimpleDialogAsync("Windows needs you to point DradeZa at the C: drive once.\n\nIn the next window click This PC, then Local Disk (C:), then Select Folder.\nDradeZa creates C:\\unified_imaging\\inbox there by itself.", "One click to finish the inbox");

                    FolderPicker folderPicker = new FolderPicker();
                    // The picker is given a wildcard file-type filter.
                    folderPicker.FileTypeFilter.Add("*");
                    folderPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                    StorageFolder pickedFolder = await folderPicker.PickSingleFolderAsync();
                    // A cancelled picker returns null before AdoptInboxFolder, so nothing is
                    // committed.
                    if (pickedFolder == null)
                    {
                        return null;
                    }
                    // The plan is chosen from the picked path alone: a drive root needs both
                    // folders, the unified_imaging folder needs only inbox, and anything else
                    // falls to the default case.
                    StandardInboxPickPlan standardInboxPickPlan = StandardInbox.PlanForPickedFolder(pickedFolder.Path);
                    switch (standardInboxPickPlan)
                    {
                        case StandardInboxPickPlan.CreateRootAndInbox:
                            StorageFolder pickedUnifiedImagingFolder = await pickedFolder.CreateFolderAsync("unified_imaging", CreationCollisionOption.OpenIfExists);
                            inboxFolder = await pickedUnifiedImagingFolder.CreateFolderAsync("inbox", CreationCollisionOption.OpenIfExists);
                            break;
                        case StandardInboxPickPlan.CreateInbox:
                            inboxFolder = await pickedFolder.CreateFolderAsync("inbox", CreationCollisionOption.OpenIfExists);
                            break;
                        default:
                            // The default case covers two kinds of pick. If the user already
                            // picked the standard inbox itself, it is used as is. Any other folder
                            // needs explicit confirmation and is recorded as "picker" rather than
                            // "standard-picked".
                            if (StandardInbox.IsStandardInbox(pickedFolder.Path))
                            {
                                inboxFolder = pickedFolder;
                                break;
                            }
                            bool flag1 = await Utils.ShowContinueDialogAsync("Use '" + pickedFolder.Path + "' as the inbox? DradeZa imports every new image file put in it.\n\nCancel, then open Config and click Set inbox, to choose again.", "Use this folder as the inbox?");
                            if (!flag1)
                            {
                                return null;
                            }
                            inboxFolder = pickedFolder;
                            how = "picker";
                            break;
                    }
                }
                catch (Exception exception)
                {
                    Dictionary<string, string> strs = new Dictionary<string, string>()
                    {
                        { "source", source ?? string.Empty }
                    };
                    App.LogTelemetry("Standard inbox setup failed", exception, strs, null);
                    await Utils.ShowSimpleDialogAsync("DradeZa could not create the inbox (" + exception.Message + ").\n\nOpen Config and click Set inbox to choose the folder by hand.", "Inbox not set");
                    return null;
                }
            }
            // inboxFolder is non-null here. The how value records the route taken:
            // "standard-created", "standard-picked" or "picker".
            return await ConfigService.AdoptInboxFolder(inboxFolder, how, source);
        }

        private static async Task<StorageFolder> FolderFromPathAsync(string text)
        {
            return await StorageFolder.GetFolderFromPathAsync(text);
        }

        // Waits for a local data lookup, but no longer than what is left of
        // LocalDataLookupTimeout since the deadline stopwatch was started.
        private static async Task<T> AwaitLocalDataLookupAsync<T>(Stopwatch deadline, Task<T> task)
        {
            // A null stopwatch gets the full timeout.
            TimeSpan timeout = LocalDataLookupTimeout;
            if (deadline != null)
            {
                timeout = LocalDataLookupTimeout - deadline.Elapsed;
                // The remaining time is clamped, so with a 5 s budget and 7 s already elapsed the
                // delay becomes zero. The lookup then wins only if it is already done or finishes
                // first.
                if (timeout < TimeSpan.Zero)
                {
                    timeout = TimeSpan.Zero;
                }
            }
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
            {
                // The message states the full budget, not the time left. The lookup task keeps
                // running after this throws.
                throw new TimeoutException("local data folder lookup took longer than " + LocalDataLookupTimeout.TotalSeconds.ToString() + " s");
            }
            // Awaiting the finished task unwraps its result or rethrows its own exception.
            return await task;
        }
    }
}
