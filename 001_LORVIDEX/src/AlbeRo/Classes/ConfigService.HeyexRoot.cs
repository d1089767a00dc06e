using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using static AlbeRo.Classes.Utils;


namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>
        /// HEYEX root folder picker. The chosen folder is refused when it overlaps
        /// DradeZa's own Watch, Working or Export folder, or when its layout
        /// is not that of a HEYEX folder; the picker is then shown again.
        /// </summary>
        public static async Task<StorageFolder> SetHeyexRootFolder()
        {
            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");
            var result = await folderPicker.PickSingleFolderAsync();
            if (result != null)
            {
                var inbox = await GetInboxRootFolder();
                var workingFolder = App.aWorkingFolder;
                StorageFolder exportFolderCheck = await GetExportRootFolder(false);

                string ownFolderKind = null;
                if (await FoldersOverlapPhysicalAsync(result, inbox))
                    ownFolderKind = "Watch";
                else if (workingFolder != null && await FoldersOverlapPhysicalAsync(result, workingFolder))
                    ownFolderKind = "Working";
                else if (await FoldersOverlapPhysicalAsync(result, exportFolderCheck))
                    ownFolderKind = "Export";
                if (ownFolderKind != null)
                {
                    await ShowOKDialogAsync("That folder is DradeZa's own " + ownFolderKind + " folder (or contains it), so it cannot also be the HEYEX folder. Pick the HEYEX folder (HEYEX 1: the one with 'data' and 'patients'; HEYEX 2: the ImagePool folder).", "Invalid HEYEX Folder");
                    return await SetHeyexRootFolder();
                }

                string layoutProblem = await TryVerifyHeyexLayoutAsync(result, null);
                if (layoutProblem != null)
                {
                    await ShowOKDialogAsync(layoutProblem, "Not the HEYEX folder");
                    return await SetHeyexRootFolder();
                }

                // only claim the folder once we know what it is
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(HeyexRootToken, result, result.Path);
            }
            return result;
        }

        /// <summary>
        /// what a successful use-this-install consent produced, handed to the page
        /// that applies it on the UI thread
        /// </summary>
        public sealed class HeyexRootAdoption
        {
            public Windows.Storage.StorageFolder Folder;
            public string Verified;
            /// <summary>the folder refused this PC's sign-in</summary>
            public bool Denied;
            /// <summary>the folder could not be opened for any other reason</summary>
            public bool NotFound;
            public string Problem;
        }

        /// <summary>
        /// "Use this install" on the Watcher dashboard: assigns a discovered local
        /// HEYEX folder, but ONLY after it passes the same own-folder and layout
        /// check the folder pickers use.
        /// </summary>
        public static async Task<HeyexRootAdoption> AdoptDiscoveredHeyexRootAsync(string path)
        {
            var outcome = new HeyexRootAdoption();
            string trimmed = (path ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                outcome.Problem = "No folder to connect to. Press Find HEYEX server again, or Choose HEYEX folder.";
                return outcome;
            }

            StorageFolder folder;
            try
            {
                folder = await StorageFolder.GetFolderFromPathAsync(trimmed);
            }
            catch (UnauthorizedAccessException)
            {
                outcome.Denied = true;
                outcome.Problem = trimmed + " refused this PC's sign-in. Press Use again and sign in with the HEYEX share account, or Choose HEYEX folder and sign in there.";
                return outcome;
            }
            catch (Exception access)
            {
                // a redirected sign-in is reported as refused; any other failure
                // means the folder could not be opened
                int win32 = LORVIDEX.Core.Heidelberg.HeyexServerDiscovery.Win32CodeOf(access.HResult);
                var state = LORVIDEX.Core.Heidelberg.HeyexServerDiscovery.ClassifyOpenFailure(access.HResult, false);
                if (state == LORVIDEX.Core.Heidelberg.HeyexShareState.NeedsAccount)
                {
                    outcome.Denied = true;
                    outcome.Problem = trimmed + " refused this PC's sign-in (Windows error " + win32.ToString(System.Globalization.CultureInfo.InvariantCulture) + "). Press Use again and sign in with the HEYEX share account, or Choose HEYEX folder and sign in there.";
                    return outcome;
                }
                outcome.NotFound = true;
                outcome.Problem = trimmed + " could not be opened (is the HEYEX server on and sharing its ImagePool?). Press Find HEYEX server again, or Choose HEYEX folder.";
                return outcome;
            }

            var inbox = await GetInboxRootFolder();
            var workingFolder = App.aWorkingFolder;
            StorageFolder exportFolderCheck = await GetExportRootFolder(false);
            string ownFolderKind = null;
            if (await FoldersOverlapPhysicalAsync(folder, inbox))
                ownFolderKind = "Watch";
            else if (workingFolder != null && await FoldersOverlapPhysicalAsync(folder, workingFolder))
                ownFolderKind = "Working";
            else if (await FoldersOverlapPhysicalAsync(folder, exportFolderCheck))
                ownFolderKind = "Export";
            if (ownFolderKind != null)
            {
                outcome.Problem = "That folder is DradeZa's own " + ownFolderKind + " folder (or contains it), so it cannot also be the HEYEX folder. Choose HEYEX folder and pick the HEYEX server's ImagePool.";
                return outcome;
            }

            var verifications = new StringBuilder();
            string layoutProblem = await TryVerifyHeyexLayoutAsync(folder, verifications);
            if (layoutProblem != null)
            {
                outcome.Problem = layoutProblem;
                return outcome;
            }

            StorageApplicationPermissions.FutureAccessList.AddOrReplace(HeyexRootToken, folder, folder.Path);
            outcome.Folder = folder;
            outcome.Verified = verifications.ToString();
            return outcome;
        }

    }
}
