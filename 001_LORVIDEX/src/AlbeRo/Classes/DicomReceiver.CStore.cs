/*
 * Handles one incoming DICOM C-STORE. It copies the received temp file into the app working folder
 * under a staging name, then runs a repository preflight check and a registration step. Each
 * instance is then settled along one exit: already saved or quarantined, a registration conflict,
 * a companion SOP class, a non-renderable class, a missing internal ID, a rename collision, or
 * promotion to `<internal instance ID>.dcm` with a queue trigger. Every exit records a settlement
 * event and a support diagnostic before it returns a status. The static counters sReceiveRequests
 * and sPendingReceives are shared across concurrent receives through Interlocked.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using FellowOakDicom;
using FellowOakDicom.Network;
using CSJ2K;
using Microsoft.ApplicationInsights.DataContracts;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace AlbeRo.Classes {
    /// <summary>
    /// DICOM C-STORE receiver. Contains nested class CStoreSCP.
    /// </summary>
    public partial class DicomReceiver {
        private partial class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider, IDicomNServiceProvider, IDicomCFindProvider, IDicomCGetProvider, IDicomCMoveProvider {
            /// <summary>
            /// Returns Success for every settled exit, including duplicates, quarantines, skipped
            /// imports and a failed queue trigger. It returns ProcessingFailure when no internal
            /// instance ID can be found and the method does not throw. A thrown IOException maps to
            /// ResourceLimitation, and any other exception maps to ProcessingFailure. Preflight
            /// must run before registration, because its IncomingRecord is passed into registration
            /// and is also a fallback source for the promotion identity.
            /// </summary>
            public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request) {
                // Counts every request, including ones that later fail. sPendingReceives tracks
                // receives in flight and is decremented only in the finally block, so every return
                // path releases it.
                Interlocked.Increment(ref sReceiveRequests);
                Interlocked.Increment(ref sPendingReceives);
                // These are declared outside the try so the catch blocks can put whatever was
                // gathered into their settlement events. A field stays null if the exception fires
                // before it is assigned.
                string? requestorAETitle = null;
                string? studyInstanceUid = null;
                string? seriesInstanceUid = null;
                string? sopInstanceUid = null;
                string? destinationAeTitle = null;
                string? workingFileName = null;
                try {
                    // This is the DicomService's own temp file. It is copied to the working folder
                    // at the next synchronous step, before the first await.
                    string preUnsafeFName = request.File.File.Name;
                    // GetSingleValue throws when the Study Instance UID is missing, so such a
                    // dataset goes to the general catch and gets ProcessingFailure.
                    studyInstanceUid = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID);
                    // Series UID is optional here and defaults to null.
                    seriesInstanceUid = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null);
                    // Taken from the request's SOP Instance UID rather than read from the dataset
                    // tag. Telemetry reports it as wireSopInstanceUid, alongside the dataset-side
                    // UID found by preflight or registration.
                    sopInstanceUid = request.SOPInstanceUID.UID;
                    // Association may be null, so both AE titles can be null. Later code
                    // substitutes the working file name or "(unknown)" where a value is needed.
                    requestorAETitle = Association?.CallingAE;
                    destinationAeTitle = Association?.CalledAE;

                    // Called before any file work, so this observation is made even if the copy or
                    // a later step throws.
                    DevicePatientIssuers.ObserveReceived(requestorAETitle, Association?.RemoteHost, request.Dataset);
                    Windows.Storage.StorageFolder TempFolder = App.aWorkingFolder;
                    // Turns the SOP UID into a segment usable in a file name. The out values
                    // report whether it had to be changed and which character was invalid.
                    string sopUidSegment = LORVIDEX.Core.Identity.SopUid.ToFileNameSegment(sopInstanceUid, out var _sopUidWasSanitised, out var _sopUidInvalidChar);
                    if (_sopUidWasSanitised) {
                        // The log task is discarded, not awaited, so logging a sanitised UID does
                        // not hold up the receive.
                        _ = LogSopUidSanitisedAsync(requestorAETitle, sopInstanceUid, sopUidSegment, _sopUidInvalidChar);
                    }
                    // Example: segment "1.2.3" becomes "1.2.3-" plus the first 8 of the 32 hex
                    // digits of a new GUID ("N" format has no hyphens), plus
                    // StagingReceiveExtension. The random part keeps two receives of the same SOP
                    // UID from overwriting each other's staging copy.
                    workingFileName = sopUidSegment + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + StagingReceiveExtension;
                    string path = Path.Combine(TempFolder.Path, workingFileName);
                    // One stopwatch is restarted between stages, and each stage's milliseconds are
                    // read before the next restart. These values feed the completion telemetry
                    // metrics.
                    var receiveTotalStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    long copyMs = 0;
                    long preflightMs = 0;
                    long registrationMs = 0;
                    long promotionMs = 0;
                    // Copy the DicomService temp file to the working folder before any await.
                    File.Copy(preUnsafeFName, path, overwrite: true);
                    // Wraps the copied path as a StorageFile, which the repository calls, rename
                    // and delete steps below all take.
                    Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                    // copyMs covers both the File.Copy and the StorageFile lookup.
                    copyMs = receiveTotalStopwatch.ElapsedMilliseconds;
                    receiveTotalStopwatch.Restart();

                    // The source label is the calling AE, or the working file name when the AE is
                    // blank. File moves are allowed during registration. The exam-handling
                    // callback is handed to the repository to invoke. ConfigureAwait(false) means
                    // the remaining steps may continue off the original context.
                    var incomingPreflight = await LocalDicomRepositoryService.Instance
                        .TryEvaluateIncomingCachedDicomAsync(
                            file,
                            string.IsNullOrWhiteSpace(requestorAETitle) ? workingFileName : requestorAETitle,
                            "dicom-c-store",
                            allowFileMoveDuringRegistration: true,
                            ensureExamHandlingAssignment: () => CaptureMgr.EnsureExamHandlingAssignmentBeforeWorkingDrain())
                        .ConfigureAwait(false);
                    // Measured from the restart after the copy, so the value covers only the
                    // preflight call.
                    preflightMs = receiveTotalStopwatch.ElapsedMilliseconds;
                    // Only an explicit false stops here. A null preflight result evaluates this
                    // comparison to false and proceeds to registration.
                    if (incomingPreflight?.ContinueProcessing == false)
                    {
                        // The three outcome flags are derived from the preflight Outcome string.
                        // Already-saved is checked through IsAlreadySavedPreflightOutcome, and the
                        // two quarantine flags are exact ordinal matches.
                        RecordCStoreSettlementEvent(new CStoreSettlementEvent
                        {
                            Received = true,
                            Registered = false,
                            ImportQueued = false,
                            ImportQueueFailed = false,
                            SkippedAlreadySaved = LocalDicomRepositoryService.IsAlreadySavedPreflightOutcome(incomingPreflight?.Outcome),
                            ConflictQuarantined = string.Equals(incomingPreflight?.Outcome, "retained-conflict-quarantined", StringComparison.Ordinal),
                            InvalidQuarantined = string.Equals(incomingPreflight?.Outcome, "retained-invalid-quarantined", StringComparison.Ordinal),
                            RequestorAETitle = requestorAETitle,
                            DestinationAETitle = destinationAeTitle,
                            StudyInstanceUid = studyInstanceUid,
                            SeriesInstanceUid = seriesInstanceUid,
                            SopInstanceUid = sopInstanceUid,
                            WorkingFileName = workingFileName,
                            Outcome = incomingPreflight?.Outcome,
                            Detail = "preflight-stopped",
                            ExistingFilePath = incomingPreflight?.ExistingFilePath,
                            ExistingAppImageId = incomingPreflight?.ExistingAppImageId,
                            QuarantinePath = incomingPreflight?.QuarantinePath
                        });
                        // The retained-preflight diagnostic is written for every stop reason,
                        // before the branch-specific reporting below.
                        await App.AppendSupportDiagnosticAsync(
                            "DicomReceive",
                            BuildCStoreRetainedPreflightDiagnosticMessage(requestorAETitle, sopInstanceUid, studyInstanceUid, workingFileName, incomingPreflight)).ConfigureAwait(false);
                        // Three-way split on the stop reason: already saved logs duplicate
                        // telemetry, a conflict quarantine is reported with both content hashes,
                        // and any other stop only logs generic telemetry.
                        if (LocalDicomRepositoryService.IsAlreadySavedPreflightOutcome(incomingPreflight?.Outcome))
                        {
                            App.LogTelemetry("DicomDuplicateSkipped", null, new Dictionary<string, string>
                            {
                                ["requestorAe"] = requestorAETitle ?? "(unknown)",
                                ["sopInstanceUid"] = sopInstanceUid ?? "(unknown)",
                                ["studyInstanceUid"] = studyInstanceUid ?? "(unknown)",
                                ["outcome"] = incomingPreflight?.Outcome ?? "(unknown)",
                                ["existingAppImageId"] = Convert.ToString(incomingPreflight?.ExistingAppImageId) ?? "(none)"
                            }, null);
                            App.PostLiveTower(false, "Already in DradeZa — no duplicate saved", true, true);
                        }
                        else if (string.Equals(incomingPreflight?.Outcome, "retained-conflict-quarantined", StringComparison.Ordinal))
                        {
                            // Stage "preflight". The internal instance ID falls back from the
                            // preflight result to its IncomingRecord.
                            await ReportRetainedConflictQuarantinedAsync(
                                "preflight",
                                requestorAe: requestorAETitle,
                                sopInstanceUid: sopInstanceUid,
                                priorSopInstanceUid: incomingPreflight?.SopInstanceUid,
                                studyInstanceUid: studyInstanceUid,
                                priorContentHashHex: incomingPreflight?.ExistingContentHash,
                                incomingContentHashHex: incomingPreflight?.IncomingContentHash,
                                destinationFilePath: incomingPreflight?.ExistingFilePath,
                                internalInstanceId: incomingPreflight?.InternalInstanceId ?? incomingPreflight?.IncomingRecord?.InternalInstanceId,
                                quarantinePath: incomingPreflight?.QuarantinePath,
                                workingFileName: workingFileName).ConfigureAwait(false);
                        }
                        else
                        {
                            // Covers every other stop outcome, including the invalid-quarantine
                            // outcome flagged in the settlement event above.
                            App.LogTelemetry("DicomReceivePreflightStopped", null, new Dictionary<string, string>
                            {
                                ["requestorAe"] = requestorAETitle ?? "(unknown)",
                                ["sopInstanceUid"] = sopInstanceUid ?? "(unknown)",
                                ["studyInstanceUid"] = studyInstanceUid ?? "(unknown)",
                                ["outcome"] = incomingPreflight?.Outcome ?? "(unknown)"
                            }, null);
                        }
                        // The staging copy is deleted before returning. The sender gets Success on
                        // every preflight stop, quarantines included.
                        await TryDeleteWorkingFileAsync(file, "preflight-stopped", incomingPreflight?.Outcome, incomingPreflight?.SopInstanceUid).ConfigureAwait(false);
                        return new DicomCStoreResponse(request, DicomStatus.Success);
                    }

                    // Restarted so registrationMs excludes the preflight diagnostics and
                    // reporting.
                    receiveTotalStopwatch.Restart();
                    // Passes preflight's IncomingRecord, which is null when preflight returned no
                    // result. fallbackRecordId is Guid.Empty.
                    var incomingRegistration = await LocalDicomRepositoryService.Instance
                        .TryRegisterCachedDicomDetailedAsync(
                            file,
                            string.IsNullOrWhiteSpace(requestorAETitle) ? workingFileName : requestorAETitle,
                            fallbackRecordId: Guid.Empty,
                            importRoute: "dicom-c-store",
                            precomputedIncomingRecord: incomingPreflight?.IncomingRecord)
                        .ConfigureAwait(false);
                    registrationMs = receiveTotalStopwatch.ElapsedMilliseconds;
                    var retainedRegistration = incomingRegistration;
                    // A null registration result counts as not registered. Unregistered instances
                    // still continue past this point unless the failure is a conflict quarantine.
                    bool retainedRegistered = retainedRegistration?.Succeeded == true;
                    await App.AppendSupportDiagnosticAsync(
                        "DicomReceive",
                        BuildCStoreRetainedRegistrationDiagnosticMessage(requestorAETitle, sopInstanceUid, studyInstanceUid, workingFileName, retainedRegistration)).ConfigureAwait(false);

                    // Only the conflict-quarantine failure stops the receive here. Other
                    // registration failures fall through to the SOP class checks and to promotion.
                    if (!retainedRegistered
                        && string.Equals(retainedRegistration?.FailureDetail, "retained-conflict-quarantined", StringComparison.Ordinal))
                    {
                        RecordCStoreSettlementEvent(new CStoreSettlementEvent
                        {
                            Received = true,
                            Registered = false,
                            ImportQueued = false,
                            ImportQueueFailed = false,
                            SkippedAlreadySaved = false,
                            ConflictQuarantined = true,
                            InvalidQuarantined = false,
                            RequestorAETitle = requestorAETitle,
                            DestinationAETitle = destinationAeTitle,
                            StudyInstanceUid = studyInstanceUid,
                            SeriesInstanceUid = seriesInstanceUid,
                            SopInstanceUid = sopInstanceUid,
                            WorkingFileName = workingFileName,
                            Outcome = retainedRegistration?.FailureDetail,
                            Detail = "registration-stopped",
                            QuarantinePath = retainedRegistration?.QuarantinePath
                        });

                        // Stage "registration". The prior SOP UID and internal ID prefer
                        // registration values and fall back to preflight values. The destination
                        // path comes only from preflight.
                        await ReportRetainedConflictQuarantinedAsync(
                            "registration",
                            requestorAe: requestorAETitle,
                            sopInstanceUid: sopInstanceUid,
                            priorSopInstanceUid: retainedRegistration?.SopInstanceUid ?? incomingPreflight?.SopInstanceUid,
                            studyInstanceUid: studyInstanceUid,
                            priorContentHashHex: retainedRegistration?.ExistingContentHash,
                            incomingContentHashHex: retainedRegistration?.IncomingContentHash,
                            destinationFilePath: incomingPreflight?.ExistingFilePath,
                            internalInstanceId: retainedRegistration?.InternalInstanceId
                                ?? incomingPreflight?.InternalInstanceId
                                ?? incomingPreflight?.IncomingRecord?.InternalInstanceId,
                            quarantinePath: retainedRegistration?.QuarantinePath,
                            workingFileName: workingFileName).ConfigureAwait(false);

                        // Deletes the staging copy and answers Success, as on the preflight
                        // conflict path.
                        await TryDeleteWorkingFileAsync(file, "registration-conflict", retainedRegistration?.FailureDetail, sopInstanceUid).ConfigureAwait(false);
                        return new DicomCStoreResponse(request, DicomStatus.Success);
                    }

                    // Prefers the request's SOP Class UID and falls back to the dataset tag. It
                    // may still be null, and it is passed as-is to the catalog checks.
                    string? sopClassUid = request.SOPClassUID?.UID ?? request.Dataset.GetSingleValueOrDefault<string?>(DicomTag.SOPClassUID, null);
                    // Companion SOP classes are retained but never queued for import. Outcome is
                    // "retained-companion-skipped-import" only when registration succeeded;
                    // otherwise it carries the registration failure detail.
                    if (LORVIDEX.Core.Ingest.DicomAcceptanceCatalog.IsCompanionStorageSopClass(sopClassUid))
                    {
                        RecordCStoreSettlementEvent(new CStoreSettlementEvent
                        {
                            Received = true,
                            Registered = retainedRegistered,
                            ImportQueued = false,
                            ImportQueueFailed = false,
                            SkippedAlreadySaved = false,
                            ConflictQuarantined = false,
                            InvalidQuarantined = false,
                            CompanionSkippedImport = true,
                            RequestorAETitle = requestorAETitle,
                            DestinationAETitle = destinationAeTitle,
                            StudyInstanceUid = studyInstanceUid,
                            SeriesInstanceUid = seriesInstanceUid,
                            SopInstanceUid = sopInstanceUid,
                            WorkingFileName = workingFileName,
                            Outcome = retainedRegistered ? "retained-companion-skipped-import" : retainedRegistration?.FailureDetail,
                            Detail = "companion-sop-class-retained-not-imported sopClassUid=" + sopClassUid
                        });
                        // "0x0000" is the DICOM Success status code, written into the diagnostic
                        // text.
                        await App.AppendSupportDiagnosticAsync(
                            "DicomReceive",
                            BuildCStoreReceiveDiagnosticMessage(
                                "c-store-companion-retained",
                                requestorAETitle,
                                sopInstanceUid,
                                studyInstanceUid,
                                workingFileName,
                                "0x0000",
                                "companion-sop-class-retained-not-imported sopClassUid=" + sopClassUid + " registered=" + retainedRegistered)).ConfigureAwait(false);
                        App.LogTelemetry("DicomCompanionRetained", null, new Dictionary<string, string>
                        {
                            ["sopClassUid"] = sopClassUid ?? "(unknown)",
                            ["sopInstanceUid"] = sopInstanceUid ?? "(unknown)",
                            ["studyInstanceUid"] = studyInstanceUid ?? "(unknown)",
                            ["requestorAe"] = requestorAETitle ?? "(unknown)",
                            ["registered"] = retainedRegistered.ToString()
                        }, null);
                        // The staging copy is removed whether or not registration succeeded.
                        await TryDeleteWorkingFileAsync(file, "companion-retained", "retained-companion-skipped-import", sopInstanceUid).ConfigureAwait(false);
                        return new DicomCStoreResponse(request, DicomStatus.Success);
                    }

                    // Non-renderable SOP classes are retained but never reach the image-import drain.
                    var request_dataSha = request.Dataset;
                    // A null dataset counts as having no pixel data. Pixel data presence is one
                    // input to the non-renderable decision.
                    bool request_hasPixelData = request_dataSha != null && request_dataSha.Contains(DicomTag.PixelData);
                    // A null reason means the instance is treated as renderable and continues to
                    // promotion.
                    string? nonRenderableReason = LORVIDEX.Core.Ingest.DicomAcceptanceCatalog.TryGetNonRenderableReason(
                        sopClassUid,
                        request_hasPixelData);
                    if (nonRenderableReason != null)
                    {
                        // Mirrors the companion exit, with NonRenderableSkippedImport set and the
                        // reason included in Detail.
                        RecordCStoreSettlementEvent(new CStoreSettlementEvent
                        {
                            Received = true,
                            Registered = retainedRegistered,
                            ImportQueued = false,
                            ImportQueueFailed = false,
                            SkippedAlreadySaved = false,
                            ConflictQuarantined = false,
                            InvalidQuarantined = false,
                            NonRenderableSkippedImport = true,
                            RequestorAETitle = requestorAETitle,
                            DestinationAETitle = destinationAeTitle,
                            StudyInstanceUid = studyInstanceUid,
                            SeriesInstanceUid = seriesInstanceUid,
                            SopInstanceUid = sopInstanceUid,
                            WorkingFileName = workingFileName,
                            Outcome = retainedRegistered ? "retained-non-renderable-skipped-import" : retainedRegistration?.FailureDetail,
                            Detail = "non-renderable-retained-not-imported reason=" + nonRenderableReason + " sopClassUid=" + sopClassUid
                        });
                        await App.AppendSupportDiagnosticAsync(
                            "DicomReceive",
                            BuildCStoreReceiveDiagnosticMessage(
                                "c-store-non-renderable-retained",
                                requestorAETitle,
                                sopInstanceUid,
                                studyInstanceUid,
                                workingFileName,
                                "0x0000",
                                "non-renderable-retained-not-imported reason=" + nonRenderableReason + " sopClassUid=" + sopClassUid + " registered=" + retainedRegistered)).ConfigureAwait(false);
                        // The reason is always non-null inside this branch, so it is logged
                        // without a fallback.
                        App.LogTelemetry("DicomNonRenderableRetained", null, new Dictionary<string, string>
                        {
                            ["route"] = "dicom-c-store",
                            ["reason"] = nonRenderableReason,
                            ["sopClassUid"] = sopClassUid ?? "(unknown)",
                            ["sopInstanceUid"] = sopInstanceUid ?? "(unknown)",
                            ["studyInstanceUid"] = studyInstanceUid ?? "(unknown)",
                            ["requestorAe"] = requestorAETitle ?? "(unknown)",
                            ["registered"] = retainedRegistered.ToString()
                        }, null);
                        // Deletes the staging copy and answers Success, so non-renderable
                        // instances never reach promotion.
                        await TryDeleteWorkingFileAsync(file, "non-renderable-retained", "retained-non-renderable-skipped-import", sopInstanceUid).ConfigureAwait(false);
                        return new DicomCStoreResponse(request, DicomStatus.Success);
                    }

                    // Promote the working file to `<internal instance ID>.dcm` so the working folder
                    // agrees with the repository-owned internal instance ID.
                    var retainedRecord = retainedRegistration?.RegisteredRecord
                        ?? incomingPreflight?.IncomingRecord;
                    // The source label tracks which step supplied the internal ID and is reported
                    // as internalInstanceIdSource in completion telemetry.
                    string promotionRecordSource = retainedRegistration?.RegisteredRecord != null
                        ? "registration-record"
                        : "preflight-record";

                    // Precedence order: the retained record's ID, then the registration result,
                    // then the preflight result, then an ID computed from the record. Each later
                    // step runs only while the ID is still blank. Example: a record whose
                    // InternalInstanceId is empty plus a registration result of "abc" gives "abc"
                    // with source "registration-result".
                    string? internalInstanceId = retainedRecord?.InternalInstanceId;
                    if (string.IsNullOrWhiteSpace(internalInstanceId) && !string.IsNullOrWhiteSpace(retainedRegistration?.InternalInstanceId))
                    {
                        internalInstanceId = retainedRegistration.InternalInstanceId;
                        promotionRecordSource = "registration-result";
                    }
                    if (string.IsNullOrWhiteSpace(internalInstanceId) && !string.IsNullOrWhiteSpace(incomingPreflight?.InternalInstanceId))
                    {
                        internalInstanceId = incomingPreflight.InternalInstanceId;
                        promotionRecordSource = "preflight-result";
                    }
                    // The computed fallback needs a record with both a non-blank SOP Instance UID
                    // and a non-blank ContentSha256.
                    if (string.IsNullOrWhiteSpace(internalInstanceId) && retainedRecord != null
                        && !string.IsNullOrWhiteSpace(retainedRecord.SopInstanceUid)
                        && !string.IsNullOrWhiteSpace(retainedRecord.ContentSha256))
                    {
                        internalInstanceId = LORVIDEX.Core.Ingest.RetainedRegistration.ComputeInternalInstanceId(retainedRecord.SopInstanceUid, retainedRecord.ContentSha256);
                        promotionRecordSource = "computed-from-repository-composite";
                    }

                    // This is the only path that returns a failure status without an exception.
                    // The staging copy is deleted first.
                    if (string.IsNullOrWhiteSpace(internalInstanceId))
                    {
                        await ReportCStorePromotionIdentityMissingAsync(
                            retainedRegistered,
                            requestorAETitle,
                            destinationAeTitle,
                            sopInstanceUid,
                            retainedRegistration?.SopInstanceUid ?? incomingPreflight?.SopInstanceUid,
                            studyInstanceUid,
                            seriesInstanceUid,
                            retainedRegistration?.IncomingContentHash ?? incomingPreflight?.IncomingContentHash,
                            workingFileName).ConfigureAwait(false);
                        await TryDeleteWorkingFileAsync(file, "promotion-identity-missing", "repository-internal-instance-id-missing", sopInstanceUid).ConfigureAwait(false);
                        return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                    }

                    // Trimmed so surrounding whitespace does not end up in the promoted file name.
                    internalInstanceId = internalInstanceId.Trim();
                    // Example: internal ID "abc" gives "abc.dcm".
                    string workingFileRegistrationName = internalInstanceId + ".dcm";
                    receiveTotalStopwatch.Restart();
                    bool promotedToIngestTarget = false;
                    try
                    {
                        // FailIfExists makes the rename an exclusive claim, so at most one staging
                        // copy per internal ID becomes the `.dcm`. Any exception from the rename
                        // is handled as that collision.
                        await file.RenameAsync(workingFileRegistrationName, Windows.Storage.NameCollisionOption.FailIfExists);
                    }
                    catch (Exception)
                    {
                        // The same internal instance already has a `.dcm` in flight; that file
                        // owns ingest, so this staging copy is dropped.
                        await App.AppendSupportDiagnosticAsync(
                            "DicomReceive",
                            "stage=c-store-promotion-collision wireSopInstanceUid=" + (sopInstanceUid ?? "(unknown)")
                            + " datasetSopInstanceUid=" + (retainedRegistration?.SopInstanceUid ?? incomingPreflight?.SopInstanceUid ?? "(unknown)")
                            + " internalInstanceId=" + (internalInstanceId ?? "(missing)")
                            + " workingFile=" + workingFileRegistrationName
                            + " detail=same-internal-instance-dcm-already-in-flight; staging-copy-dropped-in-flight-file-owns-ingest").ConfigureAwait(false);
                        // The losing copy is deleted and the sender still gets Success.
                        await TryDeleteWorkingFileAsync(file, "promotion-collision", "same-instance-already-in-flight", sopInstanceUid).ConfigureAwait(false);
                        return new DicomCStoreResponse(request, DicomStatus.Success);
                    }

                    // From here on, events and telemetry name the promoted `.dcm` rather than the
                    // staging name.
                    workingFileName = workingFileRegistrationName;
                    bool openTodayRow = false;
                    try
                    {
                        // Exam dates from the dataset and the current local time choose the exam
                        // day. NoteTodayWorkingArrival reports whether a today row was opened, and
                        // any throw leaves openTodayRow false.
                        var exams = DicomReader.ExamDatesOf(request.Dataset);
                        openTodayRow = CaptureMgr.NoteTodayWorkingArrival(LORVIDEX.Core.Ingest.WorkingFilePriority.ExamDayOf(DateTime.Now, exams), file, false);
                    }
                    catch
                    {
                        // A failed open-today note must never block the promotion.
                    }
                    // Returns whether the working-folder process was queued. queueTriggerDetail
                    // explains a failure and is recorded in the settlement event and diagnostic.
                    promotedToIngestTarget = CaptureMgr.TryQueueWorkingFolderProcessFromDicomReceive(workingFileName, sopInstanceUid, studyInstanceUid, requestorAETitle, out string queueTriggerDetail);
                    // promotionMs covers the rename, the today note and the queue attempt.
                    promotionMs = receiveTotalStopwatch.ElapsedMilliseconds;
                    if (openTodayRow)
                    {
                        // A study for today arrived; wake the live lane.
                        CaptureMgr.StartLiveLane();
                    }
                    // ImportQueueFailed is always the negation of ImportQueued. Here
                    // "missing-record" is mapped to InvalidQuarantined. Unregistered instances
                    // reach this event with their failure detail as Outcome.
                    RecordCStoreSettlementEvent(new CStoreSettlementEvent
                    {
                        Received = true,
                        Registered = retainedRegistered,
                        ImportQueued = promotedToIngestTarget,
                        ImportQueueFailed = !promotedToIngestTarget,
                        SkippedAlreadySaved = false,
                        ConflictQuarantined = string.Equals(retainedRegistration?.FailureDetail, "retained-conflict-quarantined", StringComparison.Ordinal),
                        InvalidQuarantined = string.Equals(retainedRegistration?.FailureDetail, "missing-record", StringComparison.Ordinal),
                        RequestorAETitle = requestorAETitle,
                        DestinationAETitle = destinationAeTitle,
                        StudyInstanceUid = studyInstanceUid,
                        SeriesInstanceUid = seriesInstanceUid,
                        SopInstanceUid = sopInstanceUid,
                        WorkingFileName = workingFileName,
                        Outcome = retainedRegistered ? "retained-registered" : retainedRegistration?.FailureDetail,
                        Detail = promotedToIngestTarget ? "working-folder-trigger-queued" : queueTriggerDetail,
                        QuarantinePath = retainedRegistration?.QuarantinePath
                    });
                    // This diagnostic only says queued or failed. The failure detail goes into a
                    // second diagnostic below.
                    await App.AppendSupportDiagnosticAsync(
                        "DicomReceive",
                        BuildCStoreReceiveDiagnosticMessage(
                            "c-store-accepted",
                            requestorAETitle,
                            sopInstanceUid,
                            studyInstanceUid,
                            workingFileName,
                            "0x0000",
                            promotedToIngestTarget ? "working-folder-trigger-queued" : "working-folder-trigger-failed")).ConfigureAwait(false);
                    // wireSopInstanceUid and sopInstanceUid carry the same value. fileSizeBytes is
                    // -1 when preflight produced no IncomingRecord.
                    App.LogTelemetry("DicomReceiveCompleted", null, new Dictionary<string, string>
                    {
                        ["requestorAe"] = requestorAETitle ?? "(unknown)",
                        ["sopClassUid"] = sopClassUid ?? "(unknown)",
                        ["wireSopInstanceUid"] = sopInstanceUid ?? "(unknown)",
                        ["sopInstanceUid"] = sopInstanceUid ?? "(unknown)",
                        ["datasetSopInstanceUid"] = retainedRegistration?.SopInstanceUid ?? incomingPreflight?.SopInstanceUid ?? "(unknown)",
                        ["internalInstanceId"] = internalInstanceId ?? "(missing)",
                        ["studyInstanceUid"] = studyInstanceUid ?? "(unknown)",
                        ["internalInstanceIdSource"] = promotionRecordSource,
                        ["registered"] = retainedRegistered.ToString(),
                        ["importQueued"] = promotedToIngestTarget.ToString()
                    }, new Dictionary<string, double>
                    {
                        ["copyToWorkingMs"] = copyMs,
                        ["preflightMs"] = preflightMs,
                        ["registrationMs"] = registrationMs,
                        ["promoteToIngestMs"] = promotionMs,
                        ["fileSizeBytes"] = incomingPreflight?.IncomingRecord?.FileSizeBytes ?? -1
                    });
                    // Written only when the queue trigger failed, and carries queueTriggerDetail.
                    if (!promotedToIngestTarget)
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "DicomReceive",
                            BuildCStoreReceiveDiagnosticMessage(
                                "c-store-queue-trigger-failed",
                                requestorAETitle,
                                sopInstanceUid,
                                studyInstanceUid,
                                workingFileName,
                                "0x0000",
                                queueTriggerDetail)).ConfigureAwait(false);
                    }

                    // Success is returned even when the queue trigger failed. That failure is
                    // captured only in the settlement event, telemetry and diagnostics.
                    return new DicomCStoreResponse(request, DicomStatus.Success);
                }
                catch (IOException ex){
                    // Catches an IOException from anywhere in the try, including the initial
                    // File.Copy. Received is false and the outcome is recorded as a resource
                    // limitation.
                    RecordCStoreSettlementEvent(new CStoreSettlementEvent
                    {
                        Received = false,
                        Registered = false,
                        ImportQueued = false,
                        ImportQueueFailed = false,
                        RequestorAETitle = requestorAETitle,
                        DestinationAETitle = destinationAeTitle,
                        StudyInstanceUid = studyInstanceUid,
                        SeriesInstanceUid = seriesInstanceUid,
                        SopInstanceUid = sopInstanceUid,
                        WorkingFileName = workingFileName,
                        Outcome = "c-store-resource-limitation",
                        Detail = ex.GetType().Name
                    });
                    App.LogTelemetry("Failed to process DICOM file from server", ex);
                    App.LogSlack("Failed to process DICOM file from server", "Dicom SCP error", ex);
                    // Deletes the DicomService temp file named by request.File before answering
                    // ResourceLimitation.
                    request.File.File.Delete();
                    return new DicomCStoreResponse(request, DicomStatus.ResourceLimitation);
                }
                catch (Exception ex) {
                    // Catches every other exception, such as a missing Study Instance UID, and
                    // records it as a processing failure.
                    RecordCStoreSettlementEvent(new CStoreSettlementEvent
                    {
                        Received = false,
                        Registered = false,
                        ImportQueued = false,
                        ImportQueueFailed = false,
                        RequestorAETitle = requestorAETitle,
                        DestinationAETitle = destinationAeTitle,
                        StudyInstanceUid = studyInstanceUid,
                        SeriesInstanceUid = seriesInstanceUid,
                        SopInstanceUid = sopInstanceUid,
                        WorkingFileName = workingFileName,
                        Outcome = "c-store-processing-failure",
                        Detail = ex.GetType().Name
                    });
                    App.LogTelemetry("Failed to receive DICOM file from server", ex);
                    App.LogSlack("Failed to receive DICOM file from server", "Dicom SCP error", ex);
                    // Deletes the DicomService temp file, as in the IOException branch.
                    request.File.File.Delete();
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                } finally {
                    // Runs on every return and exception path, so the pending count always drops
                    // by one for each increment at entry.
                    Interlocked.Decrement(ref sPendingReceives);
                }
            }
        }
    }
}
