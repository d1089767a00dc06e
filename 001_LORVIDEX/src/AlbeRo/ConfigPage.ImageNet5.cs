/*
 * Runs the ImageNet5 part of the settings page. It fills the controls from the App static fields,
 * writes user edits back to those fields and to mAppSettings, and drives server discovery,
 * database listing, database-file picking, password storage and the two lane toggles (photos and
 * OCT). The shared mImageNet5SettingsHydrating flag is raised around programmatic control updates
 * so the change handlers return instead of saving what was just loaded. Slow work such as
 * discovery, database listing, probes and provisioning runs through Task.Run, and its outcome is
 * written to txtImageNet5Health. RefreshImageNet5Ui runs after most state changes, and a
 * one-second DispatcherTimer also runs it while the window is visible.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.Connectors;
using AlbeRo.Classes;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Input is trimmed and lowercased before matching, so " Watching" or "PATH MISSING" hit
        /// their cases. Null becomes an empty string and, like any unlisted state, falls to the
        /// default "hasn't started" text.
        /// </summary>
        private static string BuildOptosLocalHealthMessage(string healthState)
        {
            switch ((healthState ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "watching":
                    return "Watching the Optos folder.";
                case "path missing":
                    return "Optos folder not found. Choose Optos folder.";
                case "access denied":
                    return "No permission to read the Optos folder. Choose Optos folder.";
                case "database unreadable":
                    return "Can't read the Optos patient database. Choose Optos folder or send support log.";
                case "database version not recognized":
                    return "Optos database not recognized. Send support log.";
                case "copy failed":
                    return "DradeZa couldn't copy from the Optos folder. Choose Optos folder or send support log.";
                case "autosave disabled":
                    return "Optos watching needs AutoSave turned on in DradeZa settings.";
                case "starting":
                    return "Starting Optos folder watching.";
                case "disabled":
                    return "Optos watching is off.";
                default:
                    return "Optos watching hasn't started. Choose Optos folder, or send support log.";
            }
        }

        private static bool IsAccessDenied(Exception ex)
        {
            // Two tests: the managed UnauthorizedAccessException type, or the Windows
            // access-denied HRESULT carried by any other exception type. A null exception fails
            // both tests and returns false.
            return ex is UnauthorizedAccessException || ex?.HResult == unchecked((int)0x80070005);
        }

        /// <summary>
        /// Fills every ImageNet5 control from the saved App values, then starts the health timer
        /// and fires the background discovery and probe. The page does not wait for that background
        /// work.
        /// </summary>
        private void ImageNet5ConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.ImageNet.Hydrate"))
            {
                // While this flag is set, the selection, text and toggle handlers return early, so
                // loading values here does not save them again. The finally block clears the flag
                // even if a control assignment throws.
                mImageNet5SettingsHydrating = true;
                try
                {
                    // Item sources are bound before the saved values are applied, because the
                    // Apply helpers look for a matching list entry to select and fall back to
                    // plain text when none exists.
                    cmbImageNet5Server.ItemsSource = mImageNet5Servers;
                    cmbImageNet5Database.ItemsSource = mImageNet5Databases;
                    ApplyImageNet5ServerToCombo(App.aImageNet5Server);
                    ApplyImageNet5DatabaseToCombo(App.aImageNet5Database);
                    txtImageNet5Login.Text = App.aImageNet5Login ?? string.Empty;
                    // Maps "windows" (any case, trimmed) to index 1. Any other value, including
                    // null, maps to index 0, the SQL-login mode.
                    cmbImageNet5AuthMode.SelectedIndex = ImageNet5AuthModeValueToIndex(App.aImageNet5AuthMode);
                    ApplyImageNet5PasswordPlaceholder();
                    toggleImageNet5Photos.IsOn = App.aImageNet5ConnectorEnabled;
                    toggleImageNet5Oct.IsOn = App.aImageNet5OctEnabled;
                    cmbImageNet5BackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aImageNet5BackfillWindow);
                    UpdateImageNet5OctArchiveRow(null);
                    cmbImageNet5OctEncoding.SelectedIndex = ImageNet5OctEncodingValueToIndex(App.aImageNet5OctEncoding);
                    cmbImageNet5OctAveraging.SelectedIndex = ImageNet5OctAveragingValueToIndex(App.aImageNet5OctAveraging);
                    // Clamps the saved JPEG quality between ImageNet5SchemaScanLimit and 100
                    // before it reaches the slider; for example, a saved 150 shows as 100.
                    sldImageNet5OctQuality.Value = Math.Min(
                        100,
                        Math.Max(ImageNet5SchemaScanLimit, App.aImageNet5OctJpegQuality));
                    listImageNet5Roots.ItemsSource = mImageNet5Roots;
                    listImageNet5Images.ItemsSource = mImageNet5Images;
                    listImageNet5Activity.ItemsSource = mImageNet5Activity;
                    ApplyImageNet5WindowButtons();
                    UpdateImageNet5BrowseEnabled();
                    RefreshImageNet5ActivityAsync();
                    // The "no roots" hint is shown only when the bound roots collection is empty
                    // at load time.
                    txtImageNet5RootsEmpty.Visibility = mImageNet5Roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                finally
                {
                    mImageNet5SettingsHydrating = false;
                }

                // The timer is created once per page instance and reused across Loaded and
                // Unloaded. Without the null check, each reload would attach another Tick handler
                // and refresh several times a second.
                if (mImageNet5HealthTimer == null)
                {
                    mImageNet5HealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    mImageNet5HealthTimer.Tick += ImageNet5HealthTimer_Tick;
                }

                mImageNet5HealthTimer.Start();
                RefreshImageNet5Ui();
                // Automatic discovery runs only on the first Loaded of this page instance. Later
                // visits keep the list from that run until the user presses Find servers. The
                // discarded task lets Loaded return at once.
                if (!mImageNet5DiscoveryRan)
                {
                    mImageNet5DiscoveryRan = true;
                    _ = RunImageNet5DiscoveryAsync(userInitiated: false);
                }

                // A silent probe starts only when the saved settings are complete enough for
                // IsConfigured; partial settings leave the health text as RefreshImageNet5Ui set
                // it.
                if (ImageNet5ConnectionSettings.FromApp().IsConfigured)
                {
                    _ = RunImageNet5ProbeAsync(userInitiated: false);
                }
            }
        }

        /// <summary>
        /// Stopping rather than discarding the timer lets the next Loaded call Start on the same
        /// instance.
        /// </summary>
        private void ImageNet5ConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            StopImageNet5HealthTimer();
        }

        private void StopImageNet5HealthTimer()
        {
            if (mImageNet5HealthTimer != null)
            {
                mImageNet5HealthTimer.Stop();
            }
        }

        /// <summary>
        /// Skips all work while the app window is hidden. Otherwise it refreshes the UI, then
        /// re-probes only when a probe has already run, that probe succeeded, and
        /// ImageNet5ProbeRefreshInterval has passed since the stored refresh time. A failed probe
        /// is not retried from here.
        /// </summary>
        private void ImageNet5HealthTimer_Tick(object sender, object e)
        {
            if (!IsAppWindowVisible())
            {
                return;
            }
            RefreshImageNet5Ui();
            if (!mImageNet5ProbeAttempted || !mImageNet5LastProbeOk)
            {
                return;
            }

            // Elapsed time is measured in 100-nanosecond ticks of UTC time, compared against the
            // tick count stored in mImageNet5ProbeRefreshedUtcTicks.
            if (DateTimeOffset.UtcNow.UtcDateTime.Ticks - Volatile.Read(ref mImageNet5ProbeRefreshedUtcTicks) >=
                ImageNet5ProbeRefreshInterval.Ticks)
            {
                RunImageNet5ProbeAsync(userInitiated: false);
            }
        }

        /// <summary>
        /// Null becomes an empty string and the value is trimmed. It is then stored both in the App
        /// field read by the connector code and in the persisted "imagenet5server" setting.
        /// </summary>
        private void SaveImageNet5Server(string value)
        {
            App.aImageNet5Server = (value ?? string.Empty).Trim();
            mAppSettings.Values["imagenet5server"] = App.aImageNet5Server;
            RefreshImageNet5Ui();
        }

        private void SaveImageNet5Database(string value)
        {
            App.aImageNet5Database = (value ?? string.Empty).Trim();
            mAppSettings.Values["imagenet5database"] = App.aImageNet5Database;
            RefreshImageNet5Ui();
        }

        /// <summary>
        /// Reacts only when a discovered instance is picked, saving its ConnectValue. Typed text
        /// leaves no such item selected and is handled by TextSubmitted and LostFocus instead.
        /// </summary>
        private void ImageNet5Server_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mImageNet5SettingsHydrating)
            {
                return;
            }
            if (!(cmbImageNet5Server.SelectedItem is DiscoveredSqlServerInstance found))
            {
                return;
            }

            SaveImageNet5Server(found.ConnectValue);
        }

        private void ImageNet5Server_TextSubmitted(object sender, ComboBoxTextSubmittedEventArgs args)
        {
            // Marking the event handled stops the ComboBox from applying the typed text itself;
            // this handler decides what is selected and saved.
            args.Handled = true;
            if (mImageNet5SettingsHydrating)
            {
                return;
            }

            var typed = (args.Text ?? string.Empty).Trim();
            // A discovered entry wins over raw text: typed text that matches an entry selects it.
            // The entry's ConnectValue is saved only when it differs ordinally from the value
            // already stored.
            var discovered = mImageNet5Servers.FirstOrDefault(item => item.Matches(typed));
            if (discovered != null)
            {
                cmbImageNet5Server.SelectedItem = discovered;
                if (!string.Equals(App.aImageNet5Server, discovered.ConnectValue, StringComparison.Ordinal))
                {
                    SaveImageNet5Server(discovered.ConnectValue);
                }
                return;
            }

            // For unmatched text, the text is shown under the hydrating guard so no selection
            // event fires, then saved. ShowSavedAfterSubmit then gets a callback that can re-apply
            // the stored server to the box.
            ShowTypedImageNet5Server(typed);
            SaveImageNet5Server(typed);
            ShowSavedAfterSubmit(cmbImageNet5Server, () => ApplyImageNet5ServerToCombo(App.aImageNet5Server));
        }

        private void ShowTypedImageNet5Server(string typed)
        {
            // Restores the previous flag value instead of clearing it, so a call made inside
            // another hydrating block does not switch the guard off early.
            var wasHydrating = mImageNet5SettingsHydrating;
            mImageNet5SettingsHydrating = true;
            try
            {
                ShowComboText(cmbImageNet5Server, typed);
            }
            finally
            {
                mImageNet5SettingsHydrating = wasHydrating;
            }
        }

        private void ImageNet5Server_LostFocus(object sender, RoutedEventArgs e)
        {
            if (mImageNet5SettingsHydrating)
            {
                return;
            }

            var typed = (cmbImageNet5Server.Text ?? string.Empty).Trim();
            var selected = cmbImageNet5Server.SelectedItem as DiscoveredSqlServerInstance;
            // No action when a discovered entry is selected and the box is empty or still matches
            // that entry; the selection is already saved.
            if (selected != null && (typed.Length == 0 || selected.Matches(typed)))
            {
                return;
            }

            // TypedSettingBox.OnLeave compares the typed text with the saved value. ShowSaved puts
            // the saved server back into the box; Save stores the typed text.
            var leave = TypedSettingBox.OnLeave(typed, App.aImageNet5Server);
            if (leave == TypedSettingBoxLeave.ShowSaved)
            {
                ApplyImageNet5ServerToCombo(App.aImageNet5Server);
                return;
            }

            // When an old entry is still selected but the user typed something else, the typed
            // text is shown first, so the box displays the value about to be saved.
            if (selected != null)
            {
                ShowTypedImageNet5Server(typed);
            }

            if (leave == TypedSettingBoxLeave.Save)
            {
                SaveImageNet5Server(typed);
            }
        }

        private void ImageNet5Database_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mImageNet5SettingsHydrating)
            {
                return;
            }
            // Only string items are saved; a null or cleared selection leaves the stored database
            // unchanged.
            if (!(cmbImageNet5Database.SelectedItem is string name))
            {
                return;
            }

            SaveImageNet5Database(name);
        }

        private void ImageNet5Database_TextSubmitted(object sender, ComboBoxTextSubmittedEventArgs args)
        {
            args.Handled = true;
            if (mImageNet5SettingsHydrating)
            {
                return;
            }

            var typed = (args.Text ?? string.Empty).Trim();
            // Case-insensitive match against the listed names. The stored value takes the listed
            // spelling: typing "photodb" when the list holds "PhotoDB" selects and saves
            // "PhotoDB".
            var match = mImageNet5Databases.FirstOrDefault(name =>
                string.Equals(name, typed, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                cmbImageNet5Database.SelectedItem = match;
                if (!string.Equals(App.aImageNet5Database, match, StringComparison.Ordinal))
                {
                    SaveImageNet5Database(match);
                }
                return;
            }

            // Shows the unmatched text under the hydrating guard, saves it, then lets
            // ShowSavedAfterSubmit re-apply the stored name through the callback.
            var wasHydrating = mImageNet5SettingsHydrating;
            mImageNet5SettingsHydrating = true;
            try
            {
                ShowComboText(cmbImageNet5Database, typed);
            }
            finally
            {
                mImageNet5SettingsHydrating = wasHydrating;
            }

            SaveImageNet5Database(typed);
            ShowSavedAfterSubmit(cmbImageNet5Database, () => ApplyImageNet5DatabaseToCombo(App.aImageNet5Database));
        }

        private void ImageNet5Database_LostFocus(object sender, RoutedEventArgs e)
        {
            // Unlike the server box, leaving the database box does nothing while a list item is
            // selected, so a chosen name is not replaced with its own text.
            if (mImageNet5SettingsHydrating || cmbImageNet5Database.SelectedItem != null)
            {
                return;
            }

            var typed = (cmbImageNet5Database.Text ?? string.Empty).Trim();
            // Outcomes of OnLeave other than ShowSaved and Save leave the box and the stored value
            // as they are.
            switch (TypedSettingBox.OnLeave(typed, App.aImageNet5Database))
            {
                case TypedSettingBoxLeave.ShowSaved:
                    ApplyImageNet5DatabaseToCombo(App.aImageNet5Database);
                    return;
                case TypedSettingBoxLeave.Save:
                    SaveImageNet5Database(typed);
                    return;
            }
        }

        /// <summary>
        /// Selects the discovered instance that matches the trimmed value; if none matches, shows
        /// the value as free text. Either way the guard stops the change handlers from saving.
        /// </summary>
        private void ApplyImageNet5ServerToCombo(string value)
        {
            var target = (value ?? string.Empty).Trim();
            var match = mImageNet5Servers.FirstOrDefault(item => item.Matches(target));
            var wasHydrating = mImageNet5SettingsHydrating;
            mImageNet5SettingsHydrating = true;
            try
            {
                if (match != null)
                {
                    cmbImageNet5Server.SelectedItem = match;
                }
                else
                {
                    ShowComboText(cmbImageNet5Server, target);
                }
            }
            finally
            {
                mImageNet5SettingsHydrating = wasHydrating;
            }
        }

        /// <summary>
        /// The database version of the server helper, matching names case-insensitively; null shows
        /// as empty text.
        /// </summary>
        private void ApplyImageNet5DatabaseToCombo(string value)
        {
            var target = (value ?? string.Empty).Trim();
            var match = mImageNet5Databases.FirstOrDefault(name =>
                string.Equals(name, target, StringComparison.OrdinalIgnoreCase));
            var wasHydrating = mImageNet5SettingsHydrating;
            mImageNet5SettingsHydrating = true;
            try
            {
                if (match != null)
                {
                    cmbImageNet5Database.SelectedItem = match;
                }
                else
                {
                    ShowComboText(cmbImageNet5Database, target);
                }
            }
            finally
            {
                mImageNet5SettingsHydrating = wasHydrating;
            }
        }

        private async void ImageNet5FindServers_Click(object sender, RoutedEventArgs e)
        {
            await RunImageNet5DiscoveryAsync(userInitiated: true);
        }

        /// <summary>
        /// The Find button is disabled for the whole run and re-enabled in finally, even when
        /// discovery throws. The list is refilled on every completed run, but only a user-started
        /// run rewrites the health text.
        /// </summary>
        private async Task RunImageNet5DiscoveryAsync(bool userInitiated)
        {
            btnImageNet5FindServers.IsEnabled = false;
            try
            {
                // Task.Run unwraps the async lambda, so the await yields the finished discovery
                // result whose Instances list is used below.
                var found = (await Task.Run(() => SqlServerDiscovery.DiscoverAsync(SqlServerDiscovery.DefaultTimeout))).Instances;
                RefillImageNet5ServerList(found);
                if (!userInitiated)
                {
                    return;
                }

                // The message depends on the count found. Zero gives one of two pieces of advice,
                // depending on ShouldOfferGuidedImageNet5Serial. One names that instance's
                // ConnectValue. Two or more give a generic "pick one" text.
                txtImageNet5Health.Text = found.Count == 0
                    ? (ShouldOfferGuidedImageNet5Serial()
                        ? "No SQL Server instances found with this Windows user. If IMAGEnet's server is on another PC, leave it opened and sharing, press Get the setup file at the top of this page, then run CONNECT-ImageNet.cmd over there and paste the setup code it shows."
                        : "No SQL Server instances found on this PC or your network. Sign in as the account that ran IMAGEnet or OptosAdapter, or type the server name. You can still type your database and login by hand.")
                    : found.Count == 1
                        ? "Found SQL Server " + found[0].ConnectValue + ". Choose IMAGEnet as the database, then Test connection to log in."
                        : "Found SQL Server instances. If one is IMAGEnet's database server, pick it, then pick IMAGEnet as the database.";
            }
            finally
            {
                btnImageNet5FindServers.IsEnabled = true;
            }
        }

        /// <summary>
        /// Keeps the user's current target across the refill. It uses the selected item's
        /// ConnectValue, otherwise the box text, otherwise the saved App value. That target is
        /// re-applied after the list is cleared and refilled, so a typed server not in the new list
        /// stays as free text.
        /// </summary>
        private void RefillImageNet5ServerList(IReadOnlyList<DiscoveredSqlServerInstance> instances)
        {
            var selected = cmbImageNet5Server.SelectedItem as DiscoveredSqlServerInstance;
            var currentTarget = selected != null
                                ? selected.ConnectValue
                                : (cmbImageNet5Server.Text ?? string.Empty).Trim();
            if (currentTarget.Length == 0)
            {
                currentTarget = App.aImageNet5Server ?? string.Empty;
            }

            var wasHydrating = mImageNet5SettingsHydrating;
            mImageNet5SettingsHydrating = true;
            try
            {
                mImageNet5Servers.Clear();
                foreach (var instance in instances ?? Array.Empty<DiscoveredSqlServerInstance>())
                {
                    mImageNet5Servers.Add(instance);
                }
            }
            finally
            {
                mImageNet5SettingsHydrating = wasHydrating;
            }

            ApplyImageNet5ServerToCombo(currentTarget);
        }

        private async void ImageNet5ListDatabases_Click(object sender, RoutedEventArgs e)
        {
            await FillImageNet5DatabaseListAsync(userInitiated: true);
        }

        private async Task FillImageNet5DatabaseListAsync(bool userInitiated)
        {
            // The settings are read from the controls, not from App fields, so unsaved edits take
            // part in listing.
            var settings = BuildImageNet5SettingsFromControls();
            if (!settings.IsConfigured)
            {
                // When the settings are incomplete, a user-started listing switches both lane
                // toggles off and shows the settings error or a fallback. A background call
                // returns silently.
                if (userInitiated)
                {
                    toggleImageNet5Photos.IsOn = false;
                    toggleImageNet5Oct.IsOn = false;
                    txtImageNet5Health.Text = settings.Error ?? "Fill server and login first.";
                }
                return;
            }

            btnImageNet5ListDatabases.IsEnabled = false;
            try
            {
                // The raw names are fetched on the thread pool, then ranked by schema scan before
                // being shown.
                var names = await Task.Run(() => ImageNet5SqlReader.ListDatabasesAsync(settings));
                await RankImageNet5DatabasesAsync(settings, names);
                if (!userInitiated)
                {
                    return;
                }

                // Counts names containing "imagenet" in any case. The message depends on that
                // count, not on whether the schema scan found picture tables.
                var withImageNet = names.Count(n => n.IndexOf("imagenet", StringComparison.OrdinalIgnoreCase) >= 0);
                txtImageNet5Health.Text = withImageNet == 0
                    ? "Login works. Pictures tables were not found on the databases it could read. Open Microsoft SQL Server Management Studio (Express is fine), connect, expand Databases, find IMAGEnet, and enter its name by hand."
                    : "Databases with IMAGEnet picture tables are first. If IMAGEnet is missing, open Microsoft SQL Server Management Studio (Express), expand Databases, find IMAGEnet, and enter its name by hand.";
            }
            catch (ImageNet5SqlException ex)
            {
                // Only ImageNet5SqlException is caught here; its description is shown only for
                // user-started runs. Other exception types leave this method.
                if (userInitiated)
                {
                    txtImageNet5Health.Text = DescribeImageNet5ListFailure(ex, settings.Server, settings.UsesWindowsAuth);
                }
            }
            finally
            {
                btnImageNet5ListDatabases.IsEnabled = true;
            }
        }

        private async Task RankImageNet5DatabasesAsync(ImageNet5ConnectionSettings settings, List<string> names)
        {
            // The schema scan receives the full name list plus ImageNet5SchemaScanLimit; its
            // WithTables collection marks which names go to the top group.
            var tables = (await Task.Run(() => ImageNet5SqlReader.FindImageNetSchemaDatabasesAsync(settings, names, ImageNet5SchemaScanLimit))).WithTables;
            RefillImageNet5DatabaseList(names, tables);
        }

        /// <summary>
        /// The text depends on the auth mode. Windows auth means the PC's Windows user was refused;
        /// SQL auth means the typed login or password was.
        /// </summary>
        private static string DescribeImageNet5LoginRejected(string server, bool usesWindowsAuth)
        {
            if (usesWindowsAuth)
            {
                return "SQL Server " + server + " didn't accept this PC's Windows user. " +
                       "Fix: press Get the setup file (top of this card), run CONNECT-ImageNet.cmd on the PC where IMAGEnet's SQL Server runs " +
                       "(this PC when IMAGEnet is installed here), and paste the setup code it shows.";
            }

            return "SQL Server " + server + " rejected the login. " +
                   "Fix: re-type the SQL login and password above, or run CONNECT-ImageNet.cmd again on the IMAGEnet PC (Get the setup file, top of this card) and paste its new setup code.";
        }

        private static string DescribeImageNet5ListFailure(ImageNet5SqlException ex, string server, bool usesWindowsAuth)
        {
            // Maps the exception category to advice. Unrecognised categories show the raw SQL
            // error number, formatted invariantly so it does not follow the user's culture
            // settings.
            switch (ex.Category)
            {
                case ImageNet5SqlFailureCategory.Unreachable:
                    return "Can't reach SQL Server " + server + ". Check the name above and that SQL Server is running. " +
                           "New setup? Run CONNECT-ImageNet.cmd on the IMAGEnet PC (Get the setup file, top of this card). " +
                           "You can still type the database name.";
                case ImageNet5SqlFailureCategory.InstanceNotResolved:
                    return "SQL Server " + server + " is running but DradeZa cannot reach it over TCP. " +
                           "Fix: run CONNECT-ImageNet.cmd on that PC (Get the setup file, top of this card) and paste its setup code.";
                case ImageNet5SqlFailureCategory.LoginFailed:
                    return DescribeImageNet5LoginRejected(server, usesWindowsAuth);
                default:
                    return "SQL Server " + server + " would not list its databases (SQL error " + ex.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + "). You can still type the name.";
            }
        }

        private static bool IsImageNetDatabaseName(string name)
        {
            // Case-insensitive substring test; a null name counts as not matching.
            return (name ?? string.Empty).IndexOf("imagenet", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void RefillImageNet5DatabaseList(List<string> names)
        {
            // Without table information, hasTables is false for every name, so ordering uses only
            // the name test and the alphabet.
            RefillImageNet5DatabaseList(names, null);
        }

        /// <summary>
        /// Orders names in three groups, each sorted case-insensitively: names in withTables, then
        /// other names containing "imagenet", then the rest. For example, [Zeta, alpha, ImageNetB,
        /// ImageNetA] with withTables {Zeta} becomes Zeta, ImageNetA, ImageNetB, alpha.
        /// </summary>
        private void RefillImageNet5DatabaseList(List<string> names, ICollection<string> withTables)
        {
            var all = names ?? new List<string>();
            // Membership uses withTables' own Contains, so its comparer decides whether case
            // differences count.
            Func<string, bool> hasTables = n => withTables != null && withTables.Contains(n);
            var ordered = all
                .Where(hasTables)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Concat(all.Where(n => !hasTables(n) && IsImageNetDatabaseName(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                .Concat(all.Where(n => !hasTables(n) && !IsImageNetDatabaseName(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // The saved name is read before the collection is cleared, so the refill cannot change
            // what gets re-applied afterwards.
            var keep = (App.aImageNet5Database ?? string.Empty).Trim();
            var wasHydrating = mImageNet5SettingsHydrating;
            mImageNet5SettingsHydrating = true;
            try
            {
                mImageNet5Databases.Clear();
                foreach (var n in ordered)
                {
                    mImageNet5Databases.Add(n);
                }
            }
            finally
            {
                mImageNet5SettingsHydrating = wasHydrating;
            }

            // With no saved database, the first preferred entry (one with tables or an "imagenet"
            // name) is selected and saved. If there is none, nothing is saved.
            if (keep.Length == 0)
            {
                var preferred = ordered.FirstOrDefault(n => hasTables(n) || IsImageNetDatabaseName(n));
                if (preferred != null)
                {
                    ApplyImageNet5DatabaseToCombo(preferred);
                    SaveImageNet5Database(preferred);
                }
                return;
            }

            // A saved name is re-applied even when it is absent from the new list; it then shows
            // as free text.
            ApplyImageNet5DatabaseToCombo(keep);
        }

        private async void ImageNet5BrowseMdf_Click(object sender, RoutedEventArgs e)
        {
            // The picker is limited to .mdf files; a cancelled pick returns null and nothing
            // changes.
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.ComputerFolder
            };
            picker.FileTypeFilter.Add(".mdf");

            StorageFile file;
            using (App.EnterUiSection("Native.FileOpenPickerFromRowBrowse"))
            {
                file = await picker.PickSingleFileAsync();
            }

            if (file == null)
            {
                return;
            }

            await ApplyImageNet5MdfPickAsync(file);
        }

        /// <summary>
        /// Tries a fixed order of outcomes for the picked file. An already-attached database's name
        /// wins. Otherwise the file path is saved as the local database when no server is set, or
        /// when the server is remote but the file is local. Any other remote server, or an attach
        /// plan other than ConnectFile, switches to the drop-down tab. A file that fails the
        /// database check changes nothing. Otherwise this PC becomes the server.
        /// </summary>
        private async Task ApplyImageNet5MdfPickAsync(StorageFile file)
        {
            var attached = await ImageNet5MdfDatabaseActions.GetAttachedDatabaseNameAsync(file.Path);
            if (attached != null)
            {
                // The stored file path is cleared once a database name is known, so only the
                // attached name is used.
                SaveImageNet5Database(attached);
                ClearImageNet5MdfPath();
                txtImageNet5Health.Text = "That IMAGEnet database file is attached as " + attached + ". Use Test connection to check it.";
                RefreshImageNet5Ui();
                return;
            }

            var localData = ImageNet5ConnectionSettings.IsLocalMachine(App.aImageNet5Server);
            // Example: with an empty saved server, this branch is taken wherever the file sits.
            // The health text then differs only by whether the saved server counted as local.
            if (string.IsNullOrWhiteSpace(App.aImageNet5Server) ||
                (!localData && ImageNet5ConnectionSettings.IsLocalMachine(file.Path)))
            {
                SaveImageNet5MdfPath(file.Path);
                txtImageNet5Health.Text = localData
                    ? "Made this PC the IMAGEnet database server for " + file.Name + ". Use Test connection to check it."
                    : "Made this PC the IMAGEnet database server for " + file.Name + ". If IMAGEnet's database is on another PC, choose it in Database server instead. Use Test connection to check it.";
                RefreshImageNet5Ui();
                return;
            }

            if (!localData)
            {
                SelectImageNet5MdfDropDownTab();
                txtImageNet5Health.Text = ImageNet5MdfDatabaseActions.DescribesDropDownInstead;
                RefreshImageNet5Ui();
                return;
            }

            if (ImageNet5MdfDatabaseActions.PlanAttach(App.aImageNet5Server, file.Path) != ImageNet5MdfAttachPlan.ConnectFile)
            {
                SelectImageNet5MdfDropDownTab();
                txtImageNet5Health.Text = ImageNet5MdfDatabaseActions.DescribesDropDownInstead;
                RefreshImageNet5Ui();
                return;
            }

            // This check comes after the server checks. A rejected file returns before any save or
            // UI refresh.
            if (!IsImageNetDatabaseMdf(file))
            {
                txtImageNet5Health.Text = "That file does not look like an IMAGEnet database. Nothing was changed. Use Browse all.";
                return;
            }

            // Order matters for later reads: the local server name is stored first, then the
            // extended settings are mirrored for that server, then the file path is saved.
            SaveImageNet5Server(ImageNet5MdfDatabaseActions.LocalServerName);
            await MirrorImageNet5MdfExtendedSettingsToServerAsync();
            SaveImageNet5MdfPath(file.Path);
            txtImageNet5Health.Text = "Set up this PC as the database server. If IMAGEnet or Optos show a connection error they'll open again and retry on their own.";
            RefreshImageNet5Ui();
        }

        /// <summary>
        /// A local check uses the instance's IsLocal flag. Otherwise the hosts match when equal
        /// ignoring case or when one is the other plus a dotted suffix: "pc1" matches
        /// "pc1.example.lan" either way round, but not "pc10".
        /// </summary>
        private static bool IsOnMdfHost(DiscoveredSqlServerInstance item, string uncHost, bool local)
        {
            if (local)
            {
                return item.IsLocal;
            }

            return string.Equals(item.Host, uncHost, StringComparison.OrdinalIgnoreCase)
                || item.Host.StartsWith(uncHost + ".", StringComparison.OrdinalIgnoreCase)
                || uncHost.StartsWith(item.Host + ".", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the server part of a UNC path, or null. "\\?\UNC\srv\share\a.mdf" is first
        /// rewritten to "\\srv\share\a.mdf". That path and "\\srv" both give "srv". Drive paths,
        /// other "\\?\" paths and a bare "\\" give null.
        /// </summary>
        private static string UncHostOf(string path)
        {
            var value = (path ?? string.Empty).Trim();
            if (value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
            {
                value = "\\\\" + value.Substring("\\\\?\\UNC\\".Length);
            }

            if (!value.StartsWith("\\\\", StringComparison.Ordinal) || value.StartsWith("\\\\?\\", StringComparison.Ordinal))
            {
                return null;
            }

            var rest = value.Substring(2);
            var slash = rest.IndexOf('\\');
            var host = slash < 0 ? rest : rest.Substring(0, slash);
            return host.Trim().Length == 0 ? null : host.Trim();
        }

        private void ImageNet5Login_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (mImageNet5SettingsHydrating)
            {
                return;
            }
            // Saved on every keystroke, trimmed, because the password vault entry is keyed by this
            // login.
            App.aImageNet5Login = (txtImageNet5Login.Text ?? string.Empty).Trim();
            mAppSettings.Values["imagenet5login"] = App.aImageNet5Login;
            RefreshImageNet5Ui();
        }

        private void ImageNet5Login_LostFocus(object sender, RoutedEventArgs e)
        {
            // The saved-password placeholder is re-checked when the login box loses focus, since a
            // different login may or may not have a stored password.
            ApplyImageNet5PasswordPlaceholder();
        }

        private void ImageNet5AuthMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mImageNet5SettingsHydrating || cmbImageNet5AuthMode.SelectedIndex < 0)
            {
                return;
            }

            // Index 1 stores "windows" and any other valid index stores "sql". Index -1 was
            // excluded above, so a cleared selection does not overwrite the mode.
            App.aImageNet5AuthMode = cmbImageNet5AuthMode.SelectedIndex == 1 ? "windows" : "sql";
            mAppSettings.Values["imagenet5authmode"] = App.aImageNet5AuthMode;
            ApplyImageNet5PasswordPlaceholder();
            RefreshImageNet5Ui();
        }

        private static int ImageNet5AuthModeValueToIndex(string value)
        {
            return string.Equals((value ?? string.Empty).Trim(), "windows", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        private void ApplyImageNet5PasswordPlaceholder()
        {
            // Does nothing when the password box does not exist yet.
            if (pwdImageNet5Password == null)
            {
                return;
            }

            var windows = string.Equals(App.aImageNet5AuthMode, "windows", StringComparison.OrdinalIgnoreCase);
            pwdImageNet5Password.IsEnabled = !windows;
            bool vaulted;
            using (App.EnterUiSection("ConfigPage.ImageNet.VaultRead"))
            {
                // The vault is only read for SQL mode. TryGet's out value is discarded; only
                // whether an entry exists matters for the placeholder.
                vaulted = !windows && ImageNet5Credentials.TryGet(App.aImageNet5Login, out _);
            }
            // Three placeholder texts: Windows mode (box disabled), a stored password for this
            // login, or ImageNet5PasswordEmptyPlaceholder.
            pwdImageNet5Password.PlaceholderText = windows
                ? "Not used with Windows sign-in"
                : vaulted
                    ? "•••• (saved)"
                    : ImageNet5PasswordEmptyPlaceholder;
        }

        private void ImageNet5Password_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveImageNet5PasswordFromBox();
        }

        private void ImageNet5Password_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                SaveImageNet5PasswordFromBox();
                e.Handled = true;
            }
        }

        private void SaveImageNet5PasswordFromBox()
        {
            // An empty box saves nothing, so tabbing through it never clears a stored password.
            if (pwdImageNet5Password == null || string.IsNullOrEmpty(pwdImageNet5Password.Password))
            {
                return;
            }

            var login = (App.aImageNet5Login ?? string.Empty).Trim();
            // A password needs a login to be stored under; without one, focus moves to the login
            // box and the typed password stays in its box.
            if (login.Length == 0)
            {
                txtImageNet5Health.Text = "Enter the SQL login first, then the password is saved for it.";
                txtImageNet5Login.Focus(FocusState.Programmatic);
                return;
            }

            try
            {
                using (App.EnterUiSection("ConfigPage.ImageNet.VaultSave"))
                {
                    // After a successful save the box is cleared, so the secret stays in the vault
                    // rather than in the control, and the placeholder switches to the saved
                    // marker.
                    ImageNet5Credentials.Save(login, pwdImageNet5Password.Password);
                }
                pwdImageNet5Password.Password = string.Empty;
                ApplyImageNet5PasswordPlaceholder();
                txtImageNet5Health.Text = "Password saved for " + login + ". Use Test connection to check it.";
            }
            catch (Exception)
            {
                // Any exception from the vault becomes one generic message; the typed password is
                // left in the box.
                txtImageNet5Health.Text = "The password could not be saved on this machine. Try again or send support log.";
            }
        }

        private async void ImageNet5PhotosToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // true selects the photo lane and false the OCT lane; both toggles pass the same
            // "config_card" source for logging.
            await ApplyImageNet5LaneToggleAsync(toggleImageNet5Photos, true, "config_card");
        }

        private async void ImageNet5OctToggle_Toggled(object sender, RoutedEventArgs e)
        {
            await ApplyImageNet5LaneToggleAsync(toggleImageNet5Oct, false, "config_card");
        }

        /// <summary>
        /// Applies one lane's switch. The new state is written to the App field and persisted
        /// before any server work, and `existed` keeps the previous state. Turning off
        /// deprovisions. Turning on checks the settings, probes or offers an attach, then
        /// provisions. Any failed step on the way on sets the flag, the setting and the toggle back
        /// to off.
        /// </summary>
        private async Task ApplyImageNet5LaneToggleAsync(ToggleSwitch toggle, bool photoLane, string source)
        {
            if (mImageNet5SettingsHydrating)
            {
                return;
            }

            var on = toggle.IsOn;
            var existed = photoLane ? App.aImageNet5ConnectorEnabled : App.aImageNet5OctEnabled;
            if (photoLane)
            {
                App.aImageNet5ConnectorEnabled = on;
                mAppSettings.Values["imagenet5connectorenabled"] = App.aImageNet5ConnectorEnabled ? "true" : "false";
            }
            else
            {
                App.aImageNet5OctEnabled = on;
                mAppSettings.Values["imagenet5octenabled"] = App.aImageNet5OctEnabled ? "true" : "false";
            }

            RefreshImageNet5Ui();
            // NoteLocalMutation runs right after the persisted flag changes, before any server
            // call that may fail.
            MutationFingerprint.NoteLocalMutation();

            if (!on)
            {
                // Switching off a lane that was already off needs no server work.
                if (!existed)
                {
                    return;
                }

                var otherOn = photoLane ? App.aImageNet5OctEnabled : App.aImageNet5ConnectorEnabled;
                // The server counts as shared only when the other lane is on and the settings are
                // complete; this tells Deprovision whether the other lane still needs the server.
                var sharedServer = otherOn && ImageNet5ConnectionSettings.FromApp().IsConfigured;
                try
                {
                    var result = await Task.Run(() => ImageNet5LaneProvisioning.Deprovision(photoLane, sharedServer));
                    if (!photoLane)
                    {
                        // Only the OCT lane passes its retired upload jobs on to be kept; a null
                        // list becomes empty.
                        await PreserveRetiredOctAppRootsAsync(result.RetiredUploadJobs ?? Array.Empty<ImageNet5OctAppExportJob>());
                    }
                    // Deprovision warnings replace the success text, joined with spaces.
                    if (result.Warnings.Count > 0)
                    {
                        txtImageNet5Health.Text = string.Join(" ", result.Warnings);
                    }
                    else
                    {
                        txtImageNet5Health.Text = photoLane
                            ? "Pictures to IMAGEnet is off and its app records were removed from that server."
                            : "DradeZa OCT pictures is off and its app records were removed from that server.";
                    }
                }
                catch (Exception ex)
                {
                    // The lane stays off even when removing the records fails; the message points
                    // to the manual remove button, and the log text passes through
                    // ApplyRedactions.
                    txtImageNet5Health.Text = "Could not remove app records on the server: " + ImageNet5ConnectorService.UsefulMessage(ex) + " You can still press Remove app records.";
                    LogImageNet("imagenet5 deprovision failed source=" + LORVIDEX.Core.Connectors.ConnectorLogSafety.ApplyRedactions(source ?? string.Empty) + " message=" + LORVIDEX.Core.Connectors.ConnectorLogSafety.ApplyRedactions(ex.Message));
                }
                RefreshImageNet5Ui();
                return;
            }

            var settings = BuildImageNet5SettingsFromControls();
            // Incomplete settings stop the switch-on before any server call, and the toggle is set
            // back to off.
            if (!settings.IsConfigured)
            {
                txtImageNet5Health.Text = settings.Error ?? "Enter the database server, database name, and login first.";
                toggle.IsOn = false;
                return;
            }

            if (!existed)
            {
                // Fresh baselines are requested only when the lane was off before this toggle, not
                // when an already-on lane is re-applied.
                RequestImageNet5FreshLaneBaselines(photoLane);
            }

            // Re-applying an already-on lane starts with a probe. For a local server it first
            // tries to revive from the mirror, and after a successful probe it refreshes the
            // mirror.
            if (existed)
            {
                var localData = ImageNet5ConnectionSettings.IsLocalMachine(App.aImageNet5Server);
                if (localData && await ImageNet5LocalStorageSync.TryReviveFromMirrorAsync())
                {
                    ImageNet5LaneProvisioning.RecordAttached(false);
                }
                settings = ImageNet5ConnectionSettings.FromApp();
                var probe = await Task.Run(() => ImageNet5ConnectorService.Instance.ProbeAsync(settings));
                if (probe.Ok && localData)
                {
                    await ImageNet5LaneProvisioning.MirrorLocalDataToAppStorageAsync(settings);
                }
                if (!probe.Ok)
                {
                    var errors = new List<string>();
                    var armed = true;
                    // On a failed probe, the attach check runs first. Windows-auth setups whose
                    // login was rejected run it again for the specific server. Any message either
                    // call returns is collected.
                    var (primary, primaryOk) = await EnsureImageNet5AttachNeededAsync();
                    if (primary != null)
                    {
                        errors.Add(primary);
                    }
                    armed = primaryOk;

                    if (string.Equals(App.aImageNet5AuthMode, "windows", StringComparison.OrdinalIgnoreCase)
                        && IsAttachLoginRejected(probe))
                    {
                        var (rejected, rejectedOk) = await EnsureImageNet5AttachNeededAsync(settings.Server);
                        if (rejected != null)
                        {
                            errors.Add(rejected);
                        }
                        armed = armed && rejectedOk;
                    }

                    // armed is true only when every attach attempt reported success. Settings are
                    // then reloaded from App and the probe runs once more.
                    if (armed)
                    {
                        settings = ImageNet5ConnectionSettings.FromApp();
                        probe = await Task.Run(() => ImageNet5ConnectorService.Instance.ProbeAsync(settings));
                        if (probe.Ok && localData)
                        {
                            await ImageNet5LaneProvisioning.MirrorLocalDataToAppStorageAsync(settings);
                        }
                    }
                    if (!probe.Ok)
                    {
                        // The final failure text is built from the probe's category and
                        // file-attach details. Collected attach messages go in front, and the lane
                        // is rolled back to off.
                        var message = ImageNet5PhotosToggleFailureMessage.Build(
                            settings,
                            ImageNet5ConnectorService.UsefulMessage(probe.Error),
                            probe.Category,
                            probe.MissingDatabaseFileAttachStatus,
                            probe.MissingDatabaseFileAttachError,
                            localData);
                        if (errors.Count > 0)
                        {
                            message = string.Join(" ", errors) + " " + message;
                        }
                        toggle.IsOn = false;
                        if (photoLane)
                        {
                            App.aImageNet5ConnectorEnabled = false;
                            mAppSettings.Values["imagenet5connectorenabled"] = App.aImageNet5ConnectorEnabled ? "true" : "false";
                        }
                        else
                        {
                            App.aImageNet5OctEnabled = false;
                            mAppSettings.Values["imagenet5octenabled"] = App.aImageNet5OctEnabled ? "true" : "false";
                        }

                        txtImageNet5Health.Text = message;
                        LogImageNet("imagenet5 toggle_reject source=" + ConnectorLogSafety.ApplyRedactions(source ?? string.Empty) + " message=" + ConnectorLogSafety.ApplyRedactions(ImageNet5ConnectorService.UsefulMessage(probe.Error)));
                        RefreshImageNet5Ui();
                        return;
                    }
                }
            }
            else
            {
                // For a lane that was off, a non-null message from the attach check aborts the
                // switch-on and is shown; a null message lets provisioning go ahead.
                var (offer, offered) = await EnsureImageNet5AttachNeededAsync();
                if (offer != null)
                {
                    toggle.IsOn = false;
                    if (photoLane)
                    {
                        App.aImageNet5ConnectorEnabled = false;
                        mAppSettings.Values["imagenet5connectorenabled"] = App.aImageNet5ConnectorEnabled ? "true" : "false";
                    }
                    else
                    {
                        App.aImageNet5OctEnabled = false;
                        mAppSettings.Values["imagenet5octenabled"] = App.aImageNet5OctEnabled ? "true" : "false";
                    }

                    txtImageNet5Health.Text = offer;
                    RefreshImageNet5Ui();
                    return;
                }
            }

            try
            {
                if (!existed)
                {
                    // The provisioning log entry is written only the first time a lane is turned
                    // on.
                    await LogImageNet5ProvisioningAsync(source);
                }

                bool sharedServer;
                using (App.EnterUiSection("Provision.ImageNetLane"))
                {
                    // Provision runs on the thread pool and reports whether the other lane shares
                    // the server. The log then records a polling interval of
                    // ImageNet5ProvisioningPolicy.PollingIntervalWithOtherLaneMs when shared,
                    // otherwise 15000 ms.
                    sharedServer = await Task.Run(() => ImageNet5LaneProvisioning.Provision(photoLane));
                }

                LogImageNet("imagenet5 provision_done source=" + ConnectorLogSafety.ApplyRedactions(source ?? string.Empty) + " lane=" + (photoLane ? ImageNet5LaneIds.Photos : ImageNet5LaneIds.Oct) + " pollMs=" + (sharedServer ? ImageNet5ProvisioningPolicy.PollingIntervalWithOtherLaneMs : 15000));
                if (await ImageNet5LocalStorageSync.TryReviveFromMirrorAsync())
                {
                    ImageNet5LaneProvisioning.RecordAttached(false);
                }
                // Settings are reloaded after provisioning and the mirror revive, because those
                // steps may change the App values.
                settings = ImageNet5ConnectionSettings.FromApp();
                // Copying local data to app storage after provisioning happens only the first time
                // the photo lane is turned on against a local server.
                if (!existed
                    && photoLane
                    && ImageNet5ConnectionSettings.IsLocalMachine(App.aImageNet5Server)
                    && settings.IsConfigured)
                {
                    await ImageNet5LaneProvisioning.MirrorLocalDataToAppStorageAsync(settings);
                }
                // Posting the missing add-ons happens only the first time the OCT lane is turned
                // on.
                if (!existed && !photoLane)
                {
                    await PostMacroMissingAppCaseAddOnsAsync(settings);
                }
                // Re-applying a lane gives the short "connected" text. A new lane gets text by
                // lane type and by whether the server is shared (about 10 s delivery when shared,
                // 15 s otherwise).
                var message = existed
                    ? "IMAGEnet photo support connected."
                    : photoLane
                        ? sharedServer
                            ? "Pictures to IMAGEnet is on (delivery ~10s; other lane active). Open a case and grab a live image within ~10s to see it arrive. If it does not, send support log."
                            : "Pictures to IMAGEnet is on (delivery ~15s). Open a case and grab a live image within ~15s to see it arrive. If it does not, send support log."
                        : sharedServer
                            ? "DradeZa OCT pictures is on (C/J picture folders; delivery ~10s when this lane is active). Take an angiography in a macro case while watching IMAGEnet; OCT pictures may trail the rest (often 1–3 minutes). If a picture does not show, send support log."
                            : "DradeZa OCT pictures is on (C/J picture folders; delivery ~15s when this lane is active). Take an angiography in a macro case while watching IMAGEnet; OCT pictures may trail the rest (often 1–3 minutes). If a picture does not show, send support log.";
                LogImageNet("imagenet5 toggle_ok source=" + ConnectorLogSafety.ApplyRedactions(source ?? string.Empty) + " existed=" + existed + " message=" + ConnectorLogSafety.ApplyRedactions(ImageNet5ConnectorService.UsefulMessage(message)));
                txtImageNet5Health.Text = message;
            }
            catch (Exception ex)
            {
                // Any provisioning failure rolls the lane flag, its setting and the toggle back to
                // off.
                if (photoLane)
                {
                    App.aImageNet5ConnectorEnabled = false;
                    mAppSettings.Values["imagenet5connectorenabled"] = App.aImageNet5ConnectorEnabled ? "true" : "false";
                }
                else
                {
                    App.aImageNet5OctEnabled = false;
                    mAppSettings.Values["imagenet5octenabled"] = App.aImageNet5OctEnabled ? "true" : "false";
                }

                toggle.IsOn = false;
                var message = ImageNet5ConnectorService.UsefulMessage(ex);
                // For exceptions other than ImageNet5SqlException the number is null, so this test
                // fails. Only SQL error 1808 appends the status from RefreshReadyStatusAsync.
                if (string.Equals((ex as ImageNet5SqlException)?.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "1808",
                    StringComparison.Ordinal))
                {
                    message += await ImageNet5BytesPerSectorActions.RefreshReadyStatusAsync();
                }
                txtImageNet5Health.Text = message;
                LogImageNet("imagenet5 toggle_fail source=" + ConnectorLogSafety.ApplyRedactions(source ?? string.Empty) + " message=" + ConnectorLogSafety.ApplyRedactions(ex.Message));
            }

            // Reached after both success and a caught failure; the early-exit paths above do their
            // own refresh.
            RefreshImageNet5Ui();
        }
    }
}
