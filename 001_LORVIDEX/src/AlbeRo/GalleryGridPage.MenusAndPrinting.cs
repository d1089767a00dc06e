/*
 * Handles the gallery page's menus, camera-setting lookups, image import, the preset-eye toggles
 * and printing. Menu and status-bar handlers hand their work to StorageMgr, CameraMgr,
 * GlobalHandlers or other page methods, and most of them only navigate or toggle view state.
 * Printing follows the platform's print events in order. PrintTaskRequested registers the custom
 * options, and PrintDetailedOptionsOptionChanged copies the user's choices into the print_ fields.
 * CreatePrintPreviewPages works out the page layout and page count from those fields, and
 * AddPrintPages and GetPrintPreviewPage build or hand out pages through GeneratePage. The page
 * collection they share is read and written only under the printSync lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Display;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.UI;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Printing;

using AlbeRo.Classes;
using AlbeRo.Entities;

using System.Threading;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Search;
using Windows.UI.ApplicationSettings;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Stores the chosen picture style on the working camera; a null choice leaves the camera's
        /// current style unchanged.
        /// </summary>
        private async Task PictureStyleSelected(string pictureStyle)
        {
            if (pictureStyle != null)
            {
                CameraMgr.Instance.WorkingCamera.PictureStyle = pictureStyle;
            }
        }

        /// <summary>
        /// Finds the position of an ISO value in the camera's ISO list, so a selector can be set to
        /// it. An empty list returns 0 without searching.
        /// </summary>
        private int GetISOIndex(string isoValue)
        {
            int isoIndex = 0;
            if (CameraMgr.Instance.ISOList.Count > 0)
            {
                // Under EDSDK the list entries carry a prefix, so "100" is looked up as "ISO 100".
                // Other APIs search with the bare value.
                if (CameraMgr.Instance.CameraAPI == CameraMgr.CameraAPIs.EDSDK)
                {
                    isoValue = "ISO " + isoValue;
                }
                isoIndex = CameraMgr.Instance.ISOList.IndexOf(isoValue);
            }
            return isoIndex;
        }

        /// <summary>
        /// Translates a picture-style name into the form the active camera API uses, then returns
        /// that entry's position in PictureStyleList.
        /// </summary>
        private int GetPictureStyleIndex(string pictureStyleValue)
        {
            string piccureStyleTranslate = string.Empty;
            int iPictureStyle = 0;

            if (CameraMgr.Instance.CameraAPI == CameraMgr.CameraAPIs.PCSDK)
            {
                // The PCSDK match ignores case because the value is upper-cased first, so "vivid"
                // or "Vivid" both map to "3". Any name not listed, FAITHFUL included, maps to "0".
                switch (pictureStyleValue.ToUpper())
                {
                    case "STANDARD":
                        piccureStyleTranslate = "1";
                        break;
                    case "NEUTRAL":
                        piccureStyleTranslate = "2";
                        break;
                    case "VIVID":
                        piccureStyleTranslate = "3";
                        break;
                    case "MONOCHROME":
                        piccureStyleTranslate = "4";
                        break;
                    case "PORTRAIT":
                        piccureStyleTranslate = "5";
                        break;
                    case "LANDSCAPE":
                        piccureStyleTranslate = "6";
                        break;
                    default:
                        piccureStyleTranslate = "0";
                        break;
                }
            }
            else if (CameraMgr.Instance.CameraAPI == CameraMgr.CameraAPIs.EDSDK)
            {
                // The EDSDK match is case-sensitive and has no upper-casing, so "standard" in
                // lower case falls to "Unknown". FAITHFUL exists here but not in the PCSDK table.
                switch (pictureStyleValue)
                {
                    case "STANDARD":
                        piccureStyleTranslate = "PictureStyle_Standard";
                        break;
                    case "PORTRAIT":
                        piccureStyleTranslate = "PictureStyle_Portrait";
                        break;
                    case "LANDSCAPE":
                        piccureStyleTranslate = "PictureStyle_Landscape";
                        break;
                    case "NEUTRAL":
                        piccureStyleTranslate = "PictureStyle_Neutral";
                        break;
                    case "FAITHFUL":
                        piccureStyleTranslate = "PictureStyle_Faithful";
                        break;
                    case "MONOCHROME":
                        piccureStyleTranslate = "PictureStyle_Monochrome";
                        break;
                    default:
                        piccureStyleTranslate = "Unknown";
                        break;
                }
            }

            // An empty style list returns 0 without searching. Otherwise the result is whatever
            // IndexOf reports for the translated value.
            if (CameraMgr.Instance.PictureStyleList.Count > 0)
            {
                iPictureStyle = CameraMgr.Instance.PictureStyleList.IndexOf(piccureStyleTranslate);
            }
            return iPictureStyle;
        }


        /// <summary>
        /// Check to see if we need to prompt the user for Saving before we actually navigate away from the page
        /// </summary>
        /// <param name="e">Navigation Arguments from the current page that we're leaving</param>
        /// <returns></returns>
        private async Task NavigateAwayWithUnsaved(RoutedEventArgs e)
        {
            // Prompts only when StorageMgr reports unsaved images. With nothing unsaved it returns
            // at once and the caller navigates straight away.
            if (StorageMgr.Instance.ContainsUnsaved())
            {
                // Starts as Primary so that, when the dialog is skipped, the code below still
                // saves.
                ContentDialogResult result = ContentDialogResult.Primary;

                //There are some changed Imgs
                ContentDialog contentDialogSaveAll = new ContentDialog
                {
                    Title = "DradeZa",
                    Content = "Some images have changed. Do you wish to save?",
                    Background = Application.Current.Resources["UnsavedBackgroundGrid"] as LinearGradientBrush,
                    Foreground = Application.Current.Resources["UnsavedForegroundGrid"] as SolidColorBrush,
                    CloseButtonText = "No",
                    PrimaryButtonText = "Yes"
                };
                // The question is asked only if fewer than NAVIGATE_AWAY_DIALOG_TIMEOUT seconds
                // have passed since LastTimeStarted. After that, result stays Primary and the
                // images are saved without asking.
                if (DateTime.Now.Subtract(StorageMgr.Instance.LastTimeStarted).TotalSeconds < UIHelpers.NAVIGATE_AWAY_DIALOG_TIMEOUT)
                {
                    result = await contentDialogSaveAll.ShowAsync();
                }
                if (result == ContentDialogResult.Primary)
                {
                    await StorageMgr.Instance.SaveImgsFile();
                }
            }
        }

        /// <summary>
        /// Awaits the save prompt and any save before navigating, so the save completes before the
        /// study-selection page loads.
        /// </summary>
        private async void btnActionBarGlobalPatient_Click(object sender, RoutedEventArgs e)
        {
            await NavigateAwayWithUnsaved(e);
            SelectStudyPage currPage = new SelectStudyPage();
            base.Frame.Navigate(currPage.GetType());
        }

        /// <summary>
        /// Asks the user before saving. Choosing Cancel, or closing the dialog, leaves the changes
        /// unsaved.
        /// </summary>
        private async void btnActionBarGlobalUnsaved_Click(object sender, RoutedEventArgs e)
        {
            ContentDialog contentDialogSave = new ContentDialog
            {
                Title = "DradeZa",
                Content = "Some images have changed. Do you wish to save?",
                Background = Application.Current.Resources["UnsavedBackgroundGrid"] as LinearGradientBrush,
                Foreground = Application.Current.Resources["UnsavedForegroundGrid"] as SolidColorBrush,
                CloseButtonText = "Cancel",
                PrimaryButtonText = "Save"
            };

            ContentDialogResult result = await contentDialogSave.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                await StorageMgr.Instance.SaveImgsFile();
            }
        }

        /// <summary>
        /// Nothing happens unless the "imageCapture" setting exists. Only the key's presence is
        /// checked, not its value.
        /// </summary>
        private async void menuActionBarGlobalAddSnapPhoto_Click(object sender, RoutedEventArgs e)
        {
            // Only allow live mode if Image Capture is checked
            if (ApplicationData.Current.LocalSettings.Values.ContainsKey("imageCapture"))
            {

                if (CameraMgr.Instance.IsQuickLookActive == false)
                {
                    // A negative study key means no study is active yet, so a new study series is
                    // created before the live camera page opens.
                    if (StorageMgr.Instance.CurrentStudy.Key < 0)
                    {
                        // The side value on the working camera is 2 when the patient's InvalidLeft
                        // flag is "Y" and 0 otherwise.
                        CameraMgr.Instance.WorkingCamera.Lefty = StorageMgr.Instance.CurrentPatient.InvalidLeft == "Y" ? 2 : 0;
                        StorageMgr.Instance.AddNewStudySeriesIfNeeded();
                    }
                    Frame.Navigate(typeof(LiveCameraPage), null);
                }
                else
                {
                    CameraMgr.Instance.WorkingCamera.Lefty = StorageMgr.Instance.CurrentPatient.InvalidLeft == "Y" ? 2 : 0;
                    // While quick look is active, capture goes through the file-import path
                    // instead of the live camera page.
                    menuActionBarGlobalAddImport_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// Lets the user pick a JPEG and adds it as an imported image through
        /// AddImgFromNonCameraSource.
        /// </summary>
        private async void menuActionBarGlobalAddImport_Click(object sender, RoutedEventArgs e)
        {
            // Setting the key to -1 makes the following check always pass, so
            // AddNewStudySeriesIfNeeded runs on every import. It runs before the imageCapture
            // setting is checked.
            StorageMgr.Instance.CurrentStudy.Key = -1;
            if (StorageMgr.Instance.CurrentStudy.Key < 0)
            {
                StorageMgr.Instance.AddNewStudySeriesIfNeeded();
            }
            // Only allow import if Image Capture is set
            if (ApplicationData.Current.LocalSettings.Values.ContainsKey("imageCapture"))
            {
                // Only .jpg and .jpeg files can be picked. A cancelled picker returns null and the
                // method ends.
                Windows.Storage.Pickers.FileOpenPicker openPicker = new Windows.Storage.Pickers.FileOpenPicker();
                openPicker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                openPicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
                openPicker.FileTypeFilter.Add(".jpg");
                openPicker.FileTypeFilter.Add(".jpeg");

                StorageFile file = await openPicker.PickSingleFileAsync();
                if (file != null)
                {
                    // The file is decoded only to read its pixel size, which picks the exam view
                    // below.
                    BitmapImage bitmapImage = new BitmapImage();
                    var stream = await file.OpenAsync(FileAccessMode.Read);
                    await bitmapImage.SetSourceAsync(stream);


                    // Describes the imported image as a pseudo camera, marked as an imported image
                    // with the import mechanism as its protocol.
                    Camera workingCamera = new Camera();
                    workingCamera.ModelName = "TEST";

                    // Check to see if the picture was taken with Camera
                    workingCamera.CameraIDString = CameraIdType.ImportedImage.ToString();
                    workingCamera.NonCameraImageFile = file.Path;
                    // Modality.Name
                    workingCamera.ProtocolName = GlobalConstants.MechanismImport;
                    workingCamera.IsValidBaseData = false;
                    // Manufacturer and model come from local settings when present, and fall back
                    // to fixed defaults when absent.
                    if (ApplicationData.Current.LocalSettings.Values.ContainsKey("quad4ManufactureName"))
                    {
                        workingCamera.ManufactureName = (String)ApplicationData.Current.LocalSettings.Values["quad4ManufactureName"];

                    }
                    else
                    {
                        workingCamera.ManufactureName = "Topcon";
                    }

                    if (ApplicationData.Current.LocalSettings.Values.ContainsKey("quad4ModelName"))
                    {
                        workingCamera.ModelName = (String)ApplicationData.Current.LocalSettings.Values["quad4ModelName"];

                    }
                    else
                    {
                        workingCamera.ModelName = "Default Camera Model";
                    }

                    // Anatomy (Macula, Disc, Optic, Cornea)
                    if (bitmapImage.PixelWidth < bitmapImage.PixelHeight)
                    {
                        // Images narrower than they are tall become optic views. Wider or square
                        // images become macula views, so a 2000x2000 file is treated as macula.
                        workingCamera.ExamView = GlobalConstants.StorageExamViewOptic;
                    }
                    else
                    {
                        workingCamera.ExamView = GlobalConstants.StorageExamViewMacula;
                    }

                    // Fields are joined with "|" in a fixed order: ID, protocol, manufacturer,
                    // model, valid flag, exam view, path. AddImgFromNonCameraSource reads this
                    // string, so keep the order when adding fields.
                    string input = workingCamera.CameraIDString + "|" + workingCamera.ProtocolName + "|" + workingCamera.ManufactureName + "|" + workingCamera.ModelName + "|" + workingCamera.IsValidBaseData + "|" + workingCamera.ExamView + "|" + file.Path;
                    // Any exception from adding or ordering is swallowed, so a failed import
                    // leaves the gallery unchanged and shows no message.
                    try
                    {
                        // Check to see if the object returned is a valid Image file
                        if (AddImgFromNonCameraSource(input) != null)
                        {
                            // Images are re-sorted only when a new image was actually created.
                            OrderImgsByPictureNumber(StorageMgr.Instance.Imgs);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The global view, logout, settings and export items pass the page's frame to shared
        /// GlobalHandlers so they behave the same on every page.
        /// </summary>
        private void menuActionBarGlobalViewsGallery_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalGalleryViewButtonHandler(base.Frame);
        }

        private void menuActionBarGlobalViewsSideBySide_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalSideBySideViewButtonHandler(base.Frame);
        }

        private void menuActionBarGlobalMoreLogout_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalLogoutButtonHandler(base.Frame);
        }

        private void menuActionBarGlobalMoreSettings_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalSettingsButtonHandler();
        }

        private void menuActionBarGlobalMoreHelp_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalSettingsButtonHandler();
        }

        private void menuActionBarGlobalMoreExport_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalExportButtonHandler(base.Frame);

        }

        #region Status Click Events

        /// <summary>
        /// Opening and closing the thumbnail strip is shared with the edge-gesture handler below,
        /// which toggles between the two.
        /// </summary>
        private void btnStatusBarOpenThumbnails_Click(object sender, RoutedEventArgs e)
        {
            OpenGridThumbnails();
        }

        private void btnFilterBarCloseThumbnails_Click(object sender, RoutedEventArgs e)
        {
            CloseGridThumbnails();
        }

        private void menuStatusBarSaveAll_Click(object sender, RoutedEventArgs e)
        {
            SaveAll();
        }

        private void menuStatusBarCloseAll_Click(object sender, RoutedEventArgs e)
        {
            CloseAll();
        }

        private void StatusBarSelectAllMenuChoice_Click(object sender, RoutedEventArgs e)
        {
            // Adds to the grid's selection each image from mSelectedImgs that it does not already
            // hold, so running it twice creates no duplicate entries.
            foreach (Img img in mSelectedImgs)
            {
                if (!GalleryGridView.SelectedItems.Contains(img))
                {
                    GalleryGridView.SelectedItems.Add(img);
                }
            }
        }

        /// <summary>
        /// Makes the toggle reflect the current sync state each time the menu item loads.
        /// </summary>
        private void StatusBarSyncAllMenuChoice_Loaded(object sender, RoutedEventArgs e)
        {
            ((ToggleMenuFlyoutItem)sender).IsChecked = mIsSyncEnabled;
        }

        private void StatusBarSyncAllMenuChoice_Click(object sender, RoutedEventArgs e)
        {
            ToggleMenuFlyoutItem tog = (ToggleMenuFlyoutItem)sender;
            // IsChecked is nullable, and comparing with true turns an indeterminate state into
            // false.
            mIsSyncEnabled = tog.IsChecked == true;

            if (mIsSyncEnabled)
            {
                EnableViewerSync(true);
            }
            else
            {
                DisableViewerSync(false);
            }

            // The reference overlay is refreshed on every toggle. The settled update runs only
            // when sync is on and at least two images are selected, because a single image has
            // nothing to sync with.
            ScheduleOctReferenceOverlayUpdateAsync("StatusBarSyncAllMenuChoice_Click");
            if (mIsSyncEnabled && mSelectedImgs != null && mSelectedImgs.Count > 1)
            {
                UpdateOctReferenceLineOverlaySettledAsync("StatusBarSyncAllMenuChoice_Click");
            }
        }

        private void menuStatusBarPrintAll_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows a check mark only while the page is in GridZoom mode. The ImageZoom item below
        /// mirrors this for its own mode.
        /// </summary>
        private void menuStatusBarViewsGridZoom_Loaded(object sender, RoutedEventArgs e)
        {
            ToggleMenuFlyoutItem tog = (ToggleMenuFlyoutItem)sender;
            if (mViewMode == ViewModes.GridZoom)
            {
                tog.IsChecked = true;
            }
            else
            {
                tog.IsChecked = false;
            }
        }

        /// <summary>
        /// The zoom items only call ToggleViewMode. The check marks are set again by the Loaded
        /// handlers the next time the menu loads.
        /// </summary>
        private void menuStatusBarViewsGridZoom_Click(object sender, RoutedEventArgs e)
        {
            ToggleViewMode(ViewModes.GridZoom);
        }

        private void menuStatusBarViewsImageZoom_Loaded(object sender, RoutedEventArgs e)
        {
            ToggleMenuFlyoutItem tog = (ToggleMenuFlyoutItem)sender;
            if (mViewMode == ViewModes.ImageZoom)
            {
                tog.IsChecked = true;
            }
            else
            {
                tog.IsChecked = false;
            }
        }

        private void menuStatusBarViewsImageZoom_Click(object sender, RoutedEventArgs e)
        {
            ToggleViewMode(ViewModes.ImageZoom);
        }
        #endregion

        #region Edge Gestures Handlers

        private void EdgeGesture_Completed(object sender, Windows.UI.Input.EdgeGestureEventArgs e)
        {
            // Toggles the thumbnail strip. Whether the strip grid is currently a child of
            // gridParent is taken as whether it is open.
            if (gridParent.Children.Contains(GalleryThumbnailGrid))
            {
                CloseGridThumbnails();
            }
            else
            {
                OpenGridThumbnails();
            }
        }

        private void EdgeGesture_Starting(object sender, Windows.UI.Input.EdgeGestureEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("Starting...");
        }

        private void EdgeGesture_Canceled(object sender, Windows.UI.Input.EdgeGestureEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("Canceled!");
        }

        #endregion

        #region Context Menus
        private void OnContextMenu(object sender, Windows.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {

        }
        #endregion

        #region Child Methods

        /// <summary>
        /// Depth-first, pre-order search of the visual tree for the first element of type T whose
        /// Tag, as a string, equals ctrlTag. Children are checked in index order, and each child's
        /// subtree is searched before its next sibling.
        /// </summary>
        private DependencyObject FindChildControlByTag<T>(DependencyObject control, string ctrlTag)
        {
            int childNumber = VisualTreeHelper.GetChildrenCount(control);
            for (int i = 0; i < childNumber; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(control, i);

                FrameworkElement fe = child as FrameworkElement;
                // Not a framework element or is null
                if (fe == null) return null;

                // An element needs a non-null Tag, the right type and a matching tag string. An
                // element that fails is not a dead end: its own children are still searched.
                if (fe.Tag != null && child is T && fe.Tag.ToString() == ctrlTag)
                {
                    // Found the control so return
                    return child;
                }
                else
                {
                    // Not found it - search children
                    DependencyObject nextLevel = FindChildControlByTag<T>(child, ctrlTag);
                    if (nextLevel != null)
                        return nextLevel;
                }
            }
            return null;
        }

        /// <summary>
        /// Works like FindChildControlByTag, but matches on the element's Name instead of its Tag.
        /// The result is still the first match in depth-first order.
        /// </summary>
        private DependencyObject FindChildControl<T>(DependencyObject control, string ctrlName)
        {
            int childNumber = VisualTreeHelper.GetChildrenCount(control);
            for (int i = 0; i < childNumber; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(control, i);

                FrameworkElement fe = child as FrameworkElement;
                // Not a framework element or is null
                if (fe == null) return null;

                if (child is T && fe.Name == ctrlName)
                {
                    // Found the control so return
                    return child;
                }
                else
                {
                    // Not found it - search children
                    DependencyObject nextLevel = FindChildControl<T>(child, ctrlName);
                    if (nextLevel != null)
                        return nextLevel;
                }
            }
            return null;
        }

        #endregion

        #region Printing Methods

        // Invoked once for each time the user calls for a new print preview.
        protected override void PrintTaskRequested(PrintManager sender, PrintTaskRequestedEventArgs e)
        {
            // Creates a print job titled with the patient's last and first names. The lambda runs
            // later, when the platform asks for the print source.
            PrintTask printTask = null;
            string printJob = "DradeZa " + StorageMgr.Instance.CurrentPatient.Lastname + ", " + StorageMgr.Instance.CurrentPatient.Firstname;
            // printTask is captured by the lambda. It has already been assigned by the time the
            // platform calls the lambda, so the Properties and Options reads inside are valid.
            printTask = e.Request.CreatePrintTask(printJob, sourceRequested =>
                {
                    sourceRequested.SetSource(PrintDocumentSource);
                    printTask.Properties.Description = "DradeZa data base";

                    PrintTaskOptionDetails printDetailedOptions = PrintTaskOptionDetails.GetFromPrintTaskOptions(printTask.Options);
                    IList<string> displayedOptions;
                    displayedOptions = printDetailedOptions.DisplayedOptions;
                    // The default option list is cleared, so the print dialog shows only the
                    // options added below, in this order.
                    displayedOptions.Clear();

                    // Details or More settings button Print Quality
                    displayedOptions.Add(StandardPrintTaskOptions.MediaType);
                    displayedOptions.Add(StandardPrintTaskOptions.PrintQuality);
                    displayedOptions.Add(StandardPrintTaskOptions.Collation);

                    // DradeZa Page - Page Setup
                    displayedOptions.Add("photoPageSetup");
                    displayedOptions.Add(StandardPrintTaskOptions.Orientation);
                    displayedOptions.Add(StandardPrintTaskOptions.MediaSize);
                    displayedOptions.Add("photoSize");
                    displayedOptions.Add("photoScaling");
                    displayedOptions.Add("photosPerPage");

                    // Add "Copies" option - Remove the option to set the number of copies if you want to display a page count instead
                    displayedOptions.Add(StandardPrintTaskOptions.Copies);

                    // Paper type
                    PrintCustomItemListOptionDetails paperType = printDetailedOptions.CreateItemListOption("photoPageSetup", "Paper");
                    // These custom option IDs ("photoPageSetup", "photoSize", "photoScaling",
                    // "photosPerPage") must match the keys read in
                    // PrintDetailedOptionsOptionChanged and CreatePrintPreviewPages. Paper offers
                    // only plain paper.
                    paperType.AddItem(PhotoPaperSelectionType.pstPlainPaper.ToString(), "Plain Paper");
                    paperType.TrySetValue(PhotoPaperSelectionType.pstPlainPaper.ToString());

                    // Print Size
                    var photoSize = printDetailedOptions.CreateItemListOption("photoSize", "Size");
                    // Each item's value is the enum member's name, which lets
                    // PrintDetailedOptionsOptionChanged read it back with Enum.TryParse. The
                    // dialog starts at 4x6.
                    photoSize.AddItem(PhotoSize.ps4x6.ToString(), "4x6");
                    photoSize.AddItem(PhotoSize.ps5x7.ToString(), "5x7");
                    photoSize.AddItem(PhotoSize.ps8x10.ToString(), "8x10");
                    photoSize.AddItem(PhotoSize.psFullPage.ToString(), "Full paper");
                    photoSize.TrySetValue(PhotoSize.ps4x6.ToString());

                    // Creating a list option (ex: printer paper size) - this option has a dropdown option
                    var scaling = printDetailedOptions.CreateItemListOption("photoScaling", "Scaling");
                    // Only the crop choice changes layout, through IsContentCropped in
                    // CreatePrintPreviewPages. The dialog starts at Fit.
                    scaling.AddItem(Scaling.sFit.ToString(), "Fit to selected paper");
                    scaling.AddItem(Scaling.sCrop.ToString(), "Fit to frame (crop)");
                    scaling.AddItem(Scaling.sNone.ToString(), "None (original size)");
                    scaling.TrySetValue(Scaling.sFit.ToString());

                    // Image Per Layout
                    var imagePerLayout = printDetailedOptions.CreateItemListOption("photosPerPage", "Photos per page");
                    imagePerLayout.AddItem(ImgsPerPage.x1.ToString(), "1");
                    imagePerLayout.AddItem(ImgsPerPage.x2.ToString(), "2 (2 per page)");
                    imagePerLayout.AddItem(ImgsPerPage.x4.ToString(), "4 (2x2)");
                    imagePerLayout.AddItem(ImgsPerPage.x8.ToString(), "8 (2x4)");
                    imagePerLayout.AddItem(ImgsPerPage.x16.ToString(), "16 (4x4)");
                    // The dialog opens at four photos per page, and the change handler is then
                    // attached to these option details.
                    imagePerLayout.TrySetValue(ImgsPerPage.x4.ToString());

                    // Register for the OptionChanged event
                    printDetailedOptions.OptionChanged += PrintDetailedOptionsOptionChanged;
                });
        }

        // This function handles any changes to the user-defined print options.
        async void PrintDetailedOptionsOptionChanged(PrintTaskOptionDetails sender, PrintTaskOptionChangedEventArgs args)
        {

            // Runs when the user changes any print option. It invalidates the preview and stores
            // the value of the changed option in the matching print_ field.
            Debug.WriteLine("CHANGE Event");
            try
            {
                if (args.OptionId != null)
                {
                    string optionId = args.OptionId.ToString();
                    IPrintOptionDetails changedOption = sender.Options[optionId];
                    // Invalidating makes the platform paginate again, so CreatePrintPreviewPages
                    // runs with the updated print_ fields.
                    PrintDocument.InvalidatePreview();

                    var photoPaper = sender.Options["photoPageSetup"];
                    var photoSize = sender.Options["photoSize"];
                    var photoScaling = sender.Options["photoScaling"];
                    var imgScale = sender.Options["photosPerPage"];

                    Debug.WriteLine(photoPaper.Value.ToString());
                    PhotoPaperSelectionType photoPaperSelectionType;
                    // All four values are parsed on every change, but only the one that changed is
                    // stored. A value that fails to parse leaves the enum at its default member.
                    Enum.TryParse(photoPaper.Value.ToString(), out photoPaperSelectionType);

                    PhotoSize pszPhotoSize;
                    Enum.TryParse(photoSize.Value.ToString(), out pszPhotoSize);

                    Scaling szScaling;
                    Enum.TryParse(photoScaling.Value.ToString(), out szScaling);

                    ImgsPerPage iImgsPerPage;
                    Enum.TryParse(imgScale.Value.ToString(), out iImgsPerPage);

                    // Take different actions depending on the option that changed
                    switch (optionId)
                    {
                        case "endlessRoll":
                            // Change format from roll paper to standard piece of paper
                            break;
                        // The size, scaling and photos-per-page cases each copy their parsed value
                        // into the print_ field that pagination and page generation read.
                        case "photoSize":
                            // Size is selected option, get value.
                            print_PhotoSize = pszPhotoSize;
                            Debug.WriteLine(pszPhotoSize.ToString());

                            break;
                        case "photoScaling":
                            // Size is selected option, get value.

                            print_PhotoScale = szScaling;
                            Debug.WriteLine(szScaling.ToString());
                            break;
                        case "photosPerPage":
                            // Size is selected option, get value.

                            print_ImgsPerPage = iImgsPerPage;
                            Debug.WriteLine(iImgsPerPage.ToString());
                            break;

                        default: break;
                    }
                }
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Paginates: works out the page layout and page count from the page size and the stored
        /// options, then reports the count or a "doesn't fit" placeholder.
        /// </summary>
        protected override void CreatePrintPreviewPages(object sender, PaginateEventArgs e)
        {
            var document = (PrintDocument)sender;
            // Counts pagination requests. The increment is atomic because the counter is shared.
            Interlocked.Increment(ref requestCount);

            PrintTaskOptionDetails printTaskOptionDetails = PrintTaskOptionDetails.GetFromPrintTaskOptions(e.PrintTaskOptions);

            PageDescription pageDescription = new PageDescription();
            // The layout uses only the first page's description, so every page is laid out the
            // same way.
            PrintPageDescription desc = e.PrintTaskOptions.GetPageDescription(0);

            IPrintOptionDetails photoSzOption = printTaskOptionDetails.Options["photoSize"];
            // Clears any earlier "doesn't fit" message, so it stays only while the current size is
            // too large.
            photoSzOption.ErrorText = string.Empty;

            pageDescription.PageSize = desc.PageSize;

            // Setup the printer margin
            pageDescription.Margin = new Size((Math.Max(desc.ImageableRect.Left, desc.ImageableRect.Right - desc.PageSize.Width)), Math.Max(desc.ImageableRect.Top, desc.ImageableRect.Bottom - desc.PageSize.Height));
            // The margin on each side is the larger of the imageable rect's near edge and how far
            // its far edge runs past the page. For example, with a page 612 wide and an imageable
            // rect from 18 to 594, the margin is max(18, -18) = 18 and the viewable width is 612 -
            // 36 = 576.
            pageDescription.ViewablePageSize = new Size(desc.PageSize.Width - (pageDescription.Margin.Width * 2), (desc.PageSize.Height - (pageDescription.Margin.Height * 2)));

            // Fixed picture sizes equal the inch size times 96, so 4x6 becomes 384x576 and 8x10
            // becomes 768x960.
            switch (this.print_PhotoSize)
            {
                case PhotoSize.ps4x6:
                    pageDescription.PictureViewSize = new Size(384, 576);
                    break;

                case PhotoSize.ps5x7:
                    pageDescription.PictureViewSize = new Size(480, 672);
                    break;

                case PhotoSize.ps8x10:
                    pageDescription.PictureViewSize = new Size(768, 960);
                    break;

                case PhotoSize.psFullPage:
                    // Full page uses the whole viewable area, so it always passes the fit check
                    // below.
                    pageDescription.PictureViewSize = new Size(pageDescription.ViewablePageSize.Width, pageDescription.ViewablePageSize.Height);
                    break;
            }

            // The number of photos to print comes from StorageMgr.PrintImgs.
            print_NumberOfPhotos = StorageMgr.Instance.PrintImgs.Count;
            // A page wider than it is tall counts as landscape. Cell splitting and caption colour
            // both depend on this.
            print_IsLandscape = pageDescription.PageSize.Width > pageDescription.PageSize.Height;
            // We calculate the number of pages we need to print ImgSize.PhotosPerPage depending the print option the user wants to print with.
            switch (print_ImgsPerPage)
            {
                // 1 per sheet - x1 (7x4; 4x7)
                case ImgsPerPage.x1:
                    // One photo per page, so the cell is the whole viewable area and there is one
                    // page per photo.
                    pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height;
                    pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width;
                    print_NumberOfPages = print_NumberOfPhotos;
                    break;

                // 2 per sheet - x2 (3.5x4.0; 7x2.0)
                case ImgsPerPage.x2:
                    // The two cells sit side by side on landscape paper and stacked on portrait
                    // paper, so each cell keeps the longer side of the page.
                    if (print_IsLandscape)
                    {
                        pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height;
                        pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width / 2.0;
                    }
                    else
                    {
                        pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height / 2.0;
                        pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width;
                    }
                    // Ceiling division. For example, 5 photos give 5 / 2 = 2 pages plus 1 for the
                    // remainder, so 3 pages. Zero photos give zero pages.
                    print_NumberOfPages = print_NumberOfPhotos / 2;
                    if ((print_NumberOfPhotos % 2) > 0)
                        print_NumberOfPages += 1;
                    break;

                // 4 per sheet - x4 (3.5x2.0; 7x2.0)
                case ImgsPerPage.x4:
                    // A 2x2 grid. For example, 10 photos give 10 / 4 = 2 pages plus 1 for the
                    // remaining 2, so 3 pages.
                    pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height / 2.0;
                    pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width / 2.0;
                    print_NumberOfPages = print_NumberOfPhotos / 4;
                    if ((print_NumberOfPhotos % 4) > 0)
                        print_NumberOfPages += 1;
                    break;

                // 8 per sheet - x8 (1.75x2 7x2x2)
                case ImgsPerPage.x8:
                    // Landscape paper gets 4 columns by 2 rows and portrait paper gets 2 columns
                    // by 4 rows. The page count uses the same ceiling rule with 8.
                    if (print_IsLandscape)
                    {
                        pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height / 2.0;
                        pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width / 4.0;
                    }
                    else
                    {
                        pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height / 4.0;
                        pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width / 2.0;
                    }
                    print_NumberOfPages = print_NumberOfPhotos / 8;
                    if ((print_NumberOfPhotos % 8) > 0)
                        print_NumberOfPages += 1;
                    break;

                // 16 per sheet -x16 (3.5x2.0 7x2x2)
                case ImgsPerPage.x16:
                    // A 4x4 grid. For example, 17 photos give 1 full page plus 1 more, so 2 pages.
                    pageDescription.CellSize.Height = pageDescription.ViewablePageSize.Height / 4.0;
                    pageDescription.CellSize.Width = pageDescription.ViewablePageSize.Width / 4.0;
                    print_NumberOfPages = print_NumberOfPhotos / 16;
                    if ((print_NumberOfPhotos % 16) > 0)
                        print_NumberOfPages += 1;
                    break;

            }

            // Only the crop scaling choice is recorded in the layout. Fit and None both leave
            // IsContentCropped false.
            pageDescription.IsContentCropped = print_PhotoScale == Scaling.sCrop;

            // Pages already built are dropped on every pagination, so AddPrintPages starts again
            // from page 0.
            ClearPageCollection();
            // The new layout is compared with the cached currentPageDescription using
            // PageDescription's Equals. The page count is reported only when the layout is new or
            // has changed.
            if (currentPageDescription == null || !currentPageDescription.Equals(pageDescription))
            {
                ClearPageCollection();
                // check photo fits
                if (pageDescription.PictureViewSize.Width > pageDescription.ViewablePageSize.Width ||
                    pageDescription.PictureViewSize.Height > pageDescription.ViewablePageSize.Height)
                {
                    // For example, 8x10 needs 768 wide, which does not fit a 576-wide viewable
                    // area. The Size option then shows this error text.
                    photoSzOption.ErrorText = "Photo doesn’t fit on the selected paper";

                    document.SetPreviewPageCount(1, PreviewPageCountType.Intermediate);
                    lock (printSync)
                    {
                        // A single "unavailable" placeholder is stored as page index 0.
                        // GetPrintPreviewPage then serves it as preview page 1.
                        pageCollection[0] = new PrintPreviewUnavailable(pageDescription.PageSize, pageDescription.ViewablePageSize);
                    }
                }
                else
                {
                    Debug.WriteLine("------------------------------------");
                    Debug.WriteLine("SetPreviewPageCount");
                    Debug.WriteLine("------------------------------------");
                    // The count is reported as Intermediate, which leaves room for the platform to
                    // paginate again.
                    document.SetPreviewPageCount(print_NumberOfPages, PreviewPageCountType.Intermediate);
                }
                currentPageDescription = pageDescription;
            }
        }

        /// <summary>
        /// Serves a preview page from the collection. The platform numbers pages from 1 while the
        /// collection is keyed from 0, so page 1 reads key 0.
        /// </summary>
        protected override async void GetPrintPreviewPage(object sender, GetPreviewPageEventArgs e)
        {
            Debug.WriteLine("get preview page");
            var document = (PrintDocument)sender;

            if (e.PageNumber > 0 && document != null)
            {
                UIElement uiElement = null;
                lock (printSync)
                {
                    // A page not yet built or stored is not set here, so the request returns
                    // without a page.
                    if (!pageCollection.ContainsKey(e.PageNumber - 1))
                        return;
                    uiElement = pageCollection[e.PageNumber - 1];
                }
                document.SetPreviewPage(e.PageNumber, uiElement);
            }
        }
        /// <summary>
        /// Builds each page from the current collection count up to print_NumberOfPages, adds them
        /// to the document, and then signals completion.
        /// </summary>
        protected override async void AddPrintPages(object sender, AddPagesEventArgs e)
        {
            var document = (PrintDocument)sender;

            int startPage = 0;
            lock (printSync)
            {
                // The start index is read under the lock, so pages already stored are not
                // generated again.
                startPage = pageCollection.Count;
            }
            Debug.WriteLine("AddPrintPage");
            // generate pages that are missing
            for (var pageNumber = startPage; pageNumber < print_NumberOfPages; ++pageNumber)
            {
                // Pages are generated one at a time, and each await loads that page's images. Any
                // null result is neither stored nor added.
                UIElement page = await GeneratePage(pageNumber, currentPageDescription);
                if (page != null)
                {
                    lock (printSync)
                    {
                        pageCollection[pageNumber] = page;
                    }
                    document.AddPage(page);
                }
            }
            // Completion is signalled only after the loop, so every page generated in this pass
            // has been added by then.
            document.AddPagesComplete();
        }

        /// <summary>
        /// Builds one printable page: a grid of bordered image panels for the photos that fall on
        /// this page, wrapped in a Border whose size, margin and alignment come from converters.
        /// </summary>
        private async Task<UIElement> GeneratePage(int pageNumber, PageDescription pageDescription)
        {
            Debug.WriteLine("generate page: " + pageNumber);
            // Predefined variables for this particular page
            String _itemPath;
            int _itemIndex;

            // Calculate number of cells the page will contain
            int _cellsAcross = Convert.ToInt32(pageDescription.ViewablePageSize.Width / pageDescription.CellSize.Width);
            // The grid dimensions come from the viewable size divided by the cell size, rounded by
            // Convert.ToInt32. For x4 this gives 2 across and 2 down.
            int _cellsHeight = Convert.ToInt32(pageDescription.ViewablePageSize.Height / pageDescription.CellSize.Height);

            // Create a empty page
            Grid grid = BuildImgGrid(pageDescription);

            // The panel side is the viewable width, minus two border widths for each column,
            // divided by the number of columns. With 576 viewable and 2 across, it is (576 - 4 x
            // PRINT_IMAGE_GRID_BORDER_EXPECTED_WIDTH) / 2.
            double normScale = ((pageDescription.ViewablePageSize.Width - (double)((_cellsAcross * 2) * UIHelpers.PRINT_IMAGE_GRID_BORDER_EXPECTED_WIDTH)) / _cellsAcross);
            for (int row = 0; row < _cellsHeight; row++)
            {
                // A row is skipped when its first cell's index is already past the last photo,
                // which leaves unused rows empty on the final page.
                if ((pageNumber * (_cellsAcross * _cellsHeight) + (row * _cellsAcross) < print_NumberOfPhotos))
                {
                    for (int column = 0; column < _cellsAcross; column++)
                    {
                        // The index runs across each row, then down the rows, then on to the next
                        // page. For example, with x4 on page 1, row 1, column 0, the index is 1 x
                        // 4 + 1 x 2 + 0 = 6.
                        _itemIndex = pageNumber * (_cellsAcross * _cellsHeight) + (row * _cellsAcross) + column;

                        // check if there are any more images
                        if (_itemIndex < print_NumberOfPhotos)
                        {
                            var img = StorageMgr.Instance.PrintImgs[_itemIndex];

                            // Create a panel with a black border for the image
                            Grid photoPanel = new Grid();
                            // The panel is tagged with the image's picture number, so the page
                            // element can be traced back to its image.
                            photoPanel.Tag = img.PictureNumber;
                            // The panel is square at normScale minus 2 and the image at normScale
                            // minus 4, which leaves room for the panel's 1-pixel border on each
                            // side.
                            photoPanel.Width = normScale - 2;
                            photoPanel.Height = normScale - 2;
                            photoPanel.BorderBrush = new SolidColorBrush(Colors.Black);
                            photoPanel.BorderThickness = new Thickness(1);
                            _itemPath = img.FullSizePath;

                            Debug.WriteLine("path:" + _itemPath + " width:" + pageDescription.PictureViewSize.Width + " normScale:" + normScale);

                            Image photoImg = new Image();

                            // Set width/height to smallest element.
                            photoImg.Width = normScale - 4;
                            photoImg.Height = normScale - 4;

                            // Get the image content from the original image location.
                            photoImg.Source = await LoadBitmap(_itemPath, print_IsLandscape);
                            // The image is loaded from its full-size file path, so each page waits
                            // for file reads.
                            photoPanel.Children.Add(photoImg);
                            // Create a caption

                            Grid gridNum = new Grid();
                            gridNum.Width = photoPanel.Width;
                            gridNum.Height = photoPanel.Height;
                            gridNum.Background = new SolidColorBrush(Colors.White);
                            gridNum.Opacity = 0.8;

                            TextBlock captionText = new TextBlock();
                            captionText.FontFamily = new FontFamily("Arial");

                            captionText.FontSize = normScale / 20;
                            // The caption is the 1-based print position. For example, index 6
                            // prints "7".
                            captionText.Text = "" + (_itemIndex + 1);

                            // The caption colour depends on the image's modality and the current
                            // layout (see SetCaptionFontColor).
                            Color captionFontColor = SetCaptionFontColor(img);
                            captionText.Foreground = new SolidColorBrush(captionFontColor);

                            // Align caption text appropriately
                            Binding checkTextAlignTop = new Binding();
                            // Caption alignment is decided by converters that receive the selected
                            // photo size as their parameter.
                            checkTextAlignTop.Converter = new CaptionRowAlignTop();
                            checkTextAlignTop.ConverterParameter = this.print_PhotoSize;
                            captionText.SetBinding(TextBlock.VerticalAlignmentProperty, checkTextAlignTop);

                            Binding checkTextAlignLeft = new Binding();
                            checkTextAlignLeft.Converter = new CaptionRowAlignLeft();
                            checkTextAlignLeft.ConverterParameter = this.print_PhotoSize;
                            captionText.SetBinding(TextBlock.HorizontalAlignmentProperty, checkTextAlignLeft);
                            // Setup the position in the grid container
                            Grid.SetColumn(photoPanel, column);
                            // Placing the panel at (row, column) matches the grid built by
                            // BuildImgGrid for this layout.
                            Grid.SetRow(photoPanel, row);

                            // Render this specific photo
                            grid.Children.Add(photoPanel);

                        }
                    }
                }
            }

            // Wrap the page in a border
            Border pageBorder = new Border();
            // The border is tagged with its 0-based page number.
            pageBorder.Tag = pageNumber;

            Binding checkWidth = new Binding();
            // One converter, given the selected photo size, sets both the width and the height of
            // the page border. Other converters set its margin and horizontal alignment.
            checkWidth.Converter = new PageWidthAdjuster();
            checkWidth.ConverterParameter = this.print_PhotoSize;
            pageBorder.SetBinding(Border.WidthProperty, checkWidth);
            pageBorder.SetBinding(Border.HeightProperty, checkWidth);

            Binding checkTop = new Binding();
            checkTop.Converter = new PageTopAdjuster();
            checkTop.ConverterParameter = this.print_PhotoSize;
            pageBorder.SetBinding(Border.MarginProperty, checkTop);

            Binding BasedOnPrintSize = new Binding();
            BasedOnPrintSize.Converter = new PrintAlignLeft();
            BasedOnPrintSize.ConverterParameter = this.print_PhotoSize;
            pageBorder.SetBinding(Border.HorizontalAlignmentProperty, BasedOnPrintSize);

            // Counts panels whose width differs from normScale. The count is only written to the
            // debug log.
            int iCountZoomed = grid.Children.OfType<Grid>().Where(img => img.Width != normScale).ToList().Count;
            Debug.WriteLine("width:" + pageDescription.PictureViewSize.Width + " normWidth:" + normScale + " | Count: " + iCountZoomed + " pageNum:" + pageNumber);

            pageBorder.Child = grid;

            Debug.WriteLine("GeneratePage");

            // Add border and return page
            return pageBorder;
        }
        /// <summary>
        /// Chooses the caption colour. Fundus, photography and posterior photography images
        /// (matched case-insensitively) get black or white depending on layout, and every other
        /// modality gets black.
        /// </summary>
        private Color SetCaptionFontColor(Img img)
        {
            Color retVal = Colors.Black;
            if (img.ModalityName != null && (img.ModalityName.ToUpper() == "FUNDUS" || img.ModalityName.ToUpper() == "PHOTOGRAPHY" || img.ModalityName.ToUpper() == "POSTERIOR PHOTOGRAPHY"))
            {
                ImgsPerPage printImgsP = print_ImgsPerPage;
                // On landscape paper, the 2- and 8-per-page layouts use black and every other
                // layout uses white.
                if (print_IsLandscape == true)
                {
                    printImgsP = print_ImgsPerPage;
                    switch (printImgsP)
                    {
                        case ImgsPerPage.x2:
                        case ImgsPerPage.x8:
                            retVal = Colors.Black;
                            break;
                        default:
                            retVal = Colors.White;
                            break;
                    }
                }
                else
                {
                    // On portrait paper, the 1-, 4- and 16-per-page layouts use black and every
                    // other layout uses white.
                    printImgsP = print_ImgsPerPage;
                    switch (printImgsP)
                    {
                        case ImgsPerPage.x1:
                        case ImgsPerPage.x4:
                        case ImgsPerPage.x16:
                            retVal = Colors.Black;
                            break;
                        default:
                            retVal = Colors.White;
                            break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Opens the file at the given path and decodes it into a WriteableBitmap through
        /// BitmapFactory. The 1x1 bitmap only serves as the starting object that FromStream loads
        /// the stream into.
        /// </summary>
        private async Task<WriteableBitmap> LoadBitmap(string source, bool landscape)
        {
            Debug.WriteLine(source);

            var file = await StorageFile.GetFileFromPathAsync(source);
            var stream = await file.OpenReadAsync();

            return await BitmapFactory.New(1, 1).FromStream(stream.AsStreamForRead());
        }


        /// <summary>
        /// Empties both the page collection and printingRoot's children under the same lock, so a
        /// reader holding printSync never sees one cleared without the other.
        /// </summary>
        private void ClearPageCollection()
        {
            lock (printSync)
            {
                pageCollection.Clear();
                printingRoot.Children.Clear();
            }
        }

        /// <summary>
        /// Creates an empty page grid sized to the chosen picture size, with one column for each
        /// cell across and one row for each cell down.
        /// </summary>
        private Grid BuildImgGrid(PageDescription pageDescription)
        {
            int numRows = Convert.ToInt32(pageDescription.ViewablePageSize.Width / pageDescription.CellSize.Width);
            int numCols = Convert.ToInt32(pageDescription.ViewablePageSize.Height / pageDescription.CellSize.Height);

            Grid grid = new Grid();
            grid.Width = pageDescription.PictureViewSize.Width;
            grid.Height = pageDescription.PictureViewSize.Height;

            // Column and row definitions created without sizes share the space equally, so all
            // cells are the same size.
            for (int width = 0; width < numRows; width++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { });


            for (int height = 0; height < numCols; height++)
                grid.RowDefinitions.Add(new RowDefinition { });

            return grid;
        }

        #endregion

        #region Image Menu Bar
        /// <summary>
        /// Marks the selected image as changed and then opens the save page. Nothing happens when
        /// no image is selected.
        /// </summary>
        private void menuActionBarImgSave_Click(object sender, RoutedEventArgs e)
        {
            if (mSelectedImg != null)
            {
                StorageMgr.Instance.AddDirtyImg(mSelectedImg);
                GlobalHandlers.GlobalNavToPage(Frame, typeof(SaveImgsPage), true);
            }
        }

        /// <summary>
        /// The two other save items hand off to the existing save-selected handler and to SaveAll.
        /// </summary>
        private void menuActionBarImgSaveSelected_Click(object sender, RoutedEventArgs e)
        {
            ImageActionsSave_Click(sender, e);
        }

        private void menuActionBarImgSaveAll_Click(object sender, RoutedEventArgs e)
        {
            SaveAll();
        }

        private void btnActionBarMontage_Click(object sender, RoutedEventArgs e)
        {

        }
        #endregion

        #region PatientBar

        /// <summary>
        /// Tapping the patient bar opens the flyout attached to the tapped element.
        /// </summary>
        private void PatientBar_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            Windows.UI.Xaml.FrameworkElement senderElement = sender as Windows.UI.Xaml.FrameworkElement;
            Windows.UI.Xaml.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(senderElement);
        }

        private void patientBarEdit_Click(object sender, RoutedEventArgs e)
        {

        }

        private void patientBarMerge_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Asks for confirmation before deleting the current patient. Only a Yes answer deletes.
        /// </summary>
        private async void patientBarDelete_Click(object sender, RoutedEventArgs e)
        {
            //Prompt the user for confirmation
            ContentDialog contentDialogDelete = new ContentDialog
            {
                Title = "DradeZa",
                Content = "Are you sure you want to delete the current patient?",
                Background = Application.Current.Resources["UnsavedBackgroundGrid"] as LinearGradientBrush,
                Foreground = Application.Current.Resources["UnsavedForegroundGrid"] as SolidColorBrush,
                CloseButtonText = "No",
                PrimaryButtonText = "Yes"
            };

            ContentDialogResult result = await contentDialogDelete.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                // When removal fails, the page stays put and the failure is only logged. When it
                // succeeds, the app returns to study selection.
                if (await StorageMgr.Instance.RemovePatient() == false)
                {
                    System.Diagnostics.Debug.WriteLine("Unable to delete the patient");
                }
                else
                {
                    base.Frame.Navigate(typeof(SelectStudyPage));
                }
            }
        }

        #endregion

        /// <summary>
        /// Turns the preset-eye feature on, shows its toggles and stores the setting as the string
        /// "true".
        /// </summary>
        private void chkPresetEye_Checked(object sender, RoutedEventArgs e)
        {
            presetEye = true;
            PresetEye.Visibility = Windows.UI.Xaml.Visibility.Visible;
            ((IDictionary<String, Object>)mAppSettings.Values)["presetEye"] = "true";
        }

        private void chkPresetEye_Unchecked(object sender, RoutedEventArgs e)
        {
            // Turning the feature off resets presetEye to 1 (no eye), unchecks both eye toggles
            // and stores "false".
            CaptureMgr.presetEye = 1;
            btnTogglePresetOD.IsChecked = false;
            btnTogglePresetOS.IsChecked = false;
            presetEye = false;
            PresetEye.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            ((IDictionary<String, Object>)mAppSettings.Values)["presetEye"] = "false";
        }

        /// <summary>
        /// OD and OS exclude each other. Checking OD unchecks OS, whose Unchecked handler then
        /// finds OD still checked and leaves the value alone, so presetEye ends at 2.
        /// </summary>
        private void btnTogglePresetOD_Checked(object sender, RoutedEventArgs e)
        {
            btnTogglePresetOS.IsChecked = false;
            CaptureMgr.presetEye = 2;
        }

        /// <summary>
        /// The same as for OD, in mirror: checking OS unchecks OD and presetEye ends at 0.
        /// </summary>
        private void btnTogglePresetOS_Checked(object sender, RoutedEventArgs e)
        {
            btnTogglePresetOD.IsChecked = false;
            CaptureMgr.presetEye = 0;
        }

        private void btnTogglePreset_Unchecked(object sender, RoutedEventArgs e)
        {

            // presetEye goes back to 1 only when neither toggle is checked. Unchecking the other
            // button during a switch does not overwrite the newly chosen eye.
            if (btnTogglePresetOD.IsChecked == false && btnTogglePresetOS.IsChecked == false)
            {
                CaptureMgr.presetEye = 1;
            }
        }

        private void btnTogglePreset_Loaded(object sender, RoutedEventArgs e)
        {
            // Each time a toggle loads, presetEye resets to 1, whatever the buttons show.
            CaptureMgr.presetEye = 1;
        }
    }
}
