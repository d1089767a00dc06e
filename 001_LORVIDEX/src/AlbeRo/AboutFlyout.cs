/*
 * Backs the About settings flyout: it shows the version, a build label and the connect-kit id, and
 * runs a manual update check. The check first records an update-check request, then asks the
 * package for its App Installer info. With no info, it runs the self-updater through
 * RunFeedlessUpdateAsync or explains why it can't. With a feed, it reads the feed's availability
 * and, if an update exists, installs from the feed with forced app shutdown. Each outcome goes to
 * the status text and to telemetry, and the finally block re-enables the button and queues a
 * telemetry send.
 */
using LORVIDEX;
using LORVIDEX.Core.Updates;
using AlbeRo.Classes;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class AboutFlyout : SettingsFlyout
    {
        /// <summary>
        /// Built once when the flyout is created, so it holds App.version as it was at that moment.
        /// </summary>
        string version = $"Version {App.version}";
        public AboutFlyout()
        {
            InitializeComponent();
            // Set before the environment check below, so any environment name is appended after
            // the version text rather than replacing it.
            Version.Text = version;
            var buildBaseline = $"Nautilus · Tide {2}";
            BuildFlavor.Text = $"{buildBaseline} · Terra build";
            // A null, empty or whitespace-only id shows the fallback text instead of a blank
            // field.
            if (!String.IsNullOrWhiteSpace(App.aConnectKitId))
                txtConnectKitId.Text = App.aConnectKitId;
            else
                txtConnectKitId.Text = "Unavailable";
            if (App.IsEnvDisplayed())
                Version.Text += " " + App.CurrentEnvironment.Name;
        }
        private void AboutFlyout_BackClick(object sender, BackClickEventArgs e)
        {
            // Marks the back click as handled so the flyout's default back behaviour does not also
            // run; the global settings handler decides where to go instead.
            e.Handled = true;
            GlobalHandlers.GlobalSettingsButtonHandler();
        }

        private async void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole check so clicks cannot start overlapping
            // runs; the finally block turns it back on. The repair panel is hidden so it only
            // appears when this run sets it visible.
            btnCheckForUpdates.IsEnabled = false;
            pnlAutoUpdateRepair.Visibility = Visibility.Collapsed;
            txtUpdateStatus.Text = "Checking for updates...";
            await AgentPairingService.WriteUpdateCheckRequestAsync("AboutFlyout.CheckForUpdates");
            try
            {
                AppInstallerInfo updateInfo = Package.Current.GetAppInstallerInfo();
                // A null result means the package has no App Installer feed to update from, so the
                // feed path below cannot be used.
                if (updateInfo is null)
                {
                    var feedlessEligibility = FeedlessUpdateInstaller.ReadEligibilityBlock();
                    // A null block lets the self-updater run; a non-null value is shown to the
                    // user as "not eligible" and recorded in telemetry as the reason.
                    if (feedlessEligibility is null)
                    {
                        await RunFeedlessUpdateAsync();
                    }
                    else
                    {
                        txtUpdateStatus.Text = "This installation does not use the automatic updater. Visit https://updates.example to update.";
                        pnlAutoUpdateRepair.Visibility = Visibility.Visible;
                        App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["result"] = "no-appinstaller-info",
                            ["appVersion"] = App.version,
                            ["feedlessSelfUpdate"] = feedlessEligibility
                        });
                    }
                    // Returning here still passes through the finally block, so the button is
                    // re-enabled and telemetry is queued on this path too.
                    return;
                }
                // The switch only reads check.Availability, plus check.Detail when the feed is
                // malformed.
                var check = await ScheduledUpdateService.ReadFeedAvailabilityAsync(updateInfo.Uri);
                switch (check.Availability)
                {
                    case AppInstallerFeedAvailability.UpdateAvailable:
                        txtUpdateStatus.Text = "An update is available. Downloading now; the app will close and restart to finish installing.";
                        App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["result"] = "update-available",
                            ["appVersion"] = App.version,
                            ["appInstallerUri"] = updateInfo.Uri.AbsoluteUri
                        });
                        // Telemetry is flushed before installing because the install option below
                        // may shut the app down before any later send could run.
                        await App.SendTelemetryAsync(App.TelemetrySendBeforeCloseBound);
                        // The flag is written before installing so it survives an app shutdown
                        // during the install. It is removed only on a failure other than access
                        // denied, because in that case nothing was staged.
                        Windows.Storage.ApplicationData.Current.LocalSettings.Values["autoUpdateAppliedVia"] = "manual-about";
                        try
                        {
                            var installer = new Windows.Management.Deployment.PackageManager();
                            await installer.AddPackageByAppInstallerFileAsync(
                                updateInfo.Uri,
                                AddPackageByAppInstallerOptions.ForceTargetAppShutdown,
                                null);
                        }
                        catch (Exception downloadEx)
                        {
                            // Access denied: the update is staged but cannot be applied while the app runs.
                            const int accessDenied = unchecked((int)0x80070005);
                            // Only this one error code counts as "update staged"; any other
                            // exception is treated as a real install failure.
                            bool shutdownRefusalLikely = downloadEx.HResult == accessDenied;
                            App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["result"] = "deploy-failed",
                                ["detail"] = downloadEx.ToString(),
                                ["appInstallerUri"] = updateInfo.Uri.AbsoluteUri,
                                ["appVersion"] = App.version
                            });
                            // A second flush sends the failure record just logged, since the
                            // restart request below may end the process.
                            await App.SendTelemetryAsync(App.TelemetrySendBeforeCloseBound);
                            if (shutdownRefusalLikely)
                            {
                                txtUpdateStatus.Text = "The update is downloaded. Restarting the app to finish installing...";
                                // If the restart goes ahead, the process ends here. The text and
                                // log entry after this call are therefore only seen when the
                                // restart is refused, and the result explains why.
                                var restartResult = await CoreApplication.RequestRestartAsync("update-staged");
                                txtUpdateStatus.Text = "The update is downloaded but can't be applied while the app is running. Close the app and open it again — it will come back updated.";
                                App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                                {
                                    ["result"] = "deploy-restart-refused",
                                    ["detail"] = restartResult.ToString(),
                                    ["appVersion"] = App.version
                                });
                            }
                            else
                            {
                                Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove("autoUpdateAppliedVia");
                                txtUpdateStatus.Text = $"Automatic update failed: {downloadEx.Message}"
                                    + " Visit https://updates.example, download the .appinstaller file, and open it to update.";
                            }
                        }
                        break;
                    case AppInstallerFeedAvailability.NoUpdates:
                        txtUpdateStatus.Text = $"You're up to date ({App.version}).";
                        App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["result"] = "no-updates",
                            ["appVersion"] = App.version
                        });
                        break;
                    case AppInstallerFeedAvailability.Malformed:
                        // A malformed feed with no detail still gets readable text, for example
                        // "Update check failed: unknown error".
                        var detail = check.Detail ?? "unknown error";
                        txtUpdateStatus.Text = $"Update check failed: {detail}";
                        App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["result"] = "error",
                            ["detail"] = detail,
                            ["appVersion"] = App.version
                        });
                        break;
                    // Covers any other availability value, so the status text is never left at
                    // "Checking for updates...".
                    default:
                        txtUpdateStatus.Text = "Update status could not be determined. Try again in a moment, or visit https://updates.example.";
                        App.LogTelemetry("UpdateCheck", null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["result"] = "unknown",
                            ["appVersion"] = App.version
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from reading the package info, the feed or the self-updater
                // path. Failures from the install call itself are handled by the inner catch and
                // never reach here.
                txtUpdateStatus.Text = $"Update check failed: {ex.Message}";
                App.LogTelemetry("UpdateCheck failed", ex);
            }
            finally
            {
                btnCheckForUpdates.IsEnabled = true;
                // Sends are only scheduled here rather than awaited, so the handler does not wait
                // on network work once the UI is restored.
                App.SendTelemetrySoon();
            }
        }

        // Runs the self-updater on a background thread and reports its progress in the status text.
        private async Task RunFeedlessUpdateAsync()
        {
            txtUpdateStatus.Text = "This PC has no Windows update feed, so DradeZa updates itself. Checking for a new release...";
            // Created on the UI thread, so Progress posts each reported sentence back to that
            // thread. This lets the background updater update the status text safely.
            var installing = new System.Progress<string>(sentence => txtUpdateStatus.Text = sentence);
            // Task.Run keeps the updater's work off the UI thread, and the Progress reporter keeps
            // the text current until the final report returns.
            var report = await Task.Run(() => ScheduledUpdateService.Instance.RunManualFeedlessUpdateAsync(installing));
            // Each result maps to one fixed message. Only NotEligible also shows the repair panel,
            // matching the not-eligible branch in the click handler.
            switch (report.Result)
            {
                case ScheduledUpdateService.ManualUpdateResult.UpToDate:
                    txtUpdateStatus.Text = $"You're up to date ({App.version}).";
                    break;
                case ScheduledUpdateService.ManualUpdateResult.Deferred:
                    txtUpdateStatus.Text = "An image is being saved or uploaded right now, so the update waits. "
                        + "Click Check for updates again in a few minutes, or use Update now on the banner.";
                    break;
                case ScheduledUpdateService.ManualUpdateResult.PausedToday:
                    txtUpdateStatus.Text = "This update could not be installed today; DradeZa tries again tonight. Nothing to do now.";
                    break;
                case ScheduledUpdateService.ManualUpdateResult.AlreadyRunning:
                    txtUpdateStatus.Text = "An update is already being installed. DradeZa closes by itself when it is ready.";
                    break;
                case ScheduledUpdateService.ManualUpdateResult.InstalledReopen:
                    txtUpdateStatus.Text = "The update is installed. Close DradeZa and open it again to use the new version.";
                    break;
                case ScheduledUpdateService.ManualUpdateResult.AfterNextStart:
                    txtUpdateStatus.Text = "The update could not finish this time; DradeZa tries again after it is next opened. Nothing to do now.";
                    break;
                case ScheduledUpdateService.ManualUpdateResult.NotEligible:
                    txtUpdateStatus.Text = "This installation does not use the automatic updater. Visit https://updates.example to update.";
                    pnlAutoUpdateRepair.Visibility = Visibility.Visible;
                    break;
                // The report detail is added only when it is non-empty. For example, a detail of
                // "x" gives "The update could not be installed this time (x). ..." and an empty
                // detail drops the parentheses.
                default:
                    txtUpdateStatus.Text = "The update could not be installed this time"
                        + (string.IsNullOrEmpty(report.Detail) ? "" : $" ({report.Detail})")
                        + ". DradeZa tries again at its next update check; nothing to do now.";
                    break;
            }
        }
    }
}
