/*
 * Connects the page's markup elements to its code. The XAML framework calls Connect, through
 * IComponentConnector, for elements in the page markup that carry a connection id. A switch on
 * that id stores the element in a page field, attaches the page's event handlers to it, or does
 * both. Stored elements are later reached by field name from the page's other methods. Elements
 * held only in a local can be reached only as the sender of their handlers, and several handlers
 * serve more than one element, so those handlers can tell their elements apart only by sender.
 * After each call, matched or not, _contentLoaded is set to true.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using Windows.Storage;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Resources;
using Windows.UI.Core;
using Windows.UI.Xaml.Hosting;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Markup;
using Windows.Graphics.Display;
using Windows.UI.StartScreen;
using Windows.Graphics.Imaging;
using Windows.System;
using LORVIDEX.Pages;
using LORVIDEX.Core;
using LORVIDEX.Helpers;
using LORVIDEX.Imaging;
using Windows.UI.Input;
using AlbeRo.Controls;
using System.Net.Http;

namespace AlbeRo
{
    public sealed partial class GalleryGridPage : BasePage, IComponentConnector, IComponentConnector2
    {
        /// <summary>
        /// Receives a connection id from markup and the object created for it. Each case casts
        /// target to that element's expected type, so a target of another type throws
        /// InvalidCastException before the field is set or any handler is attached. A null target
        /// passes the cast: field-only cases store null, and cases that subscribe an event throw
        /// NullReferenceException. Ids with no case, such as 1, 58, 60 and 118, change nothing but
        /// _contentLoaded.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            // Every case ends in break, so one id touches exactly one element. Because += adds a
            // new subscription on every call, a second Connect for the same element would attach
            // its handlers a second time.
            switch (connectionId)
            {
                case 2:
                    // The collection view source is not a visual element but is connected the same
                    // way; it is only stored, with nothing subscribed.
                    ThumbnailsCVS = (CollectionViewSource)target;
                    break;
                case 3:
                    // Cases 3 to 13 wire the image actions menu: each item is stored in its
                    // ImageActions field and its Click is routed to its own handler. The field is
                    // assigned before subscribing, so a failed cast leaves both undone.
                    ImageActionsCompareWithMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsCompareWithMenuChoice.Click += ImageActionsCompareWithMenuChoice_Click;
                    break;
                case 4:
                    ImageActionsSaveMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsSaveMenuChoice.Click += ImageActionsSave_Click;
                    break;
                case 5:
                    ImageActionsExportMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsExportMenuChoice.Click += ImageActionsExport_Click;
                    break;
                case 6:
                    ImageActionsTrialKitMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsTrialKitMenuChoice.Click += ImageActionsTrialKit_Click;
                    // Loaded is raised when the menu item enters the visual tree, which for a
                    // flyout item happens when the flyout presents it, so
                    // ImageActionsTrialKitMenuChoice_Loaded runs before the item can be clicked.
                    ImageActionsTrialKitMenuChoice.Loaded += ImageActionsTrialKitMenuChoice_Loaded;
                    break;
                case 7:
                    ImageActionsCloseMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsCloseMenuChoice.Click += ImageActionsClose_Click;
                    break;
                case 8:
                    ImageActionsPrintMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsPrintMenuChoice.Click += ImageActionsPrintMenuChoice_Click;
                    break;
                case 9:
                    ImageActionsPrintAllMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsPrintAllMenuChoice.Click += ImageActionsPrintAllMenuChoice_Click;
                    break;
                case 10:
                    // Dock and sync (cases 10 and 11) are ToggleMenuFlyoutItems. Invoking one
                    // flips IsChecked before Click is raised, so the Click handler reads the new
                    // state. The Loaded handler runs when the item is shown.
                    ImageActionsDockMenuChoice = (ToggleMenuFlyoutItem)target;
                    ImageActionsDockMenuChoice.Click += ImageActionsDockMenuChoice_Click;
                    ImageActionsDockMenuChoice.Loaded += ImageActionsDockMenuChoice_Loaded;
                    break;
                case 11:
                    ImageActionsSyncMenuChoice = (ToggleMenuFlyoutItem)target;
                    ImageActionsSyncMenuChoice.Click += ImageActionsSyncMenuChoice_Click;
                    ImageActionsSyncMenuChoice.Loaded += ImageActionsSyncMenuChoice_Loaded;
                    break;
                case 12:
                    ImageActionsTransferMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsTransferMenuChoice.Click += ImageActionsTransfer_Click;
                    break;
                case 13:
                    ImageActionsDeleteMenuChoice = (MenuFlyoutItem)target;
                    ImageActionsDeleteMenuChoice.Click += ImageActionsDelete_Click;
                    break;
                case 14:
                    PatientBarDelete = (MenuFlyoutItem)target;
                    PatientBarDelete.Click += patientBarDelete_Click;
                    break;
                case 15:
                    // The confirmation button has its own handler, btnImageDeleteConfirmed_Click,
                    // separate from ImageActionsDelete_Click on the menu item of case 13 and
                    // patientBarDelete_Click of case 14.
                    btnImageDeleteConfirmed = (Button)target;
                    btnImageDeleteConfirmed.Click += btnImageDeleteConfirmed_Click;
                    break;
                case 16:
                    // Cases 16 to 19 and 21 keep layout containers (gridParent, printingRoot,
                    // ActionBarGrid, InfoBarBorder, GalleryThumbnailGrid) in fields with no
                    // handlers; the page reaches them only through these fields.
                    gridParent = (Grid)target;
                    break;
                case 17:
                    printingRoot = (Canvas)target;
                    break;
                case 18:
                    ActionBarGrid = (Grid)target;
                    break;
                case 19:
                    InfoBarBorder = (Border)target;
                    break;
                case 20:
                    MainViewPortGrid = (Grid)target;
                    // ManipulationStarting is raised only when the grid's ManipulationMode is set
                    // to something other than None or System, so this handler does not run while
                    // the mode is left at those values.
                    MainViewPortGrid.ManipulationStarting += MainViewPortGrid_ManipulationStarting;
                    break;
                case 21:
                    GalleryThumbnailGrid = (Grid)target;
                    break;
                case 22:
                    StatusBarGrid = (Grid)target;
                    // Cases 22, 24, 25, 26 and 28 are drop targets in the status bar, and each
                    // needs AllowDrop true for Drop to be raised. Drop is a routed event, so where
                    // one of these lies inside another, a drop on the inner element also reaches
                    // the outer handler unless the inner one sets Handled.
                    StatusBarGrid.Drop += StatusBarGrid_Drop;
                    break;
                case 23:
                    ShotOverlayPlaceholderGrid = (Grid)target;
                    break;
                case 24:
                    canvasStatusBarDropZone = (Canvas)target;
                    canvasStatusBarDropZone.Drop += canvasStatusBarDropZone_Drop;
                    break;
                case 25:
                    canvasLiveTower = (Canvas)target;
                    canvasLiveTower.Drop += canvasLiveTower_Drop;
                    break;
                case 26:
                    stackStatusBarFATimer = (StackPanel)target;
                    // stackStatusBarFATimer (case 26) and stackStatusBarButtons (case 28) share
                    // stackStatusBarButtons_Drop, so that handler receives either panel as sender.
                    stackStatusBarFATimer.Drop += stackStatusBarButtons_Drop;
                    break;
                case 27:
                    TrialKitSendChip = (Border)target;
                    // TrialKitSendChip is a Border, not a button, so Tapped stands in for Click.
                    // The chip's text is the TrialKitSendChipText block stored in case 49.
                    TrialKitSendChip.Tapped += TrialKitSendChip_Tapped;
                    break;
                case 28:
                    stackStatusBarButtons = (StackPanel)target;
                    stackStatusBarButtons.Drop += stackStatusBarButtons_Drop;
                    break;
                case 29:
                    // Cases 29 to 33 store status-bar elements with no handler attached here;
                    // StatusBarLayoutButton, btnStatusBarMotion and StatusBarActionsButton get no
                    // Click subscription in this method.
                    StatusBarImgsPerPagePanel = (Grid)target;
                    break;
                case 30:
                    StatusBarLayoutButton = (AppBarButton)target;
                    break;
                case 31:
                    btnStatusBarMotion = (AppBarButton)target;
                    break;
                case 32:
                    StatusBarActionsButton = (AppBarButton)target;
                    break;
                case 33:
                    StatusBarOpenThumbnailsSeparator = (AppBarSeparator)target;
                    break;
                case 34:
                    StatusBarOpenThumbnailsButton = (AppBarButton)target;
                    StatusBarOpenThumbnailsButton.Click += btnStatusBarOpenThumbnails_Click;
                    break;
                case 35:
                    ThumbnailTrayActionsPanel = (Border)target;
                    break;
                case 36:
                    // Cases 36 to 39 are plain buttons, each with its own Click handler; grouping
                    // by type and grouping by date are separate handlers rather than one handler
                    // with a parameter.
                    GroupThumbnailsByTypeButton = (Button)target;
                    GroupThumbnailsByTypeButton.Click += btnGroupThumbnailsByType_Click;
                    break;
                case 37:
                    GroupThumbnailsByDateButton = (Button)target;
                    GroupThumbnailsByDateButton.Click += btnGroupThumbnailsByDate_Click;
                    break;
                case 38:
                    FilterBarUnselectAllButton = (Button)target;
                    FilterBarUnselectAllButton.Click += btnFilterBarUnselectAll_Click;
                    break;
                case 39:
                    FilterBarCloseThumbnailsButton = (Button)target;
                    FilterBarCloseThumbnailsButton.Click += btnFilterBarCloseThumbnails_Click;
                    break;
                case 40:
                    // Cases 40 to 46 are status-bar menu items. Cases 43, 45 and 46 are
                    // ToggleMenuFlyoutItems with a Loaded handler next to Click, following the
                    // same pattern as the toggle items in cases 10 and 11.
                    StatusBarSaveAllMenuChoice = (MenuFlyoutItem)target;
                    StatusBarSaveAllMenuChoice.Click += menuStatusBarSaveAll_Click;
                    break;
                case 41:
                    StatusBarCloseAllMenuChoice = (MenuFlyoutItem)target;
                    StatusBarCloseAllMenuChoice.Click += menuStatusBarCloseAll_Click;
                    break;
                case 42:
                    StatusBarSelectAllMenuChoice = (MenuFlyoutItem)target;
                    StatusBarSelectAllMenuChoice.Click += StatusBarSelectAllMenuChoice_Click;
                    break;
                case 43:
                    StatusBarSyncAllMenuChoice = (ToggleMenuFlyoutItem)target;
                    StatusBarSyncAllMenuChoice.Click += StatusBarSyncAllMenuChoice_Click;
                    StatusBarSyncAllMenuChoice.Loaded += StatusBarSyncAllMenuChoice_Loaded;
                    break;
                case 44:
                    StatusBarPrintAllMenuChoice = (MenuFlyoutItem)target;
                    StatusBarPrintAllMenuChoice.Click += menuStatusBarPrintAll_Click;
                    break;
                case 45:
                    menuStatusBarViewsGridZoom = (ToggleMenuFlyoutItem)target;
                    menuStatusBarViewsGridZoom.Click += menuStatusBarViewsGridZoom_Click;
                    menuStatusBarViewsGridZoom.Loaded += menuStatusBarViewsGridZoom_Loaded;
                    break;
                case 46:
                    menuStatusBarViewsImageZoom = (ToggleMenuFlyoutItem)target;
                    menuStatusBarViewsImageZoom.Click += menuStatusBarViewsImageZoom_Click;
                    menuStatusBarViewsImageZoom.Loaded += menuStatusBarViewsImageZoom_Loaded;
                    break;
                case 47:
                    StatusBarLayoutFlyout = (Flyout)target;
                    break;
                case 48:
                    // ValueChanged is subscribed before the slider loads, so if
                    // StatusBarItemsPerPageSlider_Loaded assigns a different Value,
                    // StatusBarItemsPerPageSlider_ValueChanged runs as well. It also runs for each
                    // step while the thumb is dragged.
                    StatusBarItemsPerPageSlider = (Slider)target;
                    StatusBarItemsPerPageSlider.ValueChanged += StatusBarItemsPerPageSlider_ValueChanged;
                    StatusBarItemsPerPageSlider.Loaded += StatusBarItemsPerPageSlider_Loaded;
                    break;
                case 49:
                    TrialKitSendChipText = (TextBlock)target;
                    break;
                case 50:
                    // The FA timer start and stop buttons (cases 50 and 51) get Click handlers,
                    // while the four text blocks of cases 53 to 56 are only stored, for the page
                    // to update.
                    btnStartFATimer = (AppBarButton)target;
                    btnStartFATimer.Click += btnStartFATimer_Click;
                    break;
                case 51:
                    btnStopFATimer = (AppBarButton)target;
                    btnStopFATimer.Click += btnStopFATimer_Click;
                    break;
                case 52:
                    StatusBarFATimerSeparator = (AppBarSeparator)target;
                    break;
                case 53:
                    txtFAMinutesInterval = (TextBlock)target;
                    break;
                case 54:
                    txtFASecondsInterval = (TextBlock)target;
                    break;
                case 55:
                    txtFAMinutesTotal = (TextBlock)target;
                    break;
                case 56:
                    txtFASecondsTotal = (TextBlock)target;
                    break;
                case 57:
                    // ItemClick is raised only when the GridView's IsItemClickEnabled is true, and
                    // separately from SelectionChanged. DragItemsStarting is raised only when
                    // CanDragItems is true.
                    GalleryThumbnailGridView = (GridView)target;
                    GalleryThumbnailGridView.ItemClick += GalleryThumbnailGridView_ItemClick;
                    GalleryThumbnailGridView.SelectionChanged += GalleryThumbnailGridView_SelectionChanged;
                    GalleryThumbnailGridView.DragItemsStarting += GalleryThumbnailGridView_DragItemsStarting;
                    break;
                case 59:
                {
                    // Cases 59, 61, 66 to 73, 78 and 87 keep the element only in a local, with no
                    // page field, so their handlers must work from sender. DataContextChanged is
                    // raised whenever the button's DataContext changes, which can happen after
                    // Loaded if the button belongs to an item template whose container is handed
                    // another item. Click and PointerPressed are separate subscriptions, so both
                    // handlers can see one press.
                    var openPairButton = (Button)target;
                    openPairButton.Loaded += btnThumbnailOpenPair_Loaded;
                    openPairButton.DataContextChanged += btnThumbnailOpenPair_DataContextChanged;
                    openPairButton.PointerPressed += btnThumbnailOpenPair_PointerPressed;
                    openPairButton.Click += btnThumbnailOpenPair_Click;
                    break;
                }
                case 61:
                {
                    // With no field for the header button, btnThumbnailGroupHeader_Click learns
                    // which header was clicked only from sender or its DataContext.
                    var groupHeaderButton = (Button)target;
                    groupHeaderButton.Click += btnThumbnailGroupHeader_Click;
                    break;
                }
                case 62:
                    // A second start control for FA with its own handler, btnLargeStartFA_Click,
                    // distinct from btnStartFATimer_Click in case 50.
                    btnLargeStartFA = (AppBarButton)target;
                    btnLargeStartFA.Click += btnLargeStartFA_Click;
                    break;
                case 63:
                    CellSizeRect = (Windows.UI.Xaml.Shapes.Rectangle)target;
                    break;
                case 64:
                    // GalleryGridView gets six handlers. SizeChanged runs on first layout, from a
                    // zero previous size, and again on every resize. The drag events make the grid
                    // both a drag source and a drop target. Drop is raised only if AllowDrop is
                    // true and the last DragOver left AcceptedOperation other than None, so
                    // GalleryGridView_DragOver decides which drops reach GalleryGridView_Drop.
                    GalleryGridView = (GridView)target;
                    GalleryGridView.Loaded += GalleryGridView_Loaded;
                    GalleryGridView.SizeChanged += GalleryGridView_SizeChanged;
                    GalleryGridView.SelectionChanged += GalleryGridView_SelectionChanged;
                    GalleryGridView.DragItemsStarting += GalleryGridView_DragItemsStarting;
                    GalleryGridView.DragOver += GalleryGridView_DragOver;
                    GalleryGridView.Drop += GalleryGridView_Drop;
                    break;
                case 65:
                    TrialVisitPeekPanel = (TrialKitVisitPeekPanel)target;
                    break;
                case 66:
                {
                    // Cases 66, 67 and 68 attach the same three handlers, so GalleryImg_DragOver,
                    // GalleryImg_DragLeave and GalleryImg_Drop serve several grids and tell them
                    // apart through sender. A drag over these grids ends either in DragLeave, when
                    // it exits without dropping, or in Drop.
                    var dropGrid = (Grid)target;
                    dropGrid.DragOver += GalleryImg_DragOver;
                    dropGrid.DragLeave += GalleryImg_DragLeave;
                    dropGrid.Drop += GalleryImg_Drop;
                    break;
                }
                case 67:
                {
                    var dropGrid = (Grid)target;
                    dropGrid.DragOver += GalleryImg_DragOver;
                    dropGrid.DragLeave += GalleryImg_DragLeave;
                    dropGrid.Drop += GalleryImg_Drop;
                    break;
                }
                case 68:
                {
                    // This grid is both a drag source and a drop target, while the border of case
                    // 69 is a drag source only. DragStarting is raised only when the element's
                    // CanDrag is true, and PointerPressed arrives first for the same gesture.
                    var dragHandleGrid = (Grid)target;
                    dragHandleGrid.DragStarting += GalleryPaneDragHandle_DragStarting;
                    dragHandleGrid.PointerPressed += GalleryPaneDragHandle_PointerPressed;
                    dragHandleGrid.DragOver += GalleryImg_DragOver;
                    dragHandleGrid.DragLeave += GalleryImg_DragLeave;
                    dragHandleGrid.Drop += GalleryImg_Drop;
                    break;
                }
                case 69:
                {
                    var dragHandleBorder = (Border)target;
                    dragHandleBorder.DragStarting += GalleryPaneDragHandle_DragStarting;
                    dragHandleBorder.PointerPressed += GalleryPaneDragHandle_PointerPressed;
                    break;
                }
                case 70:
                {
                    // ViewChanging is raised repeatedly while a pan or zoom is under way, before
                    // the view settles. KeyDown reaches this viewer only while it or an element
                    // inside it has focus.
                    var imageScrollViewer = (ScrollViewer)target;
                    imageScrollViewer.ViewChanging += ScrollViewer_ViewChanging;
                    imageScrollViewer.KeyDown += GalleryImgScv_KeyDown;
                    imageScrollViewer.RightTapped += GalleryImgScv_RightTapped;
                    break;
                }
                case 71:
                {
                    // ValueChanged fires for each step of a thumb drag, so
                    // OctFrameSlider_ValueChanged can run many times in one gesture.
                    var octFrameSlider = (Slider)target;
                    octFrameSlider.ValueChanged += OctFrameSlider_ValueChanged;
                    break;
                }
                case 72:
                {
                    // The pointer handlers form one gesture sequence: pressed, moved, then
                    // released. PointerCaptureLost is raised when pointer capture ends, including
                    // when no PointerReleased reaches this grid, so both handlers are exit points
                    // for a gesture begun in GalleryImg_PointerPressed.
                    var imageGrid = (Grid)target;
                    imageGrid.DoubleTapped += GalleryImg_DoubleTapped;
                    imageGrid.PointerPressed += GalleryImg_PointerPressed;
                    imageGrid.PointerWheelChanged += GalleryImg_PointerWheelChanged;
                    imageGrid.PointerMoved += GalleryImg_PointerMoved;
                    imageGrid.PointerReleased += GalleryImg_PointerReleased;
                    imageGrid.PointerCaptureLost += GalleryImg_PointerCaptureLost;
                    break;
                }
                case 73:
                {
                    // RightTapped is routed. If this image sits inside the scroll viewer of case
                    // 70, GalleryImgScv_RightTapped also runs after GalleryImg_RightTapped unless
                    // Handled is set.
                    var galleryImage = (Image)target;
                    galleryImage.RightTapped += GalleryImg_RightTapped;
                    galleryImage.Loaded += GalleryImg_Loaded;
                    break;
                }
                case 74:
                    // Cases 74 to 77 store feedback elements with no handlers: the progress ring,
                    // the saved and unsaved messages, and InfoBarGrid are changed by the page only
                    // through these fields.
                    progressRingMain = (ProgressRing)target;
                    break;
                case 75:
                    savedStatusMsg = (TextBlock)target;
                    break;
                case 76:
                    unsavedStatusMsg = (TextBlock)target;
                    break;
                case 77:
                    InfoBarGrid = (Grid)target;
                    break;
                case 78:
                {
                    var patientBarPanel = (StackPanel)target;
                    // The patient bar is a StackPanel, so Tapped takes the place of a Click. With
                    // no field, PatientBar_Tapped gets the panel only as sender.
                    patientBarPanel.Tapped += PatientBar_Tapped;
                    break;
                }
                case 79:
                    // Cases 79 to 82 store the action bar text blocks for the user and the
                    // patient, with no handlers.
                    txtActionBarUsernameLabel = (TextBlock)target;
                    break;
                case 80:
                    txtActionBarUsername = (TextBlock)target;
                    break;
                case 81:
                    txtActionBarPatientName = (TextBlock)target;
                    break;
                case 82:
                    txtActionBarPatientEmrIdDob = (TextBlock)target;
                    break;
                case 83:
                    borderPatientDuplicateHint = (Border)target;
                    // The duplicate hint is a Border, so Tapped is its only way to respond to the
                    // user.
                    borderPatientDuplicateHint.Tapped += borderPatientDuplicateHint_Tapped;
                    break;
                case 84:
                    PresetEyeGrid = (Grid)target;
                    break;
                case 85:
                    stackActionBarGlobalControls = (StackPanel)target;
                    break;
                case 86:
                    // btnActionBarCameraSettings, btnActionBarImgSave, btnActionBarGlobalAdd and
                    // btnActionBarGlobalMore (cases 86, 88, 89 and 92) get no Click handler here,
                    // unlike btnActionBarGlobalUnsaved and btnActionBarGlobalPatient. The menu
                    // items of cases 93 to 102 each carry their own Click handler.
                    btnActionBarCameraSettings = (AppBarButton)target;
                    break;
                case 87:
                {
                    var montageButton = (AppBarButton)target;
                    montageButton.Click += btnActionBarMontage_Click;
                    break;
                }
                case 88:
                    btnActionBarImgSave = (AppBarButton)target;
                    break;
                case 89:
                    btnActionBarGlobalAdd = (AppBarButton)target;
                    break;
                case 90:
                    btnActionBarGlobalUnsaved = (AppBarButton)target;
                    btnActionBarGlobalUnsaved.Click += btnActionBarGlobalUnsaved_Click;
                    break;
                case 91:
                    btnActionBarGlobalPatient = (AppBarButton)target;
                    btnActionBarGlobalPatient.Click += btnActionBarGlobalPatient_Click;
                    break;
                case 92:
                    btnActionBarGlobalMore = (AppBarButton)target;
                    break;
                case 93:
                    menuActionBarGlobalMoreLogout = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreLogout.Click += menuActionBarGlobalMoreLogout_Click;
                    break;
                case 94:
                    menuActionBarGlobalMoreHelp = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreHelp.Click += menuActionBarGlobalMoreHelp_Click;
                    break;
                case 95:
                    menuActionBarGlobalMoreSettings = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreSettings.Click += menuActionBarGlobalMoreSettings_Click;
                    break;
                case 96:
                    menuActionBarGlobalMoreExport = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreExport.Click += menuActionBarGlobalMoreExport_Click;
                    break;
                case 97:
                    menuActionBarGlobalAddSnapPhoto = (MenuFlyoutItem)target;
                    menuActionBarGlobalAddSnapPhoto.Click += menuActionBarGlobalAddSnapPhoto_Click;
                    break;
                case 98:
                    menuActionBarGlobalAddImport = (MenuFlyoutItem)target;
                    menuActionBarGlobalAddImport.Click += menuActionBarGlobalAddImport_Click;
                    break;
                case 99:
                    menuActionBarGlobalMoreScanImage = (MenuFlyoutItem)target;
                    break;
                case 100:
                    menuActionBarImgSave = (MenuFlyoutItem)target;
                    menuActionBarImgSave.Click += menuActionBarImgSave_Click;
                    break;
                case 101:
                    menuActionBarImgSaveSelected = (MenuFlyoutItem)target;
                    menuActionBarImgSaveSelected.Click += menuActionBarImgSaveSelected_Click;
                    break;
                case 102:
                    menuActionBarImgSaveAll = (MenuFlyoutItem)target;
                    menuActionBarImgSaveAll.Click += menuActionBarImgSaveAll_Click;
                    break;
                case 103:
                    // Opened and Closed bracket the time the camera settings flyout is visible, so
                    // state set up in flyoutCameraSettings_Opened has flyoutCameraSettings_Closed
                    // as its matching exit.
                    flyoutCameraSettings = (Flyout)target;
                    flyoutCameraSettings.Opened += flyoutCameraSettings_Opened;
                    flyoutCameraSettings.Closed += flyoutCameraSettings_Closed;
                    break;
                case 104:
                    gridCameraControls = (Grid)target;
                    break;
                case 105:
                    gridAdvCameraSettings = (Grid)target;
                    break;
                case 106:
                    // Checked and Unchecked have separate handlers, and both also fire when
                    // IsChecked is changed from code, not only by the user.
                    chkPresetEye = (CheckBox)target;
                    chkPresetEye.Checked += chkPresetEye_Checked;
                    chkPresetEye.Unchecked += chkPresetEye_Unchecked;
                    break;
                case 107:
                    btnSnapPhoto = (Button)target;
                    btnSnapPhoto.Click += btnSnapPhoto_Click;
                    break;
                case 108:
                    btnAdvCameraSettings = (Button)target;
                    btnAdvCameraSettings.Click += btnAdvCameraSettings_Click;
                    break;
                case 109:
                    txtStatus = (TextBlock)target;
                    break;
                case 110:
                    // Each crop box gets TextChanged and Loaded. TextChanged fires for every edit,
                    // including each keystroke and any Text assigned in the Loaded handler, so it
                    // can see partial or non-numeric text.
                    txtPixelsToCropY = (TextBox)target;
                    txtPixelsToCropY.TextChanged += txtPixelsToCropY_TextChanged;
                    txtPixelsToCropY.Loaded += txtPixelsToCropY_Loaded;
                    break;
                case 111:
                    txtPixelsToCropX = (TextBox)target;
                    txtPixelsToCropX.TextChanged += txtPixelsToCropX_TextChanged;
                    txtPixelsToCropX.Loaded += txtPixelsToCropX_Loaded;
                    break;
                case 112:
                    // Toggled fires whenever IsOn changes, from the user or from code, so a value
                    // set in the Loaded handler also runs the Toggled handler. The same holds for
                    // toggleRotatePhotos in case 113.
                    toggleShowPhotosFullScreen = (ToggleSwitch)target;
                    toggleShowPhotosFullScreen.Toggled += toggleShowPhotosFullScreen_Toggled;
                    toggleShowPhotosFullScreen.Loaded += toggleShowPhotosFullScreen_Loaded;
                    break;
                case 113:
                    toggleRotatePhotos = (ToggleSwitch)target;
                    toggleRotatePhotos.Toggled += toggleRotatePhotos_Toggled;
                    toggleRotatePhotos.Loaded += toggleRotatePhotos_Loaded;
                    break;
                case 114:
                    // The camera setting combos (cases 114, 116 and 119) each react to
                    // SelectionChanged, which also fires when the selection is set from code.
                    // Their text blocks txtTv, txtPictureStyle and txtISO are stored with no
                    // handlers.
                    comboTv = (ComboBox)target;
                    comboTv.SelectionChanged += comboTv_SelectionChanged;
                    break;
                case 115:
                    txtTv = (TextBlock)target;
                    break;
                case 116:
                    comboPictureStyle = (ComboBox)target;
                    comboPictureStyle.SelectionChanged += comboPictureStyle_SelectionChanged;
                    break;
                case 117:
                    txtPictureStyle = (TextBlock)target;
                    break;
                case 119:
                    comboISO = (ComboBox)target;
                    comboISO.SelectionChanged += comboISO_SelectionChanged;
                    break;
                case 120:
                    // sliderISO and comboISO are separate controls with separate handlers; nothing
                    // in this method links their values.
                    sliderISO = (Slider)target;
                    sliderISO.Loaded += sliderISO_Loaded;
                    sliderISO.ValueChanged += sliderISO_ValueChanged;
                    break;
                case 121:
                    txtISO = (TextBlock)target;
                    break;
                case 122:
                    btnApplyPreset = (Button)target;
                    break;
                case 123:
                    // The three shooting-mode radio buttons subscribe only Checked. A radio button
                    // is unchecked when another in its group is checked, which raises no handler
                    // here, so each Checked handler is the only point where a mode is entered.
                    radioShootingModesColor = (RadioButton)target;
                    radioShootingModesColor.Checked += radioShootingModesColor_Checked;
                    break;
                case 124:
                    radioShootingModesRedFree = (RadioButton)target;
                    radioShootingModesRedFree.Checked += radioShootingModesRedFree_Checked;
                    break;
                case 125:
                    radioShootingModesFA = (RadioButton)target;
                    radioShootingModesFA.Checked += radioShootingModesFA_Checked;
                    break;
                case 126:
                    // Only Loaded is attached to comboCameras, so nothing in this method reacts to
                    // a new selection; btnConnect_Click in case 127 is the action wired next to
                    // it.
                    comboCameras = (ComboBox)target;
                    comboCameras.Loaded += comboCameras_Loaded;
                    break;
                case 127:
                    btnConnect = (Button)target;
                    btnConnect.Click += btnConnect_Click;
                    break;
                case 128:
                    PresetEye = (StackPanel)target;
                    break;
                case 129:
                    // OD and OS have their own Checked handlers but share btnTogglePreset_Loaded
                    // and btnTogglePreset_Unchecked, which can tell the two buttons apart only by
                    // sender.
                    btnTogglePresetOD = (AppBarToggleButton)target;
                    btnTogglePresetOD.Checked += btnTogglePresetOD_Checked;
                    btnTogglePresetOD.Loaded += btnTogglePreset_Loaded;
                    btnTogglePresetOD.Unchecked += btnTogglePreset_Unchecked;
                    break;
                case 130:
                    btnTogglePresetOS = (AppBarToggleButton)target;
                    btnTogglePresetOS.Checked += btnTogglePresetOS_Checked;
                    btnTogglePresetOS.Loaded += btnTogglePreset_Loaded;
                    btnTogglePresetOS.Unchecked += btnTogglePreset_Unchecked;
                    break;
                case 131:
                    backButton = (Button)target;
                    backButton.Click += backButton_Click;
                    break;
                case 132:
                    pageTitle = (TextBlock)target;
                    break;
            }
            // Set after the switch on every call, whatever the id and even for ids with no case,
            // so it becomes true on the first connection and stays true. If a cast or subscription
            // throws, this line is skipped for that call.
            _contentLoaded = true;
        }
    }
}
