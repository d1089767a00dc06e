/*
 * Works out whether Optos Advance visits, photos and people already have copies in the cloud, and
 * imports and tracks history transfers for the connector. Browse rows pass through
 * FillCloudPresenceCoreAsync, which fills presence from snapshot facts and the cloud cache, then
 * runs folder-scan, index-only and copy-skip passes. The catch-up walk asks
 * IsVisitAlreadyInCloudAsync, which tries its own evidence, the seen-ledger, the own-copies table,
 * the owed-request gate and study photo counts in turn. Shared state (ledger, cloud cache,
 * transfer tracker, owed list) is guarded by its own lock. Sweep and census results flow into
 * TrackAndEmit, which shelves transfer records and sends telemetry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.Reconciliation;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Transfers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>
        /// Loads the own-copies table from its setting on first use and reuses it afterwards. A
        /// volatile read serves the common case without locking; the check is repeated under
        /// mOwnCopiesLoadLock so two threads that both saw null parse the setting only once.
        /// </summary>
        private LORVIDEX.Core.OptosAdvance.OptosAdvanceOwnCopies CatchUpOwnCopies()
        {
            var table = System.Threading.Volatile.Read(ref mCatchUpOwnCopies);
            if (table != null)
                return table;
            lock (mOwnCopiesLoadLock)
            {
                if (mCatchUpOwnCopies == null)
                    System.Threading.Volatile.Write(ref mCatchUpOwnCopies,
                        LORVIDEX.Core.OptosAdvance.OptosAdvanceOwnCopies.Parse(
                            ReadStringSetting(IndexBackfillOwnCopiesSetting)));
                return mCatchUpOwnCopies;
            }
        }

        /// <summary>
        /// Records that this connector copied the row's visit, then persists the whole own-copies
        /// table. Rows with no usable cloud key or no capture time are ignored, and any failure,
        /// including a failed settings write, is swallowed so the caller's outcome is not changed.
        /// </summary>
        private void NoteCatchUpCopy(OptosAdvanceIndexRow row)
        {
            try
            {
                string cloudKey = CloudKeyFor(row.PatientId);
                if (cloudKey == null || !row.CapturedAt.HasValue)
                    return;

                var ownCopies = CatchUpOwnCopies();
                // The person key combines the cloud key with name and birth date, the visit key
                // combines the study UID with the capture time, and the current UTC ticks stamp
                // when the note was made.
                ownCopies.Note(
                    OptosAdvanceCatchUpCloudBatch.PersonKeyOf(
                        cloudKey,
                        row.PatientFamilyName,
                        row.PatientGivenName,
                        row.PatientDateOfBirth),
                    OptosAdvanceCatchUpCloudBatch.VisitKeyOf(row.StudyInstanceUid, row.CapturedAt),
                    row.CapturedAt.Value,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                // The full serialized table is written back after each note, so the setting holds
                // every copy noted so far.
                WriteStringSetting(IndexBackfillOwnCopiesSetting, ownCopies.Serialize());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks a ledger key as handled although no file was copied for it, so later passes treat
        /// it as seen. Blank keys are ignored.
        /// </summary>
        private void RememberHandledWithoutCopy(string ledgerKey)
        {
            if (string.IsNullOrWhiteSpace(ledgerKey))
                return;

            string pseudoHash = OptosAdvanceCloudSkips.PseudoHashFor(ledgerKey);
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Only a missing key gets a row, with a zero second value, the pseudo hash and the
            // current ticks; an existing row is left as it is.
            lock (mLedgerLock)
            {
                if (!mLedger.TryGet(ledgerKey, out OptosLocalSeenLedgerRow existing))
                    mLedger.Add(ledgerKey, 0L, nowTicks, pseudoHash, nowTicks);
            }
            // The ledger is flagged dirty even when the key was already present.
            mLedgerDirty = true;
        }

        /// <summary>
        /// Gathers the ledger keys of the given index files and asks the ledger which of them are
        /// recorded as copies. Null lists and null, companion or path-less entries add no keys; one
        /// file can add several keys because LedgerKeysFor returns a list.
        /// </summary>
        private OptosLocalSeenLedger CopiesOf(List<OptosAdvanceIndexRow> files, string rootPath)
        {
            var ledgerKeys = new List<string>();
            foreach (var file in files ?? new List<OptosAdvanceIndexRow>())
            {
                if (file != null && !file.IsCompanion && !string.IsNullOrWhiteSpace(file.FilePath))
                    ledgerKeys.AddRange(OptosAdvanceIndexPlanner.LedgerKeysFor(
                        rootPath, file.FilePath, mIndexMapsOntoGrant, mIndexStoreDatabasePath));
            }

            lock (mLedgerLock)
                return OptosAdvanceCloudSkips.CopiesOf(mLedger, ledgerKeys);
        }

        /// <summary>
        /// Normalizes a patient id into the key used for cloud lookups; the second argument is
        /// passed as false for every caller here.
        /// </summary>
        private static string CloudKeyFor(string patientId)
        {
            return PatientIdentityRules.NormalizeEmrId(patientId, false);
        }

        /// <summary>
        /// Same as the two-argument overload with the id treated as a clinic MRN.
        /// </summary>
        public void InvalidateCloudPresence(string patientId)
        {
            InvalidateCloudPresence(patientId, true);
        }

        /// <summary>
        /// Drops the cached cloud facts for one patient so the next lookup goes back to the cloud.
        /// Ids that normalize to null do nothing.
        /// </summary>
        public void InvalidateCloudPresence(string patientId, bool patientIdIsClinicMrn)
        {
            var key = CloudCacheKey(CloudKeyFor(patientId), patientIdIsClinicMrn);
            if (key == null)
                return;

            lock (mCloudCache)
                mCloudCache.Remove(key);
        }

        /// <summary>
        /// Drops cached facts for a person found by name and birth date. Such keys are stored in
        /// the non-MRN form, so the key is wrapped with patientIdIsClinicMrn set to false before
        /// removal.
        /// </summary>
        public void InvalidatePersonCloud(string familyName, string givenName, DateTime? dateOfBirth)
        {
            string key = CellChekCloudKey(familyName, givenName, dateOfBirth);
            if (key == null)
                return;
            lock (mCloudCache)
                mCloudCache.Remove(CloudCacheKey(key, false));
        }

        /// <summary>
        /// Keeps MRN-based and non-MRN cache entries apart in the one cache:
        /// "NAME:SMITH|ANN|19800307" stays as it is for a clinic MRN and becomes
        /// "vantage:NAME:SMITH|ANN|19800307" otherwise. A null key gives null.
        /// </summary>
        private static string CloudCacheKey(string key, bool patientIdIsClinicMrn)
        {
            if (key == null)
                return null;
            return patientIdIsClinicMrn ? key : "vantage:" + key;
        }

        /// <summary>
        /// Same as the three-argument overload with patient ids treated as clinic MRNs.
        /// </summary>
        public Task FillCloudPresenceAsync(
            IReadOnlyList<OptosAdvanceVisitBrowseRow> rows,
            IProgress<OptosAdvanceVisitBrowseRow> progress)
        {
            return FillCloudPresenceAsync(rows, progress, true);
        }

        /// <summary>
        /// Runs the fill on the thread pool so the caller's thread is not held while rows are
        /// checked; progress reports go through the supplied IProgress.
        /// </summary>
        public Task FillCloudPresenceAsync(
            IReadOnlyList<OptosAdvanceVisitBrowseRow> rows,
            IProgress<OptosAdvanceVisitBrowseRow> progress,
            bool patientIdIsClinicMrn)
        {
            return Task.Run(() => FillCloudPresenceCoreAsync(rows, progress, patientIdIsClinicMrn));
        }

        /// <summary>
        /// Fills cloud presence for each browse row in order, publishing every row as it changes,
        /// then runs the folder-scan, index-only and copy-skip passes over the whole list. A null
        /// list does nothing.
        /// </summary>
        private async Task FillCloudPresenceCoreAsync(
            IReadOnlyList<OptosAdvanceVisitBrowseRow> rows,
            IProgress<OptosAdvanceVisitBrowseRow> progress,
            bool patientIdIsClinicMrn)
        {
            if (rows == null)
                return;

            // Cache keys already handled in this pass; a second row with the same key reuses
            // cached facts instead of being treated as new.
            var checkedKeys = new HashSet<string>();
            // Set when any row parks as a conflict; the final copy-skip pass then runs with blind
            // upload not settled.
            bool sawConflict = false;

            for (int index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                if (row == null)
                    continue;
                // File-only patients count only when ids are not clinic MRNs; with MRNs every row
                // goes through the name-key path.
                bool fileOnlyPatient = !patientIdIsClinicMrn && row.FileOnlyPatient;

                // Rows with no valid cloud patient and no eye-lesson backfill candidate are left
                // unchanged and not published.
                if (!fileOnlyPatient && !OptosAdvanceVisitBrowseRow.HasValidCloudPatient(row.PatientId) &&
                    !OptosAdvanceVisitBrowseRow.HasEyeLessonBackfillCandidate(row))
                    continue;

                // File-only rows use the given name as stored; others pass it through FirstNameOf
                // before the name key is built.
                string firstName = fileOnlyPatient
                    ? row.PatientGivenName
                    : FirstNameOf(row.PatientGivenName);
                // Clears every presence, approval and identity flag so no value from an earlier
                // fill survives on the row.
                row.IsCopiedToCloud = null;
                row.IsLegacyCopiedToCloud = null;
                row.CloudPresence = OptosAdvanceCloudPresence.Unknown;
                row.IsSkippedAsKnownCopy = false;
                row.SkipReason = null;
                row.PostFireGraceUntil = null;
                row.ApprovalState = OptosAdvanceProcedureApprovalRules.Unsigned;
                row.MentionsAnotherPatient = false;
                row.LegacyNoteMentionsAnotherPatient = false;
                row.IsSharedMrn = false;

                string key = MatcherCache.NameKey(
                    row.PatientFamilyName,
                    firstName,
                    row.PatientDateOfBirth);

                // A null name key means the row cannot be looked up in the cloud, so it takes the
                // local-only branch below.
                string cacheKey = key == null ? null : CloudCacheKey(key, patientIdIsClinicMrn);
                if (cacheKey == null)
                {
                    row.PatientIdentityConflict = false;
                    // File-only rows with a complete identity refresh the daily folder-scan cache
                    // and use the synchronous active-export check; incomplete ones use the awaited
                    // export-confidence search.
                    if (fileOnlyPatient)
                    {
                        if (!row.HasIncompleteIdentity)
                            UpdateDailyFolderScanCache(row);
                        var reachedAnswer = row.HasIncompleteIdentity
                            ? await TryFindExportConfidenceAsync(row).ConfigureAwait(false)
                            : TryFindActiveExportConfidence(row);
                        // With no answer, still Unknown and not Conflicting, the row is marked
                        // Absent; a Conflicting row stays Unknown.
                        if (!reachedAnswer &&
                            row.CloudPresence == OptosAdvanceCloudPresence.Unknown &&
                            row.IdentityStatus != OptosAdvanceProcedureIdentityStatus.Conflicting)
                            row.CloudPresence = OptosAdvanceCloudPresence.Absent;
                        row.ApplyPatientStatus();
                    }
                    PublishBrowsePresence(row, progress);
                    continue;
                }

                OptosAdvanceConnectorService.CloudPatientFacts facts = null;
                // File-only rows keep their own conflict flag; others take the conflict status and
                // facts from the shared snapshot.
                bool conflict = fileOnlyPatient
                    ? row.PatientIdentityConflict
                    : SharedPresenceSnapshot.SnapshotStatus(
                        key,
                        patientIdIsClinicMrn,
                        out facts);
                // Any eye-backfill part is stripped from the snapshot facts before they are used
                // for this row.
                facts = facts?.WithoutEyeBackfill();
                // A conflicting row refreshes its caches, clears finalize-retry state, is
                // remembered as incomplete under its snapshot fingerprint, marked PatientAmbiguous
                // and resolved against any stored decision fingerprint before it is published and
                // the loop moves on.
                if (conflict)
                {
                    UpdateDailyFolderScanCache(row);
                    UpdateStudyPhotoCountCache(row);
                    PhotoBatchAudit.ClearFinalizeRetryState(row);
                    var fingerprint = SharedPresenceSnapshot.Fingerprint(key, patientIdIsClinicMrn);
                    GalleryCloudFillLog.ConflictParked(key ?? fingerprint);
                    RememberIncomplete(fingerprint, row);
                    row.AuditAutoMatch = null;
                    row.PatientIdentityConflict = true;
                    row.CloudPresence = OptosAdvanceCloudPresence.PatientAmbiguous;
                    await ResolveFolderDecisionFingerprintAsync(row,
                            SharedPresenceSnapshot.TryDecisionFingerprint(
                                key, patientIdIsClinicMrn, out var decision) ? decision : null)
                        .ConfigureAwait(false);
                    row.CloudPresenceChecked = true;
                    PublishBrowsePresence(row, progress);
                    sawConflict = true;
                    continue;
                }

                // Without snapshot facts the row gets a snapshot marked as a snapshot, carrying
                // the row's own contact flag and unknown photos. Since cacheKey was non-null here,
                // key is non-null too, so the UnknownSnapshot branch is not reached on this path.
                if (facts == null)
                    facts = key == null
                        ? OptosAdvanceConnectorService.CloudPatientFacts.UnknownSnapshot
                        : new OptosAdvanceConnectorService.CloudPatientFacts
                        {
                            HasContactInfo = row.PatientHasCloudContactInfo,
                            HasPhotos = null,
                            PatientIdConflict = false,
                            Snapshot = true
                        };
                var servedFacts = facts;
                GalleryCloudFillLog.SnapshotServed(
                    cacheKey,
                    servedFacts.Snapshot,
                    servedFacts.Incomplete,
                    servedFacts.HasPhotos);

                Debug.WriteLine($"OptosAdvanceConnectorService using cloud key '{cacheKey}' for row {index + 1}");

                // HashSet.Add returns false for a key already seen in this pass, which marks the
                // row as a duplicate.
                bool isDuplicateKey = !checkedKeys.Add(cacheKey);

                // conflict is false on every path that reaches here, because conflicting rows
                // continue earlier.
                if (!conflict)
                {
                    // When the study photo-count cache reports a refreshed result, the photo count
                    // in the facts is cleared and old study samples are dropped, so a stale count
                    // is not shown.
                    var studyDecision = StageA.For(UpdateStudyPhotoCountCache(row));
                    if (studyDecision == StageADecision.RefreshedResult)
                    {
                        facts = facts.WithPhotoCount(null);
                        PhotoBatchAudit.ClearStudySamples(row);
                    }
                    PhotoBatchAudit.PublishLog(row);
                }

                // Per-item freeze and index-only modes both refresh the daily folder-scan cache
                // for each row here; batch freeze does it once after the loop.
                bool shouldUpdateFolderScanCache =
                    App.aOptosAdvanceLastFolderScanCopySearch == OptosAdvanceFolderScanCopySearch.PerItemFreeze;
                if (shouldUpdateFolderScanCache)
                    UpdateDailyFolderScanCache(row);

                bool shouldUpdateIndexOnlyCache =
                App.aOptosAdvanceLastFolderScanCopySearch == OptosAdvanceFolderScanCopySearch.IndexOnly;
                if (shouldUpdateIndexOnlyCache)
                    UpdateDailyFolderScanCache(row);

                // The row is published as Checking with identity flags reset before the facts
                // below are copied onto it.
                row.CloudPresenceChecked = true;

                row.IsLegacyCopiedToCloud = null;
                row.ApprovalState = OptosAdvanceProcedureApprovalRules.Unsigned;
                row.MentionsAnotherPatient = false;
                row.LegacyNoteMentionsAnotherPatient = false;
                row.IsSharedMrn = false;
                row.PatientIdentityConflict = false;
                row.CloudPresence = OptosAdvanceCloudPresence.Checking;
                row.ApplyPatientStatus();
                PublishBrowsePresence(row, progress);

                // For a repeated key, facts already in the cloud cache replace the snapshot facts
                // when present and non-null.
                if (isDuplicateKey)
                {
                    lock (mCloudCache)
                    {
                        if (mCloudCache.TryGetValue(key, out var cachedFacts) && cachedFacts != null)
                            facts = cachedFacts;
                    }
                }

                // Only conflict, shared-MRN and contact flags are copied from the facts here; the
                // copied-to-cloud answer stays null for the later passes.
                row.IsCopiedToCloud = null;
                row.PatientIdentityConflict = facts.PatientIdConflict;
                row.IsSharedMrn = facts.SharedMrn;
                row.PatientHasCloudContactInfo = facts.HasContactInfo;
            }

            // Batch-freeze mode refreshes the daily folder-scan cache once per non-null row after
            // every row has been checked.
            if (App.aOptosAdvanceLastFolderScanCopySearch == OptosAdvanceFolderScanCopySearch.BatchFreeze)
            {
                foreach (var row in System.Linq.Enumerable.Where(rows, (value) =>
                {
                    return value != null;
                }))
                {
                    UpdateDailyFolderScanCache(row);
                }
            }
            // Index-only mode fills file copies for all rows from the index.
            if (App.aOptosAdvanceLastFolderScanCopySearch == OptosAdvanceFolderScanCopySearch.IndexOnly)
            {
                await FillIndexOnlyFileCopiesAsync(rows).ConfigureAwait(false);
            }

            // The copy-skip pass gets isBlindUploadSettled true only when no row parked as a
            // conflict.
            await ApplyCopySkipsAsync(rows, isBlindUploadSettled: sawConflict == false, cancel: default).ConfigureAwait(false);
        }

        /// <summary>
        /// Decides whether an index row's visit already counts as handled in the cloud so the
        /// catch-up walk can skip it. Checks run from cheapest to most costly and stop at the first
        /// answer: lodged evidence, the own-copies table, the seen-ledger decorator, the
        /// owed-request gate on the visit key, then the study photo counts. Each result is logged
        /// with the time taken. A pending answer returns true but raises the pending count.
        /// </summary>
        private async Task<bool> IsVisitAlreadyInCloudAsync(
            OptosAdvanceIndexReader reader,
            OptosAdvanceIndexRow row,
            Dictionary<string, int> studyPhotoCounts,
            OptosAdvanceCatchUpCloudBatch<CloudPatientFacts> batch)
        {
            // A missing reader or row is treated as not in the cloud.
            if (reader == null || row == null)
                return false;
            ulong sample = GalleryCloudFillLog.NextSampleId();
            Stopwatch lap = Stopwatch.StartNew();
            string target = reader.StoreDatabasePath ?? reader.StoreFolderPath;
            string advanceCode = row.AdvanceCode ?? row.PatientId;
            // Lodged evidence counts as a hit at once and is also written to the own-copies table
            // and the ledger, so later checks find it without this step.
            if (OptosAdvanceCloudCatchUp.EvidenceFor(row, App.aOptosAdvanceCountRejectedAsSettled) is OptosAdvanceCloudCatchUp.LodgedEvidence known)
            {
                GalleryCloudFillLog.Outcome(sample, target, "own-evidence", true, lap.ElapsedMilliseconds,
                    advanceCode ?? string.Empty, evidence: known.Reason, stage: "study:own-evidence");
                NoteCatchUpCopy(row);
                RememberHandledWithoutCopy(known.LedgerKey);
                return true;
            }

            // Without a ledger key no later check can be keyed, so the row is treated as not in
            // the cloud.
            string ledgerKey = IndexBackfillPlanner.LedgerKeyFor(
                reader.RootPath, row.FilePath, mIndexMapsOntoGrant, mIndexStoreDatabasePath);
            if (string.IsNullOrWhiteSpace(ledgerKey))
                return false;

            OptosAdvanceCatchUpOutcome ownCopyVerdict =
                CatchUpOwnCopies().Decide(batch, ledgerKey, row.FilePath);
            if (ownCopyVerdict == OptosAdvanceCatchUpOutcome.Hit)
            {
                GalleryCloudFillLog.Outcome(sample, target, "own-copies", true, lap.ElapsedMilliseconds,
                    advanceCode ?? string.Empty, evidence: "own-copies", stage: "study:own-copies");
                return true;
            }

            // The seen-ledger decorator can upgrade the own-copies verdict to a hit or a pending
            // miss; any other verdict falls through to the visit-key gate.
            OptosAdvanceCatchUpOutcome decoratorVerdict =
                OptosAdvanceCloudCatchUp.DecorateWithMemoryIn(ownCopyVerdict, batch, ledgerKey);
            switch (decoratorVerdict)
            {
                case OptosAdvanceCatchUpOutcome.Hit:
                    GalleryCloudFillLog.Outcome(sample, target, "ledger-seen", true, lap.ElapsedMilliseconds,
                        advanceCode ?? string.Empty, evidence: "ledger-seen", stage: "study:ledger-seen");
                    return true;
                case OptosAdvanceCatchUpOutcome.PendingMiss:
                    // mIndexBackfillPending counts pending answers, and mIndexBackfillAfterPending
                    // records the pending count at the first one while it still holds
                    // int.MaxValue. With the count at 0 and the marker at MaxValue, the first
                    // pending answer sets both to 1; later ones raise only the count.
                    lock (mStateLock)
                    {
                        mIndexBackfillPending++;
                        if (mIndexBackfillAfterPending == int.MaxValue)
                            mIndexBackfillAfterPending = mIndexBackfillPending;
                    }
                    GalleryCloudFillLog.Outcome(sample, target, "ledger-seen", true, lap.ElapsedMilliseconds,
                        advanceCode ?? string.Empty, evidence: "ledger-seen-fresh", stage: "study:ledger-pending");
                    return true;
            }

            // Only visits that yield a visit key go through the owed-request gate.
            string visitKey = CatchUpOwnCopies().VisitKeyFor(row, batch);
            if (visitKey != null)
            {
                // Each of the three predicates accepts a value that starts with
                // "optosCount:studyInstance:" and continues with at least 40 characters, all of
                // them digits or lowercase a to f. A Hit from the gate is remembered in the
                // own-copies table or the ledger through the two callbacks passed to
                // RememberAfterHit.
                if ((decoratorVerdict = OptosAdvanceCatchUpOutcome.FromGate(await OptosAdvanceOwedRequest.HandleKeyGateAsync(
                    OwedGuard,
                    visitKey,
                    "OpenScreenThenCapture",
                    new List<string> { visitKey },
                    false,
                    value => value.Length >= ("optosCount:studyInstance:".Length + 40) &&
                        value.StartsWith("optosCount:studyInstance:", StringComparison.Ordinal) &&
                        value["optosCount:studyInstance:".Length..].All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f'),
                    value => value.Length >= ("optosCount:studyInstance:".Length + 40) &&
                        value.StartsWith("optosCount:studyInstance:", StringComparison.Ordinal) &&
                        value["optosCount:studyInstance:".Length..].All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f'),
                    value => value.Length >= ("optosCount:studyInstance:".Length + 40) &&
                        value.StartsWith("optosCount:studyInstance:", StringComparison.Ordinal) &&
                        value["optosCount:studyInstance:".Length..].All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f')))) == OptosAdvanceCatchUpOutcome.Hit)
                    return OwnVisitCopyCell.RememberAfterHit(
                        batch, ledgerKey, row.FilePath, CatchUpOwnCopies().VisitCopyCell(row), NoteCatchUpCopy, RememberHandledWithoutCopy);
                if (decoratorVerdict == OptosAdvanceCatchUpOutcome.PendingMiss)
                {
                    lock (mStateLock)
                    {
                        mIndexBackfillPending++;
                        if (mIndexBackfillAfterPending == int.MaxValue)
                            mIndexBackfillAfterPending = mIndexBackfillPending;
                    }
                    GalleryCloudFillLog.Outcome(sample, target, "visit-owed", true, lap.ElapsedMilliseconds,
                        advanceCode ?? string.Empty, evidence: "visit-owed-fresh", stage: "study:visit-pending");
                    return true;
                }
            }

            // The study photo counts decide the final path: a missing study or a count of zero
            // asks the cloud whether a delete was confirmed, and a positive count is taken as
            // local evidence with no cloud call.
            int? itemCount;
            OptosAdvanceCatchUpItemPath itemPath;
            OptosAdvanceCatchUpItemAnswer itemAnswer;
            // A study missing from the counts is checked with the advance code; a confirmed delete
            // makes the row count as handled, otherwise it adds to the pending count.
            if (!studyPhotoCounts.TryGetValue(row.StudyInstanceUid, out int count))
            {
                itemPath = OptosAdvanceCatchUpItemPath.NoStudy;
                itemAnswer = await OptosAdvanceCatchUpEvidence.CheckDeleteConfirmedAsync(
                    App.MainPageInstance.CloudClient, row.StudyInstanceUid, row.AdvanceCode, mStateLock).ConfigureAwait(false);
                if (itemAnswer == OptosAdvanceCatchUpItemAnswer.Confirmed)
                    return true;
                itemCount = null;
                lock (mStateLock)
                {
                    mIndexBackfillPending++;
                    if (mIndexBackfillAfterPending == int.MaxValue)
                        mIndexBackfillAfterPending = mIndexBackfillPending;
                }
            }
            else if (count == 0)
            {
                itemPath = OptosAdvanceCatchUpItemPath.StudyQuery;
                itemAnswer = await OptosAdvanceCatchUpEvidence.CheckDeleteConfirmedAsync(
                    App.MainPageInstance.CloudClient, row.StudyInstanceUid, null, mStateLock).ConfigureAwait(false);
                if (itemAnswer == OptosAdvanceCatchUpItemAnswer.Confirmed)
                    return true;
                PhotoBatchAudit.RecordShortfall(row);
                itemCount = null;
                lock (mStateLock)
                {
                    mIndexBackfillPending++;
                    if (mIndexBackfillAfterPending == int.MaxValue)
                        mIndexBackfillAfterPending = mIndexBackfillPending;
                }
            }
            else
            {
                itemCount = count;
                itemPath = OptosAdvanceCatchUpItemPath.LocalCount;
                itemAnswer = OptosAdvanceCatchUpItemAnswer.NoAnswer;
            }

            // All three study paths end here logged as not found and return false; the evidence
            // text carries studyCacheKnown=1 only when a positive count was available.
            GalleryCloudFillLog.Outcome(
                sample,
                target,
                itemPath.Path,
                false,
                lap.ElapsedMilliseconds,
                advanceCode ?? string.Empty,
                evidence: $"{itemPath.Path} {itemAnswer} studyCount={itemCount?.ToString()} studyCacheKnown={(itemCount == null ? "0" : "1")}",
                stage: itemPath.Stage);
            return false;
        }

        /// <summary>
        /// Answers whether a photo for this person and eye is already in the cloud. True needs a
        /// name key, complete facts, no patient-id conflict, HasPhotos exactly true and no more
        /// nearby photos of this eye than PicturesPerEyePerStudy; a count equal to the limit still
        /// passes.
        /// </summary>
        public async Task<bool> IsPhotoAlreadyInCloudAsync(
            string familyName,
            string givenName,
            DateTime? dateOfBirth,
            string optosCode,
            DateTime capturedLocal,
            string eye,
            int photosOfThisEyeNearby)
        {
            string key = CellChekCloudKey(familyName, givenName, dateOfBirth);
            if (key == null)
                return false;
            var facts = await GetCloudFactsAsync(
                    key,
                    OptosAdvanceConnectorService.CloudPatientSample.Cellchek(familyName, givenName, optosCode, dateOfBirth, capturedLocal, eye),
                    false, true, true)
                .ConfigureAwait(false);
            // Incomplete facts are remembered under the name key so they can be retried, and the
            // photo is treated as not yet in the cloud.
            if (facts.Incomplete)
            {
                RememberIncomplete(key, null, facts);
                return false;
            }
            if (facts.PatientIdConflict || facts.HasPhotos != true)
                return false;
            if (photosOfThisEyeNearby > PicturesPerEyePerStudy)
                return false;
            return true;
        }

        /// <summary>
        /// Same rule as IsPhotoAlreadyInCloudAsync for a device picture, using a device sample in
        /// place of the Optos code; the nearby count equal to the limit still counts as present.
        /// </summary>
        public async Task<bool> IsDevicePictureAlreadyInCloudAsync(
            string familyName,
            string givenName,
            DateTime? dateOfBirth,
            DateTime capturedLocal,
            string eye,
            string deviceName,
            int picturesOfThisEyeNearby)
        {
            string key = CellChekCloudKey(familyName, givenName, dateOfBirth);
            if (key == null)
                return false;
            var facts = await GetCloudFactsAsync(
                    key,
                    OptosAdvanceConnectorService.CloudPatientSample.Device(familyName, givenName, dateOfBirth, capturedLocal, eye, deviceName),
                    false, true, true)
                .ConfigureAwait(false);
            if (facts.Incomplete)
            {
                RememberIncomplete(key, null, facts);
                return false;
            }
            if (facts.PatientIdConflict || facts.HasPhotos != true)
                return false;
            return picturesOfThisEyeNearby <= PicturesPerEyePerStudy;
        }

        /// <summary>
        /// Builds the person-level cloud answer for a name and birth date, or null when the name
        /// key cannot be built. Facts that cannot be relied on give an Unknown status.
        /// </summary>
        public async Task<CellChekPersonCloudFacts> GetPersonCloudFactsAsync(
            string familyName,
            string givenName,
            DateTime? dateOfBirth)
        {
            string key = CellChekCloudKey(familyName, givenName, dateOfBirth);
            if (key == null)
                return null;
            var facts = await GetCloudFactsAsync(key, OptosAdvanceConnectorService.CloudPatientSample.Person(familyName, givenName, dateOfBirth), false, false, true).ConfigureAwait(false);
            string conflictingMrn = facts.ConflictingMrn;
            // A shared MRN that still lists at least one procedure code lets a patient-id conflict
            // pass as a real answer.
            bool sharedMrnProcedurePresence =
                facts.SharedMrn && facts.ProcedureCodes != null && facts.ProcedureCodes.Count > 0;
            // Unknown is returned when the answer is not trusted, when a conflict has no
            // shared-MRN procedures, or when scope is unread and there is no conflicting MRN, no
            // conflict and no shared-MRN procedures.
            if (!facts.TrustedAnswer ||
                (facts.PatientIdConflict && !sharedMrnProcedurePresence) ||
                (conflictingMrn == null && facts.PatientIdConflict == false && !sharedMrnProcedurePresence && facts.ScopeUnread == true))
            {
                return new CellChekPersonCloudFacts
                {
                    Checked = true,
                    Status = OptosAdvanceCloudPresence.Unknown,
                    HasPhotos = true,
                    LegacyPhotoCount = null,
                    ActivePhotoCount = null,
                    DocumentedPhotoCountStatus = "cloud-presence:count-unavailable",
                    ProceduresVerified = facts.ProceduresVerified,
                    HasContactInfo = facts.HasContactInfo,
                    DateOfBirth = dateOfBirth
                };
            }

            // With a usable answer the status is Present only when HasPhotos is exactly true;
            // false and null both give Absent, and a null photo count is flagged
            // count-unavailable.
            return new CellChekPersonCloudFacts
            {
                Checked = true,
                Status = facts.HasPhotos == true
                    ? OptosAdvanceCloudPresence.Present
                    : OptosAdvanceCloudPresence.Absent,
                HasPhotos = facts.HasPhotos,
                LegacyPhotoCount = null,
                ActivePhotoCount = facts.PhotoCount,
                DocumentedPhotoCountStatus = facts.PhotoCount == null ? "cloud-presence:count-unavailable" : null,
                ProceduresVerified = facts.ProceduresVerified,
                HasContactInfo = facts.HasContactInfo,
                DateOfBirth = dateOfBirth,
                SharedMrn = facts.SharedMrn,
                ConflictingMrn = conflictingMrn,
                ConflictingPatientReferences = facts.ConflictingPatientReferences,
                OwnershipScope = facts.OwnershipScope,
                ScopeUnread = facts.ScopeUnread,
                UncountedOwned = facts.UncountedOwned,
                ProcedureIds = facts.ProcedureIds
            };
        }

        /// <summary>
        /// Builds the upper-case name key used for person lookups, or null when either name is
        /// blank. For "  Smith ", "Ann" born 7 March 1980 it gives "NAME:SMITH|ANN|19800307"; with
        /// no birth date the last part is empty, giving "NAME:SMITH|ANN|".
        /// </summary>
        private static string CellChekCloudKey(
            string familyName,
            string givenName,
            DateTime? dateOfBirth)
        {
            if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(givenName))
                return null;

            return ("name:" + familyName.Trim() + "|" + givenName.Trim() + "|" + 
                (dateOfBirth.HasValue
                    ? dateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    : string.Empty)).ToUpperInvariant();
        }

        /// <summary>
        /// Runs the import on the thread pool and returns its summary.
        /// </summary>
        public Task<OptosAdvanceImportSummary> ImportVisitsAsync(
            IReadOnlyList<int> studyDbIds,
            bool reimport,
            IProgress<OptosAdvanceImportOutcome> progress)
        {
            return Task.Run(() => ImportVisitsCoreAsync(studyDbIds, reimport, progress));
        }

        /// <summary>
        /// Imports the given study ids through one of three routes. A folder store in the settings
        /// reports studies the cloud already holds as skipped, then imports needed files. Otherwise
        /// the index source is opened and the store is touched: a folder store imports needed
        /// files, skipping keys the ledger holds as copied; a missing store fails every study; a
        /// database store imports by source id.
        /// </summary>
        private async Task<OptosAdvanceImportSummary> ImportVisitsCoreAsync(
            IReadOnlyList<int> studyDbIds,
            bool reimport,
            IProgress<OptosAdvanceImportOutcome> progress)
        {
            var settings = OptosAdvanceIndexConnectionSettings.FromApp();
            if (settings.Store.IsFolder)
            {
                // Each study the cloud already holds is reported as skipped with its UID read from
                // the store, before the folder import runs over all the requested ids.
                foreach (var alreadyIn in CloudAlreadyHolds(studyDbIds))
                {
                    progress?.Report(new OptosAdvanceImportOutcome
                    {
                        StudyDbId = alreadyIn,
                        Skipped = true,
                        StudyInstanceUid = await ReadStoreStudyUidAsync(alreadyIn).ConfigureAwait(false)
                    });
                }
                return await ImportNeededFilesAsync(
                        studyDbIds,
                        settings.FolderRootPath,
                        fromBackfill: false,
                        progress: progress,
                        storeFolderPath: settings.StorePath,
                        reimport: reimport)
                    .ConfigureAwait(false);
            }
            using (var source = await OptosAdvanceLocalIndexConnector.OpenSourceAsync().ConfigureAwait(false))
            {
                // A null id list is treated as empty, so the summaries report zero requested.
                var studies = studyDbIds ?? Array.Empty<int>();
                var store = IndexImportSource.Touch(settings.StorePath);
                if (store?.IsFolder == true)
                {
                    var ledger = await LoadLedgerSnapshotAsync().ConfigureAwait(false);
                    return await ImportNeededFilesAsync(
                            studies,
                            store.FolderRootPath,
                            fromBackfill: false,
                            progress: progress,
                            storeFolderPath: null,
                            copiedKeys: OptosAdvanceCloudSkips.CopiedKeys(ledger),
                            reimport: reimport)
                        .ConfigureAwait(false);
                }
                if (store == null)
                    return new OptosAdvanceImportSummary
                    {
                        Requested = studies.Count,
                        Failed = studies.Count,
                        FatalMessage = "The image store could not be opened.",
                    };
                var storeOutcomes = new List<OptosAdvanceImportOutcome>();
                // The match callback compares the taken and pushed photo counts against the store
                // database path, or the settings path when it has none, and returns the taken
                // value with that result.
                var storeSummary = await store.ImportBySourceIdAsync(
                        studies,
                        (id, ct) => source.ReadStudyAsync(id, ct),
                        (taken, pushed) =>
                        {
                            var storePath = store?.StoreDatabasePath ?? settings.StorePath;
                            return (taken, MatchesCopiedPhotoCount(taken, pushed, storePath, "Advance"));
                        },
                        progress: new ImportWatch(storeOutcomes, progress),
                        ct: CancellationToken.None)
                    .ConfigureAwait(false);
                // When some imports failed and MonacoSameFolder holds, only the failed ids are
                // retried through the folder import. The merged summary adds the counts of both
                // runs, but Ok, Failed and FatalMessage come from the retry alone and Cancelled
                // from the first run alone.
                if (storeSummary.Failed > 0 && MonacoSameFolder())
                {
                    var retry = await ImportNeededFilesAsync(
                            storeOutcomes.Where(o => o.Result == OptosAdvanceImportResult.Failed).Select(o => o.StudyDbId).ToList(),
                            settings.FolderRootPath,
                            fromBackfill: false,
                            progress: progress,
                            storeFolderPath: settings.StorePath,
                            reimport: reimport)
                        .ConfigureAwait(false);
                    return new OptosAdvanceImportSummary
                    {
                        Ok = retry.Ok,
                        Requested = storeSummary.Requested,
                        Imported = storeSummary.Imported + retry.Imported,
                        AlreadyImported = storeSummary.AlreadyImported + retry.AlreadyImported,
                        NotOnThisPc = storeSummary.NotOnThisPc + retry.NotOnThisPc,
                        Reimported = storeSummary.Reimported + retry.Reimported,
                        Skipped = storeSummary.Skipped + retry.Skipped,
                        Cancelled = storeSummary.Cancelled,
                        Failed = retry.Failed,
                        FatalMessage = retry.FatalMessage,
                    };
                }
                return storeSummary;
            }
        }

        /// <summary>
        /// Ends a sweep: publishes its totals with no candidates, passes them to transfer tracking,
        /// resets the sweep counters and sets the earliest time the next sweep may start. The
        /// totals are used before they are reset, so this order must be kept.
        /// </summary>
        private void CompleteSweep()
        {
            lock (mStateLock)
            {
                mPublishedSweepStatus = new MonacoScanResult(
                    Enumerable.Empty<MonacoScanCandidate>(),
                    mSweepInWindowTotal,
                    mSweepAlreadyIngested,
                    0);
            }
            TrackFolderTransfer(mSweepInWindowTotal, mSweepAlreadyIngested);
            mSweepOffsetFromNewest = 0;
            mSweepInWindowTotal = 0;
            mSweepAlreadyIngested = 0;
            Volatile.Write(ref mNextSweepStartUtcTicks,
                DateTimeOffset.UtcNow.UtcDateTime.Ticks + SweepRestartCooldown.Ticks);
        }

        /// <summary>
        /// The backfill window setting, trimmed and lower-cased; a null setting means "today".
        /// </summary>
        private static string TransferWindowWord()
        {
            return (App.aOptosAdvanceBackfillWindow ?? "today").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The transfer scope depends on the window, the target label, the root path and the
        /// backfill start setting (0 when unset), so a change to any of them gives a new scope.
        /// </summary>
        private static string TransferScope(string window, OptosAdvanceIndexConnectionSettings settings, string rootPath)
        {
            return HistoryTransferTracker.ScopeOf(window, new[]
            {
                settings.TargetLabel,
                rootPath,
                ReadLongSetting(IndexBackfillStartedSetting, 0L).ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Starts a background count of history-transfer numbers from the index when one is due. It
        /// gives up when the window is off, the run is no longer current, there is no catch-up, the
        /// walk is neither finished nor present, or a live copy happened in the last 10 seconds.
        /// Errors are recorded as a stage and not thrown.
        /// </summary>
        private void StartTransferCensusIfDue(OptosAdvanceIndexConnectionSettings settings, string rootPath, int generation)
        {
            try
            {
                string window = TransferWindowWord();
                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (string.Equals(window, "off", StringComparison.OrdinalIgnoreCase))
                {
                    lock (mTransferLock)
                        mTransfer.NoteOff(nowTicks);
                    return;
                }
                if (!IsRunActive(generation))
                    return;

                // mIndexBackfillDone is read before taking the lock, while the walk, catch-up and
                // ceiling are read together under it.
                bool walkEnded = mIndexBackfillDone;
                HistoryWalk walk;
                bool hasCatchUp;
                long stateCeiling;
                lock (mStateLock)
                {
                    walk = mIndexBackfillWalk;
                    hasCatchUp = mCatchUp != null;
                    stateCeiling = mIndexBackfillCeiling;
                }
                // && binds tighter than ||, so this returns when there is no catch-up, or when the
                // walk has not ended and there is no walk object.
                if (!hasCatchUp || !walkEnded && walk == null)
                    return;

                string scope = TransferScope(window, settings, rootPath);
                bool wouldStart;
                bool idle;
                // The census is idle when the scope would not start a new transfer and none is
                // running; an idle census proceeds only when the found-sizes map is due.
                lock (mTransferLock)
                {
                    wouldStart = mTransfer.WouldStart(scope);
                    idle = !wouldStart && !mTransfer.IsRunning;
                }
                var foundSizes = idle ? FoundSizesLookDue(nowTicks) : null;
                if (idle && foundSizes == null)
                    return;
                if (nowTicks - Interlocked.Read(ref mLastLiveCopyUtcTicks) < TimeSpan.FromSeconds(10).Ticks)
                    return;

                // A saved ceiling of zero or more wins over the in-memory ceiling; -1 means none
                // was saved.
                long savedCeiling = ReadLongSetting(IndexBackfillWalkCeilingSetting, -1L);
                long walkCeiling = savedCeiling >= 0L ? savedCeiling : stateCeiling;
                // Rows still to walk, clamped at zero: a walk of 120 rows at position 45 leaves
                // 75, and a finished walk leaves 0.
                int remaining = walkEnded ? 0 : Math.Max(0, walk.Count - walk.Position);
                DateTime since = IndexBackfillSinceLocal();
                bool mapOntoGrant = mIndexMapsOntoGrant;
                string storeDatabasePath = mIndexStoreDatabasePath;
                int owedAtEnd = -1;
                // Only when the walk has ended and no new transfer would start, the owed history
                // items that hold the end are counted for the gate; otherwise -1 is passed.
                if (walkEnded && !wouldStart)
                {
                    lock (mStateLock)
                        owedAtEnd = mOwed.Items.Count(item =>
                            string.Equals(item.Lane, "history", StringComparison.OrdinalIgnoreCase) &&
                            OptosAdvanceTransferCount.HoldsTheEnd(item));
                }
                // | binds tighter than || and && tighter still, so the gate is asked to begin when
                // a transfer would start or is idle, or when the walk has ended and its end has
                // not yet been seen.
                if (!mTransferCensusGate.TryBegin(wouldStart | idle || walkEnded && !mTransferCensusSawWalkEnd, nowTicks, owedAtEnd))
                    return;
                // The found-sizes map is remembered once the gate lets the census run, so the same
                // map does not trigger another census.
                if (foundSizes != null)
                    mFoundSizesMapLooked = foundSizes;

                string countedFolder = CountedStoreFolderPath();
                // The count runs on the thread pool with values captured now; it is not awaited.
                Task.Run(() => PublishHistoryTransferNumbersFromIndexAsync(
                    rootPath,
                    mapOntoGrant,
                    storeDatabasePath,
                    countedFolder,
                    settings,
                    walkCeiling,
                    since,
                    generation,
                    scope,
                    remaining,
                    window,
                    walkEnded));
            }
            catch (Exception ex)
            {
                RecordStageAsync("optos-advance-transfer-record-failed", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns a new found-sizes map when one should trigger a census, or null. Looks are
        /// spaced by HistoryTransferCensusGate.Every, and the time of the next look is moved
        /// forward before any check, even when null is returned.
        /// </summary>
        private IReadOnlyDictionary<string, long> FoundSizesLookDue(long nowUtcTicks)
        {
            if (nowUtcTicks < mNextFoundSizesLookUtcTicks)
                return null;

            mNextFoundSizesLookUtcTicks = nowUtcTicks + HistoryTransferCensusGate.Every.Ticks;
            bool lacksSizes = false;
            // Only the first shelved photo record of this connector decides whether sizes are
            // lacking.
            foreach (var shelved in HistoryTransferHost.ShelvedRecords())
            {
                if (shelved != null &&
                    string.Equals(shelved.Connector, "OptosAdvance", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(shelved.Lane, "photo", StringComparison.OrdinalIgnoreCase))
                {
                    lacksSizes = OptosAdvanceFoundSizes.LacksFoundSizes(shelved);
                    break;
                }
            }
            if (!lacksSizes)
                return null;

            // A missing size map asks the store-size service to count and is tried again at a
            // later look; the same map object as last time gives null.
            var sizes = StoreSizeService.FileSizes("OptosAdvance", "photo");
            if (sizes == null)
            {
                StoreSizeService.RequestCount("OptosAdvance", "photo");
                return null;
            }
            return ReferenceEquals(sizes, mFoundSizesMapLooked) ? null : sizes;
        }

        /// <summary>
        /// Builds a folder-source transfer record from the sweep totals and passes it to
        /// TrackAndEmit. Pending is clamped at zero, so 40 listed with 45 already in gives 0; the
        /// transfer is settled only when something was listed and nothing is pending. Errors are
        /// recorded as a stage and not thrown.
        /// </summary>
        private void TrackFolderTransfer(int inWindowTotal, int alreadyIngested)
        {
            try
            {
                string window = TransferWindowWord();
                if (string.Equals(window, "off", StringComparison.OrdinalIgnoreCase))
                {
                    lock (mTransferLock)
                        mTransfer.NoteOff(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    return;
                }

                string scope = TransferScope(window, OptosAdvanceIndexConnectionSettings.FromApp(), mCurrentStorePath);
                bool wouldStart;
                lock (mTransferLock)
                    wouldStart = mTransfer.WouldStart(scope);

                var record = new HistoryTransferRecord("OptosAdvance", "photo")
                {
                    Source = "folder",
                    SourceRows = -1,
                    Listed = inWindowTotal,
                    Came = alreadyIngested,
                    Pending = Math.Max(0, inWindowTotal - alreadyIngested)
                };
                // The earliest ledger copy time is looked up only when the scope would start a new
                // transfer; otherwise 0 is passed.
                TrackAndEmit(
                    scope,
                    window,
                    alreadyIngested,
                    wouldStart ? EarliestLedgerCopyUtcTicks() : 0L,
                    inWindowTotal > 0 && record.Pending == 0,
                    record);
            }
            catch (Exception ex)
            {
                RecordStageAsync("optos-advance-transfer-record-failed", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns the earliest positive ingest time among ledger rows recorded as copies, or 0
        /// when the ledger is null or holds none.
        /// </summary>
        private long EarliestLedgerCopyUtcTicks()
        {
            long earliest = 0L;
            lock (mLedgerLock)
            {
                if (mLedger == null)
                    return 0L;
                foreach (var ledgerRow in mLedger.Rows)
                {
                    if (OptosAdvanceCloudSkips.IsCopied(ledgerRow) && ledgerRow.IngestedUtcTicks > 0L &&
                        (earliest == 0L || ledgerRow.IngestedUtcTicks < earliest))
                        earliest = ledgerRow.IngestedUtcTicks;
                }
            }
            return earliest;
        }

        /// <summary>
        /// Feeds the tracker one observation and decides how the record is published. Started and
        /// Completed steps and snapshots of a run already in this scope are shelved and sent as
        /// telemetry. Any other step may only shelve a record marked complete, when a finished run
        /// is known and something was listed, and returns without telemetry.
        /// </summary>
        private HistoryTransferTracker.Step TrackAndEmit(
            string scope,
            string window,
            int came,
            long earliestUtcTicks,
            bool settled,
            HistoryTransferRecord record)
        {
            StoreSizeService.FillHere(record);
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            HistoryTransferTracker.Step step;

            // Copies the run details from the tracker onto the record; it is called only while
            // mTransferLock is held, so the values come from one state.
            void StampRun()
            {
                record.Window = window;
                record.Order = HistoryTransferHost.OrderWord;
                record.Adopted = mTransfer.Adopted;
                record.StartedUtcTicks = mTransfer.StartedUtcTicks;
                record.NowUtcTicks = nowTicks;
                record.CameAtStart = mTransfer.CameAtStart;
            }

            lock (mTransferLock)
            {
                // Read before Observe, so it tells whether a run in this same scope was already
                // going before this step.
                bool wasRunningHere = mTransfer.IsRunning && !mTransfer.WouldStart(scope);
                step = mTransfer.Observe(scope, came, earliestUtcTicks, settled, nowTicks);
                if (step == HistoryTransferTracker.Step.Started)
                {
                    // A new run clears the walk-end flag so the census gate can fire again when
                    // this run's walk ends.
                    mTransferCensusSawWalkEnd = false;
                    record.State = "started";
                }
                else if (step == HistoryTransferTracker.Step.Completed)
                {
                    record.State = "complete";
                    record.EndedUtcTicks = nowTicks;
                }
                else if (wasRunningHere && mTransfer.IsRunning && record.Listed > 0)
                {
                    record.State = "snapshot";
                }
                else
                {
                    if (!mTransfer.IsRunning && mTransfer.CompletedUtcTicks > 0L && record.Listed > 0)
                    {
                        record.State = "complete";
                        record.EndedUtcTicks = mTransfer.CompletedUtcTicks;
                        StampRun();
                        HistoryTransferHost.Shelve(record);
                    }
                    return step;
                }
                StampRun();
            }

            // Shelving and telemetry happen after the lock is released; records marked send-once
            // also ask for an early telemetry send.
            HistoryTransferHost.Shelve(record);
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            if (record.IsSentOnce)
                App.SendTelemetrySoon();
            RecordStageAsync("optos-advance-transfer", record.ToStageDetail());
            return step;
        }

        /// <summary>
        /// Returns the owed guard for the current owed list, building a new one when there is none
        /// or when mOwed has been replaced since the guard was made.
        /// </summary>
        private OptosAdvanceOwedGuard OwedGuard
        {
            get
            {
                lock (mStateLock)
                {
                    if (mOwedGuard == null || !ReferenceEquals(mOwedGuard.Owed, mOwed))
                        mOwedGuard = new OptosAdvanceOwedGuard(mOwed);
                    return mOwedGuard;
                }
            }
        }

        /// <summary>
        /// Read with Volatile so callers on other threads see the latest count without taking a
        /// lock.
        /// </summary>
        public int OwedCount
        {
            get { return Volatile.Read(ref mOwedCount); }
        }
    }
}
