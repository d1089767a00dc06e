using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client.EventArguments;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What the remote archive accepted of one proposed presentation context.</summary>
    public sealed class RemoteDicomPresentationContextObservation
    {
        public int PresentationContextId { get; set; }
        public string AbstractSyntaxUid { get; set; }
        public string AbstractSyntaxName { get; set; }
        public string Result { get; set; }
        public string AcceptedTransferSyntaxUid { get; set; }
        public bool Accepted { get; set; }
    }

    /// <summary>Where the audit artifacts of one remote operation were written.</summary>
    public sealed class RemoteDicomAuditCaptureResult
    {
        public string OperationKind { get; set; }
        public string ArtifactFolderPath { get; set; }
        public string RequestArtifactPath { get; set; }
        public string ResponseArtifactPath { get; set; }
        public string SummaryArtifactPath { get; set; }
        public string RegistryArtifactPath { get; set; }
        public string SupportLogArtifactPath { get; set; }
        public int ItemCount { get; set; }
        public bool AuthoritativeZeroRowSuccess { get; set; }
    }

    public sealed class RemoteDicomStudyDetailCriteria
    {
        public string SourceAETitle { get; set; }
        public string AuditSource { get; set; }
        public string StudyInstanceUid { get; set; }
        public int MaxSeriesResults { get; set; }
        public int MaxImageResults { get; set; }
    }

    /// <summary>One series of a remote study, with how many of its instances are already kept here.</summary>
    public sealed class RemoteDicomSeriesDetail
    {
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string Modality { get; set; }
        public string SeriesNumber { get; set; }
        public string SeriesDescription { get; set; }
        public int RemoteInstanceCount { get; set; }
        public int? MatchingInstanceCount { get; set; }
        public int LocalSavedInstanceCount { get; set; }
    }

    public sealed class RemoteDicomStudyDetailResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public string SourceAETitle { get; set; }
        public string SourceResolutionDetail { get; set; }
        public int PendingResponseCount { get; set; }
        public IReadOnlyList<RemoteDicomSeriesDetail> Series { get; set; }
        public IReadOnlyList<RemoteDicomInstanceDetail> Instances { get; set; }
        public string DiagnosticMessage { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    public sealed class RemoteDicomMwlQueryCriteria
    {
        public string SourceAETitle { get; set; }
        public string AuditSource { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientBirthDate { get; set; }
        public string AccessionNumber { get; set; }
        public string Modality { get; set; }
        public string ScheduledStartDate { get; set; }
        public string ScheduledStartTime { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        public string ScheduledProcedureStepId { get; set; }
        public string ScheduledProcedureStepDescription { get; set; }
        public string RequestedProcedureId { get; set; }
        public string RequestedProcedureDescription { get; set; }
        public int MaxResults { get; set; }
        public bool OrderByScheduledStartBeforeLimit { get; set; }
    }

    /// <summary>One scheduled procedure step a remote worklist answered.</summary>
    public sealed class RemoteDicomMwlQueryResult
    {
        public string SourceAETitle { get; set; }
        public string ResponseStatus { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyInstanceUid { get; set; }
        public string RequestedProcedureId { get; set; }
        public string RequestedProcedureDescription { get; set; }
        public string Modality { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        public string ScheduledStartDate { get; set; }
        public string ScheduledStartTime { get; set; }
        public string ScheduledProcedureStepId { get; set; }
        public string ScheduledProcedureStepDescription { get; set; }
    }

    public sealed class RemoteDicomMwlQueryResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public string SourceAETitle { get; set; }
        public string SourceResolutionDetail { get; set; }
        public int PendingResponseCount { get; set; }
        public IReadOnlyList<RemoteDicomMwlQueryResult> Results { get; set; }
        public string DiagnosticMessage { get; set; }
        public string AuditFolderPath { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    /// <summary>
    /// Query/retrieve as an SCU against registered remote archives: verification (association and C-ECHO), study
    /// details (series and image level C-FIND), and the remote modality worklist.
    /// </summary>
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        private const int DefaultMaxSeriesResults = 100;
        private const int DefaultMaxImageResults = 500;
        private const int DefaultMaxMwlResults = 50;

        public static RemoteDicomQueryRetrieveService Instance => sInstance.Value;

        /// <summary>The remote worklist of a registered source (C-FIND, modality worklist model).</summary>
        public Task<RemoteDicomMwlQueryResponse> QueryWorklistAsync(RemoteDicomMwlQueryCriteria criteria)
        {
            return QueryMwlAsync(criteria);
        }

        /// <summary>The series and instances of one remote study, marked with what is already kept here.</summary>
        public Task<RemoteDicomStudyDetailResponse> QueryStudyDetailsAsync(RemoteDicomStudyDetailCriteria criteria)
        {
            return QueryStudyDetailAsync(criteria);
        }

        private static Task SendFindRequestAsync(DicomRemoteApplicationEntity source, DicomCFindRequest request, IList<DicomCFindResponse> responses, Action<DicomDataset> onPendingDataset)
        {
            return SendRequestAsync(source, request, responses, onPendingDataset);
        }

        private static int CountPendingResponses(IEnumerable<DicomResponse> responses)
        {
            return (responses ?? Array.Empty<DicomResponse>()).Count(response => response?.Status == DicomStatus.Pending || response?.Status == DicomStatus.PendingWarning);
        }

        private static bool IsSuccessfulFinalStatus(DicomStatus status)
        {
            return status != null && status == DicomStatus.Success;
        }

        private static string Text(DicomDataset dataset, DicomTag tag)
        {
            string value = dataset?.GetSingleValueOrDefault<string>(tag, null);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string Count(int? value) => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "n/a";

        private static string DescribeSource(DicomRemoteApplicationEntity source)
        {
            return source == null ? "(unresolved)" : (source.AETitle ?? "(no-ae)") + "@" + (source.Host ?? "(no-host)") + ":" + source.Port.ToString(CultureInfo.InvariantCulture);
        }

        // ---- verification ----

        private static string ValidateVerificationCriteria(DicomRemoteApplicationEntity source)
        {
            if (source == null) return "missing-source";
            if (string.IsNullOrWhiteSpace(source.AETitle)) return "missing-source-ae-title";
            if (string.IsNullOrWhiteSpace(source.Host)) return "missing-source-host";
            if (source.Port <= 0 || source.Port > 65535) return "invalid-source-port";
            return null;
        }

        private static string BuildVerificationDiagnosticMessage(string stage, DicomRemoteApplicationEntity source, string responseStatus, string detail)
        {
            return "stage=" + stage + " source=" + DescribeSource(source) + " tls=" + (source?.UseTls ?? false)
                + " responseStatus=" + (responseStatus ?? "(none)") + " detail=" + (detail ?? "(none)");
        }

        /// <summary>Verification plus the query/retrieve and worklist models, so the answer shows what the peer serves.</summary>
        private static List<DicomPresentationContext> BuildVerificationPresentationContexts()
        {
            var contexts = new List<DicomPresentationContext>();
            foreach (var uid in new[]
            {
                DicomUID.StudyRootQueryRetrieveInformationModelFind,
                DicomUID.StudyRootQueryRetrieveInformationModelMove,
                DicomUID.StudyRootQueryRetrieveInformationModelGet,
                DicomUID.PatientRootQueryRetrieveInformationModelFind,
                DicomUID.PatientRootQueryRetrieveInformationModelMove,
                DicomUID.PatientRootQueryRetrieveInformationModelGet,
                DicomUID.ModalityWorklistInformationModelFind,
                DicomUID.SecondaryCaptureImageStorage
            })
            {
                var context = new DicomPresentationContext(0, uid);
                foreach (var syntax in DefaultNegotiationTransferSyntaxes)
                {
                    context.AddTransferSyntax(syntax);
                }

                contexts.Add(context);
            }

            return contexts;
        }

        private static List<RemoteDicomPresentationContextObservation> BuildPresentationContextObservations(AssociationAcceptedEventArgs accepted)
        {
            var observations = new List<RemoteDicomPresentationContextObservation>();
            foreach (var context in accepted?.Association?.PresentationContexts ?? new List<DicomPresentationContext>())
            {
                observations.Add(new RemoteDicomPresentationContextObservation
                {
                    PresentationContextId = context.ID,
                    AbstractSyntaxUid = context.AbstractSyntax?.UID,
                    AbstractSyntaxName = context.AbstractSyntax?.Name,
                    Result = context.Result.ToString(),
                    AcceptedTransferSyntaxUid = context.AcceptedTransferSyntax?.UID?.UID,
                    Accepted = context.Result == DicomPresentationContextResult.Accept
                });
            }

            return observations;
        }

        private static bool HasAcceptedPresentationContext(IEnumerable<RemoteDicomPresentationContextObservation> observations, DicomUID abstractSyntax)
        {
            return (observations ?? Array.Empty<RemoteDicomPresentationContextObservation>())
                .Any(observation => observation.Accepted && string.Equals(observation.AbstractSyntaxUid, abstractSyntax?.UID, StringComparison.Ordinal));
        }

        /// <summary>Accepted contexts that are neither verification nor a query/retrieve or worklist model: storage.</summary>
        private static int CountAcceptedStoragePresentationContexts(IEnumerable<RemoteDicomPresentationContextObservation> observations)
        {
            var nonStorage = new HashSet<string>(new[]
            {
                DicomUID.Verification, DicomUID.ModalityWorklistInformationModelFind,
                DicomUID.StudyRootQueryRetrieveInformationModelFind, DicomUID.StudyRootQueryRetrieveInformationModelMove, DicomUID.StudyRootQueryRetrieveInformationModelGet,
                DicomUID.PatientRootQueryRetrieveInformationModelFind, DicomUID.PatientRootQueryRetrieveInformationModelMove, DicomUID.PatientRootQueryRetrieveInformationModelGet
            }.Select(uid => uid.UID), StringComparer.Ordinal);
            return (observations ?? Array.Empty<RemoteDicomPresentationContextObservation>())
                .Count(observation => observation.Accepted && observation.AbstractSyntaxUid != null && !nonStorage.Contains(observation.AbstractSyntaxUid));
        }

        private static void AddObservedCapability(List<string> capabilities, bool accepted, string capability)
        {
            if (accepted && !capabilities.Contains(capability))
            {
                capabilities.Add(capability);
            }
        }

        private static RemoteDicomVerificationResponse CreateVerificationResponse(
            bool attempted, bool succeeded, string failureDetail, string responseStatus,
            bool associationAccepted, bool associationRejected, string associationRejectionDetail,
            bool verificationPresentationContextAccepted, bool verificationSucceeded,
            bool queryCapabilityAccepted, bool retrieveCapabilityAccepted,
            bool studyRootCFindAccepted, bool studyRootCGetAccepted, bool studyRootCMoveAccepted,
            bool patientRootCFindAccepted, bool patientRootCGetAccepted, bool patientRootCMoveAccepted,
            bool modalityWorklistCFindAccepted,
            bool studyRootQueryModelAccepted, bool patientRootQueryModelAccepted, bool modalityWorklistQueryModelAccepted,
            int acceptedStoragePresentationContextCount,
            IReadOnlyList<string> observedServices, IReadOnlyList<string> observedQueryModels, IReadOnlyList<string> observedCapabilities,
            IReadOnlyList<RemoteDicomPresentationContextObservation> presentationContexts)
        {
            var response = new RemoteDicomVerificationResponse
            {
                Attempted = attempted,
                Succeeded = succeeded,
                FailureDetail = failureDetail,
                ResponseStatus = responseStatus,
                AssociationAccepted = associationAccepted,
                AssociationRejected = associationRejected,
                AssociationRejectionDetail = associationRejectionDetail,
                VerificationPresentationContextAccepted = verificationPresentationContextAccepted,
                VerificationSucceeded = verificationSucceeded,
                QueryCapabilityAccepted = queryCapabilityAccepted,
                RetrieveCapabilityAccepted = retrieveCapabilityAccepted,
                StudyRootCFindAccepted = studyRootCFindAccepted,
                StudyRootCGetAccepted = studyRootCGetAccepted,
                StudyRootCMoveAccepted = studyRootCMoveAccepted,
                PatientRootCFindAccepted = patientRootCFindAccepted,
                PatientRootCGetAccepted = patientRootCGetAccepted,
                PatientRootCMoveAccepted = patientRootCMoveAccepted,
                ModalityWorklistCFindAccepted = modalityWorklistCFindAccepted,
                StudyRootQueryModelAccepted = studyRootQueryModelAccepted,
                PatientRootQueryModelAccepted = patientRootQueryModelAccepted,
                ModalityWorklistQueryModelAccepted = modalityWorklistQueryModelAccepted,
                AcceptedStoragePresentationContextCount = acceptedStoragePresentationContextCount,
                ObservedServices = observedServices ?? Array.Empty<string>(),
                ObservedQueryModels = observedQueryModels ?? Array.Empty<string>(),
                ObservedCapabilities = observedCapabilities ?? Array.Empty<string>(),
                PresentationContexts = presentationContexts ?? Array.Empty<RemoteDicomPresentationContextObservation>()
            };
            response.DiagnosticMessage = "attempted=" + attempted + " associationAccepted=" + associationAccepted
                + " echo=" + (responseStatus ?? "(none)") + " services=" + string.Join(",", response.ObservedServices)
                + " failure=" + (failureDetail ?? "(none)");
            return response;
        }

        /// <summary>Writes the verification's audit artifacts; a failure to write them never changes the answer.</summary>
        private static async Task<RemoteDicomVerificationResponse> AttachVerificationAuditAsync(RemoteDicomVerificationCriteria criteria, RemoteDicomVerificationResponse response)
        {
            try
            {
                response.AuditCapture = await WriteVerificationAuditArtifactsAsync(criteria, response);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", "stage=verify-audit-failed source=" + DescribeSource(criteria?.Source), ex);
            }

            return response;
        }

        // ---- audit artifacts ----

        private static Task<StorageFile> WriteAuditJsonFileAsync(StorageFolder folder, string fileName, object value)
        {
            return WriteJsonFileAsync(folder, fileName, value);
        }

        private static Task<StorageFile> WriteAuditTextFileAsync(StorageFolder folder, string fileName, string value)
        {
            return WriteTextFileAsync(folder, fileName, value);
        }

        private static Dictionary<string, object> BuildRemoteApplicationEntityArtifact(DicomRemoteApplicationEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new Dictionary<string, object>
            {
                ["profileId"] = source.ProfileId,
                ["friendlyName"] = source.FriendlyName,
                ["aeTitle"] = source.AETitle,
                ["host"] = source.Host,
                ["port"] = source.Port,
                ["isEnabled"] = source.IsEnabled,
                ["isMarkedOffline"] = source.IsMarkedOffline,
                ["useTls"] = source.UseTls,
                ["allowedServices"] = source.AllowedServices ?? new List<string>(),
                ["lastVerificationStatus"] = source.LastVerificationStatus,
                ["lastVerificationAt"] = source.LastVerificationAt
            };
        }

        private static Dictionary<string, object> BuildRemoteSourceRegistryArtifact()
        {
            var registered = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
            return new Dictionary<string, object>
            {
                ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                ["sources"] = registered.Select(BuildRemoteApplicationEntityArtifact).ToList()
            };
        }

        /// <summary>The remote SCU's recent lines of support.log (its last 200), for the audit folder.</summary>
        private static async Task<string> BuildSupportLogArtifactTextAsync()
        {
            try
            {
                string path = System.IO.Path.Combine(App.DiagnosticLog.FolderPath, App.SupportLogFileName);
                if (!System.IO.File.Exists(path))
                {
                    return "# support.log\n\n(no support log yet)\n";
                }

                string[] lines;
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var reader = new System.IO.StreamReader(stream))
                {
                    lines = (await reader.ReadToEndAsync().ConfigureAwait(false)).Split('\n');
                }

                var scuLines = lines.Where(line => line.Contains("category=RemoteDicomScu")).ToList();
                return "# support.log (RemoteDicomScu)\n\n" + string.Join("\n", scuLines.Skip(Math.Max(0, scuLines.Count - 200))) + "\n";
            }
            catch (Exception ex)
            {
                return "# support.log\n\nunavailable: " + ex.GetType().Name + "\n";
            }
        }

        private static RemoteDicomAuditCaptureResult CreateAuditCaptureResult(
            string operationKind, StorageFolder folder, StorageFile request, StorageFile response, StorageFile summary, StorageFile registry, StorageFile supportLog)
        {
            return new RemoteDicomAuditCaptureResult
            {
                OperationKind = operationKind,
                ArtifactFolderPath = folder?.Path,
                RequestArtifactPath = request?.Path,
                ResponseArtifactPath = response?.Path,
                SummaryArtifactPath = summary?.Path,
                RegistryArtifactPath = registry?.Path,
                SupportLogArtifactPath = supportLog?.Path
            };
        }

        /// <summary>Writes an operation's request (criteria and source) and answer to a new audit folder.</summary>
        private static async Task<RemoteDicomAuditCaptureResult> WriteRemoteScuAuditAsync(string operationKind, string auditSource, object criteria, DicomRemoteApplicationEntity source, object answerValue)
        {
            StorageFolder folder = await CreateRemoteScuAuditFolderAsync(operationKind);
            StorageFile request = await WriteAuditJsonFileAsync(folder, "request.json", new Dictionary<string, object>
            {
                ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                ["operationKind"] = operationKind,
                ["auditSource"] = auditSource ?? "unspecified",
                ["criteria"] = criteria,
                ["source"] = BuildRemoteApplicationEntityArtifact(source)
            });
            StorageFile answer = await WriteAuditJsonFileAsync(folder, "response.json", answerValue);
            return CreateAuditCaptureResult(operationKind, folder, request, answer, null, null, null);
        }

        // ---- study details ----

        private static string ValidateStudyDetailCriteria(RemoteDicomStudyDetailCriteria criteria)
        {
            return string.IsNullOrWhiteSpace(criteria?.StudyInstanceUid) ? "missing-study-instance-uid" : null;
        }

        private static int GetMaxImageDetailResultCount(RemoteDicomStudyDetailCriteria criteria)
        {
            return criteria?.MaxImageResults > 0 ? criteria.MaxImageResults : DefaultMaxImageResults;
        }

        private static IReadOnlyList<RemoteDicomSeriesDetail> ApplySeriesDetailLimit(RemoteDicomStudyDetailCriteria criteria, IEnumerable<RemoteDicomSeriesDetail> series)
        {
            int max = criteria?.MaxSeriesResults > 0 ? criteria.MaxSeriesResults : DefaultMaxSeriesResults;
            return (series ?? Array.Empty<RemoteDicomSeriesDetail>()).Take(max).ToList();
        }

        private static IReadOnlyList<RemoteDicomInstanceDetail> ApplyImageDetailLimit(RemoteDicomStudyDetailCriteria criteria, IEnumerable<RemoteDicomInstanceDetail> instances)
        {
            return (instances ?? Array.Empty<RemoteDicomInstanceDetail>()).Take(GetMaxImageDetailResultCount(criteria)).ToList();
        }

        private static DicomCFindRequest BuildSeriesDetailQueryRequest(RemoteDicomStudyDetailCriteria criteria)
        {
            var request = new DicomCFindRequest(DicomUID.StudyRootQueryRetrieveInformationModelFind, DicomQueryRetrieveLevel.Series);
            request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, criteria.StudyInstanceUid.Trim());
            request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.Modality, string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.SeriesNumber, string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.SeriesDescription, string.Empty);
            return request;
        }

        private static DicomCFindRequest BuildImageDetailQueryRequest(RemoteDicomStudyDetailCriteria criteria, string seriesInstanceUid)
        {
            var request = new DicomCFindRequest(DicomUID.StudyRootQueryRetrieveInformationModelFind, DicomQueryRetrieveLevel.Image);
            request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, criteria.StudyInstanceUid.Trim());
            request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesInstanceUid.Trim());
            request.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.SOPClassUID, string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.InstanceNumber, string.Empty);
            return request;
        }

        private static RemoteDicomSeriesDetail ReadSeriesDetailResult(DicomDataset dataset)
        {
            return new RemoteDicomSeriesDetail
            {
                StudyInstanceUid = Text(dataset, DicomTag.StudyInstanceUID),
                SeriesInstanceUid = Text(dataset, DicomTag.SeriesInstanceUID),
                Modality = Text(dataset, DicomTag.Modality),
                SeriesNumber = Text(dataset, DicomTag.SeriesNumber),
                SeriesDescription = Text(dataset, DicomTag.SeriesDescription)
            };
        }

        private static RemoteDicomInstanceDetail ReadInstanceDetailResult(DicomDataset dataset)
        {
            return new RemoteDicomInstanceDetail
            {
                StudyInstanceUid = Text(dataset, DicomTag.StudyInstanceUID),
                SeriesInstanceUid = Text(dataset, DicomTag.SeriesInstanceUID),
                SopInstanceUid = Text(dataset, DicomTag.SOPInstanceUID),
                SopClassUid = Text(dataset, DicomTag.SOPClassUID),
                InstanceNumber = Text(dataset, DicomTag.InstanceNumber)
            };
        }

        /// <summary>Marks each remote instance kept here (local index) and counts them per series.</summary>
        private static async Task ApplyLocalPresenceAsync(IReadOnlyList<RemoteDicomSeriesDetail> series, IReadOnlyList<RemoteDicomInstanceDetail> instances)
        {
            await DecorateQueryDetailsWithLocalInstanceStateAsync(instances, series).ConfigureAwait(false);
            foreach (var item in series ?? Array.Empty<RemoteDicomSeriesDetail>())
            {
                item.MatchingInstanceCount = item.RemoteInstanceCount;
            }
        }

        private static string BuildStudyDetailDiagnosticMessage(
            string stage,
            RemoteDicomStudyDetailCriteria criteria,
            DicomRemoteApplicationEntity source,
            string sourceAETitle,
            string responseStatus = null,
            int? seriesCount = null,
            int? imageCount = null,
            int? savedLocalCount = null,
            string detail = null)
        {
            return "stage=" + stage + " studyInstanceUid=" + (criteria?.StudyInstanceUid ?? "(none)") + " source=" + DescribeSource(source)
                + " sourceAe=" + (sourceAETitle ?? "(none)") + " responseStatus=" + (responseStatus ?? "(none)")
                + " series=" + Count(seriesCount) + " images=" + Count(imageCount) + " savedLocally=" + Count(savedLocalCount)
                + " detail=" + (detail ?? "(none)");
        }

        private static RemoteDicomStudyDetailResponse CreateStudyDetailResponse(
            bool dataQuerySent,
            bool success,
            string failureReason,
            string responseStatus,
            string sourceAETitle,
            int pendingStudyResponseCount,
            IReadOnlyList<RemoteDicomSeriesDetail> seriesResults,
            IReadOnlyList<RemoteDicomInstanceDetail> imageResults)
        {
            return new RemoteDicomStudyDetailResponse
            {
                Attempted = dataQuerySent,
                Succeeded = success,
                FailureDetail = failureReason,
                ResponseStatus = responseStatus,
                SourceAETitle = sourceAETitle,
                SourceResolutionDetail = sourceAETitle,
                PendingResponseCount = pendingStudyResponseCount,
                Series = seriesResults ?? Array.Empty<RemoteDicomSeriesDetail>(),
                Instances = imageResults ?? Array.Empty<RemoteDicomInstanceDetail>()
            };
        }

        // ---- remote modality worklist ----

        private static string ValidateMwlQueryCriteria(RemoteDicomMwlQueryCriteria criteria)
        {
            string date = criteria?.ScheduledStartDate?.Trim();
            if (!string.IsNullOrEmpty(date))
            {
                foreach (string part in date.Split('-'))
                {
                    if (part.Length > 0 && !DateTime.TryParseExact(part, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    {
                        return "invalid-scheduled-start-date";
                    }
                }
            }

            return null;
        }

        private static DicomCFindRequest BuildMwlQueryRequest(RemoteDicomMwlQueryCriteria criteria)
        {
            var request = new DicomCFindRequest(DicomUID.ModalityWorklistInformationModelFind, DicomQueryRetrieveLevel.Worklist);
            var identifier = request.Dataset;
            identifier.AddOrUpdate(DicomTag.PatientID, criteria.PatientId?.Trim() ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.PatientName, criteria.PatientName?.Trim() ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.PatientBirthDate, criteria.PatientBirthDate?.Trim() ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.PatientSex, string.Empty);
            identifier.AddOrUpdate(DicomTag.AccessionNumber, criteria.AccessionNumber?.Trim() ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.StudyInstanceUID, string.Empty);
            identifier.AddOrUpdate(DicomTag.RequestedProcedureID, criteria.RequestedProcedureId?.Trim() ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.RequestedProcedureDescription, criteria.RequestedProcedureDescription?.Trim() ?? string.Empty);
            var step = new DicomDataset();
            step.AddOrUpdate(DicomTag.Modality, criteria.Modality?.Trim() ?? string.Empty);
            step.AddOrUpdate(DicomTag.ScheduledStationAETitle, criteria.ScheduledStationAETitle?.Trim() ?? string.Empty);
            step.AddOrUpdate(DicomTag.ScheduledStationName, criteria.ScheduledStationName?.Trim() ?? string.Empty);
            step.AddOrUpdate(DicomTag.ScheduledProcedureStepStartDate, criteria.ScheduledStartDate?.Trim() ?? string.Empty);
            step.AddOrUpdate(DicomTag.ScheduledProcedureStepStartTime, criteria.ScheduledStartTime?.Trim() ?? string.Empty);
            step.AddOrUpdate(DicomTag.ScheduledProcedureStepID, criteria.ScheduledProcedureStepId?.Trim() ?? string.Empty);
            step.AddOrUpdate(DicomTag.ScheduledProcedureStepDescription, criteria.ScheduledProcedureStepDescription?.Trim() ?? string.Empty);
            identifier.AddOrUpdate(new DicomSequence(DicomTag.ScheduledProcedureStepSequence, step));
            return request;
        }

        private static RemoteDicomMwlQueryResult ReadMwlQueryResult(DicomDataset dataset)
        {
            DicomDataset step = dataset != null && dataset.TryGetSequence(DicomTag.ScheduledProcedureStepSequence, out var steps) && steps.Items.Count > 0
                ? steps.Items[0]
                : null;
            return new RemoteDicomMwlQueryResult
            {
                PatientId = Text(dataset, DicomTag.PatientID),
                PatientName = Text(dataset, DicomTag.PatientName),
                PatientBirthDate = Text(dataset, DicomTag.PatientBirthDate),
                PatientSex = Text(dataset, DicomTag.PatientSex),
                AccessionNumber = Text(dataset, DicomTag.AccessionNumber),
                StudyInstanceUid = Text(dataset, DicomTag.StudyInstanceUID),
                RequestedProcedureId = Text(dataset, DicomTag.RequestedProcedureID),
                RequestedProcedureDescription = Text(dataset, DicomTag.RequestedProcedureDescription),
                Modality = Text(step, DicomTag.Modality),
                ScheduledStationAETitle = Text(step, DicomTag.ScheduledStationAETitle),
                ScheduledStationName = Text(step, DicomTag.ScheduledStationName),
                ScheduledStartDate = Text(step, DicomTag.ScheduledProcedureStepStartDate),
                ScheduledStartTime = Text(step, DicomTag.ScheduledProcedureStepStartTime),
                ScheduledProcedureStepId = Text(step, DicomTag.ScheduledProcedureStepID),
                ScheduledProcedureStepDescription = Text(step, DicomTag.ScheduledProcedureStepDescription)
            };
        }

        private static IReadOnlyList<RemoteDicomMwlQueryResult> ApplyMwlQueryResultLimit(RemoteDicomMwlQueryCriteria criteria, IEnumerable<RemoteDicomMwlQueryResult> results)
        {
            int max = criteria?.MaxResults > 0 ? criteria.MaxResults : DefaultMaxMwlResults;
            var rows = results ?? Array.Empty<RemoteDicomMwlQueryResult>();
            if (criteria?.OrderByScheduledStartBeforeLimit == true)
            {
                rows = rows.OrderBy(row => row.ScheduledStartDate ?? "99999999", StringComparer.Ordinal)
                    .ThenBy(row => row.ScheduledStartTime ?? "999999", StringComparer.Ordinal);
            }

            return rows.Take(max).ToList();
        }

        private static string BuildMwlQueryDiagnosticMessage(
            string stage,
            RemoteDicomMwlQueryCriteria criteria,
            DicomRemoteApplicationEntity source,
            string sourceAETitle,
            string responseStatus = null,
            int? resultCount = null,
            string detail = null)
        {
            return "stage=" + stage + " source=" + DescribeSource(source) + " sourceAe=" + (sourceAETitle ?? "(none)")
                + " modality=" + (criteria?.Modality ?? "(any)") + " scheduledStartDate=" + (criteria?.ScheduledStartDate ?? "(any)")
                + " responseStatus=" + (responseStatus ?? "(none)") + " results=" + Count(resultCount) + " detail=" + (detail ?? "(none)");
        }

        private static RemoteDicomMwlQueryResponse CreateMwlQueryResponse(
            bool dataQuerySent,
            bool success,
            string failureReason,
            string responseStatus,
            string sourceAETitle,
            int pendingStudyResponseCount,
            IReadOnlyList<RemoteDicomMwlQueryResult> results)
        {
            foreach (var result in results ?? Array.Empty<RemoteDicomMwlQueryResult>())
            {
                result.SourceAETitle = result.SourceAETitle ?? sourceAETitle;
            }

            return new RemoteDicomMwlQueryResponse
            {
                Attempted = dataQuerySent,
                Succeeded = success,
                FailureDetail = failureReason,
                ResponseStatus = responseStatus,
                SourceAETitle = sourceAETitle,
                SourceResolutionDetail = sourceAETitle,
                PendingResponseCount = pendingStudyResponseCount,
                Results = results ?? Array.Empty<RemoteDicomMwlQueryResult>(),
                DiagnosticMessage = "attempted=" + dataQuerySent + " succeeded=" + success + " results=" + (results?.Count ?? 0) + " failure=" + (failureReason ?? "(none)")
            };
        }

        /// <summary>Writes the worklist query's request and answer to an audit folder (never changes the answer).</summary>
        private async Task<RemoteDicomMwlQueryResponse> AttachMwlQueryAuditAsync(RemoteDicomMwlQueryCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomMwlQueryResponse response)
        {
            try
            {
                response.AuditCapture = await WriteRemoteScuAuditAsync("mwl-query", criteria?.AuditSource, criteria, source, response);
                response.AuditCapture.ItemCount = response.Results?.Count ?? 0;
                response.AuditCapture.AuthoritativeZeroRowSuccess = response.Succeeded && response.AuditCapture.ItemCount == 0;
                response.AuditFolderPath = response.AuditCapture.ArtifactFolderPath;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", "stage=mwl-query-audit-failed", ex);
            }

            return response;
        }
    }
}
