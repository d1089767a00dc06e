/*
 * Turns dashboard state into support reports. It builds a Markdown summary of modality-worklist
 * setup readiness, and for a historical-export migration run both a nested dictionary artifact and
 * a matching Markdown summary. Every builder is static and reads only its arguments. Null inputs
 * become empty arrays or new default objects, and values go into fixed, labelled fields. The
 * listener AE title and port prefer live listener status over configured settings. The
 * per-SOP-class grouping helper feeds both the artifact and the migration Markdown, so its
 * dictionary keys are a contract between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        /// <summary>
        /// Builds the worklist readiness report in three parts: header fields from settings,
        /// listener and preset state, then one bullet per readiness row, then fixed scope notes.
        /// Rows are written in the order given, and nothing is sorted or filtered.
        /// </summary>
        private static string BuildWorklistSetupReadinessSummaryMarkdown(
            IList<ConnectionDashboardOperationRow> readinessRows,
            DicomSettings settings,
            DicomReceiver.ListenerStatus listenerStatus,
            IReadOnlyList<DicomRemoteApplicationEntity> remoteSources,
            IReadOnlyList<DicomWebEndpoint> dicomWebEndpoints,
            IReadOnlyList<DicomMwlPreset> mwlPresets,
            string activeMwlPresetId,
            LocalDicomModalityWorklistSyncState mwlState,
            DateTimeOffset collectedAt)
        {
            // Null collections are swapped for empty arrays up front, so the Count, FirstOrDefault
            // and foreach calls below never see a null sequence. Null elements inside them are
            // still possible, which is why each lambda uses ?. access.
            readinessRows = readinessRows ?? Array.Empty<ConnectionDashboardOperationRow>();
            remoteSources = remoteSources ?? Array.Empty<DicomRemoteApplicationEntity>();
            dicomWebEndpoints = dicomWebEndpoints ?? Array.Empty<DicomWebEndpoint>();
            mwlPresets = mwlPresets ?? Array.Empty<DicomMwlPreset>();
            // Only an enabled preset whose normalized id matches the active id, ignoring case, is
            // chosen. A disabled preset with the same id leaves activePreset null, so the source
            // field and calling-AE filter count are then computed from null.
            var activePreset = mwlPresets.FirstOrDefault(preset => preset?.IsEnabled == true &&
                string.Equals(Normalize(preset.PresetId), Normalize(activeMwlPresetId), StringComparison.OrdinalIgnoreCase));
            var localEndpoint = JoinDisplayParts(
                ":",
                Normalize(listenerStatus?.IPAddress) ?? "0.0.0.0",
                listenerStatus?.Port > 0 ? listenerStatus.Port.ToString(CultureInfo.InvariantCulture) : settings?.Port > 0 ? settings.Port.ToString(CultureInfo.InvariantCulture) : null);
            // The AE title falls back from listener to settings to "STORESCP". Each step goes
            // through Normalize, so the next fallback is used wherever Normalize yields null.
            var localAeTitle = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle) ?? "STORESCP";
            // A remote source is counted only when it is enabled and its AllowedServices include
            // "remote-mwl". Sources that are enabled for other services alone are ignored.
            var remoteMwlSourceCount = remoteSources.Count(source => source?.IsEnabled == true && Contains(source.AllowedServices, "remote-mwl"));
            var enabledDicomWebEndpointCount = dicomWebEndpoints.Count(endpoint => endpoint?.IsEnabled == true);
            // Ready endpoints are a subset of enabled ones: EvaluateDicomWebEndpoint must also
            // return StatusKind.Ok. So the ready count can never exceed the enabled count written
            // just after it.
            var readyDicomWebEndpointCount = dicomWebEndpoints.Count(endpoint =>
                endpoint?.IsEnabled == true && EvaluateDicomWebEndpoint(endpoint).Kind == StatusKind.Ok);

            var builder = new StringBuilder();
            builder.AppendLine("# Worklist setup readiness summary");
            builder.AppendLine();
            // The "o" format is the round-trip ISO 8601 form and includes the offset, so the
            // timestamp keeps its time zone in the report.
            AppendMarkdownField(builder, "Collected", collectedAt.ToString("o"));
            AppendMarkdownField(builder, "Local receiver AE", localAeTitle);
            AppendMarkdownField(builder, "Local receiver endpoint", localEndpoint);
            AppendMarkdownField(builder, "Local receiver state", listenerStatus?.IsListening == true ? "listening" : "not listening");
            AppendMarkdownField(builder, "Active MWL preset", BuildActiveMwlPresetText(mwlPresets, activeMwlPresetId));
            AppendMarkdownField(builder, "Active preset source", Normalize(activePreset?.SourceKind));
            AppendMarkdownField(builder, "Cached MWL rows", (mwlState?.CachedEntryCount ?? 0).ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Enabled calling-AE filters", CountEnabledMwlCallingAeRules(activePreset).ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Enabled DICOMweb endpoints", enabledDicomWebEndpointCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Ready DICOMweb endpoints", readyDicomWebEndpointCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Remote MWL sources", remoteMwlSourceCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();

            builder.AppendLine("## Readiness Rows");
            // Each row becomes "- Name: Class (Label)". A null row prints as "- Readiness row:
            // Configured (Idle)", because a missing StatusKind defaults to Idle and the label
            // falls back to the enum name.
            foreach (var row in readinessRows)
            {
                builder.Append("- ");
                builder.Append(Normalize(row?.Name) ?? "Readiness row");
                builder.Append(": ");
                builder.Append(ClassifySetupReadiness(row?.StatusKind ?? StatusKind.Idle));
                builder.Append(" (");
                // The parenthesised text is the row's own label when present. The word before it
                // comes from ClassifySetupReadiness, so a row may show, for example, "Action
                // needed (Warn)".
                builder.Append(Normalize(row?.StatusLabel) ?? (row?.StatusKind ?? StatusKind.Idle).ToString());
                builder.AppendLine(")");
                // A detail line is indented as a nested bullet and written only when the
                // normalized detail has non-whitespace content. Otherwise the row stays a single
                // line.
                var detail = Normalize(row?.Detail);
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    builder.Append("  - ");
                    builder.AppendLine(detail);
                }
            }

            builder.AppendLine();
            // These notes are fixed text and do not depend on any input. They set the scope of the
            // report and are the same on every run.
            builder.AppendLine("## Scope Notes");
            builder.AppendLine("- This summary records current app configuration and recent runtime state.");
            builder.AppendLine("- Real device/site checks require the selected modality, sender AE, and office network path.");
            builder.AppendLine("- This summary does not claim real vendor DICOMweb interoperability, auth behavior, STOW-RS, live HFA3 behavior, or one-shot Patient-level retrieve.");
            return builder.ToString();
        }

        /// <summary>
        /// Maps a status to a coarser readiness word. Warn and Err both become "Action needed",
        /// Pending becomes "Needs setup", Idle becomes "Configured" and Ok becomes "Ready".
        /// </summary>
        private static string ClassifySetupReadiness(StatusKind statusKind)
        {
            switch (statusKind)
            {
                case StatusKind.Ok:
                    return "Ready";
                case StatusKind.Idle:
                    return "Configured";
                case StatusKind.Pending:
                    return "Needs setup";
                case StatusKind.Warn:
                case StatusKind.Err:
                    return "Action needed";
                // Any other enum value, including values added to StatusKind later, falls back to
                // "Needs setup" rather than throwing.
                default:
                    return "Needs setup";
            }
        }

        /// <summary>
        /// Builds the migration run artifact as nested Dictionary&lt;string, object&gt; values with
        /// fixed camelCase keys. Nested dictionaries, arrays and nulls are used so the structure
        /// can be written out as structured data. Its sections mirror
        /// BuildHfa3MigrationRunSummaryMarkdown below, so a field added to one usually needs adding
        /// to the other.
        /// </summary>
        private static object BuildHfa3MigrationRunSummaryArtifact(
            ConnectionDashboardRow row,
            ConnectionDashboardHfa3HistoricalExportRunSurface surface,
            Hfa3HistoricalExportEvidence evidence,
            DicomSettings settings,
            DicomReceiver.ListenerStatus listenerStatus,
            DateTimeOffset collectedAt)
        {
            // A null evidence object is replaced by a freshly constructed one, so every counter
            // below reads that type's default values instead of throwing.
            evidence = evidence ?? new Hfa3HistoricalExportEvidence();
            // The surface comes from the explicit argument first, then from the row's own
            // Hfa3HistoricalExport, and only then a new empty instance. A caller can therefore
            // override what the row carries.
            surface = surface ?? row?.Hfa3HistoricalExport ?? new ConnectionDashboardHfa3HistoricalExportRunSurface();
            var counters = surface.Counters ?? Array.Empty<ConnectionDashboardEvidenceCounterRow>();
            // Where the retained index or commitment journal is unavailable, the matching
            // evidenceCounters entries become null, not a number, so an absent source is not read
            // as zero. Unlike the Markdown, the listener port keeps the settings port even when it
            // is not positive, and falls back to 0 only when settings is null. The storage
            // commitment sourceScoped flag is derived here from a non-blank SourceAETitle. The
            // retained index uses the evidence's own RetainedIndexSourceScoped. Sample rows and
            // transactions are built with the arguments 25 and 20.
            return new Dictionary<string, object>
            {
                ["artifactType"] = "hfa3-inbound-proof-summary",
                ["collectedAtLocal"] = collectedAt.ToString("o"),
                ["collectedLocalDate"] = collectedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["purpose"] = "Field/support evidence for inbound HFA3 historical DICOM received by DradeZa and saved to Unified cloud.",
                ["source"] = new Dictionary<string, object>
                {
                    ["displayName"] = Normalize(row?.Name),
                    ["aeTitle"] = Normalize(row?.SourceAETitle),
                    ["endpoint"] = Normalize(row?.Endpoint),
                    ["host"] = Normalize(row?.Host),
                    ["port"] = row?.Port ?? 0,
                    ["profileId"] = Normalize(row?.ProfileId),
                    ["role"] = Normalize(row?.Role),
                    ["direction"] = Normalize(row?.Direction),
                    ["allowsStorageCommitmentCallback"] = row?.AllowsStorageCommitmentCallback ?? false,
                    ["storageCommitmentDurabilityPolicy"] = Normalize(row?.StorageCommitmentDurabilityPolicy)
                },
                ["localListener"] = new Dictionary<string, object>
                {
                    ["isListening"] = listenerStatus?.IsListening ?? false,
                    ["aeTitle"] = Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle),
                    ["host"] = Normalize(listenerStatus?.IPAddress) ?? "0.0.0.0",
                    ["port"] = listenerStatus?.Port > 0 ? listenerStatus.Port : settings?.Port ?? 0,
                    ["message"] = Normalize(listenerStatus?.Message)
                },
                ["readiness"] = new Dictionary<string, object>
                {
                    ["kind"] = surface.ReadinessKind.ToString(),
                    ["label"] = Normalize(surface.ReadinessLabel),
                    ["senderText"] = Normalize(surface.SenderText),
                    ["receiverText"] = Normalize(surface.ReceiverText),
                    ["testExamGate"] = Normalize(surface.TestExamGateText),
                    ["acceptanceGate"] = Normalize(surface.AcceptanceGateText),
                    ["commitmentGate"] = Normalize(surface.CommitmentGateText),
                    ["evidenceScope"] = Normalize(surface.EvidenceScopeText),
                    ["nextStep"] = Normalize(surface.NextStepText)
                },
                ["payloadScope"] = new[]
                {
                    new Dictionary<string, string> { ["sopClassUid"] = "1.2.840.10008.5.1.4.1.1.66", ["name"] = "Raw Data" },
                    new Dictionary<string, string> { ["sopClassUid"] = "1.2.840.10008.5.1.4.1.1.104.1", ["name"] = "Encapsulated PDF" },
                    new Dictionary<string, string> { ["sopClassUid"] = "1.2.840.10008.5.1.4.1.1.77.1.5.1", ["name"] = "Ophthalmic Photography 8-Bit" },
                    new Dictionary<string, string> { ["sopClassUid"] = "1.2.840.10008.5.1.4.1.1.80.1", ["name"] = "OPV compatibility edge" }
                },
                ["evidenceCounters"] = new Dictionary<string, object>
                {
                    ["receivedRecentTail"] = evidence.RecentReceivedCount,
                    ["acceptedRecentTail"] = evidence.RecentAcceptedCount,
                    ["duplicateRecentTail"] = evidence.RecentDuplicateCount,
                    ["conflictRecentTail"] = evidence.RecentConflictCount,
                    ["retainedIndex"] = evidence.RetainedIndexAvailable ? evidence.RetainedIndexCount : null,
                    ["cloudConfirmedIndex"] = evidence.RetainedIndexAvailable ? evidence.CloudConfirmedIndexCount : null,
                    ["pendingCommitmentsJournal"] = evidence.CommitmentJournalAvailable ? evidence.PendingCommitmentCount : null,
                    ["succeededCommitmentsRecentTail"] = evidence.RecentSucceededCommitmentCount,
                    ["failedCommitmentsRecentTail"] = evidence.RecentFailedCommitmentCount
                },
                ["retainedIndex"] = new Dictionary<string, object>
                {
                    ["available"] = evidence.RetainedIndexAvailable,
                    ["sourceScoped"] = evidence.RetainedIndexSourceScoped,
                    ["sourceWorkingName"] = Normalize(evidence.SourceAETitle),
                    ["capped"] = evidence.RetainedIndexCapped,
                    ["total"] = evidence.RetainedIndexCount,
                    ["cloudConfirmed"] = evidence.CloudConfirmedIndexCount,
                    ["bySopClass"] = BuildHfa3RetainedBySopClassRows(evidence.RetainedIndexRows),
                    ["sampleRows"] = BuildHfa3RetainedSampleRows(evidence.RetainedIndexRows, 25)
                },
                ["storageCommitment"] = new Dictionary<string, object>
                {
                    ["available"] = evidence.CommitmentJournalAvailable,
                    ["sourceScoped"] = !string.IsNullOrWhiteSpace(evidence.SourceAETitle),
                    ["requestorAETitle"] = Normalize(evidence.SourceAETitle),
                    ["pendingCount"] = evidence.PendingCommitmentCount,
                    ["transactions"] = BuildHfa3CommitmentTransactionRows(evidence.CommitmentTransactions, 20)
                },
                ["supportLog"] = new Dictionary<string, object>
                {
                    ["tailBytes"] = MaxTrafficLogTailBytes,
                    ["parsedEventCount"] = evidence.SupportLogParsedEventCount,
                    ["scopeNote"] = Normalize(evidence.SupportLogScopeText)
                },
                ["counters"] = counters.Select(counter => new Dictionary<string, object>
                {
                    ["label"] = Normalize(counter?.Label),
                    ["countText"] = Normalize(counter?.CountText),
                    ["detailText"] = Normalize(counter?.DetailText),
                    ["statusKind"] = (counter?.StatusKind ?? StatusKind.Idle).ToString()
                }).ToArray(),
                ["fieldSafetyCaveats"] = new[]
                {
                    "This summary is support evidence only; the product workflow is HFA3 sending historical DICOM into DradeZa/Unified cloud.",
                    "Storage Commitment success must remain gated by confirmed Unified cloud durability for the HFA3 payload.",
                    "Run a single test exam and review duplicate/conflict/commitment evidence before any historical batch.",
                    "HFA3 DICOM network evidence is Raw Data and EPDF/report focused; OPV is treated as a filesystem/media compatibility edge."
                }
            };
        }

        /// <summary>
        /// Writes the same run evidence as the artifact, but as Markdown for reading. Unavailable
        /// index or journal counts print "n/a", and the transaction count shown is the full list
        /// length with no limit applied. The caveat wording differs from the artifact's caveat
        /// array, so the two texts are kept separately.
        /// </summary>
        private static string BuildHfa3MigrationRunSummaryMarkdown(
            ConnectionDashboardRow row,
            ConnectionDashboardHfa3HistoricalExportRunSurface surface,
            Hfa3HistoricalExportEvidence evidence,
            DicomSettings settings,
            DicomReceiver.ListenerStatus listenerStatus,
            DateTimeOffset collectedAt)
        {
            evidence = evidence ?? new Hfa3HistoricalExportEvidence();
            surface = surface ?? row?.Hfa3HistoricalExport ?? new ConnectionDashboardHfa3HistoricalExportRunSurface();
            var counters = surface.Counters ?? Array.Empty<ConnectionDashboardEvidenceCounterRow>();
            // Uses the same endpoint precedence as the readiness summary: a positive listener
            // port, then a positive settings port, else null for the port part.
            var localEndpoint = JoinDisplayParts(
                ":",
                Normalize(listenerStatus?.IPAddress) ?? "0.0.0.0",
                listenerStatus?.Port > 0 ? listenerStatus.Port.ToString(CultureInfo.InvariantCulture) : settings?.Port > 0 ? settings.Port.ToString(CultureInfo.InvariantCulture) : null);
            var builder = new StringBuilder();
            builder.AppendLine("# HFA3 inbound proof summary");
            builder.AppendLine();
            AppendMarkdownField(builder, "Collected", collectedAt.ToString("o"));
            AppendMarkdownField(builder, "Source", Normalize(row?.Name));
            AppendMarkdownField(builder, "Source AE", Normalize(row?.SourceAETitle));
            AppendMarkdownField(builder, "Source endpoint", Normalize(row?.Endpoint));
            AppendMarkdownField(builder, "Profile", Normalize(row?.ProfileId));
            AppendMarkdownField(builder, "Local listener AE", Normalize(listenerStatus?.AETitle) ?? Normalize(settings?.AETitle));
            AppendMarkdownField(builder, "Local listener endpoint", localEndpoint);
            AppendMarkdownField(builder, "Local listener state", listenerStatus?.IsListening == true ? "listening" : "not listening");
            builder.AppendLine();

            builder.AppendLine("## Readiness");
            // ReadinessKind is concatenated through its enum name, and a missing label shows as
            // "not recorded". This line is always written, even for a default surface.
            AppendMarkdownField(builder, "State", surface.ReadinessKind + " - " + (Normalize(surface.ReadinessLabel) ?? "not recorded"));
            // The surface texts here are passed without Normalize, unlike the artifact's readiness
            // section. Trimming and null handling are therefore left to AppendMarkdownField.
            AppendMarkdownField(builder, "Sender", surface.SenderText);
            AppendMarkdownField(builder, "Receiver", surface.ReceiverText);
            AppendMarkdownField(builder, "Test exam gate", surface.TestExamGateText);
            AppendMarkdownField(builder, "Acceptance gate", surface.AcceptanceGateText);
            AppendMarkdownField(builder, "Commitment gate", surface.CommitmentGateText);
            AppendMarkdownField(builder, "Evidence scope", surface.EvidenceScopeText);
            AppendMarkdownField(builder, "Next step", surface.NextStepText);
            builder.AppendLine();

            builder.AppendLine("## Payload Scope");
            builder.AppendLine("- Raw Data: 1.2.840.10008.5.1.4.1.1.66");
            builder.AppendLine("- Encapsulated PDF: 1.2.840.10008.5.1.4.1.1.104.1");
            builder.AppendLine("- Ophthalmic Photography 8-Bit: 1.2.840.10008.5.1.4.1.1.77.1.5.1");
            builder.AppendLine("- OPV compatibility edge: 1.2.840.10008.5.1.4.1.1.80.1");
            builder.AppendLine();

            builder.AppendLine("## Evidence Counters");
            AppendMarkdownField(builder, "Support-log scope", evidence.SupportLogScopeText);
            AppendMarkdownField(builder, "Parsed support-log events", evidence.SupportLogParsedEventCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Received recent tail", evidence.RecentReceivedCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Accepted recent tail", evidence.RecentAcceptedCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Duplicate recent tail", evidence.RecentDuplicateCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Conflict recent tail", evidence.RecentConflictCount.ToString(CultureInfo.InvariantCulture));
            // The retained index and cloud-confirmed counts are printed only when the index is
            // available. Otherwise both show "n/a", even if the count properties hold a default
            // value.
            AppendMarkdownField(builder, "Retained index", evidence.RetainedIndexAvailable ? evidence.RetainedIndexCount.ToString(CultureInfo.InvariantCulture) : "n/a");
            AppendMarkdownField(builder, "Cloud-confirmed index", evidence.RetainedIndexAvailable ? evidence.CloudConfirmedIndexCount.ToString(CultureInfo.InvariantCulture) : "n/a");
            AppendMarkdownField(builder, "Pending commitments", evidence.CommitmentJournalAvailable ? evidence.PendingCommitmentCount.ToString(CultureInfo.InvariantCulture) : "n/a");
            AppendMarkdownField(builder, "Succeeded commitments recent tail", evidence.RecentSucceededCommitmentCount.ToString(CultureInfo.InvariantCulture));
            AppendMarkdownField(builder, "Failed commitments recent tail", evidence.RecentFailedCommitmentCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();

            builder.AppendLine("## Retained Index");
            // bool.ToString gives "True" or "False", so these flags appear capitalised in the
            // Markdown.
            AppendMarkdownField(builder, "Available", evidence.RetainedIndexAvailable.ToString());
            AppendMarkdownField(builder, "Source-scoped", evidence.RetainedIndexSourceScoped.ToString());
            AppendMarkdownField(builder, "Capped", evidence.RetainedIndexCapped.ToString());
            // Reads the "name", "count" and "cloudConfirmedCount" keys from the helper's
            // dictionaries. Renaming a key in BuildHfa3RetainedBySopClassRows would throw
            // KeyNotFoundException here.
            foreach (var item in BuildHfa3RetainedBySopClassRows(evidence.RetainedIndexRows))
            {
                builder.Append("- ");
                builder.Append(item["name"]);
                builder.Append(": ");
                builder.Append(item["count"]);
                builder.Append(" retained, ");
                builder.Append(item["cloudConfirmedCount"]);
                builder.AppendLine(" cloud-confirmed");
            }

            builder.AppendLine();
            builder.AppendLine("## Storage Commitment");
            AppendMarkdownField(builder, "Available", evidence.CommitmentJournalAvailable.ToString());
            AppendMarkdownField(builder, "Pending count", evidence.PendingCommitmentCount.ToString(CultureInfo.InvariantCulture));
            // Counts every transaction in the evidence list and shows 0 when the list is null.
            AppendMarkdownField(builder, "Recent transactions", (evidence.CommitmentTransactions?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();

            builder.AppendLine("## Counters");
            // Each counter prints as "- Label: CountText (StatusKind)", with "Counter", "n/a" and
            // Idle as fallbacks for a null counter. A non-blank detail follows as an indented
            // sub-bullet, the same as the readiness rows.
            foreach (var counter in counters)
            {
                builder.Append("- ");
                builder.Append(Normalize(counter?.Label) ?? "Counter");
                builder.Append(": ");
                builder.Append(Normalize(counter?.CountText) ?? "n/a");
                builder.Append(" (");
                builder.Append((counter?.StatusKind ?? StatusKind.Idle).ToString());
                builder.AppendLine(")");
                var detail = Normalize(counter?.DetailText);
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    builder.Append("  - ");
                    builder.AppendLine(detail);
                }
            }

            builder.AppendLine();
            // These caveat lines are fixed text and are written regardless of the evidence values.
            builder.AppendLine("## Field Safety Caveats");
            builder.AppendLine("- This summary is support evidence only; it does not approve HFA3 delete/reset.");
            builder.AppendLine("- unified-cloud completion remains gated by confirmed Unified cloud mapping for the HFA3 payload.");
            builder.AppendLine("- Run a single test exam and review duplicate/conflict/commitment evidence before any historical batch.");
            builder.AppendLine("- HFA3 DICOM network evidence is Raw Data and EPDF/report focused; OPV is treated as a filesystem/media compatibility edge.");
            return builder.ToString();
        }

        /// <summary>
        /// Groups index records by SOP class for both the artifact and the Markdown, giving
        /// per-class totals and how many are cloud durable.
        /// </summary>
        private static IList<Dictionary<string, object>> BuildHfa3RetainedBySopClassRows(IReadOnlyList<LocalDicomIndexRecord> records)
        {
            records ??= Array.Empty<LocalDicomIndexRecord>();
            // Records with no usable UID after Normalize are grouped under "unknown", and UIDs are
            // compared ignoring case. Groups are ordered by the resolved display name, not by the
            // UID. For example, two records with the Raw Data UID, one of them durable, plus one
            // record with a null UID give two rows: "unknown" with count 1, and Raw Data with
            // count 2 and cloudConfirmedCount 1. An empty or null input gives an empty list.
            return records
                .GroupBy(record => Normalize(record?.SopClassUid) ?? "unknown", StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => ResolveHfa3SopClassName(group.Key), StringComparer.OrdinalIgnoreCase)
                .Select(group => new Dictionary<string, object>
                {
                    ["sopClassUid"] = group.Key,
                    ["name"] = ResolveHfa3SopClassName(group.Key),
                    ["count"] = group.Count(),
                    ["cloudConfirmedCount"] = group.Count(LocalDicomRepositoryService.IsCloudOriginalDurable)
                })
                .ToList();
        }
    }
}
