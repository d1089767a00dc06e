/*
 * Handles the configuration page's buttons and switch for the CIRRUS, EyeSuite and Heyex
 * connectors. Each handler changes a saved setting or a connector service, then re-renders its
 * card. The CIRRUS handlers share page flags (mCirrusHydrating, mCirrusRetryInFlight,
 * mCirrusPickerActive) that make a handler return early rather than act twice or act while the
 * flag is up. Failures are turned into sentences on the card or into telemetry instead of escaping
 * the async void handlers.
 */
using AlbeRo.Classes;

using System;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        private async void btnChooseOptosLocalFolder_Click(object sender, RoutedEventArgs e)
        {
            await ChooseOptosLocalFolderAsync();
        }

        private async void toggleCirrusConnector_Toggled(object sender, RoutedEventArgs e)
        {
            // While mCirrusHydrating is set, a change to IsOn is ignored: nothing is saved,
            // started or stopped.
            if (mCirrusHydrating)
            {
                return;
            }
            try
            {
                App.aCirrusConnectorEnabled = toggleCirrusConnector.IsOn;
                // The setting is stored as the string "true" or "false", not as a bool.
                mAppSettings.Values["cirrusconnectorenabled"] = (App.aCirrusConnectorEnabled ? "true" : "false");
                if (!App.aCirrusConnectorEnabled)
                {
                    await ClientRuntimeCoordinator.StopCirrusConnectorAsync("ConfigPage.CirrusToggle");
                    RenderCirrus(false);
                    return;
                }
                // Turning watching on without an archive grant sends the user to the folder picker
                // instead of starting the connector.
                if (!ConfigService.HasCirrusArchiveGrant())
                {
                    await ChooseCirrusFolderAsync();
                }
                else
                {
                    await EnsureCirrusConnectorStartedAsync("ConfigPage.CirrusToggle");
                }
                RenderCirrus(false);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CIRRUS watching switch failed", ex);
                // The exception's type name is shown on the card so the user can report it.
                txtCirrusState.Text = "CIRRUS watching could not be switched just now (" + ex.GetType().Name + "). Switch it off and on again; if it stays, restart DradeZa.";
            }
        }

        private async void btnCirrusRetryParked_Click(object sender, RoutedEventArgs e)
        {
            // Repeated presses while a retry is awaited do nothing.
            if (mCirrusRetryInFlight)
            {
                return;
            }
            mCirrusRetryInFlight = true;
            btnCirrusRetryParked.IsEnabled = false;
            int queued;
            try
            {
                queued = await CirrusConnectorService.Instance.RetryParkedNowAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CIRRUS retry parked failed", ex);
                // -3 stands in for a thrown exception and falls into the generic "did not work"
                // message below.
                queued = -3;
            }
            finally
            {
                mCirrusRetryInFlight = false;
            }
            // A count of zero or more becomes a count message, e.g. 1 gives "1 scan", and 1234
            // gives "1,234 scans" under an English culture. -1 means the archive is not being
            // read, -2 means queued for the next folder check, and any other negative value gets
            // the generic message.
            mCirrusRetryNote = ((queued >= 0) ? string.Format(CultureInfo.CurrentCulture, "{0:N0} {1} queued for another try. DradeZa does not yet recognise a scan that reached it another way (for example the CIRRUS's own DICOM export), so a second copy can appear. Keep the CIRRUS's OP/OPT DICOM export off.", queued, (queued == 1) ? "scan" : "scans") : ((queued == -1) ? "CIRRUS watching is not reading the archive yet. Turn watching on (above), then press this again." : ((queued != -2) ? "That did not work just now. Press 'Try again' on each row below, or send support log." : "Queued; they are tried again at the next check of the CIRRUS folder.")));
            // The note's time is kept in UTC ticks alongside the text before the parked list is
            // redrawn.
            mCirrusRetryNoteUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            RenderCirrusParked();
        }

        private static async Task<string> DiagnoseCirrusShareAsync()
        {
            DeviceShareConnector.Result result = await DeviceShareConnector.DiagnoseAsync("cirrus", ConfigService.GetGrantPath("CirrusArchiveToken"), "CirrusArchiveToken");
            // Null means the share diagnosed fine or no result came back; only a failure yields a
            // sentence.
            return (result == null || result.Ok) ? null : result.Sentence;
        }

        private async void btnCirrusProbe_Click(object sender, RoutedEventArgs e)
        {
            await RunCirrusProbeAsync();
        }

        private async void btnCirrusUseTypedPath_Click(object sender, RoutedEventArgs e)
        {
            if (mCirrusPickerActive)
            {
                return;
            }
            mCirrusPickerActive = true;
            btnCirrusUseTypedPath.IsEnabled = false;
            string text = null;
            try
            {
                try
                {
                    // A null return means success; any text is a problem to show.
                    text = await ConfigService.SetCirrusArchiveFolderFromPathAsync(txtCirrusTypedPath.Text);
                }
                catch (Exception ex)
                {
                    // Exceptions are mapped to one of two messages, depending on whether access
                    // was denied.
                    text = (IsAccessDenied(ex) ? "DradeZa is not allowed to read the CIRRUS folder. Press 'Choose CIRRUS folder' and pick it again." : "That path could not be opened. Press 'Choose CIRRUS folder' instead.");
                }
                if (text != null)
                {
                    ShowCirrusProblem(text);
                    return;
                }
                await AfterCirrusFolderChosenAsync("ConfigPage.CirrusTypedPath");
            }
            finally
            {
                // Runs on every exit, including the early return after a problem, so the button
                // and the flag are always restored.
                btnCirrusUseTypedPath.IsEnabled = true;
                mCirrusPickerActive = false;
            }
        }

        private async void btnEyeSuiteClearImagesFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigService.ClearEyeSuiteImagesFolder();
            // The photos-path cache time is zeroed together with clearing the folder and telling
            // the service.
            mEyeSuiteImagesPathCacheUtcTicks = 0L;
            EyeSuiteConnectorService.Instance.NoteImagesFolderChanged();
            SetEyeSuiteCardNote("No photos folder: photos are looked for only where EyeSuite recorded them.");
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged; the folder stays cleared.
                App.LogTelemetry("EyeSuite card refresh failed", ex);
            }
        }

        private async void btnEyeSuiteClearPrintoutsFolder_Click(object sender, RoutedEventArgs e)
        {
            ConfigService.ClearEyeSuitePrintoutsFolder();
            mEyeSuiteFolderCacheUtcTicks = 0L;
            EyeSuiteConnectorService.Instance.NotePrintoutsFolderChanged();
            SetEyeSuiteCardNote("No printouts folder: every printout goes as DradeZa's recreated copy.");
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite card refresh failed", ex);
            }
        }

        private async void btnHeyexClearExport_Click(object sender, RoutedEventArgs e)
        {
            // The section covers only the clear; it is disposed before the refresh is awaited.
            using (App.EnterUiSection("ConfigPage.Heyex.ClearExport"))
            {
                ConfigService.ClearHeyexExportFolder();
            }
            await RefreshHeyexUiAsync();
        }
    }
}
