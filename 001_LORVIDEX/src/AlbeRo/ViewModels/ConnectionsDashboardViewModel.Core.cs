using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;
using AlbeRo.Services;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The connections dashboard's state: its service, the change notification the view binds to and the
    /// load and worklist state the other pieces set.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        private readonly IConnectionDashboardService mConnectionDashboardService;
        private string mLoadError;
        private bool mIsLoading;
        private bool mIsWorklistBusy;
        private string mWorklistActionDetail;
        private ConnectionDashboardRow mSelectedConnection;

        public ConnectionsDashboardViewModel()
            : this(new ConnectionDashboardService())
        {
        }

        public ConnectionsDashboardViewModel(IConnectionDashboardService connectionDashboardService)
        {
            mConnectionDashboardService = connectionDashboardService ?? throw new ArgumentNullException(nameof(connectionDashboardService));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>What went wrong on the last load or action (null when it went well).</summary>
        public string LoadError
        {
            get => mLoadError;
            private set => SetProperty(ref mLoadError, value);
        }

        public bool IsLoading
        {
            get => mIsLoading;
            private set
            {
                if (SetProperty(ref mIsLoading, value))
                {
                    OnPropertyChanged(nameof(Loading));
                }
            }
        }

        /// <summary>True while a snapshot load runs (the page skips its timer refresh then).</summary>
        public bool Loading => IsLoading;

        public bool IsWorklistBusy
        {
            get => mIsWorklistBusy;
            private set => SetProperty(ref mIsWorklistBusy, value);
        }

        public string WorklistActionDetail
        {
            get => mWorklistActionDetail;
            private set => SetProperty(ref mWorklistActionDetail, value);
        }

        /// <summary>The connection whose detail the page shows.</summary>
        public ConnectionDashboardRow SelectedConnection
        {
            get => mSelectedConnection;
            set
            {
                if (SetProperty(ref mSelectedConnection, value))
                {
                    LoadSelectedDetail();
                }
            }
        }

        private string mRulesActionDetail;
        private bool mIsAutomationBusy;
        private bool mIsApplyingRecentPollRule;
        private string mVerifyActionDetail;

        /// <summary>What the automation rules did last (or are doing now).</summary>
        public string RulesActionDetail
        {
            get => mRulesActionDetail;
            private set => SetProperty(ref mRulesActionDetail, value);
        }

        public bool IsAutomationBusy
        {
            get => mIsAutomationBusy;
            private set => SetProperty(ref mIsAutomationBusy, value);
        }

        public bool IsApplyingRecentPollRule
        {
            get => mIsApplyingRecentPollRule;
            private set
            {
                if (SetProperty(ref mIsApplyingRecentPollRule, value))
                {
                    OnPropertyChanged(nameof(CanApplyRecentPollRule));
                }
            }
        }

        private bool mKeepAppOpenEnabled;
        private bool mKeepAppOpenInitialized;
        private string mAgentSetupDetailBase;

        /// <summary>
        /// The helper card's "keep the app open" switch: stored under the setting ClientHealthService reads
        /// ("keepappopen"), so the agent restarts the app when it closes; the health file is written again at once.
        /// </summary>
        public bool KeepAppOpenEnabled
        {
            get => mKeepAppOpenEnabled;
            set
            {
                if (!SetProperty(ref mKeepAppOpenEnabled, value) || !mKeepAppOpenInitialized)
                {
                    return;
                }

                App.aKeepAppOpen = value;
                _ = ClientHealthService.Instance.PublishCurrentAsync();
                AgentSetupDetail = WithKeepAppOpenGap(mAgentSetupDetailBase);
            }
        }

        /// <summary>The agent's set-up line, with a note when the app is not kept open (the agent then leaves it closed).</summary>
        private string WithKeepAppOpenGap(string setupDetail)
        {
            if (mKeepAppOpenEnabled)
            {
                return setupDetail ?? string.Empty;
            }

            const string gap = "Keep the app open is off: if the app closes, the helper does not open it again.";
            return string.IsNullOrWhiteSpace(setupDetail) ? gap : setupDetail.Trim() + " " + gap;
        }

        /// <summary>The text as a whole number above zero, else the fallback.</summary>
        private static int ParsePositiveInt(string text, int fallback)
        {
            return int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) && value > 0
                ? value
                : fallback;
        }

        /// <summary>The text trimmed, or null when it is empty.</summary>
        private static string NormalizeDetailValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>Sets a field of the connection detail editor; whether it can be saved may change with it.</summary>
        private bool SetDetailProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
            {
                return false;
            }

            OnPropertyChanged(nameof(CanSaveSelectedDetail));
            return true;
        }

        /// <summary>Sets a field of the pull rule draft; whether it can be applied may change with it.</summary>
        private bool SetPullRuleProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
            {
                return false;
            }

            OnPropertyChanged(nameof(CanApplyPullRule));
            return true;
        }

        /// <summary>Sets a field of the recent poll rule draft; whether it can be applied may change with it.</summary>
        private bool SetRecentPollProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
            {
                return false;
            }

            OnPropertyChanged(nameof(CanApplyRecentPollRule));
            return true;
        }

        /// <summary>Writes the migration run summary of the selected connection (the detail pane's button).</summary>
        internal Task WriteSelectedHfa3MigrationRunSummaryAsync() => WriteHfa3MigrationRunSummaryAsync();

        /// <summary>Asks the agent to turn crash reports on (the helper card's button).</summary>
        internal Task TurnOnCrashReportsAsync() => AgentCrashReportsSetupButtonOnClickAsync();

        /// <summary>Applies the review decision ("match", "create", "dismiss") to a held study.</summary>
        internal Task<bool> ResolvePatientReviewRowAsync(PatientReviewQueueRow row, string action) => RunPatientReviewDecisionAsync(row, action);

        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
