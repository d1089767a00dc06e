using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Common;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        #region Navigation

        Type mSendingPage;

        private async void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            var loadStateSw = Stopwatch.StartNew();
            ResetOctThumbnailWarmupVisit();

            // Any time app navigates to this page, run gallery closing code
            CloseGridThumbnails();

            if (mFATimer != null) { if (mFATimer.IsEnabled) { mFATimer.Stop(); } }

            if (MainViewPortGrid.Children.Contains(btnLargeStartFA)) { MainViewPortGrid.Children.Remove(btnLargeStartFA); btnLargeStartFA.Visibility = Visibility.Visible; }
            if (StatusBarGrid.Children.Contains(stackStatusBarFATimer)) { StatusBarGrid.Children.Remove(stackStatusBarFATimer); stackStatusBarFATimer.Visibility = Visibility.Visible; }

            txtActionBarUsername.Text = App.aAuth0User.Profile["name"].ToString();
            ToolTipService.SetToolTip(txtActionBarUsername, txtActionBarUsername.Text);

            var bounds = Windows.UI.Xaml.Window.Current.Bounds;
            if (bounds.Height > bounds.Width) { ToggleActionBarCompactMode(true); }
            else { ToggleActionBarCompactMode(false); }

            // Initialize StatusMark
            StatusMark.AttachTo(canvasLiveTower);

            // Set miscellaneous properties
            App.aCurrentView = typeof(GalleryGridPage);
            mAppSettings.Values["currentview"] = typeof(GalleryGridPage).ToString();

            // Handle navigation parameters
            ParamsDTO ops = null;
            if (e.NavigationParameter != null && e.NavigationParameter.GetType() == typeof(ParamsDTO))
            {
                ops = (ParamsDTO)e.NavigationParameter;
            }
            _ = ops;

            // Set sending page
            mSendingPage = ops?.SendingPage;

            if (mSendingPage == typeof(SaveImgsPage))
            {
                // Remove SaveImgsPage from nav stack
                Frame.BackStack.Remove(Frame.BackStack.LastOrDefault());
            }

            // Hydrate DataContext=Patient0 by fetching from storage if ID is passed via nav op. Else assume transient DataContext is set
            if (ops != null && ops.PatientId != Guid.Empty)
            {
                DataContext = await StorageMgr.Instance.GetPatient(ops.PatientId, true);

                // Retrieve and load imgs for patient
                // Show statuses ASAP
                progressRingMain.Visibility = Visibility.Visible; progressRingMain.IsActive = true;

                // Load patient memory
                await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadImgsAsync, new DataStoreMethodArgs { PatientId = ops.PatientId });
                mImgs = StorageMgr.Instance.Imgs;

                if (mImgs == null) // Failed to load patient data from memory
                {
                    Utils.ShowOKDialogAsync("Sorry! Failed to load images for this patient.", "Error accessing data");
                    StorageMgr.Instance.CurrentPatient = null;
                    GlobalHandlers.GlobalNavToPage(Frame, typeof(SelectPatientPage));
                    return;
                }

                // Show saved status message
                string msgSaved = $"Loading {mImgs.Count} saved images...";
                savedStatusMsg.Visibility = Visibility.Visible;
                savedStatusMsg.Text = msgSaved;

                // Hydrate unsaved image HQ bitmap previews
                await StorageMgr.Instance.HydrateUnsavedImgs();

                // Load dirty images from memory
                dirtyImgs = StorageMgr.Instance.Imgs.Where(i => i.IsDirty == true && !i.ignored && i.IsSaving == false).ToList();

                _ = LoadThumbnailsAsync();

                // Fade out statusMsg
                savedStatusMsg.Visibility = Visibility.Collapsed;
            }
            mSelectedImgs = StorageMgr.Instance.SelectedImgs;

            // Hydrate new .Imgs bitmap previews while loading gallery grid
            string msgUnsaved = $"Displaying {dirtyImgs.Count} new unsaved images...";
            unsavedStatusMsg.Visibility = Visibility.Visible;
            unsavedStatusMsg.Text = msgUnsaved;
            DisplayDirtyImgs();

            // Remove unsaved status message
            unsavedStatusMsg.Visibility = Visibility.Collapsed;

            {
                // Turn off loading progress ring
                progressRingMain.Visibility = Visibility.Collapsed; progressRingMain.IsActive = false;

                ThumbnailsCVS.Source = mImgs
                    .GroupBy(img => img.GetCaptureDateLocalized())
                    .OrderByDescending(g => g.Key) // stable
                    .Select(g => new GalleryThumbnailGroup(g.Key, g)) // stable
                    .ToList();

                GalleryGridView.ItemsSource = mSelectedImgs;

                // GalleryGridView Image Capture Collection Changed Handler/Callback
                mImgs_CollectionChanged = (object s, NotifyCollectionChangedEventArgs args) =>
                {
                    if (args.Action == NotifyCollectionChangedAction.Add)
                    {
                        // Cache old image source
                        object originalSource = ThumbnailsCVS.Source;

                        // Add new image to thumbnail groups
                        if (args.NewStartingIndex >= 0 && args.NewStartingIndex < mImgs.Count)
                        {
                            AddImgToThumbnailGroups(originalSource as List<GalleryThumbnailGroup>, mImgs[args.NewStartingIndex]);
                        }

                        // Cache selected img Ids
                        var selImgIds = new List<Guid>();
                        if (mSelectedImgs.Count > 0)
                        {
                            foreach (var img in mSelectedImgs)
                            {
                                selImgIds.Add(img.Id);
                            }
                        }
                        mSelectedImgs.Clear(); // Clear selected images to reset item selected status

                        // Refresh new image source by setting to null then setting back to ThumbnailsCVS.Source
                        try
                        {
                            ThumbnailsCVS.Source = null; // MUST SET TO NULL. CollectionChanged event won't fire unless collection object REFERENCE changes
                            ThumbnailsCVS.Source = originalSource;
                        }
                        catch (Exception ex)
                        {
                            Utils.WriteErrorLogAsync(nameof(ManageImgsPage), ex.Message, "Thumbnails failed to load. Saving or transferring an image from new page broke something.");
                        }

                        // ReAdd previous selected images
                        if (selImgIds.Count > 0)
                        {
                            foreach (var imgId in selImgIds)
                            {
                                Img newSelImg = null;
                                try
                                {
                                    newSelImg = mImgs.Where(i => i.Id == imgId).SingleOrDefault();
                                }
                                catch { }

                                if (newSelImg != null)
                                {
                                    GalleryThumbnailGridView.SelectedItems.Insert(0, newSelImg);
                                }
                            }
                        }

                        Img addedImage = mImgs[args.NewStartingIndex];

                        // Add and scroll to selected image
                        if (addedImage.IsFAMarker == false)
                        {
                            AddAndScrollToThumbnail(addedImage);

                            // Reset timer if it's active
                            FATimerLap();
                        }
                    }
                };

                // CollectionChanged event handler for mSelectedImages after imgsThumbnailSwipeView has been initialized
                mSelectedImgs_CollectionChanged = (object s, NotifyCollectionChangedEventArgs args) =>
                {
                    if (args.Action == NotifyCollectionChangedAction.Add)
                    {
                        ScrollToImg(args.NewStartingIndex);
                    }
                };

                // Add mImgs_CollectionChanged event handlers
                mImgs.CollectionChanged += mImgs_CollectionChanged;

                // Add mSelectedImages_CollectionChanged event handlers
                mSelectedImgs.CollectionChanged += mSelectedImgs_CollectionChanged;

                // Refresh GalleryGridView layout
                ToggleViewMode(GetDefaultViewMode());

                // If nav param includes a specific img number, restore specific dirty image
                if (!await TryRestoreGalleryRequestedImgAsync(ops?.ImgId ?? Guid.Empty))
                {   // Nav to default (saved) image
                    if (mSelectedImgs != null && GalleryThumbnailGridView.SelectedItems != null)
                    {
                        foreach (var item in mSelectedImgs)
                        {
                            if (!GalleryThumbnailGridView.SelectedItems.Contains(item)) // If item is not selected
                            {
                                UpdateSelectedThumbnails(); // Refresh selected images and image swipe view, then exit loop
                                break;
                            }
                        }
                    }

                }
                
            }
            InitShotOverlay();

            SetLocalAppSettings();

            btnActionBarCameraSettings.DataContext = CameraMgr.Instance;

            // Restore user's state. Shellpage will toggle the backbutton
            if (mImgs.Count >= 0) { OpenGridThumbnails(); }

            UpdateUnsavedBadgeAsync();

            try
            {
                RegisterForPrinting();

                print_PhotoSize = BasePage.PhotoSize.psFullPage;
                print_PhotoScale = BasePage.Scaling.sShrinkToFit;
                print_ImgsPerPage = BasePage.ImgsPerPage.x1;
            }
            catch (Exception ex)
            {
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.Print.ToString(), ex.Message.ToString(), "RegisterForPrinting() failed");
                try { printDocument = null; }
                catch { Utils.WriteErrorLogAsync(Utils.ErrorCategory.Print.ToString(), ex.Message.ToString(), "RegisterForPrinting() and resetting printDocument BOTH failed"); }
            }

            // Telemetry: GalleryLoadStateMs — time from navigation to gallery ready
            loadStateSw.Stop();
            var loadStatePatient = DataContext as AlbeRo.Entities.Patient
                ?? StorageMgr.Instance.CurrentPatient;
            App.LogTelemetry("GalleryLoadStateMs",
                null,
                new Dictionary<string, string>
                {
                    { "patientId", loadStatePatient?.Id.ToString() ?? "" },
                    { "emrId", loadStatePatient?.EMRId ?? "" }
                },
                new Dictionary<string, double>
                {
                    { "elapsedMs", loadStateSw.ElapsedMilliseconds },
                    { "imgCount", mImgs?.Count ?? 0 }
                });
        }

        private async void btnDotMenuDeletePatient_Click(object sender, RoutedEventArgs e)
        {
            // Get patient name
            var firstname = StorageMgr.Instance.CurrentPatient.Firstname;
            var lastname = StorageMgr.Instance.CurrentPatient.Lastname;
            var name = firstname + " " + lastname;

            // Load saved images from memory
            var savedImgs = StorageMgr.Instance.Imgs.Where(i => i.IsDirty == false && !i.ignored).ToList();

            // Prompt to move image to trasnfer module if there are saved images that aren't being transferred
            if (savedImgs.Count > 0)
            {
                // Show delete confirmation
                var confirmTransferDeleteText = "Warning: " + name
                    + " has " + mImgs.Count + " saved images!"
                    + "\nTransfer or Delete All Images?";

                // Transfer
                var userPressed = await Utils.ShowCustomChoiceDialogAsync(confirmTransferDeleteText, "Delete Patient", "Transfer Images", "Delete All Images", showCancelButton: true); // Delete
                switch (userPressed)
                {
                    case "1":
                        // Show "Preparing to transfer" message
                        await App.UpdateLiveTower(true, "Preparing Transfer...");

                        var imgLoadMgr = new ImgLoadMgr();
                        StorageMgr.Instance.TransferImgs.Clear();

                        foreach (var img in savedImgs)
                        {
                            // Add images to transfer imgs collection
                            StorageMgr.Instance.TransferImgs.Add(img);

                            // Load and decrypt image HQ bitmap from saved file and wait until done
                            if (img.HdBitmap == null)
                            {
                                await imgLoadMgr.LoadBitmapWithDecryptionAndCacheingAsync(img, false);
                            }
                        }

                        // Hide "Preparing to transfer" message
                        await App.UpdateLiveTower(false);

                        // Nav to transfer imgs page
                        GlobalHandlers.NavToManageImgsPage(Frame, typeof(ManageImgsPage), clickedByUser: false, transferring: true);
                        break;
                    // Delete All Images
                    case "2":
                        // Show Confirm Dialog
                        if (await Utils.ShowContinueDialogAsync(mImgs.Count + " images will be deleted. Press continue to confirm.", "Delete All Images"))
                        {
                            // Delete all images in ellipse menu click which will refresh screen
                            foreach (var img in savedImgs)
                            {
                                await Delete(img);
                            }
                        }
                        break;
                    default:

                        break;
                }
            }
            else
            {
                // Show confirmation dialog b/c deletion is potentially unwanted
                var confirmText = "Are you sure you want to delete " + name + "?";
                var confirmTitle = "Delete Patient";
                if (await Utils.ShowContinueDialogAsync(confirmText, confirmTitle))
                {
                    bool deleteWorked;
                    try { await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.DeletePatientAsync, new DataStoreMethodArgs { Patient = StorageMgr.Instance.CurrentPatient }); deleteWorked = true; }
                    catch { deleteWorked = false; }

                    // Reset patient if it worked
                    if (deleteWorked) // When it worked
                    {
                        StorageMgr.Instance.CurrentPatient = null; // Reset selected patient
                        GlobalHandlers.GlobalNavToPage(Frame, typeof(SelectPatientPage));
                    }
                }
            }
        }
        #endregion
    }
}
