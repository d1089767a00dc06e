using System;
using System.ComponentModel;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;
using LORVIDEX.Core.Connections;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>
    /// The dashboard page's own state: the add-connection wizard's, the connector rows' (Optos, IMAGEnet, HEYEX) last
    /// readings, the navigation in and out, and the lines of the view the view model's changes are shown in.
    /// </summary>
    public sealed partial class ConnectionsDashboardPage
    {
        // The wizard's roles, and the navigation parameters that open a connection's set-up or the wizard.
        private const string RoleModality = "modality";
        private const string RolePacs = "pacs";
        private const string RolePeer = "peer";
        private const string NavigationSetupPrefix = "setup:";
        private const string NavigationAddPrefix = "add:";

        // The connector rows the page adds to the connections, and the settings sections they open.
        private const string OptosLocalConnectionKind = "optos-local";
        private const string OptosAdvanceConnectionKind = "optos-advance";
        private const string ImageNet5ConnectionKind = "imagenet5";
        private const string HeyexConnectionKind = "heyex";
        private const string OptosLocalSettingsRoute = "optos";
        private const string ImageNet5SettingsRoute = "imagenet";
        private const string HeyexSettingsRoute = "heyex";

        // The add-connection wizard.
        private int mAddConnectionStep = 1;
        private string mAddConnectionRoleKind;
        private string mAddConnectionPreviousAETitle;
        private string mAddConnectionProfileId;
        private bool mAddConnectionIsEditing;
        private ConnectionDashboardVerifyResult mAddConnectionVerificationResult;
        private string mAddConnectionVerificationAETitle;
        private string mAddConnectionVerificationHost;
        private int mAddConnectionVerificationPort;
        private string mAddConnectionVerificationAt;

        // Navigation.
        private bool mSkipVerifyAllOnNavigation;
        private string mPendingAddConnectionRoleKind;
        private bool mViewModelInitialized;
        private int mListenerStartupRefreshAttempts;
        private bool mNarrow;

        // The connector rows' last readings.
        private ConnectionEdge mOptosLocalEdge;
        private string mOptosLocalHealthState;
        private bool mOptosLocalConfigured;
        private bool mIsOptosLocalRefreshRunning;
        private ConnectionEdge mOptosAdvanceEdge;
        private bool mIsOptosAdvanceRefreshRunning;
        private ConnectionEdge mImageNet5Edge;
        private string mImageNet5HealthState;
        private bool mImageNet5Configured;
        private bool mIsImageNet5RefreshRunning;
        private ConnectionEdge mHeyexEdge;
        private string mHeyexHealthState;
        private bool mHeyexConfigured;
        private bool mIsHeyexRefreshRunning;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            mIsNavigatingToOptosSettings = false;
            ConnectionsDashboardPage_OnNavigatedTo(this, e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            StopOptosLocalRefreshTimer();
            StopListenerStartupRefreshTimer();
            ViewModel.MarkAutoSignInCurrent(false);
            base.OnNavigatedFrom(e);
        }

        /// <summary>Hooks the view to the view model once: its changes reach the lines of the view, its queues the queue lists.</summary>
        private void InitializeViewModel()
        {
            if (mViewModelInitialized)
            {
                return;
            }

            mViewModelInitialized = true;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.PropertyChanged += ViewModel_TextChanged;
            InboxQueueList.DataContext = ViewModel.InboxQueue;
            OutboxQueueList.DataContext = ViewModel.OutboxQueue;
            ApplyDashboardTexts();
        }

        private void ViewModel_TextChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyDashboardTexts();
        }

        /// <summary>The lines of the view that show the view model's words: errors, the last action, the verify banner, the helper.</summary>
        private void ApplyDashboardTexts()
        {
            LoadErrorText.Text = ViewModel.LoadError ?? string.Empty;
            ActionDetailText.Text = (ViewModel.IsWorklistSectionActive ? ViewModel.WorklistActionDetail : null)
                ?? (ViewModel.IsRulesSectionActive ? ViewModel.RulesActionDetail : null)
                ?? ViewModel.ConnectionActionDetail
                ?? ViewModel.ProfileActionDetail
                ?? string.Empty;
            VerifyStatusTextBlock.Text = ViewModel.VerifyActionDetail ?? string.Empty;
            VerifyStatusBanner.Visibility = ViewModel.VerifyBannerVisibility;
            HelperStatusText.Text = ViewModel.HelperStatusWord
                + (string.IsNullOrWhiteSpace(ViewModel.HelperUpdatedWords) ? string.Empty : ", " + ViewModel.HelperUpdatedWords)
                + (string.IsNullOrWhiteSpace(ViewModel.AgentStatusDetail) ? string.Empty : ". " + ViewModel.AgentStatusDetail);
            ApplyQuietLines();
        }

        /// <summary>Reloads the dashboard and the connector rows.</summary>
        private void Reload()
        {
            RefreshAllAsync();
        }

        /// <summary>Shows the worklist tab's line (what its last action said) and the error line.</summary>
        private void ApplyWorklistVisualState()
        {
            ApplyDashboardTexts();
        }

        /// <summary>A connector row's status word from Core's evaluation; the fallback while it is not checked.</summary>
        private static string BuildStatusLabel(ConnectionEdgeEvaluation evaluation, string fallbackWhenUnknown)
        {
            if (evaluation == null)
            {
                return fallbackWhenUnknown;
            }

            switch (evaluation.Status)
            {
                case ConnectionEdgeStatus.Ok:
                    return "Watching";
                case ConnectionEdgeStatus.Warn:
                    return evaluation.Reason == ConnectionEdgeReason.NotConfigured ? "Choose folder" : "Check status";
                case ConnectionEdgeStatus.Err:
                    return "Needs attention";
                case ConnectionEdgeStatus.Offline:
                    return "Offline";
                case ConnectionEdgeStatus.Pending:
                    return "Starting";
                default:
                    return evaluation.Reason == ConnectionEdgeReason.Disabled ? "Off" : fallbackWhenUnknown;
            }
        }

        /// <summary>The kind of connection the wizard is setting up (Unknown before a role is chosen).</summary>
        private ConnectionProfileType ResolveAddConnectionProfileType()
        {
            return ConnectionProfileDefinition.TypeOfRole(mAddConnectionRoleKind);
        }

        private static string MapProfileTypeToTemplateName(ConnectionProfileType profileType)
        {
            return ConnectionProfileDefinition.For(profileType)?.TemplateId;
        }

        /// <summary>
        /// The wizard's Next: from the role step to the connection step; from the connection step it saves the connection
        /// and, when saved, closes the wizard with the new connection selected.
        /// </summary>
        private async Task ShowAddConnectionConfirmationAsync()
        {
            if (mAddConnectionStep <= 1)
            {
                ApplyAddConnectionRole(mAddConnectionRoleKind ?? RolePacs);
                ShowAddConnectionStep(2);
                return;
            }

            ConnectionDashboardConnectionDraft draft = BuildConnectionDraftFromWizard();
            AddConnectionNextButton.IsEnabled = false;
            AddConnectionStatusText.Text = "Saving " + (Normalize(draft.FriendlyName) ?? Normalize(draft.AETitle) ?? "the connection") + "...";
            try
            {
                ConnectionDashboardConnectionActionResult result = await ViewModel.SaveConnectionDraftAsync(draft);
                AddConnectionStatusText.Text = JoinDisplayParts(": ", result?.Status, result?.Detail) ?? string.Empty;
                if (result?.Succeeded == true)
                {
                    AddConnectionOverlay.Visibility = Visibility.Collapsed;
                    ViewModel.SelectSourceAETitle(result.SourceAETitle);
                    ApplyDashboardTexts();
                }
            }
            finally
            {
                AddConnectionNextButton.IsEnabled = true;
            }
        }

        /// <summary>Checks a saved connection again and tells its outcome in a dialog.</summary>
        private async Task ShowAddConnectionVerifyDialogAsync(string kindLabel, string targetName, ConnectionDashboardRow row, ConnectionCrudOperationKind operation)
        {
            if (row?.SourceAETitle != null)
            {
                ViewModel.SelectSourceAETitle(row.SourceAETitle);
            }

            await ViewModel.VerifySelectedAsync();
            ApplyVerifyBannerVisualState();
            await new MessageDialog(
                ViewModel.VerifyActionDetail ?? "The check did not run: choose a saved connection first.",
                (kindLabel ?? "Connection") + ": " + (targetName ?? row?.Name ?? "check")).ShowAsync();
        }

        /// <summary>Opens the wizard on the saved connection with this id (its AE title).</summary>
        private void EditSelectedConnection(string connectionId)
        {
            if (!string.IsNullOrWhiteSpace(connectionId))
            {
                ViewModel.SelectSourceAETitle(connectionId);
            }

            OpenSelectedConnectionSetup();
        }

        /// <summary>Copies the set-up instructions for the other side of the selected connection.</summary>
        private Task CopyInstructionsAsync()
        {
            return CopyToClipboardAsync(ViewModel.SelectedProfileDetail?.InstructionsText, "Copied the set-up instructions.");
        }

        /// <summary>Copies the selected connection's set-up steps.</summary>
        private Task CopyFriendlyStepsAsync()
        {
            return CopyToClipboardAsync(ViewModel.SelectedProfileDetail?.StepsText, "Copied the set-up steps.");
        }

        private Task CopyToClipboardAsync(string text, string copiedDetail)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                ViewModel.ShowSelectedDetailEditorStatus("Choose a saved connection first.", false);
                return Task.CompletedTask;
            }

            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            ViewModel.ShowSelectedDetailEditorStatus(copiedDetail, false);
            return Task.CompletedTask;
        }
    }
}
