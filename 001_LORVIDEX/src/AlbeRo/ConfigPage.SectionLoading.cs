/*
 * Loads the settings and state behind several sections of the configuration page (DICOM listener,
 * DICOMweb endpoints, EyeSuite reports, modality worklist, import folders) and writes them into
 * the page's controls. Each read runs inside a named section through InUiSection or
 * App.EnterUiSection. Most loaders catch their own failures and show status text or log them, so
 * one broken section does not stop the page. The EyeSuite loader uses the fields
 * mEyeSuiteReportsKey and mEyeSuiteReportsLoading to refuse overlapping reads and to read again
 * when the signed-in patient changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using AlbeRo.Entities;
using AlbeRo.Classes;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// The settings read at the top is outside any try, so its exceptions reach the caller.
        /// Failures in the address lookup or display are only logged. The final block runs whether
        /// or not that part failed.
        /// </summary>
        private async Task LoadDicomSettingsAsync()
        {
            var settings = await InUiSection("ConfigPage.Dicom.LoadSettings",
                () => ConfigService.LoadDicomSettings());

            try
            {
                ConfigService.LocalIpAddresses localAddresses;
                using (App.EnterUiSection("ConfigPage.Dicom.LocalAddresses"))
                {
                    localAddresses = ConfigService.GetLocalIpAddresses();
                }

                using (App.EnterUiSection("ConfigPage.Dicom.Show"))
                {
                    // A null or empty address shows as an empty box rather than a null Text.
                    txtLocalIpv4Address.Text = string.IsNullOrEmpty(localAddresses.Ipv4) ? string.Empty : localAddresses.Ipv4;
                    txtLocalIpv6Address.Text = string.IsNullOrEmpty(localAddresses.Ipv6) ? string.Empty : localAddresses.Ipv6;
                    ShowDicomDeviceHost();
                    txtDicomAeTitle.Text = settings.AETitle;
                    txtDicomPort.Text = settings.Port.ToString();
                    try
                    {
                        // The flag is raised only while IsChecked is assigned, so code that reads
                        // mSuppressDicomRestart during the resulting change can tell the value
                        // came from loading. The finally block clears it even if the assignment
                        // throws.
                        mSuppressDicomRestart = true;
                        checkUseIpv6.IsChecked = ConfigService.dicomSettings.UseIpv6;
                    }
                    finally
                    {
                        mSuppressDicomRestart = false;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Failed to load Dicom settings", ex);
                App.LogSlack("Failed to load Dicom settings", "Dicom Settings", ex);
            }

            using (App.EnterUiSection("ConfigPage.Dicom.Show"))
            {
                // A failure reading the package name is ignored so the status, quarantine rules
                // and confirmation panel below still load.
                try
                {
                    txtAppPackageName.Text = ConfigService.GetAppPackageName();
                }
                catch { }

                ApplyDicomStatus(DicomReceiver.LastStatus);
                ShowQuarantineRecoveryRules();
                SubscribeConfirmationRequests();
                RefreshConfirmationRequestsPanel(true);
            }
        }

        /// <summary>
        /// Returns true when the endpoints were shown and false when any step threw. In both cases
        /// the scroll offset taken at entry is restored when preserveViewport is set.
        /// </summary>
        private async Task<bool> LoadDicomWebEndpointsAsync(bool preserveViewport)
        {
            // A missing scroll viewer gives offset 0.
            var viewportToken = preserveViewport
                ? (scrollViewerDicomSupport?.VerticalOffset ?? 0)
                : 0;

            try
            {
                using (App.EnterUiSection("ConfigPage.DicomWeb.Load"))
                {
                    var endpoints = ConfigService.GetRegisteredDicomWebEndpoints();
                    // Only the filtering uses the empty-array substitute. The possibly null
                    // endpoints list is still what goes to ApplyDicomWebEndpointCards and drives
                    // the summary text.
                    var endpointList = endpoints ?? Array.Empty<DicomWebEndpoint>();
                    // An endpoint counts as WADO-ready only when TryResolveEnabledDicomWebEndpoint
                    // accepts it for "wado-rs". Ordering is by id, case-insensitive, with a null
                    // id treated as empty so it sorts first.
                    var wadoReadyEndpoints = endpointList
                        .Where(endpoint => endpoint != null)
                        .Where(endpoint => ConfigService.TryResolveEnabledDicomWebEndpoint(endpoint.EndpointId, "wado-rs", out _, out _))
                        .OrderBy(endpoint => endpoint.EndpointId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var qidoReadyEndpoints = endpointList
                        .Where(endpoint => endpoint != null)
                        .Where(endpoint => ConfigService.TryResolveEnabledDicomWebEndpoint(endpoint.EndpointId, "qido-rs", out _, out _))
                        .OrderBy(endpoint => endpoint.EndpointId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var currentEndpointId = NormalizeConfigText(txtDicomWebEndpointId.Text);
                    ApplyDicomWebEndpointCards(endpoints, currentEndpointId);

                    // Fallback order: "HARNESS-DICOMWEB" among WADO-ready, then among QIDO-ready,
                    // then the id already in the box (WADO, then QIDO), then the first WADO-ready,
                    // then the first QIDO-ready. Example: box "b", WADO-ready [a, b], no harness
                    // endpoint, so b is picked. With box "z" and the same list, a is picked.
                    var representativeEndpoint = wadoReadyEndpoints.FirstOrDefault(endpoint =>
                        string.Equals(endpoint.EndpointId, "HARNESS-DICOMWEB", StringComparison.OrdinalIgnoreCase)) ??
                        qidoReadyEndpoints.FirstOrDefault(endpoint =>
                            string.Equals(endpoint.EndpointId, "HARNESS-DICOMWEB", StringComparison.OrdinalIgnoreCase)) ??
                        wadoReadyEndpoints.FirstOrDefault(endpoint =>
                            string.Equals(endpoint.EndpointId, currentEndpointId, StringComparison.OrdinalIgnoreCase)) ??
                        qidoReadyEndpoints.FirstOrDefault(endpoint =>
                            string.Equals(endpoint.EndpointId, currentEndpointId, StringComparison.OrdinalIgnoreCase)) ??
                        wadoReadyEndpoints.FirstOrDefault() ??
                        qidoReadyEndpoints.FirstOrDefault();
                    // With no ready endpoint the box keeps whatever id it held.
                    if (representativeEndpoint != null)
                        txtDicomWebEndpointId.Text = representativeEndpoint.EndpointId ?? string.Empty;

                    txtDicomWebEndpointSummary.Text = endpoints == null || endpoints.Count == 0
                        ? "No DICOMweb endpoints configured."
                        : $"DICOMweb endpoints: {endpoints.Count}. WADO-ready: {wadoReadyEndpoints.Count}. QIDO-ready: {qidoReadyEndpoints.Count}.";
                    // The status line is rewritten in only two cases. When endpoints exist but
                    // none is ready, it shows a warning. Otherwise it shows the ready endpoint,
                    // but only in place of the initial "no run yet" text, so the result of an
                    // earlier retrieve or search stays visible.
                    if (wadoReadyEndpoints.Count == 0 && qidoReadyEndpoints.Count == 0 && endpoints != null && endpoints.Count > 0)
                    {
                        txtDicomWebOperationStatus.Text = "No enabled DICOMweb endpoint is configured for WADO-RS or QIDO-RS.";
                    }
                    else if ((wadoReadyEndpoints.Count > 0 || qidoReadyEndpoints.Count > 0) &&
                        string.Equals(
                            txtDicomWebOperationStatus.Text,
                            "No DICOMweb WADO-RS retrieve or QIDO-RS search run yet.",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        txtDicomWebOperationStatus.Text =
                            $"Ready endpoint: {representativeEndpoint?.EndpointId ?? "none"}.";
                    }
                }

                // The viewport is restored after the UI section has closed.
                if (preserveViewport)
                    await RestoreRemoteScuViewportAsync(viewportToken);

                return true;
            }
            catch (Exception ex)
            {
                txtDicomWebEndpointSummary.Text = "Unable to load DICOMweb endpoints.";
                txtDicomWebOperationStatus.Text = $"DICOMweb endpoint load failed: {ex.Message}";
                if (preserveViewport)
                    await RestoreRemoteScuViewportAsync(viewportToken);
                return false;
            }
        }

        // -------------------------------------------------------------
        // EyeSuite reports.
        // -------------------------------------------------------------

        /// <summary>
        /// Read from the EyeSuite connector service's snapshot the list of
        /// reports that may be made of the patient signed in.
        /// <paramref name="quiet"/> is set when the list refreshes itself;
        /// that refresh does not show "no report can be made".
        /// </summary>
        private async Task LoadEyeSuiteReportsAsync(bool quiet)
        {
            // The key is copied so it can be compared with the field after the await. A null key
            // (no patient) or a read already in progress makes the call return at once.
            var key = mEyeSuiteReportsKey;
            if (key == null || mEyeSuiteReportsLoading)
                return;
            mEyeSuiteReportsLoading = true;
            try
            {
                var service = EyeSuiteConnectorService.Instance;
                // The version the summary is read at.
                var readingVersion = service.SnapshotVersion;
                var reports = await InUiSection("ConfigPage.EyeSuite.Reports",
                    () => service.PatientReportsAsync(key));
                // The patient signed in may have changed while EyeSuite was being asked.
                if (!string.Equals(key, mEyeSuiteReportsKey, StringComparison.Ordinal))
                {
                    // The guard flag is cleared before the nested call, or that call would return
                    // at once. The nested call is never quiet, and the finally below clears the
                    // flag again after it returns.
                    mEyeSuiteReportsLoading = false;
                    await LoadEyeSuiteReportsAsync(false);
                    return;
                }

                // The stored version is the one taken before the await, so a snapshot that
                // advanced during the read leaves an older version recorded.
                mEyeSuiteReportsVersion = readingVersion;
                mEyeSuiteReportsLoadedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Returning from inside the try still runs the finally, but skips the re-check
                // after it. A negative version means the snapshot has never been read.
                if (reports == null)
                {
                    mEyeSuiteReports.Clear();
                    txtEyeSuiteReportsExams.Text = readingVersion < 0
                        ? "EyeSuite's list is not read yet. Turn on 'Watch EyeSuite' and wait for the table to fill."
                        : "This patient is not in EyeSuite's list now. Press Refresh list.";
                    return;
                }

                using (App.EnterUiSection("ConfigPage.EyeSuite.ReportsShow"))
                {
                    mEyeSuiteReportsPatient = reports.Patient;
                    // Exam lines are formatted with the current UI culture.
                    var examLines = reports.ExamLines(CultureInfo.CurrentCulture);
                    txtEyeSuiteReportsExams.Text = examLines.Count == 0
                        ? "No exams."
                        : "Exams by program, newest first:\n" + string.Join("\n", examLines);
                    var manualSends = service.GetManualSendStates();
                    // Current manual-send states are merged with the new choices, so the report
                    // list reflects both.
                    MergeEyeSuiteReports(reports.Choices, manualSends);
                    if (!quiet && reports.Choices.Count == 0)
                        txtEyeSuiteReportsStatus.Text = "No report can be made of these exams.";
                }
            }
            finally
            {
                // Cleared on every exit path, including exceptions from the service, so a failed
                // read does not block later loads.
                mEyeSuiteReportsLoading = false;
            }

            // The patient signed in changed while the read was running:
            // load again for the new one.
            if (mEyeSuiteReportsKey == null ||
                string.Equals(key, mEyeSuiteReportsKey, StringComparison.Ordinal))
                return;
            await LoadEyeSuiteReportsAsync(false);
        }

        // -------------------------------------------------------------
        // Modality Worklist (MWL) Support section.
        // -------------------------------------------------------------
        private async Task<bool> LoadModalityWorklistAsync()
        {
            try
            {
                // State is read and shown before the entries are read. If the entries read then
                // throws, the catch overwrites the status fields that were just set.
                var syncState = await InUiSection("ConfigPage.Mwl.ReadState",
                    () => LocalDicomModalityWorklistService.Instance.GetSyncStateAsync());
                ApplyModalityWorklistStatus(syncState);
                var entries = await InUiSection("ConfigPage.Mwl.ReadEntries",
                    () => LocalDicomModalityWorklistService.Instance.GetServedEntriesAsync());
                using (App.EnterUiSection("ConfigPage.Mwl.ShowEntries"))
                {
                    // Both the entry list and the counts come from the same entries result.
                    ApplyModalityWorklistEntries(entries);
                    ApplyModalityWorklistEntryCounts(entries);
                }
                return true;
            }
            catch (Exception ex)
            {
                // On failure the cached rows are emptied and every MWL field is reset to an
                // "Unavailable", "None" or "0" placeholder. The selection is cleared and the
                // interactive controls are re-evaluated against that empty state.
                mCachedModalityWorklistEntries = Array.Empty<LocalDicomModalityWorklistEntry>();
                txtMwlSourceMode.Text = "Unavailable";
                txtMwlSourceDetail.Text = "Unavailable";
                txtMwlSourceNote.Text = "Unable to determine the active MWL source.";
                txtMwlStatus.Text = "Load failed";
                txtMwlStatus.Foreground = new SolidColorBrush(Colors.OrangeRed);
                txtMwlLastSuccess.Text = "None";
                txtMwlLastAttempt.Text = "None";
                txtMwlCachedRows.Text = "0";
                txtMwlLastFailure.Text = ex.Message;
                txtMwlCacheRowsStatus.Text = "Unable to load cached MWL rows.";
                listViewMwlEntries.ItemsSource = null;
                ApplySelectedModalityWorklistEntry(null);
                UpdateModalityWorklistInteractiveControls();
                txtMwlOperationStatus.Text = "Unable to load MWL cache state.";
                return false;
            }
        }

        // -------------------------------------------------------------
        // IMPORT — Folders Browser
        // -------------------------------------------------------------
        private async Task LoadImportFoldersAsync()
        {
            // Nothing here catches exceptions, so a failed folder load reaches the caller before
            // the list is bound.
            await InUiSection("ConfigPage.Folders.Load", () => ConfigService.LoadInboxSubFoldersWithExportFolders());
            // The list binds to the ImportFolders object held by ConfigService after the load, not
            // to a copy made here.
            listViewImportFolders.ItemsSource = ConfigService.ImportFolders;
        }
    }
}
