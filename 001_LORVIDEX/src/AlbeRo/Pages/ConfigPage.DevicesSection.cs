// The Devices and sharing parts of the settings page: the device list, a device's reading profile (name order, date
// of birth, no-patient behaviour, file name layout), the device folders and share paths, the quarantine recovery and
// the agent-driven sharing run. The handlers the view names are in Views/Pages/ConfigPage.xaml.cs,
// AlbeRo/Pages/CustomizedControl/ConfigPage.xaml.cs, LanroRex/AlbeRo/DevicesConfig/ConfigPage.cs and
// LORVIDEX/LORVIDEX.UI/ConfigPage.xaml.cs; the members they call are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region Device list and reading profile

        /// <summary>The mark of a file name part that carries no patient detail.</summary>
        private const string DeviceTemplateSkipField = "skip";

        /// <summary>The fields the file name layout can name (the profile rules' allowlist).</summary>
        private static readonly HashSet<string> DeviceTemplateFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "firstname", "lastname", "middlename", "prefix", "suffix", "emrid", "dob", "capturedate", "eye", "sex", "gender", "device", "modality"
        };

        /// <summary>What separates the parts of the selected device's file names (empty when it has no layout).</summary>
        private string mDeviceTemplateDelimiter = string.Empty;

        /// <summary>A saved layout this page cannot show part by part; it is saved back unchanged.</summary>
        private DeviceFilenameTemplate mOpaqueLegacyDeviceTemplate;

        /// <summary>The width the device pane's column has when the pane is shown.</summary>
        private readonly GridLength visibleWidth = new GridLength(1, GridUnitType.Star);

        /// <summary>Shows the devices of this location, by name.</summary>
        private void ApplyDeviceListFilter()
        {
            listViewDevices.ItemsSource = mDevices == null
                ? null
                : new List<Device>(mDevices.Where(device => device != null && !string.IsNullOrWhiteSpace(device.Name)));
            cmbDevicesList.ItemsSource = mDevices == null
                ? null
                : mDevices.Where(device => device != null && !string.IsNullOrWhiteSpace(device.Name)).Select(device => device.Name).ToList();
        }

        /// <summary>Reads the device folders again after the watch folder changed (the subfolders are made, the list refreshed).</summary>
        private async void LoadDeviceConfigs()
        {
            try
            {
                await InUiSection("ConfigPage.Devices.Reload", () => StorageMgr.Instance.LoadDevicesAsync(App.aLocationId, true));
                await InUiSection("ConfigPage.Devices.CreateFolders", () => ConfigService.SetInboxSubFolders());
                mDevices = new System.Collections.ObjectModel.ObservableCollection<Device>((StorageMgr.Instance.Devices ?? new System.Collections.ObjectModel.ObservableCollection<Device>()).OrderBy(d => d.Name));
                ApplyDeviceListFilter();
                await LoadImportFoldersAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Device folders reload failed", ex, null, null);
            }
        }

        /// <summary>The key the selected device's reading profile is kept under (its subfolder, else its id, else its name).</summary>
        private string GetSelectedDeviceProfileSourceKey()
        {
            Device device = mSelectedInterpretationDevice;
            if (device == null)
            {
                return null;
            }

            return NormalizeConfigText(device.SubfolderName) ?? (device.Id == Guid.Empty ? null : device.Id.ToString()) ?? NormalizeConfigText(device.Name);
        }

        /// <summary>Shows the reading profile of the device selected in the list (or the one shown before): its choices, its layout and any suggestion.</summary>
        private void LoadSelectedDeviceProfile()
        {
            mSelectedInterpretationDevice = listViewDevices.SelectedItem as Device ?? mSelectedInterpretationDevice;
            EnsureDeviceProfileChoices();
            DeviceInterpretationProfile profile = DeviceInterpretationProfileService.TryGetProfileForDevice(mSelectedInterpretationDevice);
            mLoadingDeviceProfile = true;
            try
            {
                cmbDeviceNameOrder.SelectedIndex = (int)(profile?.NameOrder ?? DeviceNameOrder.Standard);
                cmbDeviceDobPolicy.SelectedIndex = (int)(profile?.DobPolicy ?? DeviceDobPolicy.Placeholder);
                cmbDeviceNoPatientBehavior.SelectedIndex = profile == null || !profile.NoPatientBehaviorSetByUser
                    ? 0
                    : profile.NoPatientBehavior == NoPatientBehavior.HoldForOpenPatient ? 2 : 1;
                cmbDeviceUnassignedWebPush.SelectedIndex = (int)(profile?.UnassignedWebPush ?? UnassignedWebPush.UseSiteSetting);
                txtDeviceIdDomain.Text = profile?.IdDomainLabel ?? string.Empty;

                mDeviceTemplateParts.Clear();
                mDeviceTemplateDelimiter = profile?.FilenameTemplate?.Delimiter ?? string.Empty;
                mOpaqueLegacyDeviceTemplate = null;
                Dictionary<int, string> fields = profile?.FilenameTemplate?.PositionToField;
                if (fields != null && fields.Count > 0)
                {
                    if (fields.Keys.Any(position => position < 0) || fields.Values.Any(field => !DeviceTemplateFields.Contains(field ?? string.Empty)))
                    {
                        mOpaqueLegacyDeviceTemplate = profile.FilenameTemplate;
                    }
                    else
                    {
                        for (int position = 0; position <= fields.Keys.Max(); position++)
                        {
                            mDeviceTemplateParts.Add(fields.TryGetValue(position, out string field) ? field : DeviceTemplateSkipField);
                        }
                    }
                }
            }
            finally
            {
                mLoadingDeviceProfile = false;
            }

            string sourceKey = GetSelectedDeviceProfileSourceKey();
            DeviceProfileLearningState suggestion = string.IsNullOrWhiteSpace(sourceKey) ? null : DeviceInterpretationProfileService.GetSuggestion(sourceKey);
            bool showSuggestion = suggestion != null && suggestion.SuggestionVisible && !suggestion.SuggestionDismissed
                && (profile == null || profile.NameOrder != DeviceNameOrder.Swapped);
            mSelectedProfileSuggestionSourceKey = showSuggestion ? suggestion.SourceKey : null;
            DeviceProfileSuggestionCard.Visibility = showSuggestion ? Visibility.Visible : Visibility.Collapsed;
            txtCurrentDevice.Text = mSelectedInterpretationDevice?.Name ?? string.Empty;
        }

        /// <summary>The reading profile choices, in the order of their values.</summary>
        private void EnsureDeviceProfileChoices()
        {
            if (cmbDeviceNameOrder.Items.Count == 0)
            {
                cmbDeviceNameOrder.Items.Add("Names as the device writes them");
                cmbDeviceNameOrder.Items.Add("First and last name swapped");
            }

            if (cmbDeviceDobPolicy.Items.Count == 0)
            {
                cmbDeviceDobPolicy.Items.Add("Missing birth date: use a placeholder");
                cmbDeviceDobPolicy.Items.Add("Missing birth date: hold for review");
            }

            if (cmbDeviceNoPatientBehavior.Items.Count == 0)
            {
                cmbDeviceNoPatientBehavior.Items.Add("No patient: as the site is set");
                cmbDeviceNoPatientBehavior.Items.Add("No patient: send to Unsaved");
                cmbDeviceNoPatientBehavior.Items.Add("No patient: hold for the open patient");
            }

            if (cmbDeviceUnassignedWebPush.Items.Count == 0)
            {
                cmbDeviceUnassignedWebPush.Items.Add("Unassigned pictures to the web: as the site is set");
                cmbDeviceUnassignedWebPush.Items.Add("Unassigned pictures to the web: always");
                cmbDeviceUnassignedWebPush.Items.Add("Unassigned pictures to the web: never");
            }
        }

        /// <summary>A copy of a file name layout (the saved one is not shared with the new profile).</summary>
        private static DeviceFilenameTemplate CloneDeviceFilenameTemplate(DeviceFilenameTemplate template)
        {
            return template == null
                ? null
                : new DeviceFilenameTemplate
                {
                    Delimiter = template.Delimiter,
                    PositionToField = new Dictionary<int, string>(template.PositionToField ?? new Dictionary<int, string>())
                };
        }

        #endregion

        #region Device folders and share paths

        /// <summary>Counts the runs of the drive-folder retry loop; a newer edit ends the older loop.</summary>
        private sealed class RetryToken
        {
            private int mValue;

            public int Value => Volatile.Read(ref mValue);

            public int IncrementAndGet() => Interlocked.Increment(ref mValue);
        }

        private readonly RetryToken mFolderPathRetryToken = new RetryToken();

        /// <summary>
        /// Runs a folder grant after making room in the FutureAccessList (it holds a fixed number of entries; the oldest
        /// are dropped first).
        /// </summary>
        private static async Task<T> MakeRoomInFutureAccessListAsync<T>(Func<Task<T>> work)
        {
            StorageItemAccessList list = StorageApplicationPermissions.FutureAccessList;
            while (list.Entries.Count > 0 && list.Entries.Count >= list.MaximumItemsAllowed - 1)
            {
                list.Remove(list.Entries[0].Token);
            }

            return await work();
        }

        /// <summary>True when the folder cannot be opened yet because Windows has not settled the file-system permission.</summary>
        private static bool IsAccessStateUndetermined(Exception exception)
        {
            return exception is UnauthorizedAccessException;
        }

        /// <summary>The network path devices use for a folder, from the last sharing run.</summary>
        private static async Task<string> GetDeviceSharedPath(string localFolderPath, string localFolderName)
        {
            ShareSetupResult result = DeviceSharingService.ReadResult();
            StorageFolder inbox = await ConfigService.GetInboxRootFolder();
            if (result == null || inbox == null)
            {
                throw new InvalidOperationException("Sharing is not set up yet.");
            }

            string folderName = DeviceSharing.FolderNameUnderInbox(inbox.Path, localFolderPath) ?? localFolderName;
            return DeviceSharing.SharePathFor(result, inbox.Path, folderName, ConfigService.GetComputerName())
                ?? throw new InvalidOperationException(folderName + " is not shared.");
        }

        /// <summary>The share sign-in typed on the page and its password from this PC's vault; throws when either is missing.</summary>
        private DeviceShareSetupScript.Credential ReadPlaintextCredential()
        {
            string user = NormalizeConfigText(UserSettingsHelper.GetDeviceShareUser()) ?? NormalizeConfigText(txtDriveUser.Text);
            if (user == null)
            {
                throw new InvalidOperationException("No share sign-in is typed in.");
            }

            string password = DeviceSharingService.GetPassword(user);
            if (string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("No password is saved for " + user + ".");
            }

            return new DeviceShareSetupScript.Credential { User = user, Password = password };
        }

        /// <summary>Says on the device's card what is left to do to connect it (share, script, drive letter).</summary>
        private void RefreshDeviceShareChecklist(Device device)
        {
            if (device == null)
            {
                return;
            }

            DateTimeOffset? scriptAt = UserSettingsHelper.GetDeviceSetupScriptGenerated(device.Id);
            string letter = DeviceShareSetupScript.NormalizeDriveLetter(device.DriveLetter);
            device.SetupNote = scriptAt == null
                ? "Save the setup script and run it on the " + (device.Name ?? "device") + " computer."
                : "Setup script saved " + scriptAt.Value.ToLocalTime().ToString("g") + ". Run it on the " + (device.Name ?? "device")
                    + " computer as Administrator once" + (letter == null ? "." : "; the folder appears there as drive " + letter + ":.");
        }

        /// <summary>Asks for the folder the exported or re-imported pictures go to; the watch folder itself is refused.</summary>
        private static async Task<StorageFolder> PickExportFolderAsync()
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.Desktop };
            picker.FileTypeFilter.Add("*");
            StorageFolder folder = await picker.PickSingleFolderAsync();
            StorageFolder inbox = folder == null ? null : await ConfigService.GetInboxRootFolder();
            if (inbox != null && string.Equals(folder.Path, inbox.Path, StringComparison.OrdinalIgnoreCase))
            {
                await Utils.ShowOKDialogAsync("'" + inbox.Path + "' is the Watch Folder. Please choose another folder.", "Invalid folder");
                return null;
            }

            return folder;
        }

        #endregion

        #region Quarantine recovery

        private QuarantineRecoveryOperation _lastQuarantineRecoveryMode;
        private StructuredDicomQuarantineRecovery.RecoveryRule? _lastQuarantineRecoveryRule;
        private string _lastQuarantineRecoveryCustomFrom;
        private string _lastQuarantineRecoveryCustomReplacement;

        #endregion

        #region Sharing run

        /// <summary>How long the agent has to take up a sharing request (it looks every two seconds).</summary>
        private static readonly TimeSpan AgentFirstAnswerWait = TimeSpan.FromSeconds(15);

        /// <summary>How long the Windows admin prompt is waited for once the agent showed it (the request's lifetime).</summary>
        private static readonly TimeSpan AgentPromptAnswerWait = ShareSetupAgentChannel.MaxRequestAge;

        /// <summary>
        /// The agent's answer to a sharing request, or null when none came in time; once the prompt is shown
        /// (<paramref name="promptShown"/>) only the final answer counts.
        /// </summary>
        private static async Task<ShareSetupAgentResponse> WaitForAgentAnswerAsync(string requestId, TimeSpan wait, bool promptShown)
        {
            DateTimeOffset until = DateTimeOffset.UtcNow + wait;
            while (DateTimeOffset.UtcNow < until)
            {
                ShareSetupAgentResponse answer = DeviceSharingService.ReadAgentResponse(requestId);
                if (answer != null && !(promptShown && answer.Outcome == "prompt-shown"))
                {
                    return answer;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(500));
            }

            return null;
        }

        /// <summary>
        /// Waits for the setup's result written after <paramref name="writtenAt"/>, or its refusal for this run: (result, null),
        /// (null, why it did not run), or (null, null) when nothing came. A run the agent started is waited for longer than
        /// one the user still has to start from the folder window.
        /// </summary>
        private async Task<Tuple<ShareSetupResult, string>> WaitForShareResultAsync(string runId, string agentRunId, StorageFile launcher, DateTimeOffset writtenAt)
        {
            DateTimeOffset until = DateTimeOffset.UtcNow + (agentRunId != null ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(10));
            while (DateTimeOffset.UtcNow < until)
            {
                string refused = DeviceSharingService.TakeRunRefused(runId ?? agentRunId);
                if (refused != null)
                {
                    return Tuple.Create<ShareSetupResult, string>(null, refused);
                }

                DateTimeOffset? resultAt = DeviceSharingService.ResultWrittenAt();
                if (resultAt.HasValue && resultAt.Value >= writtenAt)
                {
                    ShareSetupResult result = DeviceSharingService.ReadResult();
                    if (result != null && (result.RunId == null || string.Equals(result.RunId, runId ?? agentRunId, StringComparison.Ordinal)))
                    {
                        return Tuple.Create(result, (string)null);
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            return Tuple.Create<ShareSetupResult, string>(null, null);
        }

        #endregion
    }
}
