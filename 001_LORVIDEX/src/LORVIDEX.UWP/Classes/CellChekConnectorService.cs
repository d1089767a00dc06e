/*
 * Moves exam pictures from the exams database into the local intake queue for one tenant and
 * location at a time. It also keeps the per-scope state that lets those sends resume: the ledger,
 * adoption record, working set, lane claims, size notes and a journal of durable handoff
 * reservations. EnsureStateLoadedAsync loads that state for the live ownership scope before
 * TrySendAsync or HandOverAsync act on it, and mStateScope becomes non-null only after a complete
 * load. Long operations capture mRunGeneration and the ledger and identity references first,
 * re-check them after awaits, and abandon work once another run or scope has taken over.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using System.Text;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Models;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// Returns true when some reservation carries this exact key (ordinal) and its tenant and
        /// location form the loaded scope key. It scans every reservation, so the cost grows with
        /// the journal size. With no loaded scope it answers false.
        /// </summary>
        private bool IsReservedInCurrentScope(string key)
        {
            // Reads the scope once, so every reservation is compared against one value even if a
            // reload replaces mStateScope during the loop.
            string scope = mStateScope;
            if (scope == null)
            {
                return false;
            }
            foreach (DurableHandoffReservation reservation in mHandoffReservations.Values)
            {
                if (string.Equals(reservation.ItemKey, key, StringComparison.Ordinal)
                    && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scope, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one exam-eye picture into the local queue and maps the intake disposition to a
        /// SendOutcome. It first checks the ledger, identity and live queue ownership. It then
        /// reserves the handoff, or only loads state when there is no picture, and re-checks that
        /// nothing changed across those awaits. Finally it builds a LocalQueueIntake from the
        /// item's extracted fields. Every refusal calls Hold with a note kind, so a later pass can
        /// retry or explain the item, and the owed-send map is updated only for outcomes that leave
        /// a queue entry behind.
        /// </summary>
        private async Task<SendOutcome> TrySendAsync(CellChekTransferItem item, CellChekPassContext pass, CellChekSendMode mode)
        {
            string key = CellChekTransferPlan.KeyOf(item.Exam, item.EyeResult);
            string logText = LogTextOf(item);
            CellChekLedger ledger = mLedger;
            LORVIDEXDatabase identity = mIdentity;
            // No ledger, no identity, a tenant id of zero or less, or an empty location means
            // there is no scope to send into. The item is held as a handoff with a retry deadline,
            // and no file is touched.
            if (ledger == null || identity == null || identity.DbTenantId <= 0 || identity.DbLocationId == Guid.Empty)
            {
                // The retry deadline is now plus IntakeRetry in UTC ticks. For example, an
                // IntakeRetry of one minute adds 600,000,000 ticks to the current tick count.
                Hold(key, CellChekPictureNoteKind.Handoff, DateTimeOffset.UtcNow.UtcDateTime.Ticks + IntakeRetry.Ticks);
                return SendOutcome.HandedOff;
            }
            // The identity's tenant and location must equal the queue's current owner. If no owner
            // can be snapshotted, or another account or location owns the queue, the item is held
            // exactly like a missing identity.
            LocalQueueOwnershipStamp scope = new LocalQueueOwnershipStamp(identity.DbTenantId, identity.DbLocationId);
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp current)
                || current.TenantId != scope.TenantId || current.LocationId != scope.LocationId)
            {
                Hold(key, CellChekPictureNoteKind.Handoff, DateTimeOffset.UtcNow.UtcDateTime.Ticks + IntakeRetry.Ticks);
                return SendOutcome.HandedOff;
            }
            // Captured before the first await so that the check after the reservation or state
            // load can detect a restart or scope switch that happened in between.
            int generation = Volatile.Read(ref mRunGeneration);
            // Lane polling and database polling produce different source identities over the same
            // mSourcePath. The same choice feeds both the reservation and the intake, so the two
            // stay consistent.
            IntakeSourceIdentity source = mLanePolling
                ? IntakeSourceIdentity.CellChekLaneSource(mSourcePath)
                : IntakeSourceIdentity.CellChekDatabaseSource(mSourcePath);
            // Reservation before image access closes the "recovery observed zero
            // hashes while stage/save completed" race; recovery idempotency covers
            // the opposite order.
            if (item.PictureFile != null)
            {
                // The returned reservation must hold this very ExtractedData instance and the
                // current database fingerprint. Otherwise it belongs to another snapshot of the
                // database, and sending this item would mix two snapshots, so the send reports the
                // missing-source outcome.
                DurableHandoffReservation reservation = await EnsureHandoffReservationAsync(item, scope, source).ConfigureAwait(false);
                if (!ReferenceEquals(reservation.ExtractedData, item.ExtractedData)
                    || !string.Equals(reservation.DatabaseFingerprintSha256, mIntakeFacts.DatabaseFingerprintSha256, StringComparison.Ordinal))
                {
                    return CellChekSendCoordinator.MissingSourceOutcome;
                }
            }
            else
            {
                // With no picture there is nothing to reserve, but state is still loaded so the
                // guard below compares against the current ledger and scope.
                await EnsureStateLoadedAsync(scope);
            }
            // After the awaits above, the run generation, ledger instance, identity instance and
            // queue ownership must all be unchanged. Any difference means the work belongs to a
            // superseded run or scope and is dropped without a hold.
            if (Volatile.Read(ref mRunGeneration) != generation || !ReferenceEquals(mLedger, ledger) || !ReferenceEquals(mIdentity, identity)
                || !OwnershipMatchesCurrentScope(scope))
            {
                return CellChekSendCoordinator.MissingSourceOutcome;
            }
            if (item.PictureFile == null)
            {
                // The visible intake record is accepted atomically with the exam
                // row's first child reference. Reaching this branch with a visible
                // exam but no child is therefore corruption; never stage an
                // invisible picture handoff with no intake row.
                Hold(key, CellChekPictureNoteKind.Attachment);
                return SendOutcome.MissingFile;
            }
            // Without the identifying fields, the PatientId, ExamId, Laterality and Modality
            // lookups below cannot be filled, so the exam itself is held.
            if (!HasIntakeIdentity(item.ExtractedData))
            {
                Hold(key, CellChekPictureNoteKind.Exam);
                return SendOutcome.MissingFile;
            }
            // The queue entry carries a ledger-scoped identity, the source, the four exam fields,
            // the picture path as the original name, and a display name built from the item.
            string displayName = StorageMgr.BuildIntakeFileName(item);
            LocalQueueIntake intake = new LocalQueueIntake
            {
                ScopedStateIdentity = CellChekConnectorHandoffSafety.ToScopedStateIdentity(ledger.ScopedLocalEndKey(key, logText)),
                Source = source,
                PatientId = item.ExtractedData["PatientId"],
                ExamId = item.ExtractedData["ExamId"],
                Laterality = item.ExtractedData["Laterality"],
                Modality = item.ExtractedData["Modality"],
                OriginalFileName = item.PictureFile,
                DisplayName = displayName
            };
            // The intake receives a copy of the extracted data, so changes it makes do not reach
            // the item's own map. The callback is invoked per storage candidate and opens the
            // picture then, pairing the pass's content fingerprint with that candidate's
            // descriptor fingerprint.
            LocalQueueIntakeResult result = await StorageMgr.LocalQueueIntakeAsync(
                intake,
                new Dictionary<string, string>(item.ExtractedData),
                ledger,
                async (LocalEndStorageCandidate candidate) =>
                {
                    // Fresh open-time facts, not the dimensions captured when the
                    // settlement snapshot was built.
                    return await OpenPictureFactsAsync(item.PictureFile, pass.ContentFingerprint, candidate.DescriptorFingerprint);
                }).ConfigureAwait(false);
            LocalQueueIntakeDisposition disposition = result.Disposition;
            // A queue entry that is new, already tracked or waiting for sign-in still needs the
            // ledger to confirm AcceptedHandoffStaged. If the intake reported an owned scope, the
            // result is treated as uncertain and retried on a deadline. Otherwise the picture is
            // held as a missing attachment.
            if ((disposition == LocalQueueIntakeDisposition.Discovered
                 || disposition == LocalQueueIntakeDisposition.AlreadyTracked
                 || disposition == LocalQueueIntakeDisposition.RequiresAuthentication)
                && !mLedger.AcceptedHandoffStaged())
            {
                if (result.OwnedScope != null)
                {
                    await CloudNotSureAsync(key, "prestage-ledger-commit", null);
                    return SendOutcome.CloudNotSure;
                }
                Hold(key, CellChekPictureNoteKind.Attachment);
                return SendOutcome.MissingFile;
            }
            switch (disposition)
            {
                // Ownership moving to another scope during the intake, or a scope fingerprint
                // mismatch, both hold the item as a handoff and return the missing-source outcome,
                // so the current pass does not count it.
                case LocalQueueIntakeDisposition.OwnershipChanged:
                    Hold(key, CellChekPictureNoteKind.Handoff);
                    return CellChekSendCoordinator.MissingSourceOutcome;
                case LocalQueueIntakeDisposition.ScopeFingerprintMismatch:
                    Hold(key, CellChekPictureNoteKind.Handoff);
                    return CellChekSendCoordinator.MissingSourceOutcome;
                case LocalQueueIntakeDisposition.SourceFileMissing:
                    // RememberMissing tracks the key in the missing-key and missing-size sets.
                    // When it hands back quarantined keys, the count is logged, for example "3
                    // stable missing picture(s)", and the outcome becomes CloudNotSure instead of
                    // MissingFile.
                    string[] quarantined = CellChekConnectorIntakeAction.RememberMissing(
                        mMissingKeys, mMissingSizes, key, IsSnapshot(pass), false);
                    if (quarantined.Length > 0)
                    {
                        await RecordStageAsync("cellchek-identical-quarantine", quarantined.Length.ToString(CultureInfo.InvariantCulture) + " stable missing picture(s)");
                        return SendOutcome.CloudNotSure;
                    }
                    Hold(key, CellChekPictureNoteKind.Attachment);
                    return SendOutcome.MissingFile;
                case LocalQueueIntakeDisposition.AlreadyInCloud:
                    // When the queue names an existing entry, the ledger must already bind this
                    // key to the cloud. Otherwise the claim cannot be confirmed here, and the item
                    // is held as uncertain. With no existing name the outcome is AlreadyInCloud
                    // and no owed-send route is recorded.
                    if (!string.IsNullOrEmpty(result.ExistingDisplayName))
                    {
                        if (!mLedger.IsBoundToCloud(key))
                        {
                            Hold(key, CellChekPictureNoteKind.Handoff);
                            return SendOutcome.CloudNotSure;
                        }
                        // Lane and PinnedSlice sends are recorded as "lane"; every other mode is
                        // recorded as "send-now".
                        mOwedSentVia[key] = mode == CellChekSendMode.Lane || mode == CellChekSendMode.PinnedSlice ? "lane" : "send-now";
                    }
                    return SendOutcome.AlreadyInCloud;
                // Both dispositions leave an entry in the queue, so the owed-send route is
                // recorded. A sign-in wait reports AlreadyWaiting, and a fresh discovery reports
                // Staged.
                case LocalQueueIntakeDisposition.RequiresAuthentication:
                case LocalQueueIntakeDisposition.Discovered:
                    mOwedSentVia[key] = mode == CellChekSendMode.Lane || mode == CellChekSendMode.PinnedSlice ? "lane" : "send-now";
                    return disposition == LocalQueueIntakeDisposition.RequiresAuthentication
                        ? SendOutcome.AlreadyWaiting
                        : SendOutcome.Staged;
                // Any disposition not listed above is treated as uncertain, and its name goes into
                // the stage detail.
                default:
                    await CloudNotSureAsync(key, "staging-disposition", disposition.ToString());
                    return SendOutcome.CloudNotSure;
            }
        }

        /// <summary>
        /// Logs the stage, removes the key from the owed-send map so it is not reported as sent,
        /// and holds it as a handoff with a retry deadline of now plus IntakeRetry. HandOverAsync
        /// also passes several keys joined by newlines as one key here.
        /// </summary>
        private async Task<SendOutcome> CloudNotSureAsync(string key, string stage, string detail)
        {
            await RecordStageAsync(stage, detail);
            mOwedSentVia.Remove(key);
            Hold(key, CellChekPictureNoteKind.Handoff, DateTimeOffset.UtcNow.UtcDateTime.Ticks + IntakeRetry.Ticks);
            return SendOutcome.CloudNotSure;
        }

        /// <summary>
        /// Applies a back-off only when the file's last write is older than UnsettledPictureAge,
        /// measured against the live clock. The new due time comes from the caller's nowUtcTicks
        /// plus UnsettledPictureRetry. Younger files get no hold from this method.
        /// </summary>
        private void BackOffIfOld(string key, DateTimeOffset lastWrite, long nowUtcTicks)
        {
            if (DateTimeOffset.UtcNow - lastWrite > UnsettledPictureAge)
            {
                // Long-missing file: stop re-reading it on every pass, but keep the
                // retry (the file can reappear).
                Hold(key, CellChekPictureNoteKind.Attachment, nowUtcTicks + UnsettledPictureRetry.Ticks);
            }
        }

        /// <summary>
        /// Builds a short log label from the exam number (invariant culture) and the eye. For
        /// example, exam 42 with eye R gives "exam 42 R".
        /// </summary>
        private static string LogTextOf(CellChekTransferItem item)
        {
            return "exam " + item.Exam.Number.ToString(CultureInfo.InvariantCulture) + " " + item.EyeResult.Eye;
        }

        /// <summary>
        /// Mutate the ledger then persist. A failed write logs once and changes
        /// nothing in the clinic or in Cloud.
        /// </summary>
        private async Task<bool> TryWriteLedgerAsync(string key, string logText, Action write, bool persistNow)
        {
            // Captured before the write, so an exception raised after a scope switch can be told
            // apart from a real write failure.
            int generation = Volatile.Read(ref mRunGeneration);
            try
            {
                // The in-memory mutation runs first and the ledger is marked dirty. When
                // persistNow is false the change waits for FlushLedgerIfDirtyAsync to save it.
                write();
                mLedgerDirty = true;
                if (!persistNow)
                {
                    return true;
                }
                // The failure counter is cleared before the save, so mLedgerIoFailures counts
                // failures only since the last attempted immediate write.
                mLedgerIoFailures = 0;
                await PersistLedgerAsync();
                return true;
            }
            catch (Exception ex)
            {
                // A live switch (another selection, or a folder change while this send was
                // settling) makes these ledger-of-an-old-scope writes throw. Deliberate
                // exit, not a new failure: the callers' guards stop the sweep on the next pass.
                if (Volatile.Read(ref mRunGeneration) != generation)
                {
                    return false;
                }
                // Failure counts are keyed by the current health state; the first failure under a
                // state stores 1.
                HealthByCurrentScopeType[HealthState] = HealthByCurrentScopeType.TryGetValue(HealthState, out int failures) ? failures + 1 : 1;
                // The stage is logged only when the counter reaches LedgerWriteFailureLimit
                // exactly, so a long run of failures produces one entry. Failures past the limit
                // add nothing until the counter is reset.
                if (Interlocked.Increment(ref mLedgerIoFailures) == LedgerWriteFailureLimit)
                {
                    // Limit only: the health label is left to the guarded raise.
                    RecordStageAsync("cellchek-send-write-failed", logText + " " + ex.GetType().Name);
                }
                return false;
            }
        }

        /// <summary>
        /// Write the ledger file now, if it is dirty.
        /// </summary>
        private async Task FlushLedgerIfDirtyAsync()
        {
            // Reads the ledger once so the save and the generation check refer to the same
            // instance even if a reload swaps mLedger.
            CellChekLedger ledger = mLedger;
            if (ledger == null)
            {
                return;
            }
            // Compared in the catch below to recognise failures caused by a scope switch during
            // the save.
            int generation = Volatile.Read(ref mRunGeneration);
            // The dirty bit must clear with the last write, or an edit made DURING a
            // write would ride along unpersisted.
            bool wasDirty = mLedgerDirty;
            mLedgerDirty = false;
            try
            {
                // Saves for the current identity. A successful save also clears the
                // consecutive-failure counter shared with TryWriteLedgerAsync.
                await ledger.SaveForAsync(mIdentity);
                mLedgerIoFailures = 0;
            }
            catch (Exception ex)
            {
                // Restores the dirty flag only if it had been set. A failed save of an already
                // clean ledger leaves it clean, while an edit made during the save keeps the flag
                // it set itself.
                if (wasDirty)
                {
                    mLedgerDirty = true;
                }
                if (Volatile.Read(ref mRunGeneration) != generation)
                {
                    // Live switch: the write was for an old scope. Same exemption as
                    // TryWriteLedgerAsync, nothing worsened.
                    return;
                }
                // Counted and limited exactly as in TryWriteLedgerAsync, so both paths share one
                // failure counter and log the stage once when it reaches the limit.
                HealthByCurrentScopeType[HealthState] = HealthByCurrentScopeType.TryGetValue(HealthState, out int failures) ? failures + 1 : 1;
                if (Interlocked.Increment(ref mLedgerIoFailures) == LedgerWriteFailureLimit)
                {
                    // Stage only, the guarded raise owns the health label.
                    RecordStageAsync("cellchek-send-write-failed", ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Looks for the two-byte JPEG end-of-image marker 0xFF 0xD9 within the last 64 bytes,
        /// scanning backwards. The floor of 1 keeps index - 1 from going negative. For 200 bytes it
        /// checks indices 199 down to 136, so a marker whose 0xD9 sits at 136 is found but not one
        /// at 135. Empty and one-byte arrays return false.
        /// </summary>
        private static bool HasJpegEnd(byte[] bytes)
        {
            int stop = Math.Max(1, bytes.Length - 64);
            for (int index = bytes.Length - 1; index >= stop; index--)
            {
                if (bytes[index] == 0xD9 && bytes[index - 1] == 0xFF)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs an explicit hand-over, plus queued ones, through the plan and the explicit-intake
        /// path. It first finds the keys already waiting in the live queue. It then replays the
        /// reservation journal, and for each distinct window builds a plan, drops work that is
        /// already waiting or reserved, and submits the remaining pictures. It returns Staged once
        /// any picture was accepted, and Nothing otherwise. Every return after a generation or
        /// ownership change leaves the remaining grants for a later drain.
        /// </summary>
        private async Task<SendOutcome> HandOverAsync(CellChekHandOver handOver, int generation)
        {
            if (handOver == null || Volatile.Read(ref mRunGeneration) != generation)
            {
                return SendOutcome.Nothing;
            }
            CellChekLedger ledger = mLedger;
            PictureAdoption adoption = mAdoption;
            LORVIDEXDatabase identity = mIdentity;
            // Any missing piece of scope state, or an unset tenant or location, ends the hand-over
            // with Nothing. Unlike TrySendAsync, it places no hold.
            if (ledger == null || adoption == null || identity == null || identity.DbTenantId <= 0 || identity.DbLocationId == Guid.Empty)
            {
                return SendOutcome.Nothing;
            }
            LocalQueueOwnershipStamp ownershipScope = new LocalQueueOwnershipStamp(identity.DbTenantId, identity.DbLocationId);
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp liveScope)
                || liveScope.TenantId != ownershipScope.TenantId || liveScope.LocationId != ownershipScope.LocationId)
            {
                return SendOutcome.Nothing;
            }

            // Remains null when no queue view can be found, and that ends the hand-over with
            // Nothing. Otherwise it holds the keys already waiting in the queue, which the plan
            // must not stage again.
            HashSet<string> currentWorkingMarkers = null;
            IntakeSourceIdentity source = IntakeSourceIdentity.CellChekDatabaseSource(mExamsDatabasePath);
            // Lane intakes at the exams database path are tried first, then lane intakes at
            // mSourcePath, and finally the database queue.
            if (mLanePolling && StorageMgr.Instance.TryGetCurrentLaneIntakes(mExamsDatabasePath, out HashSet<string> laneMarkers))
            {
                currentWorkingMarkers = laneMarkers;
                source = IntakeSourceIdentity.CellChekLaneSource(mExamsDatabasePath);
            }
            else if (mLanePolling && StorageMgr.Instance.TryGetCurrentLaneIntakes(mSourcePath, out laneMarkers))
            {
                // Fall back only for the exact first-use path in durable
                // recovery; any reviewed revision at the default root was caught
                // by the primary probe above.
                currentWorkingMarkers = laneMarkers;
                source = IntakeSourceIdentity.CellChekLaneSource(mSourcePath);
            }
            else if ((source = IntakeSourceIdentity.CellChekDatabaseSource(mExamsDatabasePath)) != null
                && StorageMgr.Instance.TryGetCurrentQueue(source, out LocalQueueSnapshot queue))
            {
                // In the database queue, only tracked-picture annotations whose items await
                // sign-in or are newly discovered count as waiting. Their reference keys are
                // compared ordinally.
                currentWorkingMarkers = new HashSet<string>(
                    StorageMgr.CurrentLocalQueueAnnotationSnapshots()
                        .Where((LocalEndLaneAnnotationSnapshot annotation) => queue.MatchesAnnotation(annotation?.Item)
                            && (annotation.Item.Status == LocalQueueItemStatus.AwaitingAuthentication
                                || annotation.Item.Status == LocalQueueItemStatus.Discovered))
                        .Where(TrackedPictureStore.IsTrackedPictureAnnotation)
                        .Select(TrackedPictureStore.ReferenceKeyOf),
                    StringComparer.Ordinal);
            }
            if (currentWorkingMarkers == null)
            {
                return SendOutcome.Nothing;
            }
            // Re-checked after the queue probes: the generation, ledger, identity and live owner
            // must be unchanged before the journal is rebound.
            if (Volatile.Read(ref mRunGeneration) != generation || !ReferenceEquals(mLedger, ledger) || !ReferenceEquals(mIdentity, identity)
                || !OwnershipMatchesCurrentScope(liveScope))
            {
                return SendOutcome.Nothing;
            }

            // Reserved keys are taken from the live scope only. The journal also receives the
            // current reservation count.
            HashSet<string> reservedHandoffKeys = CurrentScopeReservedKeys(liveScope);
            var reservationJournal = new CellChekHandoffReservationJournal(reservedHandoffKeys, mHandoffReservations.Count);
            try
            {
                string reservationScope = ScopeKeyOf(liveScope.TenantId, liveScope.LocationId);
                // The journal is rebound in the directory of the chosen source's database, under
                // the live scope key.
                string stateDirectory = Path.GetDirectoryName(source.DatabasePath);
                foreach (string warning in reservationJournal.Rebind(stateDirectory, reservationScope, liveScope.TenantId, liveScope.LocationId))
                {
                    await RecordStageAsync("cellchek-handoff-journal-skipped", warning);
                }
                // Reservations are projected in case-insensitive display-name order, so the
                // projection runs in the same sequence on every hand-over.
                foreach (DurableHandoffReservation reservation in reservationJournal.Reservations.Values
                    .OrderBy(item => item.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    ProjectReservedHandoff(currentWorkingMarkers, reservation, mLedger,
                        ProjectionOptions.AuthoritativeSourceAbsentFailClosed);
                }
            }
            catch (Exception ex)
            {
                await RecordStageAsync("cellchek-handoff-journal-skipped", CellChekConnectorHandoffSafety.ExceptionTypeName(ex));
            }

            // The explicit hand-over goes first. Queued ones are appended with a limit of
            // MaxQueuedExplicitHandOvers minus one, leaving room for the entry already in the
            // list.
            var handOvers = new List<CellChekHandOver> { handOver };
            CellChekConnectorHandoffSafety.BoundedAppend(
                handOvers,
                mPendingHandOvers,
                CellChekConnectorHandoffSafety.MaxQueuedExplicitHandOvers - 1);
            // Each window is processed once per call. Canonical targets all map to the
            // full-history window, so several of them share one pass. A window is marked done
            // before its submission, so a window that fails is not retried within the same call.
            var completedWindows = new HashSet<string>(StringComparer.Ordinal);
            bool handedOver = false;
            // Cleared when any window's attribution or intake fails. That skips TryComplete, so
            // the journal is not completed over unsubmitted work.
            bool journalCompleted = true;
            for (int index = 0; index < handOvers.Count; index++)
            {
                // Checked at the top of every iteration, because each window awaits intake and
                // attribution calls that can outlast a scope switch.
                if (Volatile.Read(ref mRunGeneration) != generation
                    || !OwnershipMatchesCurrentScope(liveScope))
                {
                    // A newer account/location/folder generation owns this queue.
                    // Leave every other grant for its own drain.
                    return handedOver ? SendOutcome.Staged : SendOutcome.Nothing;
                }
                CellChekHandOver item = handOvers[index];
                // A hand-over whose epoch no longer matches mHandOverEpoch has been superseded and
                // is skipped.
                if (Volatile.Read(ref mHandOverEpoch) != item.Epoch)
                {
                    continue;
                }
                string window = item.CanonicalTarget ? CellChekPinnedPlanner.FullHistoryWindow : item.Window;
                if (!completedWindows.Add(window))
                {
                    continue;
                }

                // Pin the fresh work only after the reservation journal and
                // existing recovery have completed. Trimming first could evict an
                // older reviewed exam and advance the durable checkpoint past it
                // without ever processing that exam or revoking its pin.
                if (!item.CanonicalTarget
                    && reservationJournal.State == CellChekConnectorHandoffSafety.ReservationJournalState.Complete)
                {
                    // Only non-canonical hand-overs restore the pinned cursor, and only when the
                    // journal completed its rebind.
                    mLedger.RestorePinnedCursorFromAcceptedHandoff(item.CanonicalDbExamId, source.Path);
                }

                var skipped = new List<string>();
                // Warnings about skipped ledger attributes are collected into the list and logged
                // below. Canonical targets pass long.MaxValue as the final argument; others pass
                // zero.
                CellChekTransferPlan plan = CellChekTransferPlan.Build(
                    mExams, mLedger, mNotes, out _, window,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks, skipped,
                    currentWorkingMarkers,
                    item.CanonicalTarget ? long.MaxValue : 0L);
                foreach (string warning in skipped)
                {
                    await RecordStageAsync("cellchek-ledger-attribute-skipped", warning);
                }
                // Each refused item logs one entry with the same fixed detail, so the log carries
                // a count and no item detail.
                foreach (CellChekTransferItem transfer in plan.RefusedByProtectionScope)
                {
                    await RecordStageAsync("cellchek-record-revision-refused", "required scanner label missing");
                }

                ProjectReservedHandoffs(plan, currentWorkingMarkers,
                    ProjectionOptions.AuthoritativeSourceAbsentFailClosed, reservedHandoffKeys);
                // Removes items whose keys are already waiting in the queue or reserved in the
                // journal, so only this hand-over's new work is resolved to files.
                List<CellChekTransferItem> ours = CellChekReservedHandoffProtection.RemovingWorkingHandoffs(
                    plan.ToHandOff, currentWorkingMarkers, reservedHandoffKeys);
                CellChekHandOffTransferResult transfers = CellChekHandOffTransfer.Resolve(
                    ours, PictureFilesInFolder(liveScope.TenantId, liveScope.LocationId));
                // A window with no resolvable picture files sends nothing and moves on to the next
                // hand-over.
                if (transfers.Files.Count == 0)
                {
                    continue;
                }

                // Commands are keyed by picture path, ignoring case. Two items pointing at the
                // same file produce one command, and the first one wins.
                var sourceByPath = new Dictionary<string, IntakeCommandDefinition>(StringComparer.OrdinalIgnoreCase);
                foreach (CellChekTransferItem transfer in transfers.Files)
                {
                    if (transfer.PictureFile == null || sourceByPath.ContainsKey(transfer.PictureFile))
                    {
                        continue;
                    }
                    sourceByPath[transfer.PictureFile] = IntakeCommandDefinitionValidation.CrossPlatformSafeIntakeCommand(new IntakeCommandDefinition
                    {
                        Source = source,
                        SourcePath = transfer.PictureFile,
                        PhiFreeId = IntakeSourceIdentity.CellChekSourceStableId(liveScope.LocationId),
                        DisplayLabel = "CellChek",
                        Disposition = IntakeCommandDisposition.AddToIntake
                    });
                }
                if (sourceByPath.Count == 0)
                {
                    continue;
                }

                // The cloud attribution target is resolved for the live scope for each window,
                // taking offline sign-in into account. A blank answer marks every file in the
                // window uncertain under one newline-joined key.
                string attributionStableId = await CellChekCloudAttributionResolver.ResolveAsync(liveScope,
                    async (tenantId, locationId) => await StorageMgr.Instance.GetCloudIntakeAttributionForScopeAsync((int)tenantId, locationId),
                    AuthenticationHelper.IsAuthenticationOfflineForLocation);
                if (string.IsNullOrWhiteSpace(attributionStableId))
                {
                    string targetKey = string.Join(Environment.NewLine,
                        transfers.Files.Select(transfer => CellChekTransferPlan.KeyOf(transfer.Exam, transfer.EyeResult)));
                    await CloudNotSureAsync(targetKey, "cellchek-cloud-attribution", "target unavailable");
                    journalCompleted = false;
                    continue;
                }

                // Submits every command of the window together, with the ownership scope and
                // generation. Unless every command was submitted, the whole window is marked
                // uncertain in the same way as a missing attribution.
                var accepted = await IntakeSourceManager.Instance.IngestExplicitRecordTargetAsync(
                    source, sourceByPath.Values, attributionStableId, ownershipScope, generation);
                if (!accepted.AllSubmitted)
                {
                    string targetKey = string.Join(Environment.NewLine,
                        transfers.Files.Select(transfer => CellChekTransferPlan.KeyOf(transfer.Exam, transfer.EyeResult)));
                    await CloudNotSureAsync(targetKey, "cellchek-explicit-intake", accepted.Status.ToString());
                    journalCompleted = false;
                    continue;
                }

                // Only items whose command maps to a normalized path that is a picture path are
                // remembered as working imports. BoundedAdd caps the remembered list at
                // MaximumRememberedHandoffPicturePaths.
                foreach (CellChekTransferItem transfer in transfers.Files)
                {
                    if (!sourceByPath.TryGetValue(transfer.PictureFile, out IntakeCommandDefinition command)
                        || !accepted.NormalizedPathsByCommandIdentity.TryGetValue(command.IdentityKey, out string normalizedPath)
                        || !CellChekConnectorHandoffSafety.IsPicturePath(normalizedPath))
                    {
                        continue;
                    }
                    string key = CellChekTransferPlan.KeyOf(transfer.Exam, transfer.EyeResult);
                    CellChekConnectorHandoffSafety.BoundedAdd(
                        mWorkingHandoffImports,
                        new WorkingHandOverImport(normalizedPath, key),
                        CellChekConnectorHandoffSafety.MaximumRememberedHandoffPicturePaths);
                    handedOver = true;
                }
                // Called after each accepted window so the journal keeps what the explicit
                // acceptance covered.
                reservationJournal.RetainAfterExplicitAcceptance();
            }
            // TryComplete is attempted only when every window succeeded. If it fails, the result
            // still reflects whether anything was handed over.
            if (journalCompleted && !reservationJournal.TryComplete())
            {
                await RecordStageAsync("cellchek-handoff-journal-skipped", "recovery did not finish");
                return handedOver ? SendOutcome.Staged : SendOutcome.Nothing;
            }
            if (!handedOver)
            {
                return SendOutcome.Nothing;
            }

            // From here on, pictures have been accepted, so a generation change still reports
            // Staged. It only skips the adoption follow-up.
            if (Volatile.Read(ref mRunGeneration) != generation)
            {
                return SendOutcome.Staged;
            }
            // The adoption check runs once per successful hand-over. The accepted-handoff event is
            // raised only when it reports at least one upload.
            PictureAdoptionResult shortcutResult = await adoption.CheckAndAdopt().ConfigureAwait(false);
            if (Volatile.Read(ref mRunGeneration) != generation)
            {
                return SendOutcome.Staged;
            }
            if (shortcutResult.UploadedCount > 0)
            {
                await StorageMgr.Instance.RaiseAcceptedHandoffAsync().ConfigureAwait(false);
            }
            return SendOutcome.Staged;
        }

        /// <summary>
        /// Returns false for a null stamp, when no current owner can be snapshotted, or when the
        /// tenant or location differs.
        /// </summary>
        private static bool OwnershipMatchesCurrentScope(LocalQueueOwnershipStamp expected)
        {
            return expected != null
                && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp current)
                && current.TenantId == expected.TenantId
                && current.LocationId == expected.LocationId;
        }

        /// <summary>
        /// Resumes cleanup after a restart. It waits for a queue owner, loads that scope's state
        /// and rebinds the reservation journal. It removes adopted handoff files only when the
        /// journal still matches the current database fingerprint and modification time.
        /// </summary>
        private async Task RecoverPendingWorkingHandoffsAsync(int generation)
        {
            if (generation != Volatile.Read(ref mRunGeneration))
            {
                return;
            }

            // Returns without work when the wait yields no owner, or when the run generation moved
            // on while waiting.
            LocalQueueOwnershipStamp scope = await StorageMgr.Instance.WaitForLocalQueueOwnershipAsync().ConfigureAwait(false);
            if (scope == null || generation != Volatile.Read(ref mRunGeneration))
            {
                return;
            }
            await EnsureStateLoadedAsync(scope).ConfigureAwait(false);
            string scopeKey = ScopeKeyOf(scope);
            // A failed load leaves mStateScope null, and a concurrent load may set another scope.
            // Either way this recovery does not own the state.
            if (!string.Equals(mStateScope, scopeKey, StringComparison.Ordinal))
            {
                return;
            }

            string stateDirectory = Path.GetDirectoryName(mExamsDatabasePath);
            // When the exams database path yields no directory, fallback paths are tried in order.
            // In lane mode these are mSourcePath and then the selected lane root; otherwise
            // mSourcePath and then the database path resolved from the stored folder. The first
            // path with a non-empty directory wins.
            if (string.IsNullOrEmpty(stateDirectory))
            {
                string[] candidates = mLanePolling
                    ? new[] { mSourcePath, CellChekIntakeLaneStore.ReadSelectedRoot() }
                    : new[] { mSourcePath, CellChekPlugin.ResolveDatabasePath(CellChekStore.ReadFolder()) };
                foreach (string candidate in candidates)
                {
                    // Null candidates are replaced by an empty string before the directory lookup.
                    string directory = Path.GetDirectoryName(candidate ?? string.Empty);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        stateDirectory = directory;
                        break;
                    }
                }
            }
            // A fresh journal is seeded with the scope's reserved keys and the current reservation
            // count, and every rebind warning is logged.
            var journal = new CellChekHandoffReservationJournal(CurrentScopeReservedKeys(scope), mHandoffReservations.Count);
            foreach (string warning in journal.Rebind(stateDirectory, scopeKey, scope.TenantId, scope.LocationId))
            {
                await RecordStageAsync("cellchek-handoff-journal-skipped", warning).ConfigureAwait(false);
            }
            if (generation != Volatile.Read(ref mRunGeneration)
                || !DurableHandoffReservation.IsCurrent(journal.Reservations.Values, scope,
                    mIntakeFacts.DatabaseFingerprintSha256, mIntakeFacts.DatabaseModifiedUtcTicks))
            {
                // The saved journal belongs to a newer database. Keep it intact;
                // never construct a best-effort hybrid from the live tables.
                return;
            }
            // An empty journal has nothing to replay, so adopted handoff files are removed
            // directly.
            if (journal.Reservations.Count == 0)
            {
                await RemoveAdoptedHandoffFilesAsync().ConfigureAwait(false);
                return;
            }

            CellChekLedger ledger = mLedger;
            if (ledger == null)
            {
                return;
            }

            await RemoveAdoptedHandoffFilesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Loads all per-scope state for one tenant and location, and does nothing when that scope
        /// is already loaded. Legacy install-wide files are adopted into scope-specific names
        /// first, then the ledger, adoption record, working set, lane claims and size notes are
        /// opened, and finally saved reservations are read and projected into the ledger.
        /// mStateScope is assigned last, so callers comparing it see a scope only after every step
        /// succeeded.
        /// </summary>
        private async Task EnsureStateLoadedAsync(LocalQueueOwnershipStamp scope)
        {
            string scopeKey = ScopeKeyOf(scope);
            if (string.Equals(mStateScope, scopeKey, StringComparison.Ordinal))
            {
                return;
            }
            // With no database directory there is nowhere to keep state, so the ledger, adoption
            // and scope are cleared and the method returns without an error state.
            string directory = Path.GetDirectoryName(mExamsDatabasePath);
            if (string.IsNullOrEmpty(directory))
            {
                mLedger = null;
                mAdoption = null;
                mStateScope = null;
                return;
            }
            try
            {
                await EnsureWritableAsync(directory);
                StorageFolder local = await StorageFolder.GetFolderFromPathAsync(directory);
                string scopedLedgerName = CellChekLedger.FileNameFor(scope.TenantId, scope.LocationId);
                string workingSetName = CellChekWorkingSetStore.FileNameFor(scope.TenantId, scope.LocationId);
                // The handoff file name is the ledger name with its ".sentlog.txt" suffix replaced
                // by ".handoffs.txt"; for example X.sentlog.txt becomes X.handoffs.txt. A ledger
                // name shorter than that suffix throws here and falls into the catch below.
                string handoffName = scopedLedgerName.Substring(0,
                    scopedLedgerName.Length - ".sentlog.txt".Length) + ".handoffs.txt";
                StorageFile ledgerFile = await AdoptLegacyFileAsync(local, scopedLedgerName,
                    CellChekLedger.FileName, scope, "send log");
                StorageFile adoptFile = await AdoptLegacyFileAsync(local, CellChekPictureAdoption.FileNameFor(scope.TenantId, scope.LocationId),
                    CellChekPictureAdoption.FileName, scope, "undone sends");
                StorageFile laneClaimFile = await AdoptLegacyFileAsync(local, CellChekDownloadLane.ClaimsFileNameFor(scope.TenantId, scope.LocationId),
                    CellChekDownloadLane.ClaimsFileName, scope, "lane claims");
                StorageFile sizeNotesFile = await AdoptLegacyFileAsync(local, CellChekSizeNotes.FileNameFor(scope.TenantId, scope.LocationId),
                    CellChekSizeNotes.FileName, scope, "size notes");
                StorageFile handoffFile = await local.CreateFileAsync(handoffName, CreationCollisionOption.OpenIfExists);
                // Runs before mStateScope is updated, so the vault receives both the previous
                // scope key and the new one.
                await VaultSecrets.EnterScopeAsync(mStateScope, scopeKey, scope.TenantId, scope.LocationId, local);
                string workingPath = Path.Combine(directory, workingSetName);
                string handoffPath = handoffFile.Path;
                CellChekLedger loadedLedger = await CellChekLedger.File(ledgerFile.Path);
                mLedger = loadedLedger;
                mHandoffPath = handoffPath;
                // The access guard covers the ledger, the handoff journal and the working-set
                // path.
                VaultSecrets.StartAccessGuard(loadedLedger.Path, mHandoffPath, workingPath);
                mAdoption = new PictureAdoption(loadedLedger.Path, CellChekFacts.PictureExtensions, adoptFile.Path);
                mWorkingSet = await CellChekWorkingSetStore.FileAsync(workingPath);
                mLaneClaims = await CellChekDownloadLane.ClaimsFileAtAsync(laneClaimFile.Path, loadedLedger);
                mSizeNotes = await CellChekSizeNotes.FileAsync(sizeNotesFile.Path);
                mSizeNotesDirty = false;
                // Saved reservations are read only when intake facts exist and a rebind of an
                // empty journal in this directory produces no warnings. In every other case the
                // reservations stay null and the map starts empty.
                DurableHandoffReservation[] reservations = mIntakeFacts == null ? null
                    : new CellChekHandoffReservationJournal(new HashSet<string>()).Rebind(
                        directory, scopeKey, scope.TenantId, scope.LocationId).Count == 0
                        ? await CellChekHandoffReservationJournal.ReadSnapshotAsync(
                            handoffPath, scopeKey, scope.TenantId, scope.LocationId)
                        : null;
                // A fingerprint that changed only because of the CellChek identity
                // migration is the one sanctioned exception. Every current
                // reservation must explain that exact change.
                bool migratedScope = reservations != null && reservations.Length > 0
                    && !string.Equals(mIntakeFacts.DatabaseFingerprintSha256, reservations[0].DatabaseFingerprintSha256, StringComparison.Ordinal)
                    && CellChekScopeMigration.OnlyScopeIdentitiesChanged(reservations);
                if (migratedScope)
                {
                    loadedLedger.DiscardPrestageWithoutAlteringCloudEvidence();
                    // No reservation is transcribed after an identity-only
                    // change; nothing historical is staged, completed or
                    // marked sent as a side effect.
                }
                // Any fingerprint mismatch on the first reservation, migrated or not, switches
                // projection to the remembered-reservation mode.
                ProjectionOptions projectionOptions = reservations != null
                    && reservations.Length > 0
                    && !string.Equals(mIntakeFacts.DatabaseFingerprintSha256, reservations[0].DatabaseFingerprintSha256, StringComparison.Ordinal)
                    ? ProjectionOptions.RememberedReservationSourceAbsentClosed
                    : ProjectionOptions.AuthoritativeSourceAbsentFailClosed;
                // Reservations are keyed by working display name, ignoring case. Two names that
                // differ only in case make ToDictionary throw, and that clears the state in the
                // catch below.
                mHandoffReservations = reservations == null
                    ? new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase)
                    : reservations.ToDictionary(reservation => reservation.WorkingDisplayName, StringComparer.OrdinalIgnoreCase);
                // Current reservations must be visible before any settlement,
                // pass, or report runs.
                foreach (DurableHandoffReservation reservation in mHandoffReservations.Values)
                {
                    // Each reservation is projected into the freshly loaded ledger with no queue
                    // markers, using the options chosen above.
                    ProjectReservedHandoff(null, reservation, loadedLedger, projectionOptions);
                }
                mStateScope = scopeKey;
            }
            catch (Exception)
            {
                mLedger = null;
                mAdoption = null;
                mWorkingSet = null;
                mHandoffPath = null;
                mLaneClaims = null;
                mSizeNotes = null;
                mStateScope = null;
                mHandoffReservations = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
                await SetFailureAsync(CellChekConnectorScopeSafetyPolicy.StateLoadFailureHealthState, CellChekConnectorScopeSafetyPolicy.StateLoadFailureStage, null);
            }
        }

        private static string ScopeKeyOf(LocalQueueOwnershipStamp scope)
        {
            return ScopeKeyOf(scope.TenantId, scope.LocationId);
        }

        /// <summary>
        /// The tenant is written in invariant digits and the location Guid in "N" format with no
        /// hyphens. Tenant 12 with location 1b4e28ba-2fa1-11d2-883f-0016d3cca427 gives
        /// "12.1b4e28ba2fa111d2883f0016d3cca427".
        /// </summary>
        private static string ScopeKeyOf(int tenantId, Guid locationId)
        {
            return tenantId.ToString(CultureInfo.InvariantCulture) + "." + locationId.ToString("N");
        }

        /// <summary>
        /// Install-wide legacy state files are adopted into this scope's own
        /// file rather than merging another account/location's sent history.
        /// </summary>
        private static async Task<StorageFile> AdoptLegacyFileAsync(StorageFolder local,
            string scopedName, string legacyName, LocalQueueOwnershipStamp scope, string what)
        {
            // Whether the future-access list holds this scope's token becomes the permission flag.
            // The vault authorization is awaited before the file is adopted, so an exception there
            // stops the adoption.
            bool receivedAdoptionPermission = StorageApplicationPermissions.FutureAccessList.ContainsItem(ConnectionStore.FutureAccessTokenForScope(
                ConnectionStore.GetServiceBase(), scope.TenantId, scope.LocationId));
            await VaultSecrets.AuthorizeLegacyStateMigrationAsync(local.Path,
                scopedName, legacyName, scope, receivedAdoptionPermission);
            return await ConnectionStore.AdoptLegacyScopedFileAsync(local, scopedName, legacyName, scope, what);
        }

        /// <summary>
        /// A null scope gives an empty set, because the filter below rejects every reservation when
        /// the scope key is null.
        /// </summary>
        private HashSet<string> CurrentScopeReservedKeys(LocalQueueOwnershipStamp scope)
        {
            return ReservedKeysOfScope(scope == null ? null : ScopeKeyOf(scope));
        }

        /// <summary>
        /// Collects, as an ordinal set, the item keys of reservations whose tenant and location
        /// form the given scope key.
        /// </summary>
        private HashSet<string> ReservedKeysOfScope(string scopeKey)
        {
            return new HashSet<string>(mHandoffReservations.Values
                .Where(reservation => scopeKey != null && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scopeKey, StringComparison.Ordinal))
                .Select(reservation => reservation.ItemKey), StringComparer.Ordinal);
        }

        /// <summary>
        /// Answers false when no ledger is loaded.
        /// </summary>
        private bool IsLedgered(string key)
        {
            return mLedger != null && mLedger.TryGet(key, out _);
        }

        /// <summary>
        /// Caches the held-in-scope rows per ledger instance. A different ledger instance first
        /// clears the owed-send map, because those entries were recorded against the previous
        /// ledger. A cache nulled by UpdateHeldInScopeAsync is re-read without clearing the map.
        /// </summary>
        private Dictionary<string, CellChekHeldInScopeRow> HeldInScopeFor()
        {
            if (mHeldInScope != null && ReferenceEquals(mHeldInScopeLedger, mLedger))
            {
                return mHeldInScope;
            }
            if (!ReferenceEquals(mHeldInScopeLedger, mLedger))
            {
                mOwedSentVia.Clear();
            }
            mHeldInScope = CellChekHeldInScope.Read(mLedger);
            mHeldInScopeLedger = mLedger;
            return mHeldInScope;
        }

        private async Task UpdateHeldInScopeAsync(CellChekTransferPlan plan)
        {
            CellChekLedger ledger = mLedger;
            if (ledger == null)
            {
                return;
            }
            // Built from the plan, the notes and the tenant and location currently reported by
            // StorageMgr, stamped with the current UTC ticks.
            CellChekHeldInScope record = CellChekHeldInScope.Build(
                plan,
                mNotes,
                mLedger,
                StorageMgr.Instance.CurrenttenantId,
                StorageMgr.Instance.CuttentlocationId,
                ScopeKeyOf(StorageMgr.Instance.CurrenttenantId, StorageMgr.Instance.CuttentlocationId),
                DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            // Written only if the ledger instance is still the one read at entry. Clearing the
            // cache makes the next HeldInScopeFor read the new rows.
            if (ReferenceEquals(mLedger, ledger))
            {
                record.WriteTo(ledger);
                mHeldInScope = null;
            }
            await Task.CompletedTask;
        }

        // Record how a held-here picture left the owed set: by the lane or by a
        // direct send.
        private void NoteOwedSend(string key, CellChekSendMode mode, SendOutcome outcome)
        {
            // Reads the cache directly, without reloading it. When the cache has been cleared, or
            // the key is not held here, nothing is recorded. Only Accepted, AlreadyInCloud and
            // AlreadyWaiting count as leaving the owed set.
            Dictionary<string, CellChekHeldInScopeRow> held = mHeldInScope;
            if (key == null || held == null || !held.ContainsKey(key)
                || (outcome != SendOutcome.Accepted && outcome != SendOutcome.AlreadyInCloud && outcome != SendOutcome.AlreadyWaiting))
            {
                return;
            }
            mOwedSentVia[key] = mode == CellChekSendMode.Lane || mode == CellChekSendMode.PinnedSlice ? "lane" : "send-now";
        }

        private void AddToLedger(string key, long size, long lastWriteUtcTicks, string sha)
        {
            // Records the send with the file's size, last-write ticks and hash, stamped with the
            // current UTC ticks.
            CellChekLedger.RecordSend(mLedger, key, size, lastWriteUtcTicks, sha, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
        }

        private void NoteFoundSize(string key, long bytes)
        {
            // Marks the size notes dirty so they are saved later; mSizeNotes must already be
            // loaded.
            mSizeNotes.RecordFound(key, bytes);
            mSizeNotesDirty = true;
        }

        private async Task PersistLedgerAsync()
        {
            // Without a loaded ledger this does nothing. Otherwise the ledger is saved for the
            // current identity.
            CellChekLedger ledger = mLedger;
            if (ledger != null)
            {
                await ledger.SaveForAsync(mIdentity);
            }
        }

        private async Task RemoveHandoffReservationAsync(string displayName)
        {
            // Persists only when a reservation was actually removed; names are matched ignoring
            // case.
            if (mHandoffReservations.Remove(displayName))
            {
                await PersistHandoffReservationsAsync();
            }
        }

        /// <summary>
        /// Writes the reservation journal for the loaded scope, then reads it back to verify it.
        /// Only reservations whose working chunks are all written are saved, while verification
        /// compares against every in-memory reservation. A failure is logged and leaves the
        /// in-memory reservations unchanged.
        /// </summary>
        private async Task PersistHandoffReservationsAsync()
        {
            string scope = mStateScope;
            if (scope == null)
            {
                return;
            }
            try
            {
                string directory = Path.GetDirectoryName(mExamsDatabasePath) ?? string.Empty;
                // The scoped file is named after the ledger's own scope key when a ledger is
                // loaded, otherwise after mStateScope.
                StorageFile file = await ConnectionStore.EnsureScopedFileAsync(directory,
                    CellChekHandoffReservationJournal.BaseFileName,
                    mLedger == null ? scope : mLedger.ScopeKey());
                var completeReservations = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
                foreach (DurableHandoffReservation reservation in mHandoffReservations.Values.Where(reservation => reservation.AllWorkingChunksWritten))
                {
                    completeReservations[reservation.WorkingDisplayName] = reservation;
                }
                string serialized = SerializeHandoffReservations(completeReservations);
                // The allowance is set from the window start and the count of complete
                // reservations before the write, so it reflects that count even if the write then
                // fails.
                mHandoffReadAllowance = new UnreadMarkedWorkAllowance(
                    mWindowStartUtcTicks, completeReservations.Count);
                await ConnectionStore.WriteTextFileAsync(file, serialized);
                mHandoffPath = file.Path;
                if (!await CellChekHandoffReservationJournal.ReadAndVerifyAsync(
                    file.Path, mHandoffReservations.Values, mBindingUtcTicks))
                {
                    await RecordStageAsync("cellchek-handoff-journal-skipped", "verification failed");
                }
            }
            catch (Exception ex)
            {
                // The reservation remains in memory; the explicit pass's own result
                // decides whether cloud or the caller still needs a retry.
                await RecordStageAsync("cellchek-handoff-journal-skipped", CellChekConnectorHandoffSafety.ExceptionTypeName(ex));
            }
        }

        /// <summary>
        /// Serializes a header line and then one line per reservation in case-insensitive name
        /// order, with seven tab-separated fields. These are the Base64 name, key and file name,
        /// the tenant, the location in "D" format, the fingerprint, and comma-joined key:value
        /// pairs sorted by key. Base64 text holds no tab, comma, colon or newline, so the
        /// separators cannot clash; for example "a" encodes as "YQ==".
        /// </summary>
        private static string SerializeHandoffReservations(IDictionary<string, DurableHandoffReservation> reservations)
        {
            var builder = new StringBuilder("# cellchek-handoffs v1\n");
            foreach (DurableHandoffReservation reservation in reservations.Values.OrderBy(item => item.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(B64(reservation.WorkingDisplayName)).Append('\t')
                    .Append(B64(reservation.ItemKey)).Append('\t')
                    .Append(B64(reservation.OriginalFileName)).Append('\t')
                    .Append(reservation.TenantId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(reservation.LocationId.ToString("D")).Append('\t')
                    .Append(reservation.DatabaseFingerprintSha256).Append('\t')
                    .Append(string.Join(",", reservation.ExtractedData.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => B64(pair.Key) + ":" + B64(pair.Value ?? string.Empty)))).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Parses the journal all-or-nothing: any malformed line makes the whole parse return false
        /// with a null result. The header must equal HandoffJournalHeader. Lines are split on
        /// newline with a trailing carriage return trimmed, and blank lines are skipped.
        /// </summary>
        private static bool TryDeserializeHandoffReservations(string serialized, out Dictionary<string, DurableHandoffReservation> reservations)
        {
            reservations = null;
            if (serialized == null)
            {
                return false;
            }
            string[] lines = serialized.Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), HandoffJournalHeader, StringComparison.Ordinal))
            {
                return false;
            }
            var result = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                string line = lines[index].TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                // Each line needs exactly seven fields, matching what SerializeHandoffReservations
                // writes.
                if (fields.Length != 7)
                {
                    return false;
                }
                try
                {
                    string workingName = FromB64(fields[0]);
                    string itemKey = FromB64(fields[1]);
                    string fileName = FromB64(fields[2]);
                    int tenantId;
                    Guid locationId;
                    // The name and key must not be blank. The tenant must be plain positive
                    // digits, so "5" passes while "+5", " 5" and "0" fail. The location must be a
                    // non-empty Guid, the fingerprint exactly 64 characters, and the name new to
                    // this journal, ignoring case.
                    if (string.IsNullOrWhiteSpace(workingName) || string.IsNullOrWhiteSpace(itemKey)
                        || !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out tenantId) || tenantId <= 0
                        || !Guid.TryParse(fields[4], out locationId) || locationId == Guid.Empty
                        || fields[5].Length != 64
                        || result.ContainsKey(workingName))
                    {
                        return false;
                    }
                    var data = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Every pair needs exactly one colon and a non-blank name that is unique by
                    // ordinal comparison, and at least one pair is required. An empty data field
                    // therefore splits into one empty piece and is rejected.
                    foreach (string encoded in fields[6].Split(','))
                    {
                        string[] pair = encoded.Split(':');
                        if (pair.Length != 2)
                        {
                            return false;
                        }
                        string name = FromB64(pair[0]);
                        if (string.IsNullOrWhiteSpace(name) || data.ContainsKey(name))
                        {
                            return false;
                        }
                        data.Add(name, FromB64(pair[1]));
                    }
                    if (data.Count == 0)
                    {
                        return false;
                    }
                    result.Add(workingName, new DurableHandoffReservation(
                        workingName, itemKey, fileName, tenantId, locationId, fields[5], data));
                }
                catch
                {
                    return false;
                }
            }
            reservations = result;
            return true;
        }

        private static string B64(string value)
        {
            // A null value is written as an empty string, so it decodes as empty instead of null.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string FromB64(string value)
        {
            // Throws on text that is not valid Base64; callers catch this.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// Maps a health-state word to the sentence shown to the user. Any unlisted word, including
        /// null, falls through to the stopped sentence.
        /// </summary>
        public static string SentenceFor(string state)
        {
            switch (state)
            {
                case "disabled": return "Off.";
                case "starting": return "Starting.";
                case "watching": return "Watching CellChek.";
                case "stalled":
                    return "CellChek watching got stuck and is starting again by itself. Nothing is lost.";
                case "folder not chosen": return "Choose the CellChek folder (usually C:\\CELLCHEK on the CellChek PC).";
                case "not a cellchek folder":
                    return "That folder does not hold CellChek's database (db1.mdb) and its CCData_db1\\Image folder. Choose the CellChek folder, usually C:\\CELLCHEK.";
                case "access denied":
                    return "DradeZa has no permission to read the CellChek folder. Choose CellChek folder again.";
                case "folder missing": return "The CellChek folder could not be opened. Choose CellChek folder again if it moved.";
                case "database unreadable":
                    return "CellChek's database could not be read just now (CellChek may be busy). Trying again.";
                case "database not recognized":
                    return "The database in that folder is not a CellChek database. Choose the CellChek folder.";
                case "autosave disabled":
                    return AutosaveOffSentence;
                case "copy failed":
                    return "A picture could not be handed over (DradeZa's save area, sign-in or disk was not ready); it tries again in a minute. If this stays, sign out and in again, or restart DradeZa.";
                case "folder not answering":
                    return "CellChek's folder is not answering. Check the CellChek PC is on and its folder is reachable. DradeZa keeps trying; nothing is lost.";
                default:
                    return "Stopped. It starts again when you are signed in and the CellChek folder is linked.";
            }
        }

        private void PublishPlan(CellChekTransferPlan plan, int exams)
        {
            // The counts are computed outside the lock, so only the reference swap is serialized
            // with readers of mLastPlan.
            CellChekPlanCounts counts = CellChekPlanCounts.FromPlan(plan, exams);
            lock (mStateLock)
            {
                mLastPlan = counts;
            }
        }

        /// <summary>
        /// Swaps the health state under the lock and keeps the previous state and stage for the
        /// recovery report. Telemetry is sent outside the lock, and only for a move from a failure
        /// state to "watching" or "autosave disabled".
        /// </summary>
        private void SetHealthState(string state)
        {
            string recoveredFrom;
            string recoveredStage;
            lock (mStateLock)
            {
                recoveredFrom = mCurrentHealthState;
                recoveredStage = mLastFailureStage;
                mCurrentHealthState = state;
                // A named failure keeps its stage so the panel can say what broke; any
                // clean state clears it so a healthy "watching" never reads as failing.
                if (Array.IndexOf(FailureStates, state) < 0)
                {
                    mLastFailureStage = null;
                }
            }
            if (Array.IndexOf(FailureStates, recoveredFrom) >= 0 && Array.IndexOf(FailureStates, state) < 0)
            {
                // Only achieved recoveries are reported: "watching" and
                // "autosave disabled" are the source's own answer.
                if (state == "watching" || state == "autosave disabled")
                {
                    ConnectorHealthTelemetry.Report("cellchek", state, "cellchek-recovered", "from=" + recoveredFrom + " stage=" + recoveredStage);
                }
            }
        }

        /// <summary>
        /// Record WHY this pass could not send, for the health banner: publishes a
        /// named state and its failure stage.
        /// </summary>
        private async Task SetFailureAsync(string healthState, string stage, string detail)
        {
            // The state is set first and the stage afterwards, because SetHealthState clears the
            // stage for non-failure states and this stage must remain.
            SetHealthState(healthState);
            lock (mStateLock)
            {
                mLastFailureStage = stage;
            }
            await RecordStageAsync(stage, detail);
        }

        /// <summary>
        /// A failure that escaped every targeted catch. Network and access failures
        /// get their own state; anything else keeps its exception type in the stage
        /// and health state.
        /// </summary>
        private async Task SetRootFailureAsync(Exception ex)
        {
            // Network failures become the missing-root state and access failures the access-denied
            // state. Anything else is reported with its exception type in both the message and the
            // stage.
            string kind = CellChekScopePassPolicy.ClassifyUnexpectedPassFailure(ex);
            if (kind == "network")
            {
                await SetFailureAsync(CellChekConnectorScopeSafetyPolicy.MissingRootHealthState, CellChekConnectorScopeSafetyPolicy.MissingRootStage, null);
            }
            else if (kind == "access")
            {
                await SetFailureAsync(CellChekConnectorScopeSafetyPolicy.AccessDeniedHealthState, CellChekConnectorScopeSafetyPolicy.AccessDeniedStage, null);
            }
            else
            {
                string exceptionType = CellChekConnectorHandoffSafety.ExceptionTypeName(ex);
                await SetFailureAsync(CellChekBounds.FailureMessage(
                        "CellChek watching got stuck and is starting again by itself. Nothing is lost.",
                        "CellChek watching got stuck and is starting again by itself. " + exceptionType + ". Nothing is lost."),
                    CellChekBounds.FailureStage("cellchek-pass-failed", exceptionType), null);
            }
        }

        /// <summary>
        /// The nameable failures (missing root, access denied) publish their own
        /// state and own diagnostic code; everything unnamed keeps the one catch-all.
        /// </summary>
        private async Task SetFileFailureAsync(string phase, Exception ex)
        {
            // Uses the same network and access mapping as SetRootFailureAsync. Other failures
            // become "database unreadable" with a phase-specific stage and detail "phase/type",
            // for example "read/IOException".
            string kind = CellChekScopePassPolicy.ClassifyFilePhaseFailure(ex);
            if (kind == "network")
            {
                await SetFailureAsync(CellChekConnectorScopeSafetyPolicy.MissingRootHealthState, CellChekConnectorScopeSafetyPolicy.MissingRootStage, null);
            }
            else if (kind == "access")
            {
                await SetFailureAsync(CellChekConnectorScopeSafetyPolicy.AccessDeniedHealthState, CellChekConnectorScopeSafetyPolicy.AccessDeniedStage, null);
            }
            else
            {
                string exceptionType = CellChekConnectorHandoffSafety.ExceptionTypeName(ex);
                await SetFailureAsync(CellChekConnectorScopeSafetyPolicy.DatabaseUnreadableHealthState,
                    CellChekConnectorScopeSafetyPolicy.DatabaseUnreadableStageFor(phase), phase + "/" + exceptionType);
            }
        }

        /// <summary>
        /// Records a stage at most a bounded number of times, so a stuck pass
        /// cannot flood the stage log.
        /// </summary>
        private async Task RecordThrottledStageAsync(string stage, string detail)
        {
            // The counter is checked and raised under a lock. Once it reaches two, further calls
            // return without logging while it stays there.
            const int maxStuckPassRecords = 2;
            lock (mStageLogLock)
            {
                if (mStuckPassRecords >= maxStuckPassRecords)
                {
                    return;
                }
                mStuckPassRecords++;
            }
            await RecordStageAsync(stage, detail);
        }

        /// <summary>
        /// One anonymous polling sample, recorded via App.LogTelemetry; rate-limited by
        /// the heartbeat, and carries only the connector's state and counts, never a
        /// path, file name, ids or clinic words. A report that cannot be built or
        /// recorded never affects the watch.
        /// </summary>
        private void ReportPollTelemetry(int generation, long passMs, bool failed, PollTelemetrySample sample)
        {
            // Sends at most one polling sample per heartbeat slot, and only while the timer runs
            // for this same generation. All of it happens under the timer lock, and any exception
            // is swallowed.
            try
            {
                lock (mTimerLock)
                {
                    if (mTimer == null
                        || generation != mRunGeneration
                        || !IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks,
                            DateTimeOffset.UtcNow.UtcDateTime.Ticks, false))
                    {
                        return;
                    }
                    string health = HealthState;
                    LORVIDEX.Core.Garvilia.CellChekPlanCounts lastPlan = LastPlan;
                    var props = IntakeHeartbeat.CreateProperties("cellchek",
                        health, "database-index", failed || Array.IndexOf(FailureStates, health) >= 0);
                    props["backfill"] = App.aCellChekBackfillWindow ?? string.Empty;
                    // Pending pictures are today's plus history's pending counts from the last
                    // published plan. Memory metrics are merged afterwards and overwrite any
                    // metric with the same name.
                    Dictionary<string, double> metrics = IntakeHeartbeat.CreateMetrics(passMs,
                        lastPlan.TodayPending + lastPlan.HistoryPending,
                        SentCount, lastPlan.HeldBack, lastPlan.Pictures);
                    metrics["exams"] = lastPlan.Exams;
                    metrics["alreadySent"] = lastPlan.AlreadySent;
                    metrics["todayPending"] = lastPlan.TodayPending;
                    metrics["historyPending"] = lastPlan.HistoryPending;
                    metrics["outsideWindow"] = lastPlan.OutsideHistoryWindow;
                    metrics["heldDeleted"] = lastPlan.HeldDeleted;
                    metrics["heldOwed"] = lastPlan.HeldOwed;
                    Dictionary<string, CellChekHeldInScopeRow> held = mHeldInScope;
                    metrics["picturesHeldInScope"] = held == null ? 0 : held.Count;
                    metrics["cloudSkipped"] = CloudSkippedCount;
                    metrics["identicalSkipped"] = IdenticalSkippedCount;
                    metrics["cloudSlow"] = CloudSlowCount;
                    metrics["missingPictures"] = MissingPictureCount;
                    metrics["errors"] = ErrorCount;
                    metrics["dbReadMs"] = sample.DbReadMs;
                    metrics["dbParseMs"] = sample.DbParseMs;
                    foreach (KeyValuePair<string, double> pair in App.ReadMemoryMetrics(null))
                    {
                        metrics[pair.Key] = pair.Value;
                    }
                    App.LogTelemetry("CellChekPoll", null, props, metrics);
                    // The transfer snapshot is emitted on the same heartbeat, so its rate follows
                    // the polling sample's rate.
                    EmitTransferSnapshotIfRunning();
                }
            }
            catch
            {
                // Operational telemetry must never affect the source watch.
            }
        }

        // The window's wire word, trimmed and lower-cased.
        private static string TransferWindowWord()
        {
            // A missing window setting counts as "today"; for example, " Off " becomes "off".
            return (App.aCellChekBackfillWindow ?? "today").Trim().ToLowerInvariant();
        }

        /// <summary>Whether a listed transfer picture hasn't been sent yet, and if not, why:
        /// <c>fileMissing</c> when the file is gone; otherwise the held note's
        /// <see cref="CellChekTransferRecord"/> reason word.</summary>
        private string TransferHeldReason(string key)
        {
            // A missing file takes precedence over any note. With neither, the reason is null.
            if (mMissingKeys.Contains(key))
            {
                return "fileMissing";
            }
            return mNotes.TryGetValue(key, out CellChekPictureNote note)
                ? CellChekTransferRecord.ReasonFor(note.Kind) : null;
        }

        /// <summary>Track the history transfer for the current backfill window and
        /// report its start and completion; with backfill off, note that once.</summary>
        private void TrackTransfer(CellChekTransferPlan plan)
        {
            try
            {
                mTransferPlan = plan;
                string window = TransferWindowWord();
                long clockTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (string.Equals(window, "off", StringComparison.Ordinal))
                {
                    mTransfer.NoteOff(clockTicks);
                    return;
                }
                if (mLedger == null)
                {
                    return;
                }
                // The scope combines the window with the database path and the loaded state scope,
                // so changing any of them can start a new batch.
                string scope = HistoryTransferTracker.ScopeOf(window, new[] { mExamsDatabasePath, mStateScope });
                bool wouldStart = mTransfer.WouldStart(scope);
                // With no batch starting or running, the only work is a periodic shelf refresh of
                // a completed batch; nothing is logged or sent.
                if (!wouldStart && !mTransfer.IsRunning)
                {
                    // Shelf refresh only.
                    if (mTransfer.CompletedUtcTicks > 0 && HistoryTransferHost.ShelfRefreshDue("CellChek", clockTicks))
                    {
                        EmitTransfer("complete", plan, mTransfer.CompletedUtcTicks, clockTicks, shelfOnly: true);
                    }
                    return;
                }
                // Catch-up at most once per missing-picture recheck plus a minute.
                bool catchUpActive = !wouldStart
                    && clockTicks - mLastNewMissingUtcTicks >= MissingPictureRecheck.Ticks + TimeSpan.TicksPerMinute
                    && CellChekTransferRecord.IsSettled(plan, TransferHeldReason);
                // The arrived count and the earliest ledger time are computed only when a batch
                // would start; otherwise zero is passed.
                int came = wouldStart ? CellChekTransferRecord.Build(plan, mLedger, TransferHeldReason).Came : 0;
                long earliestCameUtcTicks = wouldStart ? CellChekTransferRecord.EarliestLedgerUtcTicks(plan, mLedger) : 0;
                HistoryTransferTracker.Step step = mTransfer.Observe(scope, came, earliestCameUtcTicks, catchUpActive, clockTicks);
                if (step == HistoryTransferTracker.Step.Started)
                {
                    EmitTransfer("started", plan, 0, clockTicks);
                }
                else if (step == HistoryTransferTracker.Step.Completed)
                {
                    EmitTransfer("complete", plan, clockTicks, clockTicks);
                }
            }
            catch (Exception ex)
            {
                // never throws into the backstop; the breadcrumb is the diagnosis
                RecordStageAsync("cellchek-transfer-record-failed", ex.GetType().Name);
            }
        }

        /// <summary>Re-emit the running batch's current facts if its plan is still here.</summary>
        private void EmitTransferSnapshotIfRunning()
        {
            try
            {
                // Reads the saved plan once. A snapshot is emitted only while a batch runs and the
                // window is not off.
                CellChekTransferPlan lastPlan = mTransferPlan;
                if (lastPlan != null && mTransfer.IsRunning
                    && !string.Equals(TransferWindowWord(), "off", StringComparison.Ordinal))
                {
                    EmitTransfer("snapshot", lastPlan, 0, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                }
            }
            catch (Exception ex)
            {
                RecordStageAsync("cellchek-transfer-record-failed", ex.GetType().Name);
            }
        }

        /// <summary>One batch event: build the tally, fill in store sizes, shelve it,
        /// log it, send it soon once it is sent-once, and leave its stage breadcrumb.</summary>
        private void EmitTransfer(string state, CellChekTransferPlan plan, long endedUtcTicks, long nowUtcTicks, bool shelfOnly = false)
        {
            // Builds the tally from the plan, ledger, held reasons and size notes. A snapshot that
            // lists nothing is dropped before any field is filled.
            HistoryTransferRecord record = CellChekTransferRecord.Build(plan, mLedger, TransferHeldReason, mSizeNotes);
            if (record.Listed == 0 && string.Equals(state, "snapshot", StringComparison.Ordinal))
            {
                return;
            }
            record.State = state;
            record.Window = TransferWindowWord();
            record.Order = HistoryTransferHost.OrderWord;
            record.Source = Path.GetFileName(mExamsDatabasePath ?? string.Empty);
            record.Adopted = mTransfer.Adopted;
            record.StartedUtcTicks = mTransfer.StartedUtcTicks;
            record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = mTransfer.CameAtStart;
            // The error count is the number of entries in mFailuresInARow at emit time.
            record.Errors = mFailuresInARow.Count;
            StoreSizeService.FillHere(record);
            HistoryTransferHost.Shelve(record);
            // A shelf-only refresh updates the shelved record but logs no event, sends nothing and
            // leaves no stage entry.
            if (shelfOnly)
            {
                return;
            }
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            // Telemetry is pushed out early only for records marked sent-once; the rest wait for
            // the normal send.
            if (record.IsSentOnce)
            {
                App.SendTelemetrySoon();
            }
            RecordStageAsync("cellchek-transfer", record.ToStageDetail());
        }
    }
}
