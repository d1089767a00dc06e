/*
 * Builds the connection dashboard's snapshot and runs on-demand remote worklist queries.
 * GetSnapshotAsync first reads the DICOM settings, the listener status, the registered sources,
 * the worklist state and recent traffic. It then turns them into connection rows, operation rows
 * and summary counts. The local listener row goes in first because the inbound operation row
 * reuses it, and the overall status is derived from the connection rows alone.
 * TryQueryRemoteWorklistCandidatesAsync checks a draft, caps its result limit, calls the remote
 * query service and maps the outcome to a status, a detail text and an audit folder.
 */
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        /// <summary>
        /// Each source is awaited one after another before any row is built, so every row and count
        /// in the returned snapshot comes from the same set of reads.
        /// </summary>
        public async Task<ConnectionDashboardSnapshot> GetSnapshotAsync()
        {
            DicomSettings settings = await ConfigService.LoadDicomSettings();
            DicomReceiver.ListenerStatus listenerStatus = DicomReceiver.LastStatus;
            // A null registry list becomes an empty array here, so the later Count, OrderBy and
            // Count(predicate) calls need no null checks.
            IReadOnlyList<DicomRemoteApplicationEntity> remoteApplicationEntities = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            IReadOnlyList<DicomAutomationProfile> automationProfiles = ConfigService.GetRegisteredDicomAutomationProfiles() ?? Array.Empty<DicomAutomationProfile>();
            IReadOnlyList<DicomAutomationRule> automationRules = ConfigService.GetRegisteredDicomAutomationRules() ?? Array.Empty<DicomAutomationRule>();
            IReadOnlyList<DicomMwlPreset> mwlPresets = ConfigService.GetRegisteredDicomMwlPresets() ?? Array.Empty<DicomMwlPreset>();
            IReadOnlyList<DicomWebEndpoint> dicomWebEndpoints = ConfigService.GetRegisteredDicomWebEndpoints() ?? Array.Empty<DicomWebEndpoint>();
            string activeMwlPresetId = ConfigService.GetActiveDicomMwlPresetId();
            LocalDicomModalityWorklistSyncState mwlState = await TryGetSyncStateAsync();
            IReadOnlyList<LocalDicomModalityWorklistEntry> mwlEntries = await TryGetServedEntriesAsync();
            IReadOnlyList<LocalDicomModalityWorklistCaller> mwlCallers = await TryGetInstrumentsAsync();
            // Both lists end up in the snapshot: the full queue list capped at
            // QueueTrafficEventLimit, and the newest RecentTrafficEventLimit events taken from it.
            IList<DicomTrafficEventRow> queueTrafficEvents = await TryGetRecentDicomTrafficAsync(QueueTrafficEventLimit);
            var trafficEvents = Newest(queueTrafficEvents, RecentTrafficEventLimit);
            // The export evidence is built from the trimmed recent list, not from the full queue
            // list.
            var hfa3Evidence = await GetHfa3HistoricalExportEvidenceAsync(null, trafficEvents);
            var commitmentSummaries = await GetStorageCommitmentCallbackSummariesAsync(remoteApplicationEntities);

            // The local listener row must stay at index 0, because the inbound Storage SCP
            // operation below reads rows[0] for its status and detail.
            var rows = new List<ConnectionDashboardRow>
            {
                BuildLocalListenerRow(settings, listenerStatus),
            };

            // Sources sort case-insensitively by friendly name, then AE title, then an empty
            // string, so null entries sort first and are still passed to BuildRemoteSourceRow.
            rows.AddRange(remoteApplicationEntities
                .OrderBy(source => source?.FriendlyName ?? source?.AETitle ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(source => BuildRemoteSourceRow(source, commitmentSummaries)));
            rows.AddRange(dicomWebEndpoints
                .OrderBy(endpoint => endpoint?.FriendlyName ?? endpoint?.EndpointId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(BuildDicomWebEndpointRow));

            // The worklist and automation rows are appended last and take part in the online and
            // attention counts below.
            rows.Add(BuildMwlRow(mwlState));
            rows.Add(BuildAutomationRow(automationRules));

            var operations = new List<ConnectionDashboardOperationRow>();
            // The AE title falls back from the live listener to the saved settings, and then to
            // "STORESCP" when both are null.
            operations.Add(BuildOperationRow(
                "Inbound Storage SCP",
                rows[0].StatusKind,
                rows[0].StatusLabel,
                rows[0].Detail,
                listenerStatus?.AETitle ?? settings?.AETitle ?? "STORESCP"));
            // EvaluateRemoteSources runs twice, once for Kind and once for Label, so both values
            // come from separate calls on the same list.
            operations.Add(BuildOperationRow(
                "Remote Query/Retrieve",
                EvaluateRemoteSources(remoteApplicationEntities).Kind,
                EvaluateRemoteSources(remoteApplicationEntities).Label,
                BuildRemoteSourcesSummary(remoteApplicationEntities),
                remoteApplicationEntities.Count.ToString(CultureInfo.InvariantCulture) + " source(s)"));
            operations.Add(BuildOperationRow(
                "DICOMweb Sources",
                EvaluateDicomWebEndpoints(dicomWebEndpoints).Kind,
                EvaluateDicomWebEndpoints(dicomWebEndpoints).Label,
                BuildDicomWebEndpointsSummary(dicomWebEndpoints),
                dicomWebEndpoints.Count.ToString(CultureInfo.InvariantCulture) + " endpoint(s)"));
            operations.Add(BuildOperationRow(
                "Modality Worklist",
                EvaluateMwl(mwlState).Kind,
                EvaluateMwl(mwlState).Label,
                BuildMwlDetail(mwlState),
                (mwlState?.CachedEntryCount ?? 0).ToString(CultureInfo.InvariantCulture) + " cached row(s)"));
            // When the poll scheduler is running this shows Ok and "Running", otherwise Info and
            // "Ready". The count leaves out null rules, disabled rules and managed
            // remote-retrieve-accept rules.
            operations.Add(BuildOperationRow(
                "Automation Scheduler",
                DicomAutomationRuleRunnerService.Instance.IsPollSchedulerRunning
                    ? StatusKind.Ok
                    : StatusKind.Info,
                DicomAutomationRuleRunnerService.Instance.IsPollSchedulerRunning
                    ? "Running"
                    : "Ready",
                BuildAutomationDetail(automationRules),
                automationRules.Count(rule => rule?.IsEnabled == true && !IsManagedRemoteRetrieveAcceptAutomationRule(rule)).ToString(CultureInfo.InvariantCulture) + " enabled operator rule(s)"));

            // Only connection rows are counted, not operation rows. For example, rows of Ok, Warn
            // and Info give attentionCount 1 and onlineCount 1.
            var attentionCount = rows.Count(row => row.StatusKind == StatusKind.Warn || row.StatusKind == StatusKind.Err);
            var onlineCount = rows.Count(row => row.StatusKind == StatusKind.Ok);
            var cloudQueryRetrieveDiscoveryEnabled = ConfigService.IsCloudQueryRetrieveDiscoveryEnabled();
            var cloudQueryRetrieveMaterializationEnabled = ConfigService.IsCloudQueryRetrieveMaterializationEnabled();
            var deviceReadinessRows = BuildDeviceReadinessRows(
                settings,
                listenerStatus,
                remoteApplicationEntities,
                dicomWebEndpoints,
                mwlPresets,
                activeMwlPresetId,
                mwlState);

            // Any Warn or Err row makes the overall status "Needs review". Otherwise at least one
            // Ok row gives "Operational", and with none the status is "Not configured". The
            // refresh text uses local time in the current culture, ThroughputPoints is always
            // empty, and RemoteSourceCount adds AE sources to DICOMweb endpoints.
            return new ConnectionDashboardSnapshot
            {
                OverallStatusKind = attentionCount > 0
                    ? StatusKind.Warn
                    : onlineCount > 0
                        ? StatusKind.Ok
                        : StatusKind.Info,
                OverallStatusLabel = attentionCount > 0
                    ? "Needs review"
                    : onlineCount > 0
                        ? "Operational"
                        : "Not configured",
                Summary = BuildOverallSummary(rows, remoteApplicationEntities, mwlState),
                LastRefreshedText = "Refreshed " + DateTimeOffset.Now.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture),
                OnlineCount = onlineCount,
                AttentionCount = attentionCount,
                RemoteSourceCount = remoteApplicationEntities.Count + dicomWebEndpoints.Count,
                WorklistRowCount = mwlState?.CachedEntryCount ?? 0,
                ThroughputPoints = Array.Empty<double>(),
                Connections = rows,
                Operations = operations,
                DeviceReadinessRows = deviceReadinessRows,
                MwlProviderSetupProfile = BuildMwlProviderSetupProfile(settings, listenerStatus, remoteApplicationEntities, dicomWebEndpoints, mwlPresets, activeMwlPresetId, mwlState, deviceReadinessRows),
                Profiles = BuildProfileRows(automationProfiles, listenerStatus, trafficEvents, hfa3Evidence),
                ReceiverSetup = BuildReceiverSetup(settings, listenerStatus),
                MwlPresets = BuildMwlPresetRows(mwlPresets, activeMwlPresetId),
                ActiveMwlPresetId = activeMwlPresetId,
                ActiveMwlPresetText = BuildActiveMwlPresetText(mwlPresets, activeMwlPresetId),
                CloudQueryRetrieveDiscoveryEnabled = cloudQueryRetrieveDiscoveryEnabled,
                CloudQueryRetrieveDiscoveryText = BuildCloudQueryRetrieveDiscoveryText(cloudQueryRetrieveDiscoveryEnabled, cloudQueryRetrieveMaterializationEnabled),
                CloudQueryRetrieveMaterializationEnabled = cloudQueryRetrieveMaterializationEnabled,
                CloudQueryRetrieveMaterializationText = BuildCloudQueryRetrieveMaterializationText(cloudQueryRetrieveMaterializationEnabled),
                WorklistRows = BuildWorklistRows(mwlEntries),
                WorklistLeftOutRows = BuildWorklistLeftOutRows(LocalDicomModalityWorklistService.Instance.GetLeftOutPatients()),
                WorklistUnreadCount = LocalDicomModalityWorklistService.Instance.UnreadLeftOutCount,
                WorklistInstrumentRows = BuildWorklistInstrumentRows(mwlCallers),
                WorklistSetupAeTitle = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP",
                WorklistSetupAddress = BuildWorklistSetupAddress(listenerStatus),
                WorklistSetupPort = BuildWorklistSetupPort(settings, listenerStatus),
                AutomationRuleRows = BuildAutomationRuleRows(automationRules),
                TrafficEvents = trafficEvents,
                QueueTrafficEvents = queueTrafficEvents,
            };
        }

        /// <summary>
        /// Returns a result object in both cases: a blank source gives a failure result, and a
        /// remote query that does not succeed is reported through Succeeded and Detail.
        /// </summary>
        public async Task<ConnectionDashboardRemoteWorklistQueryResult> TryQueryRemoteWorklistCandidatesAsync(
            ConnectionDashboardRemoteWorklistQueryDraft draft)
        {
            var sourceAETitle = Normalize(draft?.SourceAETitle);
            // A null draft or a blank source AE title returns a failure before any remote query is
            // sent.
            if (string.IsNullOrWhiteSpace(sourceAETitle))
            {
                return BuildRemoteWorklistQueryFailure("Select a remote MWL source first.", sourceAETitle);
            }

            // A limit of zero, a negative limit or a null draft gives 25, and any larger limit is
            // capped at 50. For example, 80 becomes 50 and 10 stays 10.
            var maxResults = draft?.MaxResults > 0 ? Math.Min(draft.MaxResults, 50) : 25;
            // OrderByScheduledStartBeforeLimit asks the service to order by scheduled start before
            // the limit is applied, so the rows kept are chosen after ordering.
            var result = await RemoteDicomQueryRetrieveService.Instance.QueryWorklistAsync(new RemoteDicomMwlQueryCriteria
            {
                AuditSource = "ConnectionsDashboard.remote-mwl-candidates",
                SourceAETitle = sourceAETitle,
                PatientId = Normalize(draft?.PatientId),
                PatientName = Normalize(draft?.PatientName),
                AccessionNumber = Normalize(draft?.AccessionNumber),
                Modality = Normalize(draft?.Modality),
                ScheduledStartDate = Normalize(draft?.ScheduledStartDate),
                MaxResults = maxResults,
                OrderByScheduledStartBeforeLimit = true,
            });

            var candidateRows = BuildRemoteWorklistRows(result);
            // The audit capture's artifact folder is preferred, with the result's own
            // AuditFolderPath used as the fallback.
            var auditFolder = Normalize(result?.AuditCapture?.ArtifactFolderPath) ?? Normalize(result?.AuditFolderPath);
            // On failure the reason falls back from FailureDetail to SourceResolutionDetail, and
            // then to "query result unavailable" when the result is null.
            var detail = result?.Succeeded == true
                ? "Remote MWL C-FIND returned " + candidateRows.Count.ToString(CultureInfo.InvariantCulture) + " candidate row(s)."
                : "Remote MWL C-FIND did not complete: " + (Normalize(result?.FailureDetail) ?? Normalize(result?.SourceResolutionDetail) ?? "query result unavailable") + ".";
            // The audit sentence is appended only when a folder path exists, whether the query
            // succeeded or failed.
            if (!string.IsNullOrWhiteSpace(auditFolder))
            {
                detail += " Audit: " + auditFolder + ".";
            }

            // Succeeded is true only when a result came back and reported success, and the Status
            // text follows the same test.
            return new ConnectionDashboardRemoteWorklistQueryResult
            {
                Succeeded = result?.Succeeded == true,
                Status = result?.Succeeded == true ? "Remote MWL query succeeded" : "Remote MWL query needs review",
                Detail = detail,
                SourceAETitle = sourceAETitle,
                AuditFolderPath = auditFolder,
                CandidateRows = candidateRows,
            };
        }
    }
}
