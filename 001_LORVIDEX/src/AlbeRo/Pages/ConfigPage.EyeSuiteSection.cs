using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo
{
    /// <summary>The EyeSuite card of the settings page: the state its pieces share, and the few steps they ask for.</summary>
    public sealed partial class ConfigPage
    {
        // How long a read of the chosen folders' paths is reused by the card.
        private static readonly TimeSpan EyeSuiteFolderCacheTtl = TimeSpan.FromSeconds(30);
        // How often the table reloads by itself: more often while history is going out.
        private static readonly TimeSpan EyeSuiteQuietEvery = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan EyeSuiteQuietEveryWhileSending = TimeSpan.FromSeconds(10);
        // A reload waits for the pointer to leave the list, but not longer than this.
        private static readonly TimeSpan EyeSuiteMaxDeferUnderPointer = TimeSpan.FromSeconds(30);
        // How long a person's cloud answer is reused; a failed answer only briefly.
        private static readonly TimeSpan EyeSuiteCloudAnswerAge = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan EyeSuiteFailedAnswerAge = TimeSpan.FromMinutes(1);
        // How long a refusal stays on its line.
        private static readonly TimeSpan EyeSuiteRefusalShownFor = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan EyeSuiteOpenPatientTimeout = TimeSpan.FromSeconds(20);
        // After watching is switched on, how long the card offers Send from this office.
        private static readonly TimeSpan EyeSuiteOfferConfirmFor = TimeSpan.FromMinutes(2);
        // An Optos card read this quick shows no busy line.
        private static readonly TimeSpan OptosBusyGracePeriod = TimeSpan.FromMilliseconds(400);

        private const string EyeSuiteNotConfirmedNote =
            "Nothing was changed: EyeSuite sends nothing from this office until it is confirmed (Send from this office).";
        private const string EyeSuiteSentLotNo =
            "DradeZa cannot open this in DradeZa yet: EyeSuite has no usable name and birth date for the patient, or the photo is not in DradeZa.";
        private const string EyeSuiteFirstPhotoNoPhotoLine = "No photo has been sent from this PC yet.";
        private const string EyeSuitePasswordEmptyPlaceholder = "No password saved (EyeSuite's usual)";
        // The open reports box reloads at most this often while EyeSuite's list changes.
        private static readonly TimeSpan EyeSuiteReportsReloadEvery = TimeSpan.FromSeconds(10);

        private EyeSuiteListMode? mEyeSuitePendingMode;
        private EyeSuiteBrowseFilter mEyeSuiteFilter;
        private bool mEyeSuiteBrowseQuiet;
        private EyeSuiteImageFix mEyeSuiteImagesFix;
        private EyeSuiteFirstPhotoNote mEyeSuiteFirstPhoto;
        private bool mEyeSuiteLoadedRunning;
        private readonly EyeSuiteProgressTracker mEyeSuiteProgress = new EyeSuiteProgressTracker();
        private int mEyeSuiteManualVersionSeen = -1;
        private string mEyeSuiteLastProblemState;
        private EyeSuitePatientRow mEyeSuiteReportsPatient;
        private int mEyeSuiteReportsManualVersion = -1;
        private int mEyeSuiteReportsVersion = -1;

        private sealed partial class EyeSuiteKnownCloud
        {
            internal EyeSuitePersonCloudFacts Facts;
            internal long FetchedUtcTicks;
        }

        /// <summary>One person's cloud answer, as it comes in, shown on their row of the current page.</summary>
        private void ApplyEyeSuitePersonCheck(EyeSuitePersonCheck check, string deviceName, int generation)
        {
            if (check == null || check.Patient == null || generation != mEyeSuitePageGeneration)
                return;
            string key = check.Patient.Key;
            mEyeSuiteCheckingPatients.Remove(key);
            EyeSuitePersonCloudFacts basis = RememberEyeSuiteCloud(key, check.Facts);
            EyeSuitePatientVm row = FindEyeSuitePatient(key);
            if (row == null)
                return;
            using (App.EnterUiSection("ConfigPage.EyeSuite.CloudShow"))
            {
                EyeSuiteBrowse.ApplyCloud(row.Patient, basis, deviceName, EyeSuitePhotoDeviceOf);
                row.Refresh();
            }
            ScheduleEyeSuiteRecheckIfNotShown(row);
        }

        /// <summary>True while this page is the one shown.</summary>
        private bool IsLiveOnPage()
        {
            return Frame != null && ReferenceEquals(Frame.Content, this);
        }

        /// <summary>The line under the photo buttons.</summary>
        private void SayEyeSuiteSent(string text)
        {
            txtEyeSuiteSendStatus.Text = text ?? string.Empty;
        }

        /// <summary>Finds a photo line shown on the card by its key; true when DradeZa holds that photo.</summary>
        private bool TryFindOwnPhotoLine(string key, out Guid imgId, out EyeSuiteImageVisit visit, out EyeSuiteImageLine line)
        {
            imgId = Guid.Empty;
            visit = null;
            line = null;
            if (string.IsNullOrEmpty(key))
                return false;
            foreach (EyeSuitePatientVm patient in mEyeSuitePatients)
            {
                foreach (EyeSuitePhotoVisitVm visitVm in patient.PhotoVisits)
                {
                    EyeSuitePhotoLineVm found = visitVm.Photos.FirstOrDefault(photo =>
                        string.Equals(photo.Key, key, StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                        continue;
                    visit = visitVm.Visit;
                    line = found.Line;
                    imgId = line.CloudImageId ?? Guid.Empty;
                    return line.CloudImageId.HasValue;
                }
            }
            return false;
        }

        /// <summary>After the connection settings or the password changed: the connector connects again with them.</summary>
        private async Task RestartEyeSuiteAfterSettingsChangeAsync(string source)
        {
            EyeSuiteConnectorService.Instance.NoteSettingsChanged();
            if (App.aEyeSuiteConnectorEnabled && EyeSuiteConnectorService.IsRunningIfCreated)
            {
                await InUiSection("ConfigPage.EyeSuite.Restart", () => EyeSuiteConnectorService.StopAsync(source));
                await EnsureEyeSuiteConnectorStartedAsync(source);
            }
            await RefreshEyeSuiteUiAsync();
        }

        /// <summary>Says what moving EyeSuite's own printouts to the backup folder did.</summary>
        private async Task ShowDeleteEyeSuitePrintoutsPlanAsync(EyeSuiteConnectorService.ClearOwnPrintoutsPlan plan, int moved)
        {
            string text = plan.Items.Count == 0
                ? "There are no EyeSuite printouts in the printouts folder to move."
                : moved.ToString("N0", CultureInfo.CurrentCulture) + " of " + plan.Items.Count.ToString("N0", CultureInfo.CurrentCulture)
                  + " EyeSuite printouts were moved to the backup folder beside them."
                  + (moved < plan.Items.Count ? " The others stay where they are." : string.Empty);
            SetEyeSuiteCardNote(text);
            var dialog = new ContentDialog
            {
                Title = "EyeSuite's printouts",
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }

        /// <summary>Asks for a folder outside EyeSuite's printouts folder; null when none was chosen or it lies inside.</summary>
        private async Task<string> ChooseOutsideTheSuiteFolderAsync()
        {
            var picker = new FolderPicker();
            picker.FileTypeFilter.Add("*");
            StorageFolder chosen = await InUiSection("ConfigPage.EyeSuite.ChooseOutsideFolder", async () => await picker.PickSingleFolderAsync());
            if (chosen == null)
                return null;
            string printouts = null;
            try
            {
                StorageFolder folder = ConfigService.HasEyeSuitePrintoutsGrant() ? await ConfigService.GetEyeSuitePrintoutsFolder() : null;
                printouts = folder?.Path;
            }
            catch (Exception)
            {
                printouts = null;
            }
            if (printouts != null && (chosen.Path + "\\").StartsWith(printouts.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                SetEyeSuiteCardNote("Choose a folder outside EyeSuite's printouts folder.");
                return null;
            }
            return chosen.Path;
        }
    }
}
