/*
 * Runs user-clicked "Send now" and "Send again" requests for EyeSuite photos and printouts.
 * RunManualSendPassAsync takes a small batch of queued requests under mManualLock and marks them
 * Working. It then sends each request in order: photo keys go through RunImageManualAsync, and
 * printout keys are resolved and sent with TrySendAsync. Each request ends in FinishManual with a
 * Done or Failed sentence for its line. A stop, a cancellation, an office mismatch or a failed
 * hand-over ends the pass, and the requests left in the batch are failed or queued again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Returns 0 when the photo is turned away before sending, -1 when the send is Refused, and
        /// 1 for every other outcome of SendImageAsync, including failed ones. The caller adds the
        /// 1s into its count and stops the whole batch on -1.
        /// </summary>
        private async Task<int> RunImageManualAsync(ManualRequest request, EyeSuitePassContext pass,
            DateTime nowLocal)
        {
            // A null image list means the photo pass has not read EyeSuite yet, so the key cannot
            // be looked up.
            if (pass.Images == null)
            {
                FinishManual(request, EyeSuiteManualSendState.Failed,
                    "Not sent: EyeSuite's photo list is not read yet. Press the button again in a minute.");
                return 0;
            }

            // The patient's gender is passed only when PatientGenders has the record's PatientKey;
            // otherwise the planner gets null. A null item means either the record is gone or the
            // planner declined it.
            EyeSuiteImageRecord record = ImageOf(mImageRows, mDatabaseId, request.Key);
            EyeSuiteImageItem item = record == null ? null : EyeSuiteImagePlanner.ItemFor(record, mDatabaseId,
                PatientGenders().TryGetValue(record.PatientKey, out int gender) ? gender : null, nowLocal, null);
            // When the record exists, Resolve is run again only to read its HoldReason, and
            // HoldWords turns that reason into the sentence shown after "Not sent:".
            if (item == null)
            {
                FinishManual(request, EyeSuiteManualSendState.Failed,
                    record == null ? "Not sent: this photo is no longer in EyeSuite's list."
                        : "Not sent: " + EyeSuiteImageIdentity.HoldWords(
                            EyeSuiteImageIdentity.Resolve(record, null, nowLocal, null).HoldReason) + ".");
                return 0;
            }

            // This check comes before the ledger check, so a copy still waiting to be saved always
            // reports "waiting" rather than "Already sent".
            if (IsReservedInCurrentScope(request.Key))
            {
                FinishManual(request, EyeSuiteManualSendState.Failed,
                    "Not sent: an earlier copy is still waiting to be saved. "
                    + "Press the button again once the line says Sent.");
                return 0;
            }

            // "Send now" writes the record it found missing. A photo the sweep
            // already wrote is no longer missing; clicking again is "Send again".
            if (request.Mode == EyeSuiteSendMode.Now && IsLedgered(request.Key)
                && !IsImageSaveFailed(request.Key))
            {
                FinishManual(request, EyeSuiteManualSendState.Done, "Already sent");
                return 0;
            }

            // This runs after the cheap state checks, so a paused desk still answers "Already
            // sent" for a photo the sweep wrote.
            if (!EyeSuiteSendLock.AllowsManualSend(pass.Pause))
            {
                FinishManual(request, EyeSuiteManualSendState.Failed,
                    "Not sent: " + PauseSentence);
                return 0;
            }

            // A photo whose save failed on this desk: its parked upload is THIS
            // photo's own Unsaved copy. Withdraw it first.
            if (mLedger != null && EyeSuiteImageSaveFailures.Get(mLedger, request.Key) is EyeSuiteImageSaveFailure retryParked)
            {
                ParkedCopyWithdrawal withdrawn = await StorageMgr.Instance
                    .WithdrawEyeSuitePhotoParkedCopyAsync(retryParked.ImageId, request.Key)
                    .ConfigureAwait(false);
                // The stage is logged before the result is checked, so every withdrawal attempt
                // leaves a log line, including the ones that fail.
                await RecordStageAsync("eyesuite-image-parked-copy-withdrawn",
                    "Send now on a photo whose save failed: its own parked Unsaved copy was looked at first. key="
                    + request.Key + " imageId=" + retryParked.ImageId + " result=" + withdrawn).ConfigureAwait(false);
                // Only Withdrawn or NotThere lets the send go on. Busy gets its own wait message,
                // and any other result gets the generic one.
                if (withdrawn != ParkedCopyWithdrawal.Withdrawn
                    && withdrawn != ParkedCopyWithdrawal.NotThere)
                {
                    FinishManual(request, EyeSuiteManualSendState.Failed,
                        withdrawn == ParkedCopyWithdrawal.Busy
                            ? "Not sent: its earlier copy is being saved from this PC's unsaved list "
                              + "right now. Press Send now again in a minute."
                            : "Not sent: its earlier copy could not be taken off this PC's unsaved "
                              + "list. Press Send now again in a minute.");
                    return 0;
                }

                // The OLD cloud copy, when there is one, was cached as absent by
                // the failed save. Forget that cached answer before sending again.
                EyeSuiteImageIdentity parkedPatient = item.Identity;
                OptosAdvanceConnectorService.Instance.InvalidatePersonCloud(parkedPatient.LastName,
                    parkedPatient.FirstName, parkedPatient.DateOfBirth);
            }

            // It is leaving: the line no longer says it is waiting on this file.
            mImageFileHolds.Remove(request.Key);

            // Sending the record clears a SAVE failure note.
            if (mImageNotes.Remove(request.Key))
                TouchSnapshot();
            // Mode and ChartAcknowledged come straight from the request, so a repeat click is sent
            // as Again with the user's chart answer.
            SendOutcome outcome = await SendImageAsync(item, pass, request.Mode, request.ChartAcknowledged).ConfigureAwait(false);
            // Stores the current UTC ticks as the last poll time with an atomic exchange, after
            // every send whatever its outcome.
            Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            await RecordStageAsync("eyesuite-image-manual-send",
                request.LogText + " mode=" + (request.Mode == EyeSuiteSendMode.Again ? "again" : "now")
                + " outcome=" + outcome).ConfigureAwait(false);

            switch (outcome)
            {
                case SendOutcome.HandedOver:
                    FinishManual(request, EyeSuiteManualSendState.Done,
                        request.Mode == EyeSuiteSendMode.Again
                            ? "Sent again: a second copy shows in DradeZa after the save"
                            : "Sent: it shows in DradeZa after the save");
                    return 1;
                case SendOutcome.AlreadyWaiting:
                    FinishManual(request, EyeSuiteManualSendState.Done,
                        "Already waiting to be saved in DradeZa, so not copied again");
                    return 1;
                case SendOutcome.AlreadyInCloud:
                    FinishManual(request, EyeSuiteManualSendState.Done,
                        "Already in DradeZa, so not sent again");
                    return 1;
                case SendOutcome.Refused:
                    FinishManual(request, EyeSuiteManualSendState.Failed,
                        "Not sent: " + OfficeMismatchSentence());
                    return -1;
                // Any other outcome uses the photo's own note sentence when one exists and still
                // returns 1, because the photo reached the send.
                default:
                    FinishManual(request, EyeSuiteManualSendState.Failed,
                        ImageNoteSentence(request.Key)
                        ?? "Not sent. Press Refresh list and look at the line.");
                    return 1;
            }
        }

        /// <summary>
        /// Returns the number of requests that reached the send step, 0 when nothing was queued, or
        /// -1 when an office mismatch or a failed hand-over stopped the batch. Before returning -1,
        /// every request left in the batch has been finished or queued again.
        /// </summary>
        private async Task<int> RunManualSendPassAsync(EyeSuitePassContext pass, int attemptsLeft,
            HashSet<string> reservedKeys, DateTime nowLocal)
        {
            List<ManualRequest> batch;
            // Expiry, selection and the switch to Working all happen under one lock, so a request
            // cannot be picked up by two passes at once.
            lock (mManualLock)
            {
                ExpireManualRequestsLocked(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                // The oldest queued requests come first, capped at three and at attemptsLeft. For
                // example, attemptsLeft 5 takes 3 requests, 2 takes 2, and -1 takes none.
                batch = mManualRequests.Values
                    .Where(request => request.State == EyeSuiteManualSendState.Queued)
                    .OrderBy(request => request.QueuedUtcTicks)
                    .Take(Math.Min(3, Math.Max(0, attemptsLeft)))
                    .ToList();
                foreach (ManualRequest request in batch)
                {
                    request.State = EyeSuiteManualSendState.Working;
                    request.Text = "Being sent now";
                    request.UpdatedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    // The version goes up once per request, so readers of the list can see that it
                    // changed.
                    mManualVersion++;
                }
            }

            // When the batch is empty, nothing was marked Working and no printouts are grouped.
            if (batch.Count == 0)
                return 0;

            // The ledger's keys and the keys reserved in this pass are passed together, along with
            // the four option switches. Missing options count as switched off.
            IReadOnlyList<EyeSuitePrintoutUnit> printouts = EyeSuitePrintoutPairing.Group(
                pass.Records, mDatabaseId, EyeSuiteEyeMode.Both,
                EyeSuiteLedger.Snapshot(mLedger).Keys.Concat(reservedKeys),
                pass.Options?.AlsoSendEyePages == true, pass.Options?.AlsoSendTrends == true,
                pass.Options?.AlsoSendClusterTrends == true, pass.Options?.AlsoSendSeries == true);
            // Keys are compared ignoring case, and when two printouts share a key the first one in
            // the grouped order is kept.
            var printoutsByKey = new Dictionary<string, EyeSuitePrintoutUnit>(StringComparer.OrdinalIgnoreCase);
            foreach (EyeSuitePrintoutUnit printout in printouts)
                if (!printoutsByKey.ContainsKey(printout.Key))
                    printoutsByKey.Add(printout.Key, printout);

            int handedOver = 0;
            for (int requestIndex = 0; requestIndex < batch.Count; requestIndex++)
            {
                ManualRequest request = batch[requestIndex];
                // This is checked before each request. A stop fails the current request and every
                // later one, so none is left in Working.
                if (!IsRunActive(pass.Generation) || pass.Ct.IsCancellationRequested)
                {
                    FailManualRest(batch, requestIndex, StoppedFirstSentence);
                    return handedOver;
                }

                if (EyeSuiteImageKeys.IsImageKey(request.Key))
                {
                    int imageOutcome;
                    try
                    {
                        // Photo keys never use the printout grouping; their own method handles
                        // every check and finishes the request itself.
                        imageOutcome = await RunImageManualAsync(request, pass, nowLocal).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // The current request is still Working when the exception arrives, so the
                        // failing starts at requestIndex, and the exception is then passed on.
                        FailManualRest(batch, requestIndex, StoppedFirstSentence);
                        throw;
                    }
                    if (imageOutcome < 0)
                    {
                        // RunImageManualAsync has already finished the current request, so only
                        // the ones after it are failed here.
                        FailManualRest(batch, requestIndex + 1,
                            "Not sent: " + OfficeMismatchSentence());
                        return -1;
                    }
                    handedOver += imageOutcome;
                    continue;
                }
                // Keys that grouping does not produce are built on demand, and only for on-demand
                // keys. Other missing keys fall through to the null check.
                if (!printoutsByKey.TryGetValue(request.Key, out EyeSuitePrintoutUnit printout)
                    && EyeSuiteReportCatalog.IsOnDemandKey(request.Key))
                    // Built only when a queued button needs it.
                    printout = EyeSuiteReportCatalog.ResolveOnDemand(pass.Records, mDatabaseId,
                        EyeSuiteLedger.Snapshot(mLedger).Keys.Concat(reservedKeys), request.Key,
                        pass.Options?.AlsoSendEyePages == true, pass.Options?.AlsoSendTrends == true,
                        pass.Options?.AlsoSendClusterTrends == true, pass.Options?.AlsoSendSeries == true);
                // SwitchOffRefusal can explain that an option which is off blocks this key.
                // Without such a reason, the generic "no longer listed" sentence is used.
                if (printout == null)
                {
                    FinishManual(request, EyeSuiteManualSendState.Failed,
                        EyeSuiteReportCatalog.SwitchOffRefusal(request.Key,
                            pass.Options?.AlsoSendClusterTrends == true,
                            pass.Options?.AlsoSendSeries == true)
                        ?? "Not sent: this printout is no longer in EyeSuite's list.");
                    continue;
                }

                EyeSuiteTransferItem item = EyeSuiteTransferPlanner.ItemFor(printout, nowLocal,
                    pass.Options?.SeriesLayoutConfirmed == true);
                if (item == null)
                {
                    FinishManual(request, EyeSuiteManualSendState.Failed, RefusalFor(printout));
                    continue;
                }
                if (IsReservedInCurrentScope(request.Key))
                {
                    FinishManual(request, EyeSuiteManualSendState.Failed,
                        "Not sent: an earlier copy is still waiting to be saved. "
                        + "Press the button again once the line says Sent.");
                    continue;
                }
                // Unlike the photo path, a ledgered printout has no save-failed exception: Now
                // always stops at "Already sent".
                if (request.Mode == EyeSuiteSendMode.Now && IsLedgered(request.Key))
                {
                    FinishManual(request, EyeSuiteManualSendState.Done, "Already sent");
                    continue;
                }
                if (!EyeSuiteSendLock.AllowsManualSend(pass.Pause))
                {
                    FinishManual(request, EyeSuiteManualSendState.Failed, "Not sent: " + PauseSentence);
                    continue;
                }

                if (mNotes.Remove(request.Key))
                    TouchSnapshot();
                // The count goes up before the send, so printouts whose send then fails are
                // counted too, matching the photo path's 1.
                handedOver++;

                SendOutcome outcome;
                try
                {
                    // A cancellation during the send fails this request and the rest, then is
                    // passed on to the caller.
                    outcome = await TrySendAsync(item, pass, request.Mode, request.ChartAcknowledged).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    FailManualRest(batch, requestIndex, StoppedFirstSentence);
                    throw;
                }
                Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                await RecordStageAsync("eyesuite-manual-send",
                    request.LogText + " mode=" + (request.Mode == EyeSuiteSendMode.Again ? "again" : "now")
                    + " outcome=" + outcome).ConfigureAwait(false);
                // The break cases move on to the next request; only Refused and the default case
                // end the batch.
                switch (outcome)
                {
                    case SendOutcome.HandedOver:
                        FinishManual(request, EyeSuiteManualSendState.Done,
                            request.Mode == EyeSuiteSendMode.Again
                                ? "Sent again: a second copy shows in DradeZa after the save"
                                : "Sent: it shows in DradeZa after the save");
                        break;
                    case SendOutcome.AlreadyWaiting:
                        FinishManual(request, EyeSuiteManualSendState.Done,
                            "Already waiting to be saved in DradeZa, so not copied again");
                        break;
                    case SendOutcome.AlreadyInCloud:
                        FinishManual(request, EyeSuiteManualSendState.Done,
                            "Already in DradeZa, so not sent again");
                        break;
                    case SendOutcome.ChartHeld:
                        FinishManual(request, EyeSuiteManualSendState.Failed,
                            NoteSentence(request.Key)
                            ?? "Not sent: the chart in DradeZa is not certain. Press Send again to send it anyway.");
                        break;
                    case SendOutcome.Refused:
                        // Unlike the photo path, the current request is still Working here, so the
                        // failing starts at requestIndex.
                        FailManualRest(batch, requestIndex, "Not sent: " + OfficeMismatchSentence());
                        return -1;
                    case SendOutcome.NotYet:
                        FinishManual(request, EyeSuiteManualSendState.Failed,
                            NoteSentence(request.Key) ?? "Not sent yet: sign-in or Autosave changed. Press the button again in a minute.");
                        break;
                    case SendOutcome.Skipped:
                        FinishManual(request, EyeSuiteManualSendState.Failed,
                            NoteSentence(request.Key)
                            ?? (IsLedgered(request.Key) && request.Mode != EyeSuiteSendMode.Again
                                ? "Already sent"
                                : "Not sent. Press Refresh list and look at the line."));
                        break;
                    // After a failed hand-over, the current request fails, but the requests after
                    // it go back to Queued for a later pass instead of failing.
                    default:
                        FinishManual(request, EyeSuiteManualSendState.Failed,
                            NoteSentence(request.Key)
                            ?? "Not sent: the hand-over failed. The line above says why; press the button again in a minute.");
                        foreach (ManualRequest rest in batch.Skip(requestIndex + 1))
                            FinishManual(rest, EyeSuiteManualSendState.Queued,
                                "Waiting for its turn (after today's printouts)");
                        return -1;
                }
            }

            // This is reached only when every request in the batch was handled without a
            // batch-ending outcome.
            return handedOver;
        }
    }
}
