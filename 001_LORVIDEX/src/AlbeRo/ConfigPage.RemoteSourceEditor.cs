/*
 * Drives the remote DICOM source part of the configuration page: it runs automation rules, saves
 * the remote AE entry being edited, and verifies that entry with a connectivity check. Each
 * handler disables the query/retrieve buttons, reports progress in txtRemoteScuOperationStatus,
 * awaits its work inside a named UI section, then reloads the panel. A finally block re-enables
 * the buttons on success, on an early validation return and on an exception. Save and verify both
 * build the entity from the editor, carry over stored state from the entry keyed by the selected
 * AE title, and upsert under that key. The fields hold dirty-tracking suppression and the issuer
 * that was loaded into the editor.
 */
using System;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web;
using AlbeRo.Entities;
using AlbeRo.Classes;
using Windows.Storage;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Raised by the save handler around its programmatic editor changes and panel reload. The
        /// earlier value is restored afterwards rather than cleared, so any outer suppression stays
        /// in effect.
        /// </summary>
        private bool mSuppressRemoteSourceEditorDirtyTracking;
        /// <summary>
        /// Issuer text as loaded into the editor. On save, the typed issuer is compared with it
        /// after normalization, and an issuer is written only when the two differ.
        /// </summary>
        private string mRemoteSourceEditorLoadedIssuer = string.Empty;
        /// <summary>
        /// Host that the loaded issuer belongs to. When it is null, the save handler uses the host
        /// built from the editor fields instead.
        /// </summary>
        private string mRemoteSourceEditorLoadedIssuerHost;

        /// <summary>
        /// Runs the due poll rules through the runner service, reloads the panel so it shows the
        /// run, and then summarises the batch result in the status text.
        /// </summary>
        private async void btnRunRemoteScuDuePollRules_Click(object sender, RoutedEventArgs e)
        {
            SetRemoteQueryRetrieveButtonsEnabled(false);
            txtRemoteScuOperationStatus.Text = "Running due DICOM automation poll rules...";

            try
            {
                DicomAutomationRunnerBatchResult result = await InUiSection(
                    "ConfigPage.RemoteScu.RunDuePollRules",
                    () => DicomAutomationRuleRunnerService.Instance.RunDuePollRulesAsync());

                await LoadRemoteQueryRetrievePanelAsync(true);
                txtRemoteScuOperationStatus.Text = "Due poll automation completed. " + DescribeDicomAutomationBatchResult(result);
                // A null result makes the lifted comparison null > 0 false, and so does zero
                // executed rules, so no toast is shown; the status summary is still written.
                if (result?.ExecutedRuleCount > 0)
                {
                    ShowToast(string.Format("DICOM automation polls completed: {0} succeeded", result.SucceededRuleCount));
                }
            }
            catch (Exception ex)
            {
                txtRemoteScuOperationStatus.Text = "Poll automation failed: " + ex.Message;
                await Utils.ShowSimpleDialogAsync(ex.Message, "DICOM Automation Failed");
            }
            finally
            {
                SetRemoteQueryRetrieveButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Same flow as the due-poll handler, but it calls the runner's manual-rule entry point and
        /// uses its own status and toast wording.
        /// </summary>
        private async void btnRunRemoteScuManualAutomationRules_Click(object sender, RoutedEventArgs e)
        {
            SetRemoteQueryRetrieveButtonsEnabled(false);
            txtRemoteScuOperationStatus.Text = "Running enabled manual DICOM automation rules...";

            try
            {
                DicomAutomationRunnerBatchResult result = await InUiSection(
                    "ConfigPage.RemoteScu.RunManualRules",
                    () => DicomAutomationRuleRunnerService.Instance.RunManualRulesAsync());

                await LoadRemoteQueryRetrievePanelAsync(true);
                txtRemoteScuOperationStatus.Text = "Manual automation completed. " + DescribeDicomAutomationBatchResult(result);
                if (result?.ExecutedRuleCount > 0)
                {
                    ShowToast(string.Format("Manual DICOM automation completed: {0} succeeded", result.SucceededRuleCount));
                }
            }
            catch (Exception ex)
            {
                txtRemoteScuOperationStatus.Text = "Manual automation failed: " + ex.Message;
                await Utils.ShowSimpleDialogAsync(ex.Message, "DICOM Automation Failed");
            }
            finally
            {
                SetRemoteQueryRetrieveButtonsEnabled(true);
            }
        }

        private async void btnSaveRemoteScuSource_Click(object sender, RoutedEventArgs e)
        {
            SetRemoteQueryRetrieveButtonsEnabled(false);
            txtRemoteScuOperationStatus.Text = "Saving remote source registry entry...";

            try
            {
                DicomRemoteApplicationEntity remoteSource;
                string validationError;
                // When validation fails, the handler returns before anything is stored; the
                // finally block still re-enables the buttons.
                if (!TryBuildRemoteSourceFromEditor(out remoteSource, out validationError))
                {
                    txtRemoteScuOperationStatus.Text = "Remote source not saved: " + validationError;
                    await Utils.ShowSimpleDialogAsync(validationError, "Remote Source Not Saved");
                    return;
                }

                // The selected row's AE title is the key of the entry being replaced. It is null
                // when nothing is selected, so an entry whose AE title was changed is still
                // matched to the row it was loaded from.
                string selectedAeTitle = (listViewRemoteScuSources.SelectedItem as RemoteDicomSourcePanelRow)?.AETitle;
                // Stored state for the selected or typed AE title is copied onto the new object
                // built from the editor, so that saving the editor fields does not drop that
                // state.
                DicomRemoteApplicationEntity preservedState = GetPreservedRemoteSourceState(selectedAeTitle, remoteSource.AETitle);
                CopyObservedRemoteSourceState(remoteSource, preservedState);

                using (App.EnterUiSection("ConfigPage.RemoteScu.SaveSource"))
                {
                    ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(remoteSource, selectedAeTitle);
                }

                // Both sides are normalized and compared ordinally. For example, a loaded issuer
                // and a typed issuer that normalize to the same text cause no write, and clearing
                // the field differs from a non-empty loaded issuer, so the change is written.
                string typedIssuer = NormalizeConfigText(txtRemoteScuRegistryIssuer.Text);
                if (!string.Equals(typedIssuer, NormalizeConfigText(mRemoteSourceEditorLoadedIssuer), StringComparison.Ordinal))
                {
                    DevicePatientIssuers.SetTyped(
                        remoteSource.AETitle,
                        mRemoteSourceEditorLoadedIssuerHost ?? remoteSource.Host,
                        typedIssuer);
                }

                // The selection change, text assignment and reload below run with dirty tracking
                // suppressed, and the prior flag is restored even if the reload throws.
                bool previousSuppressRemoteSourceEditorDirtyTracking = mSuppressRemoteSourceEditorDirtyTracking;
                mSuppressRemoteSourceEditorDirtyTracking = true;
                bool reloaded;
                try
                {
                    listViewRemoteScuSources.SelectedItem = null;
                    txtRemoteScuSourceAeTitle.Text = remoteSource.AETitle ?? string.Empty;
                    reloaded = await LoadRemoteQueryRetrievePanelAsync(true);
                }
                finally
                {
                    mSuppressRemoteSourceEditorDirtyTracking = previousSuppressRemoteSourceEditorDirtyTracking;
                }

                // Clearing the dirty state is queued through the dispatcher and awaited, so it
                // runs after UI work the reload already queued at this priority.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
                {
                    SetRemoteSourceEditorDirty(false, null);
                });

                // If the reload returns false, the entry is still saved but the status reports the
                // reload issue and no toast is shown.
                txtRemoteScuOperationStatus.Text = reloaded
                    ? "Saved remote source " + remoteSource.AETitle + "."
                    : "Saved remote source " + remoteSource.AETitle + ", but reload reported an issue.";
                if (reloaded)
                {
                    ShowToast("Saved remote source: " + remoteSource.AETitle);
                }
            }
            catch (Exception ex)
            {
                txtRemoteScuOperationStatus.Text = "Remote source save failed: " + ex.Message;
                await Utils.ShowSimpleDialogAsync(ex.Message, "Remote Source Save Failed");
            }
            finally
            {
                SetRemoteQueryRetrieveButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Builds the entity from the editor, runs a connectivity check against its host and port,
        /// records the outcome on the entry, upserts it, and reloads the panel.
        /// </summary>
        private async void btnVerifyRemoteScuSource_Click(object sender, RoutedEventArgs e)
        {
            SetRemoteQueryRetrieveButtonsEnabled(false);
            txtRemoteScuOperationStatus.Text = "Verification support detail will appear here after the check completes.";

            try
            {
                DicomRemoteApplicationEntity remoteSource;
                string validationError;
                if (!TryBuildRemoteSourceFromEditor(out remoteSource, out validationError))
                {
                    txtRemoteScuOperationStatus.Text = "Remote source not verified: " + validationError;
                    // A validation failure shows the neutral "Needs verification" colours and
                    // stores nothing.
                    SetRemoteSourceVerificationResult(
                        "Needs verification",
                        validationError,
                        Color.FromArgb(51, 64, 80, 104),
                        Color.FromArgb(102, 255, 255, 255));
                    await Utils.ShowSimpleDialogAsync(validationError, "Verify Remote AE");
                    return;
                }

                SetRemoteSourceVerificationResult(
                    "Verifying...",
                    string.Format("Contacting {0} @ {1}:{2}.", remoteSource.AETitle, remoteSource.Host, remoteSource.Port),
                    Color.FromArgb(51, 64, 80, 104),
                    Color.FromArgb(102, 255, 255, 255));

                string selectedAeTitle = (listViewRemoteScuSources.SelectedItem as RemoteDicomSourcePanelRow)?.AETitle;
                DicomRemoteApplicationEntity preservedState = GetPreservedRemoteSourceState(selectedAeTitle, remoteSource.AETitle);
                CopyObservedRemoteSourceState(remoteSource, preservedState);

                RemoteDicomVerificationResponse response = await InUiSection(
                    "ConfigPage.RemoteScu.Verify",
                    () => remoteSource.VerifyConnectivityAsync());

                // The observation is applied and the entry upserted in a single UI section whether
                // the check succeeded or not, so a failed response is stored as well.
                using (App.EnterUiSection("ConfigPage.RemoteScu.SaveSource"))
                {
                    ApplyVerificationObservation(remoteSource, response);
                    ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(remoteSource, selectedAeTitle);
                }

                // Unlike the save handler, these editor changes and the reload are not wrapped in
                // dirty-tracking suppression.
                listViewRemoteScuSources.SelectedItem = null;
                txtRemoteScuSourceAeTitle.Text = remoteSource.AETitle ?? string.Empty;
                await LoadRemoteQueryRetrievePanelAsync(true);
                txtRemoteScuOperationStatus.Text = DescribeRemoteVerificationSupportDetail(response, remoteSource);
                // A toast appears only when VerificationSucceeded is true; a null response or a
                // false result only updates the status text.
                if (response?.VerificationSucceeded == true)
                {
                    ShowToast("Verified remote AE: " + remoteSource.AETitle);
                }
            }
            catch (Exception ex)
            {
                // This path runs when the check or the upsert throws. The failure is shown with
                // the red colours, and when VerifyConnectivityAsync throws nothing is upserted.
                txtRemoteScuOperationStatus.Text = "Verification support detail | Reason: " + ex.Message + " | Audit: not captured";
                SetRemoteSourceVerificationResult(
                    "C-ECHO failed: " + ex.Message,
                    "The verification attempt did not complete. Check the endpoint, port, and remote AE title.",
                    Color.FromArgb(102, 138, 45, 45),
                    Color.FromArgb(170, 216, 90, 90));
                await Utils.ShowSimpleDialogAsync(ex.Message, "Verify Remote AE Failed");
            }
            finally
            {
                SetRemoteQueryRetrieveButtonsEnabled(true);
            }
        }
    }
}
