/*
 * Runs three receive-time checks on an incoming DICOM file before import. Each returns null when
 * it does not apply, or a LocalDicomRepositoryReceivePreflightResult whose ContinueProcessing and
 * Outcome tell the caller whether to import, resume, wait or stop. The unsent-image check works
 * through the index store's unsent mark, a save claim from CaptureMgr and a queue lookup, and
 * hands the claim either to the caller or back to CaptureMgr. The stale-duplicate and DradeZa
 * checks re-register the cached file through TryRegisterCachedDicomDetailedAsync and turn its
 * failure details into outcomes. Each check writes support diagnostics along the way.
 */
using System;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
internal sealed partial class LocalDicomRepositoryService
{
    /// <summary>
    /// Decides whether a received file belongs to an image that was captured but not yet sent. It
    /// reads the unsent mark, tries to claim the save, checks the upload queue, and lets
    /// UnsentImageResume.Decide choose Resume, Skip or a waiting verdict.
    /// </summary>
    private static async Task<LocalDicomRepositoryReceivePreflightResult> CheckReceiveForUnsentImage
    (
        LocalDicomIndexRecord row,
        string sourceKind,
        string branch,
        Windows.Storage.StorageFile workingFile,
        LocalDicomIndexRecord incoming
    )
    {
        // Any failed guard means the check does not apply. It needs the "working-dicom-receive"
        // source kind, a row whose AppImageId parses to a non-empty Guid, and no durable cloud
        // original for that row.
        if
        (
          row == null
          ||
          !string.Equals(sourceKind, "working-dicom-receive", StringComparison.Ordinal)
          ||
          !Guid.TryParse(NormalizeText(row.AppImageId), out var parsedAppImageId)
          ||
          parsedAppImageId == Guid.Empty
          ||
          IsCloudOriginalDurable(row)
        )
        {
            return null;
        }

        bool isUnsent;
        // If the unsent mark cannot be read, the code reports Wait and returns the wait result
        // instead of treating the image as sent. The report's detail carries the exception type
        // name.
        try
        {
            isUnsent = await LocalDicomIndexStore.Instance.IsUnsentSaveAsync(parsedAppImageId);
        }
        catch (Exception ex)
        {
            await ReportUnsentImageCheckAsync
            (
                UnsentImageVerdict.Wait,
                "unsent-mark-unreadable:" + ex.GetType().Name,
                branch,
                parsedAppImageId,
                row,
                workingFile
            );
            return CreateUnsentWaitResult(row, incoming);
        }

        // When no unsent mark is set, nothing needs resuming and the caller's normal path goes on.
        if (!isUnsent)
        {
            return null;
        }

        // A token of 0L means the claim was not obtained, which the detail below calls
        // "save-in-flight". Any non-zero token must end up in the Resume result or be released
        // further down.
        var claimToken = CaptureMgr.TryClaimSave(parsedAppImageId);
        // The queue is only searched while the claim is held; otherwise false is used. The lookup
        // returns a nullable bool, and null is reported as "queue-folders-unknown".
        var queueRecordExists = claimToken != 0L
            ? StorageMgr.Instance.TryFindQueueRecordForImage(parsedAppImageId)
            : false;

        var verdict = UnsentImageResume.Decide(
            true,
            false,
            true,
            claimToken == 0L,
            queueRecordExists);

        // With token 0 the detail is "save-in-flight" whatever the queue says. With a held token,
        // a true queue lookup gives "queue-record-exists", a null one gives
        // "queue-folders-unknown", and a false one gives "unsent-mark".
        var verdictDetail = claimToken == 0L
            ? "save-in-flight"
            : queueRecordExists == true
                ? "queue-record-exists"
                : queueRecordExists == null
                    ? "queue-folders-unknown"
                    : "unsent-mark";

        // The verdict is reported before acting on it, so Resume, Skip and waiting verdicts are
        // all logged.
        await ReportUnsentImageCheckAsync
        (
            verdict,
            verdictDetail,
            branch,
            parsedAppImageId,
            row,
            workingFile
        );

        if (verdict == UnsentImageVerdict.Resume)
        {
            // The claim token goes to the caller inside the result and is not released here, so
            // the resumed import runs under the held claim.
            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = true,
                Outcome = "retained-unsent-resume",
                ResumeAppImageId = parsedAppImageId,
                ResumeClaimToken = claimToken,
                SopInstanceUid = incoming?.SopInstanceUid,
                InternalInstanceId = incoming?.InternalInstanceId,
                ExistingContentHash = row.ContentSha256,
                IncomingContentHash = incoming?.ContentSha256,
                ExistingFilePath = row.FilePath,
                ExistingAppImageId = row.AppImageId,
                ExistingRecord = row,
                IncomingRecord = incoming
            };
        }

        // For every verdict other than Resume, a held claim is given back so later saves of this
        // image are not blocked.
        if (claimToken != 0L)
        {
            CaptureMgr.ReleaseSave(parsedAppImageId, claimToken);
        }

        // Any verdict other than Resume or Skip makes the caller wait.
        if (verdict != UnsentImageVerdict.Skip)
        {
            return CreateUnsentWaitResult(row, incoming);
        }

        // On Skip the unsent mark is cleared. A failure there is swallowed and null is still
        // returned, so the file goes down the caller's normal path either way.
        try
        {
            await LocalDicomIndexStore.Instance.TryClearUnsentSaveAsync(parsedAppImageId);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Handles an incoming instance whose retained index entry is stale. If the stale record
    /// describes a saved image with no local copy, the saved copy is restored without import and
    /// processing stops. Otherwise the cached file is re-registered, and import continues unless
    /// the registration was quarantined as a conflict.
    /// </summary>
    private async Task<LocalDicomRepositoryReceivePreflightResult> CheckReceiveForStaleRetainedDuplicate(
          LocalDicomIndexRecord incomingRecord,
          LocalDicomIndexRecord staleRecord,
          StorageFile cachedDicomFile,
          string sourceKind,
          string? sourceWorkingName)
    {
        // staleRecord may be null, so its path is read once with null-propagation and reused in
        // every diagnostic and result below.
        var staleFilePath = staleRecord?.FilePath;
        await App.AppendSupportDiagnosticAsync(
            "LocalDicomRepository",
            BuildStaleRetainedDuplicateDiagnosticMessage(
                incomingRecord?.SopInstanceUid,
                staleFilePath,
                incomingRecord?.ContentSha256),
            null);

        // DicomStoreEviction decides from the stale record's retention state, source kind,
        // identifiers and cloud durability whether this is a saved image whose local file was
        // evicted.
        if (LORVIDEX.Core.Ingest.DicomStoreEviction.IsSavedImageWithoutLocalCopy(
                staleRecord?.RetentionState,
                false,
                staleRecord?.SourceKind,
                staleRecord?.SopInstanceUid,
                staleRecord?.AppImageId,
                IsCloudOriginalDurable(staleRecord)))
        {
            var restoreResult = await RestoreSavedCopyWithoutImportAsync(cachedDicomFile, incomingRecord, staleRecord);
            // A conflicting retained copy ends processing. Hashes from the restore result are used
            // first, with the stale and incoming record hashes as fallbacks.
            if (string.Equals(restoreResult?.FailureDetail, "retained-conflict-quarantined", StringComparison.Ordinal))
            {
                return
                    new LocalDicomRepositoryReceivePreflightResult
                    {
                        ContinueProcessing = false,
                        Outcome = "retained-conflict-quarantined",
                        SopInstanceUid = incomingRecord.SopInstanceUid,
                        InternalInstanceId = incomingRecord.InternalInstanceId,
                        ExistingContentHash = restoreResult.ExistingContentHash ?? staleRecord?.ContentSha256,
                        IncomingContentHash = restoreResult.IncomingContentHash ?? incomingRecord.ContentSha256,
                        ExistingRecord = staleRecord,
                        QuarantinePath = restoreResult.QuarantinePath
                    };
            }

            // Any other restore outcome, including failure, still ends in the already-saved
            // result. The diagnostic appends restored=true/false and the failure detail, or "n/a"
            // when there is none.
            await App.AppendSupportDiagnosticAsync(
                "LocalDicomRepository",
                BuildEvictedDuplicateDiagnosticMessage(
                    incomingRecord?.SopInstanceUid,
                    staleRecord,
                    incomingRecord?.ContentSha256,
                    sourceKind) + $" staleRetainedPath=true restored={((restoreResult?.Succeeded ?? false) ? "true" : "false")} restoreFailure={restoreResult?.FailureDetail ?? "n/a"}",
                null);
            // The path comes from the restore's registered record and passes through
            // ExistingFileOrNull, so it is null when nothing was registered.
            return CreateAlreadySavedWithoutLocalCopyResult(
                incomingRecord,
                staleRecord,
                ExistingFileOrNull(restoreResult?.RegisteredRecord?.FilePath));
        }

        // Guid.Empty is passed as the image id here, while the DradeZa check passes a matched id.
        var restored = await TryRegisterCachedDicomDetailedAsync(cachedDicomFile, sourceWorkingName, Guid.Empty, sourceKind, incomingRecord);
        if (restored?.Succeeded ?? false)
        {
            // The index is re-read by SOP Instance UID and content hash so the result reflects the
            // row just registered. If that lookup finds nothing, the path and record are null.
            var restoredRecord = await LocalDicomIndexStore.Instance.TryGetInstanceAsync(incomingRecord.SopInstanceUid, incomingRecord.ContentSha256);
            var restoredFilePath = restoredRecord?.FilePath;
            await App.AppendSupportDiagnosticAsync(
                "LocalDicomRepository",
                BuildRestoredRetainedDuplicateDiagnosticMessage(
                    incomingRecord.SopInstanceUid,
                    staleFilePath,
                    restoredFilePath,
                    incomingRecord.ContentSha256),
                null);
            // The stale entry was repaired from the cached file, so the import goes on with the
            // restored record as the existing one.
            return
                new LocalDicomRepositoryReceivePreflightResult
                {
                    ContinueProcessing = true,
                    Outcome = "retained-duplicate-restored-continue-import",
                    SopInstanceUid = incomingRecord.SopInstanceUid,
                    InternalInstanceId = incomingRecord.InternalInstanceId,
                    ExistingContentHash = staleRecord?.ContentSha256,
                    IncomingContentHash = incomingRecord.ContentSha256,
                    ExistingFilePath = restoredFilePath,
                    ExistingRecord = restoredRecord,
                    IncomingRecord = incomingRecord
                };
        }

        // A conflict found during registration stops processing and keeps the stale path and
        // record for reporting.
        if (string.Equals(restored?.FailureDetail, "retained-conflict-quarantined", StringComparison.Ordinal))
        {
            return
                new LocalDicomRepositoryReceivePreflightResult
                {
                    ContinueProcessing = false,
                    Outcome = "retained-conflict-quarantined",
                    SopInstanceUid = incomingRecord.SopInstanceUid,
                    InternalInstanceId = incomingRecord.InternalInstanceId,
                    ExistingContentHash = restored.ExistingContentHash ?? staleRecord?.ContentSha256,
                    IncomingContentHash = restored.IncomingContentHash ?? incomingRecord.ContentSha256,
                    ExistingFilePath = staleFilePath,
                    ExistingRecord = staleRecord,
                    QuarantinePath = restored.QuarantinePath
                };
        }

        await App.AppendSupportDiagnosticAsync(
            "LocalDicomRepository",
            BuildStaleRetainedRestoreFailedDiagnosticMessage(
                incomingRecord?.SopInstanceUid,
                staleFilePath,
                incomingRecord?.ContentSha256,
                restored?.FailureDetail),
            null);

        // Every other registration failure still continues the import. The outcome notes that the
        // indexed file was missing, and QuarantinePath is carried along when registration set one.
        return
            new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = true,
                Outcome = "retained-index-file-missing-continue-import",
                SopInstanceUid = incomingRecord.SopInstanceUid,
                InternalInstanceId = incomingRecord.InternalInstanceId,
                ExistingContentHash = staleRecord?.ContentSha256,
                IncomingContentHash = incomingRecord.ContentSha256,
                ExistingFilePath = staleFilePath,
                ExistingRecord = staleRecord,
                QuarantinePath = restored?.QuarantinePath,
                IncomingRecord = incomingRecord
            };
    }

    /// <summary>
    /// Checks whether the incoming instance already exists in DradeZa. A match is registered
    /// locally under the matched image id, the cloud original is reconciled, and the file is
    /// skipped. Every non-null result from this method stops processing. Null means the check did
    /// not apply or found no match.
    /// </summary>
    private async Task<LocalDicomRepositoryReceivePreflightResult> 
    CheckReceiveForDradeZaDuplicate
    (
        string sourceKind,
        LocalDicomIndexRecord? incomingRecord,
        LocalDicomPresenceCheckStats stats,
        StorageFile cachedDicomFile,
        string? sourceWorkingName
    )
    {
        // Only source kinds accepted by ShouldCheckDradeZaPresenceForIncoming are checked, and a
        // non-blank SOP Instance UID is required for the lookup.
        if (!ShouldCheckDradeZaPresenceForIncoming(sourceKind) ||
            incomingRecord == null ||
            string.IsNullOrWhiteSpace(incomingRecord.SopInstanceUid))
        {
            return null;
        }

        var dradeZaMatch = await TryFindDradeZaMatchForCachedDicomAsync(
            cachedDicomFile,
            sourceKind,
            incomingRecord.SopInstanceUid,
            stats);
        // A match carrying an empty image id counts as no match, so the file is imported normally.
        if (dradeZaMatch == null || dradeZaMatch.AppImageId == Guid.Empty)
        {
            return null;
        }

        // The cached file is linked to the matched DradeZa image id rather than to a new one.
        var dradeZaRegistration = await TryRegisterCachedDicomDetailedAsync(
            cachedDicomFile,
            sourceWorkingName,
            dradeZaMatch.AppImageId,
            sourceKind,
            incomingRecord);

        // A conflicting retained copy was quarantined, so processing stops. The existing hash
        // comes only from the registration result.
        if (string.Equals(dradeZaRegistration?.FailureDetail, "retained-conflict-quarantined", StringComparison.Ordinal))
        {
            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = false,
                Outcome = "retained-conflict-quarantined",
                SopInstanceUid = incomingRecord.SopInstanceUid,
                InternalInstanceId = incomingRecord.InternalInstanceId,
                ExistingContentHash = dradeZaRegistration.ExistingContentHash,
                IncomingContentHash = dradeZaRegistration.IncomingContentHash ?? incomingRecord.ContentSha256,
                QuarantinePath = dradeZaRegistration.QuarantinePath
            };
        }

        // The "missing-record" failure detail becomes the retained-invalid-quarantined outcome,
        // with its quarantine path.
        if (string.Equals(dradeZaRegistration?.FailureDetail, "missing-record", StringComparison.Ordinal))
        {
            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = false,
                Outcome = "retained-invalid-quarantined",
                SopInstanceUid = incomingRecord.SopInstanceUid,
                InternalInstanceId = incomingRecord.InternalInstanceId,
                IncomingContentHash = incomingRecord.ContentSha256,
                QuarantinePath = dradeZaRegistration.QuarantinePath
            };
        }

        // Any other failure, including a null registration, is logged and stops processing. No
        // retry or fallback import happens here.
        if (!(dradeZaRegistration?.Succeeded ?? false))
        {
            await App.AppendSupportDiagnosticAsync(
                "LocalDicomRepository",
                BuildDradeZaDuplicateRegistrationFailedDiagnosticMessage(
                    incomingRecord.SopInstanceUid,
                    incomingRecord.ContentSha256,
                    dradeZaMatch,
                    dradeZaRegistration?.FailureDetail),
                null);

            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = false,
                Outcome = "dradeza-duplicate-retained-link-failed",
                SopInstanceUid = incomingRecord.SopInstanceUid,
                InternalInstanceId = incomingRecord.InternalInstanceId,
                IncomingContentHash = incomingRecord.ContentSha256,
                ExistingAppImageId = dradeZaMatch.AppImageId.ToString(),
                QuarantinePath = dradeZaRegistration?.QuarantinePath
            };
        }

        // Reconciliation uses the matched image id and cloud URL, and its result does not affect
        // the outcome.
        await TryReconcileCloudOriginalAsync(
            "LocalDicomRepository.inbound-c-store-presence-check",
            dradeZaMatch.AppImageId,
            dradeZaMatch.CloudHdImgUrl).ConfigureAwait(false);

        // The record is re-read only to fill the diagnostic and result fields, and it may be null.
        var existingDradeZaRecord = await LocalDicomIndexStore.Instance
            .TryGetInstanceAsync(incomingRecord.SopInstanceUid, incomingRecord.ContentSha256)
            .ConfigureAwait(false);

        await App.AppendSupportDiagnosticAsync(
            "LocalDicomRepository",
            BuildDradeZaDuplicateSkippedDiagnosticMessage(
                incomingRecord.SopInstanceUid,
                existingDradeZaRecord?.FilePath,
                incomingRecord.ContentSha256,
                dradeZaMatch),
            null);

        // The instance already exists in DradeZa and is now linked locally, so the import is
        // skipped.
        return new LocalDicomRepositoryReceivePreflightResult
        {
            ContinueProcessing = false,
            Outcome = "dradeza-duplicate-skipped",
            SopInstanceUid = incomingRecord.SopInstanceUid,
            InternalInstanceId = incomingRecord.InternalInstanceId,
            ExistingContentHash = existingDradeZaRecord?.ContentSha256,
            IncomingContentHash = incomingRecord.ContentSha256,
            ExistingFilePath = existingDradeZaRecord?.FilePath,
            ExistingAppImageId = dradeZaMatch.AppImageId.ToString(),
            ExistingRecord = existingDradeZaRecord
        };
    }
}
}
