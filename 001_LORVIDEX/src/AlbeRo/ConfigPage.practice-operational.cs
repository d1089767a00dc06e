/*
 * Handles ConfigPage button clicks for DICOMweb and modality worklist work: copying the last
 * captured audit path, reloading the endpoint registry, running a QIDO-RS study search, keeping an
 * address, and capturing a Patient/today source audit. The reload, search and source audit
 * handlers disable their button group first and re-enable it in a finally block. They report
 * progress in a status text block and show thrown errors in a dialog. The search handler records
 * an audit path in mLastDicomWebAuditPath, and the copy handler later reads it, so a search must
 * run in this view before the copy button has anything to copy.
 */
using System;
using AlbeRo.Classes;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private async void btnCopyOperationalValidationPath_Click(object sender, RoutedEventArgs e)
        {
            // If the stored path is null or whitespace after normalizing, the user is told to run
            // a query first and the clipboard is left untouched.
            var validationPath = NormalizeConfigText(mLastDicomWebAuditPath);
            if (string.IsNullOrWhiteSpace(validationPath))
            {
                txtDicomWebOperationStatus.Text = "No DICOMweb audit path has been captured in this view yet.";
                await Utils.ShowSimpleDialogAsync(
                    "Run QIDO-RS or WADO-RS first, then copy the captured audit path.",
                    "DICOMweb Audit Path");
                return;
            }

            // The clipboard takes a DataPackage holding the text, and SetContent replaces whatever
            // it held before.
            var package = new DataPackage();
            package.SetText(validationPath);
            Clipboard.SetContent(package);
            txtDicomWebOperationStatus.Text = "Copied DICOMweb audit path: " + validationPath;
            ShowToast("DICOMweb audit path copied");
        }

        private async void btnReloadDicomWebEndpoints_Click(object sender, RoutedEventArgs e)
        {
            // The buttons are disabled so repeated clicks cannot start overlapping requests, and
            // the finally block re-enables them after both success and failure.
            SetRemoteQueryRetrieveButtonsEnabled(false);
            txtDicomWebOperationStatus.Text = "Reloading DICOMweb endpoint registry...";
            try
            {
                // A false result is a read failure that is reported only in the status text, while
                // a thrown exception goes to the catch and also shows a dialog.
                var reloaded = await LoadDicomWebEndpointsAsync(true);
                txtDicomWebOperationStatus.Text = reloaded
                    ? "Reloaded DICOMweb endpoint registry."
                    : "DICOMweb endpoint reload failed while reading the package-local registry.";
            }
            catch (Exception ex)
            {
                txtDicomWebOperationStatus.Text = "DICOMweb endpoint reload failed: " + ex.Message;
                await Utils.ShowSimpleDialogAsync(ex.Message, "DICOMweb Endpoint Reload Failed");
            }
            finally
            {
                SetRemoteQueryRetrieveButtonsEnabled(true);
            }
        }

        private async void btnDicomWebSearch_Click(object sender, RoutedEventArgs e)
        {
            SetRemoteQueryRetrieveButtonsEnabled(false);
            txtDicomWebOperationStatus.Text = "Running DICOMweb QIDO-RS study search...";
            try
            {
                // Invalid criteria stop the handler before any request is sent, and the early
                // return still runs the finally block, so the buttons come back on.
                if (!TryBuildDicomWebStudySearchCriteria(out var criteria, out var error))
                {
                    txtDicomWebOperationStatus.Text = "DICOMweb QIDO-RS not run: " + error;
                    await Utils.ShowSimpleDialogAsync(error, "DICOMweb QIDO-RS");
                    return;
                }

                var response = await InUiSection<DicomWebStudySearchResponse>(
                    "ConfigPage.DicomWeb.Search",
                    () => ApiService.Instance.SearchDicomWebStudiesAsync(criteria));

                ApplyDicomWebStudySearchResponse(response);
                txtDicomWebOperationStatus.Text = DescribeDicomWebStudySearchResponse(response);
                // Prefers the capture's artifact folder, then the response's audit folder. If both
                // are missing or the response is null, the earlier path is kept and can still be
                // copied.
                mLastDicomWebAuditPath = response?.AuditCapture?.ArtifactFolderPath
                    ?? response?.AuditFolderPath
                    ?? mLastDicomWebAuditPath;
                // A null response or one with Succeeded false is recorded as "failed" for the
                // endpoint chosen in the criteria.
                UpdateDicomWebEndpointValidationStatus(
                    criteria.EndpointId,
                    (response?.Succeeded ?? false) ? "succeeded" : "failed",
                    BuildDicomWebStudySearchValidationDetail(response),
                    response?.AuditCapture?.ArtifactFolderPath ?? response?.AuditFolderPath);

                // The registry is reloaded after the validation status update. The toast appears
                // only on success, so a failed search shows just the status text.
                await LoadDicomWebEndpointsAsync(true);
                if (response?.Succeeded ?? false)
                {
                    ShowToast(string.Format("DICOMweb QIDO-RS returned {0} study result(s)", response.ResultCount));
                }
            }
            catch (Exception ex)
            {
                txtDicomWebOperationStatus.Text = "DICOMweb QIDO-RS failed: " + ex.Message;
                await Utils.ShowSimpleDialogAsync(ex.Message, "DICOMweb QIDO-RS Failed");
            }
            finally
            {
                SetRemoteQueryRetrieveButtonsEnabled(true);
            }
        }

        private async void btnKeepFixedAddress_Click(object sender, RoutedEventArgs e)
        {
            // Both keep handlers share KeepAddressAsync and differ only in the mode string they
            // pass, "fixed" or "router".
            await KeepAddressAsync("fixed");
        }

        private async void btnKeepRouterAddress_Click(object sender, RoutedEventArgs e)
        {
            await KeepAddressAsync("router");
        }

        private async void btnMwlSourceAudit_Click(object sender, RoutedEventArgs e)
        {
            SetModalityWorklistButtonsEnabled(false);
            txtMwlOperationStatus.Text = "Capturing raw Patient/today source audit...";
            try
            {
                // The capture is tagged with the worklist caller name, and its item count and
                // artifact folder go straight into the status line.
                var result = await InUiSection<PatientTodayAuditCaptureResult>(
                    "ConfigPage.Mwl.SourceAudit",
                    () => ApiService.Instance.CaptureTodayPatientsAuditAsync("ConfigPage.modality-worklist"));
                txtMwlOperationStatus.Text = string.Format(
                    "Source audit saved. Items: {0}. Folder: {1}",
                    result.ItemCount,
                    result.ArtifactFolderPath);
                ShowToast("MWL source audit captured.");
            }
            catch (Exception ex)
            {
                txtMwlOperationStatus.Text = "Source audit failed: " + ex.Message;
                await Utils.ShowSimpleDialogAsync(ex.Message, "MWL Source Audit Failed");
            }
            finally
            {
                SetModalityWorklistButtonsEnabled(true);
            }
        }
    }
}
