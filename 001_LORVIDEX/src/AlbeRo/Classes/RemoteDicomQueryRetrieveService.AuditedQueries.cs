/*
 * Writes a per-operation audit folder for remote DICOM patient queries, modality worklist queries
 * and study retrieves, using criteria and a response that the caller has already produced. Each
 * public method follows the same fixed sequence: create a folder, then write request.json,
 * response.json, remote-source-registry.json, support-log.md and finally summary.json, and return
 * a capture result built from the folder and those five files. The summary is written last because
 * it records the paths of the other four files. A file-layout change made in one method usually
 * has to be repeated in the other two to keep the artifacts comparable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// No query is sent here: the caller passes in the criteria, the resolved source and the
        /// response it already obtained, and this method only serializes them. `criteria` may be
        /// null, because every read of it goes through `?.`. `response` is dereferenced directly,
        /// so a null response throws before any file after the folder is written. An exception from
        /// any awaited write propagates and leaves a partly filled folder.
        /// </summary>
        public static async Task<RemoteDicomAuditCaptureResult> QueryPatientsAndStoreAuditArtifactsAsync(
            RemoteDicomPatientQueryCriteria criteria,
            DicomRemoteApplicationEntity source,
            RemoteDicomPatientQueryResponse response)
        {
            // The same operation-kind string is passed here and later to CreateAuditCaptureResult,
            // so the folder and the returned result carry matching labels.
            StorageFolder artifactFolder = await CreateRemoteScuAuditFolderAsync("patient-query");
            // Each artifact stamps its own `DateTimeOffset.Now` in round-trip ("o") format, so the
            // request, response and summary times differ slightly and show the capture order.
            // `auditSource` falls back to "unspecified" whenever NormalizeText yields null.
            // `maxResults` is recorded as 0 when criteria is null. The local AE title is awaited
            // while the dictionary is built and is stored only in this file.
            StorageFile requestFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "request.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["operationKind"] = "patient-query",
                    ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                    ["localAETitle"] = await GetLocalAETitleAsync(),
                    ["requestedSourceAeTitle"] = NormalizeText(criteria?.SourceAETitle),
                    ["resolvedSource"] = BuildRemoteApplicationEntityArtifact(source),
                    ["queryModel"] = "patient-root",
                    ["filters"] = new Dictionary<string, object>
                    {
                        ["patientId"] = NormalizeText(criteria?.PatientId),
                        ["patientName"] = NormalizeText(criteria?.PatientName),
                        ["patientBirthDate"] = NormalizeText(criteria?.PatientBirthDate),
                        ["maxResults"] = criteria?.MaxResults ?? 0
                    }
                });

            // Null `Results` are written as an empty array with `resultCount` 0, so readers of the
            // JSON always find a list. Here `queryModel` comes from the response itself, while the
            // request file records the fixed "patient-root" that was asked for.
            StorageFile responseFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "response.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["attempted"] = response.Attempted,
                    ["succeeded"] = response.Succeeded,
                    ["failureDetail"] = NormalizeText(response.FailureDetail),
                    ["responseStatus"] = NormalizeText(response.ResponseStatus),
                    ["sourceResolutionDetail"] = NormalizeText(response.SourceResolutionDetail),
                    ["diagnosticMessage"] = NormalizeText(response.DiagnosticMessage),
                    ["pendingResponseCount"] = response.PendingResponseCount,
                    ["resultCount"] = response.Results?.Count ?? 0,
                    ["queryModel"] = response.QueryModel,
                    ["results"] = response.Results ?? Array.Empty<RemoteDicomPatientQueryResult>()
                });

            // BuildRemoteSourceRegistryArtifact takes no arguments, so this file is a snapshot of
            // the shared registry state at capture time. It is not tied to this request, and all
            // three operations write it the same way.
            StorageFile registryFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "remote-source-registry.json",
                BuildRemoteSourceRegistryArtifact());

            // The support-log text is fully built and awaited before the write starts, because it
            // is an argument to WriteAuditTextFileAsync. This is the only Markdown artifact; the
            // other four are JSON.
            StorageFile supportLogFile = await WriteAuditTextFileAsync(
                artifactFolder,
                "support-log.md",
                await BuildSupportLogArtifactTextAsync());

            // The summary repeats the outcome fields from the response file so a single file
            // answers what was asked and what happened. It also links to the four earlier
            // artifacts through their `Path` values, which exist only because those writes have
            // already completed.
            StorageFile summaryFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "summary.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["operationKind"] = "patient-query",
                    ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                    ["requestedSourceAeTitle"] = NormalizeText(criteria?.SourceAETitle),
                    ["resolvedSource"] = BuildRemoteApplicationEntityArtifact(source),
                    ["attempted"] = response.Attempted,
                    ["succeeded"] = response.Succeeded,
                    ["failureDetail"] = NormalizeText(response.FailureDetail),
                    ["responseStatus"] = NormalizeText(response.ResponseStatus),
                    ["sourceResolutionDetail"] = NormalizeText(response.SourceResolutionDetail),
                    ["diagnosticMessage"] = NormalizeText(response.DiagnosticMessage),
                    ["pendingResponseCount"] = response.PendingResponseCount,
                    ["resultCount"] = response.Results?.Count ?? 0,
                    ["queryModel"] = response.QueryModel,
                    ["artifactFolderPath"] = artifactFolder.Path,
                    ["requestArtifactPath"] = requestFile.Path,
                    ["responseArtifactPath"] = responseFile.Path,
                    ["registryArtifactPath"] = registryFile.Path,
                    ["supportLogArtifactPath"] = supportLogFile.Path
                });

            // The files are passed in the order request, response, summary, registry, support log.
            // That order differs from the order in which they were written, so check the parameter
            // order of CreateAuditCaptureResult before you reorder anything.
            return CreateAuditCaptureResult(
                "patient-query",
                artifactFolder,
                requestFile,
                responseFile,
                summaryFile,
                registryFile,
                supportLogFile);
        }

        /// <summary>
        /// Mirrors the patient-query method for a modality worklist query and carries the same
        /// preconditions: `criteria` may be null and `response` must not be.
        /// </summary>
        public static async Task<RemoteDicomAuditCaptureResult> QueryMwlAndStoreAuditArtifactsAsync(
            RemoteDicomMwlQueryCriteria criteria,
            DicomRemoteApplicationEntity source,
            RemoteDicomMwlQueryResponse response)
        {
            // Folder label "mwl-query" matches the kind later passed to CreateAuditCaptureResult.
            StorageFolder artifactFolder = await CreateRemoteScuAuditFolderAsync("mwl-query");
            // Every worklist filter is passed through NormalizeText individually, so a null
            // criteria object gives a complete filter map of null values with `maxResults` 0. It
            // does not omit the keys.
            StorageFile requestFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "request.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["operationKind"] = "mwl-query",
                    ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                    ["localAETitle"] = await GetLocalAETitleAsync(),
                    ["requestedSourceAeTitle"] = NormalizeText(criteria?.SourceAETitle),
                    ["resolvedSource"] = BuildRemoteApplicationEntityArtifact(source),
                    ["queryModel"] = "modality-worklist",
                    ["filters"] = new Dictionary<string, object>
                    {
                        ["patientId"] = NormalizeText(criteria?.PatientId),
                        ["patientName"] = NormalizeText(criteria?.PatientName),
                        ["patientBirthDate"] = NormalizeText(criteria?.PatientBirthDate),
                        ["accessionNumber"] = NormalizeText(criteria?.AccessionNumber),
                        ["requestedProcedureId"] = NormalizeText(criteria?.RequestedProcedureId),
                        ["requestedProcedureDescription"] = NormalizeText(criteria?.RequestedProcedureDescription),
                        ["scheduledProcedureStepId"] = NormalizeText(criteria?.ScheduledProcedureStepId),
                        ["scheduledProcedureStepDescription"] = NormalizeText(criteria?.ScheduledProcedureStepDescription),
                        ["scheduledStartDate"] = NormalizeText(criteria?.ScheduledStartDate),
                        ["scheduledStartTime"] = NormalizeText(criteria?.ScheduledStartTime),
                        ["modality"] = NormalizeText(criteria?.Modality),
                        ["scheduledStationAETitle"] = NormalizeText(criteria?.ScheduledStationAETitle),
                        ["scheduledStationName"] = NormalizeText(criteria?.ScheduledStationName),
                        ["maxResults"] = criteria?.MaxResults ?? 0
                    }
                });

            // Unlike the patient-query response file, this one has no `queryModel` key. Null
            // `Results` again become an empty typed array with `resultCount` 0.
            StorageFile responseFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "response.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["attempted"] = response.Attempted,
                    ["succeeded"] = response.Succeeded,
                    ["failureDetail"] = NormalizeText(response.FailureDetail),
                    ["responseStatus"] = NormalizeText(response.ResponseStatus),
                    ["sourceResolutionDetail"] = NormalizeText(response.SourceResolutionDetail),
                    ["diagnosticMessage"] = NormalizeText(response.DiagnosticMessage),
                    ["pendingResponseCount"] = response.PendingResponseCount,
                    ["resultCount"] = response.Results?.Count ?? 0,
                    ["results"] = response.Results ?? Array.Empty<RemoteDicomMwlQueryResult>()
                });

            // The same registry snapshot is written as in the other two operations.
            StorageFile registryFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "remote-source-registry.json",
                BuildRemoteSourceRegistryArtifact());

            // Support-log text is produced before the write begins, as in the patient-query path.
            StorageFile supportLogFile = await WriteAuditTextFileAsync(
                artifactFolder,
                "support-log.md",
                await BuildSupportLogArtifactTextAsync());

            // `queryModel` is the fixed string "modality-worklist" here, not a value read from the
            // response. The path fields require the four earlier writes to have finished.
            StorageFile summaryFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "summary.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["operationKind"] = "mwl-query",
                    ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                    ["requestedSourceAeTitle"] = NormalizeText(criteria?.SourceAETitle),
                    ["resolvedSource"] = BuildRemoteApplicationEntityArtifact(source),
                    ["attempted"] = response.Attempted,
                    ["succeeded"] = response.Succeeded,
                    ["failureDetail"] = NormalizeText(response.FailureDetail),
                    ["responseStatus"] = NormalizeText(response.ResponseStatus),
                    ["sourceResolutionDetail"] = NormalizeText(response.SourceResolutionDetail),
                    ["diagnosticMessage"] = NormalizeText(response.DiagnosticMessage),
                    ["pendingResponseCount"] = response.PendingResponseCount,
                    ["resultCount"] = response.Results?.Count ?? 0,
                    ["queryModel"] = "modality-worklist",
                    ["artifactFolderPath"] = artifactFolder.Path,
                    ["requestArtifactPath"] = requestFile.Path,
                    ["responseArtifactPath"] = responseFile.Path,
                    ["registryArtifactPath"] = registryFile.Path,
                    ["supportLogArtifactPath"] = supportLogFile.Path
                });

            // Operation kind "mwl-query" is paired with the folder created above, and the files
            // are passed in the same parameter order as the patient-query result.
            return CreateAuditCaptureResult(
                "mwl-query",
                artifactFolder,
                requestFile,
                responseFile,
                summaryFile,
                registryFile,
                supportLogFile);
        }

        /// <summary>
        /// Records a study retrieve that the caller has already carried out. Instead of a result
        /// list, the response side holds counts and the imported study. `criteria` may be null, but
        /// `response` must not be.
        /// </summary>
        public static async Task<RemoteDicomAuditCaptureResult> RetrieveWithAuditArtifactsAsync(
            RemoteDicomRetrieveCriteria criteria,
            DicomRemoteApplicationEntity source,
            RemoteDicomRetrieveResult response)
        {
            // Folder label "retrieve" is reused for the returned capture result.
            StorageFolder artifactFolder = await CreateRemoteScuAuditFolderAsync("retrieve");
            // With a null criteria object, `maxInstances` becomes 0 and
            // `acceptedPresentationContextIndexes` becomes an empty int array, so the JSON holds a
            // number and a list in place of nulls. The study UID is normalized like the text
            // filters of the query operations.
            StorageFile requestFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "request.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["operationKind"] = "retrieve",
                    ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                    ["localAETitle"] = await GetLocalAETitleAsync(),
                    ["requestedSourceAeTitle"] = NormalizeText(criteria?.SourceAETitle),
                    ["resolvedSource"] = BuildRemoteApplicationEntityArtifact(source),
                    ["studyInstanceUid"] = NormalizeText(criteria?.StudyInstanceUid),
                    ["maxInstances"] = criteria?.MaxInstances ?? 0,
                    ["acceptedPresentationContextIndexes"] = criteria?.AcceptedPresentationContextIndexes ?? Array.Empty<int>()
                });

            // `retrievedInstanceCount` and `pendingResponseCount` are copied as the response
            // reports them. The imported study is handed to BuildImportedStudyArtifact even when
            // it is null, and no null check is made here first.
            StorageFile responseFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "response.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["attempted"] = response.Attempted,
                    ["succeeded"] = response.Succeeded,
                    ["failureDetail"] = NormalizeText(response.FailureDetail),
                    ["responseStatus"] = NormalizeText(response.ResponseStatus),
                    ["sourceResolutionDetail"] = NormalizeText(response.SourceResolutionDetail),
                    ["diagnosticMessage"] = NormalizeText(response.DiagnosticMessage),
                    ["retrievedInstanceCount"] = response.RetrievedInstanceCount,
                    ["pendingResponseCount"] = response.PendingResponseCount,
                    ["importedStudy"] = BuildImportedStudyArtifact(response.ImportedStudy)
                });

            // The same shared registry snapshot is written here as in the query operations.
            StorageFile registryFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "remote-source-registry.json",
                BuildRemoteSourceRegistryArtifact());

            // Support-log text is built and awaited before the file is created.
            StorageFile supportLogFile = await WriteAuditTextFileAsync(
                artifactFolder,
                "support-log.md",
                await BuildSupportLogArtifactTextAsync());

            // The requested `studyInstanceUid` from the criteria sits beside
            // `importedStudyInstanceUid` from the response, so the two can be compared in one
            // file. `importedInstanceCount` is 0 when the imported study or its path list is null.
            // For example, three instance paths give 3.
            StorageFile summaryFile = await WriteAuditJsonFileAsync(
                artifactFolder,
                "summary.json",
                new Dictionary<string, object>
                {
                    ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                    ["operationKind"] = "retrieve",
                    ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                    ["requestedSourceAeTitle"] = NormalizeText(criteria?.SourceAETitle),
                    ["resolvedSource"] = BuildRemoteApplicationEntityArtifact(source),
                    ["attempted"] = response.Attempted,
                    ["succeeded"] = response.Succeeded,
                    ["failureDetail"] = NormalizeText(response.FailureDetail),
                    ["responseStatus"] = NormalizeText(response.ResponseStatus),
                    ["sourceResolutionDetail"] = NormalizeText(response.SourceResolutionDetail),
                    ["diagnosticMessage"] = NormalizeText(response.DiagnosticMessage),
                    ["retrievedInstanceCount"] = response.RetrievedInstanceCount,
                    ["pendingResponseCount"] = response.PendingResponseCount,
                    ["studyInstanceUid"] = NormalizeText(criteria?.StudyInstanceUid),
                    ["artifactFolderPath"] = artifactFolder.Path,
                    ["requestArtifactPath"] = requestFile.Path,
                    ["responseArtifactPath"] = responseFile.Path,
                    ["registryArtifactPath"] = registryFile.Path,
                    ["supportLogArtifactPath"] = supportLogFile.Path,
                    ["importedStudyInstanceUid"] = NormalizeText(response.ImportedStudy?.StudyInstanceUid),
                    ["importedInstanceCount"] = response.ImportedStudy?.InstancePaths?.Count ?? 0
                });

            // The result is assembled from the same five files and folder in the shared parameter
            // order, with "retrieve" as the kind.
            return CreateAuditCaptureResult(
                "retrieve",
                artifactFolder,
                requestFile,
                responseFile,
                summaryFile,
                registryFile,
                supportLogFile);
        }
    }
}
