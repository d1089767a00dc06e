/*
 * Backs the CIRRUS part of the settings page and the share-code panels for the CIRRUS, Optos and
 * EyeSuite folders. Each panel is built lazily and given an adopt callback. That callback parses a
 * pasted share code, checks the folder can be reached, checks it is the right kind of folder, and
 * stores it. It returns null on success or a sentence for the user. When the CIRRUS section loads,
 * the page copies the App settings into its controls under the mCirrusHydrating flag, so the
 * Toggled and SelectionChanged handlers ignore those changes. A one-second DispatcherTimer then
 * re-renders the connector status from CirrusConnectorService, refreshing the parked list and the
 * setup line less often.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.Zenlelio;
using AlbeRo.Classes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        /// <summary>
        /// Builds the CIRRUS share-code panel at most once. It returns early if the panel already
        /// exists or if its host control is not in the page yet, so calling it on every load is
        /// harmless.
        /// </summary>
        private void EnsureCirrusShareCodePanel()
        {
            if (mCirrusShareCode != null || hostCirrusShareCode == null)
            {
                return;
            }
            // Wires the panel to the adopt callback for pasted codes, the folder-picker callback,
            // and a getter for the stored grant path under the CirrusArchiveToken key.
            mCirrusShareCode = new DeviceShareCodePanel(hostCirrusShareCode, "cirrus", "Choose CIRRUS folder",
                "CirrusArchiveToken", AdoptCirrusShareAsync, ChooseCirrusFolderAsync,
                () => ConfigService.GetGrantPath("CirrusArchiveToken"));
        }

        /// <summary>
        /// Same lazy, create-once pattern as the CIRRUS panel, here for the Optos folder, using
        /// ConfigService's Optos grant token and path getter.
        /// </summary>
        private void EnsureOptosLocalShareCodePanel()
        {
            if (mOptosLocalShareCode != null || hostOptosLocalShareCode == null)
            {
                return;
            }
            mOptosLocalShareCode = new DeviceShareCodePanel(hostOptosLocalShareCode, "optos",
                "Choose Optos folder", ConfigService.OptosLocalStoreGrantToken, AdoptOptosLocalShareAsync,
                ChooseOptosLocalFolderAsync, ConfigService.GetOptosLocalStoreGrantPath);
        }

        /// <summary>
        /// Same lazy, create-once pattern for the EyeSuite Images folder, using ConfigService's
        /// EyeSuite grant token and path getter.
        /// </summary>
        private void EnsureEyeSuiteShareCodePanel()
        {
            if (mEyeSuiteShareCode != null || hostEyeSuiteShareCode == null)
            {
                return;
            }
            mEyeSuiteShareCode = new DeviceShareCodePanel(hostEyeSuiteShareCode, "eyesuite",
                "Photos folder > Choose", ConfigService.EyeSuiteImagesGrantToken, AdoptEyeSuiteShareAsync,
                ChooseEyeSuiteImagesAsync, ConfigService.GetEyeSuiteImagesGrantPath);
        }

        /// <summary>
        /// Adopts a pasted CIRRUS share code. It returns null when the folder was accepted (or when
        /// no panel exists), and otherwise a message for the panel to show. The folder is stored
        /// before the hydration check, so during page hydration the path is saved but the write
        /// check and connector restart are skipped.
        /// </summary>
        private async Task<string> AdoptCirrusShareAsync(string unc)
        {
            if (mCirrusShareCode == null)
            {
                return null;
            }
            CirrusShareCode share = CirrusShareCode.Parse(unc);
            // From here on, unc holds the path parsed out of the code rather than the raw pasted
            // text, so telemetry logs the parsed path.
            unc = share.UncPath;
            RemoteFolderResult result = await RemoteFolderService.ValidateAsync(unc,
                "Connect the CIRRUS Photo Explorer archive folder, then try again.");
            // An unreachable folder is logged with its path and reason and refused with the
            // service's own user message.
            if (!result.Success)
            {
                App.LogTelemetry("CIRRUS share code refused: folder unreachable", null,
                    new Dictionary<string, string>
                    {
                        { "unc", unc ?? string.Empty },
                        { "reason", result.UserMessage ?? string.Empty }
                    });
                return result.UserMessage;
            }
            // The last path segment must be "Archive", compared without case. For example, a path
            // ending in \Archive or \ARCHIVE passes, while one ending in \CIRRUS is refused with
            // advice to use the picker instead.
            if (!string.Equals(System.IO.Path.GetFileName(result.FolderPath), "Archive", StringComparison.OrdinalIgnoreCase))
            {
                return "That code points at the folder on its own PC. Press 'Choose CIRRUS folder' to "
                    + "pick the CIRRUS Photo Explorer Archive folder on this network.";
            }
            // A second, shared selection check can still refuse an Archive folder; its error text
            // is logged together with the resolved folder path and then returned.
            string cirrusShareError = ValidateRemoteShareSelection(result.FolderPath,
                "CIRRUS_ARCHIVE_INVALID_FOLDER", AcquisitionSourceEyeSuite);
            if (!string.IsNullOrEmpty(cirrusShareError))
            {
                App.LogTelemetry("CIRRUS share code refused: wrong folder", null,
                    new Dictionary<string, string>
                    {
                        { "unc", unc ?? string.Empty },
                        { "path", result.FolderPath ?? string.Empty },
                        { "reason", cirrusShareError }
                    });
                return cirrusShareError;
            }
            // The folder and share name are saved before the write check runs, so a failed check
            // still leaves the new folder stored.
            SaveCirrusArchiveFolder(result.FolderPath);
            SaveCirrusShareName(share.Name);
            if (mCirrusHydrating)
            {
                return null;
            }

            // Runs the write and map check on the archive; a failing verdict's headline becomes
            // the panel message.
            CirrusFolderCheck verdict = await WriteMapCheckCirrusArchiveAsync(result.FolderPath);
            if (!verdict.Ok)
            {
                return verdict.Headline;
            }
            // On success, the ready hint is shown with the parked count from the verdict. The
            // settings save and the root change are started without awaiting, so the panel gets
            // its null result straight away.
            ShowCirrusReadyHint(verdict.Parked);
            _ = CirrusConnectorSettingsService.SaveAsync(App.aCirrusConnectorEnabled, App.aCirrusBackfillWindow);
            _ = ApplyCirrusRootChangeAsync("ConfigPage.CirrusShareCode");
            return null;
        }

        /// <summary>
        /// Adopts a pasted share code for the Optos local store. It returns null on success or
        /// during settings hydration, and otherwise the first error found.
        /// </summary>
        private async Task<string> AdoptOptosLocalShareAsync(string unc)
        {
            if (mOptosLocalShareCode == null)
            {
                return null;
            }
            CirrusShareCode share = CirrusShareCode.Parse(unc);
            RemoteFolderResult result = await RemoteFolderService.ValidateAsync(share.UncPath,
                "Could not reach the share handed over.");
            if (!result.Success)
            {
                return result.UserMessage;
            }
            // The reachable folder path returned by validation replaces the raw input, and that
            // same value is stored as both the grant path and the store path.
            unc = result.FolderPath;
            // The folder must pass the local selection check for Optos, and the refusal text names
            // the database file the folder is expected to hold.
            LocalFolderSelectionResult selection = SelectLocalFolderCore(unc,
                "DVR_IMPORTER_OPTOS_LOCAL_INVALID_FOLDER",
                "That folder is not the Topcon IMAGEnet 6 database. Pick the folder that holds "
                + OptosLocalStoreReader.DatabaseFileName + ".",
                AcquisitionSourceEyeSuite, AcquisitionSourceOptos);
            if (!selection.Success)
            {
                return selection.ErrorMessage;
            }
            ConfigService.SetOptosLocalStoreGrantPath(unc);
            ConfigService.SetOptosLocalStorePath(unc);
            SaveOptosShareName(share.Name);
            // This uses mSettingsHydrating, not the CIRRUS flag. While settings load, the path is
            // stored but the checker and tab refresh do not run.
            if (mSettingsHydrating)
            {
                return null;
            }
            // Runs the Optos store check synchronously and renders its result. It returns the
            // headline only when the check failed, so a stored but unhealthy folder still reports
            // a problem.
            OptosLocalStoreChecker checker = new OptosLocalStoreChecker();
            OptosLocalStoreCheckResult check = checker.Check(unc);
            RenderOptosCheck(check, null);
            ApplyConnectorTabs();
            return check.Ok ? null : check.Headline;
        }

        /// <summary>
        /// Adopts a pasted share code for the EyeSuite Images folder. It returns null on success
        /// and the first error otherwise.
        /// </summary>
        private async Task<string> AdoptEyeSuiteShareAsync(string unc)
        {
            if (mEyeSuiteShareCode == null)
            {
                return null;
            }
            // The code is parsed again further down for its share name; only the parsed UNC path
            // is validated here.
            RemoteFolderResult result = await RemoteFolderService.ValidateAsync(CirrusShareCode.Parse(unc).UncPath,
                "Could not reach the share handed over. Check that it is still connected in Windows "
                + "File Explorer.");
            if (!result.Success)
            {
                return result.UserMessage;
            }
            // The refusal text tells the user the folder is on another machine and how to share it
            // from there.
            LocalFolderSelectionResult selection = SelectLocalFolderCore(result.FolderPath,
                "DVR_IMPORTER_EYESUITE_LOCAL_INVALID_FOLDER",
                "EyeSuite Images is on the Heidelberg machine, not this one. Open its Task Manager, "
                + "press Images to see the folder named in the title, then share that folder from "
                + "Windows File Explorer and paste the link it gives here.",
                AcquisitionSourceEyeSuite);
            if (!selection.Success)
            {
                return selection.ErrorMessage;
            }
            // The images path and its grant token are both set to the same resolved folder path,
            // then the Topcon watcher hint and the connector tabs are refreshed.
            ImageRootState.SetEyeSuiteImagesPath(result.FolderPath);
            ImageRootState.SetEyeSuiteImagesGrantToken(result.FolderPath);
            SaveEyeSuiteShareName(CirrusShareCode.Parse(unc).Name);
            ShowTopconWatchersHint();
            ApplyConnectorTabs();
            return null;
        }

        /// <summary>
        /// Returns an already-completed task holding null, the same value the adopt methods use for
        /// no message.
        /// </summary>
        private static Task<string> CirrusShareFailureAsync()
        {
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Reads the CIRRUS tab flag from local settings. It counts as visible only when the stored
        /// value's text is "true" in any case; a missing value, a null value, any other text or a
        /// thrown exception all give false.
        /// </summary>
        private static bool IsCirrusTabVisibleSetting()
        {
            try
            {
                object value;
                return Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(
                    CirrusTabVisibleSettingKey, out value)
                    && value != null
                    && string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pushes the stored flag into the toggle only when they differ. The hydrating flag makes
        /// CirrusTabVisible_Toggled ignore the change this assignment raises.
        /// </summary>
        private void ApplyCirrusTabVisibility()
        {
            bool visible = IsCirrusTabVisibleSetting();
            if (toggleCirrusTabVisible != null && toggleCirrusTabVisible.IsOn != visible)
            {
                mCirrusTabFlagHydrating = true;
                try
                {
                    toggleCirrusTabVisible.IsOn = visible;
                }
                finally
                {
                    // Cleared in finally so a throw while setting IsOn cannot leave the toggle
                    // handler ignoring user changes.
                    mCirrusTabFlagHydrating = false;
                }
            }
        }

        /// <summary>
        /// Stores the user's choice as the string "true" or "false", the form
        /// IsCirrusTabVisibleSetting parses. It then re-applies the stored value and schedules a
        /// connector refresh, and logs any failure instead of throwing from the event.
        /// </summary>
        private void CirrusTabVisible_Toggled(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (mCirrusTabFlagHydrating)
            {
                return;
            }
            try
            {
                mAppSettings.Values[CirrusTabVisibleSettingKey] = toggleCirrusTabVisible.IsOn ? "true" : "false";
                ApplyCirrusTabVisibility();
                RefreshConnectorsSoon();
            }
            catch (Exception failure)
            {
                App.LogTelemetry("CIRRUS tab flag switch failed", failure);
            }
        }

        /// <summary>
        /// Stops the timer but keeps the instance, so a later load can restart it without attaching
        /// Tick again.
        /// </summary>
        private void StopCirrusTimer()
        {
            if (mCirrusTimer != null)
            {
                mCirrusTimer.Stop();
            }
        }

        /// <summary>
        /// Copies App settings into the CIRRUS controls with mCirrusHydrating set, so their Toggled
        /// and SelectionChanged handlers return without saving anything. The flag is cleared in
        /// finally before the timer starts.
        /// </summary>
        private void CirrusConfigSection_Loaded(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            mCirrusHydrating = true;
            try
            {
                toggleCirrusConnector.IsOn = App.aCirrusConnectorEnabled;
                cmbCirrusHistoryWindow.SelectedIndex = BackfillWindowValueToIndex(App.aCirrusBackfillWindow);
                toggleCirrusReports.IsOn = App.aCirrusReportPages;
                toggleCirrusReportOpticDisc.IsOn = App.aCirrusReportOpticDisc;
                toggleCirrusReportPachymetry.IsOn = App.aCirrusReportPachymetry;
                ShowCirrusReportRows();
                listCirrusParked.ItemsSource = mCirrusParkedRows;
                ShowCirrusProbe(sCirrusLastProbe);
                EnsureCirrusShareCodePanel();
            }
            finally
            {
                mCirrusHydrating = false;
            }

            // The timer is created and hooked only once per page, so repeated Loaded events do not
            // add duplicate Tick handlers.
            if (mCirrusTimer == null)
            {
                mCirrusTimer = new Windows.UI.Xaml.DispatcherTimer();
                mCirrusTimer.Interval = TimeSpan.FromSeconds(1);
                mCirrusTimer.Tick += CirrusTimer_Tick;
            }
            mCirrusTimer.Start();
            // With both stamps at zero, the elapsed time on the next tick is the whole tick count,
            // so both interval checks pass unless the stamps are refreshed first.
            mCirrusFolderLineUtcTicks = 0;
            mCirrusParkedUtcTicks = 0;
            // Renders once straight away, including the parked list, rather than waiting for the
            // first tick.
            RenderCirrus(true);
            _ = RefreshCirrusSetup();
        }

        /// <summary>
        /// Stops the timer when the section leaves the tree, so it does not keep rendering into
        /// controls that are no longer shown.
        /// </summary>
        private void CirrusConfigSection_Unloaded(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (mCirrusTimer != null)
            {
                mCirrusTimer.Stop();
            }
        }

        /// <summary>
        /// Runs every second but does nothing while the app window is hidden. For example, if the
        /// parked interval were thirty seconds, the parked list would be rebuilt on roughly every
        /// thirtieth visible tick, while the status text updates on every tick.
        /// </summary>
        private void CirrusTimer_Tick(object sender, object e)
        {
            if (!IsAppWindowVisible())
            {
                return;
            }
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            bool includeParked = now - mCirrusParkedUtcTicks >= CirrusParkedInterval.Ticks;
            RenderCirrus(includeParked);
            // The setup refresh is started without awaiting, so a slow refresh does not hold up
            // the timer tick.
            if (now - mCirrusFolderLineUtcTicks >= CirrusFolderLineInterval.Ticks)
            {
                _ = RefreshCirrusSetup();
            }
        }

        /// <summary>
        /// Rebuilds the CIRRUS status text from the connector's current Status snapshot and the
        /// page's chosen path. It returns at once if the status text block does not exist yet.
        /// </summary>
        private void RenderCirrus(bool includeParked)
        {
            if (txtCirrusState == null)
            {
                return;
            }
            CirrusConnectorStatus status = CirrusConnectorService.Instance.Status;
            // An empty string in mCirrusChosenPath, once the folder is known, means a folder is
            // stored but cannot be opened, while null means none was chosen. So a known empty path
            // shows "cannot be opened right now" and null shows "not set".
            txtCirrusFolderPath.Text = string.IsNullOrEmpty(mCirrusChosenPath)
                ? (mCirrusFolderKnown && mCirrusChosenPath == string.Empty ? "cannot be opened right now" : "not set")
                : mCirrusChosenPath;
            Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusFolderPath,
                string.IsNullOrEmpty(status.ArchivePath) ? null : "Reading the archive folder " + status.ArchivePath);

            string state;
            bool showAsProblem = false;
            // The state line uses the first matching case. First, watching is off. Next, watching
            // is on but no folder is chosen. Next, the connector has never run a tick. Otherwise
            // the service's sentence is shown, plus when it last checked.
            if (!App.aCirrusConnectorEnabled)
            {
                state = mCirrusFolderKnown && mCirrusChosenPath == null
                    ? "CIRRUS watching is off. Choose the CIRRUS folder first, then turn watching on."
                    : "CIRRUS watching is off. Turn it on below when the folder test shows a check.";
            }
            else if (mCirrusFolderKnown && mCirrusChosenPath == null)
            {
                state = "Choose the CIRRUS archive folder first: press 'Choose CIRRUS folder' on the CIRRUS tab.";
                showAsProblem = true;
            }
            else if (!status.Running && status.LastTickUtc == DateTimeOffset.MinValue)
            {
                // Before the first tick, the service's own sentence wins. Without one, a "stopped"
                // health state means the app is waiting for sign-in, and anything else reads as
                // starting.
                state = !string.IsNullOrEmpty(status.Sentence) ? status.Sentence
                    : string.Equals(status.HealthState, "stopped", StringComparison.Ordinal)
                        ? "CIRRUS watching starts once DradeZa is signed in."
                        : "CIRRUS watching is starting.";
                showAsProblem = status.IsFailure;
            }
            else
            {
                state = string.IsNullOrEmpty(status.Sentence) ? "Starting." : status.Sentence;
                if (status.LastTickUtc != DateTimeOffset.MinValue)
                {
                    state += " Checked " + HeyexFriendlyWhen(status.LastTickUtc.UtcDateTime, DateTime.Now) + ".";
                }
                showAsProblem = status.IsFailure;
            }
            txtCirrusState.Text = state;
            // Problem states use a reddish brush and a tooltip carrying status.Reason for support;
            // normal states use light gray and no tooltip.
            txtCirrusState.Foreground = showAsProblem
                ? new Windows.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 0xE8, 0xA0, 0x9A))
                : new Windows.UI.Xaml.Media.SolidColorBrush(Windows.UI.Colors.LightGray);
            Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusState,
                showAsProblem && !string.IsNullOrEmpty(status.Reason) ? "Detail for support: " + status.Reason : null);

            // The owed count is forced to zero while watching is off, which hides the owed panel.
            // For example, 1 owed gives "1 scan" and 1234 gives "1,234 scans" in an en-US culture.
            int stillOwed = App.aCirrusConnectorEnabled ? CirrusConnectorService.Instance.OwedCount : 0;
            if (stillOwed > 0)
            {
                txtCirrusOwed.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0:N0} {1} not in DradeZa yet. DradeZa tries again by itself. See:",
                    stillOwed, stillOwed == 1 ? "scan" : "scans");
                panelCirrusOwed.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
            else if (panelCirrusOwed.Visibility != Windows.UI.Xaml.Visibility.Collapsed)
            {
                panelCirrusOwed.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }

            LORVIDEX.Core.Zenlelio.CirrusProgress progress = status.Progress;
            RenderCirrusArchiveLines(progress);
            if (progress == null)
            {
                txtCirrusNumbers.Text = App.aCirrusConnectorEnabled ? "No numbers yet." : string.Empty;
                Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusNumbers, null);
            }
            else
            {
                // Several shown figures are sums. Waiting is live plus history waiting, so 3 and 5
                // show as 8, and "Could not be read" is parked scans plus parked files.
                txtCirrusNumbers.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "Patients done: {0:N0} of {1:N0}. Waiting: {2:N0}. Saved: {3:N0}. Already in DradeZa (skipped): {4:N0}. Could not be read: {5:N0}.",
                    progress.PatientsDone, progress.PatientsTotal,
                    progress.LiveWaiting + progress.HistoryWaiting, progress.Handed,
                    progress.AlreadyInCloud, progress.Parked + progress.FilesParked);
                // The outside-window sentence is appended only when watching is on and at least
                // one scan falls before the chosen backfill window.
                if (progress.OutsideWindow > 0 && App.aCirrusConnectorEnabled)
                {
                    txtCirrusNumbers.Text += string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        " {0:N0} older {1} outside the window you chose in 'Also bring in scans from'.",
                        progress.OutsideWindow, progress.OutsideWindow == 1 ? "scan is" : "scans are");
                }
                // Listing is still under way when there are buckets and fewer were listed this run
                // than exist. For example, 2 of 4 gives "still counting". With zero buckets it is
                // false, and the tooltip then says "all read" or "still reading" from
                // CatalogComplete.
                bool stillListing = progress.Buckets > 0 && progress.BucketsListedThisRun < progress.Buckets;
                Windows.UI.Xaml.Controls.ToolTipService.SetToolTip(txtCirrusNumbers,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        stillListing
                            ? "Files found so far: {0:N0} ({1}). Scans: {2:N0}. New scans waiting: {3:N0}. Older scans waiting: {4:N0}. Saved today since start: {5:N0} new, {6:N0} older. Nothing to send (no image in the scan): {7:N0}. Waiting for the CIRRUS to finish writing: {8:N0}. Trying again later: {9:N0}."
                            : "Files in the archive: {0:N0} ({1}). Scans: {2:N0}. New scans waiting: {3:N0}. Older scans waiting: {4:N0}. Saved today since start: {5:N0} new, {6:N0} older. Nothing to send (no image in the scan): {7:N0}. Waiting for the CIRRUS to finish writing: {8:N0}. Trying again later: {9:N0}.",
                        progress.FilesKnown, stillListing
                            ? "still counting"
                            : (progress.CatalogComplete ? "all read" : "still reading"),
                        progress.AcquisitionsTotal, progress.LiveWaiting, progress.HistoryWaiting,
                        progress.HandedLive, progress.HandedHistory,
                        progress.SkippedNothingToUpload, progress.Held, progress.RetryWaiting));
            }
            // The history note depends on the normalized backfill window: "off" means only new
            // scans, and any other window also describes the order older scans arrive in.
            txtCirrusHistoryNote.Text = string.Equals(
                AlbeRo.Classes.CirrusConnectorService.NormalizeWindow(App.aCirrusBackfillWindow), "off",
                StringComparison.Ordinal)
                    ? "Only new scans come in. Older scans stay in the CIRRUS."
                    : "Older scans come in the background, patient by patient, " +
                      (App.aProcessNewestFirst ? "most recently seen first" : "least recently seen first") +
                      " (Options > Process newest first). New scans always go first.";

            // The parked stamp is refreshed only when the parked list is actually rebuilt, which
            // is what spaces out the timer's parked renders.
            if (includeParked)
            {
                mCirrusParkedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                RenderCirrusParked();
            }
        }

        /// <summary>
        /// Shows or hides the four extra CIRRUS lines from one progress snapshot. Every line is
        /// hidden while watching is off or when there is nothing to report, and the bucket line,
        /// older-scan line and lane line are also hidden when there is no progress.
        /// </summary>
        private void RenderCirrusArchiveLines(LORVIDEX.Core.Zenlelio.CirrusProgress p)
        {
            if (p != null && App.aCirrusConnectorEnabled && p.BucketsFailing > 0)
            {
                txtCirrusBucketProblem.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0:N0} scan {1} in the CIRRUS folder could not be listed ({2}). DradeZa tries again by itself, waiting longer each time; scans in the other folders still come in. If this stays, check the share of the setting:",
                    p.BucketsFailing, p.BucketsFailing == 1 ? "folder" : "folders",
                    string.IsNullOrEmpty(p.BucketProblem) ? "no detail" : p.BucketProblem);
                panelCirrusBucketProblem.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
            else
            {
                panelCirrusBucketProblem.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }

            int olderAppearedCount = p == null ? 0 : p.OlderAppearances;
            if (olderAppearedCount > 0 && App.aCirrusConnectorEnabled)
            {
                txtCirrusOlder.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0:N0} older {1} appeared in the archive; set 'Also bring in scans from' to bring them in:",
                    olderAppearedCount, olderAppearedCount == 1 ? "scan" : "scans");
                panelCirrusOlder.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
            else
            {
                panelCirrusOlder.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }

            // The clock-suspect count can be null, for instance when there is no progress, and
            // only a positive value shows the warning.
            int? clockWrongToday = AlbeRo.Classes.CirrusConnectorService.ClockSuspectAppearancesOf(p);
            if (clockWrongToday != null && clockWrongToday.Value > 0 && App.aCirrusConnectorEnabled)
            {
                txtCirrusClockSuspect.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0:N0} {1} written in the last day {2} a capture date more than 14 days old, so the CIRRUS clock looks wrong: press 'Test CIRRUS folder' to compare it with this PC's clock.",
                    clockWrongToday.Value, clockWrongToday.Value == 1 ? "scan" : "scans",
                    clockWrongToday.Value == 1 ? "carries" : "carry");
                txtCirrusClockSuspect.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
            else
            {
                txtCirrusClockSuspect.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }

            // The lane line needs a real live floor; a default DateTime counts as not set, and a
            // lane that has never run reads "not yet".
            if (p != null && App.aCirrusConnectorEnabled && p.LiveFloorLocal != default(DateTime))
            {
                txtCirrusLaneLine.Text = "Live since " + p.LiveFloorLocal.ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                    + "; last full pass " + (p.LaneLastRanUtc.HasValue
                        ? HeyexFriendlyWhen(p.LaneLastRanUtc.Value, DateTime.Now) : "not yet") + ".";
                txtCirrusLaneLine.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
            else
            {
                txtCirrusLaneLine.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }
        }

        private void CirrusFolderLink_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            BringCirrusIntoView(btnChooseCirrusFolder);
        }

        private void CirrusOlderLink_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            BringCirrusIntoView(cmbCirrusHistoryWindow);
        }

        /// <summary>
        /// Scrolls the target into view and then moves keyboard focus to it, so the link lands the
        /// user on the control it names. A null target is ignored.
        /// </summary>
        private static void BringCirrusIntoView(Windows.UI.Xaml.Controls.Control target)
        {
            if (target == null)
            {
                return;
            }
            target.StartBringIntoView();
            target.Focus(Windows.UI.Xaml.FocusState.Programmatic);
        }

        /// <summary>
        /// Reconciles the bound parked rows with the service's parked items instead of replacing
        /// the collection. Rows whose keys are gone are removed, and new keys are appended, so rows
        /// already on screen are kept and keep their order.
        /// </summary>
        private void RenderCirrusParked()
        {
            System.Collections.Generic.IReadOnlyList<LORVIDEX.Core.Zenlelio.CirrusParkedItem> parked =
                AlbeRo.Classes.CirrusConnectorService.Instance.ParkedItems;
            System.Collections.Generic.HashSet<string> wanted =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Only items with a non-null, non-empty key are shown, up to CirrusParkedPageSize;
            // keyless items are still counted in parked.Count.
            System.Collections.Generic.List<LORVIDEX.Core.Zenlelio.CirrusParkedItem> show =
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(
                    parked, i => i != null && !string.IsNullOrEmpty(i.Key)), CirrusParkedPageSize));
            foreach (LORVIDEX.Core.Zenlelio.CirrusParkedItem item in show)
            {
                wanted.Add(item.Key);
            }
            // Removes rows from the end backwards so each RemoveAt leaves the indices of rows not
            // yet visited unchanged.
            for (int i = mCirrusParkedRows.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(mCirrusParkedRows[i].Key))
                {
                    mCirrusParkedRows.RemoveAt(i);
                }
            }
            foreach (LORVIDEX.Core.Zenlelio.CirrusParkedItem item in show)
            {
                // A row is added only if no row with the same key exists, so duplicate keys in the
                // service list produce one row.
                if (!System.Linq.Enumerable.Any(mCirrusParkedRows, r =>
                        string.Equals(r.Key, item.Key, StringComparison.Ordinal)))
                {
                    mCirrusParkedRows.Add(new CirrusParkedRowVm
                    {
                        Key = item.Key,
                        What = item.IsFile ? "File" : "Scan",
                        Day = CirrusFriendlyDay(item.Day),
                        Eye = item.Eye ?? string.Empty,
                        Reason = item.Reason ?? string.Empty
                    });
                }
            }

            // A retry note is appended only while it is younger than CirrusRetryNoteLifetime,
            // after which it silently drops off the count line.
            bool noteFresh = !string.IsNullOrEmpty(mCirrusRetryNote) &&
                DateTimeOffset.UtcNow.UtcDateTime.Ticks - mCirrusRetryNoteUtcTicks < CirrusRetryNoteLifetime.Ticks;
            LORVIDEX.Core.Zenlelio.CirrusProgress progress = AlbeRo.Classes.CirrusConnectorService.Instance.Status.Progress;
            // The total takes the larger of the progress total and the listed count. For example,
            // 250 parked in progress with 100 listed shows "Parked: 250."
            int total = progress == null
                ? parked.Count : System.Math.Max(progress.ParkedTotal, parked.Count);
            string when = progress == null || !progress.LastParkedRetryUtc.HasValue
                ? (total <= 0 ? string.Empty : " Tried again once a day by itself.")
                : " Last tried again " + HeyexFriendlyWhen(progress.LastParkedRetryUtc.Value, DateTime.Now)
                    + " (also once a day by itself).";
            txtCirrusParkedCount.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "Parked: {0:N0}.", total) + when + (noteFresh ? " " + mCirrusRetryNote : string.Empty);
            // The retry button needs at least one parked item and no retry already running.
            btnCirrusRetryParked.IsEnabled = total > 0 && !mCirrusRetryInFlight;

            // If the shown page holds 50 of 120 listed items, hidden is 70 and the text reads
            // "Showing 50 of 120." An empty list reads "Nothing is stuck."
            int hidden = System.Math.Max(0, parked.Count - show.Count);
            txtCirrusParkedEmpty.Text = parked.Count == 0
                ? "Nothing is stuck."
                : hidden > 0
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Showing {0:N0} of {1:N0}. Each one can be tried again.", show.Count, parked.Count)
                    : "These could not be read. Fix the cause, then press 'Try again'.";
        }

        /// <summary>
        /// Turns an eight-digit year-month-day string into the current culture's short date. A
        /// null, empty or unparsable value becomes an empty string rather than raw text.
        /// </summary>
        private static string CirrusFriendlyDay(string day)
        {
            if (!string.IsNullOrEmpty(day) && DateTime.TryParseExact(day, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                    out DateTime parsed))
            {
                return parsed.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            }
            return string.Empty;
        }

        private async Task RefreshCirrusFolderLineAsync()
        {
        }

        /// <summary>
        /// Handles the user flipping the watching switch; hydration changes are ignored. Turning it
        /// on without a chosen folder flips it back quietly and shows a dialog that is not awaited.
        /// </summary>
        private async void CirrusConnectorToggle_Toggled(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (mCirrusHydrating)
            {
                return;
            }
            if (toggleCirrusConnector.IsOn && string.IsNullOrEmpty(mCirrusChosenPath))
            {
                SetTitleSwitchQuietly(toggleCirrusConnector, false);
                ContentDialog blocked = new ContentDialog
                {
                    Title = "Choose the CIRRUS folder first",
                    Content = "Turn this on after choosing the CIRRUS archive folder, so the test above can "
                            + "show it would actually bring scans in.",
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot
                };
                _ = blocked.ShowAsync();
                return;
            }
            // Saves the switch state with the normalized backfill window, then asks the connector
            // to start and re-renders including the parked list. This runs for both on and off.
            await CirrusConnectorSettingsService.SaveAsync(
                toggleCirrusConnector.IsOn, AlbeRo.Classes.CirrusConnectorService.NormalizeWindow(
                    App.aCirrusBackfillWindow));
            await EnsureCirrusConnectorStartedAsync("Config.cirrusToggle");
            RenderCirrus(true);
        }

        /// <summary>
        /// Records a support diagnostic, then starts the connector service. A failed start is
        /// logged to support diagnostics and telemetry with the source and not rethrown, so callers
        /// continue.
        /// </summary>
        private static async Task EnsureCirrusConnectorStartedAsync(string source)
        {
            _ = App.AppendSupportDiagnosticAsync("CirrusConnectorSupport",
                "CIRRUS connector turned on. Send this Support Card chunk so the visit starts here instead of at app launch. source="
                + (source ?? string.Empty));
            try
            {
                await CirrusConnectorService.Instance.StartAsync();
                App.AppendSupportDiagnosticAsync("CirrusConnectorSupport", "stage=cirrus-connector-start detail=requested support gate opened", null);
                App.LogTelemetry("CIRRUS connector requested from settings", null,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } });
            }
            catch (Exception failure)
            {
                App.AppendSupportDiagnosticAsync("CirrusConnectorSupport", "stage=cirrus-connector-start detail=requested start failed", failure);
                App.LogTelemetry("CIRRUS connector start failed", failure,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } });
            }
        }

        /// <summary>
        /// A SelectedIndex of -1, seen when the selection is cleared, is ignored. Otherwise the
        /// chosen window goes into App state and local settings, and the status is re-rendered
        /// without touching the parked list.
        /// </summary>
        private void CirrusHistoryWindow_SelectionChanged(object sender,
            Windows.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (mCirrusHydrating || cmbCirrusHistoryWindow.SelectedIndex < 0)
            {
                return;
            }
            App.aCirrusBackfillWindow = BackfillWindowIndexToValue(cmbCirrusHistoryWindow.SelectedIndex);
            mAppSettings.Values["cirrusbackfillwindow"] = App.aCirrusBackfillWindow;
            RenderCirrus(false);
        }

        /// <summary>
        /// Switching report pages on or off saves the flag and then enables or dims the optic-disc
        /// and pachymetry rows that depend on it.
        /// </summary>
        private void CirrusReports_Toggled(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (mCirrusHydrating)
            {
                return;
            }
            App.aCirrusReportPages = toggleCirrusReports.IsOn;
            SaveCirrusReports("cirrusreportpages", App.aCirrusReportPages);
            ShowCirrusReportRows();
        }

        private void CirrusReportOpticDisc_Toggled(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (mCirrusHydrating)
            {
                return;
            }
            App.aCirrusReportOpticDisc = toggleCirrusReportOpticDisc.IsOn;
            SaveCirrusReports("cirrusreportopticdisc", App.aCirrusReportOpticDisc);
        }

        private void CirrusReportPachymetry_Toggled(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            if (mCirrusHydrating)
            {
                return;
            }
            App.aCirrusReportPachymetry = toggleCirrusReportPachymetry.IsOn;
            SaveCirrusReports("cirrusreportpachymetry", App.aCirrusReportPachymetry);
        }

        /// <summary>
        /// Stores the flag in the serialized form CirrusReportSettings.Write gives, then logs the
        /// change with the App's current report description. A failure is logged, not thrown.
        /// </summary>
        private void SaveCirrusReports(string key, bool on)
        {
            try
            {
                mAppSettings.Values[key] = LORVIDEX.Core.Zenlelio.CirrusReportSettings.Write(on);
                string chosen = App.CirrusReportsDescription;
                App.AppendSupportDiagnosticAsync(
                    "CirrusConnector",
                    "stage=cirrus-reports detail=changed " + key + "=" +
                    LORVIDEX.Core.Zenlelio.CirrusReportSettings.Write(on) + " now " + chosen,
                    null);
                App.LogTelemetry("CirrusReportPagesChanged", null,
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "key", key }, { "on", LORVIDEX.Core.Zenlelio.CirrusReportSettings.Write(on) },
                        { "reports", chosen }
                    });
            }
            catch (Exception failure)
            {
                App.LogTelemetry("CIRRUS report pages switch failed", failure);
            }
        }

        /// <summary>
        /// The sub-report toggles follow the main switch. When it is off they are disabled and
        /// their labels drop to 0.45 opacity, and their stored values are left as they are.
        /// </summary>
        private void ShowCirrusReportRows()
        {
            bool main = toggleCirrusReports.IsOn;
            toggleCirrusReportOpticDisc.IsEnabled = main;
            toggleCirrusReportPachymetry.IsEnabled = main;
            txtCirrusReportOpticDisc.Opacity = main ? 1.0 : 0.45;
            txtCirrusReportPachymetry.Opacity = main ? 1.0 : 0.45;
        }

        private async void ChooseCirrusFolder_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            await ChooseCirrusFolderAsync();
        }

        /// <summary>
        /// The typed path comes from the TextBox stored in the button's Tag. A blank entry that is
        /// not a share code is replaced by that box's own Tag string when it has one, otherwise by
        /// a prompt sentence.
        /// </summary>
        private async void CirrusUseTypedPath_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            string pasted = ((sender as Button)?.Tag as TextBox)?.Text;
            if (string.IsNullOrWhiteSpace(pasted) && CirrusShareCode.Parse(pasted).Kind == CirrusShareCode.LinkKind.None)
            {
                pasted = (sender as Button)?.Tag is TextBox box
                         && !string.IsNullOrWhiteSpace(box.Tag as string)
                    ? Convert.ToString(box.Tag)
                    : "Type or paste the folder's path, then press 'Save this folder'.";
            }
            // Anything that parses as a share code goes down the same adopt path as the share-code
            // panel and is not awaited here.
            if (CirrusShareCode.Parse(pasted).Kind != CirrusShareCode.LinkKind.None)
            {
                _ = AdoptCirrusShareAsync(pasted);
                return;
            }
            // Builds an access reason from the captured state and a reachability probe of the
            // typed path. It is passed to the archive check below as diagnosis detail.
            string reason = AppendCirrusAccessReason(
                CaptureCirrusAccessReason(), await ConfirmShareReachableAsync(pasted));
            reason = await AppendCirrusAccessReasonAsync(reason);
            Windows.Storage.StorageFolder folder;
            try
            {
                // GetFolderFromPathAsync throws when the path is not a folder Windows can open,
                // and the dialog turns that exception into a sentence for the CIRRUS archive kind.
                folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(pasted);
            }
            catch (Exception failure)
            {
                ContentDialog blocked = new ContentDialog
                {
                    Title = "That is not a folder Windows can reach",
                    Content = LORVIDEX.Core.LocationWriteDiagnostics.UserSentenceFor(
                        failure, pasted, LocationWriteDiagnostics.CirrusArchiveKind),
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot
                };
                _ = blocked.ShowAsync();
                return;
            }

            string invalidMessage = null;
            string selectionError = ValidateRemoteShareSelection(
                folder.Path, "CIRRUS_ARCHIVE_INVALID_FOLDER", AcquisitionSourceEyeSuite);
            string leaseMessage = null;
            // A folder is refused when the shared selection check reports an error. It is also
            // refused when it is neither a valid archive folder nor writable for the import lease;
            // passing either of those two tests is enough.
            if (!string.IsNullOrEmpty(selectionError)
                || (!CirrusArchiveReader.IsValidArchiveFolder(folder.Path, out invalidMessage)
                    && !ImportLeaseService.CanWriteFolder(folder.Path, out leaseMessage)))
            {
                ContentDialog blocked = new ContentDialog
                {
                    Title = "That folder cannot be used",
                    Content = selectionError
                        ?? (invalidMessage + Environment.NewLine + Environment.NewLine + leaseMessage),
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot
                };
                _ = blocked.ShowAsync();
                return;
            }
            // The folder is saved before the check, so a failed check still leaves it stored. The
            // typed path is passed along as the path to diagnose.
            SaveCirrusArchiveFolder(folder.Path);
            CirrusFolderCheck verdict = await WriteMapCheckCirrusArchiveAsync(
                folder.Path, picked: true, accessReason: reason, openPathForDiagnosis: pasted);
            // A failing verdict's headline replaces the text in the typed-path box, where the user
            // sees it in place of the path.
            if (!verdict.Ok)
            {
                ((TextBox)((Button)sender).Tag).Text = verdict.Headline;
                return;
            }
            // On success this ends the same way as AdoptCirrusShareAsync: ready hint, unawaited
            // settings save, and unawaited root change tagged with this handler's source.
            ShowCirrusReadyHint(verdict.Parked);
            _ = CirrusConnectorSettingsService.SaveAsync(App.aCirrusConnectorEnabled, App.aCirrusBackfillWindow);
            _ = ApplyCirrusRootChangeAsync("ConfigPage.CirrusTypedPath");
        }
    }
}
