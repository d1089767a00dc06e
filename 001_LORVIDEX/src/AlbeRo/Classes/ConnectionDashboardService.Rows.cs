using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using LORVIDEX.Core.Connections;

namespace AlbeRo.Services
{
    /// <summary>A row's state word and its label.</summary>
    public sealed class StatusEvaluation
    {
        public StatusKind Kind { get; set; }
        public string Label { get; set; }

        public static implicit operator StatusEvaluation((StatusKind Kind, string Label) value)
        {
            return new StatusEvaluation { Kind = value.Kind, Label = value.Label };
        }
    }

    /// <summary>
    /// What is known of one connection for its status: its last success and failure, whether it is starting or
    /// retrying, and the label each outcome is shown with.
    /// </summary>
    public sealed class StatusEvaluationInput
    {
        public bool IsConfigured { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public DateTimeOffset? LastSuccessUtc { get; set; }
        public DateTimeOffset? LastFailureUtc { get; set; }
        public bool IsPending { get; set; }
        public bool IsRetrying { get; set; }
        public string SuccessLabel { get; set; }
        public string PendingLabel { get; set; }
        public string ErrorLabel { get; set; }
        public string WarnLabel { get; set; }
        public string IdleLabel { get; set; }
    }

    /// <summary>
    /// Gives a dashboard row its state through Core's connection graph (<see cref="ConnectionGraphEvaluator"/>): the
    /// evidence of the row is evaluated with the freshness policy of the edge kind, and the graph's status is the row's.
    /// Only a start in progress (pending) and an operator's offline mark (retrying) are decided before the graph.
    /// </summary>
    public sealed class ConnectionStatusEvaluator
    {
        private readonly ConnectionEdgeKind mKind;
        private readonly Func<DateTimeOffset> mUtcNow;

        public ConnectionStatusEvaluator(ConnectionEdgeKind kind, Func<DateTimeOffset> utcNow = null)
        {
            mKind = kind;
            mUtcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        }

        public StatusEvaluation Evaluate(StatusEvaluationInput input)
        {
            input = input ?? new StatusEvaluationInput();
            if (input.IsPending)
            {
                return new StatusEvaluation { Kind = StatusKind.Pending, Label = input.PendingLabel ?? "Pending" };
            }

            if (input.IsRetrying)
            {
                return new StatusEvaluation { Kind = StatusKind.Warn, Label = input.WarnLabel ?? "Retrying" };
            }

            ConnectionEdgeEvaluation evaluation = ConnectionGraphEvaluator.Evaluate(
                mKind,
                new ConnectionEvidence
                {
                    IsConfigured = input.IsConfigured,
                    IsEnabled = input.IsEnabled,
                    LastSuccessUtc = input.LastSuccessUtc,
                    LastFailureUtc = input.LastFailureUtc,
                },
                EdgeFreshnessPolicy.For(mKind),
                mUtcNow());
            return FromGraph(evaluation, input);
        }

        /// <summary>The dashboard's state word for the graph's status, labelled as the input asks.</summary>
        public static StatusEvaluation FromGraph(ConnectionEdgeEvaluation evaluation, StatusEvaluationInput input)
        {
            input = input ?? new StatusEvaluationInput();
            switch (evaluation?.Status ?? ConnectionEdgeStatus.Idle)
            {
                case ConnectionEdgeStatus.Ok:
                    return new StatusEvaluation { Kind = StatusKind.Ok, Label = input.SuccessLabel ?? "Working" };
                case ConnectionEdgeStatus.Err:
                    return new StatusEvaluation { Kind = StatusKind.Err, Label = input.ErrorLabel ?? "Failed" };
                case ConnectionEdgeStatus.Warn:
                    return new StatusEvaluation
                    {
                        Kind = StatusKind.Warn,
                        Label = input.WarnLabel ?? (evaluation.Reason == ConnectionEdgeReason.NotConfigured ? "Not set up" : "Stale"),
                    };
                case ConnectionEdgeStatus.Offline:
                    return new StatusEvaluation { Kind = StatusKind.Warn, Label = input.WarnLabel ?? "Offline" };
                case ConnectionEdgeStatus.Pending:
                    return new StatusEvaluation { Kind = StatusKind.Pending, Label = input.PendingLabel ?? "Pending" };
                default:
                    return new StatusEvaluation
                    {
                        Kind = StatusKind.Idle,
                        Label = input.IdleLabel ?? (evaluation?.Reason == ConnectionEdgeReason.Disabled ? "Off" : "Not checked"),
                    };
            }
        }
    }

    /// <summary>The connections dashboard's rows: the local receiver, the remote AEs, DICOMweb endpoints, the worklist and its set-up.</summary>
    public sealed partial class ConnectionDashboardService
    {
        private readonly ConnectionStatusEvaluator mStatusEvaluator = new ConnectionStatusEvaluator(ConnectionEdgeKind.DicomPeer);
        private readonly ConnectionStatusEvaluator mWorklistStatusEvaluator = new ConnectionStatusEvaluator(ConnectionEdgeKind.WorklistServed);

        private ConnectionDashboardRow BuildRemoteSourceRow(
            DicomRemoteApplicationEntity source,
            IReadOnlyDictionary<string, StorageCommitmentJournalSummary> commitmentSummaries)
        {
            return BuildRemoteSourceRow(
                source,
                commitmentSummaries,
                ConfigService.GetRegisteredDicomAutomationRules() ?? Array.Empty<DicomAutomationRule>(),
                ConfigService.dicomSettings,
                DicomReceiver.LastStatus,
                null);
        }

        private ConnectionDashboardRow BuildRemoteSourceRow(
            DicomRemoteApplicationEntity source,
            IReadOnlyDictionary<string, StorageCommitmentJournalSummary> commitmentSummaries,
            IReadOnlyList<DicomAutomationRule> automationRules,
            DicomSettings settings,
            DicomReceiver.ListenerStatus listenerStatus,
            Hfa3HistoricalExportEvidence hfa3Evidence)
        {
            StatusEvaluation status = EvaluateRemoteSource(source);
            string role = BuildRoleKind(source);
            List<string> services = source.AllowedServices ?? new List<string>();
            var row = new ConnectionDashboardRow
            {
                Kind = "remote-ae",
                Name = Coalesce(source.FriendlyName, source.AETitle),
                Role = BuildRoleLabel(role),
                RoleKind = role,
                Direction = (Normalize(source.Direction) ?? DirectionForRole(role)).ToUpperInvariant(),
                Endpoint = BuildEndpoint(source.Host, source.Port),
                SourceAETitle = Normalize(source.AETitle),
                Host = Normalize(source.Host),
                Port = source.Port,
                ProfileId = Normalize(source.ProfileId),
                Notes = Normalize(source.Notes),
                IsRemoteSource = true,
                IsConnectionEnabled = source.IsEnabled,
                IsMarkedOffline = source.IsMarkedOffline,
                UseTls = source.UseTls,
                RequireAeAllowlist = source.RequireAeAllowlist,
                AllowedCapabilities = NormalizeTokens(source.AllowedCapabilities),
                ObservedCapabilities = NormalizeTokens(source.ObservedCapabilities),
                AllowsRemoteQuery = Contains(services, "remote-query"),
                AllowsRemoteRetrieve = Contains(services, "remote-retrieve"),
                AllowsMoveDestination = Contains(services, "move-destination"),
                AllowsStorageCommitmentCallback = Contains(services, "storage-commitment-callback"),
                AllowsRemoteModalityWorklist = Contains(services, "remote-mwl"),
                AllowsPatientRootQuery = Contains(source.PreferredQueryModels, "patient-root"),
                StorageCommitmentDurabilityPolicy = Normalize(source.StorageCommitmentDurabilityPolicy),
                StatusKind = status.Kind,
                StatusLabel = status.Label,
                Detail = BuildRemoteSourceDetail(source),
                ShortDetail = BuildRemoteSourceShortDetail(source),
                MetricText = BuildRemoteSourceMetric(source),
                LastActivityText = FormatTimestamp(source.LastVerificationAt) is string checkedAt ? "Last checked " + checkedAt : "Not checked yet",
                ThroughputPoints = Array.Empty<double>(),
            };

            ApplyRemoteSourceAffordances(row, source, automationRules);
            ApplyRemoteSourceOperationState(row, source, automationRules);
            if (commitmentSummaries != null && row.SourceAETitle != null && commitmentSummaries.TryGetValue(row.SourceAETitle, out StorageCommitmentJournalSummary summary))
            {
                row.AuditPreviewDetail = JoinDisplayParts(" | ",
                    "Storage Commitment: " + summary.RecentCount.ToString(CultureInfo.InvariantCulture) + " recent",
                    summary.SucceededCount.ToString(CultureInfo.InvariantCulture) + " reported",
                    summary.FailedCount > 0 ? summary.FailedCount.ToString(CultureInfo.InvariantCulture) + " failed" : null,
                    summary.PendingCount > 0 ? summary.PendingCount.ToString(CultureInfo.InvariantCulture) + " pending" : null,
                    summary.LatestFailureDetail);
            }

            ApplyHfa3HistoricalExportSurface(row, source, settings, listenerStatus, hfa3Evidence);
            return row;
        }

        /// <summary>The remote AE's role: its saved role, else the one its direction implies (inbound senders are modalities).</summary>
        public static string BuildRoleKind(DicomRemoteApplicationEntity source)
        {
            string role = Normalize(source?.SourceRole)?.ToLowerInvariant();
            if (role == "modality" || role == "pacs" || role == "peer")
            {
                return role;
            }

            if (IsHfa3Profile(source?.ProfileId))
            {
                return "modality";
            }

            switch (Normalize(source?.Direction)?.ToLowerInvariant())
            {
                case "inbound":
                    return "modality";
                case "bidirectional":
                    return "peer";
                default:
                    return "pacs";
            }
        }

        private static string BuildRoleLabel(string roleKind)
        {
            switch (roleKind)
            {
                case "modality":
                    return "Modality / scanner";
                case "peer":
                    return "Peer workstation";
                default:
                    return "PACS / archive";
            }
        }

        private static string DirectionForRole(string roleKind)
        {
            return roleKind == "modality" ? "inbound" : roleKind == "peer" ? "bidirectional" : "outbound";
        }

        /// <summary>What a remote AE is ready for: query, retrieve and worklist, each turned on and reachable.</summary>
        internal sealed class RemoteSourceReadiness
        {
            public bool QueryReady { get; set; }
            public bool RetrieveReady { get; set; }
            public bool WorklistReady { get; set; }
            public string QueryDetail { get; set; }
            public string RetrieveDetail { get; set; }
            public string WorklistDetail { get; set; }
        }

        private static RemoteSourceReadiness ResolveRemoteSourceReadiness(DicomRemoteApplicationEntity source)
        {
            bool reachable = source != null
                && source.IsEnabled
                && !source.IsMarkedOffline
                && Normalize(source.AETitle) != null
                && Normalize(source.Host) != null
                && source.Port > 0;
            string blocked = source == null ? "No source."
                : !source.IsEnabled ? "Turned off."
                : source.IsMarkedOffline ? "Marked offline."
                : !reachable ? "AE title, host or port missing."
                : null;
            bool query = reachable && Contains(source.AllowedServices, "remote-query");
            bool retrieve = reachable && Contains(source.AllowedServices, "remote-retrieve");
            bool worklist = reachable && Contains(source.AllowedServices, "remote-mwl");
            return new RemoteSourceReadiness
            {
                QueryReady = query,
                RetrieveReady = retrieve,
                WorklistReady = worklist,
                QueryDetail = query ? "Query allowed." : blocked ?? "Query is not allowed for this source.",
                RetrieveDetail = retrieve ? "Retrieve allowed." : blocked ?? "Retrieve is not allowed for this source.",
                WorklistDetail = worklist ? "Worklist query allowed." : blocked ?? "Worklist query is not allowed for this source.",
            };
        }

        /// <summary>A source set up to be queried or retrieved from (a PACS or a peer) must be query/retrieve ready.</summary>
        private static bool RequiresRemoteQueryRetrieveReadiness(DicomRemoteApplicationEntity source)
        {
            return source != null
                && (Contains(source.AllowedServices, "remote-query") || Contains(source.AllowedServices, "remote-retrieve")
                    || (BuildRoleKind(source) != "modality" && !Contains(source.AllowedServices, "remote-mwl")));
        }

        private static bool RequiresRemoteWorklistReadiness(DicomRemoteApplicationEntity source)
        {
            return source != null && Contains(source.AllowedServices, "remote-mwl");
        }

        /// <summary>True when the source's last C-ECHO verification passed.</summary>
        private static bool IsVerified(DicomRemoteApplicationEntity source)
        {
            return string.Equals(Normalize(source?.LastVerificationStatus), ConfigService.SOURCE_VERIFICATION_STATUS_PASSED, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasVerificationAttempt(DicomRemoteApplicationEntity source)
        {
            return source != null
                && (Normalize(source.LastVerificationStatus) != null || Normalize(source.LastVerificationAt) != null || Normalize(source.LastVerificationDetail) != null);
        }

        private static string BuildRemoteSourceReadinessDetail(RemoteSourceReadiness readiness)
        {
            return readiness == null
                ? null
                : JoinDisplayParts(" / ",
                    readiness.QueryReady ? "query ready" : null,
                    readiness.RetrieveReady ? "retrieve ready" : null,
                    readiness.WorklistReady ? "worklist ready" : null) ?? "not remote-ready";
        }

        private static string BuildRemoteVerificationDetail(DicomRemoteApplicationEntity source)
        {
            if (!HasVerificationAttempt(source))
            {
                return "C-ECHO not run";
            }

            return JoinDisplayParts(" ",
                IsVerified(source) ? "C-ECHO verified" : "C-ECHO failed",
                FormatTimestamp(source.LastVerificationAt) is string at ? "(" + at + ")" : null,
                Normalize(source.LastVerificationDetail));
        }

        private static string BuildServiceList(DicomRemoteApplicationEntity source)
        {
            List<string> services = NormalizeTokens(source?.AllowedServices);
            return services.Count == 0 ? null : "Services: " + string.Join(", ", services);
        }

        private static string BuildQueryModelList(DicomRemoteApplicationEntity source)
        {
            List<string> models = NormalizeTokens(source?.PreferredQueryModels);
            return models.Count == 0 ? null : "Query models: " + string.Join(", ", models);
        }

        private static string BuildCapabilityList(DicomRemoteApplicationEntity source)
        {
            List<string> observed = NormalizeTokens(source?.ObservedCapabilities);
            return observed.Count == 0 ? null : "Observed: " + string.Join(", ", observed);
        }

        /// <summary>Where the worklist cache was filled from, in words.</summary>
        private static string DescribeSourceDetail(string sourceDetail)
        {
            string detail = Normalize(sourceDetail);
            return detail == null ? "Source not recorded" : "Source " + detail;
        }

        private static DateTimeOffset ParseTimestampOrMin(string stored)
        {
            return ParseTimestamp(stored) ?? DateTimeOffset.MinValue;
        }

        /// <summary>This workstation's DICOM receiver as a row: its state is Core's DICOM-receive evaluation of the listener.</summary>
        private ConnectionDashboardRow BuildLocalListenerRow(DicomSettings settings, DicomReceiver.ListenerStatus listenerStatus)
        {
            StatusEvaluation status = EvaluateListener(listenerStatus);
            string aeTitle = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP";
            return new ConnectionDashboardRow
            {
                Kind = "local-listener",
                Name = "This workstation (" + aeTitle + ")",
                Role = "DICOM receiver",
                RoleKind = "local-listener",
                Direction = "INBOUND",
                Endpoint = JoinDisplayParts(":", BuildWorklistSetupAddress(listenerStatus), BuildWorklistSetupPort(settings, listenerStatus)),
                Port = listenerStatus?.Port > 0 ? listenerStatus.Port : settings?.Port ?? 0,
                IsConnectionEnabled = true,
                StatusKind = status.Kind,
                StatusLabel = status.Label,
                Detail = JoinDisplayParts(" | ", Normalize(listenerStatus?.Message), Normalize(listenerStatus?.Details)) ?? "The receiver has not reported yet.",
                ShortDetail = Normalize(listenerStatus?.Message) ?? "Not started",
                MetricText = "AE " + aeTitle,
                LastActivityText = listenerStatus?.IsListening == true ? "Listening" : "Not listening",
                AuditActionLabel = "Receiver",
                ThroughputPoints = Array.Empty<double>(),
            };
        }

        private ConnectionDashboardRow BuildDicomWebEndpointRow(DicomWebEndpoint endpoint)
        {
            StatusEvaluation status = EvaluateDicomWebEndpoint(endpoint);
            return new ConnectionDashboardRow
            {
                Kind = "dicomweb-endpoint",
                Name = Coalesce(endpoint?.FriendlyName, endpoint?.EndpointId, "DICOMweb endpoint"),
                Role = "DICOMweb source",
                RoleKind = "dicomweb",
                Direction = "OUTBOUND",
                Endpoint = Normalize(endpoint?.BaseUrl),
                SourceAETitle = Normalize(endpoint?.EndpointId),
                Host = Normalize(endpoint?.BaseUrl),
                IsConnectionEnabled = endpoint?.IsEnabled == true,
                StatusKind = status.Kind,
                StatusLabel = status.Label,
                Detail = JoinDisplayParts(" | ",
                    endpoint?.IsEnabled == true ? "Enabled" : "Disabled",
                    "Auth " + (Normalize(endpoint?.AuthMode) ?? "none"),
                    NormalizeTokens(endpoint?.AllowedServices).Count == 0 ? null : "Services: " + string.Join(", ", NormalizeTokens(endpoint.AllowedServices)),
                    Normalize(endpoint?.LastValidationDetail)),
                ShortDetail = status.Label,
                MetricText = string.Join(" / ", NormalizeTokens(endpoint?.AllowedServices)),
                LastActivityText = FormatTimestamp(endpoint?.LastValidationAt) is string at ? "Last checked " + at : "Not checked yet",
                AllowedCapabilities = NormalizeTokens(endpoint?.AllowedServices),
                ThroughputPoints = Array.Empty<double>(),
            };
        }

        /// <summary>The worklist cache's state: failed when the last sync failed, else Core's evaluation of its last success.</summary>
        private StatusEvaluation EvaluateMwl(LocalDicomModalityWorklistSyncState state)
        {
            if (state == null)
            {
                return new StatusEvaluation { Kind = StatusKind.Idle, Label = "Not synced" };
            }

            bool failed = (Normalize(state.LastResultStatus) ?? string.Empty).IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0;
            return mWorklistStatusEvaluator.Evaluate(new StatusEvaluationInput
            {
                LastSuccessUtc = ParseTimestamp(state.LastSuccessUtc),
                LastFailureUtc = failed ? ParseTimestamp(state.LastAttemptUtc) ?? DateTimeOffset.UtcNow : null,
                SuccessLabel = "Synced",
                ErrorLabel = "Sync failed",
                IdleLabel = state.CachedEntryCount > 0 ? "Cached" : "Not synced",
            });
        }

        private ConnectionDashboardRow BuildMwlRow(LocalDicomModalityWorklistSyncState state)
        {
            StatusEvaluation status = EvaluateMwl(state);
            int cached = state?.CachedEntryCount ?? 0;
            return new ConnectionDashboardRow
            {
                Kind = "mwl-cache",
                Name = "Modality Worklist",
                Role = "Worklist served to devices",
                RoleKind = "mwl",
                Direction = "OUTBOUND",
                Endpoint = Normalize(state?.SourceMode),
                IsConnectionEnabled = true,
                StatusKind = status.Kind,
                StatusLabel = status.Label,
                Detail = BuildMwlDetail(state),
                ShortDetail = cached.ToString(CultureInfo.InvariantCulture) + " cached row(s)",
                MetricText = cached.ToString(CultureInfo.InvariantCulture) + " cached",
                LastActivityText = FormatTimestamp(state?.LastSuccessUtc) is string at ? "Last synced " + at : "Not synced yet",
                ThroughputPoints = Array.Empty<double>(),
            };
        }

        private static ConnectionDashboardOperationRow BuildOperationRow(string name, StatusKind kind, string label, string detail, string countText)
        {
            return new ConnectionDashboardOperationRow
            {
                Name = name,
                StatusKind = kind,
                StatusLabel = label,
                Detail = detail,
                CountText = countText,
            };
        }

        /// <summary>What a device needs before it can use this workstation's worklist and receiver, one row each.</summary>
        private IList<ConnectionDashboardOperationRow> BuildDeviceReadinessRows(
            DicomSettings settings,
            DicomReceiver.ListenerStatus listenerStatus,
            IReadOnlyList<DicomRemoteApplicationEntity> remoteSources,
            IReadOnlyList<DicomWebEndpoint> dicomWebEndpoints,
            IReadOnlyList<DicomMwlPreset> mwlPresets,
            string activeMwlPresetId,
            LocalDicomModalityWorklistSyncState mwlState)
        {
            StatusEvaluation listener = EvaluateListener(listenerStatus);
            DicomMwlPreset activePreset = (mwlPresets ?? Array.Empty<DicomMwlPreset>()).FirstOrDefault(preset => preset?.IsEnabled == true
                && string.Equals(Normalize(preset.PresetId), Normalize(activeMwlPresetId), StringComparison.OrdinalIgnoreCase));
            StatusEvaluation mwl = EvaluateMwl(mwlState);
            int remoteMwl = (remoteSources ?? Array.Empty<DicomRemoteApplicationEntity>()).Count(source => ResolveRemoteSourceReadiness(source).WorklistReady);
            StatusEvaluation web = EvaluateDicomWebEndpoints(dicomWebEndpoints);
            int filters = CountEnabledMwlCallingAeRules(activePreset);
            return new List<ConnectionDashboardOperationRow>
            {
                BuildOperationRow("Local receiver", listener.Kind, listener.Label,
                    "Devices send to AE " + (Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP") + " on port " + BuildWorklistSetupPort(settings, listenerStatus) + ".",
                    null),
                BuildOperationRow("Worklist preset",
                    activePreset != null ? StatusKind.Ok : StatusKind.Idle,
                    activePreset != null ? "Active" : "Default",
                    BuildActiveMwlPresetText(mwlPresets, activeMwlPresetId),
                    null),
                BuildOperationRow("Worklist cache", mwl.Kind, mwl.Label, BuildMwlDetail(mwlState),
                    (mwlState?.CachedEntryCount ?? 0).ToString(CultureInfo.InvariantCulture) + " row(s)"),
                BuildOperationRow("Calling-AE filters",
                    filters > 0 ? StatusKind.Ok : StatusKind.Idle,
                    filters > 0 ? "Filtered" : "Show all",
                    filters > 0 ? filters.ToString(CultureInfo.InvariantCulture) + " device filter(s) on the active preset." : "Every device asking gets the whole worklist.",
                    filters.ToString(CultureInfo.InvariantCulture)),
                BuildOperationRow("Remote worklist sources",
                    remoteMwl > 0 ? StatusKind.Ok : StatusKind.Idle,
                    remoteMwl > 0 ? "Ready" : "None",
                    remoteMwl > 0 ? remoteMwl.ToString(CultureInfo.InvariantCulture) + " remote source(s) can be asked for their worklist." : "No remote source offers its worklist.",
                    remoteMwl.ToString(CultureInfo.InvariantCulture)),
                BuildOperationRow("DICOMweb endpoints", web.Kind, web.Label, BuildDicomWebEndpointsSummary(dicomWebEndpoints),
                    (dicomWebEndpoints?.Count ?? 0).ToString(CultureInfo.InvariantCulture)),
            };
        }

        /// <summary>How a device (or its IT) asks this workstation for its worklist, with the steps to copy for them.</summary>
        private MwlProviderSetupProfile BuildMwlProviderSetupProfile(
            DicomSettings settings,
            DicomReceiver.ListenerStatus listenerStatus,
            IReadOnlyList<DicomRemoteApplicationEntity> remoteSources,
            IReadOnlyList<DicomWebEndpoint> dicomWebEndpoints,
            IReadOnlyList<DicomMwlPreset> mwlPresets,
            string activeMwlPresetId,
            LocalDicomModalityWorklistSyncState mwlState,
            IList<ConnectionDashboardOperationRow> readinessRows)
        {
            string aeTitle = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP";
            string address = BuildWorklistSetupAddress(listenerStatus);
            string port = BuildWorklistSetupPort(settings, listenerStatus);
            bool needsAction = (readinessRows ?? Array.Empty<ConnectionDashboardOperationRow>()).Any(row => row.StatusKind == StatusKind.Err || row.StatusKind == StatusKind.Warn);
            var steps = new List<string>
            {
                "On the device, add a Modality Worklist provider with AE title " + aeTitle + ", address " + address + " and port " + port + ".",
                "Set the device's own (calling) AE title; add a calling-AE filter here if that device should see only its own patients.",
                "Query the worklist from the device and check that today's patients appear.",
                "Send the device's images to the same AE title, address and port.",
            };
            return new MwlProviderSetupProfile
            {
                Title = "Worklist provider set-up",
                StatusKind = listenerStatus?.IsListening != true ? StatusKind.Warn : needsAction ? StatusKind.Warn : StatusKind.Ok,
                StatusLabel = listenerStatus?.IsListening != true ? "Receiver not listening" : needsAction ? "Needs review" : "Ready",
                AETitle = aeTitle,
                Address = address,
                Port = port,
                ActivePresetText = BuildActiveMwlPresetText(mwlPresets, activeMwlPresetId),
                Steps = steps,
                CopyInstructionsText = "Modality Worklist set-up" + Environment.NewLine
                    + "AE title: " + aeTitle + Environment.NewLine
                    + "Address: " + address + Environment.NewLine
                    + "Port: " + port + Environment.NewLine
                    + string.Join(Environment.NewLine, steps.Select((step, index) => (index + 1).ToString(CultureInfo.InvariantCulture) + ". " + step)),
            };
        }

        /// <summary>The set-up workflows the dashboard offers (the templates) and whether each is set up.</summary>
        private static IList<ConnectionDashboardProfileRow> BuildProfileRows(
            IReadOnlyList<DicomAutomationProfile> automationProfiles,
            DicomReceiver.ListenerStatus listenerStatus,
            IList<DicomTrafficEventRow> trafficEvents,
            Hfa3HistoricalExportEvidence hfa3Evidence)
        {
            var templates = new[]
            {
                new { TemplateId = "generic-remote-pacs-pull", RoleKind = "pacs" },
                new { TemplateId = "generic-modality-send", RoleKind = "modality" },
                new { TemplateId = "generic-peer-exchange", RoleKind = "peer" },
                new { TemplateId = "zenlelio-hfa3-forum-replacement", RoleKind = "modality" },
            };
            IReadOnlyList<DicomAutomationProfile> profiles = automationProfiles ?? Array.Empty<DicomAutomationProfile>();
            return templates.Select(template =>
            {
                DicomAutomationProfile profile = profiles.FirstOrDefault(p => p != null
                    && string.Equals(Normalize(p.TemplateId), template.TemplateId, StringComparison.OrdinalIgnoreCase));
                return new ConnectionDashboardProfileRow
                {
                    TemplateId = template.TemplateId,
                    Name = Normalize(profile?.DisplayName) ?? ConnectionDashboardMwlPresetProfileTemplate.DisplayNameFor(template.TemplateId),
                    ProfileExists = profile != null,
                    SetupRoleKind = template.RoleKind,
                };
            }).ToList();
        }

        private ConnectionDashboardReceiverSetup BuildReceiverSetup(DicomSettings settings, DicomReceiver.ListenerStatus listenerStatus)
        {
            return new ConnectionDashboardReceiverSetup
            {
                AETitle = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP",
                Address = BuildWorklistSetupAddress(listenerStatus),
                Port = BuildWorklistSetupPort(settings, listenerStatus),
                IsListening = listenerStatus?.IsListening == true,
                StatusText = EvaluateListener(listenerStatus).Label,
            };
        }

        private static IList<ConnectionDashboardMwlPresetRow> BuildMwlPresetRows(IReadOnlyList<DicomMwlPreset> presets, string activePresetId)
        {
            return (presets ?? Array.Empty<DicomMwlPreset>())
                .Where(preset => preset != null && Normalize(preset.PresetId) != null)
                .Select(preset => new ConnectionDashboardMwlPresetRow
                {
                    PresetId = preset.PresetId.Trim(),
                    DisplayName = Coalesce(preset.DisplayName, preset.PresetId),
                    IsEnabled = preset.IsEnabled,
                    SourceKind = Normalize(preset.SourceKind),
                    MaxEntries = preset.MaxEntries,
                    Notes = Normalize(preset.Notes),
                    IsActive = string.Equals(Normalize(preset.PresetId), Normalize(activePresetId), StringComparison.OrdinalIgnoreCase),
                    IsBuiltIn = IsBuiltInMwlPresetId(preset.PresetId),
                    SummaryText = BuildMwlCallingAeRuleSummary(preset),
                    CallingAeRules = BuildMwlCallingAeRuleRows(preset),
                })
                .ToList();
        }

        private static IList<ConnectionDashboardWorklistRow> BuildWorklistRows(IReadOnlyList<LocalDicomModalityWorklistEntry> entries)
        {
            return (entries ?? Array.Empty<LocalDicomModalityWorklistEntry>())
                .Where(entry => entry != null)
                .Select(BuildWorklistRow)
                .ToList();
        }

        private static IList<ConnectionDashboardWorklistLeftOutRow> BuildWorklistLeftOutRows(IReadOnlyList<Patient> patients)
        {
            return (patients ?? Array.Empty<Patient>())
                .Where(patient => patient != null)
                .Select(patient => new ConnectionDashboardWorklistLeftOutRow
                {
                    PatientGuid = patient.Id,
                    PatientName = BuildLeftOutPatientName(patient),
                    DetailText = "No Patient ID: the worklist cannot offer this patient to a device until one is added.",
                })
                .ToList();
        }

        private static IList<ConnectionDashboardWorklistInstrumentRow> BuildWorklistInstrumentRows(IReadOnlyList<LocalDicomModalityWorklistCaller> callers)
        {
            return (callers ?? Array.Empty<LocalDicomModalityWorklistCaller>())
                .Where(caller => caller != null && caller.HasAnyIdentity)
                .OrderByDescending(caller => caller.LastSeenUtc ?? string.Empty, StringComparer.Ordinal)
                .Select(caller => new ConnectionDashboardWorklistInstrumentRow
                {
                    Name = caller.DisplayName,
                    CallingAETitle = Normalize(caller.AETitle),
                    Modality = Normalize(caller.Modality),
                    LastSeenText = FormatTimestamp(caller.LastSeenUtc) is string at ? "Last asked " + at : null,
                    DetailText = JoinDisplayParts(" | ",
                        Normalize(caller.RemoteHost),
                        caller.QueryCount.ToString(CultureInfo.InvariantCulture) + " query(ies)",
                        "last answer " + caller.LastResultCount.ToString(CultureInfo.InvariantCulture) + " row(s)"),
                })
                .ToList();
        }

        /// <summary>The address devices send to: the listener's bound address, else this workstation's IPv4 address.</summary>
        private static string BuildWorklistSetupAddress(DicomReceiver.ListenerStatus listenerStatus)
        {
            string bound = Normalize(listenerStatus?.IPAddress);
            if (bound != null && bound != "0.0.0.0" && bound != "::" && !bound.StartsWith("127.", StringComparison.Ordinal))
            {
                return bound;
            }

            return BuildLocalAddressText() ?? "this workstation's address";
        }

        private static string BuildWorklistSetupPort(DicomSettings settings, DicomReceiver.ListenerStatus listenerStatus)
        {
            int port = listenerStatus?.Port > 0 ? listenerStatus.Port : settings?.Port ?? 0;
            return port > 0 ? port.ToString(CultureInfo.InvariantCulture) : "104";
        }

        /// <summary>The newest rows of the list (by time), oldest first.</summary>
        private static IList<DicomTrafficEventRow> Newest(IList<DicomTrafficEventRow> rows, int limit)
        {
            return (rows ?? Array.Empty<DicomTrafficEventRow>())
                .Where(row => row != null)
                .OrderByDescending(row => row.Timestamp)
                .Take(Math.Max(0, limit))
                .OrderBy(row => row.Timestamp)
                .ToList();
        }
    }
}
