using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Display;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.Storage;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Core.Preview;
using Windows.UI.Popups;
using Windows.UI.Input.Preview.Injection;
using AlbeRo.Classes;
using Windows.Storage.Streams;
using Windows.System.Power;
using Windows.Devices.Power;
using Windows.UI.Xaml.Input;
using Microsoft.WindowsAzure.MobileServices;
using System.Net.Sockets;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Devices;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Clicks do nothing while mImageNet5ImportInFlight is set. An empty selection only writes
        /// a hint to the status text and never reaches ImportImageNet5RowsAsync.
        /// </summary>
        private async void btnImageNet5ImportSelected_Click(object sender, RoutedEventArgs e)
        {
            if (mImageNet5ImportInFlight)
                return;
            List<ImageNet5ImageRowVm> selected = ImageNet5SelectedRows();
            if (selected.Count == 0)
            {
                txtImageNet5ImportStatus.Text = "Tick at least one row that is on disk.";
                return;
            }
            await ImportImageNet5RowsAsync(selected);
        }

        private async void btnImageNet5SibRefresh_Click(object sender, RoutedEventArgs e)
        {
            await FillImageNet5DatabaseListAsync(true);
        }

        /// <summary>
        /// Both paging buttons work out their target from mImageNet5BrowsePageIndex. With index 3,
        /// this button asks RunImageNet5ListAsync for page 2 and the next handler asks for page 4.
        /// </summary>
        private async void btnImageNet5PrevPage_Click(object sender, RoutedEventArgs e)
        {
            await RunImageNet5ListAsync(mImageNet5BrowsePageIndex - 1);
        }

        private async void btnImageNet5NextPage_Click(object sender, RoutedEventArgs e)
        {
            await RunImageNet5ListAsync(mImageNet5BrowsePageIndex + 1);
        }

        /// <summary>
        /// The flag and the disabled sender button together keep a second picker from opening on a
        /// repeat click. The finally block restores both, whether the pick succeeds, is cancelled
        /// or throws.
        /// </summary>
        private async void btnImageNet5OctArchiveFolder_Click(object sender, RoutedEventArgs e)
        {
            if (mImageNet5OctArchivePickerActive)
                return;
            mImageNet5OctArchivePickerActive = true;
            Button pickerButton = sender as Button;
            if (pickerButton != null)
                pickerButton.IsEnabled = false;
            bool accessDenied = false;
            try
            {
                txtImageNet5Health.Text =
                    "Pick the Maestro's archive folder: the one that holds Folder_0001, Folder_0002 ... (on the Maestro PC usually E:\\Archive).";
                StorageFolder picked =
                    await InUiSection("ConfigPage.ImageNet.OctArchiveFolder",
                        () => ConfigService.SetImageNet5OctArchiveFolderAsync());
                if (picked != null)
                {
                    // The chosen path goes into the App-wide field and is also persisted in local
                    // settings under "imagenet5octarchivefolder".
                    App.aImageNet5OctArchiveFolder = picked.Path;
                    mAppSettings.Values["imagenet5octarchivefolder"] = picked.Path;
                    // Counts direct subfolders whose names start with "Folder_", ignoring case. If
                    // enumeration fails the count becomes -1, which shows the same message as 0
                    // but keeps the folder setting.
                    int foldersFound = 0;
                    try
                    {
                        foreach (StorageFolder child in await picked.GetFoldersAsync())
                            if (child.Name.StartsWith("Folder_", StringComparison.OrdinalIgnoreCase)) foldersFound++;
                    }
                    catch { foldersFound = -1; /* couldn't enumerate: still set, just don't claim a count */ }
                    txtImageNet5Health.Text = foldersFound > 0
                        ? $"OCT archive folder set: {picked.Path} ({foldersFound} Folder_NNNN folders). The OCT catch-up restarts on the next pass and brings the archived scans in."
                        : $"OCT archive folder set: {picked.Path}. No Folder_0001-style folders inside: if the archived scans are elsewhere, pick that folder instead.";
                    // The catch-up restart is requested only when a folder was actually picked; a
                    // cancelled picker skips it.
                    ImageNet5ConnectorService.Instance.RequestOctCatchUpRestart();
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the attempt as failed, not only a permission error.
                // IsAccessDenied only chooses which message is shown.
                accessDenied = true;
                txtImageNet5Health.Text = IsAccessDenied(ex)
                    ? "No permission to read that folder. Pick the OCT archive folder again."
                    : "That folder could not be opened. Pick the OCT archive folder again.";
            }
            finally
            {
                if (pickerButton != null)
                    pickerButton.IsEnabled = true;
                mImageNet5OctArchivePickerActive = false;
            }
            // The archive row is refreshed on every path, including a cancelled pick. Only a
            // failed pick skips the probe and the UI refresh.
            UpdateImageNet5OctArchiveRow(null);
            if (accessDenied)
                return;
            await RunImageNet5ProbeAsync(false);
            RefreshImageNet5Ui();
        }

        /// <summary>
        /// While mImageNet5SettingsHydrating is set, toggle changes are ignored, so setting the
        /// switch from code does not apply a lane change. The bool argument is true for the photos
        /// lane and false for the OCT lane.
        /// </summary>
        private async void toggleImageNet5Photos_Toggled(object sender, RoutedEventArgs e)
        {
            if (mImageNet5SettingsHydrating)
                return;
            await ApplyImageNet5LaneToggleAsync(toggleImageNet5Photos, true, "ConfigPage.ImageNet5PhotosToggle");
        }

        private async void toggleImageNet5Oct_Toggled(object sender, RoutedEventArgs e)
        {
            if (mImageNet5SettingsHydrating)
                return;
            await ApplyImageNet5LaneToggleAsync(toggleImageNet5Oct, false, "ConfigPage.ImageNet5OctToggle");
        }

        private async void btnImageNet5ViewEye_Click(object sender, RoutedEventArgs e)
        {
            // The row comes from the clicked element's DataContext. Nothing happens unless the row
            // has an Item with a CloudPatientId value. This button passes the row's CloudImageId,
            // while the cloud-copy button passes null for the image.
            if (sender is FrameworkElement fe && fe.DataContext is ImageNet5ImageRowVm row
                && row.Item != null && row.Item.CloudPatientId is Guid patientId)
                await OpenImageNet5CloudPatientAsync(patientId, row.Item.CloudImageId);
        }

        private async void btnImageNet5ViewCloudCopy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ImageNet5ImageRowVm row
                && row.Item != null && row.Item.CloudPatientId is Guid patientId)
                await OpenImageNet5CloudPatientAsync(patientId, null);
        }

        private async void btnImageNet5ActivityRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshImageNet5ActivityAsync();
        }

        private async void btnImageNet5Browse_Click(object sender, RoutedEventArgs e)
        {
            await RunImageNet5ListAsync(0);
        }

        /// <summary>
        /// Only Enter is acted on. It is marked handled before the await so the key is not
        /// processed further.
        /// </summary>
        private async void txtImageNet5SetupCode_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter)
                return;
            e.Handled = true;
            await UseImageNet5SetupCodeIfPresent();
        }

        private async void txtImageNet5SetupCode_OnPaste(object sender, TextControlPasteEventArgs e)
        {
            // TextBox connect code: raw clipboard text on the UI thread.
            // Whitespace is stripped as it lands.
            DataPackageView content;
            try
            {
                // If reading the clipboard throws, the handler returns with e.Handled still false,
                // so the TextBox's default paste runs.
                content = Clipboard.GetContent();
            }
            catch
            {
                return;
            }
            // Clipboard content without text is also left to the default paste.
            if (content == null || !content.Contains(StandardDataFormats.Text))
                return;
            // Handled must be set before the first await; once the handler yields, the event has
            // already returned to the control and the default paste would run too.
            e.Handled = true;
            try
            {
                // A null text result is treated as an empty string, which clears the box.
                string pasted = await content.GetTextAsync() ?? string.Empty;
                StringBuilder normalized = new StringBuilder();
                // Every whitespace character is dropped, including tabs and line breaks. For
                // example, "AB 12\r\n34" becomes "AB1234".
                foreach (char c in pasted)
                {
                    if (!char.IsWhiteSpace(c))
                        normalized.Append(c);
                }
                // The cleaned text replaces the whole box rather than being inserted at the caret.
                // The caret is then placed after the last character.
                txtImageNet5SetupCode.Text = normalized.ToString();
                txtImageNet5SetupCode.SelectionStart = txtImageNet5SetupCode.Text.Length;
            }
            catch
            {
                // Paste customization must never break the box
            }
        }
    }
}
