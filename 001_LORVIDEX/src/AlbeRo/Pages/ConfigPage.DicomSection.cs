// The DICOM tab of the settings page: the receiver's address, the storage-confirmation requests, the remote source
// editor (Remote SCU), the DICOMweb endpoint cards and the modality worklist cache. The handlers the view names are
// in LORVIDEX/ConfigPage.4.xaml.cs, WindowsApp/Classes/ConfigPage.xaml.cs, LORVIDEX/LORVIDEX.UI/ConfigPage.xaml.cs and
// LORVIDEX/uwp/ALBERO/Setup/ConfigPage.xaml.cs; the members they call are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region Receiver and storage-confirmation requests

        /// <summary>The standard DICOM port a new remote source starts with.</summary>
        private const int DefaultRemoteDicomPort = 104;

        /// <summary>What a remote SCP source declares when saved from the editor: storage and query/retrieve presentation contexts it may be offered.</summary>
        private const int RemoteScpStoragePresentationContextLimit = 64;
        private const int RemoteScpQueryModelPresentationContextLimit = 6;

        private EventHandler mConfirmationRequestsChanged;
        /// <summary>Offers the quarantine recovery rules (once); the first is chosen.</summary>
        private void ShowQuarantineRecoveryRules()
        {
            if (cmbQuarantineRecoveryRule.Items.Count > 0)
            {
                return;
            }

            foreach (StructuredDicomQuarantineRecovery.RecoveryRule rule in Enum.GetValues(typeof(StructuredDicomQuarantineRecovery.RecoveryRule)))
            {
                cmbQuarantineRecoveryRule.Items.Add(rule);
            }

            cmbQuarantineRecoveryRule.SelectedIndex = 0;
            btnQuarantineExecute.IsEnabled = false;
        }

        /// <summary>Shows the name and addresses devices use to reach this computer's DICOM receiver.</summary>
        private void ShowDicomDeviceHost()
        {
            string host = ConfigService.GetHostName();
            string address = string.IsNullOrEmpty(txtLocalIpv4Address.Text) ? txtLocalIpv6Address.Text : txtLocalIpv4Address.Text;
            txtDicomDeviceHost.Text = string.IsNullOrEmpty(address)
                ? "Devices reach this computer as " + host + "."
                : "Devices reach this computer as " + host + " (" + address + ").";
        }

        /// <summary>Shows the storage-confirmation requests again whenever the request book changes (once per page).</summary>
        private void SubscribeConfirmationRequests()
        {
            if (mConfirmationRequestsChanged != null)
            {
                return;
            }

            mConfirmationRequestsChanged = (sender, args) =>
            {
                _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => RefreshConfirmationRequestsPanel(false));
            };
            DicomStorageConfirmationRequests.Changed += mConfirmationRequestsChanged;
            Unloaded += (sender, args) =>
            {
                DicomStorageConfirmationRequests.Changed -= mConfirmationRequestsChanged;
                mConfirmationRequestsChanged = null;
            };
        }

        /// <summary>
        /// Lists the devices that asked for storage confirmations and are not answered yet, one row each with what can be
        /// done (allow, use the new address, hide for a day); <paramref name="resetStatus"/> clears the last action's line.
        /// </summary>
        private void RefreshConfirmationRequestsPanel(bool resetStatus)
        {
            IReadOnlyList<StorageConfirmationRow> rows = DicomStorageConfirmationRequests.PendingRows();
            panelConfirmationRequestRows.Children.Clear();
            foreach (StorageConfirmationRow row in rows)
            {
                string aeTitle = row.Request?.AeTitle;
                string host = row.Request?.Host;
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = new TextBlock
                {
                    Text = DicomStorageConfirmationRequests.Describe(row, DescribeWhen(row.Request?.LastSeenUtc)),
                    TextWrapping = TextWrapping.Wrap
                };
                grid.Children.Add(text);
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                Grid.SetColumn(buttons, 1);
                if (row.CanAllow)
                {
                    buttons.Children.Add(ConfirmationButton("Allow", async () => await AllowConfirmationRequestAsync(aeTitle, host, false)));
                }

                if (row.CanUseNewAddress)
                {
                    buttons.Children.Add(ConfirmationButton("Use the new address", async () => await AllowConfirmationRequestAsync(aeTitle, host, true)));
                }

                buttons.Children.Add(ConfirmationButton("Hide", () => DismissConfirmationRequest(aeTitle, host)));
                grid.Children.Add(buttons);
                panelConfirmationRequestRows.Children.Add(grid);
            }

            if (resetStatus || rows.Count == 0)
            {
                txtConfirmationRequestStatus.Text = rows.Count == 0 ? "No device is waiting for storage confirmations." : string.Empty;
            }
        }

        private static Button ConfirmationButton(string label, Action action)
        {
            var button = new Button { Content = label, Margin = new Thickness(4, 0, 0, 0) };
            button.Click += (sender, args) => action();
            return button;
        }

        private static string DescribeWhen(string utc)
        {
            string text = DescribeUtcText(utc);
            return text == "None" ? "at an unknown time" : text;
        }

        #endregion

        #region Remote source editor (Remote SCU)

        /// <summary>Keeps a C-ECHO's outcome on the remote source: verified or not, why, when, and what the peer accepted.</summary>
        internal static void ApplyVerificationObservation(DicomRemoteApplicationEntity source, RemoteDicomVerificationResponse response)
        {
            if (source == null || response == null || !response.Attempted)
            {
                return;
            }

            string now = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            source.LastVerificationStatus = response.VerificationSucceeded
                ? ConfigService.SOURCE_VERIFICATION_STATUS_PASSED
                : ConfigService.SOURCE_VERIFICATION_STATUS_FAILED;
            source.LastVerificationDetail = response.VerificationSucceeded
                ? response.ResponseStatus ?? "C-ECHO answered."
                : response.AssociationRejectionDetail ?? response.FailureDetail ?? response.ResponseStatus ?? response.DiagnosticMessage;
            source.LastVerificationAt = now;
            if (response.AssociationAccepted)
            {
                source.ObservedServices = (response.ObservedServices ?? Array.Empty<string>()).ToList();
                source.ObservedQueryModels = (response.ObservedQueryModels ?? Array.Empty<string>()).ToList();
                source.ObservedCapabilities = (response.ObservedCapabilities ?? Array.Empty<string>()).ToList();
                source.ObservedCapabilitiesAt = now;
            }
        }

        /// <summary>One line on a verification: the result, the reason, what was accepted and where the audit went.</summary>
        private static string DescribeRemoteVerificationSupportDetail(RemoteDicomVerificationResponse response, DicomRemoteApplicationEntity source)
        {
            if (response == null)
            {
                return "Verification support detail | Reason: no answer | Audit: not captured";
            }

            string result = response.VerificationSucceeded ? "verified" : response.AssociationRejected ? "association rejected" : "not verified";
            string reason = response.VerificationSucceeded
                ? response.ResponseStatus ?? "C-ECHO answered"
                : response.AssociationRejectionDetail ?? response.FailureDetail ?? response.ResponseStatus ?? "unknown";
            string accepted = JoinDisplayParts(", ", response.ObservedServices ?? Array.Empty<string>());
            string audit = NormalizeConfigText(response.AuditCapture?.ArtifactFolderPath) ?? "not captured";
            return "Verification support detail | Source: " + (source?.AETitle ?? "?") + " @ " + (source?.Host ?? "?") + ":" + (source?.Port ?? 0).ToString(CultureInfo.InvariantCulture)
                + " | Result: " + result + " | Reason: " + reason
                + (string.IsNullOrEmpty(accepted) ? string.Empty : " | Accepted: " + accepted)
                + " | Audit: " + audit;
        }

        /// <summary>How many automation rules ran, succeeded, failed and were skipped.</summary>
        private static string DescribeDicomAutomationBatchResult(DicomAutomationRunnerBatchResult result)
        {
            if (result == null)
            {
                return "No rule ran.";
            }

            return string.Format(CultureInfo.CurrentCulture, "Rules: {0} due, {1} ran, {2} succeeded, {3} failed, {4} skipped.",
                result.CandidateRuleCount, result.ExecutedRuleCount, result.SucceededRuleCount, result.FailedRuleCount, result.SkippedRuleCount);
        }

        /// <summary>The remote source the editor describes (AE title, host, port, id, retrieve policy); false with the reason when a field is not valid.</summary>
        private bool TryBuildRemoteSourceFromEditor(out DicomRemoteApplicationEntity source, out string validationError)
        {
            source = null;
            string aeTitle = NormalizeConfigText(txtRemoteScuSourceAeTitle.Text);
            string host = NormalizeConfigText(txtRemoteScuSourceHost.Text);
            string portText = NormalizeConfigText(txtRemoteScuSourcePort.Text);
            if (aeTitle == null || aeTitle.Length > 16 || aeTitle.Contains("\\"))
            {
                validationError = "The remote AE title must be 1 to 16 characters without a backslash.";
                return false;
            }

            if (host == null)
            {
                validationError = "Enter the remote host name or IP address.";
                return false;
            }

            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
            {
                validationError = "The remote port must be a number from 1 to 65535.";
                return false;
            }

            DicomRemoteApplicationEntity existing = ConfigService.GetRegisteredDicomRemoteApplicationEntity(aeTitle);
            source = new DicomRemoteApplicationEntity
            {
                ProfileId = NormalizeConfigText(txtRemoteScuSourceId.Text) ?? existing?.ProfileId,
                FriendlyName = existing?.FriendlyName ?? aeTitle,
                AETitle = aeTitle,
                Host = host,
                Port = port,
                IsEnabled = true,
                AllowedServices = existing?.AllowedServices ?? new List<string> { "verification", "remote-query", "remote-retrieve" },
                RetrieveAcceptPolicy = IsRemoteScuAutoAcceptRetrieveSelected() ? "auto" : "manual",
                StorageCommitmentDurabilityPolicy = existing?.StorageCommitmentDurabilityPolicy,
                Direction = existing?.Direction ?? "bidirectional",
                SourceRole = existing?.SourceRole ?? "pacs",
                TrustLevel = existing?.TrustLevel,
                PreferredQueryModels = existing?.PreferredQueryModels ?? new List<string> { "study-root" },
                AllowedCapabilities = existing?.AllowedCapabilities,
                OnlineUrl = existing?.OnlineUrl,
                Notes = existing?.Notes
            };
            validationError = null;
            return true;
        }

        /// <summary>The saved source whose observed state a save or verification keeps: the one selected, else the one of that AE title.</summary>
        private static DicomRemoteApplicationEntity GetPreservedRemoteSourceState(string selectedAeTitle, string aeTitle)
        {
            return ConfigService.GetRegisteredDicomRemoteApplicationEntity(NormalizeConfigText(selectedAeTitle) ?? aeTitle)
                ?? ConfigService.GetRegisteredDicomRemoteApplicationEntity(aeTitle);
        }

        /// <summary>Keeps what earlier verifications and validations observed when the endpoint did not change.</summary>
        private static void CopyObservedRemoteSourceState(DicomRemoteApplicationEntity target, DicomRemoteApplicationEntity preserved)
        {
            if (target == null || preserved == null
                || !string.Equals(NormalizeConfigText(target.Host), NormalizeConfigText(preserved.Host), StringComparison.OrdinalIgnoreCase)
                || target.Port != preserved.Port
                || !string.Equals(NormalizeConfigText(target.AETitle), NormalizeConfigText(preserved.AETitle), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            target.LastVerificationStatus = preserved.LastVerificationStatus;
            target.LastVerificationDetail = preserved.LastVerificationDetail;
            target.LastVerificationAt = preserved.LastVerificationAt;
            target.ObservedServices = preserved.ObservedServices;
            target.ObservedQueryModels = preserved.ObservedQueryModels;
            target.ObservedCapabilities = preserved.ObservedCapabilities;
            target.ObservedCapabilitiesAt = preserved.ObservedCapabilitiesAt;
            target.SetupStatus = preserved.SetupStatus;
            target.LastValidationStatus = preserved.LastValidationStatus;
            target.LastValidationDetail = preserved.LastValidationDetail;
            target.LastValidationAt = preserved.LastValidationAt;
        }

        /// <summary>Marks the editor as changed (or saved) unless the page itself is filling it.</summary>
        private void SetRemoteSourceEditorDirty(bool dirty, string reason)
        {
            if (mSuppressRemoteSourceEditorDirtyTracking)
            {
                return;
            }

            mRemoteSourceEditorHasUnsavedChanges = dirty;
            txtRemoteScuSourceWorkflowStatus.Text = dirty
                ? "Unsaved changes" + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason + ".")
                : "Saved.";
        }

        /// <summary>Empties the editor for a new source (the port back to 104); the last operation's lines are cleared when asked.</summary>
        private void ResetRemoteSourceEditorDefaults(bool createNew, bool clearTransient)
        {
            bool previous = mSuppressRemoteSourceEditorDirtyTracking;
            mSuppressRemoteSourceEditorDirtyTracking = true;
            try
            {
                txtRemoteScuSourceId.Text = string.Empty;
                txtRemoteScuSourceAeTitle.Text = string.Empty;
                txtRemoteScuSourceHost.Text = string.Empty;
                txtRemoteScuSourcePort.Text = DefaultRemoteDicomPort.ToString(CultureInfo.InvariantCulture);
                txtRemoteScuRegistryIssuer.Text = string.Empty;
                txtRemoteScuRegistryAeTitle.Text = string.Empty;
                chkRemoteScuRegistryAutoAcceptRetrieve.IsChecked = false;
                mRemoteSourceEditorLoadedIssuer = string.Empty;
                mRemoteSourceEditorLoadedIssuerHost = null;
                if (clearTransient)
                {
                    ApplyRemoteStudyDetailResponse(null);
                    listViewRemoteScuQueryResults.ItemsSource = null;
                }
            }
            finally
            {
                mSuppressRemoteSourceEditorDirtyTracking = previous;
            }

            mRemoteSourceEditorHasUnsavedChanges = createNew;
        }

        /// <summary>
        /// Loads a set-up profile into the editor: its id and the standard port; the AE title and host stay for the user
        /// (no vendor settings are made up).
        /// </summary>
        private Task ApplyRemoteScpProfileToEditorAsync(string profileId)
        {
            ResetRemoteSourceEditorDefaults(createNew: true, clearTransient: false);
            txtRemoteScuSourceId.Text = NormalizeConfigText(profileId) ?? string.Empty;
            txtRemoteScuSelectedSourceTitle.Text = AlbeRo.Models.ConnectionDashboardMwlPresetProfileTemplate.DisplayNameFor(profileId);
            txtRemoteScuSelectedSourceStatus.Text = "Not saved yet.";
            SetRemoteSourceEditorDirty(true, "profile " + profileId + " loaded");
            return Task.CompletedTask;
        }

        /// <summary>The editor's source as a remote SCP source (the limits it declares come out too); throws with the reason when a field is not valid.</summary>
        private RemoteDicomScpSource BuildRemoteScpSourceFromEditor(out int storagePresentationContextLimit, out int queryModelPresentationContextLimit)
        {
            if (!TryBuildRemoteSourceFromEditor(out DicomRemoteApplicationEntity entity, out string validationError))
            {
                throw new InvalidOperationException(validationError);
            }

            storagePresentationContextLimit = RemoteScpStoragePresentationContextLimit;
            queryModelPresentationContextLimit = RemoteScpQueryModelPresentationContextLimit;
            return new RemoteDicomScpSource
            {
                SourceId = entity.ProfileId ?? entity.AETitle,
                RemoteCalledAeTitle = entity.AETitle,
                LocalCallingAeTitle = ConfigService.GetLocalAETitle(),
                Host = entity.Host,
                Port = entity.Port,
                RetrieveAcceptPolicy = entity.RetrieveAcceptPolicy,
                SupportsStorageScp = true,
                SupportedQueryModelLevels = "STUDY,SERIES,IMAGE",
                StoragePresentationContextLimit = storagePresentationContextLimit,
                QueryModelPresentationContextLimit = queryModelPresentationContextLimit
            };
        }

        /// <summary>Lists the remote sources again and selects the one saved (by its id or AE title).</summary>
        private async Task ReloadRemoteScpSourcesAsync(string selectSourceId = null)
        {
            bool loaded = await LoadRemoteQueryRetrievePanelAsync(true);
            DicomRemoteApplicationEntity selected = ConfigService.GetRegisteredDicomRemoteApplicationEntities()
                .FirstOrDefault(entity => string.Equals(entity?.ProfileId, selectSourceId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entity?.AETitle, selectSourceId, StringComparison.OrdinalIgnoreCase));
            if (selected != null && listViewRemoteScuSources.ItemsSource is IEnumerable<RemoteDicomSourcePanelRow> rows)
            {
                listViewRemoteScuSources.SelectedItem = rows.FirstOrDefault(row => string.Equals(row.AETitle, selected.AETitle, StringComparison.OrdinalIgnoreCase));
            }

            txtRemoteScuSourceRegistryState.Text = loaded ? "Remote sources loaded." : "Remote sources could not be loaded.";
        }

        /// <summary>C-ECHO to the source in the editor; the outcome is kept on the saved source and shown.</summary>
        private async Task RunRemoteScpVerificationAsync()
        {
            if (!TryBuildRemoteSourceFromEditor(out DicomRemoteApplicationEntity source, out string validationError))
            {
                SetRemoteSourceVerificationResult("Needs verification", validationError, Color.FromArgb(51, 64, 80, 104), Color.FromArgb(102, 255, 255, 255));
                return;
            }

            CopyObservedRemoteSourceState(source, GetPreservedRemoteSourceState(null, source.AETitle));
            RemoteDicomVerificationResponse response = await InUiSection("ConfigPage.RemoteScu.Verify", () => source.VerifyConnectivityAsync());
            ApplyVerificationObservation(source, response);
            if (ConfigService.GetRegisteredDicomRemoteApplicationEntity(source.AETitle) != null)
            {
                ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(source, source.AETitle);
            }

            bool ok = response?.VerificationSucceeded == true;
            SetRemoteSourceVerificationResult(
                ok ? "Verified" : "C-ECHO failed",
                ok ? response.ResponseStatus : response?.AssociationRejectionDetail ?? response?.FailureDetail ?? "No answer.",
                ok ? Color.FromArgb(102, 45, 138, 45) : Color.FromArgb(102, 138, 45, 45),
                ok ? Color.FromArgb(170, 90, 216, 90) : Color.FromArgb(170, 216, 90, 90));
            txtRemoteScuOperationStatus.Text = DescribeRemoteVerificationSupportDetail(response, source);
        }

        /// <summary>The services a remote SCP source offers, as one line.</summary>
        private static string DescribeEditableRemoteScpServiceProfile(RemoteDicomScpSource source)
        {
            if (source == null)
            {
                return "-";
            }

            var modes = new List<string>();
            if (source.SupportsStorageScp)
            {
                modes.Add("storage (C-STORE)");
            }

            if (!string.IsNullOrWhiteSpace(source.SupportedQueryModelLevels))
            {
                modes.Add("query/retrieve at " + source.SupportedQueryModelLevels);
            }

            modes.Add(string.Equals(source.RetrieveAcceptPolicy, "auto", StringComparison.OrdinalIgnoreCase) ? "retrieved images accepted automatically" : "retrieved images accepted by hand");
            return string.Join(", ", modes);
        }

        #endregion

        #region DICOMweb endpoints

        /// <summary>One card per DICOMweb endpoint (its id, address and last check), the current one selected.</summary>
        private void ApplyDicomWebEndpointCards(IReadOnlyList<DicomWebEndpoint> endpoints, string currentEndpointId)
        {
            List<DicomWebEndpointPanelRow> rows = (endpoints ?? Array.Empty<DicomWebEndpoint>())
                .Where(endpoint => endpoint != null && !string.IsNullOrWhiteSpace(endpoint.EndpointId))
                .OrderBy(endpoint => endpoint.EndpointId, StringComparer.OrdinalIgnoreCase)
                .Select(endpoint => new DicomWebEndpointPanelRow
                {
                    EndpointId = endpoint.EndpointId,
                    Summary = JoinDisplayParts(" · ", new[]
                    {
                        endpoint.EndpointId,
                        endpoint.BaseUrl,
                        endpoint.IsEnabled ? null : "off",
                        endpoint.LastValidationStatus
                    })
                })
                .ToList();
            listViewDicomWebEndpointCards.ItemsSource = rows;
            listViewDicomWebEndpointCards.SelectedItem = rows.FirstOrDefault(row => string.Equals(row.EndpointId, currentEndpointId, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Modality worklist cache

        /// <summary>The cached worklist rows last shown.</summary>
        private IReadOnlyList<LocalDicomModalityWorklistEntry> mCachedModalityWorklistEntries = Array.Empty<LocalDicomModalityWorklistEntry>();

        /// <summary>Shows where the worklist comes from and how its last refresh went.</summary>
        private void ApplyModalityWorklistStatus(LocalDicomModalityWorklistSyncState state)
        {
            if (state == null)
            {
                txtMwlStatus.Text = "Not loaded";
                return;
            }

            txtMwlSourceMode.Text = state.SourceMode ?? "Not set";
            txtMwlSourceDetail.Text = state.SourceDetail ?? "-";
            txtMwlSourceNote.Text = string.IsNullOrWhiteSpace(state.ActiveLocationId)
                ? "No location is chosen: the worklist stays empty until one is."
                : "Rows are served for location " + state.ActiveLocationId + ".";
            bool failed = !string.IsNullOrWhiteSpace(state.LastFailureDetail)
                && string.CompareOrdinal(state.LastAttemptUtc ?? string.Empty, state.LastSuccessUtc ?? string.Empty) > 0;
            txtMwlStatus.Text = failed ? "Last refresh failed" : state.LastResultStatus ?? (state.LastSuccessUtc == null ? "Never refreshed" : "Up to date");
            txtMwlStatus.Foreground = new SolidColorBrush(failed ? Colors.OrangeRed : Colors.LightGreen);
            txtMwlLastSuccess.Text = DescribeUtcText(state.LastSuccessUtc);
            txtMwlLastAttempt.Text = DescribeUtcText(state.LastAttemptUtc);
            txtMwlCachedRows.Text = state.CachedEntryCount.ToString(CultureInfo.CurrentCulture);
            txtMwlLastFailure.Text = state.LastFailureDetail ?? "None";
        }

        private static string DescribeUtcText(string utc)
        {
            return DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
                ? value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "None";
        }

        /// <summary>Lists the cached rows, keeping the one selected when it is still there.</summary>
        private void ApplyModalityWorklistEntries(IReadOnlyList<LocalDicomModalityWorklistEntry> entries)
        {
            string selectedId = (listViewMwlEntries.SelectedItem as LocalDicomModalityWorklistEntry)?.WorklistItemId;
            mCachedModalityWorklistEntries = entries ?? Array.Empty<LocalDicomModalityWorklistEntry>();
            listViewMwlEntries.ItemsSource = mCachedModalityWorklistEntries;
            ApplySelectedModalityWorklistEntry(mCachedModalityWorklistEntries.FirstOrDefault(entry => selectedId != null && entry.WorklistItemId == selectedId));
        }

        /// <summary>How many rows are cached, and how many of them come from today's schedule.</summary>
        private void ApplyModalityWorklistEntryCounts(IReadOnlyList<LocalDicomModalityWorklistEntry> entries)
        {
            int total = entries?.Count ?? 0;
            int scheduled = (entries ?? Array.Empty<LocalDicomModalityWorklistEntry>()).Count(LocalDicomModalityWorklistService.IsScheduledWorklistEntry);
            txtMwlCachedRows.Text = total.ToString(CultureInfo.CurrentCulture);
            txtMwlCacheRowsStatus.Text = total == 0
                ? "No cached MWL rows."
                : string.Format(CultureInfo.CurrentCulture, "{0} cached rows ({1} from today's schedule).", total, scheduled);
            UpdateModalityWorklistInteractiveControls();
        }

        /// <summary>Selects a cached row (null for none).</summary>
        private void ApplySelectedModalityWorklistEntry(LocalDicomModalityWorklistEntry entry)
        {
            listViewMwlEntries.SelectedItem = entry;
            UpdateModalityWorklistInteractiveControls();
        }

        /// <summary>Remove needs a selected row; clear needs rows.</summary>
        private void UpdateModalityWorklistInteractiveControls()
        {
            btnModalityWorklistRemoveSelected.IsEnabled = listViewMwlEntries.SelectedItem is LocalDicomModalityWorklistEntry;
            btnModalityWorklistClear.IsEnabled = mCachedModalityWorklistEntries.Count > 0;
        }

        #endregion
    }
}
