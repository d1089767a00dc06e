using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using FellowOakDicom.Network;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Helpers of the receiver's C-MOVE, storage commitment (N-ACTION) and C-STORE handlers: request parsing, the
    /// support-log lines and telemetry they write, and the record of how each C-STORE settled.
    /// </summary>
    public partial class DicomReceiver
    {
        /// <summary>The working-folder extension of a C-STORE copy before it is promoted to its internal instance id.</summary>
        private const string StagingReceiveExtension = ".receiving";
        private const int MaxRecentSettlements = 200;

        private static readonly object sSettlementLock = new object();
        private static readonly Queue<CStoreSettlementEvent> sRecentSettlements = new Queue<CStoreSettlementEvent>();

        /// <summary>How one C-STORE request settled.</summary>
        internal sealed class CStoreSettlementEvent
        {
            public DateTimeOffset RecordedUtc { get; set; } = DateTimeOffset.UtcNow;
            public bool Received { get; set; }
            public bool Registered { get; set; }
            public bool ImportQueued { get; set; }
            public bool ImportQueueFailed { get; set; }
            public bool SkippedAlreadySaved { get; set; }
            public bool ConflictQuarantined { get; set; }
            public bool InvalidQuarantined { get; set; }
            public bool CompanionSkippedImport { get; set; }
            public bool NonRenderableSkippedImport { get; set; }
            public string RequestorAETitle { get; set; }
            public string DestinationAETitle { get; set; }
            public string StudyInstanceUid { get; set; }
            public string SeriesInstanceUid { get; set; }
            public string SopInstanceUid { get; set; }
            public string WorkingFileName { get; set; }
            public string Outcome { get; set; }
            public string Detail { get; set; }
            public string ExistingFilePath { get; set; }
            public object ExistingAppImageId { get; set; }
            public string QuarantinePath { get; set; }
        }

        /// <summary>Keeps the settlement (the last 200) and sends it as telemetry.</summary>
        internal static void RecordCStoreSettlementEvent(CStoreSettlementEvent settlement)
        {
            if (settlement == null)
            {
                return;
            }

            lock (sSettlementLock)
            {
                sRecentSettlements.Enqueue(settlement);
                while (sRecentSettlements.Count > MaxRecentSettlements)
                {
                    sRecentSettlements.Dequeue();
                }
            }

            App.LogTelemetry("DicomCStoreSettled", null, new Dictionary<string, string>
            {
                ["received"] = settlement.Received.ToString(),
                ["registered"] = settlement.Registered.ToString(),
                ["importQueued"] = settlement.ImportQueued.ToString(),
                ["skippedAlreadySaved"] = settlement.SkippedAlreadySaved.ToString(),
                ["quarantined"] = (settlement.ConflictQuarantined || settlement.InvalidQuarantined).ToString(),
                ["requestorAe"] = settlement.RequestorAETitle ?? "(unknown)",
                ["outcome"] = settlement.Outcome ?? "(none)",
                ["detail"] = settlement.Detail ?? "(none)"
            }, null);
        }

        /// <summary>The recent C-STORE settlements, newest last.</summary>
        internal static IReadOnlyList<CStoreSettlementEvent> GetRecentCStoreSettlements()
        {
            lock (sSettlementLock)
            {
                return sRecentSettlements.ToList();
            }
        }

        private static string OrUnknown(string value) => string.IsNullOrWhiteSpace(value) ? "(unknown)" : value.Trim();

        private static string BuildCStoreReceiveDiagnosticMessage(string stage, string requestorAe, string sopInstanceUid, string studyInstanceUid, string workingFileName, string status, string detail)
        {
            return "stage=" + stage
                + " requestorAe=" + OrUnknown(requestorAe)
                + " sopInstanceUid=" + OrUnknown(sopInstanceUid)
                + " studyInstanceUid=" + OrUnknown(studyInstanceUid)
                + " workingFile=" + OrUnknown(workingFileName)
                + " status=" + OrUnknown(status)
                + " detail=" + OrUnknown(detail);
        }

        private static string BuildCStoreRetainedPreflightDiagnosticMessage(string requestorAe, string sopInstanceUid, string studyInstanceUid, string workingFileName, LocalDicomRepositoryReceivePreflightResult preflight)
        {
            return BuildCStoreReceiveDiagnosticMessage("c-store-retained-preflight", requestorAe, sopInstanceUid, studyInstanceUid, workingFileName, "0x0000",
                "outcome=" + OrUnknown(preflight?.Outcome)
                + " continue=" + (preflight?.ContinueProcessing ?? true)
                + " datasetSopInstanceUid=" + OrUnknown(preflight?.SopInstanceUid)
                + " internalInstanceId=" + OrUnknown(preflight?.InternalInstanceId)
                + " existingHash=" + OrUnknown(preflight?.ExistingContentHash)
                + " incomingHash=" + OrUnknown(preflight?.IncomingContentHash)
                + " existingFile=" + OrUnknown(preflight?.ExistingFilePath)
                + " quarantine=" + OrUnknown(preflight?.QuarantinePath));
        }

        private static string BuildCStoreRetainedRegistrationDiagnosticMessage(string requestorAe, string sopInstanceUid, string studyInstanceUid, string workingFileName, LocalDicomRepositoryRegistrationResult registration)
        {
            return BuildCStoreReceiveDiagnosticMessage("c-store-retained-registration", requestorAe, sopInstanceUid, studyInstanceUid, workingFileName, "0x0000",
                "registered=" + (registration?.Succeeded == true)
                + " failure=" + OrUnknown(registration?.FailureDetail)
                + " datasetSopInstanceUid=" + OrUnknown(registration?.SopInstanceUid)
                + " internalInstanceId=" + OrUnknown(registration?.InternalInstanceId)
                + " existingHash=" + OrUnknown(registration?.ExistingContentHash)
                + " quarantine=" + OrUnknown(registration?.QuarantinePath));
        }

        private static async Task ReportRetainedConflictQuarantinedAsync(
            string stage,
            string requestorAe,
            string sopInstanceUid,
            string priorSopInstanceUid,
            string studyInstanceUid,
            string priorContentHashHex,
            string incomingContentHashHex,
            string destinationFilePath,
            string internalInstanceId,
            string quarantinePath,
            string workingFileName)
        {
            await App.AppendSupportDiagnosticAsync(
                "DicomReceive",
                "stage=c-store-retained-conflict-quarantined phase=" + OrUnknown(stage)
                + " requestorAe=" + OrUnknown(requestorAe)
                + " sopInstanceUid=" + OrUnknown(sopInstanceUid)
                + " priorSopInstanceUid=" + OrUnknown(priorSopInstanceUid)
                + " studyInstanceUid=" + OrUnknown(studyInstanceUid)
                + " priorHash=" + OrUnknown(priorContentHashHex)
                + " incomingHash=" + OrUnknown(incomingContentHashHex)
                + " retainedFile=" + OrUnknown(destinationFilePath)
                + " internalInstanceId=" + OrUnknown(internalInstanceId)
                + " quarantine=" + OrUnknown(quarantinePath)
                + " workingFile=" + OrUnknown(workingFileName)).ConfigureAwait(false);
            App.LogTelemetry("DicomRetainedConflictQuarantined", null, new Dictionary<string, string>
            {
                ["phase"] = OrUnknown(stage),
                ["requestorAe"] = OrUnknown(requestorAe),
                ["sopInstanceUid"] = OrUnknown(sopInstanceUid),
                ["studyInstanceUid"] = OrUnknown(studyInstanceUid)
            }, null);
            App.PostLiveTower(false, "A different image with the same DICOM identity arrived - kept aside for review", true, true);
        }

        private partial class CStoreSCP
        {
            private Task LogSopUidSanitisedAsync(string requestorAETitle, string wireSopInstanceUid, string segment, char? firstForeignChar)
            {
                return OnSopUidSanitised(requestorAETitle, wireSopInstanceUid, firstForeignChar, segment);
            }

            private static Task TryDeleteWorkingFileAsync(StorageFile workingFile, string reason, string outcome, string sopInstanceUid)
            {
                return DeleteWorkingFileAsync(workingFile, reason, outcome, sopInstanceUid);
            }

            private static Task ReportCStorePromotionIdentityMissingAsync(
                bool retainedRegistered,
                string requestorAETitle,
                string destinationAETitle,
                string wireSopInstanceUid,
                string datasetSopInstanceUid,
                string studyInstanceUid,
                string seriesInstanceUid,
                string incomingContentHash,
                string workingFileName)
            {
                return ReportPromotionIdentityMissingAsync(retainedRegistered, requestorAETitle, destinationAETitle, studyInstanceUid, seriesInstanceUid, wireSopInstanceUid, workingFileName, datasetSopInstanceUid, incomingContentHash);
            }
        }

        // ---- C-MOVE ----

        /// <summary>The non-empty keys of a query/retrieve identifier, as "Keyword=value" pairs.</summary>
        private static string BuildRequestedKeyList(DicomDataset identifier)
        {
            if (identifier == null)
            {
                return "(none)";
            }

            var keys = new List<string>();
            foreach (var tag in new[] { DicomTag.QueryRetrieveLevel, DicomTag.PatientID, DicomTag.StudyInstanceUID, DicomTag.SeriesInstanceUID, DicomTag.SOPInstanceUID })
            {
                string value = identifier.GetSingleValueOrDefault<string>(tag, null);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    keys.Add(tag.DictionaryEntry.Keyword + "=" + value.Trim());
                }
            }

            return keys.Count == 0 ? "(none)" : string.Join(",", keys);
        }

        private static bool TryBuildLocalRetrieveCriteria(DicomCMoveRequest request, out LocalDicomRetrieveCriteria criteria, out string failureDetail)
        {
            criteria = null;
            failureDetail = null;
            var identifier = request?.Dataset;
            if (identifier == null)
            {
                failureDetail = "missing-identifier";
                return false;
            }

            criteria = new LocalDicomRetrieveCriteria
            {
                StudyInstanceUid = identifier.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null),
                SeriesInstanceUid = identifier.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null),
                SopInstanceUid = identifier.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null)
            }.Normalize();

            string level = identifier.GetSingleValueOrDefault<string>(DicomTag.QueryRetrieveLevel, null)?.Trim().ToUpperInvariant();
            bool ok = level == "IMAGE" ? criteria.SopInstanceUid != null
                : level == "SERIES" ? criteria.SeriesInstanceUid != null
                : level == "STUDY" ? criteria.StudyInstanceUid != null
                : criteria.StudyInstanceUid != null || criteria.SeriesInstanceUid != null || criteria.SopInstanceUid != null;
            if (!ok)
            {
                failureDetail = "missing-unique-key level=" + (level ?? "(none)");
                criteria = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A C-MOVE destination is a registered remote AE that is on and allowed as a move destination (the dashboard's
        /// "move-destination" service, as the SCU resolves it), with a host and port.
        /// </summary>
        private static bool TryResolveConfiguredMoveDestination(string destinationAe, out DicomRemoteApplicationEntity destination, out string destinationSource)
        {
            destination = null;
            if (string.IsNullOrWhiteSpace(destinationAe))
            {
                destinationSource = "missing-destination-ae";
                return false;
            }

            if (!ConfigService.TryResolveEnabledDicomMoveDestination(destinationAe.Trim(), out var match, out var failure))
            {
                destinationSource = failure;
                return false;
            }

            if (string.IsNullOrWhiteSpace(match.Host) || match.Port <= 0)
            {
                destinationSource = "destination-address-missing";
                return false;
            }

            destination = match;
            destinationSource = "registered-remote-ae";
            return true;
        }

        private static string BuildRetrieveInstanceSourceSummary(IReadOnlyList<LocalDicomRetrieveInstance> instances)
        {
            if (instances == null || instances.Count == 0)
            {
                return "sources=(none)";
            }

            return "sources=" + string.Join(",", instances
                .GroupBy(instance => string.IsNullOrWhiteSpace(instance?.ResultSource) ? "unknown" : instance.ResultSource.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + ":" + group.Count().ToString(CultureInfo.InvariantCulture)));
        }

        private static string BuildMoveDiagnosticMessage(
            string stage,
            LocalDicomRetrieveCriteria criteria = null,
            string keys = null,
            string destinationAe = null,
            DicomRemoteApplicationEntity moveDestination = null,
            string destinationSource = null,
            int? totalMatches = null,
            int? completed = null,
            int? failures = null,
            int? warnings = null,
            string resolveDetail = null)
        {
            string Count(int? value) => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "n/a";
            return "stage=" + stage
                + " keys=" + (keys ?? "(none)")
                + " studyInstanceUid=" + OrUnknown(criteria?.StudyInstanceUid)
                + " seriesInstanceUid=" + OrUnknown(criteria?.SeriesInstanceUid)
                + " sopInstanceUid=" + OrUnknown(criteria?.SopInstanceUid)
                + " destinationAe=" + OrUnknown(destinationAe)
                + " destination=" + (moveDestination == null ? "(unresolved)" : moveDestination.AETitle + "@" + moveDestination.Host + ":" + moveDestination.Port.ToString(CultureInfo.InvariantCulture))
                + " destinationSource=" + OrUnknown(destinationSource)
                + " matches=" + Count(totalMatches)
                + " completed=" + Count(completed)
                + " failures=" + Count(failures)
                + " warnings=" + Count(warnings)
                + " detail=" + OrUnknown(resolveDetail);
        }

        // ---- Storage commitment (N-ACTION, PS3.4 J.3) ----

        private const ushort StorageCommitmentRequestActionTypeId = 1;

        /// <summary>Reads the Transaction UID and the Referenced SOP Sequence of a Storage Commitment request.</summary>
        private static bool TryBuildStorageCommitmentRequest(DicomNActionRequest request, string requestorAETitle, out LocalDicomStorageCommitmentRequest commitmentRequest, out string failureDetail)
        {
            commitmentRequest = null;
            failureDetail = null;
            if (request.SOPClassUID != null && request.SOPClassUID != DicomUID.StorageCommitmentPushModel)
            {
                failureDetail = "unsupported-sop-class";
                return false;
            }

            if (request.ActionTypeID != StorageCommitmentRequestActionTypeId)
            {
                failureDetail = "unsupported-action-type";
                return false;
            }

            var dataset = request.Dataset;
            string transactionUid = dataset?.GetSingleValueOrDefault<string>(DicomTag.TransactionUID, null)?.Trim();
            if (string.IsNullOrWhiteSpace(transactionUid))
            {
                failureDetail = "missing-transaction-uid";
                return false;
            }

            if (dataset == null || !dataset.TryGetSequence(DicomTag.ReferencedSOPSequence, out var sequence) || sequence.Items.Count == 0)
            {
                failureDetail = "missing-referenced-sop-sequence";
                return false;
            }

            var instances = new List<LocalDicomStorageCommitmentRequestedInstance>();
            foreach (var item in sequence.Items)
            {
                string sopClassUid = item.GetSingleValueOrDefault<string>(DicomTag.ReferencedSOPClassUID, null)?.Trim();
                string sopInstanceUid = item.GetSingleValueOrDefault<string>(DicomTag.ReferencedSOPInstanceUID, null)?.Trim();
                if (string.IsNullOrWhiteSpace(sopClassUid) || string.IsNullOrWhiteSpace(sopInstanceUid))
                {
                    failureDetail = "incomplete-referenced-sop-item";
                    return false;
                }

                instances.Add(new LocalDicomStorageCommitmentRequestedInstance { SopClassUid = sopClassUid, SopInstanceUid = sopInstanceUid });
            }

            commitmentRequest = new LocalDicomStorageCommitmentRequest
            {
                TransactionUid = transactionUid,
                RequestorAETitle = LORVIDEX.Core.Identity.AeTitle.Normalize(requestorAETitle),
                ReferencedInstances = instances
            };
            return true;
        }

        private static DicomStatus GetStorageCommitmentFailureStatus(string failureDetail)
        {
            switch (failureDetail)
            {
                case "unsupported-sop-class":
                    return DicomStatus.NoSuchSOPClass;
                case "unsupported-action-type":
                    return DicomStatus.NoSuchActionType;
                case "missing-transaction-uid":
                case "missing-referenced-sop-sequence":
                case "incomplete-referenced-sop-item":
                    return DicomStatus.InvalidArgumentValue;
                case "untrusted-callback-destination":
                    return DicomStatus.NotAuthorized;
                default:
                    return DicomStatus.ProcessingFailure;
            }
        }

        private static string BuildStorageCommitmentDetail(string failureDetail, string callbackResolutionDetail)
        {
            return "failure=" + OrUnknown(failureDetail) + " callback=" + OrUnknown(callbackResolutionDetail);
        }

        private static string DescribeStorageCommitmentCallbackDestination(LocalDicomStorageCommitmentTransactionRecord transaction)
        {
            if (transaction == null || string.IsNullOrWhiteSpace(transaction.ReportDestinationHost))
            {
                return "(unresolved)";
            }

            return (transaction.ReportDestinationAETitle ?? "(no-ae)") + "@" + transaction.ReportDestinationHost + ":" + transaction.ReportDestinationPort.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildStorageCommitmentDeliveryDetail(LocalDicomStorageCommitmentReportDeliveryResult delivery)
        {
            if (delivery == null)
            {
                return "delivery=(none)";
            }

            return "attempted=" + delivery.Attempted
                + " delivered=" + delivery.Delivered
                + " pendingDurability=" + delivery.PendingDurability
                + " pendingReferences=" + delivery.PendingReferenceCount.ToString(CultureInfo.InvariantCulture)
                + " responseStatus=" + OrUnknown(delivery.ResponseStatus)
                + " retriedHost=" + OrUnknown(delivery.RetriedHost)
                + " failure=" + OrUnknown(delivery.FailureDetail);
        }

        private static string BuildStorageCommitmentDiagnosticMessage(
            string stage,
            string requestorAETitle,
            string transactionUid,
            ushort? actionTypeId,
            int? referencedInstanceCount,
            int? successCount,
            int? failureCount,
            string callbackDestination,
            string detail)
        {
            string Count(int? value) => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "n/a";
            return "stage=" + stage
                + " requestorAe=" + OrUnknown(requestorAETitle)
                + " transactionUid=" + OrUnknown(transactionUid)
                + " actionTypeId=" + (actionTypeId.HasValue ? actionTypeId.Value.ToString(CultureInfo.InvariantCulture) : "n/a")
                + " referenced=" + Count(referencedInstanceCount)
                + " success=" + Count(successCount)
                + " failure=" + Count(failureCount)
                + " callback=" + OrUnknown(callbackDestination)
                + " detail=" + OrUnknown(detail);
        }

        private static void LogStorageCommitmentTelemetry(
            string outcome,
            string requestorAETitle,
            string transactionUid,
            int? referencedInstanceCount,
            int? successCount,
            int? failureCount,
            string callbackDestination,
            string durabilityPolicy,
            string detail)
        {
            App.LogTelemetry("DicomStorageCommitment", null, new Dictionary<string, string>
            {
                ["outcome"] = outcome ?? "(unknown)",
                ["requestorAe"] = OrUnknown(requestorAETitle),
                ["transactionUid"] = OrUnknown(transactionUid),
                ["referenced"] = (referencedInstanceCount ?? 0).ToString(CultureInfo.InvariantCulture),
                ["success"] = (successCount ?? 0).ToString(CultureInfo.InvariantCulture),
                ["failure"] = (failureCount ?? 0).ToString(CultureInfo.InvariantCulture),
                ["callback"] = OrUnknown(callbackDestination),
                ["durabilityPolicy"] = OrUnknown(durabilityPolicy),
                ["detail"] = OrUnknown(detail)
            }, null);
        }

        /// <summary>Sends the event report of a journaled transaction (off the association that asked for it).</summary>
        private static Task AttemptStorageCommitmentEventReportDeliveryAsync(string requestorAETitle, LocalDicomStorageCommitmentPrepareResult prepareResult, string associationHost)
        {
            return Task.Run(() => DispatchStorageCommitmentEventReportAsync(prepareResult, requestorAETitle, associationHost));
        }
    }
}
