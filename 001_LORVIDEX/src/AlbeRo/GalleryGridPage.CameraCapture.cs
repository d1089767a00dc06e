/*
 * Keeps the gallery page's thumbnail grid in sync with the image list, takes gallery and
 * package-file drag-and-drop, and drives the camera from the settings flyout, the shooting-mode
 * radios, the FA timer and the snap buttons. The page state shared across these members is mImgs,
 * mSelectedImgs and the app settings "pictureslibrary" and "tokendownloadsfolder"; the FA minute
 * and second counters live on the CameraMgr singleton, and most calls reach the camera through
 * CameraMgr.Instance and its shootingManager. Opening the flyout runs CameraMgr's OpenSession
 * before the combos are filled from its lists. A snap first resolves the save folder and then
 * calls SnapPhoto with the path held in settings. An FA run does the same folder step, then
 * StartFATimer_Click, then SnapPhoto, while FATimer_Tick advances the counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Networking.BackgroundTransfer;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;
using AlbeRo.Classes;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Storage.AccessCache;
using Windows.UI.Input;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Inserts one image into the grouped thumbnail list without disturbing the order of the
        /// existing groups. The grouping mode comes from the groups already present, so a list
        /// built by modality stays by modality and a list built by date stays by date.
        /// </summary>
        private static void AddImgToThumbnailGroups(List<GalleryThumbnailGroup> groups, Img img)
        {
            // Nothing is added for null arguments, FA marker images, or an image already present
            // in any group, so calling this twice for the same image has no effect.
            if (groups == null || img == null || img.IsFAMarker || groups.Any(g => g.Contains(img))) return;

            // A string key on the first group selects modality grouping; any other key, and also
            // an empty list, selects grouping by the localized capture date.
            var descendingByIndex = groups.Count > 0 && groups[0].Key is string;
            // A null modality name becomes the empty string, so all images without a modality
            // share one group. The date branch is boxed to object so both branches yield the same
            // type.
            var key = descendingByIndex ? img.ModalityName ?? string.Empty : (object)img.GetCaptureDateLocalized();
            // Equals is the static object overload, so boxed dates and strings compare by value
            // rather than by reference.
            var withSameKey = groups.FirstOrDefault(g => Equals(g.Key, key));
            if (withSameKey != null)
            {
                withSameKey.Add(img);
                return;
            }

            var newGroup = new GalleryThumbnailGroup(key, new[] { img });
            // For string keys the new group goes before the first key that sorts higher by ordinal
            // comparison, which keeps the keys ascending: with "CT" and "US", a new "MR" lands at
            // index 1. For date keys it goes before the first older date, which keeps the newest
            // dates first: with the 10th and the 8th, a new 9th lands at index 1. Groups whose key
            // is not a DateTime are skipped in the date search.
            var insertIndex = descendingByIndex
                ? groups.FindIndex(g => string.Compare(g.Key as string, (string)key, StringComparison.Ordinal) > 0)
                : groups.FindIndex(g => g.Key is DateTime && (DateTime)g.Key < (DateTime)key);
            // FindIndex returns -1 when no group should follow the new one, so the group is
            // appended at the end.
            if (insertIndex < 0)
                groups.Add(newGroup);
            else
                groups.Insert(insertIndex, newGroup);
        }

        /// <summary>
        /// Selects the given image in the thumbnail grid and brings it into view; an empty grid is
        /// left untouched.
        /// </summary>
        private void AddAndScrollToThumbnail(Img img)
        {
            if (GalleryThumbnailGridView.Items.Count <= 0) return;
            GalleryThumbnailGridView.SelectedItems.Add(img);
            // UpdateLayout runs before ScrollIntoView so the grid has measured its items and can
            // scroll to the newly selected one.
            GalleryThumbnailGridView.UpdateLayout();
            GalleryThumbnailGridView.ScrollIntoView(img);
        }

        /// <summary>
        /// Shows the thumbnail overlay and hides the status bar buttons. The visibility, layout and
        /// button steps run even when the grid is already attached, and the grid is added to
        /// gridParent only once.
        /// </summary>
        private void OpenGridThumbnails()
        {
            GalleryThumbnailGrid.Visibility = Visibility.Visible;
            ApplyThumbnailOverlayLayout();
            UpdateStatusBarButtons(false);
            if (gridParent.Children.Contains(GalleryThumbnailGrid)) return;
            // Any exception from adding the grid to gridParent is swallowed, which leaves the
            // overlay unattached.
            try
            {
                gridParent.Children.Add(GalleryThumbnailGrid);
            }
            catch
            { }
        }
        /// <summary>
        /// Detaches the thumbnail grid from gridParent and restores the status bar buttons. Its
        /// Visibility is left as it was, so OpenGridThumbnails sets it again when reattaching.
        /// </summary>
        private void CloseGridThumbnails()
        {
            try
            {
                if (gridParent.Children.Contains(GalleryThumbnailGrid))
                    gridParent.Children.Remove(GalleryThumbnailGrid);
            }
            catch
            { }
            UpdateStatusBarButtons(true);
        }
        /// <summary>
        /// Forces the grid to rebuild by reassigning the same source through RefreshThumbnailsCVS,
        /// while keeping the current selection.
        /// </summary>
        private void UpdateSelectedThumbnails()
        {
            var source = ThumbnailsCVS.Source;
            RefreshThumbnailsCVS(source);
        }

        /// <summary>
        /// Rebinds the CollectionViewSource to the given source and re-selects the previously
        /// selected images by Id. Clearing mSelectedImgs first means the restored selection is
        /// built fresh from the items in mImgs.
        /// </summary>
        private void RefreshThumbnailsCVS(object source)
        {
            // Capture selected image ids only; avoid restoring into detached CollectionViewSource item containers.
            var selectedImageIds = new List<Guid>();
            if (mSelectedImgs.Count > 0)
            {
                foreach (var img in mSelectedImgs)
                    selectedImageIds.Add(img.Id);
            }

            mSelectedImgs.Clear();

            try
            {
                // Detach from GridView first so existing UI containers are not recycled into disposed items.
                ThumbnailsCVS.Source = null;
                ThumbnailsCVS.Source = source;
            }
            catch (Exception e)
            {
                Utils.WriteErrorLogAsync("ManageImgsPage", e.Message, "Thumbnails failed to load. Saving or transferring an image from new page broke something.");
            }

            // Restore the selection by image id.
            if (selectedImageIds.Count > 0)
            {
                // Each Id is looked up again in mImgs. An Id that is no longer there is skipped,
                // and a duplicate Id makes SingleOrDefault throw, which the catch turns into a
                // skip as well.
                foreach (var imgId in selectedImageIds)
                {
                    Img img = null;
                    try
                    {
                        img = mImgs.Where(i => i.Id == imgId).SingleOrDefault();
                    }
                    catch { }

                    // Each image is inserted at position 0, so the restored selection ends up in
                    // the reverse of the captured order.
                    if (img != null)
                        GalleryThumbnailGridView.SelectedItems.Insert(0, img);
                }
            }
        }
        /// <summary>
        /// Puts the dragged image's position in mImgs into the package as text under "imgIndex".
        /// Only the first dragged item is recorded, and the value is "-1" when that item is not
        /// found in mImgs.
        /// </summary>
        private void GalleryThumbnailGridView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
        {
            e.Data.SetData("imgIndex", mImgs.IndexOf(e.Items[0] as Img).ToString());
        }
        private void GalleryGridView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
        {
            e.Data.SetData("imgIndex", mImgs.IndexOf(e.Items[0] as Img).ToString());
        }


        /// <summary>
        /// Accepts a move for any drag that carries data, with no check on its format.
        /// </summary>
        private void GalleryGridView_DragOver(object sender, DragEventArgs e)
        {
            if (e?.Data != null)
            {
                e.AcceptedOperation = DataPackageOperation.Move;
            }
        }

        /// <summary>
        /// Accepts a move over a gallery image and shows that image's drag overlay. Senders that
        /// TryResolveGalleryInteractionContext cannot resolve are ignored.
        /// </summary>
        private void GalleryImg_DragOver(object sender, DragEventArgs e)
        {
            if (!TryResolveGalleryInteractionContext(sender, out var element, out var scroller, out var image, out var img))
                return;

            e.AcceptedOperation = DataPackageOperation.Move;

            // The overlay is looked up from the resolved element, scroller and image, and may be
            // absent, hence the null check.
            var dragOverlay = FindGalleryDragOverlay(element, scroller, image);
            if (dragOverlay != null)
                dragOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the same overlay that GalleryImg_DragOver showed, once the drag leaves the image.
        /// </summary>
        private void GalleryImg_DragLeave(object sender, DragEventArgs e)
        {
            if (!TryResolveGalleryInteractionContext(sender, out var element, out var scroller, out var image, out var img))
                return;

            var dragOverlay = FindGalleryDragOverlay(element, scroller, image);
            if (dragOverlay != null)
                dragOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Every status-bar drop target hands file drops to the same loader and ignores drops that
        /// carry no storage items. The whole DataView is passed on, so the loader reads the files
        /// itself.
        /// </summary>
        private async void StatusBarGrid_Drop(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                await LoadIAPackageFilesAndShowImgsSetAsync(e.DataView);
            }
        }
        /// <summary>
        /// Same path as StatusBarGrid_Drop, for the status-bar drop zone canvas.
        /// </summary>
        private async void canvasStatusBarDropZone_Drop(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                await LoadIAPackageFilesAndShowImgsSetAsync(e.DataView);
            }
        }
        /// <summary>
        /// Same path as StatusBarGrid_Drop, for the live tower canvas.
        /// </summary>
        private async void canvasLiveTower_Drop(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                await LoadIAPackageFilesAndShowImgsSetAsync(e.DataView);
            }
        }

        /// <summary>
        /// Same path as StatusBarGrid_Drop, for the status-bar button stack.
        /// </summary>
        private async void stackStatusBarButtons_Drop(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                await LoadIAPackageFilesAndShowImgsSetAsync(e.DataView);
            }
        }

        /// <summary>
        /// When a drag carries an "externalFilepath" entry, removes the first selected image from
        /// the list, deletes its file and its ".fb2" companion, and selects a neighbour.
        /// </summary>
        private async Task RemoveSelectedImgByDrag(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains("externalFilepath"))
            {
                var filepath = (await e.DataView.GetDataAsync("externalFilepath")) as string;
                // The index of the first selected image is read before the selection is cleared,
                // because the clear would otherwise lose which image is being removed.
                var index = mImgs.IndexOf(mSelectedImgs[0]);

                // The list is only changed when the file exists, so a path that is missing on disk
                // leaves the gallery as it was.
                if (File.Exists(filepath))
                {
                    mSelectedImgs.Clear();
                    mImgs.RemoveAt(index);
                    UpdateImageCount();
                    File.Delete(filepath);
                    // The companion file shares the image's path with its extension swapped to
                    // ".fb2", for example "a.jpg" becomes "a.fb2", and it is deleted only if
                    // present.
                    filepath = System.IO.Path.ChangeExtension(filepath, ".fb2");
                    if (File.Exists(filepath))
                        File.Delete(filepath);

                    // After removal the next image takes the removed slot. If the last image was
                    // removed, the index steps back one: with 5 images, removing index 4 leaves 4
                    // and selects index 3. Removing the only image leaves -1, and nothing is
                    // selected.
                    if (index == mImgs.Count) index--;
                    if (index >= 0)
                        mSelectedImgs.Add(mImgs[index]);
                    UpdateThumbnails();
                }
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Shows the stored overlay preference when the toggle loads.
        /// </summary>
        private void toggleShowPhotosFullScreen_Loaded(object sender, RoutedEventArgs e)
        {
            toggleShowPhotosFullScreen.IsOn = App.aShowShotOverlay;
        }

        /// <summary>
        /// Keeps App.aShowShotOverlay and the "showshotoverlay" setting equal to the toggle state.
        /// The setting is stored as the text "True" or "False".
        /// </summary>
        private void toggleShowPhotosFullScreen_Toggled(object sender, RoutedEventArgs e)
        {
            App.aShowShotOverlay = toggleShowPhotosFullScreen.IsOn;
            mAppSettings.Values["showshotoverlay"] = App.aShowShotOverlay.ToString();
        }

        /// <summary>
        /// Keeps App.aRotatePhotos and the "rotatephotos" setting equal to the toggle, stored as
        /// "True" or "False" in the same way.
        /// </summary>
        private void toggleRotatePhotos_Toggled(object sender, RoutedEventArgs e)
        {
            App.aRotatePhotos = toggleRotatePhotos.IsOn;
            mAppSettings.Values["rotatephotos"] = App.aRotatePhotos.ToString();
        }

        private void toggleRotatePhotos_Loaded(object sender, RoutedEventArgs e)
        {
            toggleRotatePhotos.IsOn = App.aRotatePhotos;
        }

        /// <summary>
        /// Refreshes the camera session and the flyout's combos each time the flyout opens. The
        /// combos are only reset after OpenSession completes, so they show the lists that
        /// OpenSession refilled.
        /// </summary>
        private async void flyoutCameraSettings_Opened(object sender, object e)
        {
            await AlbeRo.Classes.CameraMgr.Instance.OpenSession();
            // OpenSession refills the camera's lists, which raise no change notice: hand the combos the new ones
            comboCameras.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.Cameras?.ToList();
            comboCameras.SelectedIndex = AlbeRo.Classes.CameraMgr.Instance.CamerasSelectedIndex;
            comboISO.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.ISOList?.ToList();
            comboTv.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.TvList?.ToList();
            comboPictureStyle.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.PictureStyleList?.ToList();
            // Picks the last picture style. With an empty list this is -1, which clears the
            // selection.
            comboPictureStyle.SelectedIndex = comboPictureStyle.Items.Count - 1;
            comboOneTimeSnapOrSnaps.SelectedIndex = 0;
            comboISO.SelectedItem = 0;
            comboTv.SelectedItem = 0;
            comboExposureCompensation.SelectedItem = 0;
            comboWhiteBalance.SelectedItem = 0;

            // The live view area is shown when not shooting via Bluetooth, or when live view is
            // running.
            if (!ShootViaBT || AlbeRo.Classes.CameraMgr.Instance.shootingManager.liveViewService.LiveViewStatus != LiveViewStatus.Stopped)
                gridLiveView.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// When the flyout closes outside FA mode, the FA timer UI is torn down. In FA mode with no
        /// running timer, the large start button and the timer stack are put back into the page,
        /// each only if it is missing.
        /// </summary>
        private void flyoutCameraSettings_Closed(object sender, object e)
        {
            // ShowFATimer(false) acts only while the timer stack is attached, so this is harmless
            // when no FA UI is present.
            if (AlbeRo.Classes.CameraMgr.Instance.ShootingMode != AlbeRo.Classes.CameraMgr.ShootingModes.FA)
            {
                ShowFATimer(false);
            }
            else if (AlbeRo.Classes.CameraMgr.Instance.ShootingMode == AlbeRo.Classes.CameraMgr.ShootingModes.FA)
            {
                if (mFATimer == null || !mFATimer.IsEnabled)
                {
                    if (!MainViewPortGrid.Children.Contains(btnLargeStartFA))
                    {
                        btnLargeStartFA.Visibility = Visibility.Visible;
                        MainViewPortGrid.Children.Add(btnLargeStartFA);
                    }

                    if (!StatusBarGrid.Children.Contains(stackStatusBarFATimer))
                    {
                        StatusBarGrid.Children.Add(stackStatusBarFATimer);
                    }
                }
            }

            // The camera status text is cleared on every close, whatever the mode.
            AlbeRo.Classes.CameraMgr.Instance.StatusText = "";
        }

        /// <summary>
        /// With exactly one camera listed, it is selected as CameraMgr's current index.
        /// </summary>
        private void comboCameras_Loaded(object sender, RoutedEventArgs e)
        {
            if (comboCameras.Items.Count == 1)
                comboCameras.SelectedIndex = AlbeRo.Classes.CameraMgr.Instance.CamerasSelectedIndex;
        }
        /// <summary>
        /// Checks that a camera is listed and selected, asks the user to confirm charge and Ctrl
        /// mode, then opens a session for the chosen camera. Each guard dialog returns after it is
        /// dismissed.
        /// </summary>
        private async void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            ContentDialogResult result;

            if (comboCameras.Items.Count == 0)
            {
                var noCamerasDialog = new ContentDialog
                {
                    Title = "No cameras available",
                    Content = "Please check if camera is connected.",
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.Content.XamlRoot
                };
                result = await noCamerasDialog.ShowAsync();
                return;
            }
            if (comboCameras.SelectedItem == null)
            {
                var noCameraSelectedDialog = new ContentDialog
                {
                    Title = "No camera selected",
                    Content = "Please select camera from list.",
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.Content.XamlRoot
                };
                result = await noCameraSelectedDialog.ShowAsync();
                return;
            }

            var connectDialog = new ContentDialog
            {
                Title = "Connect to camera",
                Content = "Please ensure camera's battery is charged more than 50% and camera is set to Ctrl mode before connecting.",
                PrimaryButtonText = "CONNECT",
                CloseButtonText = "CANCEL",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            result = await connectDialog.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                try
                {
                    // The selected item is passed on as its description string; an item that is
                    // not a string becomes null.
                    var camDescription = comboCameras.SelectedItem as string;
                    await OpenSession(camDescription);
                }
                catch (Exception ex)
                {
                    // A failed connection is only written to the debug output, so the user sees no
                    // dialog for it.
                    System.Diagnostics.Debug.WriteLine($"Error connecting to camera: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Makes sure a save folder is known and then snaps a photo into the path held in the
        /// "pictureslibrary" setting.
        /// </summary>
        private async void btnSnapPhoto_Click(object sender, RoutedEventArgs e)
        {
            ContentDialogResult result;

            // With no folder token yet, the Pictures library is registered for future access and
            // written to settings before the user is asked. Cancelling stops the snap, but the
            // settings are already stored.
            if (tokenDownloadsFolder == null)
            {
                StorageFolder file = KnownFolders.PicturesLibrary;

                Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                string futureAccessToken = Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                mAppSettings.Values["pictureslibrary"] = file.Path;
                mAppSettings.Values["tokendownloadsfolder"] = futureAccessToken;

                var replacePicturesFolderDialog = new ContentDialog
                {
                    Title = "Set location for snapped photos?",
                    Content = "Would you like to set your Pictures Library folder as the location for your camera snapped photos?",
                    PrimaryButtonText = "YES",
                    CloseButtonText = "CANCEL",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.Content.XamlRoot
                };

                result = await replacePicturesFolderDialog.ShowAsync();

                if (result != ContentDialogResult.Primary)
                {
                    return;
                }
            }
            else
            {
                // With a token, its folder is looked up again. A lookup that throws leaves file
                // null and is handled like a missing folder.
                StorageFolder file = null;

                try
                {
                    file = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(tokenDownloadsFolder);
                }
                catch (Exception ex)
                {

                }

                if (file == null)
                {
                    var replaceNullDownloadsFolderDialog = new ContentDialog
                    {
                        Title = "Set location for snapped photos?",
                        Content = "Would you like to set your Pictures Library folder as the location for your camera snapped photos?",
                        PrimaryButtonText = "YES",
                        CloseButtonText = "CANCEL",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = this.Content.XamlRoot
                    };

                    result = await replaceNullDownloadsFolderDialog.ShowAsync();

                    if (result != ContentDialogResult.Primary)
                    {
                        return;
                    }

                    ContentDialogResult question = ContentDialogResult.None;

                    // The user picks a folder repeatedly until one is chosen. Cancelling the
                    // follow-up dialog returns without snapping.
                    while (file == null && question != ContentDialogResult.Secondary)
                    {
                        var picker = new Windows.Storage.Pickers.FolderPicker();

                        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;

                        picker.FileTypeFilter.Add(".iax");

                        file = await picker.PickSingleFolderAsync();

                        if (file == null)
                        {
                            //choose existing / create new
                            var chooseExistingFolderDialog = new ContentDialog
                            {
                                Title = "Location not set",
                                Content = "No location selected.  Please choose an existing or create a new location for your camera's snapped photos.",
                                PrimaryButtonText = "CHOOSE",
                                CloseButtonText = "CANCEL",
                                DefaultButton = ContentDialogButton.Primary,
                                XamlRoot = this.Content.XamlRoot
                            };

                            question = await chooseExistingFolderDialog.ShowAsync();

                            if (question != ContentDialogResult.Primary)
                            {
                                return;
                            }

                            continue;
                        }

                        // The picked folder's path and a new access token replace the stored
                        // settings.
                        Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                        string futureAccessToken = Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                        mAppSettings.Values["pictureslibrary"] = file.Path;
                        mAppSettings.Values["tokendownloadsfolder"] = futureAccessToken;
                    }

                    if (file == null)
                        return;
                }
            }

            // The save path always comes from the setting, so when the token resolves, the path
            // stored earlier is the one used.
            var lImageSavePath = mAppSettings.Values["pictureslibrary"].ToString();

            await SnapPhoto(lImageSavePath);
        }
        /// <summary>
        /// Opens the advanced camera settings and hides their button. Collapsing them again does
        /// not bring the button back.
        /// </summary>
        private void btnAdvCameraSettings_Click(object sender, RoutedEventArgs e)
        {
            if (gridAdvCameraSettings.Visibility == Visibility.Collapsed)
            {
                gridAdvCameraSettings.Visibility = Visibility.Visible;
                btnAdvCameraSettings.Visibility = Visibility.Collapsed;
            }
            else
            {
                gridAdvCameraSettings.Visibility = Visibility.Collapsed;
            }
        }

        private void sliderISO_Loaded(object sender, RoutedEventArgs e)
        {

        }
        private void sliderISO_ValueChanged(object sender, Windows.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
        }

        /// <summary>
        /// Sends the chosen shutter value to the camera. A null selection, which occurs when the
        /// selection is cleared, sends nothing.
        /// </summary>
        private async void comboTv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboTv.SelectedItem == null) return;
            await TvSelected(comboTv.SelectedItem.ToString());
        }

        /// <summary>
        /// Sends the chosen ISO value in the same way as comboTv_SelectionChanged.
        /// </summary>
        private async void comboISO_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboISO.SelectedItem == null) return;
            await ISOSelected(comboISO.SelectedItem.ToString());
        }

        /// <summary>
        /// Switches the snap-count combo between bracket counts and one-time snap counts to match
        /// the picture style, then sends supported styles to the camera.
        /// </summary>
        private async void comboPictureStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {     
            if (comboPictureStyle.SelectedItem == null) return;

            // This assignment records whether "Bracket" is selected in ExpandBracketisChecked, and
            // that value also picks the branch.
            if (ExpandBracketisChecked = (comboPictureStyle.SelectedItem.ToString() == "Bracket"))
            {
                if (!mGridPictureStyleContent.Children.Contains(btnPictureStyleEdit))
                    mGridPictureStyleContent.Children.Add(btnPictureStyleEdit);
                // Bracket mode shows the edit button and lists CameraMgr.SnapCounts labelled by
                // SnapCountsDisplayed. Every other style lists OneTimeSnaps and removes the edit
                // button.
                comboOneTimeSnapOrSnaps.DataContext = AlbeRo.Classes.CameraMgr.Instance;
                comboOneTimeSnapOrSnaps.DisplayMemberPath = "SnapCountsDisplayed";
                comboOneTimeSnapOrSnaps.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.SnapCounts;
            }
            else
            {
                comboOneTimeSnapOrSnaps.DataContext = AlbeRo.Classes.CameraMgr.Instance;
                comboOneTimeSnapOrSnaps.DisplayMemberPath = "OneTimeSnaps";
                comboOneTimeSnapOrSnaps.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.OneTimeSnaps;
                if (mGridPictureStyleContent.Children.Contains(btnPictureStyleEdit))
                    mGridPictureStyleContent.Children.Remove(btnPictureStyleEdit);
            }
            // The first count is reselected after every list change, because SnapPhoto reads the
            // count from this combo's selected text.
            comboOneTimeSnapOrSnaps.SelectedIndex = 0;
            
            // Only these five style names are sent to the camera; any other selection changes the
            // combos only. Failures from SetPictureStyle are swallowed.
            if (comboPictureStyle.SelectedItem.ToString() == "Bracket" ||
                comboPictureStyle.SelectedItem.ToString() == "Standard" ||
                comboPictureStyle.SelectedItem.ToString() == "High ISO" ||
                comboPictureStyle.SelectedItem.ToString() == "High Contrast" ||
                comboPictureStyle.SelectedItem.ToString() == "High Temperature")
            {
                try
                {
                    await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetPictureStyle(comboPictureStyle.SelectedItem.ToString());
                }
                catch (Exception ex)
                {

                }
            }
        }
        /// <summary>
        /// Shows the stored X crop in pixels, or "0" when none is stored.
        /// </summary>
        private void txtPixelsToCropX_Loaded(object sender, RoutedEventArgs e)
        {
            if (mAppSettings.Values.ContainsKey("pixelstocropx"))
            {
                txtPixelsToCropX.Text = mAppSettings.Values["pixelstocropx"].ToString();
            }
            else
            {
                txtPixelsToCropX.Text = "0";
            }
        }
        /// <summary>
        /// Shows the stored Y crop in pixels, or "0" when none is stored.
        /// </summary>
        private void txtPixelsToCropY_Loaded(object sender, RoutedEventArgs e)
        {
            if (mAppSettings.Values.ContainsKey("pixelstocropy"))
            {
                txtPixelsToCropY.Text = mAppSettings.Values["pixelstocropy"].ToString();
            }
            else
            {
                txtPixelsToCropY.Text = "0";
            }
        }

        /// <summary>
        /// Each edit re-sends the camera's crop settings through SetZfSettings; no values are
        /// passed from this handler.
        /// </summary>
        private async void txtPixelsToCropX_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtPixelsToCropX.Text != null)
                await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetZfSettings();
        }

        private async void txtPixelsToCropY_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtPixelsToCropY.Text != null)
                await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetZfSettings();
        }

        /// <summary>
        /// Selects the Color tab, a maximum of 10, the FA cycle list and Color mode, then sends two
        /// camera calls. The status text and MaxShootingMode are set before the awaited calls, so
        /// they change even if a call fails.
        /// </summary>
        private async void radioShootingModesColor_Checked(object sender, RoutedEventArgs e)
        {
            SetShootingModeTab(0);
            MaxShootingMode = 10;
            comboIsFACycleFree.DataContext = AlbeRo.Classes.CameraMgr.Instance;
            comboIsFACycleFree.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.FACycleModes;
            AlbeRo.Classes.CameraMgr.Instance.ShootingMode = AlbeRo.Classes.CameraMgr.ShootingModes.Color;
            StatusTimeBarText = "Color autofocus selected. 10 bits/pixel, acquires 1 pixel per one step.";
            // Color mode sends SetAFMethod(1) and SetTop10bit(1); the FA and RedFree handlers send
            // SetSimpleAFMode and SetTop10bit(0) instead.
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetAFMethod(1);
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetTop10bit(1);
        }

        /// <summary>
        /// Selects the FA tab, a maximum of 7, the FA cycle list and FA mode, with simple AF mode
        /// set to "false".
        /// </summary>
        private async void radioShootingModesFA_Checked(object sender, RoutedEventArgs e)
        {
            SetShootingModeTab(1);
            MaxShootingMode = 7;
            comboIsFACycleFree.DataContext = AlbeRo.Classes.CameraMgr.Instance;
            comboIsFACycleFree.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.FACycleModes;
            AlbeRo.Classes.CameraMgr.Instance.ShootingMode = AlbeRo.Classes.CameraMgr.ShootingModes.FA;
            StatusTimeBarText = "FA selected, 7 bits/pixel format.";
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetSimpleAFMode("false");
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetTop10bit(0);
        }

        /// <summary>
        /// Selects the RedFree tab, a maximum of 16, the RedFree cycle list and RedFree mode, with
        /// simple AF mode set to "true".
        /// </summary>
        private async void radioShootingModesRedFree_Checked(object sender, RoutedEventArgs e)
        {
            SetShootingModeTab(2);
            MaxShootingMode = 16;
            comboIsFACycleFree.DataContext = AlbeRo.Classes.CameraMgr.Instance;
            comboIsFACycleFree.ItemsSource = AlbeRo.Classes.CameraMgr.Instance.RedFreeCycleModes;
            AlbeRo.Classes.CameraMgr.Instance.ShootingMode = AlbeRo.Classes.CameraMgr.ShootingModes.RedFree;
            StatusTimeBarText = $"{AlbeRo.Classes.CameraMgr.ShootingModes.RedFree} selected. 16 bits/pixel format.";
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetSimpleAFMode("true");
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SetTop10bit(0);
        }

        /// <summary>
        /// The large start button runs StartFA directly and does not change the timer button's
        /// label.
        /// </summary>
        private async void btnLargeStartFA_Click(object sender, RoutedEventArgs e)
        {
            await StartFA();
        }

        /// <summary>
        /// The button's label holds the run state: "START FA" starts a run and "STOP FA" stops it.
        /// </summary>
        private async void btnStartFATimer_Click(object sender, RoutedEventArgs e)
        {
            if (btnStartFATimer.Label == "START FA")
            {
                btnStartFATimer.Label = "STOP FA";
                ShowFATimer(true);
                await StartFA();
                // If both totals are still zero after StartFA returns, the run counts as not
                // started, and the label and timer UI revert.
                if (AlbeRo.Classes.CameraMgr.Instance.FAMinutesTotal == 0 && AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal == 0)
                {
                    btnStartFATimer.Label = "START FA";
                    ShowFATimer(false);
                }
            }
            else
            {
                // Stopping halts the timer and zeroes the totals. FATimerLap then clears the
                // interval values and text.
                btnStartFATimer.Label = "START FA";
                mFATimer?.Stop();
                AlbeRo.Classes.CameraMgr.Instance.FAMinutesTotal = 0;
                AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal = 0;
                FATimerLap();
            }
        }

        private void btnStopFATimer_Click(object sender, RoutedEventArgs e)
        {
            ShowFATimer(false);
        }

        /// <summary>
        /// Prepares or tears down the FA timer UI according to whether the timer stack is attached.
        /// true acts only when the stack is absent; false acts only when it is present.
        /// </summary>
        private void ShowFATimer(bool isEnabled)
        {
            // Enabling closes the thumbnail overlay and blanks the four timer fields. It does not
            // attach the timer stack itself.
            if (isEnabled == true && !StatusBarGrid.Children.Contains(stackStatusBarFATimer))
            {
                CloseGridThumbnails();
                txtFAMinutesTotal.Text = "";
                txtFASecondsTotal.Text = "";
                txtFAMinutesInterval.Text = "";
                txtFASecondsInterval.Text = "";
                btnStartFATimer.Label = "START FA";
            }
            else if (isEnabled == false && StatusBarGrid.Children.Contains(stackStatusBarFATimer))
            {
                // Disabling stops the timer, zeroes all four counters and sets the shooting mode
                // to None, then removes the timer stack and the large start button.
                if (mFATimer != null)
                {
                    mFATimer.Stop();
                }
                AlbeRo.Classes.CameraMgr.Instance.FAMinutesTotal = 0;
                AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal = 0;
                AlbeRo.Classes.CameraMgr.Instance.FAMinutesInterval = 0;
                AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval = 0;
                AlbeRo.Classes.CameraMgr.Instance.ShootingMode = AlbeRo.Classes.CameraMgr.ShootingModes.None;
                StatusBarGrid.Children.Remove(stackStatusBarFATimer);
                if (MainViewPortGrid.Children.Contains(btnLargeStartFA))
                {
                    MainViewPortGrid.Children.Remove(btnLargeStartFA);
                    btnLargeStartFA.Visibility = Visibility.Collapsed;
                }
                
            }
        }

        /// <summary>
        /// Each tick adds one second to both the total and the interval counters and rolls 60
        /// seconds over into one minute. For example 2:59 becomes 3:00, displayed as "3" and " :
        /// 00".
        /// </summary>
        private void FATimer_Tick(object sender, object e)
        {
            AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal += 1;
            AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval += 1;
            if (AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal == 60)
            {
                AlbeRo.Classes.CameraMgr.Instance.FAMinutesTotal += 1;
                AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal = 0;
            }
            if (AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval == 60)
            {
                AlbeRo.Classes.CameraMgr.Instance.FAMinutesInterval += 1;
                AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval = 0;
            }

            var secondsTotal = AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal.ToString();
            var minutesTotal = AlbeRo.Classes.CameraMgr.Instance.FAMinutesTotal.ToString();
            var secondsInterval = AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval.ToString();
            var minutesInterval = AlbeRo.Classes.CameraMgr.Instance.FAMinutesInterval.ToString();

            // Only seconds are padded to two digits, for example 7 becomes "07"; minutes are shown
            // unpadded.
            if (AlbeRo.Classes.CameraMgr.Instance.FASecondsTotal < 10)
            {
                secondsTotal = "0" + secondsTotal;
            }
            if (AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval < 10)
            {
                secondsInterval = "0" + secondsInterval;
            }

            txtFAMinutesTotal.Text = minutesTotal;
            txtFASecondsTotal.Text = " : " + secondsTotal;
            txtFAMinutesInterval.Text = minutesInterval;
            txtFASecondsInterval.Text = " : " + secondsInterval;
        }

        /// <summary>
        /// Starts a new interval: the interval counters and their text are cleared while the total
        /// keeps running.
        /// </summary>
        private void FATimerLap()
        {  
            AlbeRo.Classes.CameraMgr.Instance.FASecondsInterval = 0;
            AlbeRo.Classes.CameraMgr.Instance.FAMinutesInterval = 0;

            txtFASecondsInterval.Text = "";
            txtFAMinutesInterval.Text = "";
        }
        /// <summary>
        /// Resolves the save folder the same way btnSnapPhoto_Click does, then starts the FA timer
        /// and snaps. The stop button stays disabled during this, and every early return enables it
        /// again.
        /// </summary>
        private async Task StartFA()
        {
            ContentDialogResult result = ContentDialogResult.None;

            btnStopFATimer.IsEnabled = false;

            // With no token, the Pictures library is registered and stored before the dialog, so a
            // cancel keeps those settings.
            if (tokenDownloadsFolder == null)
            {
                StorageFolder file = KnownFolders.PicturesLibrary;

                StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                string futureAccessToken = StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                mAppSettings.Values["pictureslibrary"] = file.Path;
                mAppSettings.Values["tokendownloadsfolder"] = futureAccessToken;

                var setPicturesFolderDialog = new ContentDialog
                {
                    Title = "Set location for snapped photos?",
                    Content = "Would you like to set your Pictures Library folder as the location for your camera snapped photos?",
                    PrimaryButtonText = "YES",
                    CloseButtonText = "CANCEL",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.Content.XamlRoot
                };

                result = await setPicturesFolderDialog.ShowAsync();

                if (result != ContentDialogResult.Primary)
                {
                    btnStopFATimer.IsEnabled = true;
                    return;
                }
            }
            else
            {
                StorageFolder file = null;

                // A token whose folder can no longer be resolved leaves file null and leads to the
                // re-pick dialogs.
                try
                {
                    file = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(tokenDownloadsFolder);
                }
                catch (Exception ex)
                {

                }

                if (file == null)
                {
                    var repathDownloadsFolderDialog = new ContentDialog
                    {
                        Title = "Set location for snapped photos?",
                        Content = "Would you like to set your Pictures Library folder as the location for your camera snapped photos?",
                        PrimaryButtonText = "YES",
                        CloseButtonText = "CANCEL",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = this.Content.XamlRoot
                    };

                    result = await repathDownloadsFolderDialog.ShowAsync();

                    if (result != ContentDialogResult.Primary)
                    {
                        btnStopFATimer.IsEnabled = true;
                        return;
                    }

                    ContentDialogResult question = ContentDialogResult.None;

                    // The loop repeats the picker until a folder is chosen. Cancelling the
                    // follow-up dialog enables the stop button and returns.
                    while (file == null && question != ContentDialogResult.Secondary)
                    {
                        var picker = new Windows.Storage.Pickers.FolderPicker();

                        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;

                        picker.FileTypeFilter.Add(".iax");

                        file = await picker.PickSingleFolderAsync();

                        if (file == null)
                        {
                            var replaceExistingFolderDialog = new ContentDialog
                            {
                                Title = "Location not set",
                                Content = "No location selected.  Please choose an existing or create a new location for your camera's snapped photos.",
                                PrimaryButtonText = "CHOOSE",
                                CloseButtonText = "CANCEL",
                                DefaultButton = ContentDialogButton.Primary,
                                XamlRoot = this.Content.XamlRoot
                            };

                            question = await replaceExistingFolderDialog.ShowAsync();

                            if (question != ContentDialogResult.Primary)
                            {
                                btnStopFATimer.IsEnabled = true;
                                return;
                            }

                            continue;
                        }

                        StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                        string futureAccessToken = StorageApplicationPermissions.FutureAccessList.Add(file, file.Name);

                        mAppSettings.Values["pictureslibrary"] = file.Path;
                        mAppSettings.Values["tokendownloadsfolder"] = futureAccessToken;
                    }

                    if (file == null)
                    {
                        btnStopFATimer.IsEnabled = true;
                        return;
                    }
                }
            }

            // On success the stop button is left disabled and the path is read from the
            // "pictureslibrary" setting.
            var lImageSavePath = mAppSettings.Values["pictureslibrary"].ToString();

            // The timer is started before the snap, so the FA clock is already running while
            // SnapPhoto waits for the camera.
            await StartFATimer_Click(null, null);
            await SnapPhoto(lImageSavePath);
        }

        /// <summary>
        /// Opens a camera session through CameraMgr with the page's Bluetooth shooting manager,
        /// then sets ShowCamera and the connection text from the resulting session state.
        /// </summary>
        private async Task OpenSession(string camDescription)
        {
            try
            {
                await AlbeRo.Classes.CameraMgr.Instance.OpenSession(camDescription, bluetoothShootingManager);
                var camSessionIsOpen = AlbeRo.Classes.CameraMgr.Instance.CameraSessionIsOpen;
                // A session that did not open hides the camera UI. Bindings.Update refreshes the
                // page's compiled bindings, and errors from it are ignored.
                if (camSessionIsOpen == false)
                {
                    ShowCamera = false;
                    try
                    {
                        this.Bindings.Update();
                    }
                    catch { }
                }
                else
                {
                    ShowCamera = true;
                    // The message depends only on shootingViaBluetooth; both variants say that
                    // photos go to remote storage via WiFi.
                    if (AlbeRo.Classes.CameraMgr.Instance.shootingManager.shootingViaBluetooth)
                        ShootViaBTText = "Camera is connected via Bluetooth.  Photos snapped will go to remote storage via WiFi.";
                    else
                        ShootViaBTText = "Camera is connected via WiFi.  Photos snapped will go to remote storage via WiFi.";
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Hides the camera UI, stops live view and clears the Bluetooth state before CameraMgr
        /// closes the session, so live view is stopped while the session is still open.
        /// </summary>
        private async Task CloseSession()
        {
            ShowCamera = false;

            AlbeRo.Classes.CameraMgr.Instance.LiveViewOn = false;
            await AlbeRo.Classes.CameraMgr.Instance.shootingManager.liveViewService.StopLiveViewAsync();
            ShootViaBT = false;
            AlbeRo.Classes.CameraMgr.Instance.shootingManager.shootingViaBluetooth = false;
            ShootViaBTText = "Please connect camera via WiFi hotspot.";

            await AlbeRo.Classes.CameraMgr.Instance.CloseSession();
        }
        /// <summary>
        /// Takes one to five photos into the given folder with the selected picture style and
        /// reports the outcome in the status text. ShootingInProgress is true only while the camera
        /// call runs.
        /// </summary>
        private async Task SnapPhoto(string imageSaveDirectory)
        {
            StatusTimeBarText = "";

            try
            {
                // A missing picture style returns before PhotoLoaded is cleared, so the last photo
                // stays loaded.
                if (comboPictureStyle.SelectedItem == null)
                {
                    StatusTimeBarText = "Please select a Shooting Mode.";
                    return;
                }

                // PhotoLoaded is cleared before shooting, so it is only non-null again after a
                // successful capture.
                AlbeRo.Classes.CameraMgr.Instance.PhotoLoaded = null;

                var snapCount = 1;
                // The count is parsed from the snap combo's selected text, for example "3" gives
                // 3. A null selection throws and the outer catch shows "Camera error".
                switch (comboOneTimeSnapOrSnaps.SelectedItem.ToString())
                {
                    case "1":
                        snapCount = 1;
                        break;
                    case "2":
                        snapCount = 2;
                        break;
                    case "3":
                        snapCount = 3;
                        break;
                    case "4":
                        snapCount = 4;
                        break;
                    case "5":
                        snapCount = 5;
                        break;
                    // Any text other than "1" to "5" returns without shooting, and
                    // ShootingInProgress is never set.
                    default:
                        return;
                }

                AlbeRo.Classes.CameraMgr.Instance.ShootingInProgress = true;

                try
                {
                    StatusTimeBarText = $"Waiting...";

                    var tokenResponse =
                        await AlbeRo.Classes.CameraMgr.Instance.TakePhoto(comboPictureStyle.SelectedItem.ToString(),
                        snapCount, imageSaveDirectory);
                    // A non-null response counts as success. The first image in mImgs then gets
                    // its thumbnail reloaded, scaled to 218, and its localized capture date read.
                    if (tokenResponse != null)
                    {
                        if (mImgs.Count > 0)
                        {
                            await mImgs[0].DataAccess.LoadThumbAsync();
                            mImgs[0].DataAccess.GetScaledBitmapToFit(218);
                            mImgs[0].GetCaptureDateLocalized();
                        }
                        AlbeRo.Classes.CameraMgr.Instance.PhotoLoaded = tokenResponse;
                        StatusTimeBarText = $"Image snapped and saved.";
                    }
                    else
                    {
                        // In FA mode an empty result calls FutureAccessTabHideMode and writes its
                        // message to StatusBarText rather than StatusTimeBarText.
                        if (AlbeRo.Classes.CameraMgr.Instance.ShootingMode == AlbeRo.Classes.CameraMgr.ShootingModes.FA)
                        {
                            await FutureAccessTabHideMode();
                            StatusBarText = "The camera send no image to save. Check camera memory card, maybe lack memory.";
                        }
                        else StatusTimeBarText = "No photos captured.";

                    }

                }
                catch (Exception ex)
                {
                    // Capture errors are logged and shown as "Camera error"; the finally block
                    // then clears ShootingInProgress in every case.
                    await Utils.WriteErrorLogAsync("Shooting", ex.Message, "Photo capture failed");
                    StatusTimeBarText = "Camera error";
                }
                finally
                {
                    AlbeRo.Classes.CameraMgr.Instance.ShootingInProgress = false;
                }

            }
            catch (Exception ex)
            {
                StatusTimeBarText = "Camera error";
            }
        }

        /// <summary>
        /// Applies the shutter value on CameraMgr, then syncs it through the shooting manager. The
        /// status text moves from "Setting parameters..." to "Camera is ready", or shows the
        /// exception message.
        /// </summary>
        private async Task TvSelected(string tv)
        {
            try
            {
                StatusTimeBarText = $"Setting parameters...";
                await AlbeRo.Classes.CameraMgr.Instance.SelectTv(tv);
                await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SyncTv();
                StatusTimeBarText = $"Camera is ready";
            }
            catch (Exception ex)
            {
                StatusTimeBarText = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Same sequence as TvSelected, for ISO: SelectISO followed by SyncISO, with the same
        /// status texts.
        /// </summary>
        private async Task ISOSelected(string iso)
        {
            try
            {
                StatusTimeBarText = $"Setting parameters...";
                await AlbeRo.Classes.CameraMgr.Instance.SelectISO(iso);
                await AlbeRo.Classes.CameraMgr.Instance.shootingManager.SyncISO();
                StatusTimeBarText = $"Camera is ready";
            }
            catch (Exception ex)
            {
                StatusTimeBarText = $"Error: {ex.Message}";
            }
        }
    }
}
