using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.EyeSuite.Report;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The EyeSuite connector's pass: what a printout send does, and the notes, holds and indexes the pass keeps.
    /// </summary>
    public sealed partial class EyeSuiteConnectorService
    {
        // ------------------------------------------------------------------ plan

        /// <summary>The options the printout planner picks by, from this PC's settings.</summary>
        private static EyeSuitePlanOptions PlanOptions(DateTime? catchUpSinceLocal)
        {
            return new EyeSuitePlanOptions
            {
                EyeMode = EyeSuiteEyeMode.Both,
                AlsoSendEyePages = AlsoSendEyePages,
                AlsoSendTrends = AlsoSendTrends,
                AlsoSendClusterTrends = AlsoSendClusterTrends,
                AlsoSendSeries = AlsoSendSeries,
                SeriesLayoutConfirmed = SeriesLayoutConfirmed,
                HistoryWindow = OptosLocalConnectorService.ParseBackfillWindow(App.aEyeSuiteBackfillWindow),
                CatchUpSinceLocal = catchUpSinceLocal,
                NewestFirst = App.aProcessNewestFirst,
            };
        }

        /// <summary>Forgets the notes of one progression kind, once its switch is off.</summary>
        private void DropTrendNotes(EyeSuiteProgressionKind kind)
        {
            bool changed = false;
            foreach (string key in mNotes.Keys.Concat(mUnsupportedKeys).Concat(mIncompleteSinceUtcTicks.Keys)
                .Where(key => EyeSuiteLedger.IsProgressionKey(key, kind)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                changed |= mNotes.Remove(key) | mUnsupportedKeys.Remove(key);
                mFailuresInARow.Remove(key);
                mIncompleteSinceUtcTicks.Remove(key);
            }
            if (changed)
                TouchSnapshot();
        }

        /// <summary>The printouts this connector holds back itself: those waiting out a note, and the unsupported ones.</summary>
        private HashSet<string> HeldAtHostKeys()
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            var keys = new HashSet<string>(mUnsupportedKeys, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, EyeSuiteUnitNote> note in mNotes)
            {
                if (IsBackingOff(note.Key, nowUtcTicks))
                    keys.Add(note.Key);
            }
            return keys;
        }

        /// <summary>The exams held in scope for this database, read from the ledger only when it or the database changed.</summary>
        private Dictionary<uint, EyeSuiteHeldInScopeRow> PrintoutsHeldInScopeFor(string databaseId)
        {
            if (mPrintoutsHeldInScope != null
                && string.Equals(mPrintoutsHeldInScopeDatabase, databaseId, StringComparison.Ordinal)
                && ReferenceEquals(mPrintoutsHeldInScopeLedger, mLedger))
            {
                return mPrintoutsHeldInScope;
            }
            mPrintoutsHeldInScope = EyeSuitePrintoutHeldInScope.Read(mLedger, databaseId);
            mPrintoutsHeldInScopeDatabase = databaseId;
            mPrintoutsHeldInScopeLedger = mLedger;
            return mPrintoutsHeldInScope;
        }

        /// <summary>Forgets the exam list read, and the photo list with it, so the next pass reads both afresh.</summary>
        private void ResetExamList()
        {
            mExamRows = null;
            mPatientRows = null;
            mStamp = null;
            mDbReadUtcTicks = 0;
            mNextDatabaseAttemptUtcTicks = 0;
            mRecords = new EyeSuiteExamRecord[0];
            mRecordsDirty = false;
            mRecordCache.Clear();
            ResetImageList();
            TouchSnapshot();
        }

        /// <summary>The printouts folder's state, as far as this PC may use it.</summary>
        private EyeSuiteOwnFolderState EffectiveOwnFolderState()
        {
            return ConfigService.HasEyeSuitePrintoutsGrant() ? mOwnFolderState : EyeSuiteOwnFolderState.NotSet;
        }

        /// <summary>Keeps the printouts folder's listing; true when anything of it changed.</summary>
        private bool SetOwnFolderIndex(EyeSuiteOwnFolderState state, StorageFolder folder, HashSet<string> names,
            IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> manifest, string path)
        {
            bool changed = state != mOwnFolderState
                || !string.Equals(path, mOwnFolderPath, StringComparison.OrdinalIgnoreCase)
                || (names == null) != (mOwnFolderNames == null)
                || (names != null && !names.SetEquals(mOwnFolderNames))
                || (manifest == null ? 0 : manifest.Count) != (mOwnManifest == null ? 0 : mOwnManifest.Count);
            mOwnFolderState = state;
            Volatile.Write(ref mOwnFolder, folder);
            mOwnFolderNames = names;
            mOwnManifest = manifest;
            mOwnFolderPath = path;
            if (state == EyeSuiteOwnFolderState.Healthy || state == EyeSuiteOwnFolderState.NotSet)
                mOwnFolderProblem = EyeSuiteOwnHoldReason.None;
            if (changed)
                TouchSnapshot();
            return changed;
        }

        /// <summary>A Cluster, Polar or Series printout: costly to make, it takes its own turn in a pass.</summary>
        private static bool IsDeferredProgression(EyeSuiteTransferItem item)
        {
            return item != null && item.Unit.IsTrend && item.Unit.Progression != EyeSuiteProgressionKind.GlobalTrend;
        }

        /// <summary>An outcome after which the rest of the pass is left for the next poll.</summary>
        private static bool EndsPass(SendOutcome outcome)
        {
            return outcome == SendOutcome.Refused || outcome == SendOutcome.Failed || outcome == SendOutcome.FolderHeld;
        }

        /// <summary>The slowest send the history drip must leave room for: this pass's, or the last drip pass's.</summary>
        private TimeSpan SlowestForDrip(EyeSuitePassContext pass)
        {
            return pass.SlowestSend > mLastDripPassSlowestSend ? pass.SlowestSend : mLastDripPassSlowestSend;
        }

        private void EndPassHealthy(int generation)
        {
            if (IsRunActive(generation) && Volatile.Read(ref mPassFailed) == 0)
            {
                if (DateTimeOffset.UtcNow.UtcDateTime.Ticks >= Interlocked.Read(ref mFailureHoldUntilUtcTicks))
                    SetHealthState("watching");
            }
        }

        // ------------------------------------------------------------------ notes

        private bool IsBackingOff(string key, long nowUtcTicks)
        {
            EyeSuiteUnitNote note;
            return key != null && mNotes.TryGetValue(key, out note) && nowUtcTicks < note.RetryAtUtc.Ticks;
        }

        private void Hold(string key, EyeSuiteUnitNoteKind kind, long untilUtcTicks)
        {
            mNotes[key] = new EyeSuiteUnitNote(kind, untilUtcTicks);
            TouchSnapshot();
        }

        private void HoldAfterFailure(string key, EyeSuiteUnitNoteKind kind)
        {
            HoldAfterFailure(key, kind, EyeSuiteOwnHoldReason.None);
        }

        private void HoldAfterFailure(string key, EyeSuiteUnitNoteKind kind, EyeSuiteOwnHoldReason ownHold)
        {
            int failures;
            mFailuresInARow.TryGetValue(key, out failures);
            failures++;
            mFailuresInARow[key] = failures;
            TimeSpan wait = failures >= FailuresBeforeLongRetry ? RepeatedFailureRetry : FailedUnitRetry;
            mNotes[key] = new EyeSuiteUnitNote(kind, DateTimeOffset.UtcNow.UtcDateTime.Ticks + wait.Ticks, null, ownHold);
            TouchSnapshot();
        }

        private void ClearNote(string key)
        {
            mFailuresInARow.Remove(key);
            mIncompleteSinceUtcTicks.Remove(key);
            if (mNotes.Remove(key) | mUnsupportedKeys.Remove(key))
                TouchSnapshot();
        }

        /// <summary>
        /// An exam with test locations without a value may still be running: it is tried again for
        /// <see cref="IncompleteRetryWindow"/> after it was first seen so, then held as not supported.
        /// </summary>
        private bool IncompleteMayStillFinish(string key)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            foreach (string stale in mIncompleteSinceUtcTicks
                .Where(pair => nowUtcTicks - pair.Value > IncompleteSightingKeptFor.Ticks).Select(pair => pair.Key).ToList())
            {
                mIncompleteSinceUtcTicks.Remove(stale);
            }
            long since;
            if (!mIncompleteSinceUtcTicks.TryGetValue(key, out since))
            {
                mIncompleteSinceUtcTicks[key] = nowUtcTicks;
                return true;
            }
            return nowUtcTicks - since < IncompleteRetryWindow.Ticks;
        }

        /// <summary>A handed-over item of the current office that still waits to be saved.</summary>
        private bool IsReservedInCurrentScope(string key)
        {
            string scope = mStateScope;
            return scope != null && mHandoffReservations.Values.Any(reservation =>
                string.Equals(reservation.ItemKey, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scope, StringComparison.Ordinal));
        }

        /// <summary>Already on the ledger (and not a failed save), so only Send again sends it.</summary>
        private bool IsAlreadyHandled(string key, EyeSuiteSendMode mode)
        {
            return mode != EyeSuiteSendMode.Again && IsLedgered(key) && !IsImageSaveFailed(key);
        }

        // ------------------------------------------------------------------ photos

        private static EyeSuiteImageResolution ResolveImageFile(EyeSuiteImageRecord image, ImagePassState images,
            EyeSuiteRootGuardProbe guard, HashSet<string> notThisPhoto)
        {
            return EyeSuiteImagePath.Resolve(image, images.Roots, guard, notThisPhoto);
        }

        /// <summary>When a missed root may be looked at again: the end of its backoff.</summary>
        private long MissRecheckAtUtcTicks(EyeSuiteImageMiss miss, long nowUtcTicks)
        {
            return mImageRootBackoff.UntilUtcTicks(EyeSuiteImagePath.RootOf(miss.Path), nowUtcTicks);
        }

        private static bool IsSaveFailureFact(CloudImageFact fact, EyeSuiteImageSaveFailure failure, EyeSuiteImageKeyParts parts)
        {
            return fact != null && failure != null && fact.ImageId == failure.ImageId;
        }

        /// <summary>The ledger row of a photo the cloud already holds: handled without a send, with its size noted.</summary>
        private void RecordImageFoundInCloud(string key, long foundBytes)
        {
            if (EyeSuiteLedger.RememberHandledWithoutSend(mLedger, key, DateTimeOffset.UtcNow.UtcDateTime.Ticks) && foundBytes >= 0)
            {
                mSizeNotes.RecordFound(key, foundBytes);
                mSizeNotesDirty = true;
            }
        }

        /// <summary>The ledger row of a photo handed over: sent, with its bytes and SHA-256; a save failure of it is forgotten.</summary>
        private void RecordImageDecided(string key, EyeSuiteImageRecord image, long fileBytes, string sha256)
        {
            EyeSuiteImagePlanner.RecordSend(mLedger, key, image, fileBytes, sha256, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            EyeSuiteImageSaveFailures.ForgetPhoto(mLedger, key);
            mImageFileHolds.Remove(key);
        }

        // ------------------------------------------------------------------ cloud

        private static EyeSuitePersonCloudFacts PersonFactsOf(CellChekPersonCloudFacts facts)
        {
            return facts == null
                ? null
                : new EyeSuitePersonCloudFacts(facts.Status, facts.PatientId, facts.Facts, facts.RecordCount,
                    facts.ExactBirthDateRecordCount);
        }

        /// <summary>
        /// Checks the people of a table page against DradeZa, one after the other, reporting each as it is checked.
        /// While today's sends are busy it waits (at most a minute); one failure stops the rest.
        /// </summary>
        public async Task CheckPersonsAsync(IReadOnlyList<EyeSuiteBrowsePatient> patients, IProgress<EyeSuitePersonCheck> progress,
            CancellationToken ct)
        {
            if (patients == null || progress == null)
                return;
            TimeSpan deferred = TimeSpan.Zero;
            bool failed = false;
            foreach (EyeSuiteBrowsePatient patient in patients.Where(candidate => candidate != null && candidate.HasUsableIdentity))
            {
                if (ct.IsCancellationRequested)
                    return;
                if (failed)
                {
                    progress.Report(new EyeSuitePersonCheck(patient,
                        new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)));
                    continue;
                }
                try
                {
                    while (IsLiveBusy && deferred < CloudDeferLimit)
                    {
                        await Task.Delay(CloudDeferStep, ct).ConfigureAwait(false);
                        deferred += CloudDeferStep;
                    }
                    CellChekPersonCloudFacts facts = await GuardAsync(
                            OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(
                                patient.LastName, patient.FirstName, patient.DateOfBirth),
                            TableCloudTimeout, ct, "table cloud check")
                        .ConfigureAwait(false);
                    progress.Report(new EyeSuitePersonCheck(patient, facts == null
                        ? new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)
                        : PersonFactsOf(facts)));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    failed = true;
                    progress.Report(new EyeSuitePersonCheck(patient,
                        new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)));
                }
            }
        }

        // ------------------------------------------------------------------ the printout send

        /// <summary>
        /// Sends one printout: EyeSuite's own PDF from the printouts folder when it is there and may be used,
        /// otherwise the printout recreated from the exams' records. A printout the cloud already holds is not sent
        /// again, one whose chart in DradeZa is not certain is held, and the rest is handed over into the Working
        /// folder with its patient.
        /// </summary>
        private async Task<SendOutcome> TrySendAsync(EyeSuiteTransferItem item, EyeSuitePassContext pass, EyeSuiteSendMode mode,
            bool chartAcknowledged)
        {
            EyeSuitePrintoutUnit unit = item.Unit;
            string key = unit.Key;
            CancellationToken ct = pass.Ct;
            if (mode == EyeSuiteSendMode.None && IsBackingOff(key, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                return SendOutcome.Skipped;
            if (!item.IsRevision && IsAlreadyHandled(key, mode))
                return SendOutcome.Skipped;
            if (SignInOfficeDiffers())
            {
                await ReportOfficeMismatchAsync("send").ConfigureAwait(false);
                return SendOutcome.Refused;
            }
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var ownership)
                || !string.Equals(ScopeKeyOf(ownership), mStateScope, StringComparison.Ordinal))
                return SendOutcome.NotYet;

            Stopwatch clock = Stopwatch.StartNew();
            OwnLookupResult lookup = await TryResolveOwnPrintoutCandidateAsync(pass, unit).ConfigureAwait(false);
            EyeSuiteOwnDecision decision = EyeSuiteOwnPrintouts.Decide(pass.OwnFolderState, lookup.Lookup,
                lookup.ManifestAgrees, pass.RecreateWhenOwnUnavailable);
            if (decision.Choice == EyeSuiteOwnChoice.Hold)
            {
                if (decision.IsFolderLevel)
                    pass.MarkOwnFolderUnavailable();
                return await HoldOwnUnsafeAsync(key, decision.HoldReason, unit, lookup).ConfigureAwait(false);
            }
            bool own = decision.Choice == EyeSuiteOwnChoice.UseOwn;

            EyeSuitePrintResult result;
            try
            {
                MySqlWireClient client = pass.Client;
                result = await Task.Run(() => own
                    ? EyeSuiteUnitPrinter.ReadRecords(client, unit, ct)
                    : EyeSuiteUnitPrinter.Print(client, unit, TimeZoneInfo.Local,
                        new EyeSuitePrintoutOptions { CreationDate = TruncateToSecond(DateTime.Now) }, ct), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                HoldAfterFailure(key, ex is TimeoutException ? EyeSuiteUnitNoteKind.DatabaseSlow : EyeSuiteUnitNoteKind.ReadFailed);
                await RecordThrottledStageAsync("eyesuite-exam-read-failed",
                    "A printout's exams could not be read from EyeSuite's database; it is tried again later. " + unit.LogText
                    + " exceptionType=" + ex.GetType().Name + " message=" + SafeText(ex.Message, 300)).ConfigureAwait(false);
                if (pass.Client != null && pass.Client.IsBroken)
                {
                    MySqlWireClient revived = await EnsureClientAsync(pass.Generation, pass.Settings, ct).ConfigureAwait(false);
                    if (revived != null) pass.Client = revived;
                }
                return SendOutcome.Failed;
            }
            if (!await HandlePrintResultAsync(unit, result, own).ConfigureAwait(false))
                return SendOutcome.Skipped;
            byte[] bytes = own ? lookup.Bytes : result.Pdf;
            EyeSuitePrintoutSource source = own ? EyeSuitePrintoutSource.EyeSuiteOwn : EyeSuitePrintoutSource.Recreated;

            EyeSuiteIdentity identity = item.Identity;
            bool gateApplies = EyeSuiteCloudMatch.GateApplies(item, mode);
            bool checkChart = EyeSuiteChartCheck.HoldWhenChartUncertain && !chartAcknowledged;
            OptosAdvanceCloudPresence? cloudPresence = null;
            if (gateApplies || checkChart)
            {
                EyeSuitePersonCloudFacts cloudFacts;
                try
                {
                    cloudFacts = PersonFactsOf(await GuardAsync(
                        OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(
                            identity.LastName, identity.FirstName, identity.DateOfBirth),
                        CloudCheckTimeout, ct, "cloud check").ConfigureAwait(false));
                }
                catch (EyeSuiteFolderTimeoutException)
                {
                    return await NoteCloudSlowAsync(key, "eyesuite-cloud-check-slow",
                        "DradeZa's already-there check did not answer in time; no printout was sent. " + unit.LogText).ConfigureAwait(false);
                }
                if (cloudFacts == null || cloudFacts.Status == OptosAdvanceCloudPresence.Failed)
                    return await NoteCloudSlowAsync(key, "eyesuite-cloud-check-failed",
                        "DradeZa's already-there check could not look the patient up; no printout was sent. " + unit.LogText).ConfigureAwait(false);
                cloudPresence = cloudFacts.Status;

                if (gateApplies)
                {
                    IEnumerable<EyeSuitePrintoutUnit> personUnits = pass.Units
                        .Where(other => other.PatientKey == unit.PatientKey && !string.Equals(other.Key, key, StringComparison.OrdinalIgnoreCase));
                    if (EyeSuiteCloudMatch.IsAlreadyInCloud(cloudFacts, pass.DeviceName, unit, personUnits,
                            pass.SentTrends.TimesFor(new[] { unit })))
                    {
                        if (!await TryWriteLedgerAsync(key, unit.LogText,
                                () => EyeSuiteLedger.RememberHandledWithoutSend(mLedger, key, DateTimeOffset.UtcNow.UtcDateTime.Ticks), false)
                            .ConfigureAwait(false))
                            return SendOutcome.Skipped;
                        ClearNote(key);
                        long skipped = Interlocked.Increment(ref mCloudSkippedCount);
                        await RecordThrottledStageAsync("eyesuite-cloud-skip",
                            "Printouts the cloud already held were not sent again. skippedSoFar="
                            + skipped.ToString(CultureInfo.InvariantCulture) + " last=" + unit.LogText).ConfigureAwait(false);
                        return SendOutcome.AlreadyInCloud;
                    }
                }

                EyeSuiteChartHold hold = checkChart ? EyeSuiteChartCheck.Evaluate(cloudFacts) : null;
                if (hold != null)
                {
                    mNotes[key] = new EyeSuiteUnitNote(EyeSuiteUnitNoteKind.ChartUncertain,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks + ChartHoldRecheck.Ticks, hold, EyeSuiteOwnHoldReason.None);
                    TouchSnapshot();
                    long chartHeld = Interlocked.Increment(ref mChartHeldCount);
                    await RecordThrottledStageAsync("eyesuite-chart-hold",
                        "A printout is held: its chart in DradeZa is not certain; nothing was sent. " + unit.LogText + " "
                        + hold.LogText + " mode=" + mode + " heldSoFar=" + chartHeld.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.ChartHeld;
                }
            }
            if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
                return SendOutcome.NotYet;

            string sha = Sha256Hex(bytes);
            string databaseId = mDatabaseId;
            string again = mode == EyeSuiteSendMode.Again
                ? "_" + DateTimeOffset.UtcNow.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            string recordSha = ContentShaOf(unit, result);
            long recordBytes = unit.Exams.Sum(exam => result.RecordLengths.TryGetValue(exam.ExamKey, out long length) ? length : 0L);
            EyeSuiteOwnHoldReason recreatedBecause = decision.RecreatedBecause;
            var handOver = new EyeSuiteHandOver
            {
                Key = key,
                LogText = unit.LogText + " source=" + source,
                WorkingName = PrintoutWorkingName(unit, sha, (own ? OwnPrintoutNameTag : string.Empty) + again + WorkingNameMarker),
                Bytes = bytes,
                Sha = sha,
                ExtractedData = identity.ToExtractedData(pass.DeviceName),
                OriginFolderPath = own ? lookup.FolderPath : "eyesuite://" + pass.Settings.Describe(),
                OriginFileName = own ? lookup.FileName : PrintoutWorkingName(unit, sha, again),
                ExamDate = identity.CapturedAt.Value,
                Source = source,
                DatabaseId = databaseId,
                IsPhoto = false,
                RecordLedger = () =>
                {
                    EyeSuiteLedger.RecordSend(mLedger, unit, recordBytes, recordSha, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    mSources[key] = source;
                    if (recreatedBecause != EyeSuiteOwnHoldReason.None)
                        mRecreatedBecause[key] = recreatedBecause;
                    else
                        mRecreatedBecause.Remove(key);
                },
            };
            SendOutcome outcome = await HandOverAsync(handOver, pass.Generation).ConfigureAwait(false);
            pass.NoteSendTook(clock.Elapsed);
            if (outcome == SendOutcome.Failed)
            {
                HoldAfterFailure(key, EyeSuiteUnitNoteKind.HandOffFailed);
            }
            else if (outcome == SendOutcome.HandedOver)
            {
                Interlocked.Increment(ref own ? ref mSentOwnCount : ref mSentRecreatedCount);
                if (recreatedBecause != EyeSuiteOwnHoldReason.None)
                {
                    lock (mRecreatedCountsLock)
                    {
                        long count;
                        mRecreatedCounts.TryGetValue(recreatedBecause, out count);
                        mRecreatedCounts[recreatedBecause] = count + 1;
                    }
                    await RecordRecreatedAsync(recreatedBecause, unit, lookup).ConfigureAwait(false);
                }
                NotePersonHandedOver(key, identity, cloudPresence, pass);
            }
            return outcome;
        }

        /// <summary>The content hash over the unit's exam records as just read, in key order; null when one is missing.</summary>
        private static string ContentShaOf(EyeSuitePrintoutUnit unit, EyeSuitePrintResult result)
        {
            var shas = new List<string>();
            foreach (EyeSuiteExamRecord exam in unit.ExamsInKeyOrder)
            {
                string sha;
                if (!result.RecordShas.TryGetValue(exam.ExamKey, out sha))
                    return unit.ContentSha256;
                shas.Add(sha);
            }
            return EyeSuiteLedger.ContentShaOf(shas);
        }

        /// <summary>The file name a printout is handed over under: when, which exams and eye, and its content.</summary>
        private static string PrintoutWorkingName(EyeSuitePrintoutUnit unit, string sha256, string marker)
        {
            return "eyesuite-printout_"
                + (unit.CapturedAt ?? DateTime.MinValue).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_"
                + string.Join("-", unit.ExamsInKeyOrder.Select(exam => exam.ExamKey.ToString(CultureInfo.InvariantCulture))) + "_"
                + (unit.Eye ?? "NA") + "_" + sha256.Substring(0, 8) + (marker ?? string.Empty) + PdfStageSuffix;
        }
    }
}
