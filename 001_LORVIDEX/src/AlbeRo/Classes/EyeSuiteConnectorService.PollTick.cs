/*
 * Runs one timed poll of the EyeSuite connector and the helpers it uses to act on what a pass
 * finds. The timer callback drops ticks from a replaced timer and ticks that overlap a running
 * poll, then runs the main loop for the current run generation. Its finally block flushes the
 * ledger, publishes the snapshot and reports telemetry. The helpers write exam results into the
 * record cache, set holds, and write throttled stage entries for hand-off copies, deferred photos,
 * recreated printouts and office mismatches. The generation fields tie each poll to the run that
 * started it, so a poll from an earlier run does not clear state that a newer poll owns.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Returns true only for a Printed result whose PDF passes the whole-PDF size check, or for
        /// RecordsRead when ownPrintout is true. Every other outcome sets a hold or logs an entry
        /// and returns false.
        /// </summary>
        private async Task<bool> HandlePrintResultAsync(EyeSuitePrintoutUnit unit, EyeSuitePrintResult result, bool ownPrintout)
        {
            string key = unit.Key;
            foreach (EyeSuiteExamRecord record in unit.Exams)
            {
                // An exam missing from either the hash map or the length map is skipped, so the
                // cache keeps its earlier entry for that exam.
                if (!result.RecordShas.TryGetValue(record.ExamKey, out var recordSha256) || !result.RecordLengths.TryGetValue(record.ExamKey, out var readLength))
                {
                    continue;
                }
                // Only the exam named as the problem is stored as Undecodable. The other exams in
                // the same unit are stored as Decoded even when the whole result is Undecodable.
                bool undecodable = result.Outcome == EyeSuitePrintOutcome.Undecodable && result.ProblemExamKey == record.ExamKey;
                mRecordCache.Remember(record.Exam, readLength, undecodable ? EyeSuiteRecordState.Undecodable : EyeSuiteRecordState.Decoded, recordSha256);
                mRecordsDirty = true;
            }
            switch (result.Outcome)
            {
                case EyeSuitePrintOutcome.Printed:
                    // The incomplete timer for the key is cleared before the PDF check, so a
                    // rejected PDF also resets it.
                    mIncompleteSinceUtcTicks.Remove(key);
                    if (EyeSuiteUnitPrinter.IsWholePdf(result.Pdf, MaxReplicaBytes))
                    {
                        return true;
                    }
                    HoldAfterFailure(key, EyeSuiteUnitNoteKind.OwnPrintoutHeld);
                    // When Pdf is null, the byte count is logged as 0.
                    await RecordThrottledStageAsync("eyesuite-print-not-whole", "A recreated printout was not a whole PDF of at most 8 MB; tried again later. " + unit.LogText + " bytes=" + ((result.Pdf != null) ? result.Pdf.Length : 0).ToString(CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
                    return false;
                case EyeSuitePrintOutcome.NotSupported:
                    // An exam with untrained locations gets a short retry hold only while
                    // IncompleteMayStillFinish allows it. After that it falls through and is
                    // treated as not supported.
                    if (result.EvaluatedUntrained && IncompleteMayStillFinish(key))
                    {
                        HoldAfterFailure(key, EyeSuiteUnitNoteKind.OwnPrintoutHeld);
                        await RecordThrottledStageAsync("eyesuite-exam-incomplete", "An EyeSuite exam has test locations without a value (aborted, or still running); tried again shortly. " + unit.LogText + " detail=" + SafeText(result.Detail, MaxManualStates)).ConfigureAwait(continueOnCapturedContext: false);
                        return false;
                    }
                    mUnsupportedKeys.Add(key);
                    // The hold deadline is in UTC ticks: the current ticks plus NotSupportedRetry.
                    // For example, a one-hour retry adds 36,000,000,000 ticks.
                    Hold(key, EyeSuiteUnitNoteKind.OwnPrintoutHeld, DateTimeOffset.UtcNow.UtcDateTime.Ticks + NotSupportedRetry.Ticks);
                    TouchSnapshot();
                    await RecordThrottledStageAsync("eyesuite-printout-not-supported", "This EyeSuite printout type isn't supported yet; it is held back (EyeSuite's own PDF in the printouts folder would go instead). " + unit.LogText + " detail=" + SafeText(result.Detail, MaxManualStates)).ConfigureAwait(continueOnCapturedContext: false);
                    return false;
                case EyeSuitePrintOutcome.Undecodable:
                    // No hold is set here. The problem exam was already stored as Undecodable in
                    // the loop above.
                    TouchSnapshot();
                    await RecordThrottledStageAsync("eyesuite-exam-undecodable", "An EyeSuite exam's data could not be read; it is held back. " + unit.LogText + " detail=" + SafeText(result.Detail, MaxManualStates)).ConfigureAwait(continueOnCapturedContext: false);
                    return false;
                case EyeSuitePrintOutcome.RecordsRead:
                    // Reading the records alone only counts as success when the caller is handling
                    // its own printout.
                    return ownPrintout;
                case EyeSuitePrintOutcome.RetryLater:
                    HoldAfterFailure(key, EyeSuiteUnitNoteKind.OwnPrintoutHeld);
                    await RecordThrottledStageAsync("eyesuite-decode-retry-later", "An EyeSuite exam could not be decoded on this PC just now (memory or stack); tried again later. " + unit.LogText + " detail=" + SafeText(result.Detail, MaxManualStates)).ConfigureAwait(continueOnCapturedContext: false);
                    return false;
                default:
                    // This branch covers NotThisExam and any outcome not listed above, which are
                    // logged as "missing". Zeroing mDbReadUtcTicks goes with the message that the
                    // exam list is read again.
                    mDbReadUtcTicks = 0L;
                    HoldAfterFailure(key, EyeSuiteUnitNoteKind.ReadFailed);
                    await RecordThrottledStageAsync("eyesuite-record-" + ((result.Outcome == EyeSuitePrintOutcome.NotThisExam) ? "not-this-exam" : "missing"), "A printout's exam record was not as listed; it is not sent and the list is read again. " + unit.LogText + " detail=" + SafeText(result.Detail, MaxManualStates)).ConfigureAwait(continueOnCapturedContext: false);
                    return false;
            }
        }

        /// <summary>
        /// The name is added to mCopiedHandoffs even when there is no reservation for it. The
        /// journal is written only for a reservation not yet marked copied, so repeat calls write
        /// it once.
        /// </summary>
        private async Task MarkHandoffCopiedAsync(string displayName)
        {
            mCopiedHandoffs.Add(displayName);
            if (!mHandoffReservations.TryGetValue(displayName, out EyeSuiteHandoffReservation value) || value.Copied)
            {
                return;
            }
            // The flag is set before the write. If the write fails, this run still keeps it as
            // copied and only a throttled entry is logged.
            value.Copied = true;
            try
            {
                await PersistHandoffJournalAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                await RecordThrottledStageAsync("eyesuite-journal-write-failed", "The hand-off journal's copied flag could not be written; this run remembers it. exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        private async Task EndImagePassAsync(bool tried, bool pending, Stopwatch passClock)
        {
            // An entry is logged only when EndPass returns true, which is when a pending older
            // photo was put off to a later pass.
            if (!mImageTurns.EndPass(tried, pending))
            {
                return;
            }
            await RecordThrottledStageAsync("eyesuite-image-history-deferred", "An older photo waited for a pass with time for it (next poll). passesWaited=" + mImageTurns.PassesWaited.ToString(CultureInfo.InvariantCulture) + " costMs=" + mImageTurns.Cost.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + " passMs=" + passClock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task RecordRecreatedAsync(EyeSuiteOwnHoldReason reason, EyeSuitePrintoutUnit unit, OwnLookupResult lookup)
        {
            // Only ManifestDisagrees and ReadFailed raise a counter. Other reasons are logged
            // without counting. The Interlocked increments keep the counts right if other threads
            // update them.
            if (reason == EyeSuiteOwnHoldReason.ManifestDisagrees)
            {
                Interlocked.Increment(ref mOwnMismatchCount);
            }
            else if (reason == EyeSuiteOwnHoldReason.ReadFailed)
            {
                Interlocked.Increment(ref mOwnUnreadableCount);
            }
            string text = EyeSuiteOwnPrintouts.RecreatedReasonCode(reason);
            // lookup may be null, in which case SafeText gets a null detail.
            await RecordThrottledStageAsync("eyesuite-recreated-" + text, "EyeSuite's own printout could not be used, so DradeZa's recreated copy goes instead (card setting on). recreatedReason=" + text + " " + unit.LogText + " detail=" + SafeText(lookup?.Detail, MaxManualStates)).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task ReportOfficeMismatchAsync(string where)
        {
            // The failure state is recorded first. The queued manual requests are then failed with
            // the same mismatch sentence.
            await SetFailureAsync(OfficeMismatchState, "eyesuite-office-mismatch", "where=" + where + " signInLocation=" + SafeText(SignInLocationClaim(), 40) + " optionsLocation=" + SafeText(App.aLocationId, 40)).ConfigureAwait(continueOnCapturedContext: false);
            FailQueuedManualRequests("Not sent: " + OfficeMismatchSentence());
        }

        private async void OnPollTimerTick(Windows.System.Threading.ThreadPoolTimer timer)
        {
            int generation;
            CancellationToken token;
            lock (mTimerLock)
            {
                // A tick from a timer that has since been replaced is ignored.
                if (timer != mTimer)
                {
                    return;
                }
                generation = mRunGeneration;
                token = ((mRunCts == null) ? CancellationToken.None : mRunCts.Token);
            }
            // Only one poll runs at a time. A tick that arrives while a poll is in flight is
            // dropped, not queued.
            if (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0)
            {
                return;
            }
            // The owning generation is recorded so that the finally block releases the in-flight
            // flag only if this poll still owns it.
            Interlocked.Exchange(ref mPollOwnerGeneration, generation);
            Stopwatch clock = Stopwatch.StartNew();
            PollTelemetrySample sample = new PollTelemetrySample();
            bool failed = false;
            try
            {
                try
                {
                    mActivePollGeneration = generation;
                    Interlocked.Exchange(ref mPassFailed, 0);
                    // The connector stops with "disabled" when the option is off and "stopped"
                    // when the user is not signed in.
                    if (!App.aEyeSuiteConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
                    {
                        StopCore(App.aEyeSuiteConnectorEnabled ? "stopped" : "disabled");
                        return;
                    }
                    // Cancellation is swallowed only when this run's token was cancelled. Any
                    // other OperationCanceledException reaches the general catch and counts as a
                    // failed poll.
                    await MainLoopAsync(generation, sample, token).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    failed = true;
                    await SetFailureAsync("copy failed", "eyesuite-copy-failed", "phase=poll-unhandled exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            finally
            {
                // The ledger is flushed only if no newer poll has taken the active generation. A
                // flush error is swallowed so the cleanup steps below still run.
                if (mActivePollGeneration == generation)
                {
                    try
                    {
                        await FlushLedgerAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch
                    {
                    }
                }
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                PublishSnapshotIfChanged(generation);
                ReportPollTelemetry(generation, clock.ElapsedMilliseconds, failed, sample);
                // The transfer plans and ledger facts last only for one pass, so they are cleared
                // after every poll.
                mTransferExamPlan = null;
                mTransferPhotoPlan = null;
                mTransferLedgerFacts = null;
                if (mActivePollGeneration == generation)
                {
                    mActivePollGeneration = 0;
                }
                // If a newer generation took ownership, the in-flight flag stays set for that poll
                // to release.
                if (Interlocked.CompareExchange(ref mPollOwnerGeneration, 0, generation) == generation)
                {
                    Interlocked.Exchange(ref mPollInFlight, 0);
                }
            }
        }
    }
}
