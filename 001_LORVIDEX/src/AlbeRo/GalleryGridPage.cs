/*
 * Part of the gallery page class: it runs the page's navigation lifecycle, the duplicate-patient
 * header hint, layout changes on window resize, keyboard shortcuts, OCT frame stepping, reloading
 * of unsaved images and attachment of the shared shot overlay. The constructor creates the page's
 * collections and takes shared UI elements from App. The navigation helper then drives
 * navigationHelper_LoadState, which subscribes the App-level resize and key events. OnNavigatedTo
 * subscribes the duplicate-patient service's CandidatesChanged event and OnNavigatedFrom removes
 * it again. Selection state (mSelectedImg, mSelectedImgs) is shared by the keyboard,
 * frame-navigation and view-mode code. Input handlers stop early while the
 * CompareAndReconcilePatientPage overlay is in pageCollection or while
 * mAreTrialVisitBaselineActionsLocked is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Resources;


using LORVIDEX.Core.Net;using AlbeRo.Common;
using AlbeRo.Classes;
using AlbeRo.Entities;
using BitMiracle.LibTiff.Classic;
using CSJ2K.j2k.codestream;
using System.Net.Http;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.ApplicationInsights.DataContracts;


using CSJ2K;
using CSJ2K.j2k.image;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using Newtonsoft.Json;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Printing;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Core;
using Windows.Foundation.Collections;
using Windows.UI;
using Windows.UI.Input.Spatial;
using Windows.UI.Input;
using System.Numerics;
using Windows.Graphics.Display;
using Windows.UI.ViewManagement;
using Windows.Security;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls.Maps;
using Windows.System;
using Windows.UI.StartScreen;
using Windows.UI.Text;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net.Http.Headers;
using Windows.ApplicationModel.DataTransfer;
using LORVIDEX;
using Windows.Security.Authentication.OnlineId;
using Windows.UI.Xaml.Hosting;
using Windows.ApplicationModel.Store;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.UI.Xaml.Media.Animation;
using Windows.Graphics.Imaging;
using System.Data;
using Microsoft.ApplicationInsights;
using Windows.UI.Xaml.Documents;
using Windows.System.UserProfile;

namespace AlbeRo
{
    /// <summary>
    /// A basic page that provides characteristics common to most applications.
    /// </summary>
    public sealed partial class GalleryGridPage : BasePage
    {
        /// <summary>
        /// Reports a cached thumbnail-pair verdict for an image. It returns true and sets hasPair
        /// when a usable entry exists. It returns false when there is no entry, or when a negative
        /// verdict has passed ExpiresUtc; in that case the stale entry is removed, so the next
        /// lookup misses and the caller can compute a fresh verdict.
        /// </summary>
        private bool TryGetLivePairVerdict(Guid imageId, out bool hasPair)
        {
            // The out parameter must be assigned on every path, so false is what callers see
            // whenever the method returns false.
            hasPair = false;

            if (!mThumbnailPairAvailabilityCache.TryGetValue(imageId, out var verdict))
            {
                return false;
            }

            // Only negative verdicts expire. A HasPair=false entry whose ExpiresUtc is one second
            // in the past is dropped and reported as missing, while a HasPair=true entry with the
            // same ExpiresUtc is still returned as a live verdict.
            if (!verdict.HasPair && verdict.ExpiresUtc <= DateTimeOffset.UtcNow)
            {
                mThumbnailPairAvailabilityCache.Remove(imageId);
                return false;
            }

            hasPair = verdict.HasPair;
            return true;
        }

        #region Variables

        /// <summary>
        /// View Mode options for Gallery
        /// </summary>
        public enum ViewModes
        {
            /// <summary>
            /// ImageZoom is the fallback chosen by GetDefaultViewMode; GridZoom is picked only for
            /// touch-only input.
            /// </summary>
            ImageZoom = 0,
            GridZoom = 1
        };

        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }
        #endregion


        /// <summary>
        /// Populates the page with content passed during navigation.  Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        /// <param name="sender"> The source of the event; typically <see cref="AlbeRo.Common.NavigationHelper"/></param>
        /// <param name="e">Event data that provides both the navigation parameter passed to
        /// <see cref="Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session.</param>
        private async void navigationHelper_LoadState(object sender, AlbeRo.Common.LoadStateEventArgs e)
        {
            // Awaited before the subscriptions below, so the resize and key handlers are attached
            // only after the initial layout has been built.
            await InitInitialLayoutAsync();
            App.OnViewportResized += App_OnViewportResized;
            App.OnCoreWindowKeyDown += CoreWindow_KeyDown;
            // Reparents the App-wide shot overlay container into this page's placeholder and reads
            // the stored overlay setting.
            InitShotOverlay();

            // With sync disabled the gallery allows only one selected item; otherwise the mode set
            // in XAML is kept.
            if (!mIsSyncEnabled)
            {
                GalleryGridView.SelectionMode = ListViewSelectionMode.Single;
            }
        }

        private async Task UpdateUnsavedBadgeAsync()
        {
            // A null Imgs list counts as zero unsaved images, which hides the badge. For example,
            // three dirty images show the badge with the text "3" and a tooltip that names the
            // same count.
            int unsavedCount = StorageMgr.Instance.Imgs?.Count(i => i.IsDirty) ?? 0;
            if (unsavedCount <= 0)
            {
                btnActionBarGlobalUnsaved.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnActionBarGlobalUnsaved.Visibility = Visibility.Visible;
                txtActionBarUnsavedCount.Text = unsavedCount.ToString();
                ToolTipService.SetToolTip(btnActionBarGlobalUnsaved, $"Unsaved Images: {unsavedCount} (tap to save)");
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The helper is notified first so that LoadState runs before the duplicate-patient
            // hint and trial panel are refreshed.
            this.navigationHelper.OnNavigatedTo(e);
            DuplicatePatientAlertService.Instance.CandidatesChanged += OnDuplicateCandidatesChanged;
            // The hint is refreshed right after subscribing, so it shows the current state without
            // waiting for the next CandidatesChanged event.
            UpdatePatientDuplicateHint();

            try
            {
                // A null current patient passes a null EMRId to the panel. Any exception from
                // loading is logged, not rethrown, so navigation still completes.
                Entities.Patient currentPatient = StorageMgr.Instance.CurrentPatient;
                TrialVisitPeekPanel.LoadForEmr(currentPatient?.EMRId);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("GalleryGridPage trial visit peek load failed", ex);
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Detaches the handler added in OnNavigatedTo, so candidate changes no longer update
            // this page once it is left.
            DuplicatePatientAlertService.Instance.CandidatesChanged -= OnDuplicateCandidatesChanged;
            // Changes the trial-kit watch sequence, so any code that holds the earlier counter
            // value can see that the page has been left.
            mTrialKitSendWatchSequence++;
            // Hiding the chip is guarded so that a failure here cannot stop
            // navigationHelper.OnNavigatedFrom from running.
            try { TrialKitSendChip.Visibility = Visibility.Collapsed; } catch { }
            this.navigationHelper.OnNavigatedFrom(e);
        }

        /// <summary>
        /// This is an async void event handler, so every failure is caught and logged here. The
        /// finally block refreshes the header hint on every exit: when the setting is off, when
        /// there are no candidates, after processing and after a failure.
        /// </summary>
        private async void OnDuplicateCandidatesChanged(object sender, EventArgs e)
        {
            try
            {
                if (!App.aDetectDuplicatePatients)
                {
                    return;
                }

                var candidates = DuplicatePatientAlertService.Instance.GetCachedCandidates();
                // An empty cached list ends the handler early, and the finally block still updates
                // the hint.
                if (candidates.Count == 0)
                {
                    return;
                }

                await StorageMgr.Instance.ProcessDuplicatePatientAlertAsync(candidates);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("DuplicatePatientAlertService processing failed", ex);
            }
            finally
            {
                UpdatePatientDuplicateHint();
            }
        }

        private void UpdatePatientDuplicateHint()
        {
            try
            {
                var currentPatient = StorageMgr.Instance.CurrentPatient;
                // The hint shows only when detection is enabled, a patient is selected and the
                // service reports a duplicate for that patient's Id.
                bool hasDuplicate = App.aDetectDuplicatePatients
                    && currentPatient != null
                    && DuplicatePatientAlertService.Instance.HasDuplicateForPatient(currentPatient.Id);

                borderPatientDuplicateHint.Visibility = hasDuplicate ? Visibility.Visible : Visibility.Collapsed;
                // Called on every refresh, including with a null patient, so the service always
                // learns which patient is currently selected.
                DuplicatePatientAlertService.Instance.NotifyPatientSelected(currentPatient);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("PatientDuplicate header hint update failed", ex);
            }
        }

        /// <summary>
        /// Tapping the hint opens the compare-and-reconcile flow for the current patient. It
        /// returns quietly when detection is off or no patient is selected.
        /// </summary>
        private async void borderPatientDuplicateHint_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                if (!App.aDetectDuplicatePatients)
                {
                    return;
                }

                var currentPatient = StorageMgr.Instance.CurrentPatient;
                if (currentPatient == null)
                {
                    return;
                }

                await DuplicatePatientAlertService.Instance
                    .CompareAndReconcilePatientAsync(currentPatient, manageCameraLifecycle: true);
                // Runs only after the reconcile call completes, so the hint reflects the service
                // state at that point.
                UpdatePatientDuplicateHint();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("PatientDuplicate header hint tap handling failed", ex);
            }
        }

        public GalleryGridPage()
        {
            // These progress and overlay elements are shared App-level instances, not elements
            // created by this page.
            aLiveTowerProgressRing = App.aLiveTowerProgressRing;
            aLiveTowerProgressText = App.aLiveTowerProgressText;
            aLiveTowerProgressTextGrid = App.aLiveTowerProgressTextGrid;
            aShotOverlayContainerGrid = App.aShotOverlayContainerGrid;
            aShotOverlayImage = App.aShotOverlayImage;

            this.mAppSettings = ApplicationData.Current.LocalSettings;

            // The collections and settings are created before InitializeComponent, so they already
            // exist while the XAML is loaded and its events are wired.
            mSelectedImgs = new ObservableCollection<Img>();
            dirtyImgs = new List<Img>();
            mImgTypes = new ObservableCollection<string>();
            mCaptureDates = new ObservableCollection<long>();
            mSyncedScrollViewers = new List<ScrollViewer>();
            // Both dictionaries are keyed by image Id. Verdicts are read and expired through
            // TryGetLivePairVerdict, and the second dictionary holds the availability task for
            // each image.
            mThumbnailPairAvailabilityCache = new Dictionary<Guid, ThumbnailPairVerdict>();
            mThumbnailPairAvailabilityTasks = new Dictionary<Guid, Task<bool>>();
            // These sets are keyed by image Id and hold separate membership for each OCT thumbnail
            // warm-up state.
            mOctThumbnailWarmupQueuedIds = new HashSet<Guid>();
            mOctThumbnailWarmupActiveIds = new HashSet<Guid>();
            mOctThumbnailWarmupCompletedIds = new HashSet<Guid>();
            mOctThumbnailWarmupRetryIds = new HashSet<Guid>();
            mOctThumbnailWarmupCandidateIds = new HashSet<Guid>();
            mOctThumbnailRetryPolicy = new TransientRetryPolicy();
            mOctDataLoadingSignals = new Dictionary<Guid, TaskCompletionSource<bool>>();
            
            mDicomIdentityLoadingSignals = new Dictionary<Guid, TaskCompletionSource<bool>>();
            // Initial and maximum count of one, so only a single holder can own the OCT
            // reference-overlay update at a time.
            mOctReferenceOverlayUpdateLock = new SemaphoreSlim(1, 1);
            mPendingOctReferenceOverlayReason = "unspecified";
            mLastOctReferenceOverlayDiagnosticSignature = string.Empty;
            mSuppressRightTapUntil = DateTimeOffset.MinValue;
            mPairRefreshWarmedImgs = new List<Img>();

            // Print options start from the app's current images-per-page setting, with empty
            // practice and provider text.
            print_ImgsPerPage = App.aImgsPerPage;
            print_Practice = string.Empty;
            print_Provider = string.Empty;

            this.InitializeComponent();
            // Must follow InitializeComponent, because gridCameraControls is a XAML element that
            // exists only after the markup is loaded.
            mGridPictureStyleContent = gridCameraControls;

            this.pageCollection = new Dictionary<int, UIElement>();
            //set up event handlers
            this.navigationHelper = new NavigationHelper(this);
            // LoadState runs when OnNavigatedTo forwards the navigation to the helper; SaveState
            // runs on navigation away.
            this.navigationHelper.LoadState += this.navigationHelper_LoadState;
            this.navigationHelper.SaveState += this.navigationHelper_SaveState;
            // Subscribes to the window's size changes, which drive the layout rebuild in
            // Window_SizeChanged.
            Window.Current.SizeChanged += new WindowSizeChangedEventHandler(Window_SizeChanged);
            edgeGesture = EdgeGesture.GetForCurrentView();

            // Needs edgeGesture, which is assigned on the line above.
            InitEdgeGestures();
        }

        private async void backButton_Click(object sender, RoutedEventArgs e)
        {
            await OnBackButtonAsync();
        }

        private void Window_SizeChanged(Object sender, Windows.UI.Core.WindowSizeChangedEventArgs e)
        {
            double w = e.Size.Width;
            double h = e.Size.Height;
            // Portrait orientation (height greater than width) selects the compact action bar. For
            // example, 800×1280 is compact, while 1280×800 and a square window use the full bar.
            if(h > w)
            {
                ToggleActionBarCompactMode(true);
            } else
            {
                ToggleActionBarCompactMode(false);
            }


            // The thumbnails grid is rebuilt from the new height and width, then the image grid
            // and the thumbnail overlay row are reapplied.
            InitThumbnailsGrid(h, w);
            InitImgGrid();
            ApplyThumbnailOverlayLayout();

            // The status bar is updated only while the thumbnails are open, because its layout
            // depends on the new orientation.
            if (AreGridThumbnailsOpen())
            {
                UpdateStatusBarButtons(false);
            }

            // Started without being awaited, so the resize handler returns before the overlay
            // update finishes.
            _ = ScheduleOctReferenceOverlayUpdateAsync("Window_SizeChanged");
        }

        private bool IsCompactThumbnailOverlayLayout()
        {
            // Uses the same portrait test as Window_SizeChanged. With no current window the empty
            // Rect gives 0 > 0, which counts as not compact.
            Rect bounds = Window.Current?.Bounds ?? new Rect();
            return bounds.Height > bounds.Width;
        }

        private bool AreGridThumbnailsOpen()
        {
            // The thumbnails count as open only while the thumbnail grid is a child of gridParent;
            // if either element is null they count as closed.
            return GalleryThumbnailGrid != null
                && gridParent != null
                && gridParent.Children.Contains(GalleryThumbnailGrid);
        }

        private void ApplyThumbnailOverlayLayout()
        {
            if (GalleryThumbnailGrid == null)
            {
                return;
            }

            // Pins the thumbnail overlay to grid row 2 with a span of one row, whatever row it had
            // before.
            Grid.SetRow(GalleryThumbnailGrid, 2);
            Grid.SetRowSpan(GalleryThumbnailGrid, 1);
        }

        private ViewModes GetDefaultViewMode()
        {
            bool hasTouch = false;
            bool hasMouse = false;
            bool hasKeyboard = false;
            bool isPointerMode = false;

            try
            {
                // Any exception while probing leaves the flags as far as they were set. For
                // example, if touch is detected, the mouse check gives false and the keyboard
                // check throws, hasKeyboard and isPointerMode stay false and GridZoom is returned.
                hasTouch = new TouchCapabilities().TouchPresent > 0;
                hasMouse = new MouseCapabilities().MousePresent > 0;
                hasKeyboard = new KeyboardCapabilities().KeyboardPresent > 0;
                isPointerMode = UIViewSettings.GetForCurrentView().UserInteractionMode == UserInteractionMode.Mouse;
            }
            catch
            {
            }

            // GridZoom requires touch with no mouse, no keyboard and no mouse interaction mode;
            // any other combination gives ImageZoom.
            return (hasTouch && !hasMouse && !hasKeyboard && !isPointerMode)
                ? ViewModes.GridZoom
                : ViewModes.ImageZoom;
        }

        private void UpdateStatusBarButtons(bool isVisible)
        {
            // When isVisible is false, the actions, images-per-page and motion buttons stay
            // visible only in landscape. For example, at 1280×800 the flag is true and they remain
            // visible, while at 800×1280 they collapse. When isVisible is true they are always
            // visible.
            bool useCompactThumbnailLayout = !isVisible && !IsCompactThumbnailOverlayLayout();
            Visibility visibility = isVisible || useCompactThumbnailLayout
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (isVisible)
            {
                StatusBarOpenThumbnailsButton.Visibility = Visibility.Visible;
                StatusBarOpenThumbnailsSeparator.Visibility = Visibility.Visible;
            }
            else
            {
                StatusBarOpenThumbnailsButton.Visibility = Visibility.Collapsed;
                StatusBarOpenThumbnailsSeparator.Visibility = Visibility.Collapsed;
            }

            // The thumbnail tray actions are shown exactly when the open-thumbnails button is
            // hidden, so only one of the two ways to reach the thumbnails is offered at a time.
            ThumbnailTrayActionsPanel.Visibility = isVisible
                ? Visibility.Collapsed
                : Visibility.Visible;

            StatusBarActionsButton.Visibility = visibility;
            StatusBarImgsPerPagePanel.Visibility = visibility;
            btnStatusBarMotion.Visibility = visibility;
        }

        private void ToggleActionBarCompactMode(bool isCompact)
        {
            // Compact mode shrinks the same nine buttons, hides the FA timer and the username
            // label, and narrows the username's right margin from 30 to 12.
            if (isCompact)
            {
                btnActionBarCameraSettings.IsCompact = true;
                btnActionBarGlobalAdd.IsCompact = true;
                btnActionBarGlobalPatient.IsCompact = true;
                btnActionBarGlobalUnsaved.IsCompact = true;
                btnActionBarGlobalMore.IsCompact = true;
                StatusBarLayoutButton.IsCompact = true;
                StatusBarActionsButton.IsCompact = true;
                StatusBarOpenThumbnailsButton.IsCompact = true;
                btnStatusBarMotion.IsCompact = true;
                stackStatusBarFATimer.Visibility = Visibility.Collapsed;
                txtActionBarUsername.Margin = new Thickness(0, 0, 12, 0);
                txtActionBarUsernameLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnActionBarCameraSettings.IsCompact = false;
                btnActionBarGlobalAdd.IsCompact = false;
                btnActionBarGlobalPatient.IsCompact = false;
                btnActionBarGlobalUnsaved.IsCompact = false;
                btnActionBarGlobalMore.IsCompact = false;
                StatusBarLayoutButton.IsCompact = false;
                StatusBarActionsButton.IsCompact = false;
                StatusBarOpenThumbnailsButton.IsCompact = false;
                btnStatusBarMotion.IsCompact = false;
                stackStatusBarFATimer.Visibility = Visibility.Visible;
                txtActionBarUsername.Margin = new Thickness(0, 0, 30, 0);
                txtActionBarUsernameLabel.Visibility = Visibility.Visible;
            }
        }

        private void MainViewPortGrid_ManipulationStarting(object sender, ManipulationStartingRoutedEventArgs e)
        {
            // Any manipulation that starts on the main viewport closes the thumbnail grid first.
            CloseGridThumbnails();
        }

        private void DisplayDirtyImgs()
        {
            // Picks images that are dirty, not ignored and not currently saving, so images already
            // being saved are not shown again as new.
            this.dirtyImgs = StorageMgr.Instance.Imgs.Where(i => i.IsDirty && !i.ignored && !i.IsSaving).ToList();

            if (this.dirtyImgs != null && this.dirtyImgs.Count > 0)
            {
                // The dialog is not awaited, so the images below are added and loaded while it is
                // still open.
                _ = Utils.ShowOKDialogAsync("Previously unsaved images have been found and will be added to the display as NEW IMAGES.", "Unsaved Images Detected");
                List<Img> imgsToLoad = new List<Img>();
                for (int i = 0; i < this.dirtyImgs.Count; ++i)
                {
                    var img = this.dirtyImgs[i];
                    // Stops at index 79, so at most 79 images are added. For example, with 100
                    // dirty images, indices 0 to 78 are selected and loaded.
                    if (i >= 79)
                        break;

                    this.mSelectedImgs.Add(img);

                    imgsToLoad.Add(img);
                }

                // HD loading runs in the background; the selected images appear before their
                // bitmaps are ready.
                _ = LoadDirtyImgHdBitmapsAsync(imgsToLoad);
            }
        }

        private async Task LoadDirtyImgHdBitmapsAsync(List<Img> imgsToLoad)
        {
            // DCM images are processed through ApplyGrayscaleSettings, and those tasks are awaited
            // together at the end. All other images are loaded one after another, each awaited
            // before the next starts.
            List<Task> tasks = new List<Task>();
            foreach (var image in imgsToLoad)
            {
                if (image.FileType == "DCM")
                {
                    tasks.Add(ApplyGrayscaleSettings(image.Id));
                }
                else
                {
                    image.HdBitmap = await App.LoadBitmapAsync(image.HdBitmapPath);
                    // Set only after HdBitmap has been assigned, so the flag never reports a
                    // bitmap that is not there yet.
                    image.IsHdBitmapLoaded = true;
                }
            }
            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks);
            }
        }

        private void InitShotOverlay()
        {

            // Both grids are cleared before the add, so the shared container holds no stale
            // children and the placeholder holds only the container.
            aShotOverlayContainerGrid.Children.Clear();
            ShotOverlayPlaceholderGrid.Children.Clear();
            try
            {
                // Any exception from adding the container to the placeholder is ignored, and setup
                // continues.
                ShotOverlayPlaceholderGrid.Children.Add(aShotOverlayContainerGrid);
            }
            catch
            {
            }
            // Tapping the overlay image hides the shot overlay through
            // App.ShowShotOverlayImage(false).
            aShotOverlayImage_Tapped = new TappedEventHandler(async (s1, e1) =>
            {

                await App.ShowShotOverlayImage(false); });
            aShotOverlayImage.Tapped += aShotOverlayImage_Tapped;

            // The stored value is compared case-insensitively with "true"; any other value turns
            // the overlay off. When the key is absent, App.aShowShotOverlay keeps its current
            // value.
            if (mAppSettings.Values.ContainsKey("showshotoverlay"))
            {
                if (mAppSettings.Values["showshotoverlay"].ToString().ToLower() == "true")
                {
                    App.aShowShotOverlay = true;
                }
                else
                {
                    App.aShowShotOverlay = false;
                }
            }
        }

        private void SetLocalAppSettings()
        {
            if (mAppSettings.Values.ContainsKey("presetEye"))
            {
                // A true value checks the box and shows PresetEye. A false value only clears the
                // flag and leaves the checkbox and visibility as they are.
                if (mAppSettings.Values["presetEye"].ToString().ToLower() == bool.TrueString.ToLower())
                {
                    chkPresetEye.IsChecked = true;
                    presetEye = true;
                    PresetEye.Visibility = Visibility.Visible;
                }
                else
                {
                    presetEye = false;
                }
            }
        }

        private void GalleryGridView_Loaded(object sender, RoutedEventArgs e)
        {
            InitGalleryScrollViewer();
        }

        private void InitGalleryScrollViewer()
        {
            // The inner ScrollViewer is looked up once and reused on later Loaded events.
            if (mGalleryScrollViewer == null)
            {
                mGalleryScrollViewer = (ScrollViewer)this.FindChildControl<ScrollViewer>(this.GalleryGridView, "ScrollViewer");
            }

            // The zoom range is 0.5 to 5. The x16 layout lowers the maximum to 4; every other
            // value, listed or not, keeps 5.
            mGalleryScrollViewer.MinZoomFactor = 0.5f;
            mGalleryScrollViewer.MaxZoomFactor = 5.0f;

            switch (App.aImgsPerPage)
            {

                case ImgsPerPage.x16:
                    mGalleryScrollViewer.MaxZoomFactor = 4.0f;
                    break;
                case ImgsPerPage.x8:
                    mGalleryScrollViewer.MaxZoomFactor = 5.0f;
                    break;
                case ImgsPerPage.x4:
                case ImgsPerPage.x2:
                    mGalleryScrollViewer.MaxZoomFactor = 5.0f;
                    break;
                default:
                    break;
            }
        }

        private void GalleryGridView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing the gallery rebuilds the image grid and starts a non-awaited OCT overlay
            // update.
            InitImgGrid();
            _ = ScheduleOctReferenceOverlayUpdateAsync("GalleryGridView_SizeChanged");
        }
        #region GalleryGridView Events

        private Img GetActiveFrameNavigationImg()
        {
            // The focused image is used only while it is still part of the selection. Otherwise a
            // selection of exactly one image is used, and null means the frame keys do nothing.
            if ((mSelectedImg != null) && (mSelectedImgs != null) && mSelectedImgs.Contains(mSelectedImg))
            {
                return mSelectedImg;
            }

            if ((mSelectedImgs != null) && (mSelectedImgs.Count == 1))
            {
                return mSelectedImgs[0];
            }

            return null;
        }

        private void ApplyDisplayShape(Img img, OctImageMetadata metadata)
        {
            // Returns without changes when either the image or its metadata is missing.
            if ((img == null) || (metadata == null))
            {
                return;
            }

            double oldStretch = img.DisplayWidthStretch;
            img.DisplayWidthStretch = metadata.DisplayWidthStretch;
            // The overlay update runs only when the stretch value actually changes; the call is
            // not awaited.
            if (img.DisplayWidthStretch != oldStretch)
            {
                UpdateOctReferenceLineOverlaySettledAsync("ApplyDisplayShape");
            }

            // Only re-render when the window is turned ON and the rendered bitmap does not already
            // carry it (HdBitmapZenlelioWindowApplied). Turning it OFF does not touch the bitmap.
            bool enableZenlelioWindow = metadata.UseZenlelioWindow
                && !img.UseZenlelioWindow
                && (img.HdBitmap != null)
                && !img.HdBitmapZenlelioWindowApplied;
            // Copied only after enableZenlelioWindow has been computed, because that test needs
            // the image's previous flag value.
            img.UseZenlelioWindow = metadata.UseZenlelioWindow;
            if (enableZenlelioWindow)
            {
                _ = RedrawWithZenlelioWindowAsync(img);
            }
        }

        /// <summary>
        /// Redraws one image with the Zenlelio display window applied.
        /// </summary>
        private static async Task RedrawWithZenlelioWindowAsync(Img img)
        {
            try
            {
                // The HD bitmap is reloaded from cache first, so the main viewer refresh uses the
                // bitmap with the window applied. Any failure is reported in a dialog that is not
                // awaited.
                await img.ReloadHdBitmapFromCacheAsync();
                MainPage.Instance.RefreshImgViewer(img, gammaAndOrInvert: true, prefocus: false);
            }
            catch (Exception ex)
            {
                Utils.ShowOKDialogAsync("Failed", ex.Message);
            }
        }

        private async Task ChangeOctFrameAsync(Img img, int requestedFrameIndex)
        {
            try
            {
                // Only OCT images have frames; all other images and null are ignored.
                if ((img == null) || (img.FileType != "OCT"))
                {
                    return;
                }

                await EnsureOctViewerDataAsync(img);
                // SavedOctViewer is preferred over OctViewer when both are present.
                OctViewer viewer = img.SavedOctViewer ?? img.OctViewer;
                if ((viewer == null) || (viewer.Frames == null) || (viewer.Frames.Count == 0))
                {
                    return;
                }

                // Clamps the requested index to the valid frame range. For example, with 10 frames
                // a request of 12 becomes 9 and a request of -3 becomes 0.
                int frameIndex = Math.Min(Math.Max(0, requestedFrameIndex), viewer.Frames.Count - 1);
                // Creates metadata on first use, so the frame index can be stored on images that
                // have none yet.
                img.OctMetadata ??= new OctImageMetadata();
                // An unchanged frame index returns early, which skips the redraw and the overlay
                // update.
                if (img.OctMetadata.FrameIndex == frameIndex)
                {
                    return;
                }

                img.OctMetadata.FrameIndex = frameIndex;
                // Redraws the image in the current view mode so the newly selected frame is shown.
                ToggleImgViewMode(img, mViewMode);
                _ = ScheduleOctReferenceOverlayUpdateAsync("ChangeOctFrameAsync");
            }
            catch (Exception ex)
            {
                Utils.ShowOKDialogAsync("Failed", ex.Message);
            }
        }

        private async Task StepOctFrameAsync(Img img, int delta)
        {
            await EnsureOctViewerDataAsync(img);
            OctViewer viewer = img.SavedOctViewer ?? img.OctViewer;
            if ((viewer == null) || (viewer.Frames == null) || (viewer.Frames.Count == 0))
            {
                return;
            }

            // The current frame comes from the metadata when present, otherwise from
            // SelectedFrameIndex, and is clamped to the frame range.
            int currentFrameIndex = Math.Min(Math.Max(0, img.OctMetadata?.FrameIndex ?? img.SelectedFrameIndex), viewer.Frames.Count - 1);
            // Stepping does not wrap around. For example, at frame 9 of 10 with delta +1 the next
            // index is still 9, so ChangeOctFrameAsync is not called.
            int nextFrameIndex = Math.Min(Math.Max(0, currentFrameIndex + delta), viewer.Frames.Count - 1);
            if (nextFrameIndex != currentFrameIndex)
            {
                await ChangeOctFrameAsync(img, nextFrameIndex);
            }
        }

        private bool IsEditableControlFocused()
        {
            DependencyObject focusedElement = FocusManager.GetFocusedElement() as DependencyObject;
            // These are the text-input controls where Space and Shift+Tab keep their normal
            // behavior.
            return focusedElement is TextBox ||
                focusedElement is PasswordBox ||
                focusedElement is RichEditBox ||
                focusedElement is ComboBox;
        }

        private async void CoreWindow_KeyDown(CoreWindow sender, KeyEventArgs args)
        {
            // While the compare-and-reconcile overlay is open, every key goes only to the
            // duplicate-patient service.
            if (this.pageCollection.ContainsKey((int)Pages.OverlayPages.CompareAndReconcilePatientPage))
            {
                DuplicatePatientAlertService.Instance.HandleOverlayPageKeyDown(args?.VirtualKey);
                return;
            }

            // Recorded before the lock check, so key presses still count as user activity while
            // the actions are locked.
            UpdateLastContactTimeOnUserActivity();
            if (mAreTrialVisitBaselineActionsLocked)
            {
                // Swallow the event before any handler below can act on it while the
                // trial-visit baseline actions are locked.
                args.Handled = true;
                return;
            }

            CoreWindow currentWindow = CoreWindow.GetForCurrentThread();
            bool textEntryFocused = IsEditableControlFocused();

            CoreVirtualKeyStates shiftState = currentWindow.GetKeyState(Windows.System.VirtualKey.Shift);
            // The Shift state is read once and shared by all the cases below.
            bool shiftDown = (shiftState & CoreVirtualKeyStates.Down) == CoreVirtualKeyStates.Down;

            switch (args.VirtualKey)
            {
                case VirtualKey.Tab:
                    if (shiftDown)
                    {
                        // Explicit Shift+Tab reverse tab-stop (up the tab order), independent of
                        // Flyout/GridView focus-trap quirks.
                        if (!textEntryFocused)
                        {
                            var previous = FocusManager.FindNextElement(FocusNavigationDirection.Previous);
                            if (previous is Control)
                            {
                                ((Control)previous).Focus(FocusState.Keyboard);
                                args.Handled = true;
                            }
                        }
                    }
                    break;
                case VirtualKey.P:
                    // Ctrl+P opens the patient action; adding Shift turns the shortcut off.
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        btnActionBarGlobalPatient_Click(null, null);
                        args.Handled = true;
                    }
                    break;
                case VirtualKey.B:
                case VirtualKey.I:
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        ToolTip tooltip = null;
                        var flyoutPresenter = FindVisualParent<FlyoutPresenter>(GalleryGridView);
                        if (flyoutPresenter is FlyoutPresenter)
                        {
                            tooltip = FindVisualChild<ToolTip>(flyoutPresenter);
                        }
                        if (tooltip != null)
                            tooltip.IsOpen = false;
                        sldrBrightness.Focus(FocusState.Keyboard);
                        args.Handled = true;
                    }
                    break;
                case VirtualKey.H:
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        sldrHue.Focus(FocusState.Keyboard);
                        args.Handled = true;
                    }
                    break;

                case VirtualKey.S:
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        sldrSaturation.Focus(FocusState.Keyboard);
                        args.Handled = true;
                    }
                    break;

                case VirtualKey.E:
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        // Ctrl+E also focuses the brightness slider, but without closing a tooltip
                        // first.
                        sldrBrightness.Focus(FocusState.Keyboard);
                        args.Handled = true;
                    }
                    break;
                case VirtualKey.N:
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        txtImgNotes.Focus(FocusState.Keyboard);
                        args.Handled = true;
                    }
                    break;

                case VirtualKey.Space:
                    // Space first clicks a focused button, unless a text field has focus. The
                    // text-focus test applies only to this step; the branches below run in either
                    // case.
                    if (!textEntryFocused && TryClickFocusedButton(currentWindow))
                    {
                        args.Handled = true;
                        break;
                    }

                    // Ctrl+Space opens the shot overlay. Plain Space without Alt steps an OCT
                    // image forward, or else triggers the main camera. Alt+Space is left
                    // unhandled.
                    if (Utils.IsKeyDown(VirtualKey.Control) && !shiftDown)
                    {
                        await OpenShotOverlayAsync();
                        args.Handled = true;
                    }
                    else if (!Utils.IsKeyDown(VirtualKey.Menu))
                    {
                        // The target is the focused image, or else the first selected image, and
                        // it must be OCT; the selection must have exactly one image or a focused
                        // image must be set.
                        if (mSelectedImgs != null
                            && ((mSelectedImgs.Count == 1) || (mSelectedImg != null))
                            && ((mSelectedImg ?? mSelectedImgs.FirstOrDefault())?.FileType == FILE_TYPE_OCT))
                        {
                            await StepOctFrameAsync(mSelectedImg ?? mSelectedImgs.FirstOrDefault(), 1);
                        }
                        else
                        {
                            btnMainCamera_Click(null, null);
                        }
                        args.Handled = true;
                    }
                    break;

                case VirtualKey.Left:
                    // The arrow keys step frames only for an OCT target from
                    // GetActiveFrameNavigationImg. Otherwise the key is not marked handled, so
                    // default navigation still runs.
                    if (!textEntryFocused)
                    {
                        var navImg = GetActiveFrameNavigationImg();
                        if (navImg?.FileType == FILE_TYPE_OCT)
                        {
                            await StepOctFrameAsync(navImg, -1);
                            args.Handled = true;
                        }
                    }
                    break;

                case VirtualKey.Right:
                    if (!textEntryFocused)
                    {
                        var navImg = GetActiveFrameNavigationImg();
                        if (navImg?.FileType == FILE_TYPE_OCT)
                        {
                            await StepOctFrameAsync(navImg, 1);
                            args.Handled = true;
                        }
                    }
                    break;
                case VirtualKey.C:
                    // C, F and T without Ctrl switch the camera's auto exposure, auto focus and
                    // auto white balance modes.
                    if (!Utils.IsKeyDown(VirtualKey.Control))
                    {
                        btnCameraAutoExposureMode_Click(null, null);
                        args.Handled = true;
                    }
                    break;

                case VirtualKey.F:
                    if (!Utils.IsKeyDown(VirtualKey.Control))
                    {
                        btnCameraAutoFocusMode_Click(null, null);
                        args.Handled = true;
                    }
                    break;

                case VirtualKey.T:
                    if (!Utils.IsKeyDown(VirtualKey.Control))
                    {
                        btnCameraAutoWhiteBalanceMode_Click(null, null);
                        args.Handled = true;
                    }
                    break;
                case VirtualKey.G:
                    if (!Utils.IsKeyDown(VirtualKey.Control))
                    {
                        // G sorts the grid when several images are selected, or when the focused
                        // image is not a JPG. The key is marked handled even when neither case
                        // applies.
                        if (mSelectedImgs != null && mSelectedImgs.Count > 1)
                            BtnGalleryAutoGridSort_Click(null, null);
                        else if (mSelectedImg != null && mSelectedImg.FileType != FILE_TYPE_JPG)
                            BtnGalleryAutoGridSort_Click(null, null);
                        args.Handled = true;
                    }
                    break;

                default:
                    break;
            }
        }

        private void GalleryImg_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext of the Image control is the bound Img; an Img that is not yet bound
            // ends the handler.
            Img img = (Img)((Image)sender).DataContext;
            if (img == null)
                return;

            // JPG images keep their current rendering; all other file types get the current view
            // mode applied when they load.
            if (img.FileType != "JPG")
            {
                ToggleImgViewMode(img, mViewMode);
            }

            // An overlay update is scheduled for every loaded image, whatever its type.
            ScheduleOctReferenceOverlayUpdateAsync("GalleryImg_Loaded");
        }

        private async void GalleryImg_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // While the reconcile overlay is open, a press only counts as an interaction with the
            // duplicate-patient service.
            if (this.pageCollection.ContainsKey((int)Pages.OverlayPages.CompareAndReconcilePatientPage))
            {
                DuplicatePatientAlertService.Instance.NoteUserInteraction();
                return;
            }

            // Activity is recorded before the lock check, so presses still count as contact while
            // baseline actions are locked.
            UpdateLastContactTimeOnUserActivity();
            if (mAreTrialVisitBaselineActionsLocked)
            {
                return;
            }

            // Moves focus to the page itself, so IsEditableControlFocused is false for the keys
            // that follow unless focus moves again.
            this.Focus(FocusState.Programmatic);
            Image row = sender as Image;
            if (row == null)
                return;

        }
        #endregion
    }
}
