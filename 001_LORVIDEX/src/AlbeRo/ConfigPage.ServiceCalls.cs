/*
 * Gathers the ConfigPage's small helpers into one place. Most are static one-line forwarders to
 * ConfigService, ClientRuntimeCoordinator and the connector, worklist and DICOM service
 * singletons, so the page can hand them around as method groups. Many others are predicates, key
 * selectors and "first of group" pickers over view-model rows, shaped to fit Where, GroupBy and
 * Select. Several task handlers exist only to read Task.Exception. The few instance methods touch
 * page controls directly: the confirmation-request panel, the status text, the DICOM support pivot
 * and the remote query AE title box.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Net;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.Zenlelio;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        /// <summary>
        /// Reading Exception marks a faulted task's error as observed, so it is not raised later as
        /// an unobserved task exception; the result and the error are otherwise dropped.
        /// </summary>
        void onGridDeviceLicenseStatusEventHandler(Task<CellChekPersonCloudFacts> t)
        {
            _ = t.Exception;
        }

        /// <summary>
        /// The string argument is a fixed label tied to this page's Keratograph toggle.
        /// </summary>
        static Task StopKeratographConnector() => ClientRuntimeCoordinator.StopKeratographConnectorAsync("ConfigPage.KeratographToggle");

        static Task<StorageFolder> AdoptDefaultKeratographRoot() => ConfigService.TryAdoptDefaultKeratographRootAsync();

        static Task<StorageFolder> SetKeratographPrintoutsFolder() => ConfigService.SetKeratographPrintoutsFolder();

        static Task<StorageFolder> SetKeratographExportFolder() => ConfigService.SetKeratographExportFolder();

        /// <summary>
        /// Only true when the row is both needed and still needs a grant; either flag alone is not
        /// enough.
        /// </summary>
        static bool IsImageNet5RootNeedingGrant(ImageNet5RootRowVm row) => row.IsNeeded && row.NeedsGrant;

        static Task StopEyeSuiteConnector() => ClientRuntimeCoordinator.StopEyeSuiteConnectorAsync("ConfigPage.EyeSuiteToggle");

        static Task<StorageFolder> SetEyeSuitePrintoutsFolder() => ConfigService.SetEyeSuitePrintoutsFolder();

        /// <summary>
        /// Same observe-and-discard pattern as the other handlers, here for folder-picking tasks.
        /// </summary>
        void onGridDirectorySetEventHandler(Task<StorageFolder> t)
        {
            _ = t.Exception;
        }

        /// <summary>
        /// This key selector and FirstEyeSuitePatient below pair for GroupBy then First, which
        /// keeps the first patient per Key: A(key 1), B(key 1), C(key 2) yields A and C.
        /// </summary>
        static string EyeSuitePatientKey(EyeSuiteBrowsePatient patient) => patient.Key;

        static EyeSuiteBrowsePatient FirstEyeSuitePatient(IGrouping<string, EyeSuiteBrowsePatient> group) => group.First();

        void OnCellChekPersonCloudFacts(Task<CellChekPersonCloudFacts> previous)
        {
            _ = previous.Exception;
        }

        static Task<StorageFolder> SetEyeSuiteImagesFolder() => ConfigService.SetEyeSuiteImagesFolder();

        static IEnumerable<EyeSuitePhotoLineVm> EyeSuiteVisitPhotos(EyeSuitePhotoVisitVm visit) => visit.Photos;

        void OnEyeSuiteCloudGroupTask(Task<CellChekPersonCloudFacts> previous)
        {
            _ = previous.Exception;
        }

        void OnInboxTask(Task<StorageFolder> t)
        {
            _ = t.Exception;
        }

        /// <summary>
        /// Used with CloudImageIdOf below: filter on HasValue first, then project the nullable
        /// Guid.
        /// </summary>
        static bool HasCloudImageId(EyeSuiteImageLine photo) => photo.CloudImageId.HasValue;

        static Guid? CloudImageIdOf(EyeSuiteImageLine photo) => photo.CloudImageId;

        /// <summary>
        /// A line counts as uploaded only at status Sent; every other status is treated as not
        /// uploaded.
        /// </summary>
        static bool IsUploadedPhotoLine(EyeSuitePhotoLineVm line) => line.Line.Status == EyeSuiteImageStatus.Sent;

        static IReadOnlyCollection<string> ReadThisPcNames() => ConfigService.ThisPcNames();

        static Task<OptosAdvanceConnectorService.DatabaseLook> LookAtOptosAdvanceDatabase() => OptosAdvanceConnectorService.LookAtDatabaseAsync();

        static Task<StorageFolder> GetOptosAdvanceStoreFolder() => ConfigService.GetOptosAdvanceStoreFolder();

        /// <summary>
        /// Yields null when the task did not fault; reading it also marks any fault as observed.
        /// </summary>
        static AggregateException LateFolderException(Task<StorageFolder> late) => late.Exception;

        static bool IsSelectedVisit(OptosAdvanceVisitVm r) => r.IsSelected;

        /// <summary>
        /// A null VisitKey becomes an empty string, so callers comparing or joining keys never see
        /// null.
        /// </summary>
        static string VisitKeyOrEmpty(OptosAdvanceVisitVm r) => r.VisitKey ?? string.Empty;

        static bool HasVisitRow(OptosAdvanceVisitVm vm) => vm.Row != null;

        static OptosAdvanceVisitBrowseRow VisitRowOf(OptosAdvanceVisitVm vm) => vm.Row;

        /// <summary>
        /// An identity selector, for places where a projection delegate is required but the row
        /// itself is wanted.
        /// </summary>
        static OptosAdvanceVisitVm SameVisit(OptosAdvanceVisitVm vm) => vm;

        /// <summary>
        /// The Row null check comes first and short-circuits, so CanImport and AllLedgered are
        /// never read on a row without data.
        /// </summary>
        static bool CanImportVisit(OptosAdvanceVisitVm vm) => vm.Row != null && vm.CanImport && !vm.Row.AllLedgered;

        /// <summary>
        /// AsksBeforeImport and DoesNotAskBeforeImport are exact complements: for any row exactly
        /// one is true, and a null Row counts as not asking.
        /// </summary>
        static bool AsksBeforeImport(OptosAdvanceVisitVm r) => r.Row != null && r.Row.AskBeforeImport;

        static bool DoesNotAskBeforeImport(OptosAdvanceVisitVm r) => r.Row == null || !r.Row.AskBeforeImport;

        static int VisitStudyDbId(OptosAdvanceVisitVm row) => row.StudyDbId;

        /// <summary>
        /// With FirstVisitOfStudy this keeps one visit per StudyDbId when rows are grouped by that
        /// id.
        /// </summary>
        static int StudyGroupKey(IGrouping<int, OptosAdvanceVisitVm> g) => g.Key;

        static OptosAdvanceVisitVm FirstVisitOfStudy(IGrouping<int, OptosAdvanceVisitVm> g) => g.First();

        /// <summary>
        /// The filter and the selectors below let visits be grouped by VisitKey with null keys left
        /// out, keeping the first visit per key.
        /// </summary>
        static bool HasVisitKey(OptosAdvanceVisitVm row) => row.VisitKey != null;

        static string VisitKeyOf(OptosAdvanceVisitVm row) => row.VisitKey;

        static string VisitGroupKey(IGrouping<string, OptosAdvanceVisitVm> g) => g.Key;

        static OptosAdvanceVisitVm FirstVisitOfKey(IGrouping<string, OptosAdvanceVisitVm> g) => g.First();

        static string DeviceImportFolder(Device d) => d.ImportFolderPath;

        /// <summary>
        /// Null, empty or whitespace-only paths all count as having no import folder.
        /// </summary>
        static bool HasDeviceImportFolder(Device d) => !string.IsNullOrWhiteSpace(d.ImportFolderPath);

        static string DeviceName(Device d) => d.Name;

        /// <summary>
        /// Null items and null or empty keys are excluded; a whitespace-only key still passes,
        /// unlike the device folder check above.
        /// </summary>
        static bool IsKeyedCirrusItem(CirrusParkedItem i) => i != null && !string.IsNullOrEmpty(i.Key);

        static Task<Dictionary<string, string>> ReadConnectorFoundChecks() => FindInstalledConnectorsAsync();

        static Task RefreshToolsFolderQuietly() => ConfigService.RefreshToolsFolderQuietlyAsync();

        static Task MoveLeftovers() => ConfigService.MoveLeftoversAsync();

        static Task StopOptosLocalConnector() => ClientRuntimeCoordinator.StopOptosLocalConnectorAsync("ConfigPage.OptosLocalToggle");

        static Task<StorageFolder> GetOptosLocalStoreFolder() => ConfigService.GetOptosLocalStoreFolder();

        static Task<StorageFolder> SetOptosLocalStoreFolder() => ConfigService.SetOptosLocalStoreFolder();

        static Task StopOptosAdvanceConnector() => ClientRuntimeCoordinator.StopOptosAdvanceConnectorAsync("ConfigPage.OptosAdvanceToggle");

        static Task<StorageFolder> SetOptosAdvanceStoreFolder() => ConfigService.SetOptosAdvanceStoreFolder();

        /// <summary>
        /// Goes through the service's shared Instance rather than a static call like the database
        /// look above.
        /// </summary>
        static Task<bool> ProbeOptosAdvanceIndex() => OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync();

        /// <summary>
        /// Discovery is bounded by the library's DefaultTimeout.
        /// </summary>
        static Task<SqlServerDiscoveryResult> DiscoverSqlServers() => SqlServerDiscovery.DiscoverAsync(SqlServerDiscovery.DefaultTimeout);

        static bool IsLocalSqlServer(DiscoveredSqlServerInstance item) => item.IsLocal;

        /// <summary>
        /// Case-insensitive substring test, so "nil" inside a longer name matches too: "VANILLA"
        /// returns true. The name must not be null.
        /// </summary>
        static bool NamesNilOrOptos(string name) =>
            name.IndexOf("NIL", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Optos", StringComparison.OrdinalIgnoreCase) >= 0;

        static Task<ImageNet5ProbeResult> ProbeImageNet5() => ImageNet5ConnectorService.Instance.ProbeAsync();

        static Task<StorageFolder> SetImageNet5OctArchiveFolder() => ConfigService.SetImageNet5OctArchiveFolderAsync();

        static Task<StorageFolder> SetLocalDataRootFolder() => ConfigService.SetLocalDataRootFolderAsync();

        static ImageNet5BrowseItem ImageRowItem(ImageNet5ImageRowVm row) => row.Item;

        static ImageNet5ImageRowVm SameImageRow(ImageNet5ImageRowVm row) => row;

        static bool IsImageNotYetImported(ImageNet5ImageRowVm row) => !row.Item.AlreadyImported;

        static bool IsImageInDradeZa(ImageNet5ImageRowVm row) => row.Item.InDradeZaAnySource;

        /// <summary>
        /// IsImageImportableFromCloud and IsImageNotImportableFromCloud are negations of each
        /// other: a row is importable only if it is not already imported and its cloud presence is
        /// Present.
        /// </summary>
        static bool IsImageImportableFromCloud(ImageNet5ImageRowVm r) =>
            !r.Item.AlreadyImported && r.Item.CloudPresence == ImageNet5CloudPresence.Present;

        static bool IsImageNotImportableFromCloud(ImageNet5ImageRowVm r) =>
            r.Item.AlreadyImported || r.Item.CloudPresence != ImageNet5CloudPresence.Present;

        static string ImageRowMrn(ImageNet5ImageRowVm row) => row.Item.Mrn;

        /// <summary>
        /// Loads devices for the app's aLocationId with the flag set to true.
        /// </summary>
        static Task LoadDevices() => StorageMgr.Instance.LoadDevicesAsync(App.aLocationId, true);

        static Task SetInboxSubFolders() => ConfigService.SetInboxSubFolders();

        static Task<StorageFolder> GetInboxRootFolder() => ConfigService.GetInboxRootFolder();

        static Task<DicomSettings> LoadDicomSettings() => ConfigService.LoadDicomSettings();

        /// <summary>
        /// Only direct children of the grid are scanned; buttons nested inside child panels are not
        /// returned.
        /// </summary>
        static IEnumerable<Button> GridButtons(Grid grid) => grid.Children.OfType<Button>();

        static Task<LocalDicomModalityWorklistSyncState> GetLocalWorklistSyncState() => LocalDicomModalityWorklistService.Instance.GetSyncStateAsync();

        static Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetLocalWorklistServedEntries() => LocalDicomModalityWorklistService.Instance.GetServedEntriesAsync();

        /// <summary>
        /// Marks the refresh as a manual one from this page and passes true to the service.
        /// </summary>
        static Task<LocalDicomModalityWorklistSyncResult> RefreshLocalWorklistFromUnified() =>
            LocalDicomModalityWorklistService.Instance.RefreshFromUnifiedAsync("ConfigPage.manual-refresh", true);

        static Task ClearLocalWorklistCache() => LocalDicomModalityWorklistService.Instance.ClearCacheAsync("ConfigPage.manual-clear");

        static Task<PatientTodayAuditCaptureResult> CaptureTodayPatientsAudit() => ApiService.Instance.CaptureTodayPatientsAuditAsync("ConfigPage.modality-worklist");

        static bool IsPresentEndpoint(DicomWebEndpoint endpoint) => endpoint != null;

        /// <summary>
        /// Only the success flag is kept; the resolved endpoint and the message are discarded. The
        /// QIDO variant below differs only in the "qido-rs" service name.
        /// </summary>
        static bool IsEnabledWadoEndpoint(DicomWebEndpoint endpoint) =>
            ConfigService.TryResolveEnabledDicomWebEndpoint(endpoint.EndpointId, "wado-rs", out DicomWebEndpoint _, out string _);

        static bool IsEnabledQidoEndpoint(DicomWebEndpoint endpoint) =>
            ConfigService.TryResolveEnabledDicomWebEndpoint(endpoint.EndpointId, "qido-rs", out DicomWebEndpoint _, out string _);

        static string EndpointIdOrEmpty(DicomWebEndpoint endpoint) => endpoint.EndpointId ?? string.Empty;

        /// <summary>
        /// Matching ignores case, so "harness-dicomweb" also counts.
        /// </summary>
        static bool IsHarnessEndpoint(DicomWebEndpoint endpoint) =>
            string.Equals(endpoint.EndpointId, "HARNESS-DICOMWEB", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ignores case; if both the endpoint id and currentEndpointId are null, string.Equals
        /// treats them as equal.
        /// </summary>
        static bool IsCurrentDicomWebEndpoint(DicomWebEndpoint endpoint, string currentEndpointId) =>
            string.Equals(endpoint.EndpointId, currentEndpointId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Every character that is not a letter or digit becomes a hyphen; Unicode letters are
        /// kept. Applied to each character of "AE 1.2" this gives "AE-1-2".
        /// </summary>
        private char ToSafeNameCharacter(char a)
        {
            if (!char.IsLetterOrDigit(a)) a = '-';
            return a;
        }

        /// <summary>
        /// Both checks tolerate a null instance and treat it as not saved and not present.
        /// </summary>
        static bool IsInstanceSavedLocally(RemoteDicomInstanceDetail instance) => instance != null && instance.IsSavedLocally;

        static bool IsInstanceAlreadyInDradeZa(RemoteDicomRetrievedInstance instance) => instance?.AlreadyPresentInDradeZa ?? false;

        static Task<DicomAutomationRunnerBatchResult> RunManualRules() => DicomAutomationRuleRunnerService.Instance.RunManualRulesAsync();

        static Task<DicomAutomationRunnerBatchResult> RunDuePollRules() => DicomAutomationRuleRunnerService.Instance.RunDuePollRulesAsync();

        static Task<StorageFolder> SetInboxRootFolder() => ConfigService.SetInboxRootFolder("set-inbox");

        static Task<DicomReceiver.ListenerStatus> RestartDicomReceiver() => DicomReceiver.Restart();

        /// <summary>
        /// A blank key returns false without asking the profile service.
        /// </summary>
        static bool HasDeviceSuggestion(string key) =>
            !string.IsNullOrWhiteSpace(key) && DeviceInterpretationProfileService.GetSuggestion(key) != null;

        static Task<string> GetTrialKitDeviceConfigJson() => ApiService.Instance.GetTrialKitDeviceConfigJsonAsync();

        static bool IsIpv4Address(string d) => NetworkFacts.CanonicalIpv4(d) != null;

        static bool DeleteKeepAddressRequest() => NetworkFactsService.DeleteKeepAddressRequest();

        /// <summary>
        /// async void, so callers cannot await it; the bool passed is false here for a one-day
        /// allow and true in the Forever variant below.
        /// </summary>
        private async void AllowConfirmationRequestToday(string aeTitle, string host)
        {
            await AllowConfirmationRequestAsync(aeTitle, host, false);
        }

        private async void AllowConfirmationRequestForever(string aeTitle, string host)
        {
            await AllowConfirmationRequestAsync(aeTitle, host, true);
        }

        /// <summary>
        /// Dismisses the request first, so the refresh that follows no longer shows it. A null host
        /// is shown as "an unknown address" in the status text.
        /// </summary>
        private void DismissConfirmationRequest(string aeTitle, string host)
        {
            DicomStorageConfirmationRequests.Dismiss(aeTitle, host);
            txtConfirmationRequestStatus.Text = $"{aeTitle} at {host ?? "an unknown address"} is hidden for a day. If it asks after that, it shows up here again.";
            RefreshConfirmationRequestsPanel(false);
        }

        private void ApplyStatusText(string status)
        {
            statusTextBlock.Text = status;
        }

        /// <summary>
        /// Wraps the single selected entry's WorklistItemId in an array for the batch-removal call.
        /// </summary>
        static Task<LocalDicomModalityWorklistCacheMutationResult> RemoveCachedWorklistEntry(LocalDicomModalityWorklistEntry selectedEntry) =>
            LocalDicomModalityWorklistService.Instance.RemoveCachedEntriesAsync("ConfigPage.remove-selected", new[] { selectedEntry.WorklistItemId });

        static Task<bool> RemoveScheduleEntry(Guid scheduledPatientId) =>
            LocalDicomModalityWorklistService.Instance.RemoveScheduleEntryAsync(scheduledPatientId, "ConfigPage.remove-selected");

        /// <summary>
        /// The flag passed to the finder is the inverse of automatic. Only the token is handed on;
        /// the caller keeps the CancellationTokenSource and cancels or disposes it.
        /// </summary>
        static Task<HeyexServerFindResult> FindHeyexServers(bool automatic, CancellationTokenSource cancel) =>
            HeyexServerFinder.FindAsync(!automatic, cancel.Token);

        static Task<ConfigService.HeyexRootAdoption> AdoptHeyexServerCandidate(HeyexServerCandidate candidate) =>
            ConfigService.AdoptDiscoveredHeyexRootAsync(candidate.SharePath);

        /// <summary>
        /// Each control is null-checked, so calling this before the page has built them does
        /// nothing. The DICOM pivot is selected only if it is still one of the workspace items.
        /// </summary>
        private void ShowDicomSupportAt(double verticalOffset)
        {
            if (pivotConfigWorkspace != null && pivotDicom != null && pivotConfigWorkspace.Items.Contains(pivotDicom))
            {
                pivotConfigWorkspace.SelectedItem = pivotDicom;
            }
            if (pivotDicomSupport != null)
            {
                // Index 1 is the support tab that scrollViewerDicomSupport sits under.
                pivotDicomSupport.SelectedIndex = 1;
            }
            // Null horizontal offset and zoom keep their current values; true disables animation
            // so the view jumps straight to the offset.
            scrollViewerDicomSupport?.ChangeView(null, verticalOffset, null, true);
        }

        static Task<DicomWebStudySearchResponse> SearchDicomWebStudies(DicomWebStudySearchCriteria criteria) =>
            DicomWebClientService.Instance.SearchStudiesAsync(criteria);

        static Task<DicomWebRetrieveInstanceResponse> RetrieveDicomWebInstance(DicomWebRetrieveInstanceCriteria criteria) =>
            DicomWebClientService.Instance.RetrieveInstanceAsync(criteria);

        /// <summary>
        /// Tags the verification with a fixed audit label for the remote query and retrieve verify
        /// action.
        /// </summary>
        static Task<RemoteDicomVerificationResponse> VerifyRemoteSource(DicomRemoteApplicationEntity remoteSource) =>
            RemoteDicomQueryRetrieveService.Instance.VerifyAsync(new RemoteDicomVerificationCriteria
            {
                AuditSource = "ConfigPage.remote-scu-verify",
                Source = remoteSource
            });

        /// <summary>
        /// Instance method because it reads the AE title text box. A typed title overrides the
        /// result row's SourceAETitle unless the box is blank. Results are capped at 100 series and
        /// 500 images.
        /// </summary>
        private Task<RemoteDicomStudyDetailResponse> QueryRemoteStudyDetails(RemoteDicomStudyQueryResultPanelRow selectedResult) =>
            RemoteDicomQueryRetrieveService.Instance.QueryStudyDetailsAsync(new RemoteDicomStudyDetailCriteria
            {
                AuditSource = "ConfigPage.remote-scu-detail",
                SourceAETitle = string.IsNullOrWhiteSpace(txtRemoteScuSourceAeTitle.Text) ? selectedResult.SourceAETitle : txtRemoteScuSourceAeTitle.Text,
                StudyInstanceUid = selectedResult.StudyInstanceUid,
                MaxSeriesResults = 100,
                MaxImageResults = 500
            });

        /// <summary>
        /// Forwards to the retained-index refresh; the returned task completes when that refresh
        /// does.
        /// </summary>
        static Task StartRemoteRetrieveTargetsRefresh(IReadOnlyList<RemoteDicomInstanceDetail> targetInstances) =>
            RefreshRemoteRetrieveTargetsFromRetainedIndexAsync(targetInstances);
    }
}
