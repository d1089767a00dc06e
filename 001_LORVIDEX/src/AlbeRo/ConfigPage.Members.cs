using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>
    /// Shared helpers of the settings page's pieces: the settings container, the UI sections each piece's
    /// awaited work runs in (named for telemetry and breadcrumbs), text normalising and the messages.
    /// </summary>
    public sealed partial class ConfigPage
    {
        /// <summary>The app's LocalSettings, where the pieces store the values the connectors read.</summary>
        private static ApplicationDataContainer mAppSettings => App.mAppSettings;

        /// <summary>Runs awaited work inside the named UI section.</summary>
        internal static async Task InUiSection(string name, Func<Task> work)
        {
            using (App.EnterUiSection(name))
            {
                await work();
            }
        }

        /// <summary>Runs awaited work inside the named UI section and hands back its result.</summary>
        internal static async Task<T> InUiSection<T>(string name, Func<Task<T>> work)
        {
            using (App.EnterUiSection(name))
            {
                return await work();
            }
        }

        /// <summary>The text trimmed, or null when it is empty.</summary>
        private static string NormalizeConfigText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>The non-empty parts, trimmed, joined with the separator.</summary>
        private static string JoinDisplayParts(string separator, IEnumerable<string> parts)
        {
            return string.Join(separator, (parts ?? Enumerable.Empty<string>()).Select(NormalizeConfigText).Where(p => p != null));
        }

        /// <summary>Turns the remote query/retrieve buttons off while a remote operation runs, and on again after.</summary>
        private void SetRemoteQueryRetrieveButtonsEnabled(bool enabled)
        {
            foreach (Control button in new Control[] { btnRemoteScuCreateGenericRemotePacsProfile, btnRemoteScuNewSource })
            {
                if (button != null)
                {
                    button.IsEnabled = enabled;
                }
            }
        }

        /// <summary>Turns the worklist buttons off while a worklist operation runs, and on again after.</summary>
        private void SetModalityWorklistButtonsEnabled(bool enabled)
        {
            foreach (Control button in new Control[] { btnModalityWorklistClear, btnModalityWorklistRefresh, btnModalityWorklistReload, btnModalityWorklistRemoveSelected, btnMwlSourceAudit })
            {
                if (button != null)
                {
                    button.IsEnabled = enabled;
                }
            }
        }

        /// <summary>The IMAGEnet 5 list can be searched again once no search or import is running.</summary>
        private void UpdateImageNet5BrowseEnabled()
        {
            bool idle = !mImageNet5SearchInFlight && !mImageNet5ImportInFlight;
            if (btnImageNet5Browse != null)
            {
                btnImageNet5Browse.IsEnabled = idle;
            }

            if (txtImageNet5Search != null)
            {
                txtImageNet5Search.IsEnabled = idle;
            }
        }

        /// <summary>Holds the CIRRUS folder buttons and switch while the folder is being set up, and gives them back after.</summary>
        private void SetCirrusBusy(bool busy)
        {
            foreach (Control control in new Control[] { btnChooseCirrusFolder, btnCirrusUseTypedPath, btnCirrusRetryParked, btnCirrusTestFolder, toggleCirrusConnector })
            {
                if (control != null)
                {
                    control.IsEnabled = !busy;
                }
            }
        }

        /// <summary>Shows the DICOM receiver's state (listening on which address and port, or why not).</summary>
        private void ApplyDicomStatus(DicomReceiver.ListenerStatus status)
        {
            if (txtDicomStatus == null)
            {
                return;
            }

            if (status == null)
            {
                txtDicomStatus.Text = "The DICOM receiver has not started.";
                return;
            }

            string line = status.IsListening
                ? "Listening as " + (status.AETitle ?? string.Empty) + " on " + (status.IPAddress ?? string.Empty) + ":" + status.Port
                : status.Message ?? "The DICOM receiver is stopped.";
            txtDicomStatus.Text = string.IsNullOrWhiteSpace(status.Details) ? line : line + " — " + status.Details;
        }

        /// <summary>Tells the user something they need to act on.</summary>
        private static Task AnnounceToUser(string message)
        {
            return Utils.ShowOKDialogAsync(message, "DradeZa");
        }

        /// <summary>Writes a line to the app's support log (what the support bundle collects).</summary>
        private static void Log(string message)
        {
            _ = App.AppendSupportDiagnosticAsync("ConfigPage", message);
        }

        private static void Log(Exception exception)
        {
            _ = App.AppendSupportDiagnosticAsync("ConfigPage", exception?.Message ?? string.Empty, exception);
        }

        private static void LogImageNet(string message)
        {
            _ = App.AppendSupportDiagnosticAsync("ImageNet5", message);
        }

        private static Task ShowMessage(string title, string message)
        {
            return Utils.ShowOKDialogAsync(message, title);
        }

        private static Task ShowMessageAsync(string title, string message)
        {
            return Utils.ShowOKDialogAsync(message, title);
        }

        private static Task ShowErrorMessageAsync(string message)
        {
            return Utils.ShowOKDialogAsync(message, "Something went wrong");
        }
    }

    /// <summary>The state the settings page's pieces keep between their handlers.</summary>
    public sealed partial class ConfigPage
    {
        private bool mApplyingConnectorTabs;
        private bool mCellChekBrowseInFlight;
        private bool mCellChekConfirmOpen;
        private bool mCellChekFilterHydrating;
        private long mCellChekFolderCacheUtcTicks;
        private string mCellChekFolderPathCache;
        private Windows.UI.Xaml.DispatcherTimer mCellChekHealthTimer;
        private bool mCellChekHydrating;
        private string mCellChekLastScope;
        private bool mCellChekListLoadedOnce;
        private System.Threading.CancellationTokenSource mCellChekPageCts;
        private int mCellChekPageGeneration;
        private int mCellChekPageIndex;
        private int mCellChekPageSize;
        private bool mCellChekPickerActive;
        private string mCellChekQuery;
        private bool mCellChekRefreshInFlight;
        private long mCellChekReloadUtcTicks;
        private bool mCellChekReloadWanted;
        private bool mCellChekShowPictures;
        private string mCellChekStaleSentence;
        private bool mCellChekTableWired;
        private string mCirrusChosenPath;
        private bool mCirrusFolderKnown;
        private bool mCirrusFolderLineInFlight;
        private long mCirrusFolderLineUtcTicks;
        private bool mCirrusHydrating;
        private long mCirrusParkedUtcTicks;
        private bool mCirrusPickerActive;
        private bool mCirrusProbeInFlight;
        private bool mCirrusRetryInFlight;
        private string mCirrusRetryNote;
        private long mCirrusRetryNoteUtcTicks;
        private DeviceShareCodePanel mCirrusShareCode;
        private bool mCirrusTabFlagHydrating;
        private Windows.UI.Xaml.DispatcherTimer mCirrusTimer;
        private bool mConnectorFromList;
        private bool mConnectorListQuiet;
        private bool mConnectorOffConfirmed;
        private Dictionary<string, PivotItem> mConnectorTabs;
        private bool? mConnectorsMoreOpen;
        private bool mConnectorsNavigatedAway;
        private readonly HashSet<string> mConnectorsOpenedThisVisit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool mConnectorsRefreshAgain;
        private bool mConnectorsRefreshInFlight;
        private string mConnectorsSignature;
        private Windows.UI.Xaml.DispatcherTimer mConnectorsTimer;
        private System.Collections.ObjectModel.ObservableCollection<Device> mDevices;
        private Windows.UI.Core.CoreDispatcher mDispatcher;
        private bool mEyeSuiteBrowseInFlight;
        private int mEyeSuiteChecksInFlight;
        private bool mEyeSuiteConfirmOpen;
        private long mEyeSuiteDeferredSinceUtcTicks;
        private bool mEyeSuiteFilterHydrating;
        private long mEyeSuiteFolderCacheUtcTicks;
        private string mEyeSuiteFolderPathCache;
        private Windows.UI.Xaml.DispatcherTimer mEyeSuiteHealthTimer;
        private bool mEyeSuiteHydrating;
        private bool mEyeSuiteImageDeviceFilling;
        private string mEyeSuiteImagesPathCache;
        private long mEyeSuiteImagesPathCacheUtcTicks;
        private bool mEyeSuiteImagesPickerActive;
        private bool mEyeSuiteImagesTestInFlight;
        private string mEyeSuiteLastScope;
        private bool mEyeSuiteListLoadedOnce;
        private long mEyeSuiteOfferConfirmUntilUtcTicks;
        private System.Threading.CancellationTokenSource mEyeSuitePageCts;
        private int mEyeSuitePageGeneration;
        private int mEyeSuitePageIndex;
        private bool mEyeSuitePauseConfirmOpen;
        private int mEyeSuitePendingPage;
        private bool mEyeSuitePickerActive;
        private bool mEyeSuitePointerOverList;
        private bool mEyeSuiteRefreshInFlight;
        private long mEyeSuiteReloadUtcTicks;
        private bool mEyeSuiteReloadWanted;
        private string mEyeSuiteReportsKey;
        private long mEyeSuiteReportsLoadedUtcTicks;
        private bool mEyeSuiteReportsLoading;
        private bool mEyeSuiteReportsWired;
        private DeviceShareCodePanel mEyeSuiteShareCode;
        private bool mEyeSuiteShowPrintouts;
        private string mEyeSuiteStaleSentence;
        private bool mEyeSuiteTableWired;
        private bool mEyeSuiteTestInFlight;
        private bool mHeyexAutoFindAttempted;
        private bool mHeyexBackgroundRefreshLanded;
        private bool mHeyexBrowseInFlight;
        private long mHeyexBrowseRefreshedUtcTicks;
        private int mHeyexEndpointAliveCount3456;
        private int mHeyexEndpointAppColouredCount3456;
        private int mHeyexEndpointCount3456;
        private int mHeyexEndpointHandshakeFailCount3456;
        private int mHeyexEndpointHostCount3456;
        private int mHeyexEndpointUsableCount3456;
        private bool mHeyexFindCancelRequested;
        private bool mHeyexFindInFlight;
        private bool mHeyexFindRerunWanted;
        private long mHeyexFolderCacheUtcTicks;
        private Windows.UI.Xaml.DispatcherTimer mHeyexHealthTimer;
        private bool mHeyexHydrating;
        private bool mHeyexImportInFlight;
        private bool mHeyexKeepImportStatus;
        private string mHeyexLastScope;
        private int mHeyexListGeneration;
        private bool mHeyexListLoadedOnce;
        private int mHeyexListRequest;
        private int mHeyexPageGeneration;
        private int mHeyexPageIndex;
        private bool mHeyexProbeInFlight;
        private bool mHeyexQuietListInFlight;
        private bool mHeyexRefreshInFlight;
        private string mHeyexRefreshedWords;
        private bool mHeyexRepageWanted;
        private bool mHeyexServerFindInFlight;
        private bool mHeyexStale;
        private bool mImageNet5ActivityInFlight;
        private bool mImageNet5BrowseInFlight;
        private int mImageNet5BrowsePageIndex;
        private bool mImageNet5DatabaseListInFlight;
        private string mImageNet5DatabasesAutoListedFor;
        private int mImageNet5DefaultPageSize;
        private bool mImageNet5DiscoveryInFlight;
        private bool mImageNet5DiscoveryRan;
        private bool mImageNet5GrantActive;
        private Windows.UI.Xaml.DispatcherTimer mImageNet5HealthTimer;
        private bool mImageNet5ImportInFlight;
        private bool mImageNet5KeepImportStatus;
        private bool mImageNet5LastProbeOk;
        private bool mImageNet5ListLoadedOnce;
        private bool mImageNet5OctArchivePickerActive;
        private int mImageNet5PageGeneration;
        private int mImageNet5PageIndex;
        private bool mImageNet5ProbeAttempted;
        private bool mImageNet5ProbeInFlight;
        private long mImageNet5ProbeRefreshedUtcTicks;
        private bool mImageNet5RefreshInFlight;
        private string mImageNet5ResultServer;
        private bool mImageNet5RootsAutoExpanded;
        private bool mImageNet5SearchInFlight;
        private bool mImageNet5SettingsHydrating;
        private bool mImageNet5SetupCodeInFlight;
        private DateTime mImageNet5SetupSwitchAskedUtc;
        private string mImageNet5SetupSwitchPending;
        private int mImageNet5ShownGeneration;
        private bool mImageNet5TestInFlight;
        private bool mKeepAddressBusy;
        private bool mKeratographHydrating;
        private bool mKeratographRefreshInFlight;
        private Windows.UI.Xaml.DispatcherTimer mKeratographTimer;
        private string mLastDicomWebAuditPath;
        private bool mLoadingDeviceProfile;
        private bool mLocalDataMoveActive;
        private bool mLocalDataNavigatedAway;
        private bool mLocalDataPickerActive;
        private Windows.UI.Xaml.DispatcherTimer mLocalDataTimer;
        private bool mNetworkFactsSubscribed;
        private int mOptosAdvanceBrowseGeneration;
        private bool mOptosAdvanceBrowseInFlight;
        private bool mOptosAdvanceDiscoveryInFlight;
        private bool mOptosAdvanceFindDatabasesInFlight;
        private string mOptosAdvanceFolderCheckKey;
        private Task mOptosAdvanceFolderCheckRun;
        private string mOptosAdvanceFolderLookLogged;
        private bool mOptosAdvanceHasNextPage;
        private bool mOptosAdvanceImportInFlight;
        private string mOptosAdvanceLastScope;
        private bool mOptosAdvanceListLoadedOnce;
        private long mOptosAdvanceLookDueUtcTicks;
        private Task mOptosAdvanceLookRun;
        private int mOptosAdvancePageGeneration;
        private int mOptosAdvancePageIndex;
        private bool mOptosAdvanceRefreshInFlight;
        private bool mOptosAdvanceTableWired;
        private bool mOptosLocalFolderPickerActive;
        private Windows.UI.Xaml.DispatcherTimer mOptosLocalHealthTimer;
        private bool mOptosLocalRefreshInFlight;
        private bool mOptosLocalSettingsHydrating;
        private DeviceShareCodePanel mOptosLocalShareCode;
        private long mOptosPreviewRefreshedUtcTicks;
        private long mOptosVisitReloadUtcTicks;
        private bool mOptosVisitSourceChosen;
        private bool mPushedSubjectExamplesPending;
        private bool mRemoteSourceEditorHasUnsavedChanges;
        private int mRemoteStudyDetailLoadVersion;
        private string mSelectedProfileSuggestionSourceKey;
        private bool mSettingsHydrating;
        private bool mSharingRunning;
        private bool mSuppressDicomRestart;
        private bool mSuppressHeyexSelectionChange;
        private bool mTrialSettingsHydrating;
        private StorageFolder mWatchFolder;
        private static Windows.UI.Xaml.Media.SolidColorBrush sCellChekAmberBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sCellChekGreenBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sCellChekGreyBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sCellChekLightBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sCellChekRedBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sEyeSuiteAmberBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sEyeSuiteGreenBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sEyeSuiteGreyBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sEyeSuiteImagesPlainBrush;
        private static Windows.UI.Xaml.Media.SolidColorBrush sEyeSuiteRedBrush;
        private static long sHeyexAutoFindUtcTicks;
        private static ConfigPage sSharingPage;
        private bool mHeyexRootSet;
        private readonly System.Collections.ObjectModel.ObservableCollection<EyeSuitePatientVm> mEyeSuitePatients = new System.Collections.ObjectModel.ObservableCollection<EyeSuitePatientVm>();
        private readonly System.Collections.ObjectModel.ObservableCollection<EyeSuiteReportVm> mEyeSuiteReports = new System.Collections.ObjectModel.ObservableCollection<EyeSuiteReportVm>();
        private readonly System.Collections.ObjectModel.ObservableCollection<OptosAdvanceVisitVm> mOptosAdvanceVisits = new System.Collections.ObjectModel.ObservableCollection<OptosAdvanceVisitVm>();
        private readonly System.Collections.ObjectModel.ObservableCollection<string> mImageNet5Databases = new System.Collections.ObjectModel.ObservableCollection<string>();
        private List<DiscoveredSqlServerInstance> mOptosAdvanceServers = new List<DiscoveredSqlServerInstance>();
        private readonly Dictionary<string, EyeSuiteRefusal> mEyeSuiteRefusals = new Dictionary<string, EyeSuiteRefusal>(StringComparer.Ordinal);
        private readonly Dictionary<string, EyeSuiteKnownCloud> mEyeSuiteCloudByPatient = new Dictionary<string, EyeSuiteKnownCloud>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> mEyeSuiteRecheckLooks = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> mEyeSuiteRecheckDue = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> mCellChekRecheckDue = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly HashSet<string> mEyeSuiteCheckingPatients = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> mConnectorsShown = new List<string>();
        private List<string> mThisPcNames;
        private LORVIDEX.Core.Garvilia.CellChekBrowseFilter mCellChekFilter;
        private OptosVisitSource mOptosVisitSource;
        private LORVIDEX.Core.OptosAdvance.OptosAdvanceBrowseWindow mEyeSuiteWindow;
        private LORVIDEX.Core.OptosAdvance.OptosAdvanceBrowseWindow mCellChekWindow;
        private bool mConnectorSwitchQuiet;
        private Dictionary<string, ConnectorProbe> mConnectorProbes;
        private Dictionary<string, ConnectorSwitch> mConnectorSwitchesById;
        private Dictionary<ToggleSwitch, ConnectorSwitch> mConnectorSwitchesByToggle;

        /// <summary>How the connectors list asks a connector whether it is set up, where it reads from and whether it runs.</summary>
        private sealed class ConnectorProbe
        {
            public Func<bool> IsSetUp { get; set; }
            public Func<string> Where { get; set; }
            public Func<bool> IsRunning { get; set; }
        }

        /// <summary>A connector's on/off switch on its tab title: what turning it on or off does, and the folder to pick first.</summary>
        private sealed class ConnectorSwitch
        {
            public string Id { get; set; }
            public ToggleSwitch Toggle { get; set; }
            public Windows.UI.Xaml.RoutedEventHandler Apply { get; set; }
            public Func<bool> IsHydrating { get; set; }
            public Func<Task> PickFirst { get; set; }
        }
        private LORVIDEX.Core.Heidelberg.HeyexBrowseWindow mHeyexWindow;
        private LORVIDEX.Core.Heidelberg.HeyexBrowseQuery mHeyexShownQuery;
        private string mHeyexShownScope;
        private string mHeyexShownGeneration;
    }
}
