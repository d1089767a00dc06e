using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.OptosAdvance;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>The settings page's own state that several pieces share: caches, timings, the running background work.</summary>
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Builds the view, then the connector switches and tabs (InitializeConnectors: the tabs the route in OnNavigatedTo
        /// picks from); Page_Loaded loads the settings once the page is shown.
        /// </summary>
        public ConfigPage()
        {
            InitializeComponent();
            InitializeConnectors();
            Loaded += Page_Loaded;
        }

        /// <summary>
        /// Opens the section a caller names: "network" (AddressChangeBanner), "optos", "imagenet", "heyex" (the connections
        /// dashboard), or any route ShowConfigRoute knows; without one the Connectors list shows.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is string route)
            {
                ShowConfigRoute(route);
            }
        }

        /// <summary>Leaving the page: the work it started stops updating it.</summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            mConnectorsNavigatedAway = true;
            mLocalDataNavigatedAway = true;
            mLocalDataTimer?.Stop();
            base.OnNavigatedFrom(e);
        }

        /// <summary>The folder chosen for support downloads (bundles, reports), kept in the FutureAccessList under this token.</summary>
        private const string SupportDownloadsFolderToken = "SupportDownloadsFolderToken";

        /// <summary>How long the CellChek folder's path is shown from the cache before the folder is opened again.</summary>
        private static readonly TimeSpan CellChekFolderCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>The Optos visit list is reloaded on a copy at most this often.</summary>
        private static readonly TimeSpan OptosVisitReloadDebounce = TimeSpan.FromSeconds(5);

        /// <summary>The Optos preview is refreshed at most this often.</summary>
        private static readonly TimeSpan OptosPreviewRefreshInterval = TimeSpan.FromMinutes(1);

        /// <summary>The HEYEX list is read again by itself at most this often.</summary>
        private static readonly TimeSpan HeyexBrowseAutoRefreshInterval = TimeSpan.FromMinutes(1);

        /// <summary>The network is searched for HEYEX servers by itself at most this often.</summary>
        private static readonly TimeSpan HeyexAutoFindInterval = TimeSpan.FromMinutes(10);

        private Dictionary<string, ConnectorListFacts> mConnectorFacts;
        private OptosAdvanceCardView mOptosAdvanceCardView;
        private bool mOptosAdvancePickerFallback;
        private long mOptosAdvanceCopiedAtLastTableLoad;
        private OptosAdvanceBrowseWindow mOptosAdvanceWindow;
        private Task<HeyexBrowseRefreshOutcome> mHeyexBackgroundRefresh;
        private CancellationTokenSource mHeyexFindCancel;
        private readonly List<string> mDeviceTemplateParts = new List<string>();
        private Device mSelectedInterpretationDevice;
        private readonly ObservableCollection<DiscoveredSqlServerInstance> mImageNet5Servers = new ObservableCollection<DiscoveredSqlServerInstance>();
        private int mCellChekLoadedVersion = -1;
        private int mEyeSuiteLoadedVersion = -1;
        private CancellationTokenSource mEyeSuitePreviewFolderCts;

        /// <summary>The changed PC address last reported (announced once per change).</summary>
        private string mReportedAddressGone;

        /// <summary>The sharing run whose result the device cards show.</summary>
        private string mAppliedRunId;

        /// <summary>The device setups already reported as handed out with an old path ("deviceId|path").</summary>
        private readonly HashSet<string> mReportedStaleSetups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The facts of a connector's card: the last read, or read now when the switch has changed since.</summary>
        private ConnectorListFacts ConnectorFactsFor(ConnectorCatalogEntry entry) => LastFactsOrNow(entry);
    }
}
