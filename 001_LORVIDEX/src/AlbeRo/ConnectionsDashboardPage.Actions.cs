using System;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.ViewModels;
using LORVIDEX.Core.Net;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;

namespace AlbeRo
{
    /// <summary>
    /// The connections dashboard's start and the buttons of its view (More menu, detail pane, helper card,
    /// patient review) that hand on to the view model and the services behind it.
    /// </summary>
    public sealed partial class ConnectionsDashboardPage
    {
        public ConnectionsDashboardPage()
        {
            InitializeComponent();
            ViewModel = new ConnectionsDashboardViewModel();
            DataContext = ViewModel;
            ViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ConnectionsDashboardViewModel.KeepAppOpenEnabled) && KeepAppOpenToggle != null)
                {
                    KeepAppOpenToggle.IsOn = ViewModel.KeepAppOpenEnabled;
                }
            };
        }

        /// <summary>The helper card's "keep the app open" switch hands the choice to the view model, which stores it.</summary>
        private void KeepAppOpenToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (KeepAppOpenToggle.IsOn != ViewModel.KeepAppOpenEnabled)
            {
                ViewModel.KeepAppOpenEnabled = KeepAppOpenToggle.IsOn;
            }
        }

        private DispatcherTimer mListenerStartupRefreshTimer;
        private DispatcherTimer mOptosLocalRefreshTimer;
        private bool mIsNavigatingToOptosSettings;

        /// <summary>The dashboard's state; the view binds to it.</summary>
        public ConnectionsDashboardViewModel ViewModel { get; }

        private async void ImportDicomFolderButton_Click(object sender, RoutedEventArgs e)
        {
            await ImportDicomFolderAsync(false);
        }

        private async void DryRunImportDicomFolderButton_Click(object sender, RoutedEventArgs e)
        {
            await ImportDicomFolderAsync(true);
        }

        /// <summary>The Import Center: asks how to read the folder, lets the user pick it, imports (or only counts on a dry run) and says what happened.</summary>
        private async Task ImportDicomFolderAsync(bool dryRun)
        {
            try
            {
                LocalDicomFilesystemImportMode? mode = await PromptLocalDicomFilesystemImportModeAsync(dryRun);
                if (mode == null)
                {
                    return;
                }

                var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
                picker.FileTypeFilter.Add("*");
                StorageFolder folder = await picker.PickSingleFolderAsync();
                if (folder == null)
                {
                    return;
                }

                LocalDicomFilesystemImportResult result = await ViewModel.ImportDicomFolderAsync(folder, mode.Value, dryRun);
                string title = dryRun ? "Import dry run" : "Import Center";
                string message = result == null
                    ? "Nothing was imported."
                    : result.Succeeded
                        ? (dryRun ? "Dry run finished: " : "Import finished: ") + result.ScannedFileCount + " files looked at in " + (result.SourceLabel ?? folder.Path) + "."
                        : result.FailureDetail ?? "The folder could not be imported.";
                await Utils.ShowOKDialogAsync(message, title);
                await ViewModel.RefreshAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("The import did not finish: " + ex.Message, "Import Center");
            }
        }

        /// <summary>Saves a support bundle (logs, status files) where the user picks, and tells its summary.</summary>
        private async void SupportBundleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.Downloads,
                    SuggestedFileName = SupportBundleService.Instance.CreateSuggestedFileName()
                };
                picker.FileTypeChoices.Add("Support bundle", new[] { ".zip" });
                StorageFile file = await picker.PickSaveFileAsync();
                if (file == null)
                {
                    return;
                }

                string summary = await SupportBundleService.Instance.CollectAsync(file, null);
                await Utils.ShowOKDialogAsync((summary ?? string.Empty) + Environment.NewLine + file.Path, "Support bundle saved");
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("The support bundle could not be saved: " + ex.Message, "Support bundle");
            }
        }

        /// <summary>Shows this PC's network facts (name, address, adapter) as the agent and the app last read them.</summary>
        private async void NetworkFactsButton_Click(object sender, RoutedEventArgs e)
        {
            NetworkFacts facts = NetworkFactsService.Current;
            NetworkFactsService.RequestSoon("ConnectionsDashboard.NetworkInfo");
            string text = facts == null
                ? "No network address is known yet. Try again in a minute."
                : facts.ToCopyText(facts.ReadAtUtc.ToLocalTime());
            await Utils.ShowOKDialogAsync(text, "Network info");
        }

        /// <summary>Copies the connections' status lines to the clipboard (for a support call).</summary>
        private async void CopyConnectionStatusButton_Click(object sender, RoutedEventArgs e)
        {
            string text = BuildCopyableConnectionStatusText();
            if (string.IsNullOrWhiteSpace(text))
            {
                await Utils.ShowOKDialogAsync("There is no connection status to copy yet.", "Copy Connection Status");
                return;
            }

            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
        }

        private async void PairAgentButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.PairLocalAgentAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("Pairing did not start: " + ex.Message, "Pair Agent");
            }
        }

        private async void RefreshAgentStatusButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.RefreshAgentStatusAsync();
            }
            catch (Exception)
            {
                // The status card keeps its last reading; the next refresh tries again.
            }
        }

        private async void SetUpAutoSignInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.SetUpAutoSignInAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("Auto sign-in set-up did not start: " + ex.Message, "Set Up Auto Sign-In");
            }
        }

        private async void TurnOnCrashReportsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.TurnOnCrashReportsAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("Crash reports could not be turned on: " + ex.Message, "Crash Reports");
            }
        }

        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.VerifySelectedAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("Verification did not run: " + ex.Message, "Verify");
            }
        }

        private async void Hfa3MigrationRunSummaryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.WriteSelectedHfa3MigrationRunSummaryAsync();
            }
            catch (Exception ex)
            {
                await Utils.ShowOKDialogAsync("The migration run summary could not be written: " + ex.Message, "Migration Run Summary");
            }
        }

        private async void PatientReviewUseMatchButton_Click(object sender, RoutedEventArgs e)
        {
            await ResolvePatientReviewRowFromSenderAsync(sender, "match");
        }

        private async void PatientReviewCreateNewButton_Click(object sender, RoutedEventArgs e)
        {
            await ResolvePatientReviewRowFromSenderAsync(sender, "create");
        }

        private async void PatientReviewDismissButton_Click(object sender, RoutedEventArgs e)
        {
            await ResolvePatientReviewRowFromSenderAsync(sender, "dismiss");
        }
    }
}
