#define USE_APP_CENTER

using LORVIDEX.Core.Diagnostics;
using AlbeRo.Classes;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.System.Power;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Animation;
using SessionRefreshOutcome = LORVIDEX.Core.Auth.SessionRefreshOutcomeKind;

namespace AlbeRo
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App
    {
        public static string aLocationId; //read from Package.appxmanifest Application
        private static string aThumbnailId;

        /// <summary>
        /// Initializes the singleton application object. This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            AppendStartupTrace("App constructor entered.", null);
            InitializeBuildIdentity();
            InitializeComponent();
            Suspending += OnSuspending;
            Resuming += OnResuming;
            AppendStartupTrace("App constructor completed.", null);
        }

        private async Task KeepExtendedExecutionUntilResolvedAsync(string source)
        {
            if (_extendedExecutionSession != null)
                return;

            try
            {
                await PreventFromSuspending();
                AppendStartupTrace(string.Concat(source, " extended execution request completed."), null);
            }
            catch (Exception ex)
            {
                AppendStartupTrace(string.Concat(source, " extended execution request failed."), ex);
            }
        }

        /// <summary>
        /// Invoked when application is launched by registered protocol (via a link).
        /// </summary>
        /// <param name="e">Event data for the event.</param>
        protected override async void OnActivated(IActivatedEventArgs e)
        {
            if (e.Kind == ActivationKind.StartupTask)
            {
                var startupTaskActivatedEventArgs = e as StartupTaskActivatedEventArgs;
                var taskId = startupTaskActivatedEventArgs != null ? startupTaskActivatedEventArgs.TaskId : string.Empty;
                const string source = "App.OnActivated.StartupTask";
                AppendStartupTrace($"{source} received. TaskId={taskId} PreviousExecutionState={e.PreviousExecutionState}", null);

                await ActivateMainWindowAsync(string.Empty, e.PreviousExecutionState, source);
            }
            else
            {
                dup(e);
            }
        }

        /// <summary>
        /// Invoked when application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override async void OnLaunched(LaunchActivatedEventArgs e)
        {
            await ActivateMainWindowAsync(e.Arguments, e.PreviousExecutionState, "App.OnLaunched");
        }

        private async void OnResuming(object sender, object e)
        {
            try
            {
                await WriteSessionBreadcrumbAsync(false);
                await ClientHealthService.Instance.ResumeAsync();
                LoadCachedSettings();
                await StartupTaskService.DiagnoseAsync("App.OnResuming");

                var hasSession = StorageMgr.CheckIfAuthenticated();
                if (!hasSession)
                {
                    var outcome = await AuthenticationService.TryRestoreSessionDetailedAsync("App.OnResuming");
                    hasSession = outcome == SessionRefreshOutcome.Succeeded;
                    if (hasSession && String.IsNullOrEmpty(aLocationId))
                    {
                        aLocationId = ConfigService.RestoreDefaultLocationId(aLocationId);
                    }
                }

                if (hasSession)
                {
                    _ = ClientHealthService.Instance.PublishAuthStateAsync(
                        LORVIDEX.Core.Hosting.ClientAuthState.Authenticated,
                        LORVIDEX.Core.Hosting.ClientStatusCode.Authenticated);
                    await AppendAuthDiagnosticAsync("App.OnResuming", "Authenticated session is available on resume; re-arming runtime services.", null);

                    SessionRefreshCoordinator.EnsureArmed("App.OnResuming");
                    // Re-arm the background services that were stopped on suspend.
                    await ClientRuntimeCoordinator.RestartConnectorsStoppedAtSuspendAsync("App.OnResuming");
                    await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync("App.OnResuming");
                }
                else
                {
                    await AppendAuthDiagnosticAsync("App.OnResuming", "Resume found missing or expired auth state; leaving app on the existing re-authentication path.", null);
                }
            }
            catch (Exception ex)
            {
                await AppendSupportDiagnosticAsync("App.OnResuming", "Resume startup/auth diagnostic handling failed.", ex);
            }
        }
        internal static async Task BeginMainFrameNavigationAsync()
        {
            StorageMgr.Instance.ClearDirtyImgs();
            StorageMgr.Instance.CurrentPatient = null;
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () =>
                {
                    _ = GlobalHandlers.NavToPage(Window.Current.Content as Frame, typeof(SelectPatientPage));
                });
        }

        /// <summary>
        /// Displays the client-activity notice on the UI thread.
        /// </summary>
        /// <param name="newPatient">Patient being updated.</param>
        /// <param name="activityMessage">Configured client-message.</param>
        /// <param name="data">Full updated patient JSON.</param>
        /// <param name="patientId">Identifier of the updated patient.</param>
        /// <param name="imgId">Thumbnail identifier from the updated patient.</param>
        /// <param name="isCurrent">Evaluates whether this callback still
        /// belongs to the app/window generation that scheduled it.</param>
        public static async Task DisplayActivityMessageAsync(
            bool newPatient,
            string activityMessage,
            string data,
            Guid patientId,
            Guid? imgId,
            Func<bool> isCurrent)
        {
            var dispatcher = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher;
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                new DispatchedHandler(() =>
                {
                    try
                    {
                        int noticeGeneration;
                        using (EnterUiSection("DisplayActivityMessage"))
                        {
                            if (!isCurrent()) return;

                            noticeGeneration = ++aActivityNoticeGeneration;
                            ShowActivityNotice(
                                newPatient,
                                activityMessage,
                                data,
                                patientId,
                                imgId,
                                isCurrent);
                        }

                        _ = HideActivityNoticeLaterAsync(noticeGeneration);
                    }
                    catch (Exception ex)
                    {
                        Classes.Utils.WriteErrorLogAsync("ActivityNotice", ex.Message, "Failed to show activity notice");
                    }
                }));
        }

        private static async Task HideActivityNoticeLaterAsync(int generation)
        {
            try
            {
                await Task.Delay(ACTIVITY_NOTICE_VISIBLE_MS);
                if (generation == aActivityNoticeGeneration)
                {
                    HideActivityNotice();
                }
            }
            catch
            {
                // The notice is optional; cleanup failures are ignored.
            }
        }
    }
}
