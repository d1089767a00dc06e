using LORVIDEX;
using LORVIDEX.Core.Zenlelio;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// Asks the inbox question once per app launch and returns the folder chosen.
        /// Returns null when a stored grant could not be reached, when the question has
        /// already been answered or is on screen, or when no folder was chosen.
        /// </summary>
        public static async Task<StorageFolder> GetInboxRootFolder()
        {
            if (mWatchFolder != null) return mWatchFolder;
            StorageFolder granted = await GetFutureAccessFolderOrNullAsync("InboxRootToken");
            if (granted != null) return mWatchFolder = granted;
            var token = ReadInboxGrantPath();
            if (token != null)
            {
                NoteInboxUnreachable(token);
                return null;
            }

            // One question an app launch. Several pages and late events ask again
            // as they paint. Walk out once the Officer has answered rather than
            // asking a second time.
            if (InboxQuestionSettledThisLaunch || Interlocked.CompareExchange(ref sInboxQuestionOnScreen, 1, 0) != 0)
            {
                NoteInboxNotSet();
                return null;
            }

            try
            {
                if (CaptureMgr.WatchStartsHeldForSignOut) return null;

                var answer = await ShowInboxQuestionAsync();
                if (answer == "dialog-failed") return null;      // asked again when it has been drawn
                Volatile.Write(ref sInboxQuestionSettledThisLaunch, true);
                LastInboxQuestionAnswer = answer;
                LogSetupEvent("InboxQuestion", new() { ["answer"] = answer });

                StorageFolder chosen = null;
                if (answer == "standard")
                {
                    chosen = await SetUpStandardInboxAsync("question");
                }
                else if (answer == "other")
                {
                    chosen = await SetInboxRootFolder("question");
                    if (chosen != null) await LoadInboxSubFoldersWithExportFolders(chosen);
                }

                // A null here means the Officer walked away (Cancel, or Escape dismissed the dialog).
                if (chosen == null)
                {
                    NoteInboxNotSet();
                }
                return chosen;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Inbox question failed", ex, null, null);
                NoteInboxNotSet();
                return null;
            }
            finally
            {
                Volatile.Write(ref sInboxQuestionOnScreen, 0);
            }
        }

        /// <summary>
        /// CIRRUS archive sanity check for a picked folder. Refuses DradeZa's own
        /// Watch, Working or Export folder, then checks the archive layout off the UI
        /// thread. Returns null when the folder is acceptable (or could not be read);
        /// otherwise a plain English sentence naming the problem.
        /// </summary>
        public static async Task<string> UnifiedArchiveSanityProblemAsync(StorageFolder pickedFolder)
        {
            StorageFolder watchFolder = await GetInboxRootFolder();
            StorageFolder workingFolder = App.aWorkingFolder;
            StorageFolder exportFolder = await GetExportRootFolder(false);

            string where = null;
            if (await FoldersOverlapPhysicalAsync(pickedFolder, watchFolder)) where = "Watch";
            else if (workingFolder != null && await FoldersOverlapPhysicalAsync(pickedFolder, workingFolder)) where = "Working";
            else if (await FoldersOverlapPhysicalAsync(pickedFolder, exportFolder)) where = "Export";

            if (where != null)
            {
                return "That folder is DradeZa's own " + where + " folder (or contains it), so it cannot also be the CIRRUS archive. Press 'Choose CIRRUS folder' and pick the DATAFILES folder.";
            }

            CirrusArchiveLayout.Resolution resolution = await Task.Run(() => CirrusArchiveLayout.ResolveAsync(pickedFolder, CancellationToken.None));
            if (resolution.Ok) return null;

            // An archive that could not be read right now is not judged wrong.
            if (resolution.Failure == CirrusIoFailureKind.Unreachable || resolution.Failure == CirrusIoFailureKind.NotAnswering)
            {
                return null;
            }

            return resolution.ProblemSentence;
        }

        /// <summary>
        /// Makes the given folder the inbox: remembers the grant under 'InboxRootToken',
        /// sets mWatchFolder, logs the change, reloads the inbox sub folders and restarts
        /// the watcher. A folder already used as the Export or Unified folder is refused.
        /// </summary>
        public static async Task<StorageFolder> AdoptInboxFolder(StorageFolder inbox, string method, string source)
        {
            if (inbox == null) return null;

            StorageFolder exportRoot = await GetExportRootFolder(false);
            StorageFolder unified = await GetUnifiedFolder();
            if ((exportRoot != null && inbox.Path == exportRoot.Path)
                || (unified != null && inbox.Path == unified.Path))
            {
                await Utils.ShowSimpleDialogAsync("'" + inbox.Path + "' is already used as the Export or Unified folder. Open Config and click Set inbox to choose a different folder.", "Invalid inbox");
                return null;
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace("InboxRootToken", inbox, inbox.Path);
            mWatchFolder = inbox;
            LogInboxSet(method, source, inbox.Path);
            await LoadInboxSubFoldersWithExportFolders(inbox);
            await CaptureMgr.WatchFolder(true);
            return inbox;
        }

        /// <summary>
        /// Opens, or creates, the tools folder under the given root and tells the
        /// Officer to read the instructions inside it.
        /// </summary>
        public static async Task<StorageFolder> CreateToolsFolderAsync(StorageFolder rootFolder, string subPath)
        {
            StorageFolder tools = await rootFolder.CreateFolderAsync(subPath, CreationCollisionOption.OpenIfExists);
            await Utils.ShowSimpleDialogAsync("Please see instructions within.", "Tools folder created");
            return tools;
        }

        /// <summary>
        /// Checks that a picked folder is the CellChek folder, the one holding db1.mdb
        /// or Path.dat. Returns null when it is (or when the folder could not be read);
        /// otherwise a sentence saying which folder to choose instead.
        /// </summary>
        public static async Task<string> CellChekFolderProblemAsync(StorageFolder picked)
        {
            try
            {
                var database = await picked.TryGetItemAsync("db1.mdb") as StorageFile;
                var pathFile = await picked.TryGetItemAsync("Path.dat") as StorageFile;
                if (database != null || pathFile != null) return null;

                if (picked.Name.StartsWith("CCData", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(picked.Name, "Image", StringComparison.OrdinalIgnoreCase))
                {
                    return "That is one of CellChek's picture folders. Choose the CellChek folder above it: the one that holds db1.mdb (usually C:\\CELLCHEK).";
                }

                return "That folder does not hold CellChek's database (db1.mdb). Choose the CellChek folder, usually C:\\CELLCHEK on the CellChek PC.";
            }
            catch
            {
                return null;
            }
        }
    }
}
