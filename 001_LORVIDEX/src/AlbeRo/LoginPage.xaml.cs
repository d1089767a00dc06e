using System;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Auth;
using LORVIDEX.Core.Hosting;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>
    /// The first page. At launch it restores the remembered sign-in silently when
    /// StartupSignInPolicy says so (a pending session recovery, "keep me signed in", a stored
    /// sign-in); otherwise it waits for the user's sign-in through AuthenticationService. Once
    /// signed in it opens SelectPatientPage. It also starts the PC's automatic Windows sign-in
    /// setup through AutoSignInSetupService.
    /// </summary>
    public sealed partial class LoginPage : Page
    {
        private static readonly TimeSpan VaultRetryDelay = TimeSpan.FromSeconds(10);

        public LoginPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(LoginPage);
            AuthenticationService.StatusUpdated += AuthenticationService_StatusUpdated;
            chkKeepSignedIn.IsChecked = App.aAutoLogin;
            await SetupLoginAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            AuthenticationService.StatusUpdated -= AuthenticationService_StatusUpdated;
            base.OnNavigatedFrom(e);
        }

        private void AuthenticationService_StatusUpdated(object sender, AuthStatusUpdatedEventArgs e)
        {
            _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => txtStatus.Text = e.Status ?? string.Empty);
        }

        /// <summary>Restores the remembered sign-in when the policy says so; otherwise waits for the user.</summary>
        private async Task SetupLoginAsync()
        {
            bool hasLastUsername = App.mAppSettings.Values.TryGetValue("lastusername", out object lastUsername)
                && !string.IsNullOrWhiteSpace(lastUsername as string);
            RefreshTokenReadStatus stored = await Task.Run(() => AuthenticationService.ReadStoredSessionStatus());
            StartupSignInDecision decision = StartupSignInPolicy.Decide(App.aAutoLogin, App.aSessionRecoveryPending, hasLastUsername, stored);

            if (decision.Action == StartupSignInAction.SilentRestore && await RestoreSessionAsync(decision.Trigger))
            {
                await OnSignedInAsync();
                return;
            }

            await App.AppendAuthDiagnosticAsync("LoginPage.SetupLogin", "Waiting for the user to sign in. reason=" + (decision.SkipReason ?? "restore-did-not-succeed"));
            ShowSignIn(null);
        }

        /// <summary>Silent restores; an unreadable token store is waited for within the policy's budget.</summary>
        private async Task<bool> RestoreSessionAsync(string trigger)
        {
            SetBusy(true, "Signing in…");
            DateTime? unavailableSinceUtc = null;
            while (true)
            {
                SessionRefreshOutcomeKind outcome = await AuthenticationService.TryRestoreSessionDetailedAsync(trigger);
                if (outcome == SessionRefreshOutcomeKind.Succeeded)
                {
                    return true;
                }

                bool vaultUnavailable = outcome == SessionRefreshOutcomeKind.VaultUnavailable;
                if (vaultUnavailable && unavailableSinceUtc == null)
                {
                    unavailableSinceUtc = DateTime.UtcNow;
                }

                if (!vaultUnavailable || !StartupSignInPolicy.KeepRetrying(true, unavailableSinceUtc, DateTime.UtcNow))
                {
                    return false;
                }

                await Task.Delay(VaultRetryDelay);
            }
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            bool autoLoginBefore = App.aAutoLogin;
            SetBusy(true, "Signing in…");
            string error;
            try
            {
                IdentityModel.OidcClient.LoginResult result = await AuthenticationService.Login();
                if (!result.IsError)
                {
                    await OnSignedInAsync();
                    return;
                }
                error = result.Error;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (StartupSignInPolicy.AutoLoginAfterInteractiveCancel(autoLoginBefore)
                && await RestoreSessionAsync(StartupSignInPolicy.AutoLoginTrigger))
            {
                await OnSignedInAsync();
                return;
            }

            ShowSignIn(error);
        }

        private void chkKeepSignedIn_Changed(object sender, RoutedEventArgs e)
        {
            App.aAutoLogin = chkKeepSignedIn.IsChecked == true;
        }

        /// <summary>Asks the agent to set up automatic Windows sign-in, or opens the folder with the setup scripts.</summary>
        private async void btnAutoSignIn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AutoSignInSetupService.AgentCanStartSetup())
                {
                    await AutoSignInSetupService.WriteAgentRequestAsync(Guid.NewGuid().ToString("N"));
                    txtStatus.Text = "The agent was asked to set up automatic sign-in; it finishes in a moment.";
                    return;
                }

                string folder = await AutoSignInSetupService.FolderWithScriptsAsync();
                txtStatus.Text = folder != null && await AutoSignInSetupService.OpenFolderAsync(folder)
                    ? "Run ENABLE-AutoSignIn.cmd in the folder that opened."
                    : AutoSignInSetupService.DescribeWhyAgentCannot();
            }
            catch (Exception ex)
            {
                txtStatus.Text = ex.Message;
            }
        }

        /// <summary>Remembers the account and opens patient selection through the app's main-frame navigation (the services start on that navigation).</summary>
        private async Task OnSignedInAsync()
        {
            App.aSessionRecoveryPending = false;
            string user = App.aAuth0User?.Profile?["name"]?.ToString();
            if (!string.IsNullOrWhiteSpace(user))
            {
                App.mAppSettings.Values["lastusername"] = user;
            }
            if (string.IsNullOrEmpty(App.aLocationId))
            {
                App.aLocationId = ConfigService.RestoreDefaultLocationId(App.aLocationId);
            }

            SetBusy(false, string.Empty);
            await App.BeginMainFrameNavigationAsync();
        }

        private void ShowSignIn(string error)
        {
            _ = ClientHealthService.Instance.PublishAuthStateAsync(ClientAuthState.SignInRequired, ClientStatusCode.SignInRequired);
            SetBusy(false, string.IsNullOrEmpty(error) ? string.Empty : "Sign-in did not complete: " + error);
        }

        private void SetBusy(bool busy, string status)
        {
            progressSignIn.IsActive = busy;
            btnLogin.IsEnabled = !busy;
            txtStatus.Text = status ?? string.Empty;
        }
    }
}
