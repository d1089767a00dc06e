// Set up sharing on the Devices tab. The run itself is RunDeviceSharingSetupAsync
// (LanroRex/AlbeRo/DevicesConfig/ConfigPage.cs) and the result is shown by ApplySharingResultAsync
// (AlbeRo/ConfigPage.7.xaml.cs). The handlers the view names and the members those call, that
// AlbeRo/ConfigPage.2.xaml.cs (another version, out of the build: see the exclude note) held, are
// carried here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region Set up sharing

        /// <summary>The last sharing run whose passwords were taken over on this PC.</summary>
        private const string HandledRunKey = "devicesharinghandledrun";

        /// <summary>The runs started with a new password that the setup has not reported on yet (space separated).</summary>
        private const string PendingPasswordRunKey = "devicesharingpendingpasswordruns";

        /// <summary>Reads the last sharing result again and shows it.</summary>
        private Task RefreshDeviceSharingAsync()
        {
            return ApplySharingResultAsync();
        }

        private void btnSetUpSharing_Click(object sender, RoutedEventArgs e)
        {
            RunDeviceSharingSetupAsync();
        }

        private static List<string> PendingRuns()
        {
            string runs = ApplicationData.Current.LocalSettings.Values.TryGetValue(PendingPasswordRunKey, out object stored) ? stored as string : null;
            if (runs == null)
                runs = string.Empty;
            return runs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static void SavePendingRuns(List<string> runs)
        {
            if (runs.Count == 0)
            {
                ApplicationData.Current.LocalSettings.Values.Remove(PendingPasswordRunKey);
                return;
            }
            ApplicationData.Current.LocalSettings.Values[PendingPasswordRunKey] = string.Join(" ", runs.Skip(Math.Max(0, runs.Count - 10)));
        }

        private void TakeOverPasswords(LORVIDEX.Core.Ingest.ShareSetupResult result)
        {
            string account = result.DeviceAccount;
            if (string.IsNullOrEmpty(account))
                return;
            if (!string.Equals((txtDriveUser.Text ?? string.Empty).Trim(), account, StringComparison.OrdinalIgnoreCase))
                txtDriveUser.Text = account;
            var settings = ApplicationData.Current.LocalSettings.Values;
            if (string.IsNullOrEmpty(result.RunId) ||
                (settings.TryGetValue(HandledRunKey, out object handled) && string.Equals(handled as string, result.RunId, StringComparison.Ordinal)))
                return;
            if (result.AppPasswordCheck == "wrong")
                DeviceSharingService.SetPassword(account, null);
            string typed = DeviceSharingService.TakeTypedSecret(result.RunId);
            if (typed != null && result.PasswordWorks)
                DeviceSharingService.SetPassword(account, typed);
            List<string> pending = PendingRuns();
            if (!string.IsNullOrEmpty(result.RunId) && pending.Remove(result.RunId))
            {
                bool createdWithGivenPassword = result.DeviceUserCreated && result.AccountCreatedWith == "given" && result.HandoverRead == "app-new";
                if (createdWithGivenPassword)
                {
                    string newPassword = DeviceSharingService.PeekPendingNewPassword();
                    if (newPassword != null)
                        DeviceSharingService.SetPassword(account, newPassword);
                }
                if (createdWithGivenPassword || pending.Count == 0)
                {
                    DeviceSharingService.ClearPendingNewPassword();
                    pending.Clear();
                }
                SavePendingRuns(pending);
            }
            settings[HandledRunKey] = result.RunId;
        }

        private void ShowSharePassword()
        {
            if (pwdDeviceShare == null)
                return; // the screen has not been built yet
            pwdDeviceShare.Password = DeviceSharingService.GetPassword((txtDriveUser.Text ?? string.Empty).Trim()) ?? string.Empty;
        }

        private static string DescribeSharingRun(LORVIDEX.Core.Ingest.ShareSetupResult result)
        {
            if (result == null)
                return "Sharing not set up from this app yet.";
            string oldAddress = LORVIDEX.Core.Ingest.DeviceSharing.AddressNoLongerHere(result, DeviceSharingService.CurrentIPv4Addresses());
            if (oldAddress != null)
                return "This PC's address " + oldAddress + " has changed since the last Set up sharing: device computers set up by it cannot save. Press Set up sharing, then set them up again.";
            int folders = result.DeviceShares.Count;
            int shared = result.DeviceShares.Count(s => LORVIDEX.Core.Ingest.DeviceSharing.IsSharedOutcome(s.Outcome));
            int tested = result.DeviceShares.Count(s => s.Test == "passed");
            string when = result.GeneratedAt.HasValue
                ? result.GeneratedAt.Value.ToLocalTime().ToString("M/d h:mm tt", CultureInfo.CurrentCulture)
                : "";
            string text = shared.ToString() + " of " + folders.ToString() + " device folders shared · " + tested.ToString() + " write-tested as " + result.DeviceAccount + " · " + when;
            if (!result.PasswordWorks)
                text += " · password for " + result.DeviceAccount + ": " + (string.IsNullOrEmpty(result.PasswordCheck) ? "not checked" : result.PasswordCheck);
            if (result.Failures > 0)
                text += " · " + result.Failures.ToString() + " problem(s), see the cards";
            if (result.OtherShares != null && result.OtherShares.Count > 0)
                text += " · this PC also shares " + string.Join(", ", result.OtherShares) + " (device setups here type the values in, nothing is stored)";
            return text;
        }

        private void LogSharingStarted(string route, string agentOutcome, int folders, bool forNewAccount)
        {
            App.LogTelemetry("DeviceSharingSetupStarted", null, new System.Collections.Generic.Dictionary<string, string>
            {
                { "route", route },
                { "agentOutcome", agentOutcome },
                { "deviceFolders", folders.ToString(CultureInfo.InvariantCulture) },
                { "passwordHandedOver", forNewAccount ? "new" : "known" }
            }, null);
        }

        private static void LogSharingResult(LORVIDEX.Core.Ingest.ShareSetupResult result, string route)
        {
            App.LogTelemetry("DeviceSharingSetupResult", null, new System.Collections.Generic.Dictionary<string, string>
            {
                { "route", route },
                { "runId", result.RunId ?? string.Empty },
                { "inboxRoot", result.InboxRoot ?? string.Empty },
                { "deviceAccount", result.DeviceAccount ?? string.Empty },
                { "deviceUserCreated", result.DeviceUserCreated.ToString() },
                { "accountCreatedWith", result.AccountCreatedWith ?? string.Empty },
                { "passwordCheck", result.PasswordCheck ?? string.Empty },
                { "handoverRead", result.HandoverRead ?? string.Empty },
                { "inboxShare", (result.InboxShareName ?? string.Empty) + "/" + (result.InboxShareOutcome ?? string.Empty) + "/" + (result.EndToEndTest ?? string.Empty) },
                { "deviceShares", string.Join(";", result.DeviceShares.Select(s => s.Folder + "=" + s.ShareName + "/" + s.Outcome + "/" + s.Test + (s.OpenToEveryone ? "/everyone" : "") + (string.IsNullOrEmpty(s.Problem) ? "" : "/" + s.Problem))) },
                { "failures", result.Failures.ToString(CultureInfo.InvariantCulture) },
                { "approvedBy", result.ApprovedBy ?? string.Empty },
                { "firewall", result.Firewall ?? string.Empty },
                { "signingRequired", result.SigningRequired.HasValue ? result.SigningRequired.Value.ToString() : "unknown" }
            }, null);
        }

        private void btnCopyDeviceShareUser_Click(object sender, RoutedEventArgs e)
        {
            CopyDeviceSignIn_Click(sender, e);
        }

        private async void btnCopyDeviceSharePassword_Click(object sender, RoutedEventArgs e)
        {
            string account = (txtDriveUser.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(pwdDeviceShare.Password))
            {
                await ShowMessage("No password saved on this PC", "No password is saved for " + account + " on this PC. Type it in Password, or press Set up sharing to make one.", this);
                return;
            }
            CopySharePassword_Click(sender, e);
        }

        private void btnShowDeviceSharePassword_Click(object sender, RoutedEventArgs e)
        {
            bool shown = pwdDeviceShare.PasswordRevealMode == PasswordRevealMode.Visible;
            pwdDeviceShare.PasswordRevealMode = shown ? PasswordRevealMode.Hidden : PasswordRevealMode.Visible;
            if (btnShowDeviceSharePassword.Content is FontIcon icon)
                icon.Glyph = shown ? "\uE7B3" : "\uED1A";
            ToolTipService.SetToolTip(btnShowDeviceSharePassword, shown ? "Show the password" : "Hide the password");
        }

        private void pwdDeviceShare_LostFocus(object sender, RoutedEventArgs e)
        {
            string account = (txtDriveUser.Text ?? string.Empty).Trim();
            string typed = pwdDeviceShare.Password;
            if (account.Length == 0 || string.IsNullOrEmpty(typed))
                return;
            if (!string.Equals(typed, DeviceSharingService.GetPassword(account), StringComparison.Ordinal))
            {
                DeviceSharingService.SetPassword(account, typed);
                ShowToast("Saved the password for " + account + " on this PC");
            }
        }

        /// <summary>Copies the one-line setup for this PC's shared inbox (the device computers paste it into PowerShell).</summary>
        private async void btnCopyDeviceOneLineSetup_Click(object sender, RoutedEventArgs e)
        {
            string account = (txtDriveUser.Text ?? string.Empty).Trim();
            string secret = pwdDeviceShare.Password;
            if (string.IsNullOrEmpty(secret))
            {
                await ShowMessage("No password to copy", "The one-line setup needs a network-sharing password, and this app could not find one " +
                    "on this PC. Type it in Password, or press Set up sharing first.", this);
                return;
            }
            LORVIDEX.Core.Ingest.ShareSetupResult result = DeviceSharingService.ReadResult();
            if (result == null || string.IsNullOrEmpty(result.InboxShareName) || account.Length == 0)
            {
                await ShowMessage("Sharing not set up yet", "Press Set up sharing first: the one-line setup names this PC's shared folder and its sign-in.", this);
                return;
            }
            string setup;
            try
            {
                setup = LORVIDEX.Core.Ingest.DeviceSharing.BuildOneLineSetup(
                    "\\\\" + ConfigService.GetComputerName() + "\\" + result.InboxShareName, account, secret, "U");
            }
            catch (ArgumentException ex)
            {
                await ShowMessage("No one-line setup", ex.Message, this);
                return;
            }
            DeviceSharingService.CopySecretText(setup);
            ShowToast("Copied the one-line setup for " + result.InboxShareName);
        }

        #endregion
    }
}
