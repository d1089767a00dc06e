/*
 * Creates the storage folders that remote DICOM operations use and writes the audit files of one
 * verification attempt. The diagnostics, DICOM store and temp folders are opened on first use and
 * kept in static fields on App, so later calls reuse them without touching storage. Each audit run
 * or retrieve staging run gets its own timestamped subfolder. WriteVerificationAuditArtifactsAsync
 * creates a "verify" audit folder and writes the request, response, registry, support log and
 * summary files in that order. The summary records the paths of the earlier files, so it must come
 * last, and the folder and all five files are then passed to CreateAuditCaptureResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Authentication;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using AlbeRo.Entities;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// Builds a fresh folder under diagnostics/remote-scu-audits named
        /// "&lt;kind&gt;-yyyyMMdd-HHmmss" in local time, for example "verify-yyyyMMdd-HHmmss" for a
        /// verification. If NormalizeText returns null for the kind, the prefix "remote-scu" is
        /// used instead. The root folder is opened with OpenIfExists, so every run shares it. The
        /// run folder uses GenerateUniqueName, so two audits started in the same second get
        /// separate folders rather than one overwriting the other.
        /// </summary>
        private static async Task<StorageFolder> CreateRemoteScuAuditFolderAsync(string operationKind)
        {
            StorageFolder tDiagnosticsFolder = await EnsureDiagnosticsFolderAsync() ;
            StorageFolder tAuditRootFolder = await tDiagnosticsFolder.CreateFolderAsync("remote-scu-audits", CreationCollisionOption.OpenIfExists) ;
            return await tAuditRootFolder.CreateFolderAsync($"{NormalizeText(operationKind) ?? "remote-scu"}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}", CreationCollisionOption.GenerateUniqueName) ;
        }

        /// <summary>
        /// Returns the cached diagnostics folder when App already holds one. Otherwise it opens or
        /// creates App.aAppDataRootPath combined with App.aDiagnosticsPath under the app's local
        /// folder and caches the result. OpenIfExists keeps this call harmless when the folder
        /// already exists on disk but the cache is empty, for example after a restart.
        /// </summary>
        private static async Task<StorageFolder> EnsureDiagnosticsFolderAsync()
        {
            if (App.aDiagnosticsFolder is not null)
                return App.aDiagnosticsFolder ;

            App.aDiagnosticsFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(Path.Combine(App.aAppDataRootPath, App.aDiagnosticsPath), CreationCollisionOption.OpenIfExists) ;
            return App.aDiagnosticsFolder ;
        }

        /// <summary>
        /// Resolves the DICOM store temp folder in two cached steps. The parent store folder comes
        /// from App.aDicomStoreFolder, or is opened under the local folder and cached there when
        /// that field is null. The temp subfolder App.aDicomStoreTempPath is then opened inside it
        /// and cached as well, so later calls skip both storage lookups.
        /// </summary>
        private static async Task<StorageFolder> EnsureDicomStoreTempFolderAsync()
        {
            if (App.aDicomStoreTempFolder is not null)
                return App.aDicomStoreTempFolder ;

            StorageFolder tDicomStoreFolder = App.aDicomStoreFolder ;
            if (tDicomStoreFolder is null)
            {
                // Fills App.aDicomStoreFolder here too, so other code that reads that field sees
                // the same folder instead of opening it again.
                tDicomStoreFolder = await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFolderAsync(Path.Combine(App.aAppDataRootPath, App.aDicomStorePath), CreationCollisionOption.OpenIfExists) ;
                App.aDicomStoreFolder = tDicomStoreFolder ;
            }

            App.aDicomStoreTempFolder = await tDicomStoreFolder.CreateFolderAsync(App.aDicomStoreTempPath, CreationCollisionOption.OpenIfExists) ;
            return App.aDicomStoreTempFolder ;
        }

        /// <summary>
        /// Creates a per-retrieve staging folder inside the DICOM store temp folder, named
        /// "remote-get-&lt;UTC yyyyMMddHHmmss&gt;-&lt;token&gt;". The token comes from the source
        /// AE title passed through SanitizePathToken. A null source passes a null title to
        /// SanitizePathToken. The stamp is in UTC, whereas audit folders use local time.
        /// GenerateUniqueName separates two retrieves from the same source within one second.
        /// </summary>
        private static async Task<StorageFolder> CreateRemoteGetStagingFolderAsync(DicomRemoteApplicationEntity source)
        {
            StorageFolder tTempFolder = await EnsureDicomStoreTempFolderAsync() ;
            string tFolderName = $"remote-get-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{SanitizePathToken(source?.AETitle)}" ;
            return await tTempFolder.CreateFolderAsync(tFolderName, CreationCollisionOption.GenerateUniqueName) ;
        }

        /// <summary>
        /// Writes the full audit record of one verification into a new "verify" folder. criteria
        /// may be null, because every read of it uses ?. and falls back to "unspecified" for the
        /// audit source. response is read directly, so a null response throws on its first property
        /// read. By then the audit folder and request.json already exist.
        /// </summary>
        internal static async Task<RemoteDicomAuditCaptureResult> WriteVerificationAuditArtifactsAsync(RemoteDicomVerificationCriteria criteria,
                                                                                                        RemoteDicomVerificationResponse response)
        {
            // Creates the folder first, because every following write targets it and the summary
            // records its path.
            StorageFolder tArtifactFolder = await CreateRemoteScuAuditFolderAsync("verify") ;
            // request.json holds what was asked: the capture time in round-trip "o" format, the
            // audit source, the local AE title fetched asynchronously, and a description of the
            // remote entity. Each file calls DateTimeOffset.Now on its own, so the capturedAtLocal
            // values of the files can differ slightly.
            StorageFile tRequestArtifactFile = await WriteAuditJsonFileAsync(tArtifactFolder,
                                                                             "request.json",
                                                                             new Dictionary<string, object>
                                                                             {
                                                                                 ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                                                                                 ["operationKind"] = "verify",
                                                                                 ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                                                                                 ["localAETitle"] = await GetLocalAETitleAsync(),
                                                                                 ["source"] = BuildRemoteApplicationEntityArtifact(criteria?.Source)
                                                                             }) ;

            RemoteDicomVerificationResponse tResponse = response ;
            // response.json copies every association and capability flag from the response. Text
            // fields go through NormalizeText. The four collections fall back to empty arrays when
            // null, so the file holds an empty list rather than a null value for them.
            StorageFile tResponseArtifactFile = await WriteAuditJsonFileAsync(tArtifactFolder,
                                                                              "response.json",
                                                                              new Dictionary<string, object>
                                                                              {
                                                                                  ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                                                                                  ["attempted"] = tResponse.Attempted,
                                                                                  ["succeeded"] = tResponse.Succeeded,
                                                                                  ["failureDetail"] = NormalizeText(tResponse.FailureDetail),
                                                                                  ["responseStatus"] = NormalizeText(tResponse.ResponseStatus),
                                                                                  ["diagnosticMessage"] = NormalizeText(tResponse.DiagnosticMessage),
                                                                                  ["associationAccepted"] = tResponse.AssociationAccepted,
                                                                                  ["associationRejected"] = tResponse.AssociationRejected,
                                                                                  ["associationRejectionDetail"] = NormalizeText(tResponse.AssociationRejectionDetail),
                                                                                  ["verificationPresentationContextAccepted"] = tResponse.VerificationPresentationContextAccepted,
                                                                                  ["verificationSucceeded"] = tResponse.VerificationSucceeded,
                                                                                  ["queryCapabilityAccepted"] = tResponse.QueryCapabilityAccepted,
                                                                                  ["retrieveCapabilityAccepted"] = tResponse.RetrieveCapabilityAccepted,
                                                                                  ["studyRootCFindAccepted"] = tResponse.StudyRootCFindAccepted,
                                                                                  ["studyRootCGetAccepted"] = tResponse.StudyRootCGetAccepted,
                                                                                  ["studyRootCMoveAccepted"] = tResponse.StudyRootCMoveAccepted,
                                                                                  ["patientRootCFindAccepted"] = tResponse.PatientRootCFindAccepted,
                                                                                  ["patientRootCGetAccepted"] = tResponse.PatientRootCGetAccepted,
                                                                                  ["patientRootCMoveAccepted"] = tResponse.PatientRootCMoveAccepted,
                                                                                  ["modalityWorklistCFindAccepted"] = tResponse.ModalityWorklistCFindAccepted,
                                                                                  ["studyRootQueryModelAccepted"] = tResponse.StudyRootQueryModelAccepted,
                                                                                  ["patientRootQueryModelAccepted"] = tResponse.PatientRootQueryModelAccepted,
                                                                                  ["modalityWorklistQueryModelAccepted"] = tResponse.ModalityWorklistQueryModelAccepted,
                                                                                  ["acceptedStoragePresentationContextCount"] = tResponse.AcceptedStoragePresentationContextCount,
                                                                                  ["observedServices"] = tResponse.ObservedServices ?? Array.Empty<string>(),
                                                                                  ["observedQueryModels"] = tResponse.ObservedQueryModels ?? Array.Empty<string>(),
                                                                                  ["observedCapabilities"] = tResponse.ObservedCapabilities ?? Array.Empty<string>(),
                                                                                  ["presentationContexts"] = tResponse.PresentationContexts ?? Array.Empty<RemoteDicomPresentationContextObservation>()
                                                                              }) ;

            // Saves a snapshot of the remote source registry next to the results, so the
            // configured sources at audit time can be compared with what was observed.
            StorageFile tRegistryArtifactFile = await WriteAuditJsonFileAsync(tArtifactFolder,
                                                                              "remote-source-registry.json",
                                                                              BuildRemoteSourceRegistryArtifact()) ;
            // The support log text is fully built before the write starts and is saved as a
            // markdown file alongside the JSON files.
            StorageFile tSupportLogArtifactFile = await WriteAuditTextFileAsync(tArtifactFolder,
                                                                                "support-log.md",
                                                                                await BuildSupportLogArtifactTextAsync()) ;
            // summary.json repeats the request and response fields except localAETitle and the
            // presentation contexts. It adds the path of the folder and of each earlier file,
            // which is why it is written after them. Its own path is not in it and reaches the
            // caller only through the result below.
            StorageFile tSummaryArtifactFile = await WriteAuditJsonFileAsync(tArtifactFolder,
                                                                             "summary.json",
                                                                             new Dictionary<string, object>
                                                                             {
                                                                                 ["capturedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                                                                                 ["operationKind"] = "verify",
                                                                                 ["auditSource"] = NormalizeText(criteria?.AuditSource) ?? "unspecified",
                                                                                 ["source"] = BuildRemoteApplicationEntityArtifact(criteria?.Source),
                                                                                 ["attempted"] = tResponse.Attempted,
                                                                                 ["succeeded"] = tResponse.Succeeded,
                                                                                 ["failureDetail"] = NormalizeText(tResponse.FailureDetail),
                                                                                 ["responseStatus"] = NormalizeText(tResponse.ResponseStatus),
                                                                                 ["diagnosticMessage"] = NormalizeText(tResponse.DiagnosticMessage),
                                                                                 ["associationAccepted"] = tResponse.AssociationAccepted,
                                                                                 ["associationRejected"] = tResponse.AssociationRejected,
                                                                                 ["associationRejectionDetail"] = NormalizeText(tResponse.AssociationRejectionDetail),
                                                                                 ["verificationPresentationContextAccepted"] = tResponse.VerificationPresentationContextAccepted,
                                                                                 ["verificationSucceeded"] = tResponse.VerificationSucceeded,
                                                                                 ["queryCapabilityAccepted"] = tResponse.QueryCapabilityAccepted,
                                                                                 ["retrieveCapabilityAccepted"] = tResponse.RetrieveCapabilityAccepted,
                                                                                 ["studyRootCFindAccepted"] = tResponse.StudyRootCFindAccepted,
                                                                                 ["studyRootCGetAccepted"] = tResponse.StudyRootCGetAccepted,
                                                                                 ["studyRootCMoveAccepted"] = tResponse.StudyRootCMoveAccepted,
                                                                                 ["patientRootCFindAccepted"] = tResponse.PatientRootCFindAccepted,
                                                                                 ["patientRootCGetAccepted"] = tResponse.PatientRootCGetAccepted,
                                                                                 ["patientRootCMoveAccepted"] = tResponse.PatientRootCMoveAccepted,
                                                                                 ["modalityWorklistCFindAccepted"] = tResponse.ModalityWorklistCFindAccepted,
                                                                                 ["studyRootQueryModelAccepted"] = tResponse.StudyRootQueryModelAccepted,
                                                                                 ["patientRootQueryModelAccepted"] = tResponse.PatientRootQueryModelAccepted,
                                                                                 ["modalityWorklistQueryModelAccepted"] = tResponse.ModalityWorklistQueryModelAccepted,
                                                                                 ["acceptedStoragePresentationContextCount"] = tResponse.AcceptedStoragePresentationContextCount,
                                                                                 ["observedServices"] = tResponse.ObservedServices ?? Array.Empty<string>(),
                                                                                 ["observedQueryModels"] = tResponse.ObservedQueryModels ?? Array.Empty<string>(),
                                                                                 ["observedCapabilities"] = tResponse.ObservedCapabilities ?? Array.Empty<string>(),
                                                                                 ["artifactFolderPath"] = tArtifactFolder.Path,
                                                                                 ["requestArtifactPath"] = tRequestArtifactFile.Path,
                                                                                 ["responseArtifactPath"] = tResponseArtifactFile.Path,
                                                                                 ["registryArtifactPath"] = tRegistryArtifactFile.Path,
                                                                                 ["supportLogArtifactPath"] = tSupportLogArtifactFile.Path
                                                                             }) ;

            // Bundles the operation kind, the folder and all five files into the result handed
            // back to the caller.
            return CreateAuditCaptureResult("verify",
                                            tArtifactFolder,
                                            tRequestArtifactFile,
                                            tResponseArtifactFile,
                                            tSummaryArtifactFile,
                                            tRegistryArtifactFile,
                                            tSupportLogArtifactFile) ;
        }

    }
}
