using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Search;
using LORVIDEX;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Media.Capture;
using Windows.Storage.FileProperties;
using Windows.Media.MediaProperties;
using System.Runtime.InteropServices.WindowsRuntime;
using System.IO.Compression;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.PrintTicket;
using LORVIDEX.Core.Patients;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Handles one working-folder file that may be a SOLOS lensmeter export.
        /// An XML is kept for its PDF or set aside after a grace period; a PDF is
        /// paired with its XML and a patient, then committed.
        /// Returns true when it fully handled the file: the caller must not
        /// also treat it as a shutter candidate. False: not a SOLOS file;
        /// fall through to the normal flow (nothing counted).
        /// </summary>
        private static async Task<bool> TryProcessSolosLensmeterFileAsync(
            StorageFile? workingFile,
            string fileType,
            string fileName,
            WatchPassObservation? passObservation)
        {
            var context = new Dictionary<string, string> { { "file", workingFile.Name } };
            if (LORVIDEX.Core.Ingest.SolosLensmeterExport.IsXml(fileType))
            {
                RememberSolosFolderTag(fileName);

                // A PDF of this name is still in the working folder: keep the
                // XML for it.
                IStorageItem? duplicateAggregate = null;
                try { duplicateAggregate = await aWorkingFolder.TryGetItemAsync($"{fileName}.pdf"); }
                catch { }
                if (duplicateAggregate != null)
                {
                    NoteWorkingFileKept(workingFile, null);
                    return true;
                }

                // Abandon-age anchor: the XML's own modified date.
                var xmlModified = DateTimeOffset.MinValue;
                try { xmlModified = (await workingFile.GetBasicPropertiesAsync()).DateModified; }
                catch { }
                if (xmlModified != DateTimeOffset.MinValue &&
                    (DateTimeOffset.UtcNow - xmlModified.ToUniversalTime()) < SolosXmlWithoutPdfGrace)
                {
                    NoteWorkingFileKept(workingFile, xmlModified.ToUniversalTime() + SolosXmlWithoutPdfGrace);
                    return true;
                }

                // No PDF after the grace period: set the XML aside as an
                // error-named file rather than deleting it.
                context["outcome"] = "xml-without-pdf";
                App.LogTelemetry("SolosExportSetAside", messageData: context);
                try
                {
                    await workingFile.RenameAsync("UNSUP_" + workingFile.Name + ".err", NameCollisionOption.ReplaceExisting);
                }
                catch (Exception ex)
                {
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                        $"SOLOS XML without a PDF could not be set aside: {workingFile.Name}");
                }
                return true;
            }

            if (!LORVIDEX.Core.Ingest.SolosLensmeterExport.IsPdf(fileType)) return false;

            var pdfName = LORVIDEX.Core.Ingest.SolosLensmeterExport.ParseFileName(fileName);
            LORVIDEX.Core.Ingest.SolosExportIdentity xmlIdentity = null;
            var xmlFile = await FindSolosXmlForPdfAsync(fileName).ConfigureAwait(false);
            // No sibling in hand. If one was remembered earlier this session,
            // wait a short while for it before committing a name-less image.
            if (xmlFile == null && pdfName == null && IsRememberedSolosFolderTag(fileName))
            {
                var pdfModified = DateTimeOffset.MinValue;
                try { pdfModified = (await workingFile.GetBasicPropertiesAsync()).DateModified; }
                catch { }
                if (pdfModified != DateTimeOffset.MinValue &&
                    (DateTimeOffset.UtcNow - pdfModified.ToUniversalTime()) < SolosPdfWaitForXml)
                {
                    NoteWorkingFileKept(workingFile, pdfModified.ToUniversalTime() + SolosPdfWaitForXml);
                    return true;
                }
            }

            // Not a SOLOS lensmeter export: fall through to the default flow.
            if (xmlFile == null && pdfName == null) return false;

            if (xmlFile != null)
            {
                try
                {
                    using var xmlStream = await xmlFile.OpenStreamForReadAsync();
                    xmlIdentity = LORVIDEX.Core.Ingest.SolosLensmeterExport.ParseJoiaXml(xmlStream);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("SolosExportXmlUnreadable", ex, context);
                }
            }

            var identity = LORVIDEX.Core.Ingest.SolosLensmeterExport.Merge(xmlIdentity, pdfName);
            Patient? paired = null;
            // "matched" only when exactly one registered patient matches the
            // typed ID.
            var lookup = "no-identity";
            if (identity == null)
            {
                lookup = "no-identity";
            }
            else if (!LORVIDEX.Core.Ingest.SolosLensmeterExport.LooksLikeEmrId(identity.PatientId))
            {
                lookup = "not-an-id";
            }
            else if (!App.IsConnectedToInternet())
            {
                lookup = "offline";
            }
            else
            {
                try
                {
                    var candidates = await StorageMgr.Instance.LoadAllTrialPatientsByEmrIdAsync(identity.PatientId);
                    lookup = candidates.Count == 1 ? "matched"
                        : candidates.Count == 0 ? "none" : "multiple";
                    if (candidates.Count == 1)
                        paired = candidates[0];
                }
                catch (Exception ex)
                {
                    lookup = "failed";
                    App.LogTelemetry("SolosExportLookupFailed", ex, context);
                }
            }

            var extraData = LORVIDEX.Core.Ingest.SolosLensmeterExport.BuildExtractedData(identity,
                paired?.Firstname, paired?.Lastname, paired?.DOB);
            // The hint is stored keyed by the working file name, never by the
            // matched patient's id.
            var paired2 = false;
            if (extraData.Count > 0 &&
                StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var ownershipStamp))
            {
                ConnectorHandoffRegistry.Register(fileName, extraData, ownershipStamp);
                paired2 = true;
            }
            context["outcome"] = paired2 ? "paired" : "unpaired";
            context["identitySource"] = identity?.Source ?? "none";
            context["typedId"] = identity?.PatientId ?? string.Empty;
            context["xmlPresent"] = (xmlFile != null).ToString();
            context["xmlFile"] = xmlFile?.Name ?? string.Empty;
            context["lookup"] = lookup;
            context["namesPresent"] = extraData.ContainsKey("lastname").ToString();
            context["patientId"] = paired?.Id.ToString() ?? string.Empty;
            App.LogTelemetry("SolosExportPaired", messageData: context);

            if (xmlFile != null)
            {
                try { await xmlFile.DeleteAsync(StorageDeleteOption.PermanentDelete); }
                catch (Exception ex)
                {
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), ex.Message,
                        $"SOLOS XML could not be removed after pairing: {xmlFile.Name}");
                }
            }

            await ProcessNewPdfFileAsync(workingFile).ConfigureAwait(false);
            passObservation.Processed++;
            return true;
        }

        /// <summary>
        /// Size from the file's basic properties, or null when they cannot be read.
        /// </summary>
        private static async Task<ulong?> GetBasicSizeSafeAsync(StorageFile file)
        {
            try
            {
                return (await file.GetBasicPropertiesAsync()).Size;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stops a working DICOM that the retained-copy preflight refuses as a
        /// duplicate or conflict, and removes the working-folder copy unless it
        /// is to be kept for later.
        /// </summary>
        private static async Task<RetainedDicomStopResult> StopRetainedDuplicateOrConflictAsync(StorageFile sourceDicomFile, string originalFileName)
        {
            if (sourceDicomFile == null ||
                (!string.IsNullOrWhiteSpace(sourceDicomFile.Name) &&
                 sourceDicomFile.Name.StartsWith("REMOTEGET_", StringComparison.OrdinalIgnoreCase)))
                return new RetainedDicomStopResult();

            var preflight = await LocalDicomRepositoryService.Instance
                .TryEvaluateIncomingCachedDicomAsync(sourceDicomFile, originalFileName, "working-dicom-receive")
                .ConfigureAwait(false);
            if (preflight?.ContinueProcessing ?? true)
            {
                var resumeAppImageId = preflight?.ResumeAppImageId ?? Guid.Empty;
                return new RetainedDicomStopResult
                {
                    RecoveredCStoreReceive = preflight?.RecoveredUnsavedCStoreReceive ?? false,
                    SopInstanceUid = preflight?.SopInstanceUid,
                    ResumeAppImageId = resumeAppImageId,
                    ResumeClaimToken = preflight?.ResumeClaimToken ?? 0,
                    ResumeIsCStoreReceive = resumeAppImageId != Guid.Empty &&
                        LORVIDEX.Core.Ingest.CloudPresenceCheck.IsNamedByInternalInstanceId(sourceDicomFile.Name,
                            preflight.ExistingRecord?.InternalInstanceId)
                };
            }

            await App.AppendSupportDiagnosticAsync(
                "DicomReceive",
                BuildReceivePreflightDiagnosticMessage(sourceDicomFile, originalFileName, preflight));
            if (preflight.KeepWorkingFile)
            {
                return new RetainedDicomStopResult
                {
                    Stopped = true,
                    KeptForLater = true,
                    SopInstanceUid = preflight.SopInstanceUid
                };
            }
            try
            {
                await sourceDicomFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    $"Failed to delete working DICOM after duplicate/conflict preflight. outcome={preflight.Outcome ?? "(unknown)"} sopInstanceUid={preflight.SopInstanceUid ?? "(unknown)"}",
                    ex);
            }

            string message = preflight.Outcome switch
            {
                "retained-duplicate-skipped" => "Duplicate DICOM skipped",
                "retained-conflict-quarantined" => "DICOM conflict quarantined",
                "retained-invalid-quarantined" => "Invalid DICOM quarantined",
                _ => "DICOM skipped"
            };
            App.PostLiveTower(false, message, true);
            return new RetainedDicomStopResult { Stopped = true, SopInstanceUid = preflight.SopInstanceUid };
        }
    }
}
