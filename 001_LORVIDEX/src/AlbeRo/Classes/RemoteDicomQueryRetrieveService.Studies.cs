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
    public sealed class RemoteDicomStudyQueryCriteria
    {
        public string SourceAETitle { get; set; }
        public string AuditSource { get; set; }
        /// <summary>"study-root" (default) or "patient-root".</summary>
        public string QueryModel { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyInstanceUid { get; set; }
        /// <summary>A DICOM date or range (yyyyMMdd, yyyyMMdd-yyyyMMdd).</summary>
        public string StudyDate { get; set; }
        public string Modality { get; set; }
        public int MaxResults { get; set; }
    }

    /// <summary>One study a remote archive answered.</summary>
    public sealed class RemoteDicomStudyQueryResult
    {
        public string SourceAETitle { get; set; }
        public string StudyInstanceUid { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string StudyDescription { get; set; }
        public string ModalitiesInStudy { get; set; }
        public int NumberOfStudyRelatedSeries { get; set; }
        public int NumberOfStudyRelatedInstances { get; set; }
    }

    public sealed class RemoteDicomStudyQueryResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public string SourceResolutionDetail { get; set; }
        public string QueryModel { get; set; }
        public int PendingResponseCount { get; set; }
        public IReadOnlyList<RemoteDicomStudyQueryResult> Results { get; set; }
        public string DiagnosticMessage { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    public sealed class RemoteDicomPatientQueryCriteria
    {
        public string SourceAETitle { get; set; }
        public string AuditSource { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientBirthDate { get; set; }
        public int MaxResults { get; set; }
    }

    /// <summary>One patient a remote archive answered (patient root, PATIENT level).</summary>
    public sealed class RemoteDicomPatientQueryResult
    {
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }
        public string ResponseStatus { get; set; }
    }

    public sealed class RemoteDicomPatientQueryResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public string SourceResolutionDetail { get; set; }
        public string QueryModel { get; set; } = "patient-root";
        public int PendingResponseCount { get; set; }
        public IReadOnlyList<RemoteDicomPatientQueryResult> Results { get; set; }
        public string DiagnosticMessage { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    /// <summary>Study-level C-FIND against a registered remote archive (the pieces of QueryStudiesAsync).</summary>
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        private const string StudyRootQueryModel = "study-root";
        private const string PatientRootQueryModel = "patient-root";
        private const int DefaultMaxStudyResults = 100;

        private static string ResolveRemoteStudyQueryModel(RemoteDicomStudyQueryCriteria criteria)
        {
            return string.Equals(NormalizeText(criteria?.QueryModel), PatientRootQueryModel, StringComparison.OrdinalIgnoreCase)
                ? PatientRootQueryModel
                : StudyRootQueryModel;
        }

        /// <summary>A patient-root study query needs the patient; a study-root query needs at least one key.</summary>
        private static string ValidateStudyQueryCriteria(RemoteDicomStudyQueryCriteria criteria)
        {
            if (criteria.QueryModel == PatientRootQueryModel && string.IsNullOrWhiteSpace(criteria.PatientId))
            {
                return "patient-root-requires-patient-id";
            }

            bool anyKey = new[] { criteria.PatientId, criteria.PatientName, criteria.AccessionNumber, criteria.StudyInstanceUid, criteria.StudyDate, criteria.Modality }
                .Any(value => !string.IsNullOrWhiteSpace(value));
            return anyKey ? null : "missing-query-keys";
        }

        private static DicomCFindRequest BuildStudyQueryRequest(RemoteDicomStudyQueryCriteria criteria)
        {
            var model = criteria.QueryModel == PatientRootQueryModel
                ? DicomUID.PatientRootQueryRetrieveInformationModelFind
                : DicomUID.StudyRootQueryRetrieveInformationModelFind;
            var request = new DicomCFindRequest(model, DicomQueryRetrieveLevel.Study);
            var identifier = request.Dataset;
            identifier.AddOrUpdate(DicomTag.PatientID, NormalizeText(criteria.PatientId) ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.PatientName, NormalizeText(criteria.PatientName) ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.AccessionNumber, NormalizeText(criteria.AccessionNumber) ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.StudyInstanceUID, NormalizeText(criteria.StudyInstanceUid) ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.StudyDate, NormalizeText(criteria.StudyDate) ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.StudyTime, string.Empty);
            identifier.AddOrUpdate(DicomTag.StudyDescription, string.Empty);
            identifier.AddOrUpdate(DicomTag.ModalitiesInStudy, NormalizeText(criteria.Modality) ?? string.Empty);
            identifier.AddOrUpdate(DicomTag.NumberOfStudyRelatedSeries, string.Empty);
            identifier.AddOrUpdate(DicomTag.NumberOfStudyRelatedInstances, string.Empty);
            return request;
        }

        private static RemoteDicomStudyQueryResult BuildStudyQueryResultFromDataset(DicomDataset dataset)
        {
            string studyUid = Text(dataset, DicomTag.StudyInstanceUID);
            if (studyUid == null)
            {
                return null;
            }

            int Number(DicomTag tag) => int.TryParse(Text(dataset, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
            string modalities = dataset.Contains(DicomTag.ModalitiesInStudy)
                ? string.Join("\\", dataset.GetValues<string>(DicomTag.ModalitiesInStudy) ?? Array.Empty<string>())
                : null;
            return new RemoteDicomStudyQueryResult
            {
                StudyInstanceUid = studyUid,
                PatientId = Text(dataset, DicomTag.PatientID),
                PatientName = Text(dataset, DicomTag.PatientName),
                AccessionNumber = Text(dataset, DicomTag.AccessionNumber),
                StudyDate = Text(dataset, DicomTag.StudyDate),
                StudyTime = Text(dataset, DicomTag.StudyTime),
                StudyDescription = Text(dataset, DicomTag.StudyDescription),
                ModalitiesInStudy = string.IsNullOrWhiteSpace(modalities) ? null : modalities,
                NumberOfStudyRelatedSeries = Number(DicomTag.NumberOfStudyRelatedSeries),
                NumberOfStudyRelatedInstances = Number(DicomTag.NumberOfStudyRelatedInstances)
            };
        }

        private static IReadOnlyList<RemoteDicomStudyQueryResult> ApplyStudyQueryResultLimit(RemoteDicomStudyQueryCriteria criteria, IEnumerable<RemoteDicomStudyQueryResult> results)
        {
            int max = criteria?.MaxResults > 0 ? criteria.MaxResults : DefaultMaxStudyResults;
            return (results ?? Array.Empty<RemoteDicomStudyQueryResult>()).Take(max).ToList();
        }

        private static string BuildStudyQueryDiagnosticMessage(
            string stage,
            RemoteDicomStudyQueryCriteria criteria,
            DicomRemoteApplicationEntity source,
            string sourceResolutionDetail,
            string responseStatus = null,
            int? resultCount = null,
            string detail = null)
        {
            return "stage=" + stage + " source=" + DescribeSource(source) + " sourceAe=" + (criteria?.SourceAETitle ?? "(none)")
                + " queryModel=" + (criteria?.QueryModel ?? "(none)") + " studyDate=" + (criteria?.StudyDate ?? "(any)")
                + " modality=" + (criteria?.Modality ?? "(any)") + " resolution=" + (sourceResolutionDetail ?? "(none)")
                + " responseStatus=" + (responseStatus ?? "(none)") + " results=" + Count(resultCount) + " detail=" + (detail ?? "(none)");
        }

        private static RemoteDicomStudyQueryResponse CreateStudyQueryResponse(
            bool attempted,
            bool succeeded,
            string failureDetail,
            string responseStatus,
            string sourceResolutionDetail,
            string queryModel,
            int pendingResponseCount,
            IReadOnlyList<RemoteDicomStudyQueryResult> results)
        {
            return new RemoteDicomStudyQueryResponse
            {
                Attempted = attempted,
                Succeeded = succeeded,
                FailureDetail = failureDetail,
                ResponseStatus = responseStatus,
                SourceResolutionDetail = sourceResolutionDetail,
                QueryModel = queryModel,
                PendingResponseCount = pendingResponseCount,
                Results = results ?? Array.Empty<RemoteDicomStudyQueryResult>(),
                DiagnosticMessage = "attempted=" + attempted + " succeeded=" + succeeded + " results=" + (results?.Count ?? 0) + " failure=" + (failureDetail ?? "(none)")
            };
        }

        /// <summary>Writes the study query's request and answer to an audit folder (never changes the answer).</summary>
        private static async Task<RemoteDicomStudyQueryResponse> AttachStudyQueryAuditAsync(RemoteDicomStudyQueryCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomStudyQueryResponse response)
        {
            foreach (var result in response?.Results ?? Array.Empty<RemoteDicomStudyQueryResult>())
            {
                result.SourceAETitle = result.SourceAETitle ?? source?.AETitle ?? criteria?.SourceAETitle;
            }

            try
            {
                response.AuditCapture = await WriteRemoteScuAuditAsync("study-query", criteria?.AuditSource, criteria, source, response);
                response.AuditCapture.ItemCount = response.Results?.Count ?? 0;
                response.AuditCapture.AuthoritativeZeroRowSuccess = response.Succeeded && response.AuditCapture.ItemCount == 0;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", "stage=study-query-audit-failed", ex);
            }

            return response;
        }

        // ---- patient level ----

        private static string ValidatePatientQueryCriteria(RemoteDicomPatientQueryCriteria criteria)
        {
            return string.IsNullOrWhiteSpace(criteria.PatientId) && string.IsNullOrWhiteSpace(criteria.PatientName) && string.IsNullOrWhiteSpace(criteria.PatientBirthDate)
                ? "missing-query-keys"
                : null;
        }

        private static DicomCFindRequest BuildPatientQueryRequest(RemoteDicomPatientQueryCriteria criteria)
        {
            var request = new DicomCFindRequest(DicomUID.PatientRootQueryRetrieveInformationModelFind, DicomQueryRetrieveLevel.Patient);
            request.Dataset.AddOrUpdate(DicomTag.PatientID, NormalizeText(criteria.PatientId) ?? string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.PatientName, NormalizeText(criteria.PatientName) ?? string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.PatientBirthDate, NormalizeText(criteria.PatientBirthDate) ?? string.Empty);
            request.Dataset.AddOrUpdate(DicomTag.PatientSex, string.Empty);
            return request;
        }

        private static RemoteDicomPatientQueryResult BuildPatientQueryResultFromDataset(DicomDataset dataset)
        {
            string patientId = Text(dataset, DicomTag.PatientID);
            string patientName = Text(dataset, DicomTag.PatientName);
            if (patientId == null && patientName == null)
            {
                return null;
            }

            return new RemoteDicomPatientQueryResult
            {
                PatientId = patientId,
                PatientName = patientName,
                PatientBirthDate = Text(dataset, DicomTag.PatientBirthDate),
                PatientSex = Text(dataset, DicomTag.PatientSex)
            };
        }

        private static IReadOnlyList<RemoteDicomPatientQueryResult> ApplyPatientQueryResultLimit(RemoteDicomPatientQueryCriteria criteria, IEnumerable<RemoteDicomPatientQueryResult> results)
        {
            int max = criteria?.MaxResults > 0 ? criteria.MaxResults : DefaultMaxStudyResults;
            return (results ?? Array.Empty<RemoteDicomPatientQueryResult>()).Take(max).ToList();
        }

        private static string BuildPatientQueryDiagnosticMessage(
            string stage,
            RemoteDicomPatientQueryCriteria criteria,
            DicomRemoteApplicationEntity source,
            string sourceResolutionDetail,
            string responseStatus = null,
            int? resultCount = null,
            string detail = null)
        {
            return "stage=" + stage + " source=" + DescribeSource(source) + " sourceAe=" + (criteria?.SourceAETitle ?? "(none)")
                + " resolution=" + (sourceResolutionDetail ?? "(none)") + " responseStatus=" + (responseStatus ?? "(none)")
                + " results=" + Count(resultCount) + " detail=" + (detail ?? "(none)");
        }

        private static RemoteDicomPatientQueryResponse CreatePatientQueryResponse(
            bool attempted,
            bool succeeded,
            string failureDetail,
            string responseStatus,
            string sourceResolutionDetail,
            int pendingResponseCount,
            IReadOnlyList<RemoteDicomPatientQueryResult> results)
        {
            return new RemoteDicomPatientQueryResponse
            {
                Attempted = attempted,
                Succeeded = succeeded,
                FailureDetail = failureDetail,
                ResponseStatus = responseStatus,
                SourceResolutionDetail = sourceResolutionDetail,
                PendingResponseCount = pendingResponseCount,
                Results = results ?? Array.Empty<RemoteDicomPatientQueryResult>(),
                DiagnosticMessage = "attempted=" + attempted + " succeeded=" + succeeded + " results=" + (results?.Count ?? 0) + " failure=" + (failureDetail ?? "(none)")
            };
        }

        private static async Task<RemoteDicomPatientQueryResponse> AttachPatientQueryAuditAsync(RemoteDicomPatientQueryCriteria criteria, DicomRemoteApplicationEntity source, RemoteDicomPatientQueryResponse response)
        {
            try
            {
                response.AuditCapture = await WriteRemoteScuAuditAsync("patient-query", criteria?.AuditSource, criteria, source, response);
                response.AuditCapture.ItemCount = response.Results?.Count ?? 0;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu", "stage=patient-query-audit-failed", ex);
            }

            return response;
        }
    }
}
