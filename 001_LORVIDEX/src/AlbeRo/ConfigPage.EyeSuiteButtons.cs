/*
 * Click handlers and one helper on the configuration page that drive the EyeSuite connector and
 * the IMAGEnet 5 database picker. A send click passes through guards in order: no confirm dialog
 * already open, an office confirmation when today's sends are paused, a refusal when the running
 * connector is failing, and a confirmation dialog for a repeat send. Only then does the request go
 * to the shared connector service and the line show as queued. The test buttons use in-flight
 * flags and disabled buttons to block re-entry and report results in card notes, while the
 * database lister checks server and login before querying and turns each failure kind into a
 * picker hint.
 */
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        // Send now / Send again on one line of the EyeSuite list.
        async void EyeSuiteSendClicked(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the list line, so a click from anything not
            // bound to an EyeSuiteLineVm does nothing.
            var line = (sender as FrameworkElement)?.DataContext as EyeSuiteLineVm;
            // Ignoring clicks while either confirm flag is set keeps a second dialog from being
            // started while one is already waiting for an answer.
            if (line == null || mEyeSuiteConfirmOpen || mEyeSuitePauseConfirmOpen)
                return;
            // A line whose send mode is None has nothing to send, so the click is dropped before
            // any message is cleared.
            var mode = line.SendMode;
            if (mode == EyeSuiteSendMode.None)
                return;
            try
            {
                var service = EyeSuiteConnectorService.Instance;
                // Any earlier refusal on this line is cleared first, so a message from a previous
                // attempt does not stay next to a new one.
                ClearEyeSuiteRefusal(line);
                // When the pause reason pauses today's sends, the office must be confirmed first;
                // the flag is raised before the await so other clicks are ignored meanwhile, and
                // the finally lowers it even if the dialog throws.
                if (EyeSuiteSendLock.PausesToday(service.PauseReason))
                {
                    mEyeSuiteConfirmOpen = true;
                    bool confirmed;
                    try
                    {
                        confirmed = await ConfirmEyeSuiteOfficeAsync();
                    }
                    finally
                    {
                        mEyeSuiteConfirmOpen = false;
                    }
                    if (!confirmed)
                    {
                        RefuseEyeSuiteSend(line, "Not sent: the office is not confirmed. Press Send from this office next to the status line above.");
                        return;
                    }
                }
                var health = service.HealthState;
                // The refusal applies only when the connector is enabled, running and in a failure
                // state; in every other case the request goes on and RequestSend decides.
                if (App.aEyeSuiteConnectorEnabled && service.IsRunning && EyeSuiteConnectorService.IsFailureState(health))
                {
                    RefuseEyeSuiteSend(line, "Not sent: " + EyeSuiteProblemSentence(service, health));
                    return;
                }
                // Send now always passes false here; only a confirmed Send again on a unit with a
                // chart hold passes true.
                var overrideHold = false;
                if (mode == EyeSuiteSendMode.Again)
                {
                    mEyeSuiteConfirmOpen = true;
                    try
                    {
                        try
                        {
                            ContentDialog dialog;
                            using (App.EnterUiSection("ConfigPage.EyeSuite.Send"))
                            {
                                var held = line.Unit.ChartHold != null;
                                // Enter confirms the resend only for a unit that is not held, is
                                // present in the cloud, was sent and has not changed since; for
                                // any other unit Cancel is the default, so a stray Enter does not
                                // resend.
                                var sendByDefault = !held &&
                                                    line.Unit.Cloud == OptosAdvanceCloudPresence.Present &&
                                                    line.Unit.Status == EyeSuiteUnitStatus.Sent &&
                                                    !line.Unit.ChangedSinceSent;
                                // Confirming the dialog for a held unit is taken as permission to
                                // send past the hold.
                                overrideHold = held;
                                dialog = new ContentDialog
                                {
                                    Title = line.Unit.Status == EyeSuiteUnitStatus.HeldBack ? "Send this held printout anyway?" : "Send this printout again?",
                                    Content = new TextBlock
                                    {
                                        TextWrapping = TextWrapping.Wrap,
                                        Text = EyeSuiteBrowse.ConfirmSendAgainText(line.Unit)
                                    },
                                    PrimaryButtonText = "Send again",
                                    CloseButtonText = "Cancel",
                                    DefaultButton = sendByDefault ? ContentDialogButton.Primary : ContentDialogButton.Close
                                };
                            }
                            // Any answer other than the primary button, such as Cancel, counts as
                            // not sending; the finally still lowers the confirm flag.
                            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                            {
                                txtEyeSuiteSendStatus.Text = "Not sent again (" + line.LogText + ").";
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            // ShowAsync throws when another ContentDialog is already open, and
                            // this catch turns that, or any failure building the dialog, into a
                            // refusal on the line.
                            RefuseEyeSuiteSend(line, "Not sent: another window is open in DradeZa. Close it, then press Send again.");
                            return;
                        }
                    }
                    finally
                    {
                        mEyeSuiteConfirmOpen = false;
                    }
                }
                using (App.EnterUiSection("ConfigPage.EyeSuite.Send"))
                {
                    // RequestSend returns a refusal text when it will not queue the unit, and null
                    // when it accepted the request.
                    var refusal = service.RequestSend(line.Key, mode, overrideHold);
                    if (refusal != null)
                    {
                        RefuseEyeSuiteSend(line, refusal);
                        return;
                    }
                    // The queued state is set on the unit here, and Refresh redraws the line so
                    // the user sees it at once.
                    line.Unit.ManualSend = new EyeSuiteManualSend(EyeSuiteManualSendState.Queued, "Waiting for its turn (after today's printouts)");
                    line.Refresh();
                    txtEyeSuiteSendStatus.Text = (mode == EyeSuiteSendMode.Again ? "Send again" : "Send now") +
                                                 " asked for " + line.LogText +
                                                 ". It goes after today's printouts, usually within a minute.";
                }
            }
            catch (Exception exception)
            {
                // Any unexpected failure is logged and shown on the line with its exception type,
                // so the user can simply press the button again.
                App.LogTelemetry("EyeSuite send request failed", exception);
                RefuseEyeSuiteSend(line, "Not sent: the request could not be made just now (" + exception.GetType().Name + "). Press the button again.");
            }
        }

        /// <summary>
        /// Opens the browse view filtered to held-back units; failures are only logged, because an
        /// exception leaving an async void handler would otherwise be raised on the UI context.
        /// </summary>
        async void EyeSuiteShowHeldClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                await ShowEyeSuiteBrowseFromTourAsync(EyeSuiteBrowseFilter.HeldBack);
            }
            catch (Exception exception)
            {
                App.LogTelemetry("EyeSuite show held failed", exception);
            }
        }

        async void EyeSuiteTestClicked(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button together stop a second test from starting while one
            // is still awaiting.
            if (mEyeSuiteTestInFlight) return;
            mEyeSuiteTestInFlight = true;
            btnEyeSuiteTest.IsEnabled = false;
            try
            {
                // Settings and password are saved before CurrentSettings is read, so the test uses
                // the values just saved.
                await SaveEyeSuiteSettingsAsync();
                await SaveEyeSuitePasswordAsync();
                var settings = EyeSuiteConnectorService.CurrentSettings();
                // Shows either the host and port being tried, formatted without culture digits, or
                // the settings' own problem text when they cannot be used.
                SetEyeSuiteCardNote(settings.IsUsable
                    ? "Connecting to " + settings.Host + ":" + settings.Port.ToString(CultureInfo.InvariantCulture) + "…"
                    : settings.Problem);
                if (!settings.IsUsable)
                {
                    ShowEyeSuiteAdvanced(settings.HasHost);
                    return;
                }
                var test = await InUiSection("ConfigPage.EyeSuite.Test",
                    async () => await EyeSuiteConnectorService.TestConnectionAsync(settings));
                SetEyeSuiteCardNote(test.Sentence);
                if (!test.Ok)
                    ShowEyeSuiteAdvanced(true);    // the details are the next thing to open
                // The connector is started only after a successful test, only when it is enabled,
                // and only if it is not already running.
                if (test.Ok && App.aEyeSuiteConnectorEnabled && !EyeSuiteConnectorService.IsRunningIfCreated)
                    await EnsureEyeSuiteConnectorStartedAsync("ConfigPage.EyeSuiteTest");
                // This call has no await, so the handler reaches its finally without waiting for
                // the photo line.
                if (test.Ok && EyeSuiteConnectorService.AlsoSendImages)
                    AddEyeSuiteConnectionPhotoLineAsync(settings, test.Sentence);
            }
            catch (Exception exception)
            {
                App.LogTelemetry("EyeSuite test connection failed", exception);
                SetEyeSuiteCardNote("The test could not run just now (" + exception.GetType().Name + "). Try again.");
            }
            finally
            {
                // The finally re-enables the button whether the test succeeded, failed or threw.
                mEyeSuiteTestInFlight = false;
                btnEyeSuiteTest.IsEnabled = true;
            }
        }

        async void EyeSuiteTestImagesClicked(object sender, RoutedEventArgs e)
        {
            if (mEyeSuiteImagesTestInFlight) return;
            mEyeSuiteImagesTestInFlight = true;
            btnEyeSuiteTestImages.IsEnabled = false;
            // The waiting message is shown before the await so the card changes as soon as the
            // button is pressed.
            ShowEyeSuiteImagesTest("Testing EyeSuite's photos…");
            try
            {
                var settings = EyeSuiteConnectorService.CurrentSettings();
                var result = await InUiSection("ConfigPage.EyeSuite.TestImages",
                    () => EyeSuiteConnectorService.Instance.TestImagesStandaloneAsync(settings, false));
                ShowEyeSuiteImagesTest(result.Text);
            }
            catch (Exception exception)
            {
                App.LogTelemetry("EyeSuite photo test failed", exception);
                ShowEyeSuiteImagesTest("The photo test could not run just now (" + exception.GetType().Name + "). Try again.");
            }
            finally
            {
                mEyeSuiteImagesTestInFlight = false;
                btnEyeSuiteTestImages.IsEnabled = true;
            }
            // The card refresh runs after the flags are cleared and in its own try, so a refresh
            // failure is logged without replacing the result text already shown.
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception cleanupException)
            {
                App.LogTelemetry("EyeSuite card refresh failed", cleanupException);
            }
        }

        // Switches the EyeSuite list to the window named by the button's tag.
        async void EyeSuiteWindowClicked(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;
            // The button's tag string is mapped to a window; the buttons are restyled and the list
            // is reloaded from position 0 in Navigate mode.
            mEyeSuiteWindow = OptosAdvanceBrowse.WindowFromTag(button.Tag as string);
            ApplyEyeSuiteWindowButtons();
            await RunEyeSuiteListAsync(0, EyeSuiteListMode.Navigate);
        }

        /// <summary>
        /// Lists the databases on the configured server into the picker; userInitiated decides
        /// whether missing input is reported with a hint and focus, while an automatic call with
        /// missing input returns silently.
        /// </summary>
        async Task ListImageNet5DatabasesAsync(bool userInitiated)
        {
            if (mImageNet5DatabaseListInFlight || cmbImageNet5Database == null)
                return;
            var settings = ImageNet5ConnectionSettings.FromApp();
            // With no server there is nothing to ask, so focus goes to the server box when the
            // user pressed the button.
            if (settings.Server.Length == 0)
            {
                if (userInitiated)
                {
                    txtImageNet5PickerHint.Text = "Pick or type the SQL Server first, then list its databases.";
                    cmbImageNet5Server.Focus(FocusState.Programmatic);
                }
                return;
            }
            // SQL sign-in needs a login, while Windows sign-in does not.
            if (!settings.UsesWindowsAuth && settings.Login.Length == 0)
            {
                if (userInitiated)
                {
                    txtImageNet5PickerHint.Text = "Enter the SQL login (or choose Windows sign-in) first, then list the databases.";
                    txtImageNet5Login.Focus(FocusState.Programmatic);
                }
                return;
            }
            // Set only after both checks pass, so an early return never leaves the button
            // disabled.
            mImageNet5DatabaseListInFlight = true;
            btnImageNet5ListDatabases.IsEnabled = false;
            if (userInitiated)
                txtImageNet5PickerHint.Text = "Asking " + settings.Server + " for its databases…";
            try
            {
                var databases = await InUiSection("ConfigPage.ImageNet.ListDatabases",
                    () => ImageNet5SqlReader.ListDatabasesAsync(settings));
                // Remembers which server this list came from before the list is refilled.
                mImageNet5DatabasesAutoListedFor = settings.Server;
                RefillImageNet5DatabaseList(databases);
                if (databases.Count == 0)
                {
                    txtImageNet5PickerHint.Text = "No user databases are visible to this login on " + settings.Server + ". You can still type the name.";
                }
                else
                {
                    // For example 3 databases with 1 IMAGEnet-named gives "Found 3 databases on"
                    // the server, the IMAGEnet-named sentence, then the looking sentence; with 0
                    // named the middle sentence is left out.
                    var imageNetNamed = Enumerable.Count(databases, IsImageNetDatabaseName);
                    txtImageNet5PickerHint.Text = "Found " + databases.Count.ToString(CultureInfo.CurrentCulture) +
                                                  (databases.Count == 1 ? " database on " : " databases on ") +
                                                  settings.Server + ". " +
                                                  (imageNetNamed > 0 ? "IMAGEnet-named ones are listed first. " : string.Empty) +
                                                  "Looking for the ones with IMAGEnet's tables…";
                    // Ranking is called without await, so the hint stays on "Looking…" while the
                    // finally below re-enables the button.
                    RankImageNet5DatabasesAsync(settings, databases);
                }
            }
            catch (ImageNet5SqlException exception)
            {
                // SQL failures get a described message and the setup section is opened so the
                // connection fields are visible.
                txtImageNet5PickerHint.Text = DescribeImageNet5ListFailure(exception, settings.Server, settings.UsesWindowsAuth);
                SetImageNet5SetupExpanded(true);
            }
            catch (InvalidOperationException)
            {
                // The same exception gets a different message for Windows sign-in (check the
                // server name) and SQL sign-in (save the password first).
                txtImageNet5PickerHint.Text = settings.UsesWindowsAuth
                    ? "Could not sign in to " + settings.Server + " with Windows. Check the SQL Server name above."
                    : "Enter and save the SQL password first (press Enter in the password box), then list the databases.";
            }
            catch (Exception exception)
            {
                txtImageNet5PickerHint.Text = "Listing databases failed (" + exception.GetType().Name + "). You can still type the name.";
            }
            finally
            {
                // The finally re-enables the button and clears the flag on every path through the
                // try, including each catch.
                btnImageNet5ListDatabases.IsEnabled = true;
                mImageNet5DatabaseListInFlight = false;
            }
        }

        async void HeyexFindClicked(object sender, RoutedEventArgs e)
        {
            await RunHeyexFindAsync(false);
        }
    }
}
