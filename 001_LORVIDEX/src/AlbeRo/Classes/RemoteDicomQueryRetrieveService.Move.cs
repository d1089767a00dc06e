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
    /// <summary>One instance of a C-MOVE to this node, as the receiver settled it.</summary>
    public sealed class RemoteDicomLocalMoveSettlementInstance
    {
        public string SopInstanceUid { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string Outcome { get; set; }
        public string Detail { get; set; }
        public bool Registered { get; set; }
        public bool ImportQueued { get; set; }
        public bool SkippedAlreadySaved { get; set; }
        public bool Quarantined { get; set; }
    }

    /// <summary>The outcome of a C-MOVE request to a remote archive (and, for a move to this node, what arrived).</summary>
    public sealed class RemoteDicomMoveResult
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string TransportStatus { get; set; }
        public string ResponseStatus { get; set; }
        public string SourceResolutionDetail { get; set; }
        public string MoveDestinationDetail { get; set; }
        public string SourceAETitle { get; set; }
        public string MoveDestinationAETitle { get; set; }
        public string QueryModel { get; set; }
        public string RetrieveLevel { get; set; }
        public int PendingResponseCount { get; set; }
        public int RemainingSubOperations { get; set; }
        public int CompletedSubOperations { get; set; }
        public int FailedSubOperations { get; set; }
        public int WarningSubOperations { get; set; }
        public IReadOnlyList<string> FailedSopInstanceUids { get; set; }
        public bool IsLocalMoveDestination { get; set; }
        public string LocalSettlementStatus { get; set; }
        public string LocalSettlementDetail { get; set; }
        public int LocalReceivedInstanceCount { get; set; }
        public int LocalRegisteredInstanceCount { get; set; }
        public int LocalSkippedAlreadySavedInstanceCount { get; set; }
        public IReadOnlyList<RemoteDicomLocalMoveSettlementInstance> LocalSettlementInstances { get; set; }
        public string DiagnosticMessage { get; set; }
        public string AuditFolderPath { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        private static string NormalizeRemoteMoveQueryModel(string queryModel)
        {
            return string.Equals(NormalizeText(queryModel), PatientRootQueryModel, StringComparison.OrdinalIgnoreCase) ? PatientRootQueryModel : StudyRootQueryModel;
        }

        private static string ResolveRemoteMoveRetrieveLevel(RemoteDicomMoveCriteria criteria)
        {
            return !string.IsNullOrWhiteSpace(criteria?.SopInstanceUid) ? "IMAGE"
                : !string.IsNullOrWhiteSpace(criteria?.SeriesInstanceUid) ? "SERIES"
                : "STUDY";
        }

        private static string ValidateMoveCriteria(RemoteDicomMoveCriteria criteria)
        {
            if (string.IsNullOrWhiteSpace(criteria.MoveDestinationAETitle)) return "missing-move-destination-ae-title";
            if (string.IsNullOrWhiteSpace(criteria.StudyInstanceUid)) return "missing-study-instance-uid";
            if (criteria.RetrieveLevel == "IMAGE" && string.IsNullOrWhiteSpace(criteria.SeriesInstanceUid)) return "sop-without-series";
            return null;
        }

        /// <summary>A source verified without study-root C-MOVE cannot take the request.</summary>
        private static string ValidateStudyRootMoveCapability(DicomRemoteApplicationEntity source)
        {
            bool verified = string.Equals(NormalizeText(source?.LastVerificationStatus), "succeeded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(NormalizeText(source?.LastVerificationStatus), "success", StringComparison.OrdinalIgnoreCase);
            var services = source?.AllowedServices ?? new List<string>();
            if (verified && services.Count > 0 && !services.Any(service => service != null && service.IndexOf("move", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return "source-move-not-allowed";
            }

            return null;
        }

        private static DicomCMoveRequest BuildMoveRequest(RemoteDicomMoveCriteria criteria)
        {
            string study = criteria.StudyInstanceUid.Trim();
            string series = NormalizeText(criteria.SeriesInstanceUid);
            var request = series == null
                ? new DicomCMoveRequest(criteria.MoveDestinationAETitle, study)
                : new DicomCMoveRequest(criteria.MoveDestinationAETitle, study, series);
            string sop = NormalizeText(criteria.SopInstanceUid);
            if (sop != null)
            {
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, "IMAGE");
                request.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, sop);
            }

            return request;
        }

        /// <summary>The Failed SOP Instance UID List (0008,0058) of the responses that carry one.</summary>
        private static IReadOnlyList<string> ExtractFailedSopInstanceUids(IEnumerable<DicomCMoveResponse> responses)
        {
            var failed = new List<string>();
            var tag = new DicomTag(0x0008, 0x0058);
            foreach (var response in responses ?? Array.Empty<DicomCMoveResponse>())
            {
                if (response?.Dataset == null || !response.Dataset.Contains(tag))
                {
                    continue;
                }

                foreach (string uid in response.Dataset.GetValues<string>(tag) ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(uid) && !failed.Contains(uid.Trim()))
                    {
                        failed.Add(uid.Trim());
                    }
                }
            }

            return failed;
        }

        private static string BuildMoveDiagnosticMessage(
            string stage,
            RemoteDicomMoveCriteria criteria,
            DicomRemoteApplicationEntity source,
            string sourceResolutionDetail,
            string destinationDetail,
            string transport,
            string responseStatus,
            string detail)
        {
            return "stage=" + stage + " source=" + DescribeSource(source) + " sourceAe=" + (criteria?.SourceAETitle ?? "(none)")
                + " resolution=" + (sourceResolutionDetail ?? "(none)") + " moveDestinationAe=" + (criteria?.MoveDestinationAETitle ?? "(none)")
                + " destination=" + (destinationDetail ?? "(none)") + " level=" + (criteria?.RetrieveLevel ?? "(none)")
                + " studyInstanceUid=" + (criteria?.StudyInstanceUid ?? "(none)") + " transport=" + (transport ?? "(none)")
                + " responseStatus=" + (responseStatus ?? "(none)") + " detail=" + (detail ?? "(none)");
        }

        private static RemoteDicomMoveResult CreateMoveResult(
            bool attempted, bool succeeded, string failureDetail, string transportStatus, string responseStatus,
            string sourceResolutionDetail, string moveDestinationDetail, string sourceAETitle, string moveDestinationAETitle,
            string queryModel, string retrieveLevel, int pendingResponseCount, int remaining, int completed, int failures, int warnings,
            IReadOnlyList<string> failedSopInstanceUids)
        {
            return new RemoteDicomMoveResult
            {
                Attempted = attempted,
                Succeeded = succeeded,
                FailureDetail = failureDetail,
                TransportStatus = transportStatus,
                ResponseStatus = responseStatus,
                SourceResolutionDetail = sourceResolutionDetail,
                MoveDestinationDetail = moveDestinationDetail,
                SourceAETitle = sourceAETitle,
                MoveDestinationAETitle = moveDestinationAETitle,
                QueryModel = queryModel,
                RetrieveLevel = retrieveLevel,
                PendingResponseCount = pendingResponseCount,
                RemainingSubOperations = remaining,
                CompletedSubOperations = completed,
                FailedSubOperations = failures,
                WarningSubOperations = warnings,
                FailedSopInstanceUids = failedSopInstanceUids ?? Array.Empty<string>(),
                LocalSettlementInstances = Array.Empty<RemoteDicomLocalMoveSettlementInstance>()
            };
        }

        private static Task ApplyMoveSettlementAsync(
            RemoteDicomMoveResult result,
            RemoteDicomMoveCriteria criteria,
            DicomRemoteApplicationEntity source,
            MoveDestinationResolution destination,
            DateTimeOffset observeAfterUtc,
            int expectedCompletedSubOperations)
        {
            return ApplyMoveDestinationSettlementAsync(result, destination, criteria, source, observeAfterUtc, expectedCompletedSubOperations);
        }

        private static void ApplyMoveDestinationSettlement(RemoteDicomMoveResult result, MoveDestinationResolution destination)
        {
            if (result == null)
            {
                return;
            }

            result.IsLocalMoveDestination = destination?.IsLocalDestination == true;
            result.MoveDestinationDetail = destination?.Detail ?? result.MoveDestinationDetail;
            result.LocalSettlementStatus = result.IsLocalMoveDestination ? "not-observed" : "remote-destination";
        }

        /// <summary>
        /// What this node's receiver settled for the moved study since the move began (the receiver's C-STORE
        /// settlements from the source AE).
        /// </summary>
        private static LocalMoveSettlementObservation BuildLocalMoveSettlementObservation(
            RemoteDicomMoveCriteria criteria,
            DicomRemoteApplicationEntity source,
            MoveDestinationResolution destination,
            DateTimeOffset observeAfterUtc,
            int expectedCompletedSubOperations)
        {
            var settlements = DicomReceiver.GetRecentCStoreSettlements()
                .Where(settlement => settlement.RecordedUtc >= observeAfterUtc
                    && string.Equals(settlement.StudyInstanceUid, criteria?.StudyInstanceUid, StringComparison.Ordinal)
                    && (source == null || LORVIDEX.Core.Identity.AeTitle.Equals(settlement.RequestorAETitle, source.AETitle)))
                .ToList();
            var instances = settlements.Select(settlement => new RemoteDicomLocalMoveSettlementInstance
            {
                SopInstanceUid = settlement.SopInstanceUid,
                StudyInstanceUid = settlement.StudyInstanceUid,
                SeriesInstanceUid = settlement.SeriesInstanceUid,
                Outcome = settlement.Outcome,
                Detail = settlement.Detail,
                Registered = settlement.Registered,
                ImportQueued = settlement.ImportQueued,
                SkippedAlreadySaved = settlement.SkippedAlreadySaved,
                Quarantined = settlement.ConflictQuarantined || settlement.InvalidQuarantined
            }).ToList();
            var observation = new LocalMoveSettlementObservation
            {
                IsLocalMoveDestination = destination?.IsLocalDestination == true,
                ReceivedInstanceCount = settlements.Count(settlement => settlement.Received),
                RegisteredInstanceCount = settlements.Count(settlement => settlement.Registered),
                ImportQueuedInstanceCount = settlements.Count(settlement => settlement.ImportQueued),
                ImportQueueFailureCount = settlements.Count(settlement => settlement.ImportQueueFailed),
                SkippedAlreadySavedInstanceCount = settlements.Count(settlement => settlement.SkippedAlreadySaved),
                ConflictQuarantineCount = settlements.Count(settlement => settlement.ConflictQuarantined),
                InvalidQuarantineCount = settlements.Count(settlement => settlement.InvalidQuarantined),
                Instances = instances
            };
            observation.Status = IsLocalMoveSettlementSatisfied(observation, expectedCompletedSubOperations) ? "settled" : "incomplete";
            observation.Detail = "expected=" + expectedCompletedSubOperations.ToString(CultureInfo.InvariantCulture)
                + " received=" + observation.ReceivedInstanceCount.ToString(CultureInfo.InvariantCulture)
                + " registered=" + observation.RegisteredInstanceCount.ToString(CultureInfo.InvariantCulture);
            return observation;
        }

        private static bool IsLocalMoveSettlementSatisfied(LocalMoveSettlementObservation observation, int expectedCompletedSubOperations)
        {
            return observation != null && observation.ReceivedInstanceCount >= Math.Max(0, expectedCompletedSubOperations);
        }

        private static void ApplyLocalMoveSettlement(RemoteDicomMoveResult result, LocalMoveSettlementObservation observation)
        {
            if (result == null || observation == null)
            {
                return;
            }

            result.IsLocalMoveDestination = observation.IsLocalMoveDestination;
            result.LocalSettlementStatus = observation.Status;
            result.LocalSettlementDetail = observation.Detail;
            result.LocalReceivedInstanceCount = observation.ReceivedInstanceCount;
            result.LocalRegisteredInstanceCount = observation.RegisteredInstanceCount;
            result.LocalSkippedAlreadySavedInstanceCount = observation.SkippedAlreadySavedInstanceCount;
            result.LocalSettlementInstances = observation.Instances ?? Array.Empty<RemoteDicomLocalMoveSettlementInstance>();
        }

        private static string BuildMoveLocalSettlementDiagnosticMessage(RemoteDicomMoveCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomMoveResult result)
        {
            return "stage=move-local-settlement source=" + DescribeSource(source) + " studyInstanceUid=" + (criteria?.StudyInstanceUid ?? "(none)")
                + " status=" + (result?.LocalSettlementStatus ?? "(none)") + " detail=" + (result?.LocalSettlementDetail ?? "(none)");
        }

        private static string BuildMoveAuditDiagnosticMessage(RemoteDicomMoveCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomMoveResult result)
        {
            return "attempted=" + (result?.Attempted ?? false) + " succeeded=" + (result?.Succeeded ?? false)
                + " completed=" + (result?.CompletedSubOperations ?? 0).ToString(CultureInfo.InvariantCulture)
                + " failed=" + (result?.FailedSubOperations ?? 0).ToString(CultureInfo.InvariantCulture)
                + " destination=" + (criteria?.MoveDestinationAETitle ?? "(none)") + " source=" + DescribeSource(source)
                + " failure=" + (result?.FailureDetail ?? "(none)");
        }

        private static async Task<RemoteDicomAuditCaptureResult> CaptureMoveAuditAsync(RemoteDicomMoveCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomMoveResult result)
        {
            var capture = await WriteRemoteScuAuditAsync("move", criteria?.AuditSource, criteria, source, result);
            capture.ItemCount = result?.CompletedSubOperations ?? 0;
            return capture;
        }

        private static void ApplyAuditCapture(RemoteDicomMoveResult result, RemoteDicomAuditCaptureResult capture)
        {
            if (result != null)
            {
                result.AuditFolderPath = capture?.ArtifactFolderPath;
            }
        }

        private Task<RemoteDicomMoveResult> AttachMoveAuditAsync(RemoteDicomMoveCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomMoveResult result)
        {
            return AttachMoveAuditCaptureAsync(result, criteria, source);
        }

        // ---- acceptance of retrieved instances ----

        private static Task RefreshRetrievedInstanceFromRetainedIndexAsync(RemoteDicomRetrievedInstance instance)
        {
            return RefreshRetainedInstanceStateAsync(instance);
        }

        /// <summary>An instance whose retained row already maps to an app image is in DradeZa already: not imported again.</summary>
        private static async Task<bool> TryMarkAlreadyPresentInDradeZaAsync(RemoteDicomRetrievedInstance instance, string sourceAETitle, string acceptanceReason)
        {
            await RefreshRetainedInstanceStateAsync(instance).ConfigureAwait(false);
            if (instance == null || string.IsNullOrWhiteSpace(instance.AppImageId))
            {
                return false;
            }

            instance.AlreadyPresentInDradeZa = true;
            instance.AcceptedIntoDradeZa = false;
            instance.AcceptanceDetail = "already-present-in-dradeza appImageId=" + instance.AppImageId;
            await App.AppendSupportDiagnosticAsync(
                "RemoteDicomScu",
                "stage=accept-skipped sourceAeTitle=" + (NormalizeText(sourceAETitle) ?? "(none)") + " sopInstanceUid=" + (NormalizeText(instance.SopInstanceUid) ?? "(none)")
                + " reason=" + (NormalizeText(acceptanceReason) ?? "(none)") + " detail=already-present-in-dradeza").ConfigureAwait(false);
            return true;
        }

        /// <summary>The patient of a retained DICOM file: name parts, ID and birth date (epoch milliseconds, 0 when absent).</summary>
        private static RetainedDicomPatientIdentity TryReadRetainedDicomPatientIdentity(string retainedFilePath)
        {
            if (string.IsNullOrWhiteSpace(retainedFilePath) || !System.IO.File.Exists(retainedFilePath))
            {
                return null;
            }

            try
            {
                var dataset = DicomFile.Open(retainedFilePath).Dataset;
                string[] name = (dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, string.Empty) ?? string.Empty).Split('^');
                string birth = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientBirthDate, null)?.Trim();
                long birthMillis = DateTime.TryParseExact(birth, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var born)
                    ? new DateTimeOffset(born, TimeSpan.Zero).ToUnixTimeMilliseconds()
                    : 0;
                var identity = new RetainedDicomPatientIdentity
                {
                    LastName = NormalizeText(name.Length > 0 ? name[0] : null),
                    FirstName = NormalizeText(name.Length > 1 ? name[1] : null),
                    PatientId = NormalizeText(dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, null)),
                    DateOfBirthMillis = birthMillis
                };
                return identity.LastName == null && identity.PatientId == null ? null : identity;
            }
            catch
            {
                return null;
            }
        }

        private static int CountAcceptedInstances(IEnumerable<RemoteDicomRetrievedInstance> instances)
        {
            return (instances ?? Array.Empty<RemoteDicomRetrievedInstance>()).Count(instance => instance != null && instance.AcceptedIntoDradeZa);
        }
    }
}
