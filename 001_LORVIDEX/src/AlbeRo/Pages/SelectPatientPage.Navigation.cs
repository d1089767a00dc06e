using System;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Common;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>What a change of the data behind the page carries: the patient it concerns.</summary>
    public sealed class DataChangeEventArgs : EventArgs
    {
        public DataChangeEventArgs(Guid patientId)
        {
            PatientId = patientId;
        }

        public Guid PatientId { get; }
    }

    /// <summary>The select-patient page's start: construction, arriving and leaving, the live refresh and the layout modes.</summary>
    public sealed partial class SelectPatientPage : Page
    {
        private static readonly TimeSpan LiveRefreshInterval = TimeSpan.FromSeconds(60);

        private readonly NavigationHelper navigationHelper;
        private DispatcherTimer mLiveTimer;

        public SelectPatientPage()
        {
            InitializeComponent();
            navigationHelper = new NavigationHelper(this);
            navigationHelper.LoadState += navigationHelper_LoadState;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            mPageGeneration++;
            StorageMgr.Instance.PatientCacheChanged += StorageMgr_PatientCacheChanged;
            navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            mPageGeneration++;
            mLiveTimer?.Stop();
            mQuickSearchTimer?.Stop();
            StorageMgr.Instance.PatientCacheChanged -= StorageMgr_PatientCacheChanged;
            navigationHelper.OnNavigatedFrom(e);
        }

        private void StorageMgr_PatientCacheChanged(object sender, StorageMgr.PatientCacheChangedEventArgs e)
        {
            OnChanged(sender, new DataChangeEventArgs(e.PatientId));
        }

        /// <summary>Refreshes what the page shows from the cloud, as the live timer does.</summary>
        private Task RefreshLiveDataAsync()
        {
            return LiveTimer_Tick(this, null);
        }

        private void StartLiveRefreshTimer()
        {
            if (mLiveTimer == null)
            {
                mLiveTimer = new DispatcherTimer { Interval = LiveRefreshInterval };
                mLiveTimer.Tick += async (s, e) => await LiveTimer_Tick(s, e);
            }
            mLiveTimer.Start();
        }

        /// <summary>Local mode (no cloud account): the only patients there are those of the images waiting on this computer.</summary>
        private void LoadLocalMode()
        {
            txtActionBarUsername.Text = string.Empty;
            txtQuickSearch.IsEnabled = false;
            btnSearch.IsEnabled = false;
            scopeAll.Visibility = Visibility.Collapsed;
            scopeRecent.Visibility = Visibility.Collapsed;
            scopeToday.Visibility = Visibility.Collapsed;
            _ = CountUnsavedImgs();
            _ = ShowUnsavedPatients();
        }

        private void ToggleActionBarCompactMode(bool isCompact)
        {
            foreach (AppBarButton button in new[]
            {
                btnActionBarGlobalPatient, btnActionBarGlobalUnsaved, btnActionBarGlobalConfig, btnActionBarGlobalDicomHub,
                btnActionBarGlobalConnections, btnActionBarGlobalMore, btnActionBarGlobalDuplicates,
            })
            {
                if (button != null)
                {
                    button.IsCompact = isCompact;
                }
            }
            txtActionBarUsername.Margin = new Thickness(0, 0, isCompact ? 12 : 24, 0);
        }

        /// <summary>After a patient is picked: back to the page that asked for one (saving images), else the patient's gallery.</summary>
        private void NavigateAfterPatientSelected()
        {
            GlobalHandlers.GlobalNavToPage(Frame, mSendingPage == typeof(SaveImgsPage) ? typeof(SaveImgsPage) : typeof(GalleryGridPage));
        }

        /// <summary>The right rail shows only when the activity feed or the device stats have rows.</summary>
        private void UpdateSecondaryRailVisibility()
        {
            bool hasActivity = mRecentActivity != null && mRecentActivity.Count > 0;
            bool hasDeviceStats = listStatsImagesPerDevice.Items != null && listStatsImagesPerDevice.Items.Count > 0;
            RightRail.Visibility = hasActivity || hasDeviceStats ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateDuplicateBadge()
        {
            int count = App.aDetectDuplicatePatients ? DuplicatePatientAlertService.Instance.GetCachedCandidates().Count : 0;
            txtDuplicateCount.Text = count.ToString();
            borderDuplicateCount.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>A row's schedule button: filled when the patient is on today's worklist.</summary>
        private static void ApplyScheduleToggleVisual(Button button, bool scheduled)
        {
            button.Content = scheduled ? "Scheduled" : "Schedule";
            button.Opacity = scheduled ? 1.0 : 0.6;
        }

        /// <summary>The Add button, switched off while recent patients load, is switched on again.</summary>
        private void ReenableAddAfterRecentLoad()
        {
            if (mAddOffForRecentLoad)
            {
                mAddOffForRecentLoad = false;
                btnAdd.IsEnabled = true;
            }
        }

        /// <summary>Puts text in the quick search box without starting a search.</summary>
        private void SetQuickSearchTextQuietly(string text)
        {
            mQuietQuickSearchText = text ?? string.Empty;
            txtQuickSearch.Text = mQuietQuickSearchText;
        }
    }
}
