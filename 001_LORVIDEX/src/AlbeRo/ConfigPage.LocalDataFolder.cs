/*
 * Backs the configuration page's remote Query/Retrieve source panel, its study detail list, the
 * watch folder line and the local data folder card, and probes a chosen folder for a storage
 * family's advance data. Loads catch their own exceptions and write failure text into the page's
 * labels instead of throwing. A version counter lets only the newest study detail request update
 * the page, and two flags keep a pick or a clear from starting while a pick or a sidecar move is
 * running. Outcome messages are prepended to whatever state text the row refresh leaves, so each
 * refresh must run before the message is written.
 */
using LORVIDEX;
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Returns true when the sources are read and applied, false when anything throws. With
        /// preserveViewport the old vertical offset is restored on both paths; without it, or when
        /// the scroll viewer is null, the captured offset is 0.
        /// </summary>
        private async Task<bool> LoadAsync(bool preserveViewport = false)
        {
            // Capture the viewport before the expensive section does any real work.
            var oldOffset = preserveViewport && scrollViewerDicomSupport != null
                ? scrollViewerDicomSupport.VerticalOffset
                : 0;

            try
            {
                using (App.EnterUiSection("ConfigPage.RemoteScu.Load"))
                {
                    var definitions = ConfigService.GetRegisteredDicomRemoteApplicationEntities();
                    ApplyRemoteQueryRetrieveSources(definitions);
                }

                // Restoring runs after the UI section has closed and the new sources are in place.
                if (preserveViewport)
                    await RestoreRemoteScuViewportAsync(oldOffset);

                return true;
            }
            catch (Exception ex)
            {
                // On failure every summary, badge and detail label gets fixed unavailable text,
                // and the exception message goes to the notes and the verification result.
                txtRemoteScuSourceSummary.Text = "Unable to load remote sources.";
                txtRemoteScuSelectedSource.Text = "Unavailable";
                txtRemoteScuSelectedObservedCapabilities.Text = "Unavailable";
                txtRemoteScuSelectedConfiguredHints.Text = "Unavailable";
                txtRemoteScuSelectedNotes.Text = ex.Message;
                txtRemoteScuOperationStatus.Text = "Unable to load the remote Query/Retrieve SCU panel.";
                txtDicomAutomationProfileSummary.Text = "Unable to load DICOM automation profiles.";
                txtRemoteScuAutomationSummary.Text = "Unable to load DICOM automation rules.";
                txtRemoteScuSetupStateBadge.Text = "Sources unavailable";
                txtRemoteScuValidationBadge.Text = "Validation unavailable";
                txtRemoteScuRunnerBadge.Text = "Automation unavailable";
                SetRemoteSourceVerificationResult(
                    "Verification unavailable",
                    ex.Message,
                    Color.FromArgb(102, 138, 45, 45),
                    Color.FromArgb(170, 216, 90, 90));

                if (preserveViewport)
                    await RestoreRemoteScuViewportAsync(oldOffset);

                return false;
            }
        }

        internal async Task LoadRemoteStudyDetailAsync(RemoteDicomStudyQueryResultPanelRow selectedResult)
        {
            // Each call takes a new version, and results are applied only if it is still current
            // after the await. Example: selecting A takes version 5 and B then takes 6; when A's
            // reply or failure arrives, 5 ≠ 6, so it is dropped and cannot overwrite B.
            var loadVersion = ++mRemoteStudyDetailLoadVersion;

            // A null or blank UID still takes a version, so any pending load is discarded, and
            // null is applied without querying.
            if (selectedResult == null || string.IsNullOrWhiteSpace(selectedResult.StudyInstanceUid))
            {
                ApplyRemoteStudyDetailResponse(null);
                return;
            }

            // Clears the list before querying so the previous study's instances are not shown
            // beside the loading text.
            txtRemoteScuStudyDetailSummary.Text = "Loading series and image detail...";
            listViewRemoteScuStudyDetailInstances.ItemsSource = null;

            try
            {
                var detail = await InUiSection("ConfigPage.RemoteScu.Detail",
                    () => QueryRemoteStudyDetails(selectedResult));
                if (loadVersion != mRemoteStudyDetailLoadVersion)
                    return;

                ApplyRemoteStudyDetailResponse(detail);
            }
            catch (Exception ex)
            {
                if (loadVersion != mRemoteStudyDetailLoadVersion)
                    return;

                // Failure forgets the last response as well as clearing the list.
                mLastRemoteStudyDetailResponse = null;
                listViewRemoteScuStudyDetailInstances.ItemsSource = null;
                txtRemoteScuStudyDetailSummary.Text = $"Study detail failed: {ex.Message}";
            }
        }

        private async Task WatchFolderLoad()
        {
            try
            {
                // Any exception while reading the watch folder is treated like no folder, and the
                // line shows "Not set".
                mWatchFolder = await InUiSection("ConfigPage.Load.WatchFolder",
                    () => ConfigService.GetWatchFolder());
            }
            catch
            {
                mWatchFolder = null;
            }

            if (mWatchFolder != null)
            { txtSetWatchFolderText.Text = mWatchFolder.Path; }
            else
            { txtSetWatchFolderText.Text = "Not set"; }

        }

        /// <summary>
        /// Lets the user pick the local data folder, remembers it and moves the
        /// existing data there, showing the progress and the outcome on the card.
        /// </summary>
        private async void LocalDataFolderPickAsync()
        {
            // Ignores the request while a picker is open or a move is running; the button is also
            // disabled until the finally block re-enables it.
            if (mLocalDataPickerActive || mLocalDataMoveActive)
                return;
            mLocalDataPickerActive = true;
            btnLocalDataFolder.IsEnabled = false;

            try
            {
                txtLocalDataFolderState.Text = "Pick an empty folder on the drive with the most free space (for example D:\\DradeZa-data).";

                StorageFolder folder;
                folder = await InUiSection("ConfigPage.LocalDataFolder.Pick",
                    () => ConfigService.SetLocalDataRootFolderAsync());

                // A null folder leaves the stored setting unchanged and only refreshes the row.
                if (folder == null)
                {
                    await RefreshLocalDataFolderRowAsync();
                    return;
                }

                // The path goes both to the app field and to the "localdatafolder" setting, the
                // same key that clearing removes.
                App.aLocalDataFolder = folder.Path;
                mAppSettings.Values["localdatafolder"] = folder.Path;
                App.LogTelemetry("LocalDataFolderSet",
                    properties: new Dictionary<string, string>
                    {
                        { "localDataDrive", LORVIDEX.Core.Ingest.LocalDataFolder.DriveLabel(folder.Path) },
                        { "localDataFolder", folder.Path }
                    });

                // Raising the move flag before the move starts makes a clear request return at
                // once, and the clear button is hidden for the duration.
                mLocalDataMoveActive = true;
                btnLocalDataFolderClear.Visibility = Visibility.Collapsed;
                txtLocalDataFolderState.Text = LORVIDEX.Core.Ingest.LocalDataFolder.MovingText(0, 0, 0);
                txtLocalDataFolderState.Foreground = new SolidColorBrush(Colors.LightGray);
                // The progress callback posts through the captured dispatcher at low priority; it
                // passes only the moved count, with 0 for the other two MovingText values.
                var dispatcher = Dispatcher;

                var result = await ConfigService.MoveExistingSidecarsToLocalDataFolderAsync(
                    folder,
                    progress: moved => dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low,
                        () => txtLocalDataFolderState.Text = LORVIDEX.Core.Ingest.LocalDataFolder.MovingText(moved.Moved, 0, 0)));

                mLocalDataMoveActive = false;
                await RefreshLocalDataFolderRowAsync();
                // A negative failed count is read as another move still running; otherwise the
                // counts, bytes and milliseconds become the summary. Either message is prepended
                // to the text the refresh just wrote.
                txtLocalDataFolderState.Text = (result.Failed < 0
                        ? "Another move of the OCT layer data is still running; the card shows its progress on the next refresh."
                        : LORVIDEX.Core.Ingest.LocalDataFolder.MovedText(result.Moved, result.Failed, result.Bytes, result.Milliseconds))
                    + " " + txtLocalDataFolderState.Text;
            }
            catch (Exception ex)
            {
                // Failure resets the move flag so later picks and clears work again, shows the
                // message in orange and writes it to the error log; the picker flag is reset in
                // finally.
                mLocalDataMoveActive = false;
                txtLocalDataFolderState.Text = $"Could not set the local data folder: {ex.Message}";
                txtLocalDataFolderState.Foreground = new SolidColorBrush(Colors.Orange);
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), ex.Message, "Local data folder pick");
            }
            finally
            {
                mLocalDataPickerActive = false;
                btnLocalDataFolder.IsEnabled = true;
            }
        }

        /// <summary>
        /// Forgets the remembered local data folder, unless a move is still running.
        /// </summary>
        private async void LocalDataFolderClearAsync()
        {
            // Only a running move blocks clearing; an open picker does not.
            if (mLocalDataMoveActive)
                return;

            // The previous path is captured before it is cleared so the telemetry and the forget
            // message can name it; telemetry sends an empty string when it is null.
            var previous = App.aLocalDataFolder;
            App.aLocalDataFolder = string.Empty;
            mAppSettings.Values.Remove("localdatafolder");
            AlbeRo.Classes.ConfigService.ClearLocalDataRootFolder();
            App.LogTelemetry("LocalDataFolderCleared", properties: new Dictionary<string, string>
            {
                { "localDataFolder", previous ?? string.Empty }
            });
            await RefreshLocalDataFolderRowAsync();

            // The forget message is prepended only when a non-blank folder had been set.
            if (!string.IsNullOrWhiteSpace(previous))
                txtLocalDataFolderState.Text = $"{LORVIDEX.Core.Ingest.LocalDataFolder.ForgetText(previous)} {txtLocalDataFolderState.Text}";
        }

        /// <summary>
        /// Looks, one place after another, for the advance data of a storage
        /// family inside the chosen folder. Read-only.
        /// </summary>
        private static async Task<OptosAdvanceFolderLook> LookForStorageFamilyAsync(
            StorageFolder folder, string storeFolder,
            IReadOnlyList<string> newestPaths)
        {
            // Tries the planner's places for each newest path in order, with only item lookups and
            // no writes. The first place found returns Lacks false. File or directory not found
            // moves on to the next place; any other exception stops the search with Lacks null and
            // the tried places plus the error. Example: places a and b, where b throws IOException
            // with HResult 32, give "a | b -> IOException 0x00000020".
            var tried = new List<string>();
            var sawNoPlaces = false;
            foreach (var newestPath in newestPaths)
            {
                var places = LORVIDEX.Core.OptosAdvance.OptosAdvanceIndexPlanner
                    .PlacesInChosenFolder(folder.Path, storeFolder, newestPath);
                if (places.Count == 0)
                {
                    sawNoPlaces = true;
                    continue;
                }

                foreach (var place in places)
                {
                    tried.Add(place);
                    try
                    {
                        await folder.GetItemAsync(place);
                        return new OptosAdvanceFolderLook
                        {
                            Lacks = false,
                            Tried = "found " + place
                        };
                    }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                    catch (Exception ex)
                    {
                        return new OptosAdvanceFolderLook
                        {
                            Lacks = null,
                            Tried = string.Join(" | ", tried) + " -> "
                                + ex.GetType().Name + " 0x" + ex.HResult.ToString(
                                    "X8", System.Globalization.CultureInfo.InvariantCulture)
                        };
                    }
                }
            }

            if (sawNoPlaces && tried.Count == 0)
            {
                // Never fabricate a "needed but missing" state: the
                // choice named no family lacking advance data, so no
                // look is needed.
                return new OptosAdvanceFolderLook
                {
                    Lacks = false,
                    Tried = "no look needed"
                };
            }

            // Reached when at least one place was tried and none was found, even if other paths
            // named no places. An empty newestPaths list also lands here, because sawNoPlaces
            // stays false; it yields Lacks true and "not found: " with an empty list.
            return new OptosAdvanceFolderLook
            {
                Lacks = true,
                Tried = "not found: " + string.Join(" | ", tried)
            };
        }
    }
}
