/*
 * Drives the connections dashboard page: on navigation it prepares the view model, runs four local
 * connection probes in a fixed order and starts a periodic local refresh. Unless a one-shot skip
 * flag is set, it then runs a full verify followed by a second probe pass, and only after that
 * opens any requested setup view. The review-queue buttons all route to one resolver with an
 * action string. A modal dialog asks which DICOM folder import mode to use. State carried between
 * navigations lives in the skip flag and the pending role kind, and each is cleared when consumed.
 */
using System;
using AlbeRo.Classes;
using AlbeRo.Controls;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Windows.Storage.Pickers;
using Windows.Storage;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;

#nullable enable
namespace AlbeRo
{
    public sealed partial class ConnectionsDashboardPage : Page
    {
        private async void ConnectionsDashboardPage_OnNavigatedTo(object sender, NavigationEventArgs e)
        {
            try
            {
            InitializeViewModel();
            ViewModel.MarkAutoSignInCurrent(true);
            var hasNavigationParameter = ApplyNavigationParameter(e.Parameter);
            // The skip flag is read and reset together, so it affects only this navigation; a
            // later visit verifies again unless something sets the flag anew.
            var skipVerifyAll = mSkipVerifyAllOnNavigation;
            mSkipVerifyAllOnNavigation = false;

            // Local platform probes must resolve before the initial Verify All pass so
            // users see real results immediately.
            await ViewModel.RefreshAsync();
            await RefreshOptosLocalConnectionAsync();
            await RefreshOptosAdvanceConnectionAsync();
            await RefreshImageNet5ConnectionAsync();
            await RefreshHeyexConnectionAsync();
            StartOptosLocalRefreshTimer();
            ApplyVerifyBannerVisualState();
            ScheduleListenerStartupRefreshIfNeeded(true);
            // Verify All is followed by the same four probes and banner update, so the banner ends
            // up showing probe results gathered after verification rather than before it.
            if (!skipVerifyAll)
            {
                await ViewModel.VerifyAllConnectionsAsync();
                // Re-probe after verify for the freshest evidence.
                await RefreshOptosLocalConnectionAsync();
                await RefreshOptosAdvanceConnectionAsync();
                await RefreshImageNet5ConnectionAsync();
                await RefreshHeyexConnectionAsync();
                ApplyVerifyBannerVisualState();
                ScheduleListenerStartupRefreshIfNeeded(true);
            }

            // A navigation parameter takes precedence. When ApplyNavigationParameter reports one,
            // the else branch is skipped and any pending add-connection role kind stays set for a
            // later navigation.
            if (hasNavigationParameter)
            {
                OpenSelectedConnectionSetup();
            }
            else if (!string.IsNullOrWhiteSpace(mPendingAddConnectionRoleKind))
            {
                // The role kind is copied and cleared before the setup opens, so each pending
                // request opens the add setup once.
                var roleKind = mPendingAddConnectionRoleKind;
                mPendingAddConnectionRoleKind = null;
                OpenAddConnectionSetup(roleKind);
            }
            }
            catch (Exception x)
            {
                // Any exception is logged together with the navigation parameter, written as
                // "null" when absent, and then rethrown, so the failure still surfaces after the
                // diagnostic is written.
                await App.AppendSupportDiagnosticAsync("ConnectionsDashboard", "stage=navigated-to-failed parameter=" + (e.Parameter ?? "null"), x);
                throw;
            }
        }

        /// <summary>
        /// Reruns only the four probes, in the same order as on navigation, with no Verify All,
        /// banner update or timer start.
        /// </summary>
        private async void RefreshProbesOnlyAsync()
        {
            await RefreshOptosLocalConnectionAsync();
            await RefreshOptosAdvanceConnectionAsync();
            await RefreshImageNet5ConnectionAsync();
            await RefreshHeyexConnectionAsync();
        }

        private async void AddAlwaysOnAgentButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.PairLocalAgentAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The three review-queue buttons differ only in the action string passed along with the
        /// clicked sender.
        /// </summary>
        private async void ReviewQueueCreateButton_Click(object sender, RoutedEventArgs e)
        {
            await ResolvePatientReviewFromSenderAsync(sender, "create");
        }

        private async void ReviewQueueMatchButton_Click(object sender, RoutedEventArgs e)
        {
            await ResolvePatientReviewFromSenderAsync(sender, "match");
        }

        private async void ReviewQueueDismissButton_Click(object sender, RoutedEventArgs e)
        {
            await ResolvePatientReviewFromSenderAsync(sender, "dismiss");
        }

        /// <summary>
        /// Returns null when the dialog closes without Choose folder being pressed; otherwise the
        /// mode comes from the Tag of the selected radio button. dryRun changes only the dialog
        /// title.
        /// </summary>
        private async System.Threading.Tasks.Task<LocalDicomFilesystemImportMode?> PromptLocalDicomFilesystemImportModeAsync(bool dryRun)
        {
            // DICOMDIR mode starts checked, so confirming the dialog without touching the options
            // yields DicomdirMediaOnly.
            var dicomdirModeButton = new RadioButton
            {
                Content = "DICOMDIR media package",
                IsChecked = true,
                Tag = LocalDicomFilesystemImportMode.DicomdirMediaOnly,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var looseFolderModeButton = new RadioButton
            {
                Content = "Loose DICOM folder",
                Tag = LocalDicomFilesystemImportMode.LooseDicomFolder,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = "Choose how this folder should be interpreted before selecting it.",
                TextWrapping = TextWrapping.WrapWholeWords
            });
            content.Children.Add(dicomdirModeButton);
            content.Children.Add(new TextBlock
            {
                Text = "Imports only files referenced by the DICOMDIR. Use this for export packages, CDs, and DICOM media folders with companion copies or originals.",
                TextWrapping = TextWrapping.WrapWholeWords,
                Margin = new Thickness(24, 2, 0, 0)
            });
            content.Children.Add(looseFolderModeButton);
            content.Children.Add(new TextBlock
            {
                Text = "Scans valid DICOM files under the selected folder without treating DICOMDIR as the source of truth.",
                TextWrapping = TextWrapping.WrapWholeWords,
                Margin = new Thickness(24, 2, 0, 0)
            });

            var dialog = new ContentDialog
            {
                Title = dryRun ? "Dry-run DICOM import" : "DICOM import",
                Content = content,
                PrimaryButtonText = "Choose folder",
                CloseButtonText = "Cancel"
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return null;
            }

            // Any state other than the DICOMDIR button being checked falls back to the
            // loose-folder mode.
            var selectedButton = dicomdirModeButton.IsChecked == true ? dicomdirModeButton : looseFolderModeButton;
            return (LocalDicomFilesystemImportMode)selectedButton.Tag;
        }
    }
}
