/*
 * Turns files in a secondary folder into live observations and feeds them into the local queue.
 * CollectLiveObservationsAsync decides which files to stat on each pass. It uses two rotating
 * windows of at most 25 names each, one over baseline files and one over ledgered files, plus a
 * per-name observation cache and missing-row bookkeeping. It then drops files still matching their
 * baseline stamp and persists the baseline when needed. TryProcessSecondaryFileAsync takes one
 * validated snapshot and builds either a revision request on a completed queue row or a new queue
 * item that has passed the PS gate. It enqueues the request through mIntake, refreshes the
 * observation record for new items and kicks the queue coordinator. Both methods share state such
 * as mLiveObservationCache, mInitialUnledgeredBaseline and mLedger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Core.Oidc;
using LORVIDEX.Core.OptosLocal;
using Newtonsoft.Json;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Returns observations for discovered files that have a cached, ledgered or freshly probed
        /// stamp, minus files still matching their baseline. Whenever the run generation stops
        /// being active, it abandons the pass and returns an empty list.
        /// </summary>
        private async Task<List<OptosLocalFileObservation>> CollectLiveObservationsAsync(
            IReadOnlyList<SecondaryEntry> secondaryFiles,
            int generation,
            StorageFolder secondaryFolder)
        {
            // Baseline files are names held in mInitialUnledgeredBaseline; apart from a rotating
            // refresh window they are left out of discovery.
            var baselineFiles = secondaryFiles
                .Where(file => mInitialUnledgeredBaseline.ContainsKey(file.Name))
                .ToList();
            var baselineRefreshNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The window holds at most 25 names and wraps around. With 60 baseline files and the
            // cursor at 50, indices 50 to 59 and 0 to 14 are picked, and the cursor moves to
            // (50+25)%60 = 15.
            var baselineRefreshCount = Math.Min(25, baselineFiles.Count);
            for (var offset = 0; offset < baselineRefreshCount; offset++)
            {
                var index = (mBaselineRefreshCursor + offset) % baselineFiles.Count;
                baselineRefreshNames.Add(baselineFiles[index].Name);
            }
            // With no baseline files the loop above runs zero times, and this guard avoids a
            // modulo by zero.
            if (baselineFiles.Count > 0)
                mBaselineRefreshCursor = (mBaselineRefreshCursor + baselineRefreshCount) % baselineFiles.Count;

            // Discovery covers every non-baseline file plus this pass's baseline refresh window.
            var discoveryFiles = secondaryFiles
                .Where(file => !mInitialUnledgeredBaseline.ContainsKey(file.Name)
                    || baselineRefreshNames.Contains(file.Name))
                .ToList();
            var activeNames = new HashSet<string>(
                discoveryFiles.Select(file => file.Name),
                StringComparer.OrdinalIgnoreCase);
            // Cache entries for names outside discovery are dropped, including baseline files
            // outside the window. ToList copies the keys so removal does not disturb the
            // enumeration.
            foreach (var cachedName in mLiveObservationCache.Keys.Where(name => !activeNames.Contains(name)).ToList())
                mLiveObservationCache.Remove(cachedName);

            // The ledgered refresh window uses the same 25-name wraparound arithmetic but keeps
            // its own cursor.
            var ledgeredFiles = discoveryFiles
                .Where(file => mLedger.TryGet(file.Name, out _))
                .ToList();
            var ledgeredRefreshNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ledgeredRefreshCount = Math.Min(25, ledgeredFiles.Count);
            for (var offset = 0; offset < ledgeredRefreshCount; offset++)
            {
                var index = (mLedgeredRefreshCursor + offset) % ledgeredFiles.Count;
                ledgeredRefreshNames.Add(ledgeredFiles[index].Name);
            }
            if (ledgeredFiles.Count > 0)
                mLedgeredRefreshCursor = (mLedgeredRefreshCursor + ledgeredRefreshCount) % ledgeredFiles.Count;

            foreach (var file in discoveryFiles)
            {
                // The generation is checked before each file so a superseded run stops promptly.
                if (!IsRunActive(generation))
                    return new List<OptosLocalFileObservation>();

                var hasLedgerRow = mLedger.TryGet(file.Name, out var ledgeredRow);
                var hasCachedObservation = mLiveObservationCache.TryGetValue(file.Name, out var cachedObservation);
                // A ledgered file with no cache entry is seeded from its ledger row's size and
                // write time, so it has an observation without probing.
                if (!hasCachedObservation && hasLedgerRow)
                {
                    cachedObservation = new OptosLocalFileObservation
                    {
                        FileName = file.Name,
                        SizeBytes = ledgeredRow.SizeBytes,
                        LastWriteUtcTicks = ledgeredRow.LastWriteUtcTicks
                    };
                    mLiveObservationCache[file.Name] = cachedObservation;
                    hasCachedObservation = true;
                }

                // Ledgered, cached files outside this pass's ledgered window are not re-probed,
                // and their existing stamp stands.
                if (hasCachedObservation && hasLedgerRow && !ledgeredRefreshNames.Contains(file.Name))
                    continue;

                var now = DateTimeOffset.UtcNow.UtcDateTime;
                var ticks = now.Ticks;
                // A file with a stamp is always probed. A file without one is probed only when
                // ShouldProbeMissingRow allows it for this name at this tick; otherwise its cache
                // entry is removed and it is left out of the output.
                var shouldProbeMissing = file.HasStamp
                    || ShouldProbeMissingRow(file.Name, ticks);
                if (!shouldProbeMissing)
                {
                    mLiveObservationCache.Remove(file.Name);
                    continue;
                }

                // Probing awaits file I/O, so the generation is checked again afterwards before
                // any state changes.
                await file.EnsureStampAsync(secondaryFolder);
                if (!StillRunning(generation))
                    return new List<OptosLocalFileObservation>();
                CountProbeError(file);

                // A missing file is recorded with the current tick and dropped from the cache.
                if (file.Missing)
                {
                    MarkMissingRow(file.Name, ticks);
                    mLiveObservationCache.Remove(file.Name);
                    continue;
                }

                // A present file clears its missing record, and its fresh size and write time
                // replace any cached or ledger-seeded stamp.
                ClearMissingRow(file.Name);
                cachedObservation = new OptosLocalFileObservation
                {
                    FileName = file.Name,
                    SizeBytes = file.SizeBytes,
                    LastWriteUtcTicks = file.LastWriteUtcTicks
                };
                mLiveObservationCache[file.Name] = cachedObservation;
            }
            if (!IsRunActive(generation))
                return new List<OptosLocalFileObservation>();

            var refreshedBaseline = false;
            // The second pass builds output in discovery order from the cache; names removed above
            // are skipped.
            var liveFiles = new List<OptosLocalFileObservation>(discoveryFiles.Count);
            foreach (var file in discoveryFiles)
            {
                if (!mLiveObservationCache.TryGetValue(file.Name, out var observation))
                    continue;

                // Only baseline files that still lack a ledger row are compared against their
                // baseline stamp.
                if (mInitialUnledgeredBaseline.TryGetValue(file.Name, out var baseline)
                    && !mLedger.TryGet(file.Name, out _))
                {
                    // A negative SizeBytes marks a timestamp-only entry, so size cannot be
                    // compared.
                    if (baseline.SizeBytes < 0)
                    {
                        // Old pre-cutoff entries stored only a timestamp. Keep that
                        // file out of the live batch, but persist its real
                        // content fingerprint before trusting it as the baseline.
                        if (observation.LastWriteUtcTicks >= mBaselineCutoffUtcTicks)
                        {
                            // A write time at or after the cutoff drops the baseline entry and
                            // sends the file live. refreshedBaseline then forces an immediate
                            // persist below.
                            mInitialUnledgeredBaseline.Remove(file.Name);
                            refreshedBaseline = true;
                            liveFiles.Add(observation);
                        }
                        else
                        {
                            // An older file gets its real size and time stored in place of the
                            // timestamp-only stamp, so later passes compare both. The file stays
                            // out of this pass.
                            mInitialUnledgeredBaseline[file.Name] = new BaselineFileStamp(
                                observation.SizeBytes,
                                observation.LastWriteUtcTicks);
                            mBaselineDirty = true;
                        }
                        continue;
                    }

                    // A file whose size and write ticks both equal its baseline counts as
                    // unchanged and is not emitted.
                    if (baseline.SizeBytes == observation.SizeBytes
                        && baseline.LastWriteUtcTicks == observation.LastWriteUtcTicks)
                        continue;

                    // Any difference removes the file from the baseline for good, so later passes
                    // treat it as an ordinary file.
                    mInitialUnledgeredBaseline.Remove(file.Name);
                    refreshedBaseline = true;
                    mBaselineDirty = true;
                }
                liveFiles.Add(observation);
            }

            var flushNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            var flushIntervalTicks = TimeSpan.FromMinutes(5).Ticks;
            // A removed baseline entry triggers an immediate persist. Changes that only set the
            // dirty flag are flushed at most once per five minutes: a flag set three minutes after
            // the last persist waits, and is written once five minutes have passed.
            if (refreshedBaseline || (mBaselineDirty
                && flushNow - mLastBaselinePersistUtcTicks >= flushIntervalTicks))
            {
                await PersistBaselineAsync();
                mBaselineDirty = false;
                // The persist time recorded is the tick taken before the await.
                mLastBaselinePersistUtcTicks = flushNow;
            }

            return liveFiles;
        }
        /// <summary>
        /// Returns true when the file is handled, whether queued or deliberately skipped. Returns
        /// false for a revision outside local ownership mode or a permanent intake rejection.
        /// Throws on a validation-failed rejection and when intake returns a non-Optos item.
        /// </summary>
        private async Task<bool> TryProcessSecondaryFileAsync(
            int generation,
            StorageFile sourceFile,
            bool isRevision,
            bool bypassCloudGate,
            ValidatedSecondarySnapshot snapshot,
            StorageFolder secondaryFolder)
        {
            // Revisions go ahead only when the ownership mode equals the local mode exactly
            // (ordinal comparison).
            if (isRevision && !string.Equals(
                LORVIDEX.Core.Queueing.LocalQueueStores.GetOwnershipMode(),
                LORVIDEX.Core.Queueing.LocalQueueStores.OwnershipModeLocal,
                StringComparison.Ordinal))
            {
                return false;
            }

            // The ownership token is hashed with ComputeSha256Hex into StudyName and SourceSystem
            // below.
            var ownership = LORVIDEX.Core.Queueing.LocalQueueStores.LatestOwnershipStamp(LocalQueueModuleId);
            var identityResult = mIdentityStore.Resolve(snapshot.Metadata);
            // The identity summary is null when the outcome is None; otherwise it goes into the
            // initial payload and IdentityTraceId.
            var identityText = identityResult.OutcomeCode == VantageIdentityOutcomeCode.None
                ? null
                : identityResult.DiagnosticSummary();
            var encoding = LORVIDEX.Core.Queueing.LocalQueueStores.GetEncodingSettings();
            var imagingEnabled = LORVIDEX.Core.Queueing.LocalQueueStores.GetImagingSettings().Enabled;
            var machineName = GetMachineName();
            LORVIDEX.Core.Queueing.LocalQueueItem queueItem;
            string ingestKey;
            string displayName = null;
            string mrn = null;
            bool forceEnqueue;
            string dedupExistingFile = null;

            if (isRevision)
            {
                // Picks the most recently changed row among those matching the accession or MRN.
                var entry = mRevisionQueueStore.GetByAccessionOrMrn(snapshot.Accession, snapshot.MRN)
                    .OrderByDescending(item => item.LastChangeUtcTicks)
                    .FirstOrDefault();
                // A revision needs a completed row with a cloud URI. Without one the file counts
                // as handled (true) and nothing is enqueued.
                if (entry == null
                    || entry.Status != LORVIDEX.Core.Queueing.LocalQueueItemStatus.Completed
                    || string.IsNullOrWhiteSpace(entry.CloudUri))
                    return true;

                // A Match patient fact is not authority to overwrite a queue row's
                // custody. If the resolved Match fact disagrees with the queue row's
                // two independent key equalities, fail closed and leave the row intact.
                if (snapshot.Metadata != null
                    && ((!string.IsNullOrWhiteSpace(snapshot.Metadata.PatientName)
                            && !string.Equals(entry.PatientName, snapshot.Metadata.PatientName, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(snapshot.Metadata.MRN)
                            && !string.Equals(entry.MRN, snapshot.Metadata.MRN, StringComparison.OrdinalIgnoreCase))))
                    return true;

                // The existing row is reused with forceEnqueue set. displayName and mrn stay null,
                // so the request's patient snapshot is empty for revisions.
                queueItem = entry;
                ingestKey = OptosLocalDicomTransform.StableFileKey(sourceFile.Name, snapshot.Accession, "clinical-revision");
                forceEnqueue = true;
            }
            else
            {
                // existingFile starts null, so the gate is consulted whenever bypassCloudGate is
                // false.
                string existingFile = null;
                displayName = PSQueueGate.BuildPatientName(snapshot.Metadata, snapshot.FilenameMetadata);
                // The metadata MRN is preferred; the filename MRN is used when metadata or its MRN
                // is null.
                mrn = snapshot.Metadata?.MRN ?? snapshot.FilenameMetadata.MRN;

                if (string.IsNullOrWhiteSpace(existingFile) && !bypassCloudGate)
                {
                    var decision = await EvaluatePsQueueGateAsync(
                        displayName,
                        mrn,
                        snapshot.Metadata?.DOB,
                        snapshot.FilenameMetadata.DOB,
                        sourceFile.Name,
                        snapshot.Accession);

                    // NotQueued ends handling as true without enqueueing. AlreadyQueued carries
                    // the gate's existing file forward as the duplicate reference, and any other
                    // status leaves it null.
                    var requestStatus = await ClassifyPsGateRequestStatusAsync(decision);
                    if (requestStatus == PsGateRequestStatus.NotQueued)
                        return true;

                    existingFile = requestStatus == PsGateRequestStatus.AlreadyQueued
                        ? decision.ExistingFile
                        : null;
                }

                // Values failing ValidDisplayValue become null; valid ones are trimmed.
                displayName = ValidDisplayValue(displayName) ? displayName.Trim() : null;
                mrn = ValidDisplayValue(mrn) ? mrn.Trim() : null;
                bool isDuplicate = !string.IsNullOrWhiteSpace(existingFile);
                dedupExistingFile = existingFile;
                // A missing name or MRN gives Waiting even for a duplicate. When both are present,
                // a duplicate gives Duplicate and anything else gives Waiting.
                var status = string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(mrn)
                    ? LORVIDEX.Core.Queueing.LocalQueueItemStatus.Waiting
                    : isDuplicate
                        ? LORVIDEX.Core.Queueing.LocalQueueItemStatus.Duplicate
                        : LORVIDEX.Core.Queueing.LocalQueueItemStatus.Waiting;
                var requestName = OptosLocalDicomTransform.TransformOutputFileName(sourceFile.Name, snapshot.Accession);

                // The Id is the accession, or a new GUID when the accession is blank. A response
                // message is set only for Waiting rows.
                queueItem = new LORVIDEX.Core.Queueing.LocalQueueItem
                {
                    Id = string.IsNullOrWhiteSpace(snapshot.Accession) ? Guid.NewGuid().ToString() : snapshot.Accession,
                    PatientName = displayName,
                    MRN = mrn,
                    Status = status,
                    DuplicateExistingFilePath = existingFile,
                    FilePath = requestName,
                    FileSizeBytes = snapshot.SizeBytes,
                    FileModifiedUtc = DateTime.UtcNow,
                    ResponseMessage = status == LORVIDEX.Core.Queueing.LocalQueueItemStatus.Waiting
                        ? "Queued for Optos review"
                        : null,
                    StudyName = ComputeSha256Hex(ownership.OwnershipToken),
                    ImportMethod = OptosDesktopConnectorVersion
                };
                EncrichViewRow(queueItem);
                SaveInitialWhatsNewPayload(queueItem, encoding, imagingEnabled, machineName, identityText);
                // The ingest key combines the source file name, the queue id and the transformed
                // request name.
                ingestKey = OptosLocalDicomTransform.StableFileKey(sourceFile.Name, queueItem.Id, requestName);
                forceEnqueue = false;
            }

            // ExpectedBytes is 0 and Storage is "DeferredOidc" for both revisions and new items.
            var request = new LORVIDEX.Core.Queueing.LocalQueueIngestRequest
            {
                ModuleId = LocalQueueModuleId,
                IngestKey = ingestKey,
                ExternalTransferId = snapshot.Accession,
                CloudKind = LocalQueueCloudKind,
                SourceSystem = ComputeSha256Hex(ownership.OwnershipToken),
                ContentType = OptosLocalDicomTransform.TransformOutputContentType,
                SuggestedFileName = OptosLocalDicomTransform.TransformOutputFileName(sourceFile.Name, snapshot.Accession),
                ExpectedBytes = 0,
                Storage = "DeferredOidc",
                Patient = new LORVIDEX.Core.Queueing.LocalQueuePatientSnapshot { Name = displayName, Mrn = mrn },
                OptosLocal = new LORVIDEX.Core.Queueing.LocalQueueOptosLocalSnapshot
                {
                    OriginalFilename = sourceFile.Name,
                    Accession = snapshot.Accession,
                    StudyInstanceUid = snapshot.StudyInstanceUid,
                    SopInstanceUid = snapshot.SopInstanceUid,
                    SopClassUid = snapshot.SopClassUid,
                    Modality = snapshot.Modality,
                    Encoding = MapEncoding(encoding),
                    ImagingProcessingEnabled = imagingEnabled,
                    MachineName = machineName,
                    RevisionOf = isRevision ? snapshot.Accession : null,
                    LocalQueueId = queueItem.Id,
                    ProbeSizeBytes = snapshot.SizeBytes,
                    ProbeLastWriteUtcTicks = snapshot.LastWriteUtcTicks,
                    DuplicateExistingFile = dedupExistingFile,
                    IdentityTraceId = identityText
                }
            };

            var result = await mIntake.EnqueueAsync(request, forceEnqueue: forceEnqueue);
            // A "validation-failed" rejection is thrown so the caller can retry it. Any other
            // rejection reason returns false.
            if (result.Outcome == LORVIDEX.Core.Queueing.LocalQueueIngestOutcome.Rejected)
            {
                if (result.Reason == "validation-failed")
                    throw new InvalidOperationException("Retryable Optos local queue validation failure.");

                // Permanent intake rejection is recorded by the caller as a local
                // intake failure. It must not count as an OIDC/PUT grab failure.
                return false;
            }

            // A missing item, or one from another module, is treated as an error rather than a
            // success.
            if (result.Item == null || result.Item.ModuleId != LocalQueueModuleId)
                throw new InvalidOperationException("Optos local queue converged on a non-Optos item.");

            Debug.WriteLine(
                $"Optos queue refresh: observed {result.Item.Id} via {request.IngestKey}");

            // Only new items refresh the observation record, using the snapshot's stamp with
            // skipFileRead so the file is not read again.
            if (!isRevision)
            {
                await RefreshSecondaryObservationRecordAsync(
                    new OptosLocalFileObservation
                    {
                        FileName = sourceFile.Name,
                        SizeBytes = snapshot.SizeBytes,
                        LastWriteUtcTicks = snapshot.LastWriteUtcTicks
                    },
                    secondaryFolder,
                    queueId: queueItem.Id,
                    skipFileRead: true);
            }
            // The coordinator is kicked after every successful enqueue so queued work is picked
            // up.
            await LocalQueueCoordinator.Instance.KickAsync();
            return true;
        }
    }
}
