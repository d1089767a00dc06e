using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.ImageNet5;
using Windows.Storage;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    /// <summary>The IMAGEnet 5 card's helpers the section's pieces call.</summary>
    public sealed partial class ConfigPage
    {
        /// <summary>How many databases are looked through for IMAGEnet's picture tables, and the lowest
        /// OCT JPEG quality the card offers.</summary>
        private const int ImageNet5SchemaScanLimit = 20;

        /// <summary>How often a healthy connection's test is repeated while the card is open.</summary>
        private static readonly TimeSpan ImageNet5ProbeRefreshInterval = TimeSpan.FromMinutes(10);

        private const string ImageNet5PasswordEmptyPlaceholder = "No password saved";

        /// <summary>The local setting that keeps which lanes were on when the card's master switch went off.</summary>
        private const string ImageNet5LanesBeforeOffKey = "imagenet5lanesbeforeoff";

        /// <summary>The setup files the card hands out, bundled with the app.</summary>
        private static readonly string[] ImageNet5SetupFiles = { "CONNECT-ImageNet.cmd", "Enable-ImageNetAccess.ps1" };

        /// <summary>The capture window the image list shows (today, 7d, 30d, all).</summary>
        private string mImageNet5Window = ImageNet5ImageWindow.Today;

        /// <summary>The failure state the setup panel was last opened for, so it opens once per failure.</summary>
        private string mImageNet5SetupOpenedForState;

        // The server name last checked for being this PC, and the answer.
        private static string sImageNet5LocalCheckFor;
        private static bool sImageNet5ServerIsThisPc;

        /// <summary>Marks the capture-window button of the chosen window (buttons tagged today, 7d, 30d, all).</summary>
        private void ApplyImageNet5WindowButtons()
        {
            string chosen = ImageNet5ImageWindow.Normalize(mImageNet5Window);
            foreach (Button button in ButtonsUnder(pivotImageNet5))
            {
                string tag = button.Tag as string;
                if (string.IsNullOrEmpty(tag))
                    continue;
                string key = ImageNet5ImageWindow.Normalize(tag);
                if (!string.Equals(key, tag.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                    continue;
                button.FontWeight = string.Equals(key, chosen, StringComparison.Ordinal) ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private static IEnumerable<Button> ButtonsUnder(DependencyObject root)
        {
            if (root == null)
                yield break;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is Button button)
                    yield return button;
                foreach (Button inner in ButtonsUnder(child))
                    yield return inner;
            }
        }

        /// <summary>Whether the card should lead to the setup file (run on IMAGEnet's PC): the server is not this PC.</summary>
        private static bool ShouldOfferGuidedImageNet5Serial()
        {
            return !ImageNet5ServerIsThisPc();
        }

        /// <summary>The connection as the card's boxes show it now, saved or not.</summary>
        private ImageNet5ConnectionSettings BuildImageNet5SettingsFromControls()
        {
            var selected = cmbImageNet5Server.SelectedItem as DiscoveredSqlServerInstance;
            string server = selected != null ? selected.ConnectValue : (cmbImageNet5Server.Text ?? string.Empty).Trim();
            if (server.Length == 0)
                server = App.aImageNet5Server ?? string.Empty;
            string database = (cmbImageNet5Database.SelectedItem as string) ?? (cmbImageNet5Database.Text ?? string.Empty).Trim();
            if (database.Length == 0)
                database = App.aImageNet5Database ?? string.Empty;
            string login = (txtImageNet5Login.Text ?? string.Empty).Trim();
            string authMode = cmbImageNet5AuthMode.SelectedIndex == 1
                ? ImageNet5ConnectionSettings.AuthModeWindows
                : ImageNet5ConnectionSettings.AuthModeSql;
            return new ImageNet5ConnectionSettings(server, database, login, authMode);
        }

        /// <summary>Forgets the IMAGEnet database file picked on the card.</summary>
        private void ClearImageNet5MdfPath()
        {
            mAppSettings.Values.Remove(ImageNet5MdfPathSetting);
        }

        /// <summary>Keeps the IMAGEnet database file picked on the card.</summary>
        private void SaveImageNet5MdfPath(string path)
        {
            mAppSettings.Values[ImageNet5MdfPathSetting] = (path ?? string.Empty).Trim();
        }

        private const string ImageNet5MdfPathSetting = "imagenet5mdfpath";

        /// <summary>Brings the database drop-down forward (the database is chosen from the server's list).</summary>
        private void SelectImageNet5MdfDropDownTab()
        {
            cmbImageNet5Database.Focus(FocusState.Programmatic);
            cmbImageNet5Database.IsDropDownOpen = mImageNet5Databases.Count > 0;
        }

        /// <summary>An IMAGEnet database file: an .mdf whose name names IMAGEnet.</summary>
        private static bool IsImageNetDatabaseMdf(StorageFile file)
        {
            return file != null
                && string.Equals(file.FileType, ".mdf", StringComparison.OrdinalIgnoreCase)
                && IsImageNetDatabaseName(Path.GetFileNameWithoutExtension(file.Name));
        }

        /// <summary>
        /// Not done here: writing a database file's extended settings into SQL Server is administering IMAGEnet's
        /// SQL Server, which only that PC's server (its administrator, in SQL Server's own tools) can do; the
        /// connector only reads (ApplicationIntent.ReadOnly). The choice of this PC's server is noted in the log.
        /// </summary>
        private Task MirrorImageNet5MdfExtendedSettingsToServerAsync()
        {
            LogImageNet("imagenet5 mdf server=" + (App.aImageNet5Server ?? string.Empty) + " read-only: server settings are IMAGEnet's SQL Server's own");
            return Task.CompletedTask;
        }

        /// <summary>A lane switched on afresh starts watching from now: its saved cursors go, so the next pass
        /// sets them at the database's current end.</summary>
        private void RequestImageNet5FreshLaneBaselines(bool photoLane)
        {
            foreach (string key in photoLane
                ? new[] { "imagenet5-photo-cursor", "imagenet5-photo-backfill-cursor", "imagenet5-photo-backfill-end", "imagenet5-photo-backfill-top" }
                : new[] { "imagenet5-oct-cursor", "imagenet5-oct-backfill-cursor", "imagenet5-oct-backfill-end", "imagenet5-oct-backfill-top" })
                mAppSettings.Values.Remove(key);
        }

        /// <summary>
        /// Whether the picked database file has to be attached before the lane can read it: the connector only
        /// reads an IMAGEnet database the server already serves, so the answer is a sentence when an .mdf was
        /// picked that the server does not list (and false), else none (and true).
        /// </summary>
        private async Task<(string, bool)> EnsureImageNet5AttachNeededAsync(string server = null)
        {
            object raw;
            string mdf = mAppSettings.Values.TryGetValue(ImageNet5MdfPathSetting, out raw) ? raw as string : null;
            if (string.IsNullOrWhiteSpace(mdf))
                return (null, true);
            string database = Path.GetFileNameWithoutExtension(mdf);
            var settings = new ImageNet5ConnectionSettings(server ?? App.aImageNet5Server, database, App.aImageNet5Login, App.aImageNet5AuthMode);
            try
            {
                List<string> databases = await Task.Run(() => ImageNet5SqlReader.ListDatabasesAsync(settings));
                if (databases.Any(name => string.Equals(name, database, StringComparison.OrdinalIgnoreCase)))
                    return (null, true);
                return ("SQL Server " + settings.Server + " does not serve " + database + " yet. Attach it in IMAGEnet's SQL Server (DradeZa only reads), then Test connection.", false);
            }
            catch (Exception ex)
            {
                return ("Could not ask " + settings.Server + " for its databases: " + ImageNet5ConnectorService.UsefulMessage(ex), false);
            }
        }

        /// <summary>Whether a failed connection test was the server refusing this sign-in.</summary>
        private static bool IsAttachLoginRejected(ImageNet5ProbeResult probe)
        {
            return probe != null && !probe.Ok && probe.Category == ImageNet5SqlFailureCategory.LoginFailed;
        }

        /// <summary>Notes in the support log that a lane is being switched on, with the connection it reads.</summary>
        private Task LogImageNet5ProvisioningAsync(string source)
        {
            return App.AppendSupportDiagnosticAsync("ImageNet5Connector",
                "lane switched on source=" + (source ?? string.Empty) + " target=" + ImageNet5ConnectionSettings.FromApp().TargetLabel);
        }

        /// <summary>
        /// The OCT lane went off. Retiring OCT export jobs on IMAGEnet's SQL Server is administering that server,
        /// which only that PC's server can do; the connector keeps nothing there. What is kept here: the OCT roots
        /// the retired jobs name keep their folder grants (nothing is removed), OCT scans already in Working go on
        /// as usual, and each retired root is named in the support log.
        /// </summary>
        private Task PreserveRetiredOctAppRootsAsync(IReadOnlyList<ImageNet5OctAppExportJob> retired)
        {
            if (retired != null && retired.Count > 0)
                LogImageNet("imagenet5 oct lane off retired=" + retired.Count.ToString(CultureInfo.InvariantCulture)
                    + " roots=" + string.Join(";", retired.Where(job => job != null && !string.IsNullOrWhiteSpace(job.Root)).Select(job => job.Root)));
            return Task.CompletedTask;
        }

        /// <summary>The OCT lane is on: the database's OCT data root must be readable; a test names what is missing.</summary>
        private async Task PostMacroMissingAppCaseAddOnsAsync(ImageNet5ConnectionSettings settings)
        {
            if (settings == null || !settings.IsConfigured)
                return;
            ImageNet5ProbeResult probe = await ImageNet5ConnectorService.Instance.ProbeAsync(settings);
            if (probe.Diagnostics != null && !probe.Diagnostics.HasOctRoot)
                txtImageNet5Health.Text = "The IMAGEnet database names no OCT DATA folder, so there are no OCT scans to bring in.";
        }

        /// <summary>Enables Import when rows are selected and nothing is being listed or imported.</summary>
        private void UpdateImageNet5SelectionControls()
        {
            int selected = mImageNet5Images.Count(row => row.IsSelected);
            btnImageNet5ImportSelected.IsEnabled = selected > 0 && !mImageNet5ImportInFlight && !mImageNet5SearchInFlight;
            btnImageNet5ImportSelected.Content = selected > 0
                ? "Import " + selected.ToString(CultureInfo.CurrentCulture) + " selected"
                : "Import selected";
        }

        /// <summary>One row of the image list for a browse item.</summary>
        private static ImageNet5ImageRowVm BuildImageNet5ImageRow(ImageNet5BrowseItem item)
        {
            var row = new ImageNet5ImageRowVm { Item = item };
            row.InDradeZa = DescribeImageNet5Imported(item);
            row.StatusText = item.FileReachable ? (item.AlreadyImported ? "Imported" : "Ready")
                : item.Reachability == ImageNet5Reachability.NeedsGrant ? "Grant the folder first"
                : "File not reachable";
            return row;
        }

        /// <summary>What the list says about an item being in DradeZa already.</summary>
        internal static string DescribeImageNet5Imported(ImageNet5BrowseItem item)
        {
            if (item == null)
                return string.Empty;
            if (item.AlreadyImported)
                return "Imported " + item.ImportedAtUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            switch (item.CloudPresence)
            {
                case ImageNet5CloudPresence.Present:
                    return "Already in DradeZa" + (item.CloudMatchSource == null ? string.Empty : " (" + item.CloudMatchSource + ")");
                case ImageNet5CloudPresence.ExportOnly:
                    return "Only its report is in DradeZa";
                case ImageNet5CloudPresence.Absent:
                    return "Not in DradeZa";
                case ImageNet5CloudPresence.Checking:
                    return "Checking…";
                case ImageNet5CloudPresence.NoMrn:
                    return "No patient ID to check";
                case ImageNet5CloudPresence.PatientNotFound:
                    return "Patient not in DradeZa";
                case ImageNet5CloudPresence.PatientAmbiguous:
                    return "Several DradeZa patients match";
                default:
                    return "Could not check";
            }
        }

        /// <summary>The list's status line: how many images the window holds and how many are in DradeZa.</summary>
        private void UpdateImageNet5ListStatus(long total, string scope, bool checking)
        {
            int shown = mImageNet5Images.Count;
            int already = mImageNet5Images.Count(row => row.Item != null && row.Item.InDradeZaAnySource);
            txtImageNet5BrowseStatus.Text = total.ToString(CultureInfo.CurrentCulture) + " IMAGEnet images " + scope + "; "
                + shown.ToString(CultureInfo.CurrentCulture) + " on this page"
                + (checking ? ", checking which are in DradeZa…" : ", " + already.ToString(CultureInfo.CurrentCulture) + " already in DradeZa.");
        }

        /// <summary>The health line for a connector state.</summary>
        private static string BuildImageNet5HealthMessage(string state)
        {
            switch ((state ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "disabled":
                    return "IMAGEnet watching is off.";
                case "watching":
                    return "Watching IMAGEnet for new photos and scans. DradeZa only reads from it.";
                case "starting":
                    return "Starting the IMAGEnet connection.";
                case "stopped":
                    return "IMAGEnet watching is waiting to start (it runs while signed in to DradeZa).";
                case "autosave disabled":
                    return "IMAGEnet watching needs AutoSave turned on in DradeZa settings.";
                case "not configured":
                    return "Enter the SQL Server, database and login, then Test connection.";
                case "database unreachable":
                    return "Can't reach the IMAGEnet SQL Server. Check the server name, or run CONNECT-ImageNet.cmd on the IMAGEnet PC.";
                case "login failed":
                    return "The IMAGEnet SQL Server rejected the login or database name. Run CONNECT-ImageNet.cmd on the IMAGEnet PC (Get the setup file) and paste the new setup code.";
                case "schema not recognized":
                    return "This IMAGEnet database layout isn't recognized. Send support log.";
                case "store root missing":
                    return "An IMAGEnet image folder can't be opened. Test connection, then grant the folder marked NEEDS GRANT.";
                case "oct root missing":
                    return "The IMAGEnet OCT data folder can't be opened. Test connection, then grant it.";
                case "oct archive folder missing":
                    return "The OCT archive folder can't be opened. Pick the archive folder again.";
                case "access denied":
                    return "No permission to read an IMAGEnet folder. Grant the folder again.";
                case "copy failed":
                    return "DradeZa couldn't copy from IMAGEnet. Send support log if it stays.";
                case "oct decode failed":
                    return "An OCT scan couldn't be converted. Send support log.";
                default:
                    return "IMAGEnet watching is waiting to start. Send support log if it stays.";
            }
        }

        /// <summary>Whether a lane state is a failure the card names beside the connector's own.</summary>
        private static bool IsImageNet5FailureState(string state)
        {
            switch ((state ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "not configured":
                case "database unreachable":
                case "login failed":
                case "schema not recognized":
                case "store root missing":
                case "oct root missing":
                case "oct archive folder missing":
                case "access denied":
                case "copy failed":
                case "oct decode failed":
                case "autosave disabled":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The history line: the backfill window and how far each lane's walk got.</summary>
        private static string BuildImageNet5BackfillText(ImageNet5ConnectorService svc, bool laneOn)
        {
            if (!laneOn)
                return "Older images: off while IMAGEnet watching is off.";
            string window = (App.aImageNet5BackfillWindow ?? "today").Trim().ToLowerInvariant();
            if (window == "off" || window.Length == 0)
                return "Older images: not brought in (history is off).";
            var parts = new List<string>();
            if (App.aImageNet5ConnectorEnabled)
                parts.Add(svc.PhotoWalkPlace.Words("photos"));
            if (App.aImageNet5OctEnabled)
                parts.Add(svc.OctWalkPlace.Words("OCT scans"));
            return "Older images (" + window + "): " + string.Join("; ", parts) + ".";
        }

        /// <summary>Shows one import outcome on its row and moves the count on.</summary>
        private void ShowImageNet5ImportProgress(ImageNet5ImportOutcome outcome, Dictionary<ImageNet5BrowseItem, ImageNet5ImageRowVm> byItem,
            int total, ref int done)
        {
            done++;
            txtImageNet5ImportStatus.Text = "Importing " + done.ToString(CultureInfo.CurrentCulture) + " of "
                + total.ToString(CultureInfo.CurrentCulture) + "…";
            ImageNet5ImageRowVm row;
            if (outcome == null || outcome.Item == null || !byItem.TryGetValue(outcome.Item, out row))
                return;
            row.IsSelected = outcome.Result != ImageNet5ImportResult.Imported && outcome.Result != ImageNet5ImportResult.AlreadyImported && row.IsSelected;
            row.StatusText = outcome.Detail;
            row.InDradeZa = DescribeImageNet5Imported(outcome.Item);
        }

        /// <summary>Imports the chosen rows through the connector's per-row paths, off the UI thread.</summary>
        private Task<ImageNet5ImportSummary> RunImageNet5ImportAsync(List<ImageNet5ImageRowVm> selected, bool reimport,
            IProgress<ImageNet5ImportOutcome> progress)
        {
            List<ImageNet5BrowseItem> items = selected.Select(row => row.Item).Where(item => item != null).ToList();
            return Task.Run(() => ImageNet5ConnectorService.Instance.ImportSelectedAsync(items, reimport, progress));
        }

        /// <summary>Redraws the card and its activity list.</summary>
        private async Task RefreshImageNet5UiAsync()
        {
            RefreshImageNet5Ui();
            await RefreshImageNet5ActivityAsync();
        }

        /// <summary>The connection the connector reads with (the saved one).</summary>
        private static ImageNet5ConnectionSettings CurrentImageNet5ConnectorSettings()
        {
            return ImageNet5ConnectionSettings.FromApp();
        }

        /// <summary>Starts the connector when a lane is on and the app is signed in.</summary>
        private static Task EnsureImageNet5ConnectorStartedAsync(string source)
        {
            if (!App.aImageNet5ConnectorEnabled && !App.aImageNet5OctEnabled)
                return Task.CompletedTask;
            if (!StorageMgr.CheckIfAuthenticated())
                return Task.CompletedTask;
            // The same licence gate as stopOctIfNotLicensedAsync: only an explicit Served starts it.
            if (!CellChekConnectorService.HostSaysServed(CellChekConnectorService.Instance.CloudLicenseState))
                return Task.CompletedTask;
            ImageNet5ConnectorService.Instance.Start();
            App.LogTelemetry("IMAGEnet connector requested from settings", null,
                new Dictionary<string, string> { { "source", source ?? string.Empty } });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The IMAGEnet folder at a full path: opened directly when this app may, else picked in the folder picker
        /// (the path is on the clipboard) and kept as that folder's grant. Null when nothing was picked.
        /// </summary>
        private static async Task<StorageFolder> EnsureStorageFolderAtPathAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                return await StorageFolder.GetFolderFromPathAsync(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
            }
            var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder };
            picker.FileTypeFilter.Add("*");
            StorageFolder picked = await picker.PickSingleFolderAsync();
            if (picked != null)
                ImageNet5ConnectorService.Instance.RegisterBrowsedRoot(picked.Path, path, picked.DisplayName, picked, preserve: false);
            return picked;
        }

        /// <summary>The import the card runs for chosen rows (see <see cref="ImageNet5RowImport"/>).</summary>
        private ImageNet5RowImport _importService
        {
            get { return new ImageNet5RowImport(mImageNet5Images.Select(row => row.Item).Where(item => item != null).ToList()); }
        }

        /// <summary>Imports list items chosen by id, through the connector.</summary>
        private sealed class ImageNet5RowImport
        {
            private readonly List<ImageNet5BrowseItem> mItems;

            internal ImageNet5RowImport(List<ImageNet5BrowseItem> items)
            {
                mItems = items;
            }

            internal Task<ImageNet5ImportSummary> ImportAsync(ImageNet5ConnectionSettings settings, IReadOnlyCollection<Guid> ids,
                bool reimport, IProgress<ImageNet5ImportOutcome> progress)
            {
                var wanted = new HashSet<Guid>(ids ?? new Guid[0]);
                return ImageNet5ConnectorService.Instance.ImportSelectedAsync(mItems.Where(item => wanted.Contains(item.Uid)).ToList(), reimport, progress);
            }
        }

        public sealed partial class ImageNet5ImageRowVm
        {
            /// <summary>The browse item the row shows.</summary>
            public ImageNet5BrowseItem Row => Item;

            /// <summary>The browse item the row shows, as the import progress names it.</summary>
            public ImageNet5BrowseItem Entry => Item;

            public Guid Id => Item == null ? Guid.Empty : Item.Uid;

            /// <summary>The item's id as the import outcome names it.</summary>
            public string Sid => Item == null ? string.Empty : Item.Uid.ToString("N");

            public ImageNet5BrowseStatus Status => ImageNet5BrowseStatusOf.Item(Item);
        }
    }
}
