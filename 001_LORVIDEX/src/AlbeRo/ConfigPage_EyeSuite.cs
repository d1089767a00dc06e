/*
 * Event handlers for the connector settings card on the configuration page. Each handler reacts to
 * a control, writes the new value to the connector service or the app settings, and then updates
 * the card's note or refreshes the card. Handlers that write settings first check
 * mEyeSuiteHydrating, so values set from code while the card is being filled are not written back.
 * Service calls run inside named UI sections opened by App.EnterUiSection or InUiSection. Most
 * async void handlers catch and log their own exceptions, because nothing awaits an async void
 * method.
 */
using System;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        private async void chkEyeSuiteAlsoSendImages_Click(object sender, RoutedEventArgs e)
        {
            // While the card is being filled from saved settings, ticking the box from code must
            // not change the service setting.
            if (mEyeSuiteHydrating)
            {
                return;
            }
            bool alsoSendImages = this.chkEyeSuiteAlsoSendImages.IsChecked.GetValueOrDefault();
            using (App.EnterUiSection("ConfigPage.EyeSuite.ImagesSetting"))
            {
                EyeSuiteConnectorService.AlsoSendImages = alsoSendImages;
            }
            ShowEyeSuiteImagesPanels(alsoSendImages);
            if (alsoSendImages)
            {
                FillEyeSuiteImageDevices();
            }
            // The note names the chosen backfill window and device. A device item with an empty
            // Tag counts as no device chosen and is passed as null.
            ComboBoxItem window = this.cmbEyeSuiteBackfillWindow.SelectedItem as ComboBoxItem;
            ComboBoxItem device = this.cmbEyeSuiteImageDevice.SelectedItem as ComboBoxItem;
            SetEyeSuiteCardNote(alsoSendImages
                ? LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageCardText.SwitchedOnNote(
                    window == null ? null : window.Content as string,
                    (device == null || string.IsNullOrEmpty(device.Tag as string)) ? null : device.Content as string)
                : "Slit-lamp photos are not sent.");
            // If the refresh fails, it is only logged, and the note set above stays on the card.
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite card refresh failed", ex, null, null);
            }
        }

        private async void btnEyeSuiteConfirmOffice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ConfirmEyeSuiteOfficeAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite confirm office failed", ex, null, null);
            }
        }

        private async void txtEyeSuiteField_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter)
            {
                return;
            }
            // Marking the key handled stops the box from processing Enter further. LostFocus also
            // saves, so a field can be saved on Enter and again when focus leaves.
            e.Handled = true;
            await SaveEyeSuiteSettingsAsync();
        }

        private async void txtEyeSuiteField_LostFocus(object sender, RoutedEventArgs e)
        {
            await SaveEyeSuiteSettingsAsync();
        }

        /// <summary>
        /// The quick photo check for the card: nothing while photos are not sent, otherwise the
        /// test's own line (null when ready).
        /// </summary>
        private static async Task<string> QuickEyeSuiteImagesNoteAsync(LORVIDEX.Core.EyeSuite.Connector.EyeSuiteConnectionSettings settings)
        {
            if (!EyeSuiteConnectorService.AlsoSendImages)
            {
                return null;
            }
            try
            {
                // The test runs on the thread pool through Task.Run, so the UI thread is not
                // blocked while it waits on the connector.
                AlbeRo.Classes.EyeSuiteImagesTest result = await ConfigPage.InUiSection<AlbeRo.Classes.EyeSuiteImagesTest>("ConfigPage.EyeSuite.TestImagesQuick", new Func<Task<AlbeRo.Classes.EyeSuiteImagesTest>>(() => Task.Run<AlbeRo.Classes.EyeSuiteImagesTest>(() => EyeSuiteConnectorService.Instance.TestImagesStandaloneAsync(settings, true))));
                // Summary is used when present. Otherwise a passing test gives null, which means
                // ready, and a failing test gives its Text.
                return result.Summary ?? (result.Ok ? null : result.Text);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite quick photo test failed", ex, null, null);
                // On an exception the card shows the exception's type name and asks the user to
                // run the full photo test.
                return "Photos: could not be checked just now (" + ex.GetType().Name + "). Press Test photos.";
            }
        }

        private async void toggleEyeSuiteConnector_Toggled(object sender, RoutedEventArgs e)
        {
            if (mEyeSuiteHydrating)
            {
                return;
            }
            try
            {
                // The setting is saved as the string "true" or "false", not as a bool.
                App.aEyeSuiteConnectorEnabled = this.toggleEyeSuiteConnector.IsOn;
                mAppSettings.Values["eyesuiteconnectorenabled"] = App.aEyeSuiteConnectorEnabled ? "true" : "false";
                if (!App.aEyeSuiteConnectorEnabled)
                {
                    // Switching off clears the confirm-office offer deadline by setting it to zero
                    // ticks.
                    mEyeSuiteOfferConfirmUntilUtcTicks = 0L;
                    await ConfigPage.InUiSection("ConfigPage.EyeSuite.Stop", new Func<Task>(() => ClientRuntimeCoordinator.StopEyeSuiteConnectorAsync("ConfigPage.EyeSuiteToggle")));
                    await RefreshEyeSuiteUiAsync();
                }
                else
                {
                    // The deadline is now plus EyeSuiteOfferConfirmFor, both in ticks. For
                    // example, a ten-minute span adds 6,000,000,000 ticks.
                    mEyeSuiteOfferConfirmUntilUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + ConfigPage.EyeSuiteOfferConfirmFor.Ticks;
                    await ConfigPage.EnsureEyeSuiteConnectorStartedAsync("ConfigPage.EyeSuiteToggle");
                    await RefreshEyeSuiteUiAsync();
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite watching switch failed", ex, null, null);
                // Any failure while starting or stopping ends here, and the card tells the user to
                // switch off and on again.
                SetEyeSuiteCardNote("EyeSuite watching could not be switched just now (" + ex.GetType().Name + "). Switch it off and on again; if it stays, restart DradeZa.");
            }
        }

        private async void cmbEyeSuiteFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem item = this.cmbEyeSuiteFilter == null ? null : this.cmbEyeSuiteFilter.SelectedItem as ComboBoxItem;
            // The handler ignores changes made while the filter is being filled, changes before
            // the table is wired, and items whose Tag is not a filter value.
            if (mEyeSuiteFilterHydrating || !mEyeSuiteTableWired || item == null || !(item.Tag is LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowseFilter))
            {
                return;
            }
            this.mEyeSuiteFilter = (LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowseFilter)item.Tag;
            // A new filter reruns the list from 0 in Navigate mode.
            await RunEyeSuiteListAsync(0, EyeSuiteListMode.Navigate);
        }

        private async void btnEyeSuiteForgetPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The user name is resolved once, so the same name is used for the vault removal
                // and the note.
                string user = ConfigPage.EffectiveEyeSuiteUser();
                using (App.EnterUiSection("ConfigPage.EyeSuite.VaultSave"))
                {
                    EyeSuiteCredentials.Remove(user);
                }
                ApplyEyeSuitePasswordPlaceholder();
                SetEyeSuiteCardNote("No password is used for " + user + " now (EyeSuite's usual). Press Test connection to check it.");
                // The connector restarts so that it runs without the removed password.
                await RestartEyeSuiteAfterSettingsChangeAsync("ConfigPage.EyeSuiteForgetPassword");
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite password forget failed", ex, null, null);
            }
        }

        //while the window shows, the full refresh; while it is hidden, only the first table read
        private async void OnEyeSuiteCardTick(object sender, object e)
        {
            // Once the table has been read once, ticks while the window is hidden do nothing.
            if (ConfigPage.IsAppWindowVisible())
            {
                await RefreshEyeSuiteNowAsync();
            }
            else if (!mEyeSuiteListLoadedOnce)
            {
                await RunEyeSuiteTableGateSafelyAsync();
            }
        }

        private async void rbEyeSuiteWhere_Checked(object sender, RoutedEventArgs e)
        {
            if (mEyeSuiteHydrating)
            {
                return;
            }
            bool thisPc = this.rbEyeSuiteThisPc.IsChecked.GetValueOrDefault();
            // The host box is editable only when the other-machine option is chosen.
            this.txtEyeSuiteHost.IsEnabled = !thisPc;
            if (!thisPc)
            {
                this.txtEyeSuiteHost.Focus(FocusState.Programmatic);
            }
            // The save runs for either option, so switching back to this PC is stored too.
            await SaveEyeSuiteSettingsAsync();
        }

        private async void btnEyeSuiteFirstPhotoGotIt_Click(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.EyeSuite.FirstPhotoGotIt"))
            {
                EyeSuiteConnectorService.Instance.AcknowledgeFirstPhoto();
            }
            // Clearing the local copy and hiding the panel after the service acknowledgement keeps
            // the card in step with the service.
            mEyeSuiteFirstPhoto = null;
            SayEyeSuiteFirstPhoto(null);
            this.panelEyeSuiteImagesFirstSent.Visibility = Visibility.Collapsed;
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite card refresh failed", ex, null, null);
            }
        }
    }
}
