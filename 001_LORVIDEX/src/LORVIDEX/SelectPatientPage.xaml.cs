/*
 * Stores elements created from the page's markup in the page's fields and attaches the page's
 * event handlers to them. The XAML loader calls Connect once for each connected element, passing a
 * numeric id and the element. A switch on that id casts the element to its expected control type,
 * keeps it in a field and, for interactive elements, subscribes the handlers. The ids and types
 * here must match the numbering the markup uses: a wrong type makes the cast throw
 * InvalidCastException, and a shifted id puts an element in the wrong field. Every call, whatever
 * the id, ends by setting the content-loaded flag.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page, IComponentConnector, IComponentConnector2
    {
        /// <summary>
        /// Takes one element per call, so each field stays null until its id has been passed in.
        /// Code that runs before all ids have arrived cannot rely on these fields.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            // An id that matches no case leaves the switch without storing or wiring anything. For
            // example, id 25 matches no case, so only the flag at the end is set.
            switch (connectionId)
            {
                case 1:
                    pageRoot = (Page)target;
                    break;
                case 2:
                    // The three main layout grids are kept only as references; no events are
                    // attached to them here.
                    ActionBarGrid = (Grid)target;
                    break;
                case 3:
                    MainViewPortGrid = (Grid)target;
                    break;
                case 4:
                    StatusBarGrid = (Grid)target;
                    break;
                case 5:
                    canvasLiveTower = (Canvas)target;
                    break;
                case 6:
                    canvasActivityMessage = (Canvas)target;
                    break;
                case 7:
                    StatusBar = (AppBarButton)target;
                    break;
                case 8:
                    SelectPatientBodyGrid = (Grid)target;
                    break;
                case 9:
                    // The visual state group and its two states are kept as fields so code can
                    // refer to them directly.
                    SelectPatientLayoutStates = (VisualStateGroup)target;
                    break;
                case 10:
                    CompactThreeColumnLayout = (VisualState)target;
                    break;
                case 11:
                    WideThreeColumnLayout = (VisualState)target;
                    break;
                case 12:
                    // The three column definitions are kept so code can reach them by reference.
                    FindColumn = (ColumnDefinition)target;
                    break;
                case 13:
                    ResultsColumn = (ColumnDefinition)target;
                    break;
                case 14:
                    TodayColumn = (ColumnDefinition)target;
                    break;
                case 15:
                    SearchForm = (StackPanel)target;
                    break;
                case 16:
                    ResultsPanel = (Border)target;
                    break;
                case 17:
                    RightRail = (Grid)target;
                    break;
                case 18:
                    Panel1 = (StackPanel)target;
                    break;
                case 19:
                    boxActivityFeed = (Border)target;
                    break;
                case 20:
                    btnUnsaved = (Button)target;
                    // The handler is attached as soon as the button is stored, so each click that
                    // follows reaches btnUnsaved_Click.
                    btnUnsaved.Click += btnUnsaved_Click;
                    break;
                case 21:
                    txtBtnQuarantined = (TextBlock)target;
                    break;
                case 22:
                    txtBtnUnsaved = (TextBlock)target;
                    break;
                case 23:
                    txtActivityFeedHeader = (TextBlock)target;
                    // A TextBlock has no Click event, so the header uses Tapped. The handler must
                    // therefore take a TappedRoutedEventArgs, even though its name ends in _Click.
                    txtActivityFeedHeader.Tapped += txtActivityFeed_Click;
                    break;
                case 24:
                    listRecentActivity = (ListView)target;
                    // ListView raises ItemClick only when IsItemClickEnabled is true, so this
                    // handler depends on that setting in the markup.
                    listRecentActivity.ItemClick += listRecentActivity_ItemClick;
                    break;
                case 26:
                    listStatsImagesPerDevice = (ListView)target;
                    listStatsImagesPerDevice.ItemClick += listStatsImagesPerDevice_ItemClick;
                    break;
                case 28:
                    txtDeviceStatsHeader = (TextBlock)target;
                    txtDeviceStatsHeader.Tapped += txtDeviceStats_Click;
                    break;
                case 29:
                    txtTodayUnsavedStat = (TextBlock)target;
                    break;
                case 30:
                    txtTodaySavedStat = (TextBlock)target;
                    break;
                case 31:
                    txtTodayCapturedStat = (TextBlock)target;
                    break;
                case 32:
                    txtTodayPatientsStat = (TextBlock)target;
                    break;
                case 33:
                    txtLiveStatus = (TextBlock)target;
                    break;
                case 34:
                    progressRing = (ProgressRing)target;
                    break;
                case 35:
                    // The results list gets three handlers. When both item clicking and selection
                    // are enabled, one click can raise both ItemClick and SelectionChanged.
                    // RightTapped is handled separately.
                    listViewResults = (ListView)target;
                    listViewResults.ItemClick += listViewResults_ItemClick;
                    listViewResults.RightTapped += listViewResults_RightTapped;
                    listViewResults.SelectionChanged += listViewResults_SelectionChanged;
                    break;
                case 36:
                    searchAllLocationsMessage = (TextBlock)target;
                    searchAllLocationsMessage.Tapped += searchAllLocationsMessage_Tapped;
                    break;
                case 38:
                    {
                        // This button is held only in a local, so no page field refers to it
                        // afterwards. Its handlers can reach it only through their sender
                        // argument. It receives Click, Loaded and DataContextChanged handlers.
                        Button scheduleToggle = (Button)target;
                        scheduleToggle.Click += btnScheduleToggle_Click;
                        scheduleToggle.Loaded += btnScheduleToggle_Loaded;
                        scheduleToggle.DataContextChanged += btnScheduleToggle_DataContextChanged;
                    }
                    break;
                case 39:
                    ((Border)target).Tapped += txtSortSaved_Tapped;
                    break;
                case 40:
                    ((Border)target).Tapped += txtSortExam_Tapped;
                    break;
                case 41:
                    txtSortExam = (TextBlock)target;
                    break;
                case 42:
                    txtSortSaved = (TextBlock)target;
                    break;
                case 43:
                    // Each of the four scope borders gets its own Tapped handler. Their text
                    // labels arrive separately, under ids 47 to 50.
                    scopeRecent = (Border)target;
                    scopeRecent.Tapped += scopeRecent_Tapped;
                    break;
                case 44:
                    scopeToday = (Border)target;
                    scopeToday.Tapped += scopeToday_Tapped;
                    break;
                case 45:
                    scopeUnsaved = (Border)target;
                    scopeUnsaved.Tapped += scopeUnsaved_Tapped;
                    break;
                case 46:
                    scopeAll = (Border)target;
                    scopeAll.Tapped += scopeAll_Tapped;
                    break;
                case 47:
                    txtScopeAll = (TextBlock)target;
                    break;
                case 48:
                    txtScopeUnsaved = (TextBlock)target;
                    break;
                case 49:
                    txtScopeToday = (TextBlock)target;
                    break;
                case 50:
                    txtScopeRecent = (TextBlock)target;
                    break;
                case 51:
                    // The results header icon and the header text each get their own Tapped
                    // handler.
                    resultsHeaderIcon = (Border)target;
                    resultsHeaderIcon.Tapped += resultsHeaderIcon_Tapped;
                    break;
                case 52:
                    txtListViewResultsHeader = (TextBlock)target;
                    txtListViewResultsHeader.Tapped += txtListViewResultsHeader_Tapped;
                    break;
                case 53:
                    // The quick search box reacts both to edits of its text and to key presses.
                    txtQuickSearch = (TextBox)target;
                    txtQuickSearch.TextChanged += txtQuickSearch_TextChanged;
                    txtQuickSearch.KeyDown += txtQuickSearch_KeyDown;
                    break;
                case 54:
                    txtLastname = (TextBox)target;
                    // Each name and id text box gets both a KeyUp and a KeyDown handler. The same
                    // pattern repeats for ids 54 to 57, with a separate handler per box.
                    txtLastname.KeyUp += txtLastname_KeyUp;
                    txtLastname.KeyDown += txtLastname_KeyDown;
                    break;
                case 55:
                    txtFirstname = (TextBox)target;
                    txtFirstname.KeyUp += txtFirstname_KeyUp;
                    txtFirstname.KeyDown += txtFirstname_KeyDown;
                    break;
                case 56:
                    txtMiddleInitial = (TextBox)target;
                    txtMiddleInitial.KeyUp += txtMiddleInitial_KeyUp;
                    txtMiddleInitial.KeyDown += txtMiddleInitial_KeyDown;
                    break;
                case 57:
                    txtEmrId = (TextBox)target;
                    txtEmrId.KeyUp += txtEmrId_KeyUp;
                    txtEmrId.KeyDown += txtEmrId_KeyDown;
                    break;
                case 58:
                    // The gender combo box is only hooked on Loaded. No selection handler is
                    // attached here.
                    comboGender = (ComboBox)target;
                    comboGender.Loaded += comboGender_Loaded;
                    break;
                case 59:
                    btnSearch = (Button)target;
                    btnSearch.Click += btnSearch_Click;
                    break;
                case 60:
                    btnDelete = (Button)target;
                    btnDelete.Click += btnDelete_Click;
                    break;
                case 61:
                    btnScan = (Button)target;
                    btnScan.Click += btnScan_Click;
                    break;
                case 62:
                    btnCancel = (Button)target;
                    btnCancel.Click += btnCancel_Click;
                    break;
                case 63:
                    btnAdd = (Button)target;
                    btnAdd.Click += btnAdd_Click;
                    break;
                case 64:
                    txtDobMonth = (TextBox)target;
                    // The month, day and year boxes share this BeforeTextChanging handler. That
                    // event fires before the text changes and can cancel the edit. Any rule that
                    // differs between the three boxes has to be decided by inspecting the sender.
                    txtDobMonth.BeforeTextChanging += txtDOB_BeforeTextChanging;
                    txtDobMonth.TextChanging += txtDobMonthDay_TextChanging;
                    // Month and day share their TextChanging and LosingFocus handlers. The year
                    // box gets its own TextChanging handler at id 66 and no LosingFocus handler,
                    // so focus leaving the year box triggers nothing wired here.
                    txtDobMonth.LosingFocus += txtDobMonthDay_LosingFocus;
                    break;
                case 65:
                    txtDobDay = (TextBox)target;
                    txtDobDay.BeforeTextChanging += txtDOB_BeforeTextChanging;
                    txtDobDay.TextChanging += txtDobMonthDay_TextChanging;
                    txtDobDay.LosingFocus += txtDobMonthDay_LosingFocus;
                    break;
                case 66:
                    txtDobYear = (TextBox)target;
                    txtDobYear.BeforeTextChanging += txtDOB_BeforeTextChanging;
                    txtDobYear.TextChanging += txtDobYear_TextChanging;
                    break;
                case 67:
                    InfoBarGrid = (Grid)target;
                    break;
                case 68:
                    comboLocations = (ComboBox)target;
                    // SelectionChanged also fires when code changes the combo box's selection, not
                    // only when the user does. The handler therefore runs for programmatic
                    // selection changes too.
                    comboLocations.SelectionChanged += comboLocations_SelectionChanged;
                    break;
                case 69:
                    txtActionBarUsername = (TextBlock)target;
                    break;
                case 70:
                    txtActionBarPatientName = (TextBlock)target;
                    break;
                case 71:
                    txtActionBarPatientEmrIdDob = (TextBlock)target;
                    break;
                case 72:
                    stackActionBarGlobalControls = (StackPanel)target;
                    break;
                case 73:
                    // Each global action bar button gets its own Click handler.
                    btnActionBarGlobalPatient = (AppBarButton)target;
                    btnActionBarGlobalPatient.Click += btnActionBarGlobalPatient_Click;
                    break;
                case 74:
                    btnActionBarGlobalUnsaved = (AppBarButton)target;
                    btnActionBarGlobalUnsaved.Click += btnActionBarGlobalUnsaved_Click;
                    break;
                case 75:
                    gridActionBarDuplicates = (Grid)target;
                    break;
                case 76:
                    btnActionBarGlobalConfig = (AppBarButton)target;
                    btnActionBarGlobalConfig.Click += btnActionBarGlobalConfig_Click;
                    break;
                case 77:
                    btnActionBarGlobalDicomHub = (AppBarButton)target;
                    btnActionBarGlobalDicomHub.Click += btnActionBarGlobalDicomHub_Click;
                    break;
                case 78:
                    btnActionBarGlobalConnections = (AppBarButton)target;
                    btnActionBarGlobalConnections.Click += btnActionBarGlobalConnections_Click;
                    break;
                case 79:
                    // The More button has no handler of its own. Its menu items, ids 80 to 84,
                    // each carry their own Click handler.
                    btnActionBarGlobalMore = (AppBarButton)target;
                    break;
                case 80:
                    menuActionBarGlobalMoreLogout = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreLogout.Click += menuActionBarGlobalMoreLogout_Click;
                    break;
                case 81:
                    menuActionBarGlobalMoreHelp = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreHelp.Click += menuActionBarGlobalMoreHelp_Click;
                    break;
                case 82:
                    menuActionBarGlobalMoreSettings = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreSettings.Click += menuActionBarGlobalMoreSettings_Click;
                    break;
                case 83:
                    menuActionBarGlobalMoreExport = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreExport.Click += menuActionBarGlobalMoreExport_Click;
                    break;
                case 84:
                    menuActionBarGlobalMoreCheckDuplicates = (MenuFlyoutItem)target;
                    menuActionBarGlobalMoreCheckDuplicates.Click += menuActionBarGlobalMoreCheckDuplicates_Click;
                    break;
                case 85:
                    // The duplicates button's count is shown through the border and text stored
                    // under ids 86 and 87.
                    btnActionBarGlobalDuplicates = (AppBarButton)target;
                    btnActionBarGlobalDuplicates.Click += btnActionBarGlobalDuplicates_Click;
                    break;
                case 86:
                    borderDuplicateCount = (Border)target;
                    break;
                case 87:
                    txtDuplicateCount = (TextBlock)target;
                    break;
                case 88:
                    // The back button is kept without any handler attached here.
                    backButton = (Button)target;
                    break;
                case 89:
                    pageTitle = (TextBlock)target;
                    break;
                case 90:
                    // This text box is stored with no events attached.
                    txtFocusTarget = (TextBox)target;
                    break;
            }
            // The flag is set after every call, including calls whose id matches no case. It
            // therefore shows that Connect has run, not that any particular field has been filled.
            _contentLoaded = true;
        }
    }
}
