/*
 * Decides, before a received DICOM file from the cache is ingested, whether ingest should go on.
 * It builds an index record from the file and compares it with rows already in the local index
 * store, by SOP instance UID and content hash. The method checks its cases in a fixed order. First
 * a file that yields no record, then a UID with no exact-hash row, where it looks at a sibling
 * with different content, other rows for the UID, an optional cloud presence check, and finally a
 * new instance. Last comes an exact row that is evicted or retained. Each branch returns a
 * preflight result whose ContinueProcessing flag and Outcome string tell the caller what to do,
 * and most branches first write a support diagnostic line. Any exception inside the checks falls
 * back to continuing normal ingest.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>
        /// Returns a result for every path and never throws from the checks inside the try.
        /// senderKeepsLocalCopyPromise is only invoked in the evicted exact-match branch, and
        /// deferDradeZaPresenceCheck only reaches CloudPresenceCheck.ShouldRunAtReceive.
        /// </summary>
        public async Task<LocalDicomRepositoryReceivePreflightResult> PreflightReceivedCachedDicomFileAsync(
            StorageFile cachedDicomFile,
            string sourceWorkingName,
            string sourceKind,
            Func<bool> senderKeepsLocalCopyPromise,
            bool deferDradeZaPresenceCheck = false)
        {
            // A null file does not stop ingest: ContinueProcessing is true with outcome
            // "missing-cached-file", and no record, hashes or existing row are set on the result.
            if (cachedDicomFile == null)
            {
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    ContinueProcessing = true,
                    Outcome = "missing-cached-file"
                };
            }

            // Everything after this point shares one catch, which turns any failure into a
            // continue result instead of a skip.
            try
            {
                // The index store is initialized before the first lookup, because each later query
                // depends on it.
                await LocalDicomIndexStore.Instance.InitializeAsync().ConfigureAwait(false);

                // The built record supplies the two lookup keys used below, SopInstanceUid and
                // ContentSha256, and also the InternalInstanceId copied into most results.
                var incomingRecord = await BuildRecordAsync(cachedDicomFile, sourceWorkingName, Guid.Empty, sourceKind).ConfigureAwait(false);
                // A file that cannot produce a record is not passed on. It is quarantined with
                // reason "missing-record" and processing stops.
                if (incomingRecord == null)
                {
                    // The quarantine path is returned so the caller can report where the file
                    // went.
                    var quarantinePath = await QuarantineInvalidFileAsync(cachedDicomFile, "missing-record").ConfigureAwait(false);
                    return new LocalDicomRepositoryReceivePreflightResult
                    {
                        ContinueProcessing = false,
                        Outcome = "retained-invalid-quarantined",
                        QuarantinePath = quarantinePath
                    };
                }

                // The exact lookup matches on both UID and hash, so null here means no row has
                // this UID and hash pair, although rows with the same UID may still exist.
                var existing = await LocalDicomIndexStore.Instance.TryGetInstanceAsync(incomingRecord.SopInstanceUid, incomingRecord.ContentSha256).ConfigureAwait(false);
                if (existing == null)
                {
                    // This second query fetches every row for the UID whatever its hash, for the
                    // sibling and refresh checks below.
                    var sopRows = await LocalDicomIndexStore.Instance.TryGetInstancesBySopAsync(incomingRecord.SopInstanceUid).ConfigureAwait(false);
                    // When a row is returned, each branch below treats it as a stored copy of the
                    // same SOP instance carrying a different content hash.
                    var differentContentSibling = FindDifferentContentSibling(sopRows, incomingRecord.ContentSha256);
                    if (differentContentSibling != null)
                    {
                        // A retained sibling whose content differs only in its
                        // metadata is treated as a duplicate of the stored copy,
                        // unless the unsent retained image can be resolved.
                        if (string.Equals(differentContentSibling.RetentionState, "retained", StringComparison.OrdinalIgnoreCase) &&
                            HasExistingRetainedFile(differentContentSibling) &&
                            !ShouldContinueRetainedDuplicateForCloudImport(sourceKind, differentContentSibling) &&
                            await IsMetaOnlyEquivalentAsync(cachedDicomFile, differentContentSibling).ConfigureAwait(false))
                        {
                            // The same resolver is called with tag "exact" on the exact-match
                            // path. Any non-null result is returned as is and takes the place of
                            // the skip result below.
                            var savedCopyResult = await TryResolveUnsentRetainedImageAsync(
                                sourceKind,
                                differentContentSibling,
                                incomingRecord,
                                cachedDicomFile,
                                "meta-only-sibling").ConfigureAwait(false);
                            if (savedCopyResult != null)
                            {
                                return savedCopyResult;
                            }
                            // Both hashes and the existing file path go into the log, with
                            // "(none)" for nulls, so the skip can be traced afterwards.
                            await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "stage=receive-preflight outcome=retained-duplicate-skipped detail=meta-only-difference sopInstanceUid=" + incomingRecord.SopInstanceUid + " existingHash=" + (differentContentSibling.ContentSha256 ?? "(none)") + " incomingHash=" + (incomingRecord.ContentSha256 ?? "(none)") + " existingFile=" + (differentContentSibling.FilePath ?? "(none)")).ConfigureAwait(false);
                            // ContinueProcessing is false. ExistingRecord carries the sibling, not
                            // an exact match, so callers see the row the incoming file was judged
                            // equal to.
                            return new LocalDicomRepositoryReceivePreflightResult
                            {
                                ContinueProcessing = false,
                                Outcome = "retained-duplicate-skipped",
                                SopInstanceUid = incomingRecord.SopInstanceUid,
                                InternalInstanceId = incomingRecord.InternalInstanceId,
                                ExistingContentHash = differentContentSibling.ContentSha256,
                                IncomingContentHash = incomingRecord.ContentSha256,
                                ExistingFilePath = differentContentSibling.FilePath,
                                ExistingAppImageId = differentContentSibling.AppImageId,
                                ExistingRecord = differentContentSibling
                            };
                        }

                        // An evicted metadata-only twin whose stored dataset
                        // hash matches the incoming file is already saved:
                        // skip the re-import without restoring the stored copy.
                        if (DicomStoreEviction.IsEvictedState(differentContentSibling.RetentionState) &&
                            !ShouldContinueRetainedDuplicateForCloudImport(sourceKind, differentContentSibling))
                        {
                            // The lookup is keyed by the sibling's InternalInstanceId. A blank
                            // result skips the twin test entirely, and the sibling then goes on to
                            // the nonconformant and conflict checks.
                            var evictedFileHash = await LocalDicomIndexStore.Instance.TryGetEvictedDatasetHashAsync(
                                differentContentSibling.InternalInstanceId).ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(evictedFileHash))
                            {
                                // This dataset hash is computed from the file path on the thread
                                // pool. It is compared with the stored evicted hash, not with
                                // ContentSha256, which is why two different content hashes can
                                // still count as a twin.
                                var incomingFileHash = await Task.Run(() => LORVIDEX.Dicom.DicomDatasetHash.TryComputeSha256(cachedDicomFile.Path)).ConfigureAwait(false);
                                if (DicomStoreEviction.IsEvictedMetaOnlyTwin(
                                        differentContentSibling.RetentionState,
                                        differentContentSibling.SourceKind,
                                        differentContentSibling.SopInstanceUid,
                                        differentContentSibling.AppImageId,
                                        IsCloudOriginalDurable(differentContentSibling),
                                        evictedFileHash,
                                        incomingFileHash))
                                {
                                    await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "stage=receive-preflight outcome=retained-duplicate-skipped detail=meta-only-difference-evicted-sibling sopInstanceUid=" + incomingRecord.SopInstanceUid + " existingHash=" + (differentContentSibling.ContentSha256 ?? "(none)") + " incomingHash=" + (incomingRecord.ContentSha256 ?? "(none)") + " internalInstanceId=" + (differentContentSibling.InternalInstanceId ?? "(none)") + " appImageId=" + (differentContentSibling.AppImageId ?? "(none)") + " datasetHash=" + evictedFileHash).ConfigureAwait(false);
                                    // No restored path is passed, because this branch never writes
                                    // a local copy.
                                    return CreateAlreadySavedWithoutLocalCopyResult(incomingRecord, differentContentSibling, null);
                                }
                            }
                        }

                        // A nonconformant sibling with the same SOP UID
                        // continues as a new instance; any other sibling with
                        // different content is quarantined as a conflict.
                        if (LORVIDEX.Core.Ingest.RetainedRegistration.ShouldRetainNonConformantSopSibling(
                                sourceKind,
                                incomingRecord.SopInstanceUid,
                                differentContentSibling.ContentSha256,
                                incomingRecord.ContentSha256))
                        {
                            // A nonconformant sibling is logged with both hashes and the incoming
                            // InternalInstanceId before the continue result is built.
                            await App.AppendSupportDiagnosticAsync(
                                "LocalDicomRepository",
                                BuildNonConformantSiblingDiagnosticMessage(
                                    incomingRecord.SopInstanceUid,
                                    differentContentSibling.ContentSha256,
                                    incomingRecord.ContentSha256,
                                    incomingRecord.InternalInstanceId)).ConfigureAwait(false);
                            // The sibling row is attached so later processing can see which stored
                            // row shares the UID.
                            return CreateContinuePreflightResult(
                                incomingRecord,
                                "new-nonconformant-sop-sibling",
                                differentContentSibling);
                        }

                        // The order matters: the file is quarantined first, so its path can be
                        // stored with the conflict row and written to the diagnostic.
                        string sopQuarantinePath = await QuarantineConflictAsync(cachedDicomFile, incomingRecord).ConfigureAwait(false);
                        await LocalDicomIndexStore.Instance.RecordConflictAsync(incomingRecord, differentContentSibling.ContentSha256, sopQuarantinePath).ConfigureAwait(false);
                        await App.AppendSupportDiagnosticAsync(
                            "LocalDicomRepository",
                            BuildConflictDiagnosticMessage(
                                incomingRecord.SopInstanceUid,
                                differentContentSibling.ContentSha256,
                                incomingRecord.ContentSha256,
                                sopQuarantinePath)).ConfigureAwait(false);
                        // ContinueProcessing is false. QuarantinePath points at the moved incoming
                        // file, while ExistingFilePath still points at the stored sibling.
                        return new LocalDicomRepositoryReceivePreflightResult
                        {
                            ContinueProcessing = false,
                            Outcome = "retained-conflict-quarantined",
                            SopInstanceUid = incomingRecord.SopInstanceUid,
                            InternalInstanceId = incomingRecord.InternalInstanceId,
                            ExistingContentHash = differentContentSibling.ContentSha256,
                            IncomingContentHash = incomingRecord.ContentSha256,
                            ExistingFilePath = differentContentSibling.FilePath,
                            ExistingAppImageId = differentContentSibling.AppImageId,
                            ExistingRecord = differentContentSibling,
                            QuarantinePath = sopQuarantinePath
                        };
                    }

                    // This is reached only when no different-content sibling was found. The null
                    // check covers a query that returned no list, and only the first row is handed
                    // on.
                    if (sopRows != null && sopRows.Count > 0)
                    {
                        // Rows exist for this SOP UID but none matched the
                        // exact content: continue so the stored row is refreshed.
                        return CreateContinuePreflightResult(incomingRecord, "existing-sop-row-needs-exact-refresh", sopRows[0]);
                    }

                    // Whether the cloud presence check runs is decided by ShouldRunAtReceive from
                    // sourceKind and the defer flag. A null result means no duplicate was found
                    // and control falls through.
                    if (CloudPresenceCheck.ShouldRunAtReceive(sourceKind, deferDradeZaPresenceCheck))
                    {
                        var existingImageResult = await TrySkipExistingDradeZaDuplicateAsync(cachedDicomFile, sourceWorkingName, sourceKind, incomingRecord, null).ConfigureAwait(false);
                        if (existingImageResult != null)
                        {
                            return existingImageResult;
                        }
                    }

                    // No row exists for this UID at all, so the file is handled as a new instance.
                    return CreateContinuePreflightResult(incomingRecord, "new-instance");
                }

                // From here on a row matched both UID and hash. The hash is compared again,
                // ignoring case, before each special case, and a mismatch leads to the refresh
                // result at the end.
                var existingContentHash = existing.ContentSha256;
                if (string.Equals(existingContentHash, incomingRecord.ContentSha256, StringComparison.OrdinalIgnoreCase) &&
                    DicomStoreEviction.IsEvictedState(existing.RetentionState))
                {
                    // existingFilePresent is passed as a constant false, because an evicted row is
                    // not expected to have its local file.
                    if (DicomStoreEviction.IsSavedImageWithoutLocalCopy(
                            existing.RetentionState,
                            existingFilePresent: false,
                            existing.SourceKind,
                            existing.SopInstanceUid,
                            existing.AppImageId,
                            IsCloudOriginalDurable(existing)))
                    {
                        // These defaults are logged as they stand when the sender does not promise
                        // to keep a local copy.
                        string restoredFilePath = null;
                        string restoreResult = "not-requested";
                        // A null promise counts as false, and the promise is only invoked once the
                        // row is confirmed saved without a local copy.
                        if (senderKeepsLocalCopyPromise != null && senderKeepsLocalCopyPromise())
                        {
                            var restoreResultValue = await RestoreSavedCopyWithoutImportAsync(cachedDicomFile, incomingRecord, existing).ConfigureAwait(false);
                            // A path is kept only when ExistingFileOrNull accepts the registered
                            // record's path, so a success without a usable file still returns
                            // null.
                            restoredFilePath = ExistingFileOrNull(restoreResultValue?.RegisteredRecord?.FilePath);
                            // On failure, the restore's own FailureDetail is preferred, and
                            // "restore-failed" is used when none is given, for example when the
                            // restore returned null.
                            restoreResult = restoreResultValue?.Succeeded == true
                                ? "restored-for-local-retained-commitment"
                                : (restoreResultValue?.FailureDetail ?? "restore-failed");
                            // The restore is stamped only when both the restore succeeded and a
                            // file path survived.
                            if (restoreResultValue?.Succeeded == true && restoredFilePath != null)
                            {
                                try
                                {
                                    await LocalDicomIndexStore.Instance.RecordRestoredForCommitmentAsync(existing.InternalInstanceId, restoredFilePath).ConfigureAwait(false);
                                }
                                catch (Exception restoreStampException)
                                {
                                    // A stamping failure does not undo the restore or fail the
                                    // preflight. Only the exception type name is appended to the
                                    // logged result, and the restored path is still returned.
                                    restoreResult = restoreResult + " restoreStamp=" + restoreStampException.GetType().Name;
                                }
                            }
                        }

                        await App.AppendSupportDiagnosticAsync(
                            "LocalDicomRepository",
                            BuildEvictedDuplicateDiagnosticMessage(incomingRecord.SopInstanceUid, existing, incomingRecord.ContentSha256, sourceKind) +
                            " restore=" + restoreResult).ConfigureAwait(false);
                        // The restored path, or null, goes on the result so the caller knows
                        // whether a local copy now exists.
                        return CreateAlreadySavedWithoutLocalCopyResult(incomingRecord, existing, restoredFilePath);
                    }

                    // An evicted row that cannot be confirmed as saved is only logged, with its
                    // cloud durability. The method then falls through rather than returning, and
                    // ingest continues normally.
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        "stage=receive-preflight outcome=evicted-row-not-confirmed sopInstanceUid=" + incomingRecord.SopInstanceUid +
                        " internalInstanceId=" + (existing.InternalInstanceId ?? "(none)") +
                        " appImageId=" + (existing.AppImageId ?? "(none)") +
                        " sourceKind=" + (sourceKind ?? "(none)") +
                        " cloudDurability=" + DescribeCloudOriginalDurability(existing) +
                        " action=continue-normal-ingest").ConfigureAwait(false);
                }

                // This is the exact-duplicate case for a row still held locally under the
                // "retained" state.
                if (string.Equals(existingContentHash, incomingRecord.ContentSha256, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.RetentionState, "retained", StringComparison.OrdinalIgnoreCase))
                {
                    // A retained row whose file is gone is handed to the stale-retained restore,
                    // and its result is returned directly.
                    if (!HasExistingRetainedFile(existing))
                    {
                        return await TryRestoreStaleRetainedDuplicateAsync(cachedDicomFile, sourceWorkingName, sourceKind, incomingRecord, existing).ConfigureAwait(false);
                    }

                    // Even an exact retained duplicate continues when a cloud import is still
                    // needed. Both records are attached so the import can reuse the stored row.
                    if (ShouldContinueRetainedDuplicateForCloudImport(sourceKind, existing))
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "LocalDicomRepository",
                            BuildDuplicateNeedsCloudImportDiagnosticMessage(
                                incomingRecord.SopInstanceUid,
                                existing.FilePath,
                                incomingRecord.ContentSha256,
                                DescribeCloudOriginalDurability(existing))).ConfigureAwait(false);
                        return new LocalDicomRepositoryReceivePreflightResult
                        {
                            ContinueProcessing = true,
                            Outcome = "retained-duplicate-needs-cloud-import",
                            SopInstanceUid = incomingRecord.SopInstanceUid,
                            InternalInstanceId = incomingRecord.InternalInstanceId,
                            ExistingContentHash = existingContentHash,
                            IncomingContentHash = incomingRecord.ContentSha256,
                            ExistingFilePath = existing.FilePath,
                            ExistingAppImageId = existing.AppImageId,
                            ExistingRecord = existing,
                            IncomingRecord = incomingRecord
                        };
                    }

                    // A C-STORE receive whose retained copy was never saved
                    // continues the import instead of being skipped as an
                    // already-saved duplicate.
                    if (LORVIDEX.Core.Ingest.CloudPresenceCheck.IsUnsavedCStoreReceive(
                            sourceKind,
                            existing.SourceKind,
                            HasAppImageIdentity(existing),
                            IsCloudOriginalDurable(existing),
                            cachedDicomFile.Name,
                            existing.InternalInstanceId))
                    {
                        // NormalizeText results fall back to "(unknown)" in the log line.
                        await App.AppendSupportDiagnosticAsync(
                            "LocalDicomRepository",
                            $"stage=receive-preflight outcome=unsaved-c-store-receive-recovered sopInstanceUid={NormalizeText(incomingRecord.SopInstanceUid) ?? "(unknown)"} workingFile={NormalizeText(cachedDicomFile.Name) ?? "(unknown)"} retainedPath={NormalizeText(existing.FilePath) ?? "(unknown)"} detail=received-by-c-store-never-saved-import-continues").ConfigureAwait(false);
                        // RecoveredUnsavedCStoreReceive is set only on this path, marking the
                        // continued ingest as recovery of an unsaved C-STORE receive.
                        return new LocalDicomRepositoryReceivePreflightResult
                        {
                            ContinueProcessing = true,
                            Outcome = "unsaved-c-store-receive-recovered",
                            RecoveredUnsavedCStoreReceive = true,
                            SopInstanceUid = incomingRecord.SopInstanceUid,
                            InternalInstanceId = incomingRecord.InternalInstanceId,
                            ExistingContentHash = existingContentHash,
                            IncomingContentHash = incomingRecord.ContentSha256,
                            ExistingFilePath = existing.FilePath,
                            ExistingRecord = existing,
                            IncomingRecord = incomingRecord
                        };
                    }

                    // Same resolver as for the metadata-only sibling, tagged "exact". A non-null
                    // result replaces the skip below.
                    var existingCopyResult = await TryResolveUnsentRetainedImageAsync(
                        sourceKind,
                        existing,
                        incomingRecord,
                        cachedDicomFile,
                        "exact").ConfigureAwait(false);
                    if (existingCopyResult != null)
                    {
                        return existingCopyResult;
                    }

                    // This is the plain duplicate case: the stored file exists, no cloud import is
                    // needed, and the resolver returned nothing.
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildDuplicateDiagnosticMessage(incomingRecord.SopInstanceUid, existing.FilePath, incomingRecord.ContentSha256)).ConfigureAwait(false);
                    // ContinueProcessing is false and ExistingRecord is the exact row. Unlike the
                    // continue results, IncomingRecord is not set here.
                    return new LocalDicomRepositoryReceivePreflightResult
                    {
                        ContinueProcessing = false,
                        Outcome = "retained-duplicate-skipped",
                        SopInstanceUid = incomingRecord.SopInstanceUid,
                        InternalInstanceId = incomingRecord.InternalInstanceId,
                        ExistingContentHash = existingContentHash,
                        IncomingContentHash = incomingRecord.ContentSha256,
                        ExistingFilePath = existing.FilePath,
                        ExistingAppImageId = existing.AppImageId,
                        ExistingRecord = existing
                    };
                }

                // An exact row in any other retention state, or one that did not match on the
                // case-insensitive hash compare, continues with outcome
                // "existing-row-needs-refresh".
                return CreateContinuePreflightResult(incomingRecord, "existing-row-needs-refresh");
            }
            catch (Exception ex)
            {
                // The exception is logged with the diagnostic. The result only sets
                // ContinueProcessing and Outcome, so no UID, hashes or records reach the caller.
                await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "Incoming DICOM duplicate preflight failed; continuing normal ingest so protected processing can decide.", ex).ConfigureAwait(false);
                return new LocalDicomRepositoryReceivePreflightResult
                {
                    ContinueProcessing = true,
                    Outcome = "preflight-exception"
                };
            }
        }
    }
}
