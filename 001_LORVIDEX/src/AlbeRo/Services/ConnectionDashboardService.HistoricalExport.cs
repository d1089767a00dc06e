/*
 * Turns remote-source settings, listener state and collected evidence into the display values a
 * connection dashboard row shows, and builds a support summary of worklist setup as nested
 * dictionaries. ApplyRemoteSourceOperationState fills a row's accept-policy and automation-run
 * fields, while ApplyHfa3HistoricalExportSurface adds an HFA3 import panel only to rows whose
 * source has an HFA3 profile. The HFA3 sender text, receiver text and evidence counters come from
 * the private builders below, and BuildHfa3SummarySurface reuses the counter builder to refresh a
 * copied panel against newer evidence. The worklist summary gathers receiver, Modality Worklist
 * preset, DICOMweb and remote MWL source state into string-keyed dictionaries, plus per-row
 * readiness entries and counts. Every method is static and writes only to the row passed in or to
 * newly created objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Windows.ApplicationModel.DataTransfer;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using Newtonsoft.Json;
using static AlbeRo.Classes.DicomReceiver;
using WindowsStorageFile = Windows.Storage.StorageFile;
namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService :
        IConnectionDashboardService
        {
            private static void ApplyRemoteSourceOperationState(ConnectionDashboardRow row, DicomRemoteApplicationEntity source, IReadOnlyList<DicomAutomationRule> automationRules)
        {
            if (row == null)
            {
                return;
            }

            // Only a policy equal to "auto", ignoring case, counts as auto accept. A null source
            // or policy that Normalize turns into null falls back to "manual", so the row shows
            // Manual review.
            var autoAccept = string.Equals(Normalize(source?.RetrieveAcceptPolicy) ?? "manual", "auto", StringComparison.OrdinalIgnoreCase);
            row.AcceptPolicyKind = autoAccept ? StatusKind.Ok : StatusKind.Warn;
            row.AcceptPolicyLabel = autoAccept ? "Auto accept" : "Manual review";
            row.AcceptPolicyDetail = autoAccept
                ? "Remote C-GET registers retained rows first, then invokes the existing DradeZa DICOM processing path."
                : "Remote C-GET results remain in the retained repository until accepted through the protected DradeZa path.";

            // Linked rules are gathered first because the no-run branch below reports their count
            // even when none of them has run.
            var linkedRules = FindAllLinkedAutomationRules(source, automationRules);
            var run = FindLatestRunRule(linkedRules);
            // With no run, the label tells whether any rule is linked at all: for example, two
            // linked rules and no run gives "Not run" and "2 linked rule(s), no recorded run
            // yet.", while zero rules gives "No rule".
            if (run == null)
            {
                row.RuleRunKind = linkedRules.Count > 0 ? StatusKind.Idle : StatusKind.Idle;
                row.RuleRunLabel = linkedRules.Count > 0 ? "Not run" : "No rule";
                row.RuleRunDetail = linkedRules.Count > 0
                    ? linkedRules.Count.ToString(CultureInfo.InvariantCulture) + " linked rule(s), no recorded run yet."
                    : "No remote Query/Retrieve rule currently links to this source or profile.";
                return;
            }

            // Kind and label come from one evaluation of the latest run, and the detail text is
            // built separately from the same run, so all three describe that one run.
            var evaluation = EvaluateRuleRun(run);
            row.RuleRunKind = evaluation.Kind;
            row.RuleRunLabel = evaluation.Label;
            row.RuleRunDetail = BuildRuleRunDetail(run);
        }

        private static void ApplyHfa3HistoricalExportSurface(
            ConnectionDashboardRow row,
            DicomRemoteApplicationEntity source,
            DicomSettings settings,
            ListenerStatus listenerStatus,
            Hfa3HistoricalExportEvidence evidence)
        {
            // Rows without an HFA3 profile are left untouched, so HasHfa3HistoricalExportSurface
            // is never set for them here.
            if (row == null || !IsHfa3Profile(source?.ProfileId))
            {
                return;
            }

            // A missing evidence object is replaced by an empty one, so every check below and the
            // counter builder read its default counts instead of failing.
            evidence ??= new Hfa3HistoricalExportEvidence();
            var listenerReceiving = listenerStatus?.IsListening == true;
            // A failed Storage Commitment counts as a conflict for readiness, just as a same-SOP
            // conflict does.
            var hasConflicts = evidence.RecentConflictCount > 0 || evidence.RecentFailedCommitmentCount > 0;
            // Cloud proof needs all three at once: something received in the log tail, a retained
            // index that could be read, and at least one retained row.
            var hasCloudProof = evidence.RecentReceivedCount > 0
                && evidence.RetainedIndexAvailable
                && evidence.RetainedIndexCount > 0;
            // The order of checks sets priority: offline listener, then conflicts, then proof. For
            // example, listening with 0 conflicts, 3 received and an available index of 5 rows
            // gives Ok and "Test evidence observed". The same state with the index unavailable
            // gives Info and "Test exam required".
            var readinessKind = !listenerReceiving
                ? StatusKind.Info
                : hasConflicts ? StatusKind.Warn
                : hasCloudProof ? StatusKind.Ok
                : StatusKind.Info;
            var readinessLabel = !listenerReceiving
                ? "Listener offline"
                : hasConflicts ? "Review evidence"
                : hasCloudProof ? "Test evidence observed"
                : "Test exam required";

            row.HasHfa3HistoricalExportSurface = true;
            // The gate and next-step texts are fixed strings. Only readiness, sender, receiver and
            // counters depend on the inputs.
            row.Hfa3HistoricalExport = new ConnectionDashboardHfa3HistoricalExportRunSurface
            {
                Title = "HFA3 to Unified historical import",
                ReadinessKind = readinessKind,
                ReadinessLabel = readinessLabel,
                SenderText = BuildHfa3SenderText(source),
                ReceiverText = BuildHfa3ReceiverText(settings, listenerStatus),
                TestExamGateText = "Gate 1: configure the HFA3 FORUM/DICOM destination to this DradeZa receiver, confirm Manual Data Export is visible, then send one HFA3 test exam by C-STORE before any historical batch.",
                AcceptanceGateText = "Acceptance gate: HFA3 Raw Data and EPDF/report objects must be accepted by DradeZa, retained/indexed, and saved through Unified cloud mapping. OPV is a filesystem/media fallback, not the normal HFA3 DICOM network payload.",
                CommitmentGateText = "Commitment gate: HFA3/FORUM Storage Commitment success is unified-cloud only, after confirmed Unified cloud mapping for the payload.",
                EvidenceScopeText = "Evidence mixes persisted retained-index/commitment-journal counts with observed recent support-log counters for inbound HFA3 receive proof.",
                NextStepText = "Next: verify the HFA3 AE, point HFA3 at the receiver AE/port, confirm Manual Data Export, send one test exam, refresh, then compare received, cloud-confirmed, duplicate/conflict, and commitment counters.",
                SummaryArtifactText = "Optional support proof for the current HFA3-to-Unified inbound counters.",
                Counters = BuildHfa3HistoricalExportCounters(evidence, source?.StorageCommitmentDurabilityPolicy)
            };
        }

        /// <summary>
        /// The display name comes from Coalesce over friendly name, AE title and "unknown". The AE
        /// title and the host/port endpoint are then passed as separate parts to the join.
        /// </summary>
        private static string? BuildHfa3SenderText(DicomRemoteApplicationEntity source)
        {
            return JoinDisplayParts(" | ",
                "HFA3 sender " + Coalesce(source?.FriendlyName, source?.AETitle, "unknown"),
                Normalize(source?.AETitle),
                BuildEndpoint(source?.Host, source?.Port));
        }

        private static string? BuildHfa3ReceiverText(DicomSettings settings, ListenerStatus listenerStatus)
        {
            // Values from the live listener take precedence over saved settings, and the AE title
            // ends at "DradeZa" when both are empty.
            var receiverAe = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "DradeZa";
            // The ?? binds inside the else branch, so the result is the listener port when
            // positive, otherwise the settings port, otherwise 0. For example, listener port 0
            // with settings port 104 gives 104.
            var port = listenerStatus?.Port > 0 ? listenerStatus.Port : settings?.Port ?? 0;
            var bindAddress = Normalize(listenerStatus?.IPAddress);
            // The bind text carries a port only when both address and port exist. Otherwise it is
            // the bare address, which may be null, and then no "listener bind" part is passed.
            var listenerBind = !string.IsNullOrWhiteSpace(bindAddress) && port > 0
                ? bindAddress + ":" + port.ToString(CultureInfo.InvariantCulture)
                : bindAddress;

            // A port of 0 is shown as the generic "configured DICOM port" rather than as a number.
            return JoinDisplayParts(" | ",
                "DradeZa receiver AE " + receiverAe,
                port > 0 ? "port " + port.ToString(CultureInfo.InvariantCulture) : "configured DICOM port",
                "HFA3 destination: " + (BuildLocalAddressText() ?? "this workstation's IPv4 address"),
                !string.IsNullOrWhiteSpace(listenerBind) ? "listener bind " + listenerBind : null);
        }

        /// <summary>
        /// Builds ten counter rows in a fixed display order. Counts of received, accepted and
        /// succeeded commitments turn Ok when above zero. Duplicates, conflicts and pending
        /// commitments turn Warn. Failed commitments turn Error. Any zero count stays Idle.
        /// </summary>
        private static IList<ConnectionDashboardEvidenceCounterRow> BuildHfa3HistoricalExportCounters(
            Hfa3HistoricalExportEvidence evidence,
            string? durabilityPolicy)
        {
            evidence ??= new Hfa3HistoricalExportEvidence();
            var normalizedPolicy = Normalize(durabilityPolicy);
            // Only the exact policy "unified-cloud", ignoring case, makes the policy row Ok. A
            // null policy shows "not set" and Warn.
            var unifiedCloudRequired = string.Equals(normalizedPolicy, "unified-cloud", StringComparison.OrdinalIgnoreCase);
            // Counters for retained rows, cloud-confirmed rows and pending commitments pass their
            // availability flag to FormatAvailableCounter, while log-tail counters use
            // FormatCounter. Retained is Ok only when its index is available and non-empty, but
            // cloud-confirmed checks only its count.
            return new List<ConnectionDashboardEvidenceCounterRow>
            {
                BuildEvidenceCounter(
                    "Commitment policy",
                    normalizedPolicy ?? "not set",
                    unifiedCloudRequired
                        ? "HFA3/FORUM callback success waits for confirmed Unified cloud mapping."
                        : "Review setup: HFA3/FORUM replacement should use unified-cloud before batch or delete/reset guidance.",
                    unifiedCloudRequired ? StatusKind.Ok : StatusKind.Warn),
                BuildEvidenceCounter(
                    "Received",
                    FormatCounter(evidence.RecentReceivedCount),
                    "C-STORE accepts in the support log tail.",
                    evidence.RecentReceivedCount > 0 ? StatusKind.Ok : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Retained",
                    FormatAvailableCounter(evidence.RetainedIndexAvailable, evidence.RetainedIndexCount),
                    evidence.RetainedIndexAvailable
                        ? "Persisted HFA3 Raw Data, Encapsulated PDF, Ophthalmic Photography, and OPV edge rows" + (evidence.RetainedIndexCapped ? "; count may be capped." : ".")
                        : "Retained index unavailable during dashboard refresh.",
                    evidence.RetainedIndexAvailable && evidence.RetainedIndexCount > 0 ? StatusKind.Ok : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Accepted",
                    FormatCounter(evidence.RecentAcceptedCount),
                    "DradeZa accept events observed in the support log tail.",
                    evidence.RecentAcceptedCount > 0 ? StatusKind.Ok : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Cloud confirmed",
                    FormatAvailableCounter(evidence.RetainedIndexAvailable, evidence.CloudConfirmedIndexCount),
                    evidence.RetainedIndexAvailable ? "Persisted retained rows with confirmed cloud-original mapping." : "Cloud mapping index unavailable during dashboard refresh.",
                    evidence.CloudConfirmedIndexCount > 0 ? StatusKind.Ok : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Duplicates",
                    FormatCounter(evidence.RecentDuplicateCount),
                    "Exact retained duplicate skips in recent support traffic.",
                    evidence.RecentDuplicateCount > 0 ? StatusKind.Warn : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Conflicts",
                    FormatCounter(evidence.RecentConflictCount),
                    "Same-SOP different-content quarantines in recent support traffic.",
                    evidence.RecentConflictCount > 0 ? StatusKind.Warn : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Commitments pending",
                    FormatAvailableCounter(evidence.CommitmentJournalAvailable, evidence.PendingCommitmentCount),
                    evidence.CommitmentJournalAvailable ? "Persisted outstanding Storage Commitment transactions." : "Commitment journal unavailable during dashboard refresh.",
                    evidence.PendingCommitmentCount > 0 ? StatusKind.Warn : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Commitments succeeded",
                    FormatCounter(evidence.RecentSucceededCommitmentCount),
                    "Successful N-EVENT-REPORT evidence in the support log tail.",
                    evidence.RecentSucceededCommitmentCount > 0 ? StatusKind.Ok : StatusKind.Idle),
                BuildEvidenceCounter(
                    "Commitments failed",
                    FormatCounter(evidence.RecentFailedCommitmentCount),
                    "Rejected or failed Storage Commitment evidence in the support log tail.",
                    evidence.RecentFailedCommitmentCount > 0 ? StatusKind.Error : StatusKind.Idle)
            };
        }

        /// <summary>
        /// Returns a new surface rather than changing the one passed in. All text fields and
        /// readiness are copied unchanged, and only the counters are rebuilt from the given
        /// evidence and policy.
        /// </summary>
        private static ConnectionDashboardHfa3HistoricalExportRunSurface BuildHfa3SummarySurface(
            ConnectionDashboardHfa3HistoricalExportRunSurface surface,
            Hfa3HistoricalExportEvidence evidence,
            string? durabilityPolicy)
        {
            // A null surface becomes a blank one, so the copy gets default values and fresh
            // counters instead of throwing.
            surface ??= new ConnectionDashboardHfa3HistoricalExportRunSurface();
            return new ConnectionDashboardHfa3HistoricalExportRunSurface
            {
                Title = surface.Title,
                ReadinessKind = surface.ReadinessKind,
                ReadinessLabel = surface.ReadinessLabel,
                SenderText = surface.SenderText,
                ReceiverText = surface.ReceiverText,
                TestExamGateText = surface.TestExamGateText,
                AcceptanceGateText = surface.AcceptanceGateText,
                CommitmentGateText = surface.CommitmentGateText,
                EvidenceScopeText = surface.EvidenceScopeText,
                NextStepText = surface.NextStepText,
                SummaryArtifactText = surface.SummaryArtifactText,
                Counters = BuildHfa3HistoricalExportCounters(evidence, durabilityPolicy)
            };
        }

            /// <summary>
            /// Builds the summary as nested string-keyed dictionaries and arrays, with scalar
            /// values at the leaves. Setting, listener and sync state may be null and are read
            /// through null-conditional access, with defaults where needed.
            /// </summary>
            private static object BuildWorklistSetupReadinessSummaryArtifact(
            IList<ConnectionDashboardOperationRow> readinessRows,
            DicomSettings settings,
            ListenerStatus listenerStatus,
            IReadOnlyList<DicomRemoteApplicationEntity> remoteSources,
            IReadOnlyList<DicomWebEndpoint> dicomWebEndpoints,
            IReadOnlyList<DicomMwlPreset> mwlPresets,
            string? activeMwlPresetId,
            LocalDicomModalityWorklistSyncState? mwlState,
            DateTimeOffset collectedAt)
        {
            // Null lists become empty arrays so the LINQ filters and counts below work on empty
            // input and yield zero counts and empty arrays.
            readinessRows ??= Array.Empty<ConnectionDashboardOperationRow>();
            remoteSources ??= Array.Empty<DicomRemoteApplicationEntity>();
            dicomWebEndpoints ??= Array.Empty<DicomWebEndpoint>();
            mwlPresets ??= Array.Empty<DicomMwlPreset>();

            // The active preset must be enabled as well as match the id, ignoring case. A disabled
            // preset with the matching id is therefore reported as not found, and as not built-in
            // and not enabled.
            var activePreset = mwlPresets.FirstOrDefault(preset =>
                preset?.IsEnabled == true
                && string.Equals(Normalize(preset.PresetId), Normalize(activeMwlPresetId), StringComparison.OrdinalIgnoreCase));
            var accessScopedRuleCount = CountEnabledMwlCallingAeRules(activePreset);
            // A remote source enters the MWL list only if it is enabled and its allowed services
            // contain "remote-mwl", as judged by Contains.
            var enabledRemoteMwlSources = remoteSources
                .Where(source => source?.IsEnabled == true && Contains(source.AllowedServices, "remote-mwl"))
                .ToList();
            // Disabled DICOMweb endpoints are dropped here, so the endpoint count, validated count
            // and endpoint entries all cover enabled ones only.
            var enabledDicomWebEndpoints = dicomWebEndpoints
                .Where(endpoint => endpoint?.IsEnabled == true)
                .ToList();

            return new Dictionary<string, object?>
            {
                ["artifactType"] = "worklist-setup-readiness-summary",
                ["collectedAtLocal"] = collectedAt.ToString("o"),
                ["collectedLocalDate"] = collectedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["purpose"] = "Support summary for the local receiver, Modality Worklist provider, calling-AE filters, and configured external source state.",
                ["localReceiver"] = new Dictionary<string, object?>
                {
                    ["isListening"] = listenerStatus?.IsListening == true,
                    ["aeTitle"] = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP",
                    ["host"] = Normalize(listenerStatus?.IPAddress) ?? "0.0.0.0",
                    ["port"] = listenerStatus?.Port > 0 ? listenerStatus.Port : settings?.Port ?? 0,
                    ["message"] = Normalize(listenerStatus?.Message),
                    ["reachableAddress"] = BuildLocalAddressText()
                },
                ["modalityWorklist"] = new Dictionary<string, object?>
                {
                    ["activePresetId"] = Normalize(activeMwlPresetId),
                    ["activePresetText"] = BuildActiveMwlPresetText(mwlPresets, activeMwlPresetId),
                    ["activePresetFound"] = activePreset is not null,
                    ["activePresetBuiltIn"] = IsBuiltInMwlPresetId(activePreset?.PresetId),
                    ["activePresetEnabled"] = activePreset?.IsEnabled == true,
                    ["activePresetSourceKind"] = Normalize(activePreset?.SourceKind),
                    ["activePresetSourceDetail"] = Normalize(activePreset?.SourceKind),
                    ["cachedRowCount"] = mwlState?.CachedEntryCount ?? 0,
                    ["syncStatus"] = Normalize(mwlState?.LastResultStatus),
                    ["lastAttemptUtc"] = Normalize(mwlState?.LastAttemptUtc),
                    ["lastSuccessUtc"] = Normalize(mwlState?.LastSuccessUtc),
                    ["lastFailureDetail"] = Normalize(mwlState?.LastFailureDetail),
                    ["enabledCallingAeFilterCount"] = accessScopedRuleCount,
                    ["patientTodayLocalDayFilter"] = true
                },
                ["externalSources"] = new Dictionary<string, object?>
                {
                    ["enabledDicomWebEndpointCount"] = enabledDicomWebEndpoints.Count,
                    ["validatedDicomWebEndpointCount"] = enabledDicomWebEndpoints.Count(endpoint => EvaluateDicomWebEndpoint(endpoint).Kind == StatusKind.Ok),
                    ["enabledRemoteMwlSourceCount"] = enabledRemoteMwlSources.Count,
                    ["dicomWebEndpoints"] = enabledDicomWebEndpoints
                        .Select(endpoint =>
                        {
                            // Each endpoint is evaluated again here, apart from the validated
                            // count, so the entry's kind and label come from their own call.
                            var evaluation = EvaluateDicomWebEndpoint(endpoint);
                            return new Dictionary<string, object?>
                            {
                                ["endpointId"] = Normalize(endpoint.EndpointId),
                                ["displayName"] = Normalize(endpoint.FriendlyName),
                                ["baseUrl"] = Normalize(endpoint.BaseUrl),
                                ["statusKind"] = evaluation.Kind.ToString(),
                                ["statusLabel"] = Normalize(evaluation.Label),
                                ["allowedServices"] = (endpoint.AllowedServices ?? new List<string>()).ToArray(),
                                ["authMode"] = Normalize(endpoint.AuthMode),
                                ["lastValidationStatus"] = Normalize(endpoint.LastValidationStatus),
                                ["lastValidationDetail"] = Normalize(endpoint.LastValidationDetail),
                                ["lastValidationAt"] = Normalize(endpoint.LastValidationAt)
                            };
                        })
                        .ToArray(),
                    ["remoteMwlSources"] = enabledRemoteMwlSources
                        .Select(source =>
                        {
                            // Worklist readiness for each remote source is resolved once and used
                            // for both the ready flag and its detail.
                            var readiness = ResolveRemoteSourceReadiness(source);
                            return new Dictionary<string, object?>
                            {
                                ["aeTitle"] = Normalize(source.AETitle),
                                ["displayName"] = Normalize(source.FriendlyName),
                                ["host"] = Normalize(source.Host),
                                ["port"] = source.Port,
                                ["worklistReady"] = readiness.WorklistReady,
                                ["worklistDetail"] = Normalize(readiness.WorklistDetail),
                                ["lastVerificationStatus"] = Normalize(source.LastVerificationStatus),
                                ["lastVerificationAt"] = Normalize(source.LastVerificationAt)
                            };
                        })
                        .ToArray()
                },
                ["readinessRows"] = readinessRows.Select(BuildWorklistSetupReadinessSummaryRow).ToArray(),
                ["readinessCounts"] = new Dictionary<string, object?>
                {
                    ["ready"] = readinessRows.Count(row => string.Equals(ClassifySetupReadiness(row?.StatusKind ?? StatusKind.Idle), "Ready", StringComparison.OrdinalIgnoreCase)),
                    ["configured"] = readinessRows.Count(row => string.Equals(ClassifySetupReadiness(row?.StatusKind ?? StatusKind.Idle), "Configured", StringComparison.OrdinalIgnoreCase)),
                    ["needsSetup"] = readinessRows.Count(row => string.Equals(ClassifySetupReadiness(row?.StatusKind ?? StatusKind.Idle), "Needs setup", StringComparison.OrdinalIgnoreCase)),
                    ["actionNeeded"] = readinessRows.Count(row => string.Equals(ClassifySetupReadiness(row?.StatusKind ?? StatusKind.Idle), "Action needed", StringComparison.OrdinalIgnoreCase))
                },
                ["scopeNotes"] = new[]
                {
                    "This summary records current app configuration and recent runtime state.",
                    "Real device/site checks require the selected modality, sender AE, and office network path.",
                    "This summary does not claim real vendor DICOMweb interoperability, auth behavior, STOW-RS, live HFA3 behavior, or one-shot Patient-level retrieve."
                }
            };
        }

        /// <summary>
        /// A null row maps to state and kind from Idle, and its text fields are passed to Normalize
        /// as null.
        /// </summary>
        private static Dictionary<string, object?> BuildWorklistSetupReadinessSummaryRow(ConnectionDashboardOperationRow row)
        {
            var statusKind = row?.StatusKind ?? StatusKind.Idle;
            return new Dictionary<string, object?>
            {
                ["name"] = Normalize(row?.Name),
                ["state"] = ClassifySetupReadiness(statusKind),
                ["statusKind"] = statusKind.ToString(),
                ["statusLabel"] = Normalize(row?.StatusLabel),
                ["detail"] = Normalize(row?.Detail),
                ["countText"] = Normalize(row?.CountText)
            };
        }
    }
}
