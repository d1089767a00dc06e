/*
 * Applies a pasted ImageNet5 setup code to the page's connection settings, refreshes each device's
 * shared-folder and handshake lines, asks before a connector is turned off, and asks Windows for a
 * share account. UseImageNet5SetupCodeIfPresent validates the code, checks that it belongs to this
 * PC, and asks for a second press before moving Photos/OCT to another server or database. It then
 * saves the password to the vault, writes the settings to App and mAppSettings under the hydrating
 * flag, waits for any running probe, and runs a new one. The fields shared between calls are the
 * in-flight, pending-switch, hydrating and probe flags, and the sets of telemetry events already
 * reported.
 */
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Every rejection before the in-flight flag is set leaves the stored settings untouched: a
        /// code that does not parse, a code made for another PC, or a switch that is not yet
        /// confirmed. A passwordless code whose login has no password in the vault is saved, but no
        /// probe runs for it.
        /// </summary>
        async Task UseImageNet5SetupCodeIfPresent()
        {
            // Stops a second run while an earlier one is still awaiting its probe. The button is
            // also disabled, but this flag covers callers that do not go through the button.
            if (mImageNet5SetupCodeInFlight || txtImageNet5SetupCode == null)
                return;

            ImageNet5SetupCode setup;
            string reason;
            // On failure, TryParse supplies the reason text that is shown to the user.
            if (!ImageNet5SetupCode.TryParse(txtImageNet5SetupCode.Text, out setup, out reason))
            {
                // The paste did not parse: say why in plain words.
                ClearImageNet5SetupCodeBox();
                ShowImageNet5SetupHint(reason, true);
                txtImageNet5SetupCode.Focus(FocusState.Programmatic);
                return;
            }

            string thisPc = ThisComputerName();
            // The check uses this PC's name. The hint below explains that the code's server refers
            // to the PC that made it.
            if (setup.IsForAnotherPc(thisPc))
            {
                ClearImageNet5SetupCodeBox();
                ShowImageNet5SetupHint(
                    "This code was made on " + setup.MadeOnPc + ", and its server (" + setup.Server + ") means \"that PC itself\", so it only works in DradeZa on " + setup.MadeOnPc + ". " +
                    "If DradeZa runs here on " + thisPc + " and IMAGEnet on " + setup.MadeOnPc + ", run CONNECT-ImageNet.cmd OTHERPC " + thisPc + " on " + setup.MadeOnPc + " and paste that code here.",
                    true);
                return;
            }

            // A code without a password still works when this PC already holds the login's password.
            bool askForPassword = false;
            if (!setup.HasPassword)
            {
                bool known;
                using (App.EnterUiSection("ConfigPage.ImageNet.VaultRead"))
                    known = ImageNet5Credentials.TryGet(setup.Login, out string savedPassword);
                askForPassword = !known;
            }

            // Switching while Photos/OCT read another server or database needs a second press within two minutes.
            bool bringingMine = App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled;
            // Current settings that are null count as empty and are trimmed, and the comparison
            // ignores case. So "SRV " versus "srv" is the same server, while an unset server
            // differs from any server in the code.
            bool pointsElsewhere = !string.Equals((App.aImageNet5Server ?? string.Empty).Trim(), setup.Server, StringComparison.OrdinalIgnoreCase)
                || !string.Equals((App.aImageNet5Database ?? string.Empty).Trim(), setup.Database, StringComparison.OrdinalIgnoreCase);
            string switchKey = setup.Server + "|" + setup.Database;
            // Confirmation needs the same server|database key and less than two minutes since the
            // first press. For example, a first press stores key "A|B" and the time; a second
            // press one minute later with the same code proceeds, while a press three minutes
            // later, or with "A|C", asks again.
            bool switchConfirmed = string.Equals(mImageNet5SetupSwitchPending, switchKey, StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow - mImageNet5SetupSwitchAskedUtc < TimeSpan.FromMinutes(2);
            if (bringingMine && pointsElsewhere && !switchConfirmed)
            {
                // Remembers what was asked and when, so the next press can count as the
                // confirmation.
                mImageNet5SetupSwitchPending = switchKey;
                mImageNet5SetupSwitchAskedUtc = DateTime.UtcNow;
                ShowImageNet5SetupHint(
                    "Photos or OCT are on and read " + App.aImageNet5Database + " on " + App.aImageNet5Server + ". This code switches them to " + setup.Database + " on " + setup.Server + "; new images then come from there only. Press Use code again to switch.",
                    true);
                return;
            }
            // Cleared once the switch goes ahead, so a later different code needs its own second
            // press.
            mImageNet5SetupSwitchPending = null;

            // Set before the try, so the finally block re-enables the button and clears the flag
            // on every later path, including the early returns inside.
            mImageNet5SetupCodeInFlight = true;
            btnImageNet5UseSetupCode.IsEnabled = false;
            try
            {
                if (setup.HasPassword)
                {
                    // The password goes into the vault before any setting changes; a throw here
                    // reaches the catch with the settings unchanged.
                    using (App.EnterUiSection("ConfigPage.ImageNet.VaultSave"))
                        ImageNet5Credentials.Save(setup.Login, setup.Password);
                }

                // The hydrating flag marks these assignments and combo changes as programmatic.
                // The earlier value is restored rather than set to false, so an outer hydration
                // stays marked.
                bool prevSuppressEvents = mImageNet5SettingsHydrating;
                mImageNet5SettingsHydrating = true;
                try
                {
                    // Each App value is mirrored into mAppSettings under a lowercase key so that
                    // it persists.
                    App.aImageNet5AuthMode = "sql";
                    mAppSettings.Values["imagenet5authmode"] = App.aImageNet5AuthMode;
                    App.aImageNet5Login = setup.Login;
                    mAppSettings.Values["imagenet5login"] = App.aImageNet5Login;
                    App.aImageNet5Server = setup.Server;
                    mAppSettings.Values["imagenet5server"] = App.aImageNet5Server;
                    App.aImageNet5Database = setup.Database;
                    mAppSettings.Values["imagenet5database"] = App.aImageNet5Database;
                    cmbImageNet5AuthMode.SelectedIndex = 0; // SQL, so the password box turns on
                    txtImageNet5Login.Text = setup.Login;
                    ApplyImageNet5ServerToCombo(setup.Server);
                    ApplyImageNet5DatabaseToCombo(setup.Database);
                }
                finally
                {
                    mImageNet5SettingsHydrating = prevSuppressEvents;
                }
                // Clears any typed password; the saved one, if any, is in the vault.
                pwdImageNet5Password.Password = string.Empty;
                ApplyImageNet5PasswordPlaceholder();

                ClearImageNet5SetupCodeBox();
                RefreshImageNet5Ui();
                // With no password known, no probe is run; the user types the password and tests
                // the connection themselves.
                if (askForPassword)
                {
                    pwdImageNet5Password.Focus(FocusState.Programmatic);
                    ShowImageNet5SetupHint("Setup code used: SQL Server " + setup.Server + ", database " + setup.Database + ", login " + setup.Login + ". It carries no password (CONNECT-ImageNet.cmd ran with KEEP): type the password of " + setup.Login + " into Password below and press Enter, then press Test connection. Nobody knows it? Run CONNECT-ImageNet.cmd again without KEEP and paste the new code.", true);
                    return;
                }
                ShowImageNet5SetupHint("Setup code used: SQL Server " + setup.Server + ", database " + setup.Database + ", read-only login " + setup.Login + ". Testing the connection…", false);

                // Wait out a probe that is still running (at most 300 checks, 100 ms apart), then run one with the new values.
                for (int waitChecks = 0; waitChecks < 300 && mImageNet5ProbeInFlight; waitChecks++)
                    await Task.Delay(100);
                // The wait is at most about 30 seconds (300 × 100 ms). If a probe is still busy
                // after that, the settings stay saved and the test is left to the user.
                if (mImageNet5ProbeInFlight)
                {
                    ShowImageNet5SetupHint("The code is saved. The connection test is still busy: press Test connection in a moment.", false);
                    return;
                }
                // If the auth mode is no longer "sql" after the wait, SQL is set again, so the
                // probe uses the code's login.
                if (!string.Equals(App.aImageNet5AuthMode, "sql", StringComparison.OrdinalIgnoreCase))
                {
                    prevSuppressEvents = mImageNet5SettingsHydrating;
                    mImageNet5SettingsHydrating = true;
                    try
                    {
                        App.aImageNet5AuthMode = "sql";
                        mAppSettings.Values["imagenet5authmode"] = App.aImageNet5AuthMode;
                        cmbImageNet5AuthMode.SelectedIndex = 0;
                    }
                    finally
                    {
                        mImageNet5SettingsHydrating = prevSuppressEvents;
                    }
                    ApplyImageNet5PasswordPlaceholder();
                }
                await RunImageNet5ProbeAsync(true);

                // The hint below treats a successful probe in "windows" mode as the code's login
                // being refused and the connection made with this PC's Windows user.
                bool stillWindows = string.Equals(App.aImageNet5AuthMode, "windows", StringComparison.OrdinalIgnoreCase);
                if (mImageNet5LastProbeOk && stillWindows)
                {
                    ShowImageNet5SetupHint("Connected, but with this PC's Windows user: the setup code's login " + setup.Login + " was refused. Run CONNECT-ImageNet.cmd again on the IMAGEnet PC and paste its new code, so DradeZa uses the read-only login.", true);
                }
                else if (mImageNet5LastProbeOk)
                {
                    // Folder grants do not travel in the code: say which folders still need one on this PC.
                    int stillNeeded = mImageNet5Roots.Count(row => row.IsNeeded && row.NeedsGrant);
                    // Only roots that are both needed and lack a grant are counted; with a count
                    // of 1 the hint says "folder", otherwise "folders".
                    if (stillNeeded > 0)
                    {
                        SetImageNet5RootsExpanded(true);
                        ShowImageNet5SetupHint("Connected to " + setup.Database + ". Next: press Grant folder... on the " + stillNeeded.ToString(CultureInfo.CurrentCulture) + (stillNeeded == 1 ? " folder" : " folders") + " marked NEEDS GRANT below and pick that folder (Windows asks once per folder). Then turn on Photos and OCT under What to bring in.", false);
                    }
                    else
                    {
                        ShowImageNet5SetupHint("Connected to " + setup.Database + ", and every folder DradeZa needs is readable. Last step: turn on Photos and OCT under What to bring in.", false);
                    }
                }
                else
                {
                    ShowImageNet5SetupHint("The code is saved, but the connection test failed (the line next to Test connection says why). Usually CONNECT-ImageNet.cmd still showed a PROBLEM line on the IMAGEnet PC: fix it there, run it again, and paste the new code.", true);
                }
            }
            catch (Exception ex)
            {
                // Values assigned before the exception stay in place; only the code box is
                // cleared.
                ClearImageNet5SetupCodeBox();
                ShowImageNet5SetupHint("The setup code could not be saved on this PC (" + ex.GetType().Name + "). Try again, or type the values into the boxes below.", true);
            }
            finally
            {
                // Runs after every path past the in-flight flag, so the button never stays
                // disabled.
                btnImageNet5UseSetupCode.IsEnabled = true;
                mImageNet5SetupCodeInFlight = false;
            }
        }

        /// <summary>
        /// Fills each device's shared-folder line from the setup result, and its handshake line from the newest
        /// test file found in its import folder.
        /// </summary>
        async Task RefreshDevicesPanel(ShareSetupResult result)
        {
            // With no device list there is nothing to fill, and no telemetry is sent.
            if (mDevices == null)
                return;

            StorageFolder inboxRoot = await ConfigService.GetInboxRootFolder();
            string inboxRootPath = inboxRoot?.Path;
            string computerName = ConfigService.GetComputerName();
            // Null when there is no result or no timestamp; otherwise local time in "M/d h:mm tt"
            // form.
            string generatedAt = result == null || !result.GeneratedAt.HasValue
                ? null
                : result.GeneratedAt.Value.ToLocalTime().ToString("M/d h:mm tt", CultureInfo.CurrentCulture);
            List<string> myAddresses = DeviceSharingService.CurrentIPv4Addresses();
            // Announced once per change, even though every device line carries the warning.
            string addressGone = DeviceSharing.AddressNoLongerHere(result, myAddresses);
            // mReportedAddressGone keeps the last address that was logged and is not cleared when
            // addressGone is null. So the same address is logged once, even across refreshes and
            // after it disappears and comes back.
            if (addressGone != null && !string.Equals(mReportedAddressGone, addressGone, StringComparison.Ordinal))
            {
                mReportedAddressGone = addressGone;
                App.LogTelemetry("DeviceShareAddressChanged", null, new Dictionary<string, string>
                {
                    { "setupAddress", addressGone },
                    { "currentAddresses", string.Join(" ", myAddresses ?? new List<string>()) },
                    { "otherShares", string.Join(", ", result.OtherShares) },
                    { "runId", result.RunId ?? string.Empty }
                }, null);
            }

            // A setup from a new run makes the notes of the previous one stale.
            bool newRun = result != null && !string.Equals(result.RunId, mAppliedRunId, StringComparison.Ordinal);
            if (result != null)
                mAppliedRunId = result.RunId;

            // Loops over a copy, so changes to mDevices during the awaits elsewhere do not disturb
            // this enumeration.
            foreach (Device device in mDevices.ToList())
            {
                if (newRun)
                    device.SetupNote = null;
                string folderName = DeviceSharing.FolderNameUnderInbox(inboxRootPath, device.ImportFolderPath);
                DeviceShareLine shareLine = DeviceSharing.DescribeDevice(result, inboxRootPath, device.ImportFolderPath, generatedAt);
                device.ShareStatusText = shareLine.Text;
                device.ShareState = shareLine.State;
                if (addressGone != null)
                {
                    // Only lines that would otherwise read as shared are marked Problem; lines
                    // already unshared or failing keep their own state.
                    if (shareLine.State == DeviceShareState.Shared || shareLine.State == DeviceShareState.SharedUntested)
                    {
                        device.ShareStatusText = shareLine.Text
                            + " · this PC's address " + addressGone + " has changed: device computers set up by it cannot save until set up again";
                        device.ShareState = DeviceShareState.Problem;
                    }
                }
                // SharedLocalPath becomes null when no setup target is found.
                DeviceSetupTarget setupTarget = DeviceSharing.DeviceSetupTargetFor(result, inboxRootPath, folderName, computerName, myAddresses);
                device.SharedLocalPath = setupTarget?.SharePath;
                // A setup handed out earlier whose save folder has changed since.
                string handedOut = DeviceSharingService.GetHandedOutPath(device.Id);
                string stale = DeviceSharing.DescribeStaleSetup(handedOut, setupTarget);
                // A stale-setup text is appended after any address warning and forces the state to
                // Problem, whatever it was before.
                if (stale != null)
                {
                    device.ShareStatusText += " · " + stale;
                    device.ShareState = DeviceShareState.Problem;
                    // Once per device per handout.
                    if (mReportedStaleSetups.Add(device.Id + "|" + handedOut))
                    {
                        App.LogTelemetry("DeviceSetupPathChanged", null, new Dictionary<string, string>
                        {
                            { "device", device.Name ?? string.Empty },
                            { "handedOut", handedOut },
                            { "now", setupTarget.SharePath }
                        }, null);
                    }
                }
            }

            // Devices sharing one import folder share one handshake line.
            IEnumerable<Device> withFolder = mDevices.ToList().Where(d => !string.IsNullOrWhiteSpace(d.ImportFolderPath));
            // Paths are grouped ignoring case, so "C:\In" and "c:\in" share one read. Devices with
            // a blank folder are skipped, and their HandshakeText is left as it was.
            foreach (IGrouping<string, Device> group in withFolder.GroupBy(d => d.ImportFolderPath, StringComparer.OrdinalIgnoreCase))
            {
                // The device names are joined and passed along with the folder, so the reporter
                // can say which devices the folder serves.
                List<DeviceCheckFile> checkFiles = await DeviceSetupCheckReporter.ReadAndReportAsync(group.Key, string.Join(", ", group.Select(d => d.Name)));
                DeviceCheckFile newest = DeviceSetupCheckFiles.Newest(checkFiles);
                // When no check file is found, the handshake line of each device in the group is
                // cleared to null.
                string handshake = newest != null
                    ? newest.Computer + " wrote a test file here · " + newest.WrittenUtc.ToLocalTime().ToString("M/d h:mm tt", CultureInfo.CurrentCulture)
                    : null;
                foreach (Device device in group)
                    device.HandshakeText = handshake;
            }
        }

        /// <summary>
        /// Returns true only when the primary button is chosen. Cancel, dismissing the dialog, or
        /// any exception gives false, and exceptions are logged, so a failure leaves the connector
        /// on.
        /// </summary>
        async Task<bool> ConfirmConnectorOffAsync(ConnectorCatalogEntry entry)
        {
            try
            {
                ContentDialog warn;
                using (App.EnterUiSection("ConfigPage.Connectors.AskOff"))
                {
                    warn = new ContentDialog();
                    warn.Title = new TextBlock
                    {
                        Text = ConnectorList.OffQuestion(entry),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 460
                    };
                    warn.Content = new TextBlock { Text = "Its settings stay.", TextWrapping = TextWrapping.Wrap };
                    // The button wording follows whether the entry watches.
                    warn.PrimaryButtonText = entry.Watches ? "Stop watching" : "Turn off";
                    warn.CloseButtonText = "Cancel";
                    // Close is the default button, so pressing Enter cancels instead of turning
                    // the connector off.
                    warn.DefaultButton = ContentDialogButton.Close;
                }
                return await warn.ShowAsync() == ContentDialogResult.Primary;
            }
            catch (Exception ex)
            {
                // A null entry is logged as "(none)" so that logging itself does not throw.
                App.LogTelemetry("Connector off question failed", ex, new Dictionary<string, string>
                {
                    { "connector", entry == null ? "(none)" : entry.Id }
                }, null);
                return false;
            }
        }

        /// <summary>
        /// Asks Windows for the account of the HEYEX share on [host] and has Windows remember it.
        /// Returns null when the account was saved, otherwise a short reason.
        /// </summary>
        async Task<string> AskHeyexShareAccountAsync(string host)
        {
            try
            {
                // The picker returns null when the account was saved and a short reason text
                // otherwise; exceptions become "dialog-failed:" plus the exception type name.
                CredentialPickerOptions options = new CredentialPickerOptions();
                options.TargetName = host;
                options.Caption = "HEYEX share account";
                options.Message = HeyexServerDiscovery.AccountSentence(host);
                options.AuthenticationProtocol = AuthenticationProtocol.Negotiate;
                // Selected starts the remember box ticked, and CallerSavesCredential false makes
                // the picker store the account itself when it stays ticked.
                options.CredentialSaveOption = CredentialSaveOption.Selected;
                options.CallerSavesCredential = false;
                // The dialog is shown even when Windows already holds an account for the host.
                options.AlwaysDisplayDialog = true;
                CredentialPickerResults picked = await CredentialPicker.PickAsync(options);
                if (picked == null)
                    return "cancelled";
                if (picked.ErrorCode != 0)
                    return picked.ErrorCode == 1223 ? "cancelled" : "error:" + picked.ErrorCode.ToString(CultureInfo.InvariantCulture);
                // The user unticked remember, so nothing is kept for later connections.
                if (picked.CredentialSaveOption == CredentialSaveOption.Unselected)
                    return "not-remembered";
                // The remember box stayed ticked, but the picker reports that nothing was stored.
                if (!picked.CredentialSaved)
                    return "not-saved";
                return null;
            }
            catch (Exception ex)
            {
                return "dialog-failed:" + ex.GetType().Name;
            }
        }
    }
}
