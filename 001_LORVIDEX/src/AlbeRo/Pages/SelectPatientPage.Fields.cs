using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using AlbeRo.Entities;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>A choice of the search form's gender box: Patient.Gender true is male, false female, null not given.</summary>
    public class Gender
    {
        public string Name { get; set; }
        public bool? Value { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class Genders
    {
        public static readonly List<Gender> genders = new List<Gender>
        {
            new Gender { Name = "Not given", Value = null },
            new Gender { Name = "Female", Value = false },
            new Gender { Name = "Male", Value = true },
        };
    }

    /// <summary>The select-patient page's state that its pieces share: the lists, the scope pills, the quick search, the form values.</summary>
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>The last quick search and its rows, kept across visits of the page for the same user and scope.</summary>
        private sealed class QuickSearchMemory
        {
            public string Query { get; set; }
            public string UserName { get; set; }
            public int TenantId { get; set; }
            public string LocationId { get; set; }
            public bool AllLocations { get; set; }
            public List<Patient> Results { get; set; }
        }

        // the scope pills above the results list
        public const string ScopeAll = "all";
        public const string ScopeToday = "today";
        public const string ScopeRecent = "recent";
        public const string ScopeUnsaved = "unsaved";

        private static readonly TimeSpan RecentPatientsLoadTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan QuickSearchPause = TimeSpan.FromMilliseconds(400);

        private static QuickSearchMemory sQuickSearchMemory;
        private static readonly SemaphoreSlim sImageActivityFetchGate = new SemaphoreSlim(1, 1);
        private static bool sDeviceFolderResolutionInProgress;
        private static string sDeviceFolderResolutionLocationId;
        private static DateTimeOffset sDeviceFolderResolutionCompletedAt;

        private readonly ApplicationDataContainer mAppSettings = ApplicationData.Current.LocalSettings;
        private Type mSendingPage;
        private int mPageGeneration;
        private int mPatientRevision;
        private string mActiveScope;
        private string mActiveSort;
        private bool mSortAscending;
        private bool mLiveRefreshInProgress;
        private bool mAddOffForRecentLoad;
        private int mUnsavedCount;

        private ObservableCollection<Patient> mRecentActivity;
        private ObservableCollection<Patient> mRecentPatientRoster;
        private HashSet<Guid> mScheduledTodayIds = new HashSet<Guid>();

        private DispatcherTimer mQuickSearchTimer;
        private int mQuickSearchGeneration;
        private string mLastQuickSearchQuery;
        private string mQuietQuickSearchText;
        private bool mQuickSearchOwnsList;
        private bool mQuickSearchRowsShown;
        private bool mQuickSearchDatingStarted;

        // the search form's values
        private Guid mPatientId;
        private string mMiddleInitial;
        private long mDobMillis;
        private Gender mGender;
    }
}
