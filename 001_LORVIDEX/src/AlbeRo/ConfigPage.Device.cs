/*
 * Handlers for the configuration page: collecting a support bundle, setting up sharing for each
 * device, copying values to the clipboard and writing a DICOM listener script. Device-card
 * handlers find their device through DeviceOf(sender). The shared sign-in comes from txtDriveUser.
 * Work is passed to service singletons or static helpers, and several calls go through InUiSection
 * with a dotted section name. Results are reported in different places: a status text block,
 * toasts, dialogs or the device's SetupNote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using LORVIDEX.Core.Ingest;
using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        private async void btnCollectSupportBundle_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button before the first await stops a second click from starting an
            // overlapping collection. The finally block undoes this and the spinner on every exit
            // path, including the early return on cancel.
            btnCollectSupportBundle.IsEnabled = false;
            progressSupportBundle.IsActive = true;
            progressSupportBundle.Visibility = Visibility.Visible;
            txtSupportBundleStatus.Text = "Choose Save in Desktop to begin collection.";

            try
            {
                var picker = new FileSavePicker();
                picker.SuggestedStartLocation = PickerLocationId.Desktop;
                picker.SuggestedFileName = SupportBundleService.Instance.CreateSuggestedFileName();
                picker.FileTypeChoices.Add("Zip archive", new List<string> { ".zip" });

                // A null result means the picker was dismissed. The return below still runs the
                // finally block, so the page resets.
                StorageFile destination = await picker.PickSaveFileAsync();
                if (destination == null)
                {
                    txtSupportBundleStatus.Text = "Support bundle collection canceled; no file was written.";
                    return;
                }

                // Progress<T> built on the UI thread posts each report back to that thread, so the
                // service can report from background work and the text block is still updated
                // safely.
                var progress = new Progress<string>(message =>
                {
                    txtSupportBundleStatus.Text = message;
                });

                string summary = await InUiSection<string>(
                    "ConfigPage.Support.Bundle",
                    () => SupportBundleService.Instance.CollectAsync(destination, progress));

                // The same text, the chosen path plus the summary the service returned, is used
                // for both the status line and the toast.
                string status = "Support bundle saved: " + destination.Path + " (" + summary + ")";
                txtSupportBundleStatus.Text = status;
                ShowSupportBundleToast(status);
            }
            catch (Exception ex)
            {
                // Failures from the picker, the collection or the toast all end here. Only the
                // exception message is shown.
                txtSupportBundleStatus.Text = "Support bundle failed: " + ex.Message;
            }
            finally
            {
                progressSupportBundle.IsActive = false;
                progressSupportBundle.Visibility = Visibility.Collapsed;
                btnCollectSupportBundle.IsEnabled = true;
            }
        }

        private async void CopyDeviceOneLineSetup_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when no device can be resolved from the clicked control.
            Device device = DeviceOf(sender);
            if (device == null)
            {
                return;
            }

            DeviceSetupTarget target = await DeviceSetupTargetAsync(device);
            if (target == null)
            {
                return;
            }

            string share = target.SharePath;
            string signIn = (txtDriveUser.Text ?? string.Empty).Trim();
            // Problems at this stage go to the device card's SetupNote rather than a toast, so the
            // hint appears next to the device it concerns.
            if (signIn.Length == 0)
            {
                device.SetupNote = "No device sign-in yet: press Set up sharing at the top first.";
                return;
            }

            // The password is looked up by sign-in name through the service; a null or empty
            // result stops the handler before anything is built.
            string password = DeviceSharingService.GetPassword(signIn);
            if (string.IsNullOrEmpty(password))
            {
                device.SetupNote = "The password for " + signIn + " is not known on this PC: type it in Password at the top.";
                return;
            }

            // If normalization gives null, the drive letter falls back to U.
            string driveLetter = DeviceShareSetupScript.NormalizeDriveLetter(device.DriveLetter) ?? "U";
            string setup;
            try
            {
                // An ArgumentException from the builder puts its message on the card. Nothing is
                // copied or recorded in that case.
                setup = DeviceSharing.BuildOneLineSetup(share, signIn, password, driveLetter);
            }
            catch (ArgumentException ex)
            {
                device.SetupNote = ex.Message;
                return;
            }

            // The order is: copy the setup, tell the user, record the share handed out under
            // device.Id, then write instructions. The note stamps the current time, such as "3:05
            // PM", so a test file dated after it proves the paste ran. target.Note is appended
            // after a space when present.
            DeviceSharingService.CopySecretText(setup);
            ShowToast("Copied the one-line setup for the " + device.Name + " computer");
            DeviceSharingService.SetHandedOutPath(device.Id, share);
            device.SetupNote = "Copied. On the " + device.Name +
                " computer, paste it into PowerShell (not as administrator) and press Enter. Done when this card shows a test file from that computer dated after " +
                DateTime.Now.ToString("h:mm tt", CultureInfo.CurrentCulture) +
                " (the refresh button above the cards reads it again)." +
                (target.Note == null ? string.Empty : " " + target.Note);

            // Telemetry records the device, share, drive letter and sign-in, but not the password
            // or the setup text that contains it.
            var properties = new Dictionary<string, string>();
            properties.Add("device", device.Name ?? string.Empty);
            properties.Add("share", share);
            properties.Add("driveLetter", driveLetter);
            properties.Add("signIn", signIn);
            App.LogTelemetry("DeviceOneLineSetupCopied", null, properties, null);
        }

        private async void CopySharePassword_Click(object sender, RoutedEventArgs e)
        {
            // Reads the page's password box directly, not the service lookup used by the one-line
            // setup.
            string password = pwdDeviceShare.Password;
            if (string.IsNullOrEmpty(password))
            {
                ShowToast("No password is known on this PC for " + (txtDriveUser.Text ?? string.Empty).Trim());
                return;
            }

            DeviceSharingService.CopySecretText(password);
            ShowToast("Copied the password for " + (txtDriveUser.Text ?? string.Empty).Trim());

            // Only when the button's content is a FontIcon, the glyph is swapped for 1.5 seconds
            // as confirmation and then the original glyph is restored.
            if ((sender as Button)?.Content is FontIcon icon)
            {
                string originalGlyph = icon.Glyph;
                icon.Glyph = "\uE73E";
                await Task.Delay(1500);
                icon.Glyph = originalGlyph;
            }
        }

        private async void CopyDeviceSignIn_Click(object sender, RoutedEventArgs e)
        {
            await CopyWithFlashAsync(sender, (txtDriveUser.Text ?? string.Empty).Trim(), "the device sign-in");
        }

        private async void CopyDeviceImportFolder_Click(object sender, RoutedEventArgs e)
        {
            // DeviceOf can return null here, so a null value is passed on to CopyWithFlashAsync.
            await CopyWithFlashAsync(sender, DeviceOf(sender)?.ImportFolderPath, "the folder path");
        }

        private async void CopyDeviceShare_Click(object sender, RoutedEventArgs e)
        {
            await CopyWithFlashAsync(sender, DeviceOf(sender)?.SharedLocalPath, "the network share");
        }

        private async void CreateDeviceFoldersButton_Click(object sender, RoutedEventArgs e)
        {
            // The folders are created first, then the folder list is reloaded and sharing is
            // refreshed, so the cards show the new folders.
            await InUiSection("ConfigPage.Folders.CreateDeviceFolders", () => ConfigService.SetInboxSubFolders());
            await LoadImportFoldersAsync();
            await RefreshDeviceSharingAsync();
        }

        private async void btnCreateDicomScript_Click(object sender, RoutedEventArgs e)
        {
            // Declared outside the try so the second try block can use it.
            StorageFolder outputDir = null;
            try
            {
                outputDir = await InUiSection<StorageFolder>(
                    "ConfigPage.Dicom.ToolsFolder",
                    () => ConfigService.GetToolsFolder());
            }
            catch (DirectoryNotFoundException)
            {
                await Utils.ShowSimpleDialogAsync("Unified Folder not set", "Failed to create script. Please set the Unified Folder");
                return;
            }
            catch (Exception ex)
            {
                await Utils.ShowSimpleDialogAsync("Tools folder not available", "Failed to create script");
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), ex.Message, "Failed to create Dicom Script");
                return;
            }

            try
            {
                // Kept in its own try, so a failure writing the script shows the exception message
                // in a dialog and is not logged.
                StorageFile script = await InUiSection<StorageFile>(
                    "ConfigPage.Dicom.WriteScript",
                    () => ConfigService.CreateDicomListenerScript(outputDir));
                await Utils.ShowSimpleDialogAsync(
                    "Saved " + script.Path + ".\n\nDouble-click it on this PC and approve the admin prompt. It lets programs on this PC (IMAGEnet, Optopol, an Optos Advance server) send DICOM to DradeZa, now and after every restart. Safe to run again.",
                    "Let programs on this PC send DICOM");
            }
            catch (Exception ex)
            {
                await Utils.ShowSimpleDialogAsync(ex.Message, "Failed to create script");
            }
        }

        private async void btnRestartDicomServer_Click(object sender, RoutedEventArgs e)
        {
            // All restart work and dialogs are left to RestartDicomServerWithDialog.
            await RestartDicomServerWithDialog();
        }
    }
}
