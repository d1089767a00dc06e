/*
 * Click handlers for the configuration page cover two areas: a paged image list with a probe, and
 * an image database section with file picking, setup-file export, folder granting and row import.
 * Most handlers do little work themselves. They guard against re-entry, set hint text, then await
 * the page's async helpers. Shared state includes the page index, the selected window and
 * in-flight flags, which are set before awaiting and cleared in finally blocks. The handlers are
 * async void, so the ones with try blocks catch exceptions and turn them into on-screen text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using LORVIDEX.Core.ImageNet5;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// This re-runs the current page with refreshIndex true, which no other handler here does;
        /// the other list calls all pass false.
        /// </summary>
        private async void OnHeyexForceFreshListClick(object sender, RoutedEventArgs e)
        {
            await RunHeyexListAsync(mHeyexPageIndex, refreshIndex: true);
        }

        private async void OnHeyexRunProbeClick(object sender, RoutedEventArgs e)
        {
            await RunHeyexProbeAsync();
        }

        private async void OnHeyexPreviousPageClick(object sender, RoutedEventArgs e)
        {
            // Steps back one page from the stored index, so page 3 requests page 2, and reuses the
            // existing index.
            await RunHeyexListAsync(mHeyexPageIndex - 1, refreshIndex: false);
        }

        private async void OnHeyexRefreshListClick(object sender, RoutedEventArgs e)
        {
            // Refresh goes back to the first page, index 0, rather than reloading the current one.
            await RunHeyexListAsync(0, refreshIndex: false);
        }

        private async void OnHeyexWindowChanged(object sender, RoutedEventArgs e)
        {
            // All window buttons share this handler and carry their choice in Tag; any sender that
            // is not a Button is ignored.
            if (!(sender is Button button))
            {
                return;
            }

            mHeyexWindow = HeyexWindowFromTag(button.Tag as string);
            // Button states are updated before the await, so the new selection shows while the
            // list loads, and the list restarts at page 0 for the new window.
            ApplyHeyexWindowButtons();
            await RunHeyexListAsync(pageIndex: 0, refreshIndex: false);
        }

        private async void OnImageNet5BrowseMdfClick(object sender, RoutedEventArgs e)
        {
            // The flag stops a second picker from opening while the first is pending; the disabled
            // button backs it up on screen.
            if (mImageNet5BrowseInFlight)
            {
                return;
            }

            mImageNet5BrowseInFlight = true;
            btnImageNet5BrowseMdf.IsEnabled = false;
            try
            {
                FileOpenPicker picker = new FileOpenPicker();
                picker.SuggestedStartLocation = PickerLocationId.Desktop;
                picker.ViewMode = PickerViewMode.List;
                picker.FileTypeFilter.Add(".mdf");

                StorageFile file = await picker.PickSingleFileAsync();
                // A cancelled picker returns null and the handler leaves quietly; the finally
                // block still re-enables the button and clears the flag.
                if (file == null)
                {
                    return;
                }

                await ApplyImageNet5MdfPickAsync(file);
            }
            catch (Exception ex)
            {
                // Any failure from picking or applying the file is reported only by its exception
                // type name, and the user is steered to the server and database lists.
                txtImageNet5PickerHint.Text =
                    "The database file could not be used (" + ex.GetType().Name +
                    "). Pick the server and database from the lists instead.";
            }
            finally
            {
                btnImageNet5BrowseMdf.IsEnabled = true;
                mImageNet5BrowseInFlight = false;
            }
        }

        private async void OnImageNet5GetSetupFileClick(object sender, RoutedEventArgs e)
        {
            btnImageNet5GetSetupFile.IsEnabled = false;
            try
            {
                StorageFolder grantFolder = await GetSupportDownloadsFolderAsync();
                // Each bundled setup file is copied out of the app package into the support
                // folder, and ReplaceExisting overwrites an earlier copy with the same name.
                foreach (string name in ImageNet5SetupFiles)
                {
                    StorageFile bundled = await StorageFile.GetFileFromApplicationUriAsync(
                        new Uri("ms-appx:///Assets/SiteSupport/" + name));
                    await bundled.CopyAsync(grantFolder, name, NameCollisionOption.ReplaceExisting);
                }

                ShowImageNet5SetupHint(
                    "Saved CONNECT-ImageNet.cmd and Enable-ImageNetAccess.ps1 to " + grantFolder.Path +
                    " and opened that folder. IMAGEnet on this PC: double-click CONNECT-ImageNet.cmd " +
                    "there and say Yes when Windows asks. IMAGEnet on another PC: copy both files to " +
                    "that PC and run it there. It ends with a setup code: paste it above.",
                    problem: false);
                // The folder opens only after every copy and the hint have succeeded; a failed
                // copy jumps to the catch and its fallback text instead.
                await Launcher.LaunchFolderAsync(grantFolder);
            }
            catch (Exception ex)
            {
                ShowImageNet5SetupHint(
                    "Could not save the setup file (" + ex.GetType().Name +
                    "). Download both into one folder instead: " +
                    "https://downloads.example/lorvidex/pilot/latest/support/CONNECT-ImageNet.cmd" + " and " +
                    "https://downloads.example/lorvidex/pilot/latest/support/Enable-ImageNetAccess.ps1",
                    problem: true);
            }
            finally
            {
                // Only the disabled button guards against repeat clicks here; unlike the browse
                // handler, there is no in-flight flag.
                btnImageNet5GetSetupFile.IsEnabled = true;
            }
        }

        private async void OnImageNet5RetryClick(object sender, RoutedEventArgs e)
        {
            await RunImageNet5DiscoveryAsync(userInitiated: true);
        }

        private async void OnImageNet5GrantFolderClick(object sender, RoutedEventArgs e)
        {
            // The button sits on the denied row, whose DataContext is that root's view model.
            if (!(sender is Button button) || !(button.DataContext is ImageNet5RootRowVm row) ||
                string.IsNullOrWhiteSpace(row.DeclaredLocation) || mImageNet5GrantActive)
            {
                return;
            }

            // The shared flag blocks a second grant from any row until this one finishes, and the
            // clicked button is disabled as well.
            mImageNet5GrantActive = true;
            button.IsEnabled = false;
            bool failed = false;
            try
            {
                if (row.IsParent)
                {
                    // A parent row asks for the folder above its children; with ChildCount 4 the
                    // text reads "these 4 folders".
                    txtImageNet5Health.Text =
                        "Pick the folder that holds these " + row.ChildCount.ToString(CultureInfo.CurrentCulture) +
                        " folders (for example " + ImageNet5RootGrouping.SuggestShareExample(row.DeclaredLocation) + ").";
                }

                if (ImageNet5PathFitsHere(row.DeclaredLocation))
                {
                    // Clipboard errors are swallowed so the folder request still goes ahead; in
                    // that case the earlier hint text stays.
                    try
                    {
                        DataPackage package = new DataPackage();
                        package.SetText(row.DeclaredLocation);
                        Clipboard.SetContent(package);
                        // For a parent row, the clipboard hint is appended after a space to the
                        // text set above; otherwise it replaces the health text.
                        txtImageNet5Health.Text = (row.IsParent ? txtImageNet5Health.Text + " " : string.Empty) +
                                                  row.DeclaredLocation +
                                                  " is on the clipboard: in the window that opens, press Ctrl+V in the Folder box, then Select Folder.";
                    }
                    catch
                    {
                    }
                }
                else if (!row.IsParent)
                {
                    // A path that does not fit this PC and is not a parent gets share advice in
                    // place of the clipboard copy.
                    txtImageNet5Health.Text =
                        "If IMAGEnet is on another PC, pick that PC's share of " + row.DeclaredLocation +
                        " (for example " + ImageNet5RootGrouping.SuggestShareExample(row.DeclaredLocation) + ").";
                }

                // If the grant returns null, no success text is written and whatever hint was set
                // earlier stays on screen.
                StorageFolder folder = await InUiSection(
                    "ConfigPage.ImageNet.GrantFolder",
                    () => EnsureStorageFolderAtPathAsync(
                        row.DeclaredLocation));
                if (folder != null)
                {
                    txtImageNet5Health.Text = "Folder granted for " + row.UsageLabel +
                                              (row.IsParent ? " (" + row.ChildCount.ToString(CultureInfo.CurrentCulture) + " folders)" : string.Empty) +
                                              ": " + folder.Path + ".";
                }
            }
            catch (Exception ex)
            {
                failed = true;
                // Access-denied errors get their own message; every other exception gets the
                // generic one.
                txtImageNet5Health.Text = IsAccessDenied(ex)
                    ? "No permission to read that folder. Grant the IMAGEnet folder again."
                    : "That folder could not be opened. Grant the IMAGEnet folder again.";
            }
            finally
            {
                button.IsEnabled = true;
                mImageNet5GrantActive = false;
            }

            // The probe runs after finally, so the button and flag are already reset; when the
            // grant failed it is skipped so the error text is not overwritten.
            if (!failed)
            {
                await RunImageNet5ProbeAsync(userInitiated: false);
                RefreshImageNet5Ui();
            }
        }

        private async void OnImageNet5ImportRowClick(object sender, RoutedEventArgs e)
        {
            if (mImageNet5ImportInFlight)
            {
                // Only one import runs at a time; this row is not queued, and the user only sees
                // the message.
                txtImageNet5ImportStatus.Text = "An import is already running; this row can go next.";
                return;
            }

            FrameworkElement element = sender as FrameworkElement;
            ImageNet5ImageRowVm row = element?.DataContext as ImageNet5ImageRowVm;
            // Rows with no item, or not marked importable, are ignored without any message.
            if (row == null || row.Item == null || !row.CanImport)
            {
                return;
            }

            // A one-row list lets a single click reuse the batch import path.
            await ImportImageNet5RowsAsync(new List<ImageNet5ImageRowVm> { row });
        }
    }
}
