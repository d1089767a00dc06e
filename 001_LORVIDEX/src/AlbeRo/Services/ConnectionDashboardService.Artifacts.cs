/*
 * Turns local DICOM index records and storage-commitment snapshots into lists of string-keyed
 * dictionaries for JSON artifacts, writes artifact files into timestamped diagnostics subfolders,
 * and maps listener and remote-source state to dashboard status. The row builders run each text
 * value through Normalize and each SOP class UID through ResolveHfa3SopClassName, and transaction
 * rows nest their own reference rows. Folder creators build a Diagnostics, family and run folder
 * chain that the Write helpers then fill, replacing same-named files. Status methods build a
 * StatusEvaluationInput per case and hand it to mStatusEvaluator, while linked-rule helpers match
 * automation rules to a source and fill row text.
 */
using BitMiracle.LibTiff.Classic;
using static AlbeRo.Classes.DicomReceiver;
using AlbeRo.Entities;
using AlbeRo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Services
{
    /// <summary>
    /// Builds connection dashboard rows from existing UWP DICOM listener and remote-source status.
    /// </summary>
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        /// <summary>
        /// Sorts newest first by the ReceivedUtc string, then by SOP instance UID. The comparison
        /// is lexical, so it follows time order only while all stored timestamps share one
        /// fixed-width format. A maxRows of zero or less falls back to 25. A null record still
        /// yields a row, with null values and a file size of 0.
        /// </summary>
        private static IList<Dictionary<string, object>> BuildHfa3RetainedSampleRows(
            IReadOnlyList<Classes.LocalDicomIndexRecord> records,
            int maxRows)
        {
            // A null input list becomes empty, so callers always get a list back and never null.
            IReadOnlyList<Classes.LocalDicomIndexRecord> safeRecords = records ?? Array.Empty<Classes.LocalDicomIndexRecord>();
            return safeRecords
                .OrderByDescending(record => Normalize(record?.ReceivedUtc) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(record => Normalize(record?.SopInstanceUid) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(maxRows <= 0 ? 25 : maxRows)
                .Select(record => new Dictionary<string, object>
                {
                    ["sopInstanceUid"] = Normalize(record?.SopInstanceUid),
                    ["studyInstanceUid"] = Normalize(record?.StudyInstanceUid),
                    ["seriesInstanceUid"] = Normalize(record?.SeriesInstanceUid),
                    ["sopClassUid"] = Normalize(record?.SopClassUid),
                    ["sopClassName"] = ResolveHfa3SopClassName(record?.SopClassUid),
                    ["patientId"] = Normalize(record?.PatientId),
                    ["patientName"] = Normalize(record?.PatientName),
                    ["studyDate"] = Normalize(record?.StudyDate),
                    ["receivedUtc"] = Normalize(record?.ReceivedUtc),
                    ["sourceKind"] = Normalize(record?.SourceKind),
                    ["sourceWorkingName"] = Normalize(record?.SourceWorkingName),
                    ["filePath"] = Normalize(record?.FilePath),
                    ["fileSizeBytes"] = record?.FileSizeBytes ?? 0L,
                    ["contentSha256"] = Normalize(record?.ContentSha256),
                    ["cloudOriginalState"] = Normalize(record?.CloudOriginalState),
                    ["cloudMappingLastSeenUtc"] = Normalize(record?.CloudMappingLastSeenUtc),
                    ["retentionState"] = Normalize(record?.RetentionState),
                })
                .ToList();
        }

        /// <summary>
        /// Snapshots without a Transaction are dropped before Take, so maxRows counts only usable
        /// transactions; zero or less falls back to 20. Each transaction carries at most 50 nested
        /// reference rows.
        /// </summary>
        private static IList<Dictionary<string, object>> BuildHfa3CommitmentTransactionRows(
            IReadOnlyList<Classes.LocalDicomStorageCommitmentTransactionSnapshot> snapshots,
            int maxRows)
        {
            // A null input list gives an empty result instead of throwing.
            IReadOnlyList<Classes.LocalDicomStorageCommitmentTransactionSnapshot> safeSnapshots = snapshots ?? Array.Empty<Classes.LocalDicomStorageCommitmentTransactionSnapshot>();
            return safeSnapshots
                .Where(snapshot => snapshot?.Transaction != null)
                .OrderByDescending(snapshot => Normalize(snapshot.Transaction.RequestReceivedUtc) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(maxRows <= 0 ? 20 : maxRows)
                .Select(snapshot => new Dictionary<string, object>
                {
                    ["transactionUid"] = Normalize(snapshot.Transaction.TransactionUid),
                    ["requestorAETitle"] = Normalize(snapshot.Transaction.RequestorAETitle),
                    ["reportDestinationAETitle"] = Normalize(snapshot.Transaction.ReportDestinationAETitle),
                    ["reportDestinationHost"] = Normalize(snapshot.Transaction.ReportDestinationHost),
                    ["reportDestinationPort"] = snapshot.Transaction.ReportDestinationPort,
                    ["requestReceivedUtc"] = Normalize(snapshot.Transaction.RequestReceivedUtc),
                    ["reportDeliveryState"] = Normalize(snapshot.Transaction.ReportDeliveryState),
                    ["durabilityPolicy"] = Normalize(snapshot.Transaction.DurabilityPolicy),
                    ["successCount"] = snapshot.Transaction.SuccessCount,
                    ["failureCount"] = snapshot.Transaction.FailureCount,
                    ["reportAttemptCount"] = snapshot.Transaction.ReportAttemptCount,
                    ["lastReportAttemptUtc"] = Normalize(snapshot.Transaction.LastReportAttemptUtc),
                    ["lastReportCompletedUtc"] = Normalize(snapshot.Transaction.LastReportCompletedUtc),
                    ["lastReportFailureDetail"] = Normalize(snapshot.Transaction.LastReportFailureDetail),
                    ["referencedInstances"] = BuildHfa3CommitmentReferenceRows(snapshot.ReferencedInstances, maxRows: 50),
                })
                .ToList();
        }

        /// <summary>
        /// Orders by ReferenceIndex ascending; a null reference sorts as int.MaxValue, so it lands
        /// last but is emitted with index 0. Example: indexes 2, null, 0 come out as 0, 2, 0.
        /// failureReasonCode passes through without Normalize. A maxRows of zero or less falls back
        /// to 50.
        /// </summary>
        private static IList<Dictionary<string, object>> BuildHfa3CommitmentReferenceRows(
            IReadOnlyList<Classes.LocalDicomStorageCommitmentReferenceRecord> references,
            int maxRows)
        {
            IReadOnlyList<Classes.LocalDicomStorageCommitmentReferenceRecord> safeReferences = references ?? Array.Empty<Classes.LocalDicomStorageCommitmentReferenceRecord>();
            return safeReferences
                .OrderBy(reference => reference?.ReferenceIndex ?? int.MaxValue)
                .Take(maxRows <= 0 ? 50 : maxRows)
                .Select(reference => new Dictionary<string, object>
                {
                    ["referenceIndex"] = reference?.ReferenceIndex ?? 0,
                    ["sopClassUid"] = Normalize(reference?.SopClassUid),
                    ["sopClassName"] = ResolveHfa3SopClassName(reference?.SopClassUid),
                    ["sopInstanceUid"] = Normalize(reference?.SopInstanceUid),
                    ["commitmentState"] = Normalize(reference?.CommitmentState),
                    ["failureReasonCode"] = reference?.FailureReasonCode,
                    ["failureDetail"] = Normalize(reference?.FailureDetail),
                    ["retainedFilePath"] = Normalize(reference?.RetainedFilePath),
                    ["retainedContentSha256"] = Normalize(reference?.RetainedContentSha256),
                    ["cloudOriginalState"] = Normalize(reference?.CloudOriginalState),
                    ["cloudMappingLastSeenUtc"] = Normalize(reference?.CloudMappingLastSeenUtc),
                })
                .ToList();
        }

        /// <summary>
        /// Matches the normalized UID exactly against four known SOP class UIDs. Any other value is
        /// returned as the UID itself, so the display never goes blank; only a null after Normalize
        /// becomes "Unknown SOP class".
        /// </summary>
        private static string ResolveHfa3SopClassName(string sopClassUid)
        {
            string normalizedSopClassUid = Normalize(sopClassUid);
            switch (normalizedSopClassUid)
            {
                case "1.2.840.10008.5.1.4.1.1.80.1":
                    return "Ophthalmic Visual Field Static Perimetry";
                case "1.2.840.10008.5.1.4.1.1.104.1":
                    return "Encapsulated PDF";
                case "1.2.840.10008.5.1.4.1.1.66":
                    return "Raw Data";
                case "1.2.840.10008.5.1.4.1.1.77.1.5.1":
                    return "Ophthalmic Photography 8-Bit";
                default:
                    return normalizedSopClassUid ?? "Unknown SOP class";
            }
        }

        /// <summary>
        /// Builds the folder chain Diagnostics, HFA3, Migration, then a run folder named from the
        /// UTC collection time to the millisecond plus a path-safe token of the row's profile id. A
        /// null row or profile id still gives a name, because the token falls back to "hfa3".
        /// </summary>
        private static async Task<StorageFolder> CreateHfa3MigrationRunSummaryFolderAsync(
            ConnectionDashboardRow row,
            DateTimeOffset collectedAt)
        {
            StorageFolder diagnosticsFolder = await EnsureDiagnosticsFolderAsync().ConfigureAwait(false);
            StorageFolder hfa3Folder = await WinRtStorageHelper
                .EnsureSubFolderAsync(diagnosticsFolder, "HFA3")
                .ConfigureAwait(false);
            StorageFolder familyFolder = await WinRtStorageHelper
                .EnsureSubFolderAsync(hfa3Folder, "Migration")
                .ConfigureAwait(false);

            // The invariant culture keeps the timestamp digits and separators the same on every
            // machine locale, so folder names sort by time.
            string folderName = "Migration_" +
                collectedAt.UtcDateTime.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture) +
                "_" +
                BuildArtifactPathToken(row?.ProfileId);
            return await WinRtStorageHelper
                .EnsureSubFolderAsync(familyFolder, folderName)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Same layout as the migration folder but under WorklistSetupReadiness, and without a
        /// profile token, so runs differ only by their millisecond timestamp.
        /// </summary>
        private static async Task<StorageFolder> CreateWorklistSetupReadinessSummaryFolderAsync(DateTimeOffset collectedAt)
        {
            StorageFolder diagnosticsFolder = await EnsureDiagnosticsFolderAsync().ConfigureAwait(false);
            StorageFolder familyFolder = await WinRtStorageHelper
                .EnsureSubFolderAsync(diagnosticsFolder, "WorklistSetupReadiness")
                .ConfigureAwait(false);

            string folderName = "SetupReadiness_" +
                collectedAt.UtcDateTime.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture);
            return await WinRtStorageHelper
                .EnsureSubFolderAsync(familyFolder, folderName)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null folder throws before any file is created. An existing file of the same name is
        /// replaced, and a null value serializes as an empty JSON object, so the file always holds
        /// valid indented JSON.
        /// </summary>
        private static async Task<StorageFile> WriteArtifactJsonFileAsync(StorageFolder folder, string fileName, object value)
        {
            StorageFile file = await WinRtStorageHelper
                .CreateFileAsync(folder ?? throw new ArgumentNullException(nameof(folder)), fileName, CreationCollisionOption.ReplaceExisting)
                .ConfigureAwait(false);
            await WinRtStorageHelper
                .WriteTextAsync(
                    file,
                    JsonConvert.SerializeObject(value ?? new object(), Formatting.Indented))
                .ConfigureAwait(false);
            return file;
        }

        /// <summary>
        /// A null folder throws before anything is written; a null value leaves an empty file that
        /// replaces any earlier one.
        /// </summary>
        private static async Task<StorageFile> WriteArtifactTextFileAsync(StorageFolder folder, string fileName, string value)
        {
            StorageFile file = await WinRtStorageHelper
                .CreateFileAsync(folder ?? throw new ArgumentNullException(nameof(folder)), fileName, CreationCollisionOption.ReplaceExisting)
                .ConfigureAwait(false);
            await WinRtStorageHelper
                .WriteTextAsync(file, value ?? string.Empty)
                .ConfigureAwait(false);
            return file;
        }

        /// <summary>
        /// Writes one markdown bullet line. Example: label "Port" with a null value gives "- Port:
        /// (not recorded)".
        /// </summary>
        private static void AppendMarkdownField(StringBuilder builder, string label, string value)
        {
            builder.Append("- ");
            builder.Append(label);
            builder.Append(": ");
            builder.AppendLine(Normalize(value) ?? "(not recorded)");
        }

        /// <summary>
        /// Builds a lower-case path token from letters, digits, '-', '_' and '.', turning every
        /// other character into '-'. Example: "My AE#1" gives "my-ae-1". char.IsLetterOrDigit also
        /// accepts non-ASCII letters, so those stay in the token.
        /// </summary>
        private static string BuildArtifactPathToken(string value)
        {
            string normalized = Normalize(value) ?? "hfa3";
            StringBuilder builder = new StringBuilder();
            foreach (char character in normalized)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
                else if (character == '-' || character == '_' || character == '.')
                {
                    builder.Append(character);
                }
                else
                {
                    builder.Append('-');
                }
            }

            // Trimming runs before the collapse, so a leading "--" is removed and not merely
            // shortened to one dash.
            string token = builder.ToString().Trim('-', '_', '.');
            // One Replace pass is not enough because replacements don't overlap: "---" becomes
            // "--" on the first pass. The loop repeats until no pair is left, so "----" goes to
            // "--" and then to "-".
            while (token.IndexOf("--", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                token = token.Replace("--", "-");
            }

            // Input made only of separators, such as "///", trims to empty and falls back to
            // "hfa3", so a folder name never ends in a bare underscore.
            if (string.IsNullOrWhiteSpace(token))
            {
                token = "hfa3";
            }

            // Caps the token at 48 characters and trims again, because the cut can end on a
            // separator; the result can therefore be shorter than 48.
            return token.Length <= 48
                ? token
                : token.Substring(0, 48).Trim('-', '_', '.');
        }

        /// <summary>
        /// Plain factory for one evidence counter row, with no checks on its arguments.
        /// </summary>
        private static ConnectionDashboardEvidenceCounterRow BuildEvidenceCounter(
            string label,
            string countText,
            string detailText,
            StatusKind statusKind)
        {
            return new ConnectionDashboardEvidenceCounterRow
            {
                Label = label,
                CountText = countText,
                DetailText = detailText,
                StatusKind = statusKind,
            };
        }

        /// <summary>
        /// Shows "n/a" when the counter wasn't available, so a missing source isn't read as a real
        /// count of zero.
        /// </summary>
        private static string FormatAvailableCounter(bool available, int value)
        {
            return available ? FormatCounter(value) : "n/a";
        }

        /// <summary>
        /// Uses the invariant culture so counters render alike on every locale.
        /// </summary>
        private static string FormatCounter(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills the audit and linked-rule text on a row; a null row is left alone. The heading
        /// counts the capped list from FindLinkedAutomationRules, so it shows at most 2 even when
        /// more rules match.
        /// </summary>
        private static void ApplyRemoteSourceAffordances(
            ConnectionDashboardRow row,
            DicomRemoteApplicationEntity source,
            IReadOnlyList<DicomAutomationRule> automationRules)
        {
            if (row == null)
            {
                return;
            }

            IList<DicomAutomationRule> linkedRules = FindLinkedAutomationRules(source, automationRules);
            row.AuditActionLabel = "Audit pending";

            row.AuditPreviewDetail =
                "Audit table linkage is not implemented yet. C-ECHO audit paths are shown after Verify now.";
            // Each of the three linked-rule fields has its own text for the no-match case, so the
            // row never shows an empty rule section.
            row.LinkedRulesHeading = linkedRules.Count == 0
                ? "Linked automation rules: none"
                : $"Linked automation rules: {linkedRules.Count.ToString(CultureInfo.InvariantCulture)}";
            row.LinkedRulesPrimaryText = linkedRules.Count == 0
                ? "No rules linked to this AE/profile"
                : BuildLinkedRulesPrimaryText(linkedRules);
            row.LinkedRulesDetailText = linkedRules.Count == 0
                ? "Rules editor linkage is pending; existing configured rules did not reference this connection."
                : BuildLinkedRulesDetailText(linkedRules);
        }

        /// <summary>
        /// Keeps at most two matched rules: enabled ones first, since true sorts above false when
        /// descending, then by friendly name, or rule id when no name, ignoring case.
        /// </summary>
        private static IList<DicomAutomationRule> FindLinkedAutomationRules(
            DicomRemoteApplicationEntity source,
            IReadOnlyList<DicomAutomationRule> automationRules)
        {
            return FindAllLinkedAutomationRules(source, automationRules)
                .OrderByDescending(rule => rule.IsEnabled)
                .ThenBy(rule => Normalize(rule.FriendlyName) ?? Normalize(rule.RuleId) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToList();
        }

        /// <summary>
        /// A rule matches when its SourceReference equals the source AE title or its ProfileId
        /// equals the source profile id, ignoring case. A blank source value is never compared, so
        /// a null source or one with both values blank matches no rule, even rules whose own fields
        /// are blank.
        /// </summary>
        private static IList<DicomAutomationRule> FindAllLinkedAutomationRules(
            DicomRemoteApplicationEntity source,
            IReadOnlyList<DicomAutomationRule> automationRules)
        {
            string aeTitle = Normalize(source?.AETitle);
            string profileId = Normalize(source?.ProfileId);

            return (automationRules ?? Array.Empty<DicomAutomationRule>())
                .Where(rule =>
                    rule != null &&
                    ((!string.IsNullOrWhiteSpace(aeTitle) &&
                      string.Equals(Normalize(rule.SourceReference), aeTitle, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(profileId) &&
                      string.Equals(Normalize(rule.ProfileId), profileId, StringComparison.OrdinalIgnoreCase))))
                .ToList();
        }

        /// <summary>
        /// Joins each rule's friendly name, or its rule id when no name is set, with " | ", e.g.
        /// "Route A | Route B".
        /// </summary>
        private static string BuildLinkedRulesPrimaryText(IList<DicomAutomationRule> linkedRules)
        {
            return JoinDisplayParts(" | ", linkedRules.Select(rule => Normalize(rule?.FriendlyName) ?? Normalize(rule?.RuleId)).ToArray());
        }

        /// <summary>
        /// Builds one detail part per rule, in the same order as the primary text, so the two lines
        /// line up.
        /// </summary>
        private static string BuildLinkedRulesDetailText(IList<DicomAutomationRule> linkedRules)
        {
            return JoinDisplayParts(" | ", linkedRules.Select(BuildLinkedRuleDetail).ToArray());
        }

        /// <summary>
        /// A null rule gives a null part. Otherwise it passes enabled state, trigger kind, an arrow
        /// and action kind to JoinDisplayParts with a space separator.
        /// </summary>
        private static string BuildLinkedRuleDetail(DicomAutomationRule rule)
        {
            if (rule == null)
            {
                return null;
            }

            return JoinDisplayParts(
                " ",
                rule.IsEnabled ? "Enabled" : "Disabled",
                Normalize(rule.TriggerKind),
                "->",
                Normalize(rule.ActionKind));
        }

        /// <summary>
        /// A null status counts as Stopped, as does any state not listed. Running stamps the
        /// current time as last success and Failed stamps it as last failure, so the evaluator gets
        /// the moment of evaluation, not when the state began.
        /// </summary>
        private StatusEvaluation EvaluateListener(ListenerStatus status)
        {
            return (status?.State ?? ListenerState.Stopped) switch
            {
                ListenerState.Running => mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    LastSuccessUtc = DateTimeOffset.UtcNow,
                    SuccessLabel = "Online",
                }),
                ListenerState.Starting => mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IsPending = true,
                    PendingLabel = "Starting",
                }),
                ListenerState.Failed => mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    LastFailureUtc = DateTimeOffset.UtcNow,
                    ErrorLabel = "Failed",
                }),
                _ => mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Stopped",
                }),
            };
        }

        /// <summary>
        /// Cases are checked in a fixed order, and the first match wins: null source, disabled,
        /// marked offline, failed verification, verified and ready, verified only, configured but
        /// unverified, then needs verification. Reordering them changes the label; for example, an
        /// offline source reports Offline even after a failed verify.
        /// </summary>
        private StatusEvaluation EvaluateRemoteSource(DicomRemoteApplicationEntity source)
        {
            if (source == null)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Unknown",
                });
            }

            if (!source.IsEnabled)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Disabled",
                });
            }

            if (source.IsMarkedOffline)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IsRetrying = true,
                    WarnLabel = "Offline",
                });
            }

            string normalizedStatus = Normalize(source.LastVerificationStatus);
            // Any trace of a verify counts as an attempt; a detail text alone with a blank status
            // already counts, and later reports "Verify failed".
            bool hasVerificationAttempt = !string.IsNullOrWhiteSpace(normalizedStatus) ||
                                          !string.IsNullOrWhiteSpace(source.LastVerificationAt) ||
                                          !string.IsNullOrWhiteSpace(source.LastVerificationDetail);
            bool verificationSucceeded = string.Equals(normalizedStatus, "verified", StringComparison.OrdinalIgnoreCase);
            bool requiresQueryRetrieveReadiness = RequiresRemoteQueryRetrieveReadiness(source);

            // A failed attempt outranks every readiness state, so it returns before readiness is
            // resolved at all.
            if (hasVerificationAttempt && !verificationSucceeded)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    LastFailureUtc = DateTimeOffset.UtcNow,
                    ErrorLabel = "Verify failed",
                });
            }

            ConnectionDashboardService.RemoteSourceReadiness remoteSourceReadiness = ResolveRemoteSourceReadiness(source);
            bool requiresWorklistReadiness = RequiresRemoteWorklistReadiness(source);
            // Readiness holds when neither kind is required, or when one required kind is met. The
            // terms are joined by OR, so a source needing both passes on either one. Example: both
            // required, QueryReady true, WorklistReady false gives true.
            bool remoteSourceReadinessSatisfied = (!requiresQueryRetrieveReadiness && !requiresWorklistReadiness) ||
                                                  (requiresQueryRetrieveReadiness &&
                                                   (remoteSourceReadiness.QueryReady ||
                                                    remoteSourceReadiness.RetrieveReady)) ||
                                                  (requiresWorklistReadiness &&
                                                   remoteSourceReadiness.WorklistReady);

            if (verificationSucceeded && remoteSourceReadinessSatisfied)
            {
                // Uses the stored verification time as the success time, read with round-trip
                // styles so an ISO offset is kept. A missing or unparsable time falls back to the
                // idle "Verified" label instead of "Ready".
                if (DateTimeOffset.TryParse(
                    source.LastVerificationAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTimeOffset verifiedAtUtc))
                {
                    return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                    {
                        LastSuccessUtc = verifiedAtUtc,
                        SuccessLabel = "Ready",
                    });
                }

                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Verified",
                });
            }

            // Verified but without the required query, retrieve or worklist readiness reports a
            // retrying "Partial" warning.
            if (verificationSucceeded)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IsRetrying = true,
                    WarnLabel = "Partial",
                });
            }

            // Not verified yet, but at least one readiness flag is set, so it reports "Configured"
            // instead of asking for verification.
            if (remoteSourceReadiness.QueryReady ||
                remoteSourceReadiness.RetrieveReady ||
                remoteSourceReadiness.WorklistReady)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Configured",
                });
            }

            return mStatusEvaluator.Evaluate(new StatusEvaluationInput
            {
                IdleLabel = "Needs verification",
            });
        }

        /// <summary>
        /// Rolls every remote source into one status. A null or empty list gives "Not configured".
        /// Only enabled sources count toward failed, verified or configured, and the order failed,
        /// then verified, then configured decides the label. Example: three enabled sources, one
        /// failed and two ready, give "Needs review".
        /// </summary>
        private StatusEvaluation EvaluateRemoteSources(IReadOnlyList<DicomRemoteApplicationEntity> remoteSources)
        {
            // Rewrites the parameter so a null list takes the same "Not configured" path as an
            // empty one.
            remoteSources ??= Array.Empty<DicomRemoteApplicationEntity>();
            if (remoteSources.Count == 0)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Not configured",
                });
            }

            // Null entries and disabled sources are excluded from every count.
            int enabledCount = remoteSources.Count(source => source?.IsEnabled == true);
            int failedCount = remoteSources.Count(source => source?.IsEnabled == true && HasVerificationAttempt(source) && !IsVerified(source));
            // Counts enabled, verified sources whose readiness passes, using the same rule as
            // EvaluateRemoteSource so one ready source reads "Ready" in both places.
            int verifiedCount = remoteSources.Count(source =>
            {
                if (source?.IsEnabled != true || !IsVerified(source))
                {
                    return false;
                }

                ConnectionDashboardService.RemoteSourceReadiness remoteSourceReadiness = ResolveRemoteSourceReadiness(source);
                bool requiresQueryRetrieveReadiness = RequiresRemoteQueryRetrieveReadiness(source);
                bool requiresWorklistReadiness = RequiresRemoteWorklistReadiness(source);
                return (!requiresQueryRetrieveReadiness && !requiresWorklistReadiness) ||
                       (requiresQueryRetrieveReadiness &&
                        (remoteSourceReadiness.QueryReady || remoteSourceReadiness.RetrieveReady)) ||
                       (requiresWorklistReadiness &&
                        remoteSourceReadiness.WorklistReady);
            });
            // Unlike verifiedCount, this ignores verification and requires at least one readiness
            // kind to be required and met; a source with no requirements never counts here.
            int configuredReadyCount = remoteSources.Count(source =>
            {
                if (source?.IsEnabled != true)
                {
                    return false;
                }

                ConnectionDashboardService.RemoteSourceReadiness remoteSourceReadiness = ResolveRemoteSourceReadiness(source);
                bool requiresQueryRetrieveReadiness = RequiresRemoteQueryRetrieveReadiness(source);
                bool requiresWorklistReadiness = RequiresRemoteWorklistReadiness(source);
                return (requiresQueryRetrieveReadiness &&
                        (remoteSourceReadiness.QueryReady || remoteSourceReadiness.RetrieveReady)) ||
                       (requiresWorklistReadiness && remoteSourceReadiness.WorklistReady);
            });

            // One failing enabled source is enough to flag the whole group for review, even when
            // others are ready.
            if (failedCount > 0)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IsRetrying = true,
                    WarnLabel = "Needs review",
                });
            }

            if (verifiedCount > 0)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    LastSuccessUtc = DateTimeOffset.UtcNow,
                    SuccessLabel = "Ready",
                });
            }

            if (configuredReadyCount > 0)
            {
                return mStatusEvaluator.Evaluate(new StatusEvaluationInput
                {
                    IdleLabel = "Configured",
                });
            }

            // Any enabled source left here still needs a verify; when none is enabled, or all
            // entries are null, the group reads "Disabled".
            return mStatusEvaluator.Evaluate(new StatusEvaluationInput
            {
                IdleLabel = enabledCount > 0 ? "Needs verification" : "Disabled",
            });
        }
    }
}
