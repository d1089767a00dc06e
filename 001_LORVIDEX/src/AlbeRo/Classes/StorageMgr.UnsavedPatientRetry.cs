/*
 * Sweeps the local queue of records whose patient was not determined and decides, record by
 * record, whether to try saving each one again now. A timed run lists the whole unsaved folder and
 * keeps files inside the age window that the session book says are due; an evidence-nudge run only
 * looks up the ids taken from the nudge queue. Candidates are ordered, passed through a series of
 * gates (block reasons, subscription, quarantine, pending person choice, the policy decision,
 * uploads in flight, screens, claims) and handed to RetryUnsavedPatientRecordAsync. Static state
 * shared across passes carries schedules, evidence and auth failures: the retry book, the
 * evidence-record map, the 401 counter and the report flags. The finally block closes the
 * quarantine pass, hands back unsettled nudges and writes diagnostics and telemetry, even when the
 * pass returns early or throws.
 */
using Microsoft.ApplicationInsights.DataContracts;
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;
using System;


using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;



namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// One sweep of the local unsaved queue for records whose patient was not determined.
        /// The tick and an evidence nudge both drive this sweep; a nudge only looks at the
        /// records it names. Returns false when the sweep did not run or failed.
        /// </summary>
        private async Task<bool> RunUnsavedPatientRetryPassAsync(bool evidenceNudge)
        {
            // Times the whole pass, including early returns, for the durationMs metric and the ms
            // field of the nudge diagnostic.
            var stopwatch = Stopwatch.StartNew();
            int listed = 0;
            // Maps each nudged record id to its exam millis. It starts empty so the finally block
            // still works when the pass returns before any nudges are taken.
            var nudged = new Dictionary<Guid, long>();
            // Holds the mark returned by MakeDue for each nudged id, so UndoNudgedLook can restore
            // it when the evidence turns out not to be enough.
            var nudgeMarks = new Dictionary<Guid, UnsavedPatientRetryPolicy.SessionBook.NudgeMark>();
            // Nudged ids this pass has dealt with. In the finally block, any nudged id missing
            // from this set is handed back through ReturnEvidenceNudges, so a stop or early break
            // does not lose the nudge.
            var nudgeSettled = new HashSet<Guid>();
            bool threw = false;
            string gateReason = null;
            // Caches ids for files found by nudge lookup; idOf falls back to reading the id from
            // the file when the file came from the folder listing.
            var knownIds = new Dictionary<StorageFile, Guid>();
            Func<StorageFile, Guid> idOf = file => knownIds.TryGetValue(file, out var knownId) ? knownId : GetLocalQueueImageId(file);
            // These counters only feed the telemetry and diagnostics written in the finally block.
            int outsideWindow = 0;
            int notDue = 0;
            int unreadable = 0;
            int inFlight = 0;
            int heldByScreen = 0;
            int personChoicePending = 0;
            int attempted = 0;
            int evidenceAttempted = 0;
            int saved = 0;
            // Set when the session book's cap turns away a record that has no evidence; it drives
            // the hourly capped report.
            bool capped = false;
            var skips = new Dictionary<UnsavedPatientRetryPolicy.Decision, int>();
            // Begun before the try so that CompleteLocalQueueQuarantinePass in the finally block
            // always pairs with it.
            var quarantinePass = BeginLocalQueueQuarantinePass();
            try
            {
                try
                {
                    var unsavedFolder = aUnsavedFolder;
                    if (unsavedFolder == null)
                    {
                        NoteEvidenceNudgeStop(evidenceNudge, "no-unsaved-folder");
                        return false;
                    }

                    // A block stops the pass before any work. A nudge run notes the block as a
                    // nudge stop, while a tick run counts it toward the blocked-tick tally.
                    string blockReason = UnsavedPatientRetryBlockReason(evidenceNudge);
                    if (blockReason != null)
                    {
                        NoteEvidenceNudgeStop(evidenceNudge, "blocked-" + blockReason);
                        if (evidenceNudge)
                            NoteEvidenceNudgeBlocked(blockReason);
                        else
                            CountUnsavedPatientRetryBlocked(blockReason);
                        return false;
                    }
                    // A tick that gets past the block check resets the consecutive blocked-tick
                    // counter; nudge runs leave that counter alone.
                    if (!evidenceNudge)
                        sUnsavedPatientRetryBlockedTicks = 0;

                    // Unless debug upload is on, only the PastDue, Trial and Active statuses go
                    // on. Any other status, null included since ordinal Equals with null is false,
                    // ends the pass.
                    if (!App.aDebugUpload
                        && !string.Equals(App.aSubscriptionStatus, StripeSubscriptionStatus.PastDue, StringComparison.Ordinal)
                        && !string.Equals(App.aSubscriptionStatus, StripeSubscriptionStatus.Trial, StringComparison.Ordinal)
                        && !string.Equals(App.aSubscriptionStatus, StripeSubscriptionStatus.Active, StringComparison.Ordinal))
                    {
                        NoteEvidenceNudgeStop(evidenceNudge, "subscription");
                        return false;
                    }
                    if (IsPendingTrialRegistryProcessingBlocked())
                    {
                        NoteEvidenceNudgeStop(evidenceNudge, "trial-registry");
                        return false;
                    }

                    // One timestamp for the age-window and due checks of the listing; per-record
                    // decisions use a fresh time later.
                    var tickUtc = DateTimeOffset.UtcNow;
                    // Nudges are taken on both kinds of run, and MakeDue is called for every taken
                    // id, so a tick run also drains the nudge queue.
                    nudged = TakeEvidenceNudges();
                    foreach (var nudgedId in nudged.Keys)
                        nudgeMarks[nudgedId] = sUnsavedPatientRetryBook.MakeDue(nudgedId);

                    var candidates = new List<StorageFile>();
                    if (evidenceNudge)
                    {
                        foreach (var nudgedId in nudged.Keys)
                        {
                            // A record the book has parked at MaxValue (as happens below for a
                            // pending person choice) is settled without a file lookup, so it is
                            // not handed back again.
                            if (nudgeMarks.TryGetValue(nudgedId, out var mark) && mark.Known && mark.NextDueUtc == DateTimeOffset.MaxValue)
                            {
                                nudgeSettled.Add(nudgedId);
                                continue;
                            }
                            StorageFile nudgedFile;
                            // A failed lookup counts as unreadable and settles the id, so a broken
                            // record is not returned to the nudge queue over and over.
                            try
                            {
                                nudgedFile = await TryGetSerializedImageAsync(unsavedFolder, nudgedId);
                            }
                            catch (Exception)
                            {
                                nudgeSettled.Add(nudgedId);
                                unreadable++;
                                continue;
                            }
                            // The record has left the unsaved folder, so its waiter and evidence
                            // entry are dropped and the nudge is settled.
                            if (nudgedFile == null)
                            {
                                nudgeSettled.Add(nudgedId);
                                ForgetEvidenceWaiter(nudgedId);
                                sUnsavedEvidenceRecords.Remove(nudgedId);
                            }
                            else
                            {
                                listed++;
                                knownIds[nudgedFile] = nudgedId;
                                candidates.Add(nudgedFile);
                            }
                        }
                    }
                    else
                    {
                        // Only canonical serialized image files with a non-empty id count toward
                        // listed.
                        var files = await unsavedFolder.GetFilesAsync();
                        foreach (var queuedFile in files.Where(IsCanonicalSerializedImageFile))
                        {
                            Guid queuedId = GetLocalQueueImageId(queuedFile);
                            if (queuedId == Guid.Empty)
                                continue;
                            listed++;
                            // Records past the age window lose their evidence waiter. Remove
                            // returns true only the first time, so the window-ended event is
                            // logged once per record.
                            if (!UnsavedPatientRetryPolicy.IsWithinAgeWindow(queuedFile.DateCreated, tickUtc))
                            {
                                outsideWindow++;
                                ForgetEvidenceWaiter(queuedId);
                                if (sUnsavedEvidenceRecords.Remove(queuedId))
                                {
                                    try
                                    {
                                        App.LogTelemetry("AutoSaveEvidenceWindowEnded", null,
                                            new Dictionary<string, string> { { "imageId", queuedId.ToString("D") } }, null);
                                    }
                                    catch { }
                                }
                            }
                            else if (!sUnsavedPatientRetryBook.IsDue(queuedId, tickUtc))
                            {
                                notDue++;
                            }
                            else
                            {
                                candidates.Add(queuedFile);
                            }
                        }
                    }

                    // Nudged records come first, newest first; the rest follow, due ones first and
                    // then oldest first. Example: nudged A at 10:05 and B at 10:00, plus
                    // non-nudged due C at 09:00, gives A, B, C.
                    var ordered = candidates
                        .Where(file => nudged.ContainsKey(idOf(file)))
                        .OrderByDescending(file => file.DateCreated)
                        .Concat(candidates
                            .Where(file => !nudged.ContainsKey(idOf(file)))
                            .OrderBy(file => sUnsavedPatientRetryBook.IsDue(idOf(file), tickUtc) ? 0 : 1)
                            .ThenBy(file => file.DateCreated))
                        .ToList();
                    // A record that did not arrive by nudge is out of reach while the policy says
                    // its visit is still open; it is skipped to wait for the nudge. The check uses
                    // the current time, not tickUtc.
                    Func<long, Guid, bool> evidenceOutOfReach = (examMillis, recordId) =>
                        !nudged.ContainsKey(recordId) && UnsavedPatientRetryPolicy.IsSameVisitStillOpen(examMillis, DateTimeOffset.UtcNow);

                    foreach (var file in ordered)
                    {
                        Guid id = idOf(file);
                        // The exam millis come from the evidence map when the id is there, and
                        // otherwise from the nudge; short-circuiting keeps the map value when both
                        // exist.
                        bool hadEvidence = sUnsavedEvidenceRecords.TryGetValue(id, out long examMillis) || nudged.TryGetValue(id, out examMillis);
                        if (hadEvidence)
                        {
                            if (evidenceOutOfReach(examMillis, id))
                                continue;
                        }
                        else
                        {
                            // Records without evidence are limited to three attempts per pass and
                            // to the session book's cap; records with evidence bypass both limits.
                            if (attempted >= 3)
                                continue;
                            if (sUnsavedPatientRetryBook.CapReached(DateTimeOffset.UtcNow))
                            {
                                capped = true;
                                continue;
                            }
                        }

                        // The block reason is checked again before each record because earlier
                        // retries take time. A block ends the loop and is reported as the gate in
                        // the nudge diagnostic.
                        string loopBlockReason = UnsavedPatientRetryBlockReason(evidenceNudge);
                        if (loopBlockReason != null)
                        {
                            gateReason = loopBlockReason;
                            break;
                        }
                        // Settled before the record is read, so a nudged record that proves
                        // unreadable or is skipped below is still not handed back.
                        nudgeSettled.Add(id);

                        DateTimeOffset modifiedUtc;
                        Img img;
                        try
                        {
                            // DateModified is read here because BuildUnsavedRecordFactsAsync needs
                            // it together with the creation date.
                            BasicProperties properties = await file.GetBasicPropertiesAsync();
                            modifiedUtc = properties.DateModified;
                            img = await DeserializeImgAsync(file);
                        }
                        catch (Exception)
                        {
                            unreadable++;
                            continue;
                        }
                        // A file whose contents carry a different id from its lookup id is treated
                        // as unreadable.
                        if (img == null || img.Id != id)
                        {
                            unreadable++;
                            continue;
                        }
                        if (!ShouldProcessLocalQueueImage(img, UnsavedPatientRetryConsumer, "unsaved", quarantinePass))
                            continue;
                        // A record with an unwritten person choice is parked at MaxValue; later
                        // nudges for it are settled by the mark check without reading the file.
                        if (sPersonChoiceNotWritten.ContainsKey(img.Id))
                        {
                            personChoicePending++;
                            sUnsavedPatientRetryBook.Defer(img.Id, DateTimeOffset.MaxValue);
                            continue;
                        }

                        // Evidence is needed only when the record asks for it and no patient id is
                        // set yet.
                        bool needsEvidence = img.PatientIdentityNeedsEvidence && img.PatientId == Guid.Empty;
                        if (needsEvidence)
                        {
                            // Recording the exam millis means later passes treat the record as one
                            // with evidence. If the record only now turned out to need evidence
                            // and its visit is still open, it waits like the others.
                            sUnsavedEvidenceRecords[img.Id] = img.PatientEvidenceExamMillis;
                            NoteEvidenceWaiter(img);
                            if (!hadEvidence && evidenceOutOfReach(img.PatientEvidenceExamMillis, img.Id))
                            {
                                nudgeSettled.Remove(img.Id);
                                continue;
                            }
                        }
                        else
                        {
                            // The record no longer needs evidence, so its waiter state is cleared.
                            // A nudge run handles only evidence records and leaves this one for a
                            // tick.
                            sUnsavedEvidenceRecords.Remove(img.Id);
                            ForgetEvidenceWaiter(img.Id);
                            if (evidenceNudge)
                                continue;
                        }

                        // Fresh time for the decision, any deferral and the attempt record, since
                        // awaits earlier in the loop may have taken a while.
                        var lookUtc = DateTimeOffset.UtcNow;
                        bool evidenceJustArrived = needsEvidence && nudged.ContainsKey(img.Id);
                        var facts = await BuildUnsavedRecordFactsAsync(img, file.DateCreated, modifiedUtc);
                        facts.EvidenceJustArrived = evidenceJustArrived;
                        // Each non-attempt decision is tallied by name in skips. Only decisions
                        // the policy marks as deferring push the next look out by SkippedRecheck.
                        var decision = UnsavedPatientRetryPolicy.Decide(facts, lookUtc);
                        if (decision != UnsavedPatientRetryPolicy.Decision.Attempt)
                        {
                            skips.TryGetValue(decision, out int skipCount);
                            skips[decision] = skipCount + 1;
                            if (UnsavedPatientRetryPolicy.DefersRecheck(decision))
                                sUnsavedPatientRetryBook.Defer(img.Id, lookUtc + UnsavedPatientRetryPolicy.SkippedRecheck);
                            continue;
                        }

                        // A record counts as in flight if an upload is tracked in memory or if its
                        // file is present in the uploading folder.
                        bool uploading = IsUploadInFlight(img.Id);
                        if (!uploading)
                            uploading = await TryGetSerializedImageAsync(aUploadingFolder, img.Id) != null;
                        if (uploading)
                        {
                            inFlight++;
                            continue;
                        }
                        if (IsHeldByAppScreens(img.Id))
                        {
                            heldByScreen++;
                            continue;
                        }
                        // A failed claim is counted as in flight, the same as a running upload.
                        if (!TryClaimUnsavedPatientRetryRecord(img.Id))
                        {
                            inFlight++;
                            continue;
                        }

                        StorageFile claimedFile;
                        try
                        {
                            // The file is looked up again after the claim to make sure it is still
                            // there. On a throw, the claim is released before rethrowing to the
                            // outer catch, which marks the pass as failed.
                            claimedFile = await TryGetSerializedImageAsync(unsavedFolder, img.Id);
                        }
                        catch
                        {
                            ReleaseUnsavedPatientRetryClaim(img.Id);
                            throw;
                        }
                        if (claimedFile == null)
                        {
                            ReleaseUnsavedPatientRetryClaim(img.Id);
                            unreadable++;
                            continue;
                        }

                        // An evidence attempt is recorded in the book only when the evidence did
                        // not just arrive and the visit is closed. Every other attempt counts
                        // toward the per-pass three and is recorded in the book.
                        if (needsEvidence)
                        {
                            evidenceAttempted++;
                            if (!evidenceJustArrived && !UnsavedPatientRetryPolicy.IsSameVisitStillOpen(img.PatientEvidenceExamMillis, lookUtc))
                                sUnsavedPatientRetryBook.RecordEvidenceAttempt(lookUtc);
                        }
                        else
                        {
                            attempted++;
                            sUnsavedPatientRetryBook.RecordAttempt(lookUtc);
                        }

                        var outcome = await RetryUnsavedPatientRecordAsync(file, img, lookUtc, evidenceJustArrived ? "evidence-arrived" : "tick");
                        // When the evidence arrived but the record is still waiting for more, the
                        // mark saved at MakeDue is handed to UndoNudgedLook.
                        if (evidenceJustArrived && outcome.WaitingForEvidence && nudgeMarks.TryGetValue(img.Id, out var nudgeMark))
                            sUnsavedPatientRetryBook.UndoNudgedLook(img.Id, nudgeMark);
                        if (outcome.Saved)
                            saved++;
                        // Once the record no longer waits for evidence, its entry and waiter are
                        // cleared, whether or not it was saved.
                        if (!outcome.WaitingForEvidence)
                        {
                            sUnsavedEvidenceRecords.Remove(img.Id);
                            ForgetEvidenceWaiter(img.Id);
                        }
                        // Each auth signal adds to the static 401 counter. A session-level signal,
                        // or a count of two or more, stops the book with the reason "auth", logged
                        // only when Stop reports true, and ends the loop.
                        if (outcome.AuthSignal != null)
                        {
                            sUnsavedPatientRetryRecord401s++;
                            if (outcome.SessionLevelAuth || sUnsavedPatientRetryRecord401s >= 2)
                            {
                                if (sUnsavedPatientRetryBook.Stop("auth", DateTimeOffset.UtcNow))
                                    LogUnsavedPatientRetryStopped("auth", outcome.AuthSignal, img.Id);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception marks the pass as failed and is logged; a failure in the
                    // logging itself is ignored.
                    threw = true;
                    try
                    {
                        App.LogTelemetry("UnsavedPatientRetry failed", ex, null, null);
                    }
                    catch { }
                }
            }
            finally
            {
                CompleteLocalQueueQuarantinePass(quarantinePass);
                // Nudged ids this pass did not settle are counted for the diagnostic and returned
                // to the nudge queue.
                int returned = nudged.Keys.Count(nudgedId => !nudgeSettled.Contains(nudgedId));
                ReturnEvidenceNudges(nudged.Keys.Where(nudgedId => !nudgeSettled.Contains(nudgedId)));
                // The diagnostic line is written only for nudge runs that actually took nudges.
                if (evidenceNudge && nudged.Count > 0)
                {
                    App.AppendSupportDiagnosticAsync("AutoSave", string.Format(
                        "Evidence re-check pass: took={0} listed={1} tried={2} saved={3} returned={4} gate={5} threw={6} ms={7} unreadable={8} skips={9}",
                        nudged.Count, listed, evidenceAttempted, saved, returned, gateReason ?? "none", threw ? "true" : "false",
                        stopwatch.ElapsedMilliseconds, unreadable,
                        string.Join(",", skips.Select(skip => UnsavedPatientRetryPolicy.DecisionName(skip.Key) + ":" + skip.Value.ToString()))), null);
                }

                // The census is a single report from a tick that listed records but attempted
                // none; the static flag suppresses it after the first time.
                bool census = !evidenceNudge && attempted == 0 && evidenceAttempted == 0 && listed > 0 && !sUnsavedPatientRetryCensusReported;
                // The capped report goes out at most once an hour, timed by the static
                // last-reported time.
                bool cappedReport = capped && DateTimeOffset.UtcNow - sUnsavedPatientRetryCappedReportedUtc >= TimeSpan.FromHours(1);
                if (cappedReport)
                    sUnsavedPatientRetryCappedReportedUtc = DateTimeOffset.UtcNow;
                // Telemetry is sent only when something was attempted or when a census or capped
                // report is due, so idle ticks stay silent.
                if (attempted > 0 || evidenceAttempted > 0 || census || cappedReport)
                {
                    if (census)
                        sUnsavedPatientRetryCensusReported = true;
                    try
                    {
                        var metrics = new Dictionary<string, double>
                        {
                            { "listed", listed },
                            { "outsideWindow", outsideWindow },
                            { "notDue", notDue },
                            { "unreadable", unreadable },
                            { "inFlight", inFlight },
                            { "heldByScreen", heldByScreen },
                            { "personChoicePending", personChoicePending },
                            { "attempted", attempted },
                            { "evidenceAttempted", evidenceAttempted },
                            { "evidenceWaiting", sUnsavedEvidenceRecords.Count },
                            { "saved", saved },
                            { "nudged", nudged.Count },
                            { "durationMs", stopwatch.ElapsedMilliseconds },
                            { "sessionAttempts", sUnsavedPatientRetryBook.Attempts }
                        };
                        // Adds one skip_ metric per decision name, alongside the fixed counters.
                        foreach (var skip in skips)
                            metrics["skip_" + UnsavedPatientRetryPolicy.DecisionName(skip.Key)] = skip.Value;
                        App.LogTelemetry("UnsavedPatientRetryTick", null, new Dictionary<string, string>
                        {
                            { "census", census ? "true" : "false" },
                            { "trigger", evidenceNudge ? "evidence-arrived" : "tick" },
                            { "capped", capped ? "true" : "false" },
                            { "stopped", sUnsavedPatientRetryBook.StopReason ?? string.Empty }
                        }, metrics);
                    }
                    catch { }
                }
            }
            // False only when an exception escaped the loop; early returns inside the try have
            // already returned false.
            return !threw;
        }
    }
}
