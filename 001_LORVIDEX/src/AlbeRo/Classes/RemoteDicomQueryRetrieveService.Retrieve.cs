using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using FellowOakDicom.Network;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What a C-GET from a remote archive asks for.</summary>
    public sealed class RemoteDicomRetrieveCriteria
    {
        public string SourceAETitle { get; set; }
        public string AuditSource { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public int MaxInstances { get; set; }
        public IReadOnlyList<int> AcceptedPresentationContextIndexes { get; set; }
    }

    /// <summary>The study a retrieve brought in, and where its instances were retained.</summary>
    public sealed class RemoteDicomImportedStudy
    {
        public string StudyInstanceUid { get; set; }
        public IReadOnlyList<string> InstancePaths { get; set; }
    }

    /// <summary>The outcome of a C-GET: the sub-operation counts and each instance received.</summary>
    public sealed class RemoteDicomRetrieveResult
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public string SourceResolutionDetail { get; set; }
        public string StagingFolderPath { get; set; }
        public int PendingResponseCount { get; set; }
        public int CompletedSubOperations { get; set; }
        public int FailedSubOperations { get; set; }
        public int WarningSubOperations { get; set; }
        public IReadOnlyList<RemoteDicomRetrievedInstance> Instances { get; set; }
        public int RetrievedInstanceCount { get; set; }
        public int ReceivedInstanceCount { get; set; }
        public int RegisteredInstanceCount { get; set; }
        public int SkippedAlreadySavedInstanceCount { get; set; }
        public int AcceptedInstanceCount { get; set; }
        public RemoteDicomImportedStudy ImportedStudy { get; set; }
        public string DiagnosticMessage { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>Image storage classes offered (SCP role) for the C-STOREs a C-GET brings back.</summary>
        private static readonly string[] RetrieveStoreSopClassUids =
        {
            "1.2.840.10008.5.1.4.1.1.7",          // Secondary Capture
            "1.2.840.10008.5.1.4.1.1.7.2",        // Multi-frame Grayscale Byte SC
            "1.2.840.10008.5.1.4.1.1.7.4",        // Multi-frame True Color SC
            "1.2.840.10008.5.1.4.1.1.77.1.4",     // VL Photographic
            "1.2.840.10008.5.1.4.1.1.77.1.5.1",   // Ophthalmic Photography 8 Bit
            "1.2.840.10008.5.1.4.1.1.77.1.5.2",   // Ophthalmic Photography 16 Bit
            "1.2.840.10008.5.1.4.1.1.77.1.5.4",   // Ophthalmic Tomography
            "1.2.840.10008.5.1.4.1.1.77.1.5.5",   // Wide Field Ophthalmic Photography Stereographic
            "1.2.840.10008.5.1.4.1.1.77.1.5.6",   // Wide Field Ophthalmic Photography 3D
            "1.2.840.10008.5.1.4.1.1.81.1",       // Ophthalmic Thickness Map
            "1.2.840.10008.5.1.4.1.1.80.1"        // Ophthalmic Visual Field Static Perimetry
        };

        private static string ValidateRetrieveCriteria(RemoteDicomRetrieveCriteria criteria)
        {
            if (string.IsNullOrWhiteSpace(criteria?.StudyInstanceUid)) return "missing-study-instance-uid";
            if (string.IsNullOrWhiteSpace(criteria.SeriesInstanceUid) && !string.IsNullOrWhiteSpace(criteria.SopInstanceUid)) return "sop-without-series";
            return null;
        }

        private static List<DicomPresentationContext> BuildRetrieveStorePresentationContexts(RemoteDicomRetrieveCriteria criteria)
        {
            return RetrieveStoreSopClassUids
                .Concat(LORVIDEX.Core.Ingest.DicomAcceptanceCatalog.SupplementalStorageSopClassUids)
                .Distinct(StringComparer.Ordinal)
                .Select(uid => DicomPresentationContext.GetScpRolePresentationContext(DicomUID.Parse(uid), AcceptedRetrieveStoreTransferSyntaxes))
                .ToList();
        }

        private static string BuildRetrieveStorePresentationContextPlanSummary(RemoteDicomRetrieveCriteria criteria, IReadOnlyList<DicomPresentationContext> contexts)
        {
            return "storeContexts=" + (contexts?.Count ?? 0).ToString(CultureInfo.InvariantCulture)
                + " transferSyntaxes=" + AcceptedRetrieveStoreTransferSyntaxes.Length.ToString(CultureInfo.InvariantCulture)
                + " level=" + (!string.IsNullOrWhiteSpace(criteria?.SopInstanceUid) ? "IMAGE" : !string.IsNullOrWhiteSpace(criteria?.SeriesInstanceUid) ? "SERIES" : "STUDY");
        }

        private static DicomCGetRequest BuildRetrieveRequest(RemoteDicomRetrieveCriteria criteria)
        {
            string study = criteria.StudyInstanceUid.Trim();
            string series = NormalizeText(criteria.SeriesInstanceUid);
            var request = series == null ? new DicomCGetRequest(study) : new DicomCGetRequest(study, series);
            string sop = NormalizeText(criteria.SopInstanceUid);
            if (sop != null)
            {
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, "IMAGE");
                request.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, sop);
            }

            return request;
        }

        /// <summary>
        /// One C-STORE of the retrieve: written to the staging folder, then registered in the local repository;
        /// the instance is added to the received list with what the registration found.
        /// </summary>
        private static async Task PersistRemoteRetrieveStoreAsync(
            DicomCStoreRequest storeRequest,
            StorageFolder stagingFolder,
            DicomRemoteApplicationEntity source,
            RemoteDicomRetrieveCriteria criteria,
            object syncRoot,
            List<RemoteDicomRetrievedInstance> receivedInstances)
        {
            string sopInstanceUid = storeRequest.SOPInstanceUID?.UID;
            var instance = new RemoteDicomRetrievedInstance
            {
                SopInstanceUid = sopInstanceUid,
                StudyInstanceUid = storeRequest.Dataset?.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null),
                SeriesInstanceUid = storeRequest.Dataset?.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null)
            };
            lock (syncRoot)
            {
                receivedInstances.Add(instance);
            }

            try
            {
                string fileName = LORVIDEX.Core.Identity.SopUid.ToFileNameSegment(sopInstanceUid) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dcm";
                string path = Path.Combine(stagingFolder.Path, fileName);
                await storeRequest.File.SaveAsync(path).ConfigureAwait(false);
                StorageFile staged = await StorageFile.GetFileFromPathAsync(path);
                var registration = await LocalDicomRepositoryService.Instance
                    .TryRegisterCachedDicomDetailedAsync(staged, source?.AETitle ?? fileName, Guid.Empty, "remote-cget")
                    .ConfigureAwait(false);
                instance.Registered = registration?.Succeeded == true;
                instance.IncomingContentSha256 = registration?.IncomingContentHash ?? registration?.RegisteredRecord?.ContentSha256;
                instance.SkippedBecauseAlreadySaved = registration?.Succeeded != true
                    && string.Equals(registration?.FailureDetail, "retained-duplicate-skipped", StringComparison.Ordinal);
                instance.AlreadySavedLocally = instance.SkippedBecauseAlreadySaved;
                await RefreshRetainedInstanceStateAsync(instance).ConfigureAwait(false);
                if (!instance.Registered && !instance.SkippedBecauseAlreadySaved)
                {
                    instance.AcceptanceDetail = registration?.FailureDetail ?? "registration-failed";
                }
            }
            catch (Exception ex)
            {
                instance.AcceptanceDetail = "persist-exception " + ex.GetType().Name;
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", "stage=retrieve-store-error sopInstanceUid=" + (sopInstanceUid ?? "(none)"), ex).ConfigureAwait(false);
            }
        }

        private static async Task<LocalDicomIndexRecord> TryGetLocalRetainedRecordAsync(string sopInstanceUid, string contentSha256)
        {
            return (contentSha256 == null ? null : await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid, contentSha256).ConfigureAwait(false))
                ?? await LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid).ConfigureAwait(false);
        }

        private static int CountRegisteredInstances(IEnumerable<RemoteDicomRetrievedInstance> instances)
        {
            return (instances ?? Array.Empty<RemoteDicomRetrievedInstance>()).Count(instance => instance != null && instance.Registered);
        }

        private static int CountSkippedAlreadySavedInstances(IEnumerable<RemoteDicomRetrievedInstance> instances)
        {
            return (instances ?? Array.Empty<RemoteDicomRetrievedInstance>()).Count(instance => instance != null && !instance.Registered && instance.SkippedBecauseAlreadySaved);
        }

        private static string DetermineRetrieveFailureDetail(IEnumerable<RemoteDicomRetrievedInstance> instances)
        {
            var failed = (instances ?? Array.Empty<RemoteDicomRetrievedInstance>())
                .FirstOrDefault(instance => instance != null && !instance.Registered && !instance.SkippedBecauseAlreadySaved);
            return failed == null ? "retrieve-response-failed" : "instance-not-registered:" + (failed.AcceptanceDetail ?? "unknown");
        }

        private static Dictionary<string, object> BuildImportedStudyArtifact(RemoteDicomImportedStudy study)
        {
            return study == null ? null : new Dictionary<string, object>
            {
                ["studyInstanceUid"] = study.StudyInstanceUid,
                ["instancePaths"] = study.InstancePaths ?? Array.Empty<string>()
            };
        }

        private static bool ShouldAutoAcceptRemoteRetrieve(DicomRemoteApplicationEntity source)
        {
            return string.Equals(NormalizeText(source?.RetrieveAcceptPolicy) ?? "manual", "auto", StringComparison.OrdinalIgnoreCase);
        }

        private static Task<int> AcceptRetrievedInstancesAsync(RemoteDicomRetrieveResult result, string sourceAETitle, string sourceKind)
        {
            return AcceptRetainedInstancesIntoDradeZaAsync(result, sourceAETitle, sourceKind);
        }

        private static string BuildRetrieveDiagnosticMessage(
            string stage,
            RemoteDicomRetrieveCriteria criteria,
            DicomRemoteApplicationEntity source,
            string transport,
            string responseStatus,
            int receivedInstanceCount,
            int registeredInstanceCount,
            string suffix)
        {
            return "stage=" + stage + " source=" + DescribeSource(source) + " sourceAe=" + (criteria?.SourceAETitle ?? "(none)")
                + " studyInstanceUid=" + (criteria?.StudyInstanceUid ?? "(none)") + " seriesInstanceUid=" + (criteria?.SeriesInstanceUid ?? "(none)")
                + " sopInstanceUid=" + (criteria?.SopInstanceUid ?? "(none)") + " transport=" + (transport ?? "(none)")
                + " responseStatus=" + (responseStatus ?? "(none)") + " received=" + receivedInstanceCount.ToString(CultureInfo.InvariantCulture)
                + " registered=" + registeredInstanceCount.ToString(CultureInfo.InvariantCulture) + " detail=" + (suffix ?? "(none)");
        }

        private static RemoteDicomRetrieveResult CreateRetrieveResult(
            bool attempted,
            bool succeeded,
            string failureDetail,
            string responseStatus,
            string sourceResolutionDetail,
            string stagingFolderPath,
            int pendingResponseCount,
            int completedSubOperations,
            int failedSubOperations,
            int warningSubOperations,
            IReadOnlyList<RemoteDicomRetrievedInstance> instances)
        {
            var safe = instances ?? Array.Empty<RemoteDicomRetrievedInstance>();
            var result = new RemoteDicomRetrieveResult
            {
                Attempted = attempted,
                Succeeded = succeeded,
                FailureDetail = failureDetail,
                ResponseStatus = responseStatus,
                SourceResolutionDetail = sourceResolutionDetail,
                StagingFolderPath = stagingFolderPath,
                PendingResponseCount = pendingResponseCount,
                CompletedSubOperations = completedSubOperations,
                FailedSubOperations = failedSubOperations,
                WarningSubOperations = warningSubOperations,
                Instances = safe,
                RetrievedInstanceCount = safe.Count,
                ReceivedInstanceCount = safe.Count,
                RegisteredInstanceCount = CountRegisteredInstances(safe),
                SkippedAlreadySavedInstanceCount = CountSkippedAlreadySavedInstances(safe),
                ImportedStudy = safe.Count == 0 ? null : new RemoteDicomImportedStudy
                {
                    StudyInstanceUid = safe.Select(instance => instance?.StudyInstanceUid).FirstOrDefault(uid => !string.IsNullOrWhiteSpace(uid)),
                    InstancePaths = safe.Select(instance => instance?.RetainedFilePath).Where(path => !string.IsNullOrWhiteSpace(path)).ToList()
                }
            };
            result.DiagnosticMessage = "attempted=" + attempted + " succeeded=" + succeeded + " completed=" + completedSubOperations.ToString(CultureInfo.InvariantCulture)
                + " failed=" + failedSubOperations.ToString(CultureInfo.InvariantCulture) + " received=" + result.ReceivedInstanceCount.ToString(CultureInfo.InvariantCulture)
                + " registered=" + result.RegisteredInstanceCount.ToString(CultureInfo.InvariantCulture) + " failure=" + (failureDetail ?? "(none)");
            return result;
        }

        /// <summary>Writes the retrieve's request and outcome to an audit folder (never changes the outcome).</summary>
        private static async Task<RemoteDicomRetrieveResult> AttachRetrieveAuditAsync(RemoteDicomRetrieveCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomRetrieveResult result)
        {
            try
            {
                result.AuditCapture = await WriteRemoteScuAuditAsync("retrieve", criteria?.AuditSource, criteria, source, result);
                result.AuditCapture.ItemCount = result.Instances?.Count ?? 0;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", "stage=retrieve-audit-failed", ex);
            }

            return result;
        }
    }
}
