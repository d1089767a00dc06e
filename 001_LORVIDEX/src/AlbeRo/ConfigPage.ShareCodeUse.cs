/*
 * Applies a share path, entered as a code, to one of three archive folders (CIRRUS, EyeSuite
 * photos, Optos local store), and updates the EyeSuite card note with a photo check. Each Use
 * method guards itself with its own busy flag and disables its matching Choose button, so a second
 * press during a change returns a wait message instead of starting again. The flag and button are
 * restored in finally, even if the ConfigService call throws. Errors come back as text, and null
 * means success.
 */
using LORVIDEX.Core.EyeSuite.Connector;
using AlbeRo.Classes;
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Shows the EyeSuite card note, then appends the result of a quick photo check as long as the
        /// note has not been replaced in the meantime.
        /// </summary>
        private async Task ShowEyeSuiteNoteWithPhotoCheckAsync(string sentence, EyeSuiteConnectionSettings settings)
        {
            try
            {
                // The exact checking text is kept so the ordinal compare below can tell whether
                // another call replaced the note during the await. For example, "Connected." shows
                // as "Connected. Checking photos…", then becomes "Connected." plus the photo line,
                // or just "Connected." if the line is empty.
                string checkingNote = sentence + " Checking photos…";
                SetEyeSuiteCardNote(checkingNote);
                string photoLine = await EyeSuiteConnectionPhotoLineAsync(settings);
                if (string.Equals(txtEyeSuiteTestResult.Text, checkingNote, StringComparison.Ordinal))
                    SetEyeSuiteCardNote(string.IsNullOrEmpty(photoLine) ? sentence : sentence + " " + photoLine);
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                // Failures in the check or the refresh are only logged and never rethrown, so
                // callers awaiting this method never see an exception from it.
                App.LogTelemetry("EyeSuite quick photo check failed", ex, null, null);
            }
        }

        /// <summary>Sets the CIRRUS archive folder from a share path. Returns an error text, or null on success.</summary>
        private async Task<string> UseCirrusShareCodeAsync(string unc)
        {
            // The flag is tested and set with no await in between, so on the UI thread no second
            // call can slip in between the check and the set.
            if (mCirrusPickerActive)
                return "The CIRRUS folder is being changed right now. Wait a moment, then press Use code again.";
            mCirrusPickerActive = true;
            btnChooseCirrusFolder.IsEnabled = false;
            try
            {
                string error = await ConfigService.SetCirrusArchiveFolderFromPathAsync(unc);
                if (error != null)
                    return error;
                // The follow-up runs inside try, so the button stays disabled and the flag stays
                // set until it finishes.
                await AfterCirrusFolderChosenAsync("ConfigPage.CirrusShareCode");
                return null;
            }
            finally
            {
                btnChooseCirrusFolder.IsEnabled = true;
                mCirrusPickerActive = false;
            }
        }

        /// <summary>Sets the EyeSuite photos folder from a share path. Returns an error text, or null on success.</summary>
        private async Task<string> UseEyeSuiteImagesShareCodeAsync(string unc)
        {
            if (mEyeSuiteImagesPickerActive)
                return "The photos folder is being changed right now. Wait a moment, then press Use code again.";
            mEyeSuiteImagesPickerActive = true;
            btnChooseEyeSuiteImages.IsEnabled = false;
            try
            {
                string error = await ConfigService.SetEyeSuiteImagesFolderFromPathAsync(unc);
                if (error != null)
                    return error;
                // This step and the next two run only after a successful set; an error returns
                // early, and finally still releases the flag and button.
                mEyeSuiteImagesPathCacheUtcTicks = 0L;
                AlbeRo.Classes.EyeSuiteConnectorService.Instance.NoteImagesFolderChanged();
                SetEyeSuiteCardNote("Photos are looked for in that folder too. Press Test photos to check it.");
            }
            finally
            {
                mEyeSuiteImagesPickerActive = false;
                btnChooseEyeSuiteImages.IsEnabled = true;
            }
            // The refresh runs after the flag and button are released. Its failure is logged, and
            // success is still returned because the folder is already set.
            try
            {
                await RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite card refresh failed", ex, null, null);
            }
            return null;
        }

        /// <summary>Sets the Optos local store folder from a share path. Returns an error text, or null on success.</summary>
        private async Task<string> UseOptosLocalShareCodeAsync(string unc)
        {
            if (mOptosLocalFolderPickerActive)
                return "The Optos folder is being changed right now. Wait a moment, then press Use code again.";
            mOptosLocalFolderPickerActive = true;
            btnChooseOptosLocalFolder.IsEnabled = false;
            try
            {
                string error = await ConfigService.SetOptosLocalStoreFolderFromPathAsync(unc);
                if (error != null)
                    return error;
                txtOptosLocalPreview.Visibility = Visibility.Collapsed;
                ShowOptosBusy(panelOptosLocalBusy, progressOptosLocalBusy, txtOptosLocalBusy, true, "Linking the Optos folder…");
                // The busy panel is shown whether or not the connector is enabled, but the
                // connector is only started when it is.
                if (App.aOptosLocalConnectorEnabled)
                    await EnsureOptosLocalConnectorStartedAsync("ConfigPage.OptosLocalShareCode");
            }
            finally
            {
                btnChooseOptosLocalFolder.IsEnabled = true;
                mOptosLocalFolderPickerActive = false;
            }
            // This refresh is outside try, so its exceptions reach the caller, though only after
            // the flag and button have been restored.
            await RefreshOptosLocalUiAsync();
            RefreshOptosPreviewsAsync();
            return null;
        }
    }
}
