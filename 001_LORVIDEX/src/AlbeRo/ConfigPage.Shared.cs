using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Heidelberg;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    /// <summary>
    /// Helpers the settings page's pieces share: the licence gates of the OCT/CellChek connectors, the CellChek and HEYEX
    /// list texts, the EyeSuite card's actions, the remote DICOM sources list and the TrialKit check and sync history.
    /// </summary>
    public sealed partial class ConfigPage : Page
    {
        /// <summary>TrialKitService's attempt limit (a photo that failed this often is given up).</summary>
        private const int TrialKitMaxAttempts = 8;

        /// <summary>Stops IMAGEnet 5 unless the cloud says this host is served (only an explicit Served opens the gate).</summary>
        private async Task stopOctIfNotLicensedAsync()
        {
            if (!CellChekConnectorService.HostSaysServed(CellChekConnectorService.Instance.CloudLicenseState)
                && ImageNet5ConnectorService.IsRunningIfCreated)
            {
                await ImageNet5ConnectorService.Instance.StopAsync("ConfigPage: not licensed");
            }
        }

        /// <summary>Stops CellChek unless the cloud says this host is served.</summary>
        private async Task stopCellIfNotLicensedAsync()
        {
            if (!CellChekConnectorService.HostSaysServed(CellChekConnectorService.Instance.CloudLicenseState)
                && CellChekConnectorService.IsRunningIfCreated)
            {
                await CellChekConnectorService.StopAsync("ConfigPage: not licensed");
            }
        }

        /// <summary>A connector was started or stopped: the connectors' cards are refreshed.</summary>
        private Task anyConnectorChangedAsync() => RefreshConnectorsSoon();

        /// <summary>Starts the Keratograph connector when it is switched on (it waits for sign-in by itself), else stops it.</summary>
        private static async Task EnsureKeratographConnectorStartedAsync(string source)
        {
            if (!App.aKeratographConnectorEnabled)
            {
                await KeratographConnectorService.StopAsync(source + " disabled");
                return;
            }

            try
            {
                KeratographConnectorService.Instance.Start();
                App.LogTelemetry("Keratograph connector requested from settings", null,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } }, null);
            }
            catch (Exception failure)
            {
                App.LogTelemetry("Keratograph connector start failed", failure,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } }, null);
            }
        }

        /// <summary>Starts the CellChek connector when it is switched on, then closes it again unless the cloud says this host is served.</summary>
        private async Task EnsureCellChekConnectorStartedAsync(string source)
        {
            if (!App.aCellChekConnectorEnabled)
            {
                await CellChekConnectorService.StopAsync(source + " disabled");
                return;
            }

            try
            {
                CellChekConnectorService.Instance.Start();
                App.LogTelemetry("CellChek connector requested from settings", null,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } }, null);
            }
            catch (Exception failure)
            {
                App.LogTelemetry("CellChek connector start failed", failure,
                    new Dictionary<string, string> { { "source", source ?? string.Empty } }, null);
            }

            await stopCellIfNotLicensedAsync();
        }

        /// <summary>Saves the DICOM receiver's AE title, port and IPv6 choice from the page and restarts it; a failure is shown in a dialog.</summary>
        private async Task RestartDicomServerWithDialog()
        {
            string aeTitle = (txtDicomAeTitle.Text ?? string.Empty).Trim();
            if (!int.TryParse((txtDicomPort.Text ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
            {
                await Utils.ShowOKDialogAsync("The DICOM port must be a number from 1 to 65535.", "DICOM receiver not restarted");
                return;
            }

            if (aeTitle.Length == 0 || aeTitle.Length > 16)
            {
                await Utils.ShowOKDialogAsync("The AE title must be 1 to 16 characters.", "DICOM receiver not restarted");
                return;
            }

            DicomSettings settings = await ConfigService.GetDicomSettings();
            settings.AETitle = aeTitle;
            settings.Port = port;
            settings.UseIpv6 = checkUseIpv6.IsChecked == true;
            ConfigService.SaveDicomSettings();

            txtDicomStatus.Text = "Restarting the DICOM receiver…";
            DicomReceiver.ListenerStatus status = await InUiSection("ConfigPage.Dicom.Restart", () => DicomReceiver.Restart());
            txtDicomStatus.Text = status == null ? "The DICOM receiver did not answer." : status.Message ?? status.State.ToString();
            if (status == null || !status.IsListening)
            {
                await Utils.ShowOKDialogAsync((status?.Message ?? "The DICOM receiver is not listening.") + (string.IsNullOrEmpty(status?.Details) ? string.Empty : "\n\n" + status.Details),
                    "DICOM receiver not running");
            }
        }

        /// <summary>A message over the page that asks (the dialog opens on the app's main view whichever page asks).</summary>
        private static Task ShowMessage(string title, string message, Page owner) => ShowMessage(title, message);

        /// <summary>Re-checks the CellChek table gate; a failure is logged and leaves the card as it is.</summary>
        private async Task RunCellChekTableGateSafelyAsync()
        {
            try
            {
                await RefreshCellChekTableGateAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CellChek table gate check failed", ex, null, null);
            }
        }

        /// <summary>The IMAGEnet 5 rows ticked that can still be imported.</summary>
        private List<ImageNet5ImageRowVm> ImageNet5SelectedRows()
        {
            return mImageNet5Images.Where(row => row.IsSelected && row.CanImport).ToList();
        }

        /// <summary>Where a device computer saves to after the last sharing run; null (with the reason on the device's note) when it cannot be told yet.</summary>
        private async Task<LORVIDEX.Core.Ingest.DeviceSetupTarget> DeviceSetupTargetAsync(Device device)
        {
            LORVIDEX.Core.Ingest.ShareSetupResult result = DeviceSharingService.ReadResult();
            Windows.Storage.StorageFolder inboxRoot = await ConfigService.GetInboxRootFolder();
            if (result == null || inboxRoot == null)
            {
                device.SetupNote = "Press Set up sharing at the top first.";
                return null;
            }

            string folderName = LORVIDEX.Core.Ingest.DeviceSharing.FolderNameUnderInbox(inboxRoot.Path, device.ImportFolderPath);
            LORVIDEX.Core.Ingest.DeviceSetupTarget target = LORVIDEX.Core.Ingest.DeviceSharing.DeviceSetupTargetFor(
                result, inboxRoot.Path, folderName, ConfigService.GetComputerName(), DeviceSharingService.CurrentIPv4Addresses());
            if (target == null || string.IsNullOrEmpty(target.SharePath))
            {
                device.SetupNote = target?.BlockedReason ?? "This device's folder is not shared yet: press Set up sharing at the top.";
                return null;
            }

            return target;
        }

        /// <summary>The study detail last shown (its series and instances), or null.</summary>
        private RemoteDicomStudyDetailResponse mLastRemoteStudyDetailResponse;

        /// <summary>Shows a remote study's detail: its instances in the list and a one-line summary; null clears it.</summary>
        private void ApplyRemoteStudyDetailResponse(RemoteDicomStudyDetailResponse detail)
        {
            mLastRemoteStudyDetailResponse = detail;
            listViewRemoteScuStudyDetailInstances.ItemsSource = detail?.Instances;
            if (detail == null)
            {
                txtRemoteScuStudyDetailSummary.Text = string.Empty;
            }
            else if (!detail.Succeeded)
            {
                txtRemoteScuStudyDetailSummary.Text = "Study detail failed: " + (detail.FailureDetail ?? detail.ResponseStatus ?? "no answer");
            }
            else
            {
                txtRemoteScuStudyDetailSummary.Text = (detail.Series?.Count ?? 0).ToString(CultureInfo.CurrentCulture) + " series, "
                    + (detail.Instances?.Count ?? 0).ToString(CultureInfo.CurrentCulture) + " images from " + (detail.SourceAETitle ?? "the source") + ".";
            }
        }

        /// <summary>Shows the patient's pictures again after their state changed (status, hand-send, cloud answer).</summary>
        private void PublishCellChekPictureState(CellChekBrowsePatient patient)
        {
            if (patient == null)
            {
                return;
            }

            foreach (CellChekPatientVm vm in mCellChekPatients.Where(p => p.Patient != null && string.Equals(p.Patient.Key, patient.Key, StringComparison.Ordinal)))
            {
                vm.Refresh();
            }
        }

        /// <summary>The patient of a HEYEX scan as the import summary names it.</summary>
        private static string HeyexPatientLabel(HeyexSeriesIndexEntry entry)
        {
            return entry == null ? "(no patient)" : HeyexBrowse.PatientText(entry);
        }

        /// <summary>Runs one of the EyeSuite card's actions in its named UI section; a failure is shown on the card.</summary>
        private async Task SendEyeSuiteAsync(string section, Func<Task> work)
        {
            try
            {
                await InUiSection(section, work);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite settings action failed", ex, new Dictionary<string, string> { ["section"] = section ?? string.Empty }, null);
                SetEyeSuiteCardNote("That did not work: " + ex.Message);
            }
        }

        /// <summary>Loads the remote Query/Retrieve panel again (the sources list), keeping the scroll position when asked; false when it could not be read.</summary>
        private Task<bool> LoadRemoteQueryRetrievePanelAsync(bool preserveViewport) => LoadAsync(preserveViewport);

        /// <summary>Lists the registered remote DICOM sources, keeping the one selected.</summary>
        private void ApplyRemoteQueryRetrieveSources(IReadOnlyList<DicomRemoteApplicationEntity> sources)
        {
            string selectedAeTitle = (listViewRemoteScuSources.SelectedItem as RemoteDicomSourcePanelRow)?.AETitle;
            List<RemoteDicomSourcePanelRow> rows = (sources ?? new List<DicomRemoteApplicationEntity>())
                .Where(source => source != null && !string.IsNullOrWhiteSpace(source.AETitle))
                .Select(source => new RemoteDicomSourcePanelRow { AETitle = source.AETitle })
                .ToList();
            listViewRemoteScuSources.ItemsSource = rows;
            listViewRemoteScuSources.SelectedItem = rows.FirstOrDefault(row => string.Equals(row.AETitle, selectedAeTitle, StringComparison.OrdinalIgnoreCase));
            txtRemoteScuSourceSummary.Text = rows.Count == 0
                ? "No remote DICOM sources yet."
                : rows.Count.ToString(CultureInfo.CurrentCulture) + " remote DICOM source" + (rows.Count == 1 ? string.Empty : "s") + ".";
        }

        /// <summary>Scrolls the DICOM pane back to where it was once the reloaded panel has been laid out.</summary>
        private async Task RestoreRemoteScuViewportAsync(double verticalOffset)
        {
            if (scrollViewerDicomSupport == null)
            {
                return;
            }

            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () =>
                scrollViewerDicomSupport.ChangeView(null, verticalOffset, null, true));
        }

        /// <summary>Shows the remote source's verification state (its word and detail) in the state's colour.</summary>
        private void SetRemoteSourceVerificationResult(string state, string detail, Windows.UI.Color background, Windows.UI.Color border)
        {
            txtRemoteScuSelectedVerification.Text = string.IsNullOrWhiteSpace(detail) ? state : state + ": " + detail;
            txtRemoteScuSelectedVerification.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, border.R, border.G, border.B));
        }

        /// <summary>Shows each step of a TrialKit check (tick or cross, what was checked, what came back) and the technical report.</summary>
        private void RenderTrialKitTestReport(TrialKitService.TrialKitTestReport report)
        {
            panelTrialKitTestResults.Children.Clear();
            if (report == null)
            {
                return;
            }

            foreach (TrialKitTestStep step in report.Steps)
            {
                panelTrialKitTestResults.Children.Add(new TextBlock
                {
                    Text = (step.Ok ? "✓ " : "✗ ") + step.Label + (string.IsNullOrWhiteSpace(step.Detail) ? string.Empty : " — " + step.Detail),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(step.Ok ? Windows.UI.Colors.LightGreen : Windows.UI.Colors.Orange),
                });
            }

            if (!string.IsNullOrWhiteSpace(report.ActingAsSummary))
            {
                panelTrialKitTestResults.Children.Add(new TextBlock { Text = report.ActingAsSummary, TextWrapping = TextWrapping.Wrap });
            }

            txtTrialKitTestDetails.Text = report.TechnicalReport ?? string.Empty;
            btnTrialKitTestDetails.Visibility = string.IsNullOrWhiteSpace(report.TechnicalReport) ? Visibility.Collapsed : Visibility.Visible;
            txtTrialKitTestHint.Text = report.AllOk
                ? "Every check passed."
                : "Stopped at: " + report.FirstFailedStep + (string.IsNullOrEmpty(report.SavedReportPath) ? string.Empty : ". Report saved to " + report.SavedReportPath);
        }

        /// <summary>Shows the TrialKit sync activity: one line per subject from the upload journal (sent, waiting, given up).</summary>
        private void LoadTrialKitSyncHistory()
        {
            try
            {
                List<EdcUploadIntent> intents = TrialKitService.OpenJournal().ReadCurrent()
                    .Where(i => string.Equals(i.ConnectorKind, TrialKitService.ConnectorKind, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                List<EdcSyncHistoryRow> rows = EdcSyncHistory.VisibleRows(EdcSyncHistory.GroupBySubject(intents, TrialKitMaxAttempts), 20);
                listTrialSync.ItemsSource = rows;
                if (rows.Count == 0)
                {
                    txtTrialSyncStatus.Text = "Nothing sent to TrialKit yet.";
                    return;
                }

                StringBuilder text = new StringBuilder();
                foreach (EdcSyncHistoryRow row in rows)
                {
                    text.Append(row.SubjectId).Append(": ")
                        .Append(row.SentCount.ToString(CultureInfo.CurrentCulture)).Append(" sent");
                    if (row.WaitingCount + row.WaitingForEnrollmentCount > 0)
                    {
                        text.Append(", ").Append((row.WaitingCount + row.WaitingForEnrollmentCount).ToString(CultureInfo.CurrentCulture)).Append(" waiting");
                    }

                    if (row.GaveUpCount > 0)
                    {
                        text.Append(", ").Append(row.GaveUpCount.ToString(CultureInfo.CurrentCulture)).Append(" gave up (").Append(row.GaveUpProblem ?? row.LatestProblem ?? "failed").Append(')');
                    }

                    text.Append(" · ").Append(row.NewestUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)).AppendLine();
                }

                txtTrialSyncStatus.Text = text.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                txtTrialSyncStatus.Text = "The TrialKit sync activity could not be read: " + ex.Message;
            }
        }
    }
}
