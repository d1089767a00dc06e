/*
 * Drives the IMAGEnet part of the settings page: OCT and backfill choices are saved as soon as
 * they change, a connection probe runs, the declared IMAGEnet folders are listed with their grant
 * state, and the user can grant folders and pick the OCT archive and local data folders. Each
 * selection handler writes the chosen value to an App field and to mAppSettings, and does nothing
 * while mImageNet5SettingsHydrating is set. A probe result from
 * ImageNet5ConnectorService.ProbeAsync is turned into mImageNet5Roots rows by
 * BuildImageNet5RootRow, then into the summary line and the result text. mImageNet5TestInFlight
 * stops the folder handlers from starting during a probe. mImageNet5GrantActive makes
 * RefreshImageNet5Ui return early until a grant, pick or probe step ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using AlbeRo.Classes;
using LORVIDEX.Core.ImageNet5;

namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
        // Moves focus to the first connection field still empty and says what to fill in before
        // the lane can be turned on.
        bool TryFocusFirstEmptyImageNet5Field(out string reason)
        {
            // reason stays null when every field is filled, so callers only need to read it after
            // a false return.
            reason = null;
            // Fields are checked in form order (server, then database, then login), and the first
            // empty one wins, so only one field takes focus and only one reason is given.
            if (string.IsNullOrWhiteSpace(App.aImageNet5Server))
            {
                cmbImageNet5Server.Focus(FocusState.Programmatic);
                reason = "Pick or type the SQL Server first (Find servers lists them), then turn the lane on.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(App.aImageNet5Database))
            {
                cmbImageNet5Database.Focus(FocusState.Programmatic);
                reason = "Pick or type the IMAGEnet database first (List databases shows them), then turn the lane on.";
                return false;
            }
            // A login is required only when the auth mode is not "windows", compared without case;
            // any other mode, null included, needs one.
            if (!string.Equals(App.aImageNet5AuthMode, "windows", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(App.aImageNet5Login))
            {
                txtImageNet5Login.Focus(FocusState.Programmatic);
                reason = "Enter the SQL login first, then turn the lane on.";
                return false;
            }
            return true;
        }

        void ImageNet5BackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The hydration flag is set while saved settings are loaded into the controls, so a
            // change caused by loading is not written back. A SelectedIndex of -1 means the
            // selection was cleared and carries no value.
            if (mImageNet5SettingsHydrating
                || cmbImageNet5BackfillWindow.SelectedIndex < 0)
            {
                return;
            }
            // The saved value comes from the row index, so the row order in the combo box must
            // match BackfillWindowIndexToValue.
            App.aImageNet5BackfillWindow = BackfillWindowIndexToValue(
                cmbImageNet5BackfillWindow.SelectedIndex);
            mAppSettings.Values["imagenet5backfillwindow"] = App.aImageNet5BackfillWindow;
            // The backfill text drawn by RefreshImageNet5Ui depends on this window, so it is
            // redrawn at once.
            RefreshImageNet5Ui();
        }

        // The OCT options panel opens and closes with its chevron.
        void ImageNet5OctOptionsExpander_Click(object sender, RoutedEventArgs e)
        {
            // The panel's own visibility is the only toggle state, and the glyph is chosen from
            // the same test so the two cannot disagree.
            var opening = expImageNet5OctOptions.Visibility == Visibility.Collapsed;
            expImageNet5OctOptions.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            iconImageNet5OctOptions.Text = opening ? "\uE70D" : "\uE76C";
        }

        // "Saved photo format". Written through at once.
        void ImageNet5OctEncoding_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips loading-time changes and a cleared selection, as the backfill window handler
            // does.
            if (mImageNet5SettingsHydrating || cmbImageNet5OctEncoding.SelectedIndex < 0) { return; }

            App.aImageNet5OctEncoding = ImageNet5OctEncodingIndexToValue(
                cmbImageNet5OctEncoding.SelectedIndex);
            // The encoding name is saved, not the row index, so the two mapping methods below must
            // be kept in step with the combo box rows.
            mAppSettings.Values["imagenet5octencoding"] = App.aImageNet5OctEncoding;
        }

        // "Level" — the averaging depth. Written through at once.
        void ImageNet5OctAveraging_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mImageNet5SettingsHydrating || cmbImageNet5OctAveraging.SelectedIndex < 0) { return; }

            App.aImageNet5OctAveraging = ImageNet5OctAveragingIndexToValue(
                cmbImageNet5OctAveraging.SelectedIndex);
            // Saved as an invariant-culture string, so it reads back the same under any regional
            // format.
            mAppSettings.Values["imagenet5octaveraging"] = App.aImageNet5OctAveraging
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // "Saved photo quality". A slider reports a double while the knob is dragged; only a
        // whole number is stored, clamped to the allowed range.
        void ImageNet5OctQuality_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // A slider always has a value, so there is no -1 case here and only the loading guard
            // is needed.
            if (mImageNet5SettingsHydrating) { return; }

            // Math.Round with no mode rounds halves to even: 72.5 becomes 72, and 73.5 becomes 74.
            int quality = (int)System.Math.Round(e.NewValue);
            // Max first raises anything below the ImageNet5SchemaScanLimit constant up to it, then
            // Min caps the result at 100. A value already inside that range passes through
            // unchanged.
            quality = System.Math.Min(100, System.Math.Max(ImageNet5SchemaScanLimit, quality));
            App.aImageNet5OctJpegQuality = quality;
            // The App field and the saved string both hold the clamped whole number, not the
            // slider's double.
            mAppSettings.Values["imagenet5octjpegquality"] = quality
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // One row per saved encoding; an unknown value selects the lossless row.
        static int ImageNet5OctEncodingValueToIndex(string value)
        {
            // Null becomes empty, and the value is trimmed and lower-cased first, so " Baseline "
            // selects row 0. Empty, "lossless" or any unknown text falls to row 1.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "baseline": return 0;
                case "raw": return 2;
                default: return 1;
            }
        }

        static string ImageNet5OctEncodingIndexToValue(int index)
        {
            // Inverse of the mapping above for rows 0 to 2, and any other index, including a stray
            // -1, gives "baseline". Round trip: a saved "RAW" loads as row 2 and is written back
            // as "raw".
            switch (index)
            {
                case 1: return "lossless";
                case 2: return "raw";
                default: return "baseline";
            }
        }

        // One row per saved depth. An unrecognized number (a hand-edited setting) maps to the
        // first row.
        static int ImageNet5OctAveragingValueToIndex(int value)
        {
            // Depth 2 maps to row 1 and depth 3 to row 2. A saved 0, 1 or any other number lands
            // on row 0.
            switch (value)
            {
                case 2: return 1;
                case 3: return 2;
                default: return 0;
            }
        }

        static int ImageNet5OctAveragingIndexToValue(int index)
        {
            // Row 0 and any unexpected index save 0. So a hand-edited 5 loads as row 0, and row 0
            // maps back to 0, not 5.
            switch (index)
            {
                case 1: return 2;
                case 2: return 3;
                default: return 0;
            }
        }

        async void ImageNet5TestConnection_Click(object sender, RoutedEventArgs e)
        {
            // Passing true marks this as a button press, which opens the setup panel and resets
            // the connector before probing.
            try { await RunImageNet5ProbeAsync(true); }
            catch (Exception ex)
            {
                // Observe, never swallow (App.Telemetry): a probe fault must leave a trace.
                App.LogTelemetry("ConfigPage.ImageNet5 step failed", ex);
                // The connector is disabled only when no probe is marked in flight.
                // RunImageNet5ProbeAsync clears that flag in its finally block, so an exception
                // thrown inside the probe normally reaches this branch.
                if (!mImageNet5TestInFlight)
                {
                    try
                    {
                        // A failed test turns the lane off, and the reason passed to Disable
                        // carries the exception message.
                        AlbeRo.Classes.ImageNet5ConnectorService.Instance.Disable("test connection: " + ex.Message);
                        RefreshImageNet5Ui();
                        txtImageNet5TestResult.Text = "The connection test failed: " + ex.Message + " Enable is off again.";
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// userInitiated is true for the Test button and false for re-probes started by code, which
        /// leave the connector state and the setup panel as they are.
        /// </summary>
        async Task RunImageNet5ProbeAsync(bool userInitiated)
        {
            // Test connection must not be re-entrant: two passes would fight over
            // mImageNet5Roots and the master connection.
            const string probeOwner = "test connection";
            // The wait runs only when three things hold: a probe is already marked in flight, the
            // shared ImageNet5SetupPrompt claim names someone other than "test connection", and
            // claiming it now fails.
            if (mImageNet5TestInFlight
                && AlbeRo.Classes.ImageNet5SetupPrompt.Probing != probeOwner
                && !AlbeRo.Classes.ImageNet5SetupPrompt.TryClaimProbe(probeOwner))
            {
                // Another probe holds the claim: wait for it to be released, up to a bounded cap.
                const int probeSettleMilliseconds = 60000;
                // Polls every 120 ms and stops once the other pass clears the in-flight flag or
                // this owner holds the claim. 60000 / 120 gives at most 500 polls, about a minute.
                for (int waited = 0; waited < probeSettleMilliseconds
                    && mImageNet5TestInFlight
                    && AlbeRo.Classes.ImageNet5SetupPrompt.Probing != probeOwner;
                    waited += 120)
                {
                    await Task.Delay(120);
                }
                // One last claim attempt is made after the wait. If the other pass still holds the
                // claim, the user is told to retry instead of a second pass starting.
                if (mImageNet5TestInFlight
                    && AlbeRo.Classes.ImageNet5SetupPrompt.Probing != probeOwner
                    && !AlbeRo.Classes.ImageNet5SetupPrompt.TryClaimProbe(probeOwner))
                {
                    txtImageNet5TestResult.Text = "A probe step has not returned; leave the sign-in"
                        + " prompt open if one is on screen, then press Test again.";
                    return;
                }
            }
            // Read before the try, so the finally block releases the shared claim only when it
            // names this owner; a claim held by another owner is left alone.
            bool ownsProbeClaim = AlbeRo.Classes.ImageNet5SetupPrompt.Probing == probeOwner;
            // The previous grant flag is put back in the finally block, so a probe started during
            // a grant step does not end that step's hold on the health refresh.
            bool grantActiveBefore = mImageNet5GrantActive;
            // Holding the grant flag makes RefreshImageNet5Ui return early while the probe runs,
            // so the health refresh does not redraw the panel over the probe's progress text.
            mImageNet5GrantActive = true;
            mImageNet5TestInFlight = true;
            // The UI section wraps the whole try/finally, so the finally block runs before the
            // section is left.
            using (App.EnterUiSection("ConfigPage.ImageNet5.Probe"))
            try
            {
                txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.LightGray);
                txtImageNet5TestResult.Text = "Ask the SQL server what it knows…";

                // The settings are rebuilt from the App fields on every test, so edits made since
                // the last test are used.
                var settings = Classes.ImageNet5ConnectionSettings.FromApp();
                // This early return still passes through the finally block, which clears the flags
                // and refreshes the panel.
                if (!settings.IsConfigured)
                {
                    txtImageNet5TestResult.Text = "Enter the SQL server, login, password and database first.";
                    return;
                }

                // Only a button press expands the setup panel; a background re-probe does not open
                // it.
                if (userInitiated) { SetImageNet5SetupExpanded(true); }

                // A deliberately repeated test is an explicit restart signal: never replay a stale
                // Disabled state. Programmatic re-probes leave the switch as the user left it.
                if (userInitiated) { AlbeRo.Classes.ImageNet5ConnectorService.Instance.Reset(); }

                Classes.ImageNet5ProbeResult probe
                    = await Classes.ImageNet5ConnectorService.Instance.ProbeAsync(settings);

                // A probe still waiting for an answer at a prompt hands back nothing; rendering that
                // would look as if the test had ended.
                if (probe == null) { return; }

                // The folder list, the summary and the result text are all redrawn from this one
                // probe object.
                RenderImageNet5Probe(probe);
            }
            finally
            {
                if (ownsProbeClaim) { AlbeRo.Classes.ImageNet5SetupPrompt.ReleaseProbing(); }
                mImageNet5TestInFlight = false;
                mImageNet5GrantActive = grantActiveBefore;
                // Runs after the flags are restored, so it is skipped only if an outer grant step
                // still holds the flag.
                RefreshImageNet5Ui();
            }
        }

        /// <summary>
        /// Joins server, database and login with "|", for example "srv|IMAGEnet|reader". Two setups
        /// with the same three values give the same key.
        /// </summary>
        static string ImageNet5SettingsKey()
        {
            var settings = Classes.ImageNet5ConnectionSettings.FromApp();
            return settings.Server + "|" + settings.Database + "|" + settings.Login;
        }

        /// <summary>
        /// Uses the auth mode in place of the database, so switching databases on the same server
        /// keeps the key, for example "srv|reader|windows".
        /// </summary>
        static string ImageNet5ServerKey()
        {
            var settings = Classes.ImageNet5ConnectionSettings.FromApp();
            return settings.Server + "|" + settings.Login + "|" + settings.AuthMode;
        }

        // Lists the folders the probe found and writes its one-paragraph verdict.
        void RenderImageNet5Probe(Classes.ImageNet5ProbeResult probe)
        {
            // The list is cleared first, so a failed or empty probe never leaves rows from an
            // earlier test on screen.
            mImageNet5Roots.Clear();
            // A null probe shows an orange notice and the empty-list label instead of a verdict.
            if (probe == null)
            {
                txtImageNet5TestResult.Text = "The connection test returned nothing.";
                txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.Orange);
                txtImageNet5RootsEmpty.Visibility = Visibility.Visible;
                return;
            }
            // A null Roots array is treated as empty, so the loop and the empty-list label still
            // work.
            foreach (Classes.ImageNet5RootStatus r in probe.Roots ?? Array.Empty<Classes.ImageNet5RootStatus>())
                mImageNet5Roots.Add(BuildImageNet5RootRow(r));
            txtImageNet5RootsEmpty.Visibility = mImageNet5Roots.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // The summary is updated before the failure return below, so the folder states show
            // even when the test failed.
            UpdateImageNet5RootsSummary();

            // A full failure is one that is not Ok and has no photo counts. A result that is not
            // Ok but still has Photos goes on to the full message, with the failure sentence
            // appended further down.
            if (!probe.Ok && probe.Photos == null)
            {
                txtImageNet5TestResult.Text = string.IsNullOrWhiteSpace(probe.FailureSentence)
                    ? "The connection test failed." : probe.FailureSentence;
                txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.Orange);
                return;
            }
            // The OCT archive row is updated only on the paths that reach the full message.
            UpdateImageNet5OctArchiveRow(probe);
            string db = string.IsNullOrWhiteSpace(probe.DatabaseName) ? "(unnamed)" : probe.DatabaseName;
            string version = string.IsNullOrWhiteSpace(probe.ServerVersion) ? "unknown version" : probe.ServerVersion;
            // Counts rows that are needed and still wait for a grant. Optional and unused folders
            // never add to the "needs a grant" sentence.
            int parked = mImageNet5Roots.Count(row => row.NeedsGrant && row.IsNeeded);
            // Example with no notice, database "IMAGEnet", version "15.0", 120 patients, photos
            // 2/10/40/900, 30 OCT scans with none archived, and one parked folder: "Connected to
            // IMAGEnet (SQL Server 15.0). Patients: 120. Photos: 2 today · 10 in the last 7 days ·
            // 40 in the last 30 days · 900 all time. OCT scans on file: 30. 1 folder needs a grant
            // (see IMAGEnet folders below)."
            string msg = (string.IsNullOrWhiteSpace(probe.Notice) ? string.Empty : probe.Notice + " ")
                + "Connected to " + db + " (SQL Server " + version + "). "
                + "Patients: " + probe.Patients.ToString(System.Globalization.CultureInfo.CurrentCulture) + ". "
                + (probe.Photos == null
                    ? "Photos: unavailable. "
                    : "Photos: " + probe.Photos.Today.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        + " today · " + probe.Photos.Last7Days.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        + " in the last 7 days · " + probe.Photos.Last30Days.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        + " in the last 30 days · " + probe.Photos.AllHistory.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        + " all time. ")
                + "OCT scans on file: " + (probe.OctDatasets == null
                    ? "unavailable"
                    : probe.OctDatasets.AllHistory.ToString(System.Globalization.CultureInfo.CurrentCulture))
                + (probe.OctArchived > 0
                    ? " (" + probe.OctArchived.ToString(System.Globalization.CultureInfo.CurrentCulture)
                      + " archived by the Maestro" + (string.IsNullOrWhiteSpace(App.aImageNet5OctArchiveFolder)
                          ? " — pick the OCT archive folder below or they are skipped"
                          : probe.OctArchiveFolderReadable ? ", archive folder OK" : " — the archive folder cannot be opened")
                      + ")" : string.Empty)
                + "." + (parked > 0
                    ? " " + parked.ToString(System.Globalization.CultureInfo.CurrentCulture)
                      + " folder" + (parked == 1 ? " needs" : "s need") + " a grant (see IMAGEnet folders below)."
                    : string.Empty);
            // A partial result keeps every count and adds the failure sentence, or a default
            // layout message when the probe gives none.
            if (!probe.Ok)
            {
                msg += " " + (string.IsNullOrWhiteSpace(probe.FailureSentence)
                    ? "The database layout was not recognized." : probe.FailureSentence);
            }
            txtImageNet5TestResult.Text = msg;
            // The text is green only when Ok is true, and orange whenever the layout was not
            // recognized.
            txtImageNet5TestResult.Foreground = probe.Ok
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 159, 212, 159))
                : new SolidColorBrush(Windows.UI.Colors.Orange);
        }

        /// <summary>
        /// A declared path can be opened from this PC when it is a UNC path or when the SQL server
        /// is this machine. "\\srv\share" always fits, "D:\Images" fits only on the server itself,
        /// and an empty path never does.
        /// </summary>
        static bool ImageNet5PathFitsHere(string declared)
        {
            string clip = (declared ?? string.Empty).Trim();
            if (clip.Length == 0) { return false; }
            return clip.StartsWith(@"\\", StringComparison.Ordinal)
                || ImageNet5ServerIsThisPc();
        }

        static bool ImageNet5ServerIsThisPc()
        {
            // An empty server name is never treated as local.
            string server = (App.aImageNet5Server ?? string.Empty).Trim();
            if (server.Length == 0) { return false; }
            // The verdict is cached in two static fields, keyed by the exact server string.
            // Repeated row builds reuse it, and any change to the server text forces a new check.
            if (string.Equals(server, sImageNet5LocalCheckFor, StringComparison.Ordinal))
            {
                return sImageNet5ServerIsThisPc;
            }
            // Strips a "tcp:" prefix, then cuts at the first backslash or comma, so
            // "tcp:PC1\SQLEXPRESS,1433" gives the host "PC1".
            string host = server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)
                ? server.Substring(4) : server;
            int cut = host.IndexOfAny(new char[] { '\\', ',' });
            host = (cut >= 0 ? host.Substring(0, cut) : host).Trim();
            // IsLocalServerName gets the full server string and IsThisMachine gets the bare host;
            // either one answering yes marks the server as local.
            bool thisPc = ImageNet5SetupCode.IsLocalServerName(server)
                || (host.Length > 0 && AlbeRo.Classes.SqlServerDiscovery.IsThisMachine(host));
            sImageNet5LocalCheckFor = server;
            sImageNet5ServerIsThisPc = thisPc;
            return thisPc;
        }

        // One row per declared IMAGEnet folder: which usage it serves, whether it is needed, and
        // what the user must do when it is not yet readable.
        static ConfigPage.ImageNet5RootRowVm BuildImageNet5RootRow(Classes.ImageNet5RootStatus root)
        {
            // The label falls back from the usage name to "Usage N", and then to "Folder" when no
            // usage number is known either.
            string label = !string.IsNullOrWhiteSpace(root.UsageName)
                ? root.UsageName
                : (root.Usage.HasValue
                    ? "Usage " + root.Usage.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "Folder");
            // A missing usage becomes -1, which is neither needed nor optional.
            int usage = root.Usage ?? -1;
            // Usages 0, 1 and 5 are needed; the row text describes 5 as the OCT scan source and
            // the other two as photo sources. Usage 2 is optional, and every other value is not
            // needed.
            bool needed = usage == 0
                       || usage == 1
                       || usage == 5;
            bool optional = usage == 2;
            // The child count shows only for a parent with more than one child. A parent with 3
            // children reads "path (3 folders)"; a parent with 1 child reads just the path.
            bool many = root.IsParent && root.ChildCount > 1;
            string many_text = root.ChildCount
                .ToString(System.Globalization.CultureInfo.CurrentCulture) + " folders";
            string location = string.IsNullOrWhiteSpace(root.Location)
                ? "(no path declared)"
                : (many ? root.Location + " (" + many_text + ")" : root.Location);

            // The share example is used only in the missing-grant text below.
            string share = ImageNet5RootGrouping.SuggestShareExample(root.Location);
            string state;
            string grantLabel;
            bool needs_grant = false;
            // Granted and Direct are the two readable states. Every other state, including an
            // unrecognized one, is treated as needing a grant.
            switch (root.State)
            {
                case Classes.ImageNet5RootState.Granted:
                    // "granted as" appears only when the granted path differs from the declared
                    // one, ignoring case, for example D:\Img declared but \\pc\Img granted.
                    state = string.IsNullOrWhiteSpace(root.GrantedPath)
                            || string.Equals(root.GrantedPath, root.Location, StringComparison.OrdinalIgnoreCase)
                        ? "OK — granted"
                        : "OK — granted as " + root.GrantedPath;
                    grantLabel = "Change folder...";
                    break;
                case Classes.ImageNet5RootState.Direct:
                    state = "OK — readable";
                    // A folder that is already readable can still be granted, which is why the
                    // button text differs.
                    grantLabel = "Grant anyway...";
                    break;
                default:
                    needs_grant = true;
                    string which = usage == 5
                        ? "DradeZa reads new OCT scans (.fda) from here"
                        : "DradeZa reads new photos from here";
                    // For needed folders, the instructions follow ImageNet5PathFitsHere: paste
                    // from the clipboard when the path opens here, otherwise pick the folder, with
                    // a share example when one can be suggested.
                    state = needed
                        ? "NEEDS GRANT — " + which + ". Press Grant folder...: "
                            + (ImageNet5PathFitsHere(root.Location)
                                ? "its path goes on the clipboard; press Ctrl+V in the Folder box, then Select Folder"
                                : "pick this folder" + (string.IsNullOrWhiteSpace(share)
                                    ? string.Empty : " (from another PC: its share, e.g. " + share + ")"))
                            + "."
                        : (optional ? "not granted — only needed to bring in archived photos"
                            : "not granted — not used by DradeZa");
                    grantLabel = "Grant folder...";
                    break;
            }
            // The suffix shows the row's role in its label. The summary line reuses these labels
            // when it lists missing grants.
            if (!needed && !optional) { label += " (not needed)"; }
            else if (optional) { label += " (archived photos)"; }

            // IsParent takes the "many" flag, not root.IsParent, so a parent with only one child
            // is not shown as a group.
            return new ConfigPage.ImageNet5RootRowVm
            {
                DeclaredLocation = root.Location,
                UsageLabel = label,
                Location = location,
                StateText = state,
                GrantLabel = grantLabel,
                NeedsGrant = needs_grant,
                ChildCount = root.ChildCount,
                IsParent = many,
                IsNeeded = needed,
                IsOptional = optional
            };
        }

        // One-line verdict above the folder list so the user need not read every row to know
        // whether anything blocks copying. The list is expanded once, the first time a missing
        // grant appears; a manual close afterwards is respected.
        void UpdateImageNet5RootsSummary()
        {
            // The null check lets this method run even before the summary control exists.
            if (txtImageNet5RootsSummary == null) { return; }
            if (mImageNet5Roots.Count == 0)
            {
                txtImageNet5RootsSummary.Text = "IMAGEnet folders: listed after Test connection.";
                txtImageNet5RootsSummary.Foreground = new SolidColorBrush(Windows.UI.Colors.LightGray);
                return;
            }
            // Only needed rows count as missing or OK; the rest are reported as not needed.
            // Example: 3 needed rows with 1 missing, plus 2 other rows, gives "IMAGEnet folders: 1
            // needs a grant (label) · 2 OK · 2 not needed".
            var needed = mImageNet5Roots.Where(row => row.IsNeeded).ToList();
            int missing = needed.Count(row => row.NeedsGrant);
            int readable = needed.Count - missing;
            int not_needed = mImageNet5Roots.Count - needed.Count;
            string text;
            Windows.UI.Color color;
            if (missing > 0)
            {
                string which = string.Join(", ", needed.Where(row => row.NeedsGrant).Select(row => row.UsageLabel));
                text = "IMAGEnet folders: " + missing.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + (missing == 1 ? " needs a grant (" : " need a grant (") + which + ") · "
                    + readable.ToString(System.Globalization.CultureInfo.CurrentCulture) + " OK";
                color = Windows.UI.Colors.Orange;
                // The auto-expand flag is not cleared here, so a later missing grant leaves the
                // panel as the user last set it.
                if (!mImageNet5RootsAutoExpanded)
                {
                    mImageNet5RootsAutoExpanded = true;
                    SetImageNet5RootsExpanded(true);
                }
            }
            else
            {
                text = "IMAGEnet folders: all " + readable.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + " needed folder" + (readable == 1 ? string.Empty : "s") + " OK";
                color = Windows.UI.Color.FromArgb(255, 159, 212, 159);
            }
            if (not_needed > 0)
            {
                text += " · " + not_needed.ToString(System.Globalization.CultureInfo.CurrentCulture) + " not needed";
            }
            txtImageNet5RootsSummary.Text = text;
            txtImageNet5RootsSummary.Foreground = new SolidColorBrush(color);
        }

        void ImageNet5RootsToggle_Click(object sender, RoutedEventArgs e)
        {
            // The panel's visibility is the toggle state, as with the OCT options chevron.
            SetImageNet5RootsExpanded(panelImageNet5Roots.Visibility == Visibility.Collapsed);
        }

        void SetImageNet5RootsExpanded(bool open)
        {
            panelImageNet5Roots.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            iconImageNet5Roots.Text = open ? "\uE70D" : "\uE76C";
        }

        // Grants one missing folder:
        //  1. Broker the declared location and explain what to do for THIS row.
        //  2. Put the declared path on the clipboard when it can be opened from this PC, so it can
        //     be pasted into the picker's Folder box.
        //  3. Open the folder picker.
        //  4. Register the chosen folder with the connector and re-probe.
        async void ImageNet5GrantRoot_Click(object sender, RoutedEventArgs e)
        {
            // A grant is ignored while a probe runs, since both would rebuild mImageNet5Roots.
            if (mImageNet5TestInFlight) { return; }
            var button = sender as Button;
            // The row comes from the button's DataContext. A sender that is not a Button, or a
            // button outside a row, gives null and nothing happens.
            var row = button?.DataContext as ConfigPage.ImageNet5RootRowVm;
            if (row == null) { return; }

            // Holding the flag keeps RefreshImageNet5Ui from overwriting the instructions while
            // the picker is open; the finally block clears it.
            mImageNet5GrantActive = true;
            // GrantBusy marks this row until the finally block.
            row.GrantBusy = true;
            bool granted = false;
            using (App.EnterUiSection("ConfigPage.ImageNet5.GrantRoot"))
            try
            {
                await AlbeRo.Classes.ImageNet5ConnectorService.Instance.BrokerPathForWriteAsync(
                    row.DeclaredLocation);
                string declared = (row.DeclaredLocation ?? string.Empty).Trim();
                string folderNote = "IMAGEnet folders";
                bool pathFits = ImageNet5PathFitsHere(declared);
                bool onClipboard = false;
                // Only a path that fits this PC goes on the clipboard. For other paths, the
                // instruction offers the share form or says the clipboard is empty.
                if (pathFits)
                {
                    var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    package.SetText(declared);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                    onClipboard = true;
                }
                string share = ImageNet5RootGrouping.SuggestShareExample(declared);
                // There are two openings: paste-and-select when the path fits here, or the share
                // form or an empty-clipboard note when it does not. The closing advice about
                // Select Folder and 'Use this exact folder' is shared by both and shown again on
                // cancel.
                string instruction = (pathFits
                    ? "Its path is on the clipboard — press Ctrl+V in the Folder box and then"
                      + " Select Folder. (Pasting there is harmless even if Select Folder is not"
                      + " what opens: the path only enters a folder box, and 'Use this exact"
                      + " folder' closes without granting anything.) If Ctrl+V does not paste,"
                      + " type: " + (string.IsNullOrWhiteSpace(declared) ? "(no path declared)" : declared)
                    : (string.IsNullOrWhiteSpace(share)
                        ? "Nothing is on the clipboard (this location is declared on another PC)."
                        : "Authorize from THIS PC with its \\\\server\\share form: " + share)
                      + " Letters can be typed without pressing the key — Windows Search slides away"
                      + " ~1.2 s after the last keystroke once the Folder box has the text")
                    + ". Select Folder asks Windows to restore the node saved with the picker's own"
                    + " Authorize Access right; if that errors, Cancel and use 'Use this exact"
                    + " folder'. Do not trust that window's Authorize button: it still rejects"
                    + " merely restored nodes even with this app at full trust.";
                // The trimmed path is stored back on the row, so registration, SmartPaste and the
                // finally block all use the same string.
                row.DeclaredLocation = declared;
                txtImageNet5TestResult.Text = folderNote + ": "
                    + (string.IsNullOrWhiteSpace(declared) ? "(no path declared)" : declared)
                    + ". " + instruction;
                txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.LightGray);

                // A FolderPicker throws if FileTypeFilter is empty, so "*" is added even though
                // only folders are picked.
                var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
                picker.FileTypeFilter.Add("*");
                // Only the first entry the connector adds is used, as the commit button text. With
                // no entries, the picker keeps its default text.
                var guide = new Dictionary<string, string>();
                AlbeRo.Classes.ImageNet5ConnectorService.Instance.AddComputerBrowseGuide(guide, declared);
                foreach (var pair in guide) { picker.CommitButtonText = pair.Value; break; }
                guide.Clear();
                var picked = await picker.PickSingleFolderAsync();
                // On cancel, a null path is registered for the declared location and the
                // instructions stay on screen. granted stays false, so the finally block resolves
                // the folder as not granted.
                if (picked == null)
                {
                    AlbeRo.Classes.ImageNet5ConnectorService.Instance.RegisterBrowsedRoot(
                        null, row.DeclaredLocation, string.Empty, null, preserve: false);
                    txtImageNet5TestResult.Text =
                        "No folder was picked for " + row.DeclaredLocation + ". " + instruction;
                    return;
                }
                string remembered = string.Empty;
                try
                {
                    // If adding to the FutureAccessList fails, remembered is left empty and the
                    // grant goes on.
                    remembered = StorageApplicationPermissions.FutureAccessList.Add(
                        picked, "ImageNet5 root grant");
                }
                catch { remembered = string.Empty; }
                bool typed_by_hand = false;
                // Registers the picked folder for the declared location, passing the StorageFolder
                // itself along with its path and display name.
                AlbeRo.Classes.ImageNet5ConnectorService.Instance.RegisterBrowsedRoot(
                    picked.Path, row.DeclaredLocation, picked.DisplayName, picked, preserve: false,
                    typedByHand: typed_by_hand);
                // typed_by_hand is false at this point, so SmartPaste records Verdict.Changed for
                // this location.
                SmartPaste.Remember(row.DeclaredLocation,
                    typed_by_hand ? SmartPaste.Verdict.Accepted : SmartPaste.Verdict.Changed);

                txtImageNet5TestResult.Text = "Checking the database: " + (row.DeclaredLocation ?? string.Empty) + " will be read from here directly.";
                Classes.ImageNet5ProbeResult probe;
                // If the probe throws after the grant, the error is reported without disabling the
                // connector, because the folder is already registered. granted stays false.
                try
                {
                    probe = await Classes.ImageNet5ConnectorService.Instance.ProbeAsync(
                        Classes.ImageNet5ConnectionSettings.FromApp());
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("ConfigPage.ImageNet5 step failed", ex);
                    txtImageNet5TestResult.Text = "Folder grant saved from here, but the database probe hit a problem: " + ex.Message;
                    txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.Orange);
                    return;
                }
                // A null result means the probe is still waiting at a prompt. The grant stays
                // registered but is resolved as not granted in the finally block.
                if (probe == null)
                {
                    txtImageNet5TestResult.Text = "Folder grant saved from here; the database check is still waiting for an answer at a prompt.";
                    return;
                }
                // Rebuilds the rows from the fresh probe, so this row shows its new state. Unlike
                // RenderImageNet5Probe, this path shows probe.Message instead of the counts.
                mImageNet5Roots.Clear();
                if (probe.Roots != null)
                {
                    foreach (Classes.ImageNet5RootStatus r in probe.Roots)
                    {
                        mImageNet5Roots.Add(BuildImageNet5RootRow(r));
                    }
                }
                txtImageNet5RootsEmpty.Visibility = mImageNet5Roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateImageNet5RootsSummary();
                // Set only once a non-null probe has returned. A probe that is not Ok still
                // counts, because the folder itself was registered.
                granted = true;
                txtImageNet5TestResult.Text = probe.Ok
                    ? probe.Message
                    : (string.IsNullOrWhiteSpace(probe.FailureSentence)
                        ? "The service still could not open the database. Recheck SQL login / firewall."
                        : probe.FailureSentence);
                txtImageNet5TestResult.Foreground = probe.Ok
                    ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 159, 212, 159))
                    : new SolidColorBrush(Windows.UI.Colors.Orange);
            }
            catch (Exception ex)
            {
                // Any other failure, including one from brokering, the clipboard or the picker,
                // turns the connector off and names the grant step as the reason.
                App.LogTelemetry("ConfigPage.ImageNet5 step failed", ex);
                try
                {
                    AlbeRo.Classes.ImageNet5ConnectorService.Instance.Disable("grant folder: " + ex.Message);
                    RefreshImageNet5Ui();
                    txtImageNet5TestResult.Text = "The grant step failed: " + ex.Message + " Enable is off again.";
                    txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.Orange);
                }
                catch { }
            }
            finally
            {
                // A cancel or a fault leaves the folder unverified.
                AlbeRo.Classes.ImageNet5ConnectorService.Instance.ResolveReason(
                    row.DeclaredLocation, granted);
                // The grant flag is cleared before RefreshImageNet5Ui, because that method returns
                // early while the flag is set.
                row.GrantBusy = false;
                mImageNet5GrantActive = false;
                RefreshImageNet5Ui();
            }
        }

        // The OCT archive row: the chosen folder, whether it opened, and how many scans the
        // database says were archived.
        void UpdateImageNet5OctArchiveRow(Classes.ImageNet5ProbeResult probe)
        {
            // Returns when either control is missing, so a call made before they exist does
            // nothing.
            if (txtImageNet5OctArchiveState == null || btnImageNet5OctArchiveClear == null) { return; }
            string folder = (App.aImageNet5OctArchiveFolder ?? string.Empty).Trim();
            var svc = Classes.ImageNet5ConnectorService.Instance;
            // With a probe, its archived count is used. Without one, as from the Clear button, the
            // count comes from the service's current diagnostics, or 0 when it has none.
            long archived = probe != null
                ? probe.OctArchived
                : (svc.CurrentDatabaseDiagnostics == null ? 0L : svc.CurrentDatabaseDiagnostics.OctArchivedCount);
            // Three states: null when no folder is set, otherwise the probe's readability, or the
            // service's when there is no probe.
            bool? readable = folder.Length == 0
                ? null
                : (probe != null ? probe.OctArchiveFolderReadable : svc.OctArchiveFolderReadable);
            string count = archived.ToString(System.Globalization.CultureInfo.CurrentCulture);
            string text;
            if (folder.Length == 0)
            {
                // With no folder set and archived scans present, the text asks for the folder;
                // with none archived it only says the folder is optional.
                text = archived > 0
                    ? count + " OCT scans in this database were archived by the Maestro to its archive folder"
                      + " (the one holding Folder_0001, Folder_0002 ...). Pick that folder, or those scans are skipped."
                    : "Not set. Only needed when the Maestro has archived scans (Test connection says how many).";
            }
            else
            {
                // Example: folder "E:\Archive", readable true, 12 archived gives "E:\Archive — OK
                // — readable. 12 archived scans in this database."
                text = folder
                    + (readable == false
                        ? " — cannot be opened: pick it again."
                        : readable == true ? " — OK — readable." : " — not checked yet (Test connection checks it).")
                    + (archived > 0 ? " " + count + " archived scans in this database." : string.Empty);
            }
            txtImageNet5OctArchiveState.Text = text;
            // Orange when scans are archived but no folder is set, or when the chosen folder could
            // not be opened. LightGray otherwise, including when the folder has not been checked
            // yet.
            Windows.UI.Color color = folder.Length == 0 && archived > 0
                ? Windows.UI.Colors.Orange
                : (readable == false ? Windows.UI.Colors.Orange : Windows.UI.Colors.LightGray);
            txtImageNet5OctArchiveState.Foreground = new SolidColorBrush(color);
            // Clear is shown only when there is a folder to forget.
            btnImageNet5OctArchiveClear.Visibility = folder.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // "Archived scans" is the folder the Maestro sends finished scans to (the one holding its
        // Folder_0001, Folder_0002 ...).
        async void ImageNet5OctArchive_Click(object sender, RoutedEventArgs e)
        {
            // Same probe guard as the folder grant, since this handler also probes.
            if (mImageNet5TestInFlight) { return; }
            mImageNet5GrantActive = true;
            using (App.EnterUiSection("ConfigPage.ImageNet5.OctArchive"))
            try
            {
                var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
                picker.FileTypeFilter.Add("*");
                string current = (App.aImageNet5OctArchiveFolder ?? string.Empty).Trim();
                // Brokering, the clipboard and the instructions happen only when a folder is
                // already set. A first pick opens the picker with no hint.
                if (current.Length > 0)
                {
                    await AlbeRo.Classes.ImageNet5ConnectorService.Instance.BrokerPathForWriteAsync(
                        current);
                    string archive_note = "OCT archive folder";
                    var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    package.SetText(current);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                    string share = ImageNet5RootGrouping.SuggestShareExample(current);
                    string instruction = "Its path is on the clipboard — press Ctrl+V in the Folder box and then"
                          + " Select Folder. If that window will not sign in (folders on that server tag"
                          + " its nodes so the dialog's own check rejects its sign-in for everyone), use"
                          + " 'Use this exact folder'"
                          + (string.IsNullOrWhiteSpace(share)
                              ? "."
                              : ". From another PC the share form is " + share + ".");
                    txtImageNet5TestResult.Text = archive_note + ": " + current + ". " + instruction;
                    txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.LightGray);
                    var guide = new Dictionary<string, string>();
                    AlbeRo.Classes.ImageNet5ConnectorService.Instance.AddComputerBrowseGuide(guide, current);
                    // As in the root grant, only the first guide entry becomes the commit button
                    // text.
                    foreach (var pair in guide) { picker.CommitButtonText = pair.Value; break; }
                }
                var picked = await picker.PickSingleFolderAsync();
                if (picked == null)
                {
                    txtImageNet5TestResult.Text = "No OCT archive folder was picked.";
                    return;
                }
                // The new path is saved to the App field, the local settings and ConfigService
                // before it is brokered and probed.
                App.aImageNet5OctArchiveFolder = picked.Path;
                mAppSettings.Values["imagenet5octarchivefolder"] = picked.Path;
                AlbeRo.Classes.ConfigService.SetImageNet5OctArchiveFolder(picked.Path);

                // Broker the new path as well.
                var svc = AlbeRo.Classes.ImageNet5ConnectorService.Instance;
                await svc.BrokerPathForWriteAsync(picked.Path);

                // The probe counts archived scans from the database; re-probe against the new folder.
                svc.InvalidateOctArchiveRoot();
                var probe = await svc.ProbeAsync(Classes.ImageNet5ConnectionSettings.FromApp());
                // If the probe returns null, the row falls back to the service's diagnostics
                // inside UpdateImageNet5OctArchiveRow.
                UpdateImageNet5OctArchiveRow(probe);
                // Cleared here so the RefreshImageNet5Ui call just below runs; the finally block
                // clears it again on the failure and cancel paths.
                mImageNet5GrantActive = false;
                RefreshImageNet5Ui();
            }
            catch (Exception ex)
            {
                // A failure is reported but, unlike in the folder grant, the connector is not
                // disabled. If the failure came after the pick, the new path is already saved.
                App.LogTelemetry("ConfigPage.ImageNet5 step failed", ex);
                txtImageNet5TestResult.Text = "The OCT archive folder could not be opened for writing: " + ex.Message;
                txtImageNet5TestResult.Foreground = new SolidColorBrush(Windows.UI.Colors.Orange);
            }
            finally
            {
                mImageNet5GrantActive = false;
            }
        }

        async Task RefreshLocalDataFolderRowAsync()
        {
            // Returns when either control is missing.
            if (txtLocalDataFolderState == null || btnLocalDataFolderClear == null) { return; }
            string chosen = (App.aLocalDataFolder ?? string.Empty).Trim();
            long planned = AlbeRo.Classes.BackupManager.Instance.PlannedAuxiliaryDataUploads;
            long backlog = 0;
            // If the queue count fails, backlog stays 0 and the error is logged, so the row is
            // still drawn.
            try
            {
                var queue = await AlbeRo.Classes.UploadQueueDatabase.GetService();
                backlog = await queue.GetPendingAuxiliaryDataCountAsync();
            }
            catch (Exception ex) { App.LogTelemetry("LocalDataFolder.Count ignored", ex); }
            string found = BuildLocalDataFolderLine(chosen, backlog, planned);
            txtLocalDataFolders.Text = found;
            // The folder line is amber when its text begins with "Found", and LightGray otherwise.
            txtLocalDataFolders.Foreground = new SolidColorBrush(
                found.StartsWith("Found", StringComparison.Ordinal)
                    ? Windows.UI.Color.FromArgb(255, 255, 200, 100) : Windows.UI.Colors.LightGray);
            txtLocalDataFolderState.Text = BuildLocalDataFolderStateLine(chosen, backlog);
            // The state line is amber while a folder is chosen or uploads are still queued.
            txtLocalDataFolderState.Foreground = new SolidColorBrush(
                chosen.Length > 0 || backlog > 0
                    ? Windows.UI.Color.FromArgb(255, 255, 200, 100) : Windows.UI.Colors.LightGray);
            // Clear stays reachable while an undelivered backlog remains, even after the folder
            // has stopped existing on disk.
            btnLocalDataFolderClear.Visibility = chosen.Length == 0 && backlog == 0
                ? Visibility.Collapsed : Visibility.Visible;
        }

        async void LocalDataFolder_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a probe runs; the grant flag then holds the health refresh until the
            // finally block.
            if (mImageNet5TestInFlight) { return; }
            mImageNet5GrantActive = true;
            using (App.EnterUiSection("ConfigPage.LocalData.Pick"))
            try
            {
                var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                picker.FileTypeFilter.Add("*");
                var picked = await picker.PickSingleFolderAsync();
                if (picked == null)
                {
                    txtLocalDataFolders.Text = "Not changed.";
                    return;
                }
                // The folder stays reachable through its future-access token.
                string token = StorageApplicationPermissions.FutureAccessList.Add(picked, "LocalDataFolder");
                // The path and its access token are saved together, in local settings and in
                // ConfigService. The FutureAccessList token lets the app open the folder again
                // later without another picker.
                App.aLocalDataFolder = picked.Path;
                mAppSettings.Values["localdatafolder"] = picked.Path;
                mAppSettings.Values["localdatafoldertoken"] = token;
                AlbeRo.Classes.ConfigService.SetLocalDataFolder(picked.Path, token);
                // The row is redrawn before the backup workers are touched.
                await RefreshLocalDataFolderRowAsync();

                var backup = AlbeRo.Classes.BackupManager.Instance;
                // StartAllWorkers is called only when the backup reports IsRunning, so choosing a
                // folder does not start a stopped backup.
                if (backup.IsRunning)
                {
                    AlbeRo.Classes.BackupManager.Instance.StartAllWorkers();
                }
            }
            catch (Exception ex)
            {
                // A failure from the FutureAccessList, ConfigService or the row refresh lands here
                // and is shown in orange on the folder line.
                App.LogTelemetry("ConfigPage.ImageNet5 step failed", ex);
                txtLocalDataFolders.Text = "The backup folder could not be chosen: " + ex.Message;
                txtLocalDataFolders.Foreground = new SolidColorBrush(Windows.UI.Colors.Orange);
            }
            finally
            {
                mImageNet5GrantActive = false;
            }
        }

        // Clear withdraws the setting only — uploads already made are not undone.
        async void LocalDataFolderClear_Click(object sender, RoutedEventArgs e)
        {
            if (mImageNet5TestInFlight) { return; }
            mImageNet5GrantActive = true;
            using (App.EnterUiSection("ConfigPage.LocalData.Clear"))
            try
            {
                // Clears the setting in every place the pick saved it (App field, both settings
                // keys, ConfigService) and drops ConfigService's cached root.
                App.aLocalDataFolder = string.Empty;
                mAppSettings.Values.Remove("localdatafolder");
                mAppSettings.Values.Remove("localdatafoldertoken");
                AlbeRo.Classes.ConfigService.ClearLocalDataFolder();
                AlbeRo.Classes.ConfigService.InvalidateLocalDataRootFolder();
                await RefreshLocalDataFolderRowAsync();

                // As after a pick, StartAllWorkers runs only when the backup is already running.
                var backup = AlbeRo.Classes.BackupManager.Instance;
                if (backup.IsRunning)
                {
                    AlbeRo.Classes.BackupManager.Instance.StartAllWorkers();
                }
            }
            finally
            {
                mImageNet5GrantActive = false;
            }
        }

        void ImageNet5OctArchiveClear_Click(object sender, RoutedEventArgs e)
        {
            // Forgets the archive folder in the three places a pick saves it, then drops the
            // connector's cached archive root.
            App.aImageNet5OctArchiveFolder = string.Empty;
            mAppSettings.Values.Remove("imagenet5octarchivefolder");
            AlbeRo.Classes.ConfigService.ClearImageNet5OctArchiveFolder();
            AlbeRo.Classes.ImageNet5ConnectorService.Instance.InvalidateOctArchiveRoot();
            txtImageNet5Health.Text = "OCT archive folder forgotten. Archived scans are skipped until one is picked again.";
            // Passing null makes the row use the service's current counts instead of a probe.
            UpdateImageNet5OctArchiveRow(null);
            RefreshImageNet5Ui();
        }

        void RefreshImageNet5Ui()
        {
            // Returns when a refresh is already running, when the health control does not exist,
            // or while a grant, pick or probe holds the grant flag.
            if (mImageNet5RefreshInFlight || txtImageNet5Health == null || mImageNet5GrantActive) { return; }
            mImageNet5RefreshInFlight = true;
            try
            {
                using (App.EnterUiSection("ConfigPage.ImageNet.Render"))
                {
                var svc = Classes.ImageNet5ConnectorService.Instance;
                bool photos = App.aImageNet5ConnectorEnabled;
                bool oct = App.aImageNet5OctEnabled;
                // The lane is on when either photo or OCT copying is enabled. With both off, the
                // state is "disabled" whatever the service reports.
                bool lane_on = photos || oct;
                string state = lane_on ? svc.CurrentHealthState : "disabled";
                // An enabled lane without a complete connection is reported as not configured.
                if (lane_on && !Classes.ImageNet5ConnectionSettings.FromApp().IsConfigured)
                {
                    state = "not configured";
                }
                // DateTimeOffset.MinValue means no poll has happened yet. Otherwise the poll time
                // is shown as local time in the short "g" format.
                string lastPoll = svc.LastPollUtc == DateTimeOffset.MinValue
                    ? "Not checked yet"
                    : "Last checked " + svc.LastPollUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
                string baseline = BuildImageNet5HealthMessage(state)
                    + " " + lastPoll + ".";
                string counters = " Since the app started: photos copied " + svc.IngestedCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + "; sent to Unassigned " + svc.ParkedCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + "; OCT scans converted " + svc.OctConvertedCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + "; errors " + svc.ErrorCount.ToString(System.Globalization.CultureInfo.CurrentCulture) + ".";
                // The counter above is copies MADE, so a file that was owed but not there yet never
                // raised it. Say what is waiting and has not arrived.
                counters += BuildImageNet5OwedText(svc.OwedPhotoCount, svc.OwedOctCount);
                string msg;
                msg = baseline + counters;
                string octState = svc.OctLaneState;
                // The OCT lane's state is added only when OCT is on, that state is a failure, and
                // it differs from the main state, so the same failure is not shown twice.
                if (oct && IsImageNet5FailureState(octState) && !string.Equals(octState, state, StringComparison.OrdinalIgnoreCase))
                {
                    msg += " OCT: " + BuildImageNet5HealthMessage(octState);
                }
                txtImageNet5Health.Text = msg;

                // Only "login failed" and "database unreachable" open the setup panel.
                bool login_or_db_fail = string.Equals(state, "login failed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(state, "database unreachable", StringComparison.OrdinalIgnoreCase);
                // The panel opens once per failure state. The remembered state stops repeats, and
                // it returns to null when the state recovers, so the same failure coming back
                // later opens the panel again.
                if (login_or_db_fail && !string.Equals(mImageNet5SetupOpenedForState, state, StringComparison.OrdinalIgnoreCase))
                {
                    SetImageNet5SetupExpanded(true);
                }
                mImageNet5SetupOpenedForState = login_or_db_fail ? state : null;

                // The backfill text is built first, then wrapped by the disk-pause helper and then
                // by the history-line helper.
                txtImageNet5Backfill.Text = WithHistoryLine(WithDiskPause(
                    BuildImageNet5BackfillText(svc, lane_on)));
                txtImageNet5Segmentation.Text = "Layer boundaries: "
                    + svc.SegmentationExtractedCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + " scans extracted locally (not uploaded)";
                // Returning inside the using block still runs the finally block, which clears the
                // re-entry flag.
                return;
                }
            }
            finally { mImageNet5RefreshInFlight = false; }
        }

        // " Owed: 3 photos and 1 OCT scan not saved yet ..." — empty when nothing is owed.
        static string BuildImageNet5OwedText(int photos, int scans)
        {
            // Both counts zero or negative gives an empty string, so callers can append the result
            // without checking it.
            if (photos <= 0 && scans <= 0) { return string.Empty; }
            var parts = new List<string>();
            if (photos > 0)
            {
                parts.Add(photos.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + (photos == 1 ? " photo" : " photos"));
            }
            if (scans > 0)
            {
                parts.Add(scans.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    + (scans == 1 ? " OCT scan" : " OCT scans"));
            }
            // Parts are joined with " and ": (0, 2) gives " Owed: 2 OCT scans not saved yet (file
            // not there yet, or it would not open). DradeZa keeps trying by itself until they are
            // saved."
            return " Owed: " + string.Join(" and ", parts)
                + " not saved yet (file not there yet, or it would not open)."
                + " DradeZa keeps trying by itself until they are saved.";
        }

    }
}
