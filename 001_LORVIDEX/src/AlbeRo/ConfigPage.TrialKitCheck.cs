/*
 * Handlers for the configuration page that run the trial kit connection check, restart the DICOM
 * server when its settings change, fill the retrieve fields from a chosen remote study, forward
 * file and camera buttons to global handlers, and validate a device's import folder. The trial kit
 * check saves the on-screen settings first, then runs the connection test, then applies the
 * resulting report in one UI section. The DICOM handlers share the mSuppressDicomRestart flag,
 * which turns them into no-ops while it is set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    /// <summary>
    /// Backs the <c>ConfigPage</c> settings page: the trial kit connection check, DICOM server
    /// restarts after setting changes, remote study selection, device import folders and the
    /// user's default device.
    /// </summary>
    public sealed partial class ConfigPage
    {
        private enum EyeSuiteListMode
        {
            Quiet = 0,
            Navigate = 1,
            Refresh = 2,
        }

        private enum OptosVisitSource
        {
            OptosAdvance = 0,
            Vantage = 1,
        }

        /// <summary>
        /// The button stays disabled for the whole check, and the outer finally re-enables it on
        /// every path, including the early return and caught failures.
        /// </summary>
        private async void btnTrialKitTest_Click(object sender, RoutedEventArgs e)
        {
            btnTrialKitTest.IsEnabled = false;
            railTestCard.Opacity = 1d;
            panelTrialKitTestResults.Children.Clear();
            btnTrialKitTestDetails.Visibility = Visibility.Collapsed;
            txtTrialKitTestDetails.Visibility = Visibility.Collapsed;
            txtTrialKitTestHint.Text = "Checking... this takes a few seconds.";
            try
            {
                try
                {
                    // A failed save stops the check before any network test runs, and the hint
                    // then also shows whatever text is currently in txtTrialKitStatus.
                    if (!SaveTrialKitSettingsFromUi())
                    {
                        txtTrialKitTestHint.Text = "The check didn't run — finish the device rules first. " + txtTrialKitStatus.Text;
                        return;
                    }

                    txtTrialKitStatus.Text = string.Empty;
                    TrialKitService service = new TrialKitService();
                    // An empty or whitespace-only entry falls back to
                    // App.aTrialKitIdExampleScanned, and a null value there becomes an empty
                    // string.
                    string sampleEmrId = txtTrialKitTestEmrId.Text.Trim();
                    if (string.IsNullOrEmpty(sampleEmrId))
                    {
                        sampleEmrId = (App.aTrialKitIdExampleScanned ?? string.Empty).Trim();
                    }

                    TrialKitService.TrialKitTestReport report = await InUiSection<TrialKitService.TrialKitTestReport>(
                        "ConfigPage.TrialKit.Test",
                        () => service.TestConnectionAsync(sampleEmrId));

                    // The render, discovery, persist, name-hint and sync-history steps all run
                    // inside this one named UI section, in this order, after the test has
                    // completed.
                    using (App.EnterUiSection("ConfigPage.TrialKit.TestShow"))
                    {
                        RenderTrialKitTestReport(report);
                        ApplyTrialKitActingAsDiscovery(report);
                        PersistTrialKitCheck(report);
                        UpdateTrialKitDiscoveredNameHints();
                        LoadTrialKitSyncHistory();
                    }

                    // checkId is a fresh GUID in "N" format, which is 32 hex digits without
                    // hyphens. Null FirstFailedStep or SavedReportPath values are sent as empty
                    // strings.
                    App.LogTelemetry("TrialKit test connection run", null, new Dictionary<string, string>
                    {
                        { "checkId", Guid.NewGuid().ToString("N") },
                        { "allOk", report.AllOk.ToString() },
                        { "firstFailedStep", report.FirstFailedStep ?? string.Empty },
                        { "reportPath", report.SavedReportPath ?? string.Empty },
                        { "report", report.TechnicalReport },
                    }, null);
                }
                catch (Exception ex)
                {
                    // This catches exceptions from the save, the test, the report steps and the
                    // success telemetry alike. Each one is turned into a diagnosis whose message
                    // is shown and whose owner is logged.
                    var diagnosis = TrialKitService.Diagnose(ex);
                    txtTrialKitTestHint.Text = "The check couldn't run. " + diagnosis.Message;
                    App.LogTelemetry("TrialKit test connection failed", ex, new Dictionary<string, string>
                    {
                        { "fixOwner", diagnosis.Owner.ToString() },
                        { "coordinatorMessage", diagnosis.Message },
                    }, null);
                }
            }
            finally
            {
                btnTrialKitTest.IsEnabled = true;
            }
        }

        /// <summary>
        /// When mSuppressDicomRestart is set the change is ignored, so settings can be changed
        /// without a restart while that flag is on.
        /// </summary>
        private async void DicomServerSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (mSuppressDicomRestart)
            {
                return;
            }

            await RestartDicomServerWithDialog();
        }

        /// <summary>
        /// This is the same flow as the Changed handler, for toggle-style controls.
        /// </summary>
        private async void DicomServerSetting_Toggled(object sender, RoutedEventArgs e)
        {
            if (mSuppressDicomRestart)
            {
                return;
            }

            await RestartDicomServerWithDialog();
        }

        private async void listViewRemoteScuQueryResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RemoteDicomStudyQueryResultPanelRow row = listViewRemoteScuQueryResults.SelectedItem as RemoteDicomStudyQueryResultPanelRow;
            // Clearing the selection also clears the study detail panel.
            if (row == null)
            {
                ApplyRemoteStudyDetailResponse(null);
                return;
            }

            txtRemoteScuRetrieveStudyInstanceUid.Text = row.StudyInstanceUid ?? string.Empty;
            // Series and SOP UIDs are blanked so the retrieve fields refer to the selected study
            // as a whole.
            txtRemoteScuRetrieveSeriesInstanceUid.Text = string.Empty;
            txtRemoteScuRetrieveSopInstanceUid.Text = string.Empty;
            // The row's AE title is copied only into an empty field, so a value the user typed is
            // kept.
            if (string.IsNullOrWhiteSpace(txtRemoteScuSourceAeTitle.Text))
            {
                txtRemoteScuSourceAeTitle.Text = row.SourceAETitle ?? string.Empty;
            }

            await LoadRemoteStudyDetailAsync(row);
        }

        private async void btnGetFile_Click(object sender, RoutedEventArgs e)
        {
            await GlobalHandlers.GlobalGetFileButtonHandler();
        }

        private async void btnCamera_Click(object sender, RoutedEventArgs e)
        {
            await GlobalHandlers.GlobalCameraButtonHandler();
        }

        private async void txtImportFolderPath_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sender's DataContext must be a Device. Any cast or validation failure is
                // swallowed by the empty catch, which leaves ImportFolderPath unchanged and shows
                // no message.
                TextBox txtBox = (TextBox)sender;
                Device device = (Device)txtBox.DataContext;
                StorageFolder folder = await InUiSection<StorageFolder>(
                    "ConfigPage.Folders.ValidatePath",
                    () => ConfigService.ValidateSubFolderPath(txtBox.Text));
                // The path stored is the one returned by validation, not the raw text box
                // contents.
                device.ImportFolderPath = folder.Path;
                await RefreshDeviceSharedPath(device, folder.Path, folder.Name);
            }
            catch (Exception)
            {
            }
        }
    }
}
