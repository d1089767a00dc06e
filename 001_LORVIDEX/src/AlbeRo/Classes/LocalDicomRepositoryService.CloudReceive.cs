/*
 * Registers DICOM files received from the cloud into the retained local repository and looks up
 * cached SOP Instance UIDs. FinalizeCloudReceivedInstanceAsync runs a sequence of checks:
 * authoritative row present, verified download, patient scope guard, file on disk and codestream
 * precheck. Only then does it hand the file to MoveCachedDicomIntoRepositoryAsync, which
 * deduplicates by SOP UID and content hash, copies into a hash-bucketed folder, upserts the index
 * and quarantines conflicts. Failures come back as result objects with a FailureDetail string, not
 * as exceptions. State shared across calls lives in the identity cache, the rejection counters and
 * the LocalDicomIndexStore singleton.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Newtonsoft.Json;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Owns the retained DICOM repository.
    /// </summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>
        /// Calls the inner lookup with null stats, so no hit counters are touched on this path.
        /// </summary>
        internal Task<string?> ResolveCachedDicomSopInstanceUidAsync(Guid appImageId)
        {
            return ResolveCachedDicomSopInstanceUidInnerAsync(appImageId, stats: null);
        }

        /// <summary>
        /// Two-tier lookup: the in-memory identity cache first, then the local index store. Returns
        /// null when neither yields a non-blank UID, and also when the index query throws, because
        /// the catch below swallows the exception.
        /// </summary>
        private async Task<string?> ResolveCachedDicomSopInstanceUidInnerAsync(Guid appImageId, LocalDicomPresenceCheckStats? stats)
        {
            // A cached entry counts only when it is non-blank; a blank cached value falls through
            // to the index query rather than being returned.
            if (sCloudImageIdentityCache.TryGet(appImageId, out var cached) && !string.IsNullOrWhiteSpace(cached))
            {
                // Stats are optional, so every counter increment is guarded by a null check.
                if (stats != null) stats.IdentityCacheHits++;
                return cached;
            }

            try
            {
                // The index is keyed by the Guid's default string form, so the same formatting
                // must be used wherever records are written.
                var matchingRecords = await LocalDicomIndexStore.Instance
                    .QueryInstancesByAppImageIdAsync(appImageId.ToString())
                    .ConfigureAwait(false);
                // Several records may share one app image id. The first record whose normalized
                // SOP UID is non-blank wins. A null result list or null entries yield null through
                // the null-conditional operators instead of throwing.
                var sopUid = matchingRecords?
                    .Select(localRecord => NormalizeText(localRecord?.SopInstanceUid))
                    .FirstOrDefault(sop => !string.IsNullOrWhiteSpace(sop));
                if (!string.IsNullOrWhiteSpace(sopUid))
                {
                    // Only the SOP UID is cached; the other identity fields stay null. Later cache
                    // hits for this id therefore return the UID without another index query.
                    RememberCloudIdentity(appImageId, new CachedDicomIdentity(
                        studyInstanceUid: null,
                        seriesInstanceUid: null,
                        sopInstanceUid: sopUid, sopClassUid: null, rows: null, columns: null), "DicomReceive");
                    if (stats != null) stats.IdentityLocalIndexHits++;
                    return sopUid;
                }
            }
            catch
            {
            }

            // Reached on a cache miss with no usable index record, or after an index exception.
            return null;
        }

        /// <summary>
        /// Registers one file in the repository and reports the outcome in the result object rather
        /// than by throwing. An optional prebuilt record avoids re-reading the file. Conflicts
        /// (same SOP UID with different bytes) end in quarantine, and a conflict entry is recorded
        /// in the index store.
        /// </summary>
        internal async Task<LocalDicomRepositoryRegistrationResult> MoveCachedDicomIntoRepositoryAsync(
            StorageFile cachedDicomFile,
            string sourceWorkingName,
            Guid appImageId,
            string sourceKind,
            LocalDicomIndexRecord? prebuiltRecord = null)
        {
            // A null file fails at once; nothing is quarantined and the index is not touched.
            if (cachedDicomFile == null)
            {
                return new LocalDicomRepositoryRegistrationResult
                {
                    Succeeded = false,
                    FailureDetail = "missing-cached-file"
                };
            }

            try
            {
                // The index store must be initialized before any of the queries below run.
                await LocalDicomIndexStore.Instance.InitializeAsync();

                // The prebuilt record is reused only when the helper accepts its SOP UID and hash;
                // otherwise the record is rebuilt from the file itself.
                LocalDicomIndexRecord? incomingRecord =
                    prebuiltRecord != null && RetainedRegistration.CanReusePrebuiltRecord(
                        prebuiltRecord.SopInstanceUid,
                        prebuiltRecord.ContentSha256)
                        ? prebuiltRecord
                        : null;
                if (incomingRecord != null)
                {
                    // On reuse, AppImageId is overwritten with the value the helper resolves from
                    // this call's appImageId.
                    incomingRecord.AppImageId = RetainedRegistration.ResolveAppImageId(appImageId);
                }
                if (incomingRecord == null)
                    incomingRecord = await BuildRecordAsync(cachedDicomFile, sourceWorkingName, appImageId, sourceKind);
                // BuildRecordAsync can return null, for example for a file it cannot read as a
                // record. Such a file is quarantined with reason "missing-record".
                if (incomingRecord == null)
                {
                    var missingRecordQuarantinePath = await QuarantineInvalidFileAsync(cachedDicomFile, "missing-record");
                    return new LocalDicomRepositoryRegistrationResult
                    {
                        Succeeded = false,
                        FailureDetail = "missing-record",
                        QuarantinePath = missingRecordQuarantinePath
                    };
                }

                // The internal id is derived from SOP UID plus content hash when it is absent. It
                // names the destination file below, so it must be set before the destination is
                // computed.
                if (string.IsNullOrWhiteSpace(incomingRecord.InternalInstanceId))
                {
                    incomingRecord.InternalInstanceId = RetainedRegistration.ComputeInternalInstanceId(
                        incomingRecord.SopInstanceUid,
                        incomingRecord.ContentSha256);
                }

                // First an exact lookup on (SOP UID, hash). Only when no exact match exists are
                // all records sharing the SOP UID fetched, to look for different content.
                var existingRecord = await LocalDicomIndexStore.Instance
                    .TryGetInstanceAsync(incomingRecord.SopInstanceUid, incomingRecord.ContentSha256);
                var existingBySop = existingRecord == null
                    ? await LocalDicomIndexStore.Instance.TryGetInstancesBySopAsync(incomingRecord.SopInstanceUid)
                    : Array.Empty<LocalDicomIndexRecord>();
                // A sibling is a record with the same SOP UID but another hash. The reported
                // existing hash prefers the sibling's; otherwise it falls back to the exact
                // match's hash, which equals the incoming one.
                var siblingRecord = FindDifferentContentSibling(existingBySop, incomingRecord.ContentSha256);
                var conflictingExistingHash = siblingRecord?.ContentSha256 ?? existingRecord?.ContentSha256;

                // A sibling blocks registration unless the helper allows keeping non-conformant
                // siblings for this sourceKind. When blocked, the file is quarantined, the
                // conflict is recorded, a diagnostic is written and the call fails before anything
                // is copied.
                if (siblingRecord != null
                    && !RetainedRegistration.ShouldRetainNonConformantSopSibling(
                        sourceKind,
                        incomingRecord.SopInstanceUid,
                        siblingRecord.ContentSha256,
                        incomingRecord.ContentSha256))
                {
                    var preflightQuarantinePath = await QuarantineConflictAsync(cachedDicomFile, incomingRecord);
                    await LocalDicomIndexStore.Instance.RecordConflictAsync(
                        incomingRecord,
                        conflictingExistingHash,
                        preflightQuarantinePath);
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildConflictDiagnosticMessage(
                            incomingRecord.SopInstanceUid,
                            conflictingExistingHash,
                            incomingRecord.ContentSha256,
                            preflightQuarantinePath));
                    return new LocalDicomRepositoryRegistrationResult
                    {
                        Succeeded = false,
                        FailureDetail = "retained-conflict-quarantined",
                        SopInstanceUid = incomingRecord.SopInstanceUid,
                        InternalInstanceId = incomingRecord.InternalInstanceId,
                        QuarantinePath = preflightQuarantinePath,
                        ExistingContentHash = conflictingExistingHash,
                        IncomingContentHash = incomingRecord.ContentSha256
                    };
                }

                // The bucket folder is chosen from the content hash and the file is named after
                // the internal id. For example, an internal id "abc" becomes "abc.dcm" inside that
                // hash's bucket.
                var targetFolder = await GetInstanceBucketFolderAsync(incomingRecord.ContentSha256);
                var destinationFileName = $"{incomingRecord.InternalInstanceId}.dcm";
                var retainedFilePath = Path.Combine(targetFolder.Path, destinationFileName);

                // Records whether this call created the destination file, so an upsert conflict
                // can undo only a copy made here.
                var copiedIntoRepository = false;
                // Holds the existing record's content hash. When it is set, it stands in for
                // hashing the file already on disk.
                var existingFilePath = existingRecord?.ContentSha256;

                // A file already at the destination is compared with the incoming hash, ignoring
                // case. A match keeps the stored file and copies nothing; a mismatch takes the
                // quarantine path below.
                if (await targetFolder.TryGetItemAsync(destinationFileName) is StorageFile existingDestinationFile)
                {
                    var storedBytes = string.IsNullOrWhiteSpace(existingFilePath)
                        ? await ComputeSha256Async(existingDestinationFile)
                        : existingFilePath;

                    if (!string.Equals(storedBytes, incomingRecord.ContentSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        var destinationConflictQuarantinePath = await QuarantineConflictAsync(cachedDicomFile, incomingRecord);
                        await LocalDicomIndexStore.Instance.RecordConflictAsync(
                            incomingRecord,
                            storedBytes,
                            destinationConflictQuarantinePath);
                        await App.AppendSupportDiagnosticAsync(
                            "LocalDicomRepository",
                            BuildConflictDiagnosticMessage(
                                incomingRecord.SopInstanceUid,
                                storedBytes,
                                incomingRecord.ContentSha256,
                                destinationConflictQuarantinePath));

                        return new LocalDicomRepositoryRegistrationResult
                        {
                            Succeeded = false,
                            FailureDetail = "retained-conflict-quarantined",
                            SopInstanceUid = incomingRecord.SopInstanceUid,
                            InternalInstanceId = incomingRecord.InternalInstanceId,
                            QuarantinePath = destinationConflictQuarantinePath,
                            ExistingContentHash = storedBytes,
                            IncomingContentHash = incomingRecord.ContentSha256
                        };
                    }
                }
                else
                {
                    // FailIfExists means a file created by another writer between the check and
                    // the copy makes CopyAsync throw, which ends in the outer catch as
                    // "registration-exception".
                    await cachedDicomFile.CopyAsync(
                        targetFolder,
                        destinationFileName,
                        NameCollisionOption.FailIfExists);
                    copiedIntoRepository = true;
                }

                // Logs a stale-path diagnostic when the existing index row points at a file path
                // the helper reports as absent, naming both the old path and the new one.
                var retainedFileExists = HasExistingRetainedFile(existingRecord);
                if (existingRecord != null
                    && !retainedFileExists
                    && !string.IsNullOrWhiteSpace(existingRecord.FilePath))
                {
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildRegistrationStalePathDiagnosticMessage(
                            incomingRecord.SopInstanceUid,
                            existingRecord.FilePath,
                            retainedFilePath,
                            incomingRecord.ContentSha256));
                }

                // A fresh copy, or a missing old file, makes the record point at the new
                // repository path. Otherwise the existing record's path is kept.
                incomingRecord.FilePath = copiedIntoRepository || !retainedFileExists
                    ? retainedFilePath
                    : existingRecord!.FilePath;

                // The index can still reject the upsert as a conflict, for instance after a
                // concurrent registration. The repository side is undone before quarantining.
                var upsertResult = await LocalDicomIndexStore.Instance.UpsertInstanceAsync(incomingRecord);
                if (upsertResult == LocalDicomIndexUpsertResult.Conflict)
                {
                    // The flag tells the helper whether this call created the destination file.
                    await DeleteRetainedCopyIfPresentAsync(targetFolder, destinationFileName, copiedIntoRepository);

                    var conflictingRecord = await LocalDicomIndexStore.Instance
                        .TryGetInstanceAsync(incomingRecord.SopInstanceUid, incomingRecord.ContentSha256);
                    // The hash re-read from the index is preferred; the earlier value is kept when
                    // the re-read finds nothing.
                    conflictingExistingHash = conflictingRecord?.ContentSha256 ?? conflictingExistingHash;

                    var upsertConflictQuarantinePath = await QuarantineConflictAsync(cachedDicomFile, incomingRecord);
                    await LocalDicomIndexStore.Instance.RecordConflictAsync(
                        incomingRecord,
                        conflictingExistingHash,
                        upsertConflictQuarantinePath);
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildConflictDiagnosticMessage(
                            incomingRecord.SopInstanceUid,
                            conflictingExistingHash,
                            incomingRecord.ContentSha256,
                            upsertConflictQuarantinePath));

                    return new LocalDicomRepositoryRegistrationResult
                    {
                        Succeeded = false,
                        FailureDetail = "retained-conflict-quarantined",
                        SopInstanceUid = incomingRecord.SopInstanceUid,
                        InternalInstanceId = incomingRecord.InternalInstanceId,
                        QuarantinePath = upsertConflictQuarantinePath,
                        ExistingContentHash = conflictingExistingHash,
                        IncomingContentHash = incomingRecord.ContentSha256
                    };
                }

                // Reconciliation runs only after a successful upsert; the call is not awaited
                // here.
                PatientReconciliationService.Instance.EvaluateRetainedInstanceAsync(incomingRecord);

                // ExistingContentHash is null when no exact (SOP UID, hash) match existed before
                // this call.
                return new LocalDicomRepositoryRegistrationResult
                {
                    Succeeded = true,
                    SopInstanceUid = incomingRecord.SopInstanceUid,
                    InternalInstanceId = incomingRecord.InternalInstanceId,
                    ExistingContentHash = existingRecord?.ContentSha256,
                    IncomingContentHash = incomingRecord.ContentSha256,
                    RegisteredRecord = incomingRecord
                };
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends here with a generic failure detail; the
                // exception itself goes only to the support diagnostic log.
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    "Failed to register cached DICOM into the retained repository.",
                    ex);
                return new LocalDicomRepositoryRegistrationResult
                {
                    Succeeded = false,
                    FailureDetail = "registration-exception"
                };
            }
        }

        /// <summary>
        /// Final stage for one cloud-received instance. row is the authoritative local index row
        /// and incoming is the record built from the received data. Each check returns early with
        /// its own FailureDetail, and only when all pass is the file registered and reopened from
        /// its repository path. branch and sourceKind are carried into diagnostics and metrics.
        /// </summary>
        internal async Task<LocalDicomRepositoryReceivePreflightResult> FinalizeCloudReceivedInstanceAsync(
            StorageFile workingFile,
            string sourceWorkingName,
            Guid appImageId,
            string branch,
            string sourceKind,
            LocalDicomIndexRecord incoming,
            LocalDicomIndexRecord? row)
        {
            // Starts the post-extract stage timer. Its end metric is emitted only at the success
            // point after the codestream precheck.
            var stageBench = EmitPostExtractStageStartMetric(sourceKind);
            // Without an authoritative row the call fails at once. Identifiers come from incoming,
            // which may itself be null, hence the null-conditional access.
            if (row == null)
            {
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = "missing-authoritative-local-row",
                    Branch = branch,
                    SopInstanceUid = incoming?.SopInstanceUid,
                    InternalInstanceId = incoming?.InternalInstanceId,
                    AuthoritativePatientId = incoming?.AuthoritativePatientId
                };
            }

            // The download is judged from the row's HTTP status, failure detail and response body.
            // An unverified download is logged and fails without deleting anything.
            if (!HasVerifiedDicomResponse(
                        row.HttpStatusCode,
                        row.FailureDetail,
                        row.ResponseBody))
            {
                // The logged path prefers the row's file path, then the working file's path, and
                // falls back to "-" when both are blank.
                var retainedPath = row.FilePath ?? workingFile?.Path;
                await App.AppendSupportDiagnosticAsync(
                    "Taiga",
                    $"[Taiga.Finding.UnverifiedDownload] branch={branch} sha256={ResolveSha256Prefix(row)} httpStatus={row.HttpStatusCode.ToString(CultureInfo.InvariantCulture)} retainedFile={(string.IsNullOrWhiteSpace(retainedPath) ? "-" : retainedPath)} detail={row.FailureDetail ?? string.Empty}",
                    null).ConfigureAwait(false);
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    Record = row,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = "unverified-download",
                    Branch = branch,
                    SopInstanceUid = row.SopInstanceUid ?? incoming?.SopInstanceUid,
                    InternalInstanceId = row.InternalInstanceId ?? incoming?.InternalInstanceId,
                    AuthoritativePatientId = row.AuthoritativePatientId ?? incoming?.AuthoritativePatientId
                };
            }

            // The patient scope guard receives identity preserved from both the row and the
            // incoming record, and checks the working file against it.
            var patientGuard = await EvaluatePatientScopeForCachedDicomAsync(
                workingFile,
                appImageId,
                branch,
                knownIdentity: PreserveIdentity(row, incoming)) ;
            // The guard's result is applied to the record only when a working file exists.
            if (workingFile != null)
            {
                ApplyPatientScopeToRecord(row ?? incoming, patientGuard, sourceKind, workingFile);
            }

            // The three known outcomes each bump a counter and emit a metric with the running
            // total. Any other disallowed outcome fails without a metric. In every case the
            // outcome string becomes the FailureDetail.
            if (!patientGuard.Allowed)
            {
                switch (patientGuard.Outcome)
                {
                    case "device-cross-patient-blocked":
                        // The counter is an instance field; the value after the increment is read
                        // with Interlocked.Read and reported as the metric.
                        _deviceCrossPatientBlocked++;
                        EmitRepositorySupportMetric(
                            "dicom.cloud.repository.device_cross_patient.count",
                            Interlocked.Read(ref _deviceCrossPatientBlocked),
                            new Dictionary<string, object>
                            {
                                ["Source"] = "DicomReceive/PatientGuard",
                                ["Event"] = "DeviceCrossPatientHold",
                                ["QuarantinePath"] = patientGuard.QuarantinePath ?? "-"
                            });
                        break;
                    case "patient-mismatch":
                        _wrongPatientRejected++;
                        EmitRepositorySupportMetric(
                            "dicom.cloud.repository.wrong_patient.count",
                            Interlocked.Read(ref _wrongPatientRejected),
                            new Dictionary<string, object>
                            {
                                ["Source"] = "DicomReceive/PatientGuard",
                                ["Event"] = "WrongPatientHold",
                                ["QuarantinePath"] = patientGuard.QuarantinePath ?? "-"
                            });
                        break;
                    case "invalid-dicom":
                        _invalidDicomRejected++;
                        EmitRepositorySupportMetric(
                            "dicom.cloud.repository.invalid.count",
                            Interlocked.Read(ref _invalidDicomRejected),
                            new Dictionary<string, object>
                            {
                                ["Source"] = "DicomReceive/PatientGuard",
                                ["Event"] = "InvalidDicomHold",
                                ["QuarantinePath"] = patientGuard.QuarantinePath ?? "-"
                            });
                        break;
                }

                // In this and the later failure results, incoming's identifiers take precedence
                // over the row's, the reverse of the unverified-download result.
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    Record = row,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = patientGuard.Outcome,
                    QuarantinePath = patientGuard.QuarantinePath,
                    Branch = branch,
                    SopInstanceUid = incoming?.SopInstanceUid ?? row.SopInstanceUid,
                    InternalInstanceId = incoming?.InternalInstanceId ?? row.InternalInstanceId,
                    AuthoritativePatientId = incoming?.AuthoritativePatientId ?? row.AuthoritativePatientId,
                    PatientGuardSummary = patientGuard.Summary
                };
            }

            // Checks that the working file still exists on disk, because the precheck below reads
            // it by path.
            if (string.IsNullOrWhiteSpace(workingFile?.Path) || !File.Exists(workingFile.Path))
            {
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    Record = row,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = "missing-retained-file",
                    Branch = branch,
                    SopInstanceUid = incoming?.SopInstanceUid ?? row.SopInstanceUid,
                    InternalInstanceId = incoming?.InternalInstanceId ?? row.InternalInstanceId,
                    AuthoritativePatientId = incoming?.AuthoritativePatientId ?? row.AuthoritativePatientId
                };
            }

            // Validate the CSJ2K transfer-stream codestream: transient
            // decoder faults keep the verified artifact (success preserved);
            // definitive codestream corruption discards the retained file.
            var csjVerdict = CsJ2kTransferStreamPrecheck.Validate(workingFile.Path);
            // A decoder exception is treated as transient: it is logged, counted with 1, and the
            // file continues on to registration.
            if (csjVerdict == CsJ2kTransferStreamPrecheck.OutcomeDecoderException)
            {
                await App.AppendSupportDiagnosticAsync(
                    "Taiga.Finding.TransientDecodeFailure",
                    $"detector={CsJ2kTransferStreamPrecheck.DetectorId} outcome={csjVerdict} sopInstanceUid={(row.SopInstanceUid ?? incoming?.SopInstanceUid ?? "-")} file={SanitizeDiagnosticPath(workingFile.Path)} action=keep-retained success-preserved",
                    null).ConfigureAwait(false);
                EmitRepositorySupportMetric(
                    "dicom.cloud.repository.transient_unvalidated.count",
                    1,
                    new Dictionary<string, object>
                    {
                        ["Source"] = "DicomReceive/CsJ2kTransferStreamPrecheck",
                        ["DetectorId"] = CsJ2kTransferStreamPrecheck.DetectorId,
                        ["Outcome"] = csjVerdict,
                        ["Action"] = "KeepRetained"
                    });
            }
            else if (csjVerdict == CsJ2kTransferStreamPrecheck.OutcomeCodestreamInvalid)
            {
                // A definitively invalid codestream is logged and counted, then the working file
                // is permanently deleted and the call fails with "codestream-invalid".
                await App.AppendSupportDiagnosticAsync(
                    "Taiga.Finding.CodestreamInvalid",
                    $"detector={CsJ2kTransferStreamPrecheck.DetectorId} outcome={csjVerdict} sopInstanceUid={(row.SopInstanceUid ?? incoming?.SopInstanceUid ?? "-")} file={SanitizeDiagnosticPath(workingFile.Path)} action=quarantine success-removed",
                    null).ConfigureAwait(false);
                EmitRepositorySupportMetric(
                    "dicom.cloud.repository.codestream_invalid_quarantined.count",
                    1,
                    new Dictionary<string, object>
                    {
                        ["Source"] = "DicomReceive/CsJ2kTransferStreamPrecheck",
                        ["DetectorId"] = CsJ2kTransferStreamPrecheck.DetectorId,
                        ["Outcome"] = csjVerdict,
                        ["Action"] = "QuarantineRetained"
                    });
                // A failed delete gets its own FailureDetail, so callers can tell that the invalid
                // file is still on disk.
                try
                {
                    await workingFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception cleanupEx)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "Taiga.Finding.CodestreamInvalid.CleanupFailed",
                        $"detector={CsJ2kTransferStreamPrecheck.DetectorId} sopInstanceUid={(row.SopInstanceUid ?? incoming?.SopInstanceUid ?? "-")} file={SanitizeDiagnosticPath(workingFile.Path)}",
                        cleanupEx).ConfigureAwait(false);
                    return new LocalDicomRepositoryReceivePreflightResult
                    {
                        SourceWorkingName = sourceWorkingName,
                        AppImageId = appImageId,
                        Record = row,
                        RetainedFile = workingFile,
                        Success = false,
                        FailureDetail = "codestream-invalid-cleanup-failed",
                        Branch = branch,
                        SopInstanceUid = incoming?.SopInstanceUid ?? row.SopInstanceUid,
                        InternalInstanceId = incoming?.InternalInstanceId ?? row.InternalInstanceId,
                        AuthoritativePatientId = incoming?.AuthoritativePatientId ?? row.AuthoritativePatientId
                    };
                }

                // Reached only after the delete succeeded; RetainedFile still refers to the
                // deleted file.
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    Record = row,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = "codestream-invalid",
                    Branch = branch,
                    SopInstanceUid = incoming?.SopInstanceUid ?? row.SopInstanceUid,
                    InternalInstanceId = incoming?.InternalInstanceId ?? row.InternalInstanceId,
                    AuthoritativePatientId = incoming?.AuthoritativePatientId ?? row.AuthoritativePatientId
                };
            }

            // Every other precheck verdict falls through to here, and the post-extract stage
            // closes as "ok".
            EmitPostExtractStageEndMetric(sourceKind, stageBench, outcome: "ok");

            // The repository stage is timed separately, always as frame 0.
            var repositoryBench = EmitCloudImageDoneStageStartMetric(frameNumber: 0, sourceKind);
            // The row is passed as the prebuilt record, so registration can reuse it instead of
            // rebuilding one from the file.
            var repositoryResult = await MoveCachedDicomIntoRepositoryAsync(
                workingFile,
                sourceWorkingName,
                appImageId,
                sourceKind,
                prebuiltRecord: row).ConfigureAwait(false);
            // A failure, or a success without a registered record, is reported with the
            // repository's failure detail, quarantine path and hashes.
            // "repository-register-failed" is used when no detail was given.
            if (!repositoryResult.Succeeded || repositoryResult.RegisteredRecord == null)
            {
                EmitCloudImageDoneStageEndMetric(repositoryBench, frameNumber: 0, sourceKind, outcome: repositoryResult.FailureDetail);
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    Record = row,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = repositoryResult.FailureDetail ?? "repository-register-failed",
                    QuarantinePath = repositoryResult.QuarantinePath,
                    ExistingContentHash = repositoryResult.ExistingContentHash,
                    IncomingContentHash = repositoryResult.IncomingContentHash,
                    Branch = branch,
                    SopInstanceUid = incoming?.SopInstanceUid ?? row.SopInstanceUid,
                    InternalInstanceId = incoming?.InternalInstanceId ?? row.InternalInstanceId,
                    AuthoritativePatientId = incoming?.AuthoritativePatientId ?? row.AuthoritativePatientId,
                    PatientGuardSummary = patientGuard.Summary
                };
            }

            EmitCloudImageDoneStageEndMetric(repositoryBench, frameNumber: 0, sourceKind, outcome: "ok");

            try
            {
                // Reopens the file by its registered path, so the returned RetainedFile is the
                // repository copy rather than the working file.
                workingFile = await StorageFile.GetFileFromPathAsync(repositoryResult.RegisteredRecord.FilePath);
            }
            catch (Exception ex)
            {
                // When reopening fails, the result still carries the working file and the
                // registered record, with "repository-reopen-failed".
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    "Failed to reopen retained repository file after registration.",
                    ex).ConfigureAwait(false);
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    SourceWorkingName = sourceWorkingName,
                    AppImageId = appImageId,
                    Record = repositoryResult.RegisteredRecord,
                    RetainedFile = workingFile,
                    Success = false,
                    FailureDetail = "repository-reopen-failed",
                    Branch = branch,
                    SopInstanceUid = repositoryResult.RegisteredRecord.SopInstanceUid,
                    InternalInstanceId = repositoryResult.RegisteredRecord.InternalInstanceId,
                    AuthoritativePatientId = repositoryResult.RegisteredRecord.AuthoritativePatientId
                };
            }

            // On success, Record stays the authoritative row, while the identifiers come from the
            // registered record.
            return new LocalDicomRepositoryReceivePreflightResult
            {
                SourceWorkingName = sourceWorkingName,
                AppImageId = appImageId,
                Record = row,
                RetainedFile = workingFile,
                Success = true,
                Branch = branch,
                SopInstanceUid = repositoryResult.RegisteredRecord.SopInstanceUid,
                InternalInstanceId = repositoryResult.RegisteredRecord.InternalInstanceId,
                AuthoritativePatientId = repositoryResult.RegisteredRecord.AuthoritativePatientId,
                PatientGuardSummary = patientGuard.Summary
            };
        }
    }
}
