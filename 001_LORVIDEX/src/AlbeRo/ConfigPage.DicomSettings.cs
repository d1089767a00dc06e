/*
 * Handles the DICOM part of the configuration page: it updates the local copy state of remote
 * DICOM instances, applies edited DICOM listener settings, reapplies EyeSuite connector settings
 * and jumps to the DICOM support view. The settings handler takes a snapshot of the shared
 * ConfigService.dicomSettings and writes the edited values into it. It then restarts DicomReceiver
 * and, if the restart fails, restores the snapshot, saves it, resets the controls and restarts
 * again. While the IPv6 checkbox is set from code, mSuppressDicomRestart is held true and then
 * cleared in a finally block.
 */
using LORVIDEX.Core.Identity;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Changes the passed instances in place; a null sequence is treated as empty. For each
        /// instance it looks up the local index record by SOP UID, narrowing the lookup by content
        /// hash when one is known, and copies the local copy state from that record.
        /// </summary>
        public static async Task RefreshDicomListCopyStateAsync(IEnumerable<RemoteDicomInstanceDetail> targetInstances)
        {
            foreach (RemoteDicomInstanceDetail instance in targetInstances ?? Enumerable.Empty<RemoteDicomInstanceDetail>())
            {
                // A null instance gives a null SOP UID, so it is skipped here before any property
                // is written.
                string sop = NormalizeConfigText(instance?.SopInstanceUid);
                if (string.IsNullOrWhiteSpace(sop))
                {
                    continue;
                }

                string sha = NormalizeConfigText(instance?.LocalContentSha256);
                // ConfigureAwait(false) lets the code after each lookup, including the property
                // writes below, run off the calling context.
                LocalDicomIndexRecord stored = string.IsNullOrWhiteSpace(sha)
                    ? await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sop).ConfigureAwait(false)
                    : await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sop, sha).ConfigureAwait(false);
                // With no record, only IsSavedLocally is cleared; the retained path, hash and
                // source fields keep their earlier values.
                if (stored == null)
                {
                    if (instance != null)
                    {
                        instance.IsSavedLocally = false;
                    }

                    continue;
                }

                // A record can exist without a retained file; a null path then marks the instance
                // as not saved locally, while the metadata below is still copied.
                string localCopyPath = LocalDicomRepositoryService.LocalCopyPathOrNull(stored);
                instance.IsSavedLocally = localCopyPath != null;
                instance.LocalRetainedFilePath = localCopyPath;
                // Where the normalized stored value is null, the instance keeps its current value
                // instead of being cleared.
                instance.LocalContentSha256 = NormalizeConfigText(stored.ContentSha256) ?? instance.LocalContentSha256;
                instance.LocalSourceKind = NormalizeConfigText(stored.SourceKind) ?? instance.LocalSourceKind;
                instance.LocalAppImageId = NormalizeConfigText(stored.AppImageId) ?? instance.LocalAppImageId;
            }
        }

        /// <summary>
        /// Commits the AE title, port and IPv6 choice. The current settings are captured first so
        /// that every failure path can restore them.
        /// </summary>
        private async Task DicomSettingsGotFocus(object sender, RoutedEventArgs e)
        {
            string AET = ConfigService.dicomSettings.AETitle;
            int port = ConfigService.dicomSettings.Port;
            bool useIpv6 = ConfigService.dicomSettings.UseIpv6;
            string normalizedAeTitle = AeTitle.Normalize(txtDicomAeTitle.Text);
            // When the AE title is invalid, nothing is written to the settings; only the checkbox
            // is reset, and the port text is left as typed.
            if (!AeTitle.IsValid(normalizedAeTitle))
            {
                // The flag is raised only around the code-driven checkbox change, and the finally
                // block clears it even if the assignment throws.
                mSuppressDicomRestart = true;
                try
                {
                    checkUseIpv6.IsChecked = useIpv6;
                }
                finally
                {
                    mSuppressDicomRestart = false;
                }

                ApplyDicomStatus(DicomReceiver.LastStatus);
                await Utils.ShowSimpleDialogAsync(
                    "The AE Title \"" + txtDicomAeTitle.Text + "\" is not valid, so nothing was changed." +
                        "\n\nUse 1 to 16 characters with no control characters and no backslash (DICOM PS3.5 AE). Leading and trailing spaces are ignored." +
                        "\n\nThe listener is still using \"" + AET + "\".",
                    "DICOM AE Title not saved");
            }
            else
            {
                // Placeholder text that the finally block checks to tell whether the status label
                // was ever updated.
                txtDicomStatus.Text = "Restarting...";

                try
                {
                    // Writing the normalized title back shows the user the trimmed value that is
                    // actually used.
                    txtDicomAeTitle.Text = normalizedAeTitle;
                    ConfigService.dicomSettings.AETitle = normalizedAeTitle;
                    // Parse throws on text such as "abc" or "99999999999". By then the AE title is
                    // already written, so the catch block must restore all three values.
                    ConfigService.dicomSettings.Port = Int32.Parse(txtDicomPort.Text);
                    ConfigService.dicomSettings.UseIpv6 = checkUseIpv6.IsChecked == true;
                    // The restart reads the values just written to ConfigService.dicomSettings.
                    var status = await InUiSection("ConfigPage.Dicom.Restart", () => DicomReceiver.Restart());
                    ApplyDicomStatus(status);
                    // A null status counts as a failure and leads to the rollback.
                    if (status != null && status.IsListening)
                    {
                        await Utils.ShowSimpleDialogAsync(
                            status.Message + "\n\nThese settings have been saved.\n\nPlease ensure CheckNetIsolation is running (as scheduled task or in command line).",
                            "DICOM Server Restarted");
                    }
                    else
                    {
                        // Rollback: restore the snapshot, save it, put it back in the controls,
                        // then restart again with the old values.
                        ConfigService.dicomSettings.AETitle = AET;
                        ConfigService.dicomSettings.Port = port;
                        ConfigService.dicomSettings.UseIpv6 = useIpv6;
                        using (App.EnterUiSection("ConfigPage.Dicom.SaveSettings"))
                        {
                            ConfigService.SaveDicomSettings();
                        }

                        txtDicomAeTitle.Text = AET;
                        txtDicomPort.Text = port.ToString();
                        mSuppressDicomRestart = true;
                        try
                        {
                            checkUseIpv6.IsChecked = useIpv6;
                        }
                        finally
                        {
                            mSuppressDicomRestart = false;
                        }

                        // The result of this second restart decides which failure dialog is shown:
                        // listener recovered, or recovery also failed.
                        var restoredStatus = await InUiSection("ConfigPage.Dicom.Restart", () => DicomReceiver.Restart());
                        ApplyDicomStatus(restoredStatus);
                        if (restoredStatus != null && restoredStatus.IsListening)
                        {
                            await Utils.ShowSimpleDialogAsync(
                                (status?.Message ?? "DICOM server restart failed.") +
                                "\n\nDetails: " + (status?.Details ?? "No additional details were provided.") +
                                "\n\nPrevious DICOM settings were restored in the controls." +
                                $"\n\nThe listener was automatically restored to {restoredStatus.IPAddress}:{restoredStatus.Port} with AE Title {restoredStatus.AETitle}." +
                                "\n\nCheck LocalState\\unified-imaging\\diagnostics\\support.log for the recorded failure.",
                                "Previous Listener Restored");
                        }
                        else
                        {
                            await Utils.ShowSimpleDialogAsync(
                                (status?.Message ?? "DICOM server restart failed.") +
                                "\n\nDetails: " + (status?.Details ?? "No additional details were provided.") +
                                "\n\nPrevious DICOM settings were restored in the controls." +
                                "\n\nAutomatic recovery of the previous listener settings also failed." +
                                "\n\nRecovery details: " + (restoredStatus?.Details ?? "No additional recovery details were provided.") +
                                "\n\nCheck LocalState\\unified-imaging\\diagnostics\\support.log for the recorded failure.",
                                "Failed Server Restart");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The dialog is shown before the rollback. Unlike the failed-status path, no
                    // second restart is tried; the label just shows DicomReceiver.LastStatus.
                    await Utils.ShowSimpleDialogAsync(
                        ex.Message,
                        "Failed Server Restart");
                    ConfigService.dicomSettings.AETitle = AET;
                    ConfigService.dicomSettings.Port = port;
                    ConfigService.dicomSettings.UseIpv6 = useIpv6;
                    using (App.EnterUiSection("ConfigPage.Dicom.SaveSettings"))
                    {
                        ConfigService.SaveDicomSettings();
                    }

                    txtDicomAeTitle.Text = AET;
                    txtDicomPort.Text = port.ToString();
                    mSuppressDicomRestart = true;
                    try
                    {
                        checkUseIpv6.IsChecked = useIpv6;
                    }
                    finally
                    {
                        mSuppressDicomRestart = false;
                    }

                    ApplyDicomStatus(DicomReceiver.LastStatus);
                }
                finally
                {
                    // If the label still reads the placeholder at this point, it is refreshed from
                    // the last known receiver status so it does not stay on "Restarting...".
                    if (txtDicomStatus.Text == "Restarting...")
                    {
                        ApplyDicomStatus(DicomReceiver.LastStatus);
                    }
                }
            }
        }

        private async Task ApplyEyeSuiteConnectorSettingsAsync(string source)
        {
            // The change is noted only when the service is running or wanted; the stop below
            // happens in every case.
            if (EyeSuiteConnectorService.IsRunningIfCreated || EyeSuiteConnectorService.IsWanted)
            {
                EyeSuiteConnectorService.Instance.NoteSettingsChanged();
            }

            // Stopping before any start means a running connector picks up the new settings only
            // through a fresh start.
            await InUiSection("ConfigPage.EyeSuite.Stop", () => EyeSuiteConnectorService.StopAsync(source));
            if (App.aEyeSuiteConnectorEnabled)
            {
                // The connector is started again only when it is enabled, so disabling it here
                // leaves it stopped.
                await EnsureEyeSuiteConnectorStartedAsync(source);
            }

            await RefreshEyeSuiteUiAsync();
        }

        private async Task ShowDicomSupportAsync(double verticalOffset)
        {
            // Queued at low priority so the pivot changes run after pending UI work. The DICOM
            // pivot is selected only if it is one of the workspace items.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
            {
                if (pivotConfigWorkspace != null && pivotDicom != null && pivotConfigWorkspace.Items.Contains(pivotDicom))
                {
                    pivotConfigWorkspace.SelectedItem = pivotDicom;
                }

                if (pivotDicomSupport != null)
                {
                    pivotDicomSupport.SelectedIndex = 1;
                }

                // The support scroll viewer jumps to the given offset without animation; the
                // horizontal offset and zoom are left unchanged.
                scrollViewerDicomSupport?.ChangeView(null, verticalOffset, null, true);
            });
        }
    }
}
