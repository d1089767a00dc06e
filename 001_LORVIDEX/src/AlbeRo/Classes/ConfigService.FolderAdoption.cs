using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.UI.Popups;

namespace AlbeRo.Classes
{
    /// <summary>Locates and remembers the folders the station works with.</summary>
    public static partial class ConfigService
    {
        #region Locating the folders

        /// <summary>The tools folder, or null when it could not be located.</summary>
        public static async Task<StorageFolder> TryGetToolsFolderAsync()
        {
            try
            {
                return await GetToolsFolderAsync();
            }
            catch { return null; }
        }

        /// <summary>Keratograph's own <c>C:\TOPO</c> folder, remembered when it is
        /// really a working Keratograph folder that no other setting claims.
        /// Null when one was remembered already or the folder does not qualify.</summary>
        public static async Task<StorageFolder> TryAdoptDefaultKeratographRootAsync()
        {
            try
            {
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem(KeratographRootToken))
                {
                    return null;
                }
                StorageFolder found = await StorageFolder.GetFolderFromPathAsync(@"C:\TOPO");
                if (found != null && await DescribeKeratographLayoutProblemAsync(found) == null
                                  && await GetOverlappingFolderCategoryAsync(found) == null)
                {
                    StorageApplicationPermissions.FutureAccessList.AddOrReplace(KeratographRootToken, found, found.Path);
                    return found;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>Takes the standard inbox as the inbox when none is set yet,
        /// unless it is the Keratograph folder or the unified folder.</summary>
        public static async Task<StorageFolder> TryAdoptStandardInboxFolderAsync()
        {
            try
            {
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem("InboxRootToken")) return null;
                StorageFolder inbox = await StorageFolder.GetFolderFromPathAsync(DefaultInboxPath);
                StorageFolder export = await GetExportRootFolder(false);
                if (export != null && inbox.Path == export.Path) return null;
                StorageFolder unified = await GetUnifiedFolder();
                if (unified != null && inbox.Path == unified.Path) return null;
                StorageApplicationPermissions.FutureAccessList.AddOrReplace("InboxRootToken", inbox, inbox.Path);
                try
                {
                    App.aTelemetry.TrackEvent("InboxAutoAdopted", new Dictionary<string, string> { { "path", inbox.Path } });
                }
                catch { }
                LogInboxSet("auto-adopt", "launch", inbox.Path);
                return inbox;
            }
            catch { return null; }
        }

        /// <summary>Takes C:\unified_imaging as the unified folder, unless it is
        /// the inbox itself.</summary>
        public static async Task<StorageFolder> TryAdoptStandardUnifiedFolderAsync()
        {
            try
            {
                StorageFolder unified = await StorageFolder.GetFolderFromPathAsync("C:\\unified_imaging");
                if (unified == null) return null;
                StorageFolder inbox = await GetInboxRootFolder();
                if (inbox != null && string.Equals(inbox.Path, unified.Path, StringComparison.OrdinalIgnoreCase)) return null;
                StorageApplicationPermissions.FutureAccessList.AddOrReplace("UnifiedRootToken", unified, unified.Path);
                return unified;
            }
            catch { return null; }
        }

        public static async Task<StorageFolder> GetUnifiedOutputFolder()
        {
            StorageFolder folder = await GetUnifiedFolder();
            if (folder == null) folder = await TryAdoptStandardUnifiedFolderAsync();
            if (folder == null)
            {
                // Not set and not standard: ask before opening the folder picker.
                try
                {
                    if (await Utils.ShowContinueDialogAsync("Please select the Unified Folder in the dialog that follows." + "\nIn most cases this should be set to c:\\unified_imaging\\.", "Unified Folder Not Set"))
                        folder = await PickNonOverlappingUnifiedFolderAsync();
                }
                catch { }
            }
            return folder;
        }

        /// <summary>
        /// Asks which folder is to be the inbox. Returns "standard", "other" or
        /// "later", or "dialog-failed" when the question could not be shown.
        /// </summary>
        static async Task<string> OfferInboxSetupAsync()
        {
            string answer;
            try
            {
                MessageDialog dlg = new MessageDialog(
                    "DradeZa watches one folder, the inbox, for new images from your devices.\n\n"
                    + "Use the standard inbox, C:\\unified_imaging\\inbox? DradeZa creates it if it is not there "
                    + "yet.\n\nChoose another folder only if this site keeps its images somewhere else (a "
                    + "server share, another drive).",
                    "Set up the inbox");
                dlg.Commands.Add(new UICommand { Label = "Use the standard inbox", Id = "standard" });
                dlg.Commands.Add(new UICommand { Label = "Choose another folder", Id = "other" });
                dlg.Commands.Add(new UICommand { Label = "Not now", Id = "later" });
                dlg.DefaultCommandIndex = 0;
                dlg.CancelCommandIndex = 2;
                IAsyncOperation<IUICommand> dialogTask = dlg.ShowAsync();
                _ = App.AppendSupportDiagnosticAsync("Setup", "Inbox question on screen (no inbox chosen yet).", null);
                IUICommand chosen = await dialogTask;
                string head = chosen == null ? null : chosen.Id == null ? null : chosen.Id.ToString();
                answer = head == "standard" || head == "other" ? head : "later";
                _ = App.AppendSupportDiagnosticAsync("Setup", "Inbox question answered: " + answer + ".", null);
            }
            catch (Exception dex)
            {
                _ = App.AppendSupportDiagnosticAsync("Setup", "Inbox question ended without an answer (" + dex.GetType().Name + ").", null);
                answer = "dialog-failed";
            }
            return answer;
        }

        /// <summary>
        /// Searches the folders below <paramref name="root"/>, level by level and
        /// at most six levels deep, for one whose sub-folders match
        /// <paramref name="target"/>. Gives up when the time or the number of
        /// visited folders runs out.
        /// </summary>
        static async Task<bool> HasLocalDataFolderBelowAsync(StorageFolder root, Stopwatch deadline, LocalDataFolderIdentity target)
        {
            List<StorageFolder> level = new List<StorageFolder> { root };
            int visited = 0;
            for (int depth = 0; depth <= 6 && level.Count > 0; depth++)
            {
                List<StorageFolder> next = new List<StorageFolder>();
                foreach (StorageFolder folder in level)
                {
                    if (deadline.Elapsed >= LocalDataLookupTimeout || visited >= LocalDataIdentityMaxVisited) return false;
                    visited++;
                    IReadOnlyList<StorageFolder> children;
                    try
                    {
                        children = await ListChildFoldersAsync(folder, 513u, deadline);
                    }
                    catch { continue; }
                    if (depth > 0 && SameLocalDataIdentity(LocalDataIdentityOf(children, LocalDataIdentityMaxChildren), target)) return true;
                    foreach (StorageFolder child in children)
                        next.Add(child);
                }
                level = next;
            }
            return false;
        }

        /// <summary>The folder at the given path, or null when the path is empty
        /// or the folder cannot be opened.</summary>
        static async Task<StorageFolder> TryGetFolderFromPathAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                return await StorageFolder.GetFolderFromPathAsync(path.Trim());
            }
            catch { return null; }
        }

        #endregion
    }
}
