/*
 * Batches queued drain requests into as few drains as possible, and finds or creates the subject/3
 * record that an imaging form attaches to. A shared counter, sEnqueueStamp, is read again and
 * again: the drain loop waits until the counter stops changing, drains, and then compares it with
 * a saved value to decide whether to loop or kick itself again. Record lookup goes through a
 * time-limited memo, guarded by sLookupMemoLock, before the live path runs. The live path signs
 * in, chooses a visit interval from a configured override or the schedule, then attaches to a
 * record or creates one. mLastEnsureRecordIntervalId carries the chosen interval from the live
 * path into the facts of any TrialKitApiException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    public sealed partial class TrialKitService
    {
        // ------------------------------------------------- drain coalescing

        /// <summary>
        /// The kick-driven drain loop. Before each drain it waits out a quiet
        /// window (CoalesceQuietMs), capped at CoalesceMaxWaitMs so a patient who
        /// keeps editing still gets drained. It releases the single-loop claim
        /// on exit and kicks again when new work arrived in the meantime.
        /// </summary>
        static async Task DrainUntilQuietAsync(string trigger)
        {
            // The starting value matters if all 240 passes end in continue: the check after the
            // finally block then compares against this value, so any enqueue since the loop began
            // causes a new kick.
            int settledStamp = Volatile.Read(ref sEnqueueStamp);
            try
            {
                // Each pass waits for a quiet spell and then drains once. The cap ends the loop
                // even when work never stops arriving, and the check at the end hands that work to
                // a fresh loop.
                for (int pass = 0; pass < 240; pass++)
                {
                    int seenStamp = Volatile.Read(ref sEnqueueStamp);
                    // The wait ends early once a whole quiet interval passes with the stamp
                    // unchanged. For example, with a 200 ms quiet window and a 1000 ms cap, at
                    // most five delays run before draining starts anyway.
                    for (int waitedMs = 0; waitedMs < CoalesceMaxWaitMs; waitedMs += CoalesceQuietMs)
                    {
                        await Task.Delay(CoalesceQuietMs);
                        int currentStamp = Volatile.Read(ref sEnqueueStamp);
                        if (currentStamp == seenStamp) break;
                        seenStamp = currentStamp;
                    }

                    // The stamp is taken before draining, so anything enqueued while the drain
                    // runs shows up as a difference afterwards.
                    int drainStamp = Volatile.Read(ref sEnqueueStamp);
                    TrialKitPushSummary summary;
                    try
                    {
                        summary = await DrainPendingAsync(trigger, null);
                    }
                    catch (Exception ex)
                    {
                        App.LogTelemetry("TrialKitSync drain crashed", ex, null, null);
                        // Setting the stamp right after the crash means the final check only kicks
                        // again for work enqueued after this point, not for the batch that
                        // crashed.
                        settledStamp = Volatile.Read(ref sEnqueueStamp);
                        break;
                    }

                    // New work arrived while draining: coalesce again.
                    if (Volatile.Read(ref sEnqueueStamp) != drainStamp) continue;

                    // Another drain holds the push gate: give it a moment and retry.
                    if (summary == null && sPushGate.CurrentCount == 0)
                    {
                        // The continue goes back through the quiet wait, so a retry also picks up
                        // anything enqueued while the other drain held the gate.
                        await Task.Delay(500);
                        continue;
                    }

                    // Everything enqueued up to drainStamp counts as handled. The final check
                    // compares against this value.
                    settledStamp = drainStamp;
                    break;
                }
            }
            finally
            {
                // The claim is released in finally so that an exception cannot leave the loop
                // marked active, which would block every later loop.
                Volatile.Write(ref sDrainKickLoopActive, 0);
            }

            // This check catches enqueues made between the last stamp read inside the loop and the
            // release of the claim above.
            if (Volatile.Read(ref sEnqueueStamp) != settledStamp)
                KickDrainUntilQuiet(trigger);
        }

        // ------------------------------------------------- record discovery

        /// <summary>
        /// Resolves the subject/3 record for one imaging form. Successful lookups
        /// are memoized per subject|formId|recordDate, so the imaging forms of one
        /// drain pass for the same patient and day share a single fetch.
        /// </summary>
        async Task<string> EnsureImagingRecordAsync(string subjectId, string formId, string recordDate)
        {
            // Validating before the memo lookup keeps entries with an empty form id out of the
            // memo.
            if (string.IsNullOrWhiteSpace(formId))
                throw MissingSetting("formid");

            // Null parts become empty and all parts are trimmed. Subject " S1 ", form "F7" and a
            // null date give the key "S1|F7|".
            string memoKey = (subjectId ?? string.Empty).Trim() + "|" + formId.Trim() + "|" + (recordDate ?? string.Empty).Trim();
            lock (sLookupMemoLock)
            {
                KeyValuePair<string, DateTime> memo;
                // Stale entries are not removed. They are skipped here and overwritten by the next
                // successful live lookup.
                if (sRecordMemo.TryGetValue(memoKey, out memo) && DateTime.UtcNow - memo.Value < LookupMemoTtl)
                {
                    mRecordMemoHits++;
                    // A memo hit never creates a record, so any interval left over from an earlier
                    // lookup is cleared.
                    mLastEnsureRecordIntervalId = null;
                    return memo.Key;
                }
            }

            // Only live lookups are timed. The finally adds the time to mEnsureRecordMs even when
            // the lookup throws.
            var watch = Stopwatch.StartNew();
            try
            {
                string recordId = await EnsureImagingRecordLiveAsync(subjectId, formId, recordDate);
                // Blank or null results are not memoized, so the next call for the same key tries
                // the live path again.
                if (!string.IsNullOrWhiteSpace(recordId))
                {
                    lock (sLookupMemoLock)
                    {
                        sRecordMemo[memoKey] = new KeyValuePair<string, DateTime>(recordId, DateTime.UtcNow);
                    }
                }
                return recordId;
            }
            finally
            {
                watch.Stop();
                mEnsureRecordMs += watch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Picks the visit interval for the capture day, attaches to an existing
        /// record when one is found, and otherwise creates one (when creation is
        /// enabled). Ambiguous visit candidates are refused unless a same-day
        /// record already exists.
        /// </summary>
        async Task<string> EnsureImagingRecordLiveAsync(string subjectId, string formId, string recordDate)
        {
            // Sign-in runs outside the try, so its exceptions do not get form or interval facts
            // added by the catch below.
            await EnsureSignedInAsync();
            try
            {
                mLastEnsureRecordIntervalId = null;
                DateTime parsedDay;
                // A missing or unparseable date gives a null capture day, and every same-day
                // lookup below is then skipped.
                DateTime? captureDay = TrialKitSchedule.TryParseTrialKitDate(recordDate, out parsedDay)
                    ? parsedDay
                    : null;
                // A configured interval id skips the schedule lookup and visit picking completely.
                string targetIntervalId = string.IsNullOrWhiteSpace(App.aTrialKitIntervalId) ? null : App.aTrialKitIntervalId.Trim();
                string signal = targetIntervalId != null ? "config-override" : null;
                string intervalName = null;
                bool scheduleKnown = false;
                bool sameDayAttachOnly = false;

                if (targetIntervalId == null)
                {
                    // When the schedule comes back null, scheduleKnown stays false, which later
                    // allows interval discovery during creation.
                    List<TrialKitScheduledForm> schedule = await WithPhase("ensure-record", () => ListScheduledFormsAsync(subjectId, formId));
                    if (schedule != null)
                    {
                        scheduleKnown = true;
                        TrialKitVisitPick pick = TrialKitSchedule.PickVisitForCapture(schedule, formId, captureDay, App.aTrialKitOutOfWindowUnscheduled);
                        // An ambiguous pick can still go ahead only by attaching to a record that
                        // already exists on the capture day. Otherwise it is refused with the
                        // candidate visits listed.
                        if (pick.Ambiguous)
                        {
                            if (captureDay.HasValue)
                            {
                                KeyValuePair<string, string>? sameDay = await WithPhase("ensure-record", () => FindSameDayRecordAsync(subjectId, formId, captureDay.Value));
                                if (sameDay.HasValue)
                                {
                                    // intervalName is still null at this point, because it is set
                                    // only from a found pick.
                                    LogVisitDecision(subjectId, formId, "same-day-record", sameDay.Value.Value, intervalName, captureDay, "attach");
                                    return sameDay.Value.Key;
                                }
                            }

                            LogVisitDecision(subjectId, formId, pick.RefusalReason, null, null, captureDay, "refuse");
                            var refusal = new TrialKitCallFacts
                            {
                                Phase = "ensure-record",
                                Endpoint = TrialKitWire.SubjectVisitsPath(subjectId),
                                FormId = formId
                            };
                            // Falls back to a fixed reason when the pick supplies none, so
                            // LocalRefusal is never null.
                            refusal.LocalRefusal = pick.RefusalReason ?? "visit-candidates-taken";
                            refusal.CandidateVisits = pick.CandidateVisits;
                            refusal.CaptureDay = captureDay.HasValue
                                ? captureDay.Value.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture)
                                : null;
                            refusal.Detail = "visit refusal " + pick.RefusalReason + "; candidates: " + pick.CandidateVisits;
                            // The message comes from the classifier run against the current config
                            // snapshot. The facts travel with the exception to the catch at the
                            // end.
                            throw new TrialKitApiException(TrialKitFailureClassifier.Classify(refusal, ConfigSnapshot()).Message, refusal, null);
                        }

                        if (pick.Found)
                        {
                            targetIntervalId = pick.IntervalId;
                            signal = pick.Signal;
                            intervalName = pick.IntervalName;
                        }
                        else
                        {
                            // When no interval is found, the signal defaults to "unscheduled".
                            // SameDayAttachOnly decides whether only a same-day record may be
                            // used.
                            signal = pick.Signal ?? "unscheduled";
                            sameDayAttachOnly = TrialKitSchedule.SameDayAttachOnly(pick);
                        }
                    }
                }

                // With the "one-open" signal, an existing record on the capture day is preferred
                // over searching inside the picked interval.
                if (string.Equals(signal, "one-open", StringComparison.Ordinal) && captureDay.HasValue)
                {
                    KeyValuePair<string, string>? sameDay = await WithPhase("ensure-record", () => FindSameDayRecordAsync(subjectId, formId, captureDay.Value));
                    if (sameDay.HasValue)
                    {
                        LogVisitDecision(subjectId, formId, "same-day-record", sameDay.Value.Value, intervalName, captureDay, "attach");
                        return sameDay.Value.Key;
                    }
                }

                string recordId;
                // There are three ways to search: within a known interval, same-day only, or any
                // record of this form for the subject.
                if (targetIntervalId != null)
                {
                    recordId = await WithPhase("ensure-record", () => FindRecordInIntervalAsync(subjectId, formId, targetIntervalId));
                }
                else if (sameDayAttachOnly)
                {
                    KeyValuePair<string, string>? sameDay = captureDay.HasValue
                        ? await WithPhase("ensure-record", () => FindSameDayRecordAsync(subjectId, formId, captureDay.Value))
                        : null;
                    if (sameDay.HasValue)
                    {
                        LogVisitDecision(subjectId, formId, "same-day-record", sameDay.Value.Value, intervalName, captureDay, "attach");
                        return sameDay.Value.Key;
                    }
                    // In same-day-only mode with no match, or with no capture day, the method goes
                    // on to creation with no interval.
                    recordId = null;
                }
                else
                {
                    recordId = await WithPhase("ensure-record", () => FindRecordAsync(subjectId, formId));
                }

                LogVisitDecision(subjectId, formId, signal, targetIntervalId, intervalName, captureDay, recordId != null ? "attach" : "create");
                if (recordId != null)
                    return recordId;

                // Without this setting, any lookup that finds nothing ends in a thrown refusal
                // instead of a created record.
                if (!App.aTrialKitCreateRecords)
                {
                    var disabled = new TrialKitCallFacts
                    {
                        Phase = "ensure-record",
                        FormId = formId,
                        LocalRefusal = "record-creation-disabled",
                        Detail = "record creation disabled by setting"
                    };
                    throw new TrialKitApiException(TrialKitFailureClassifier.Classify(disabled, ConfigSnapshot()).Message, disabled, null);
                }

                string intervalId = targetIntervalId;
                // Discovery runs only when the schedule lookup returned nothing. If the schedule
                // was known but no interval was found, the record is created with a null interval.
                if (intervalId == null && !scheduleKnown)
                    intervalId = await WithPhase("ensure-record", () => DiscoverIntervalIdAsync(subjectId, formId));
                // Kept so that the catch below can record the interval on failures that happen
                // during creation.
                mLastEnsureRecordIntervalId = intervalId;

                // Uses the discovered field name for this form when there is one, and the fixed
                // fallback otherwise.
                string dateFieldName = DiscoveredName(TrialKitNameCache.VisitDateFieldKeyFor(formId)) ?? "2";
                string dateFieldLabel = DiscoveredName(TrialKitNameCache.VisitDateFieldNameKeyFor(formId));
                // The record date first; a vendor rejection retries with an empty date.
                string[] dateValues = string.IsNullOrWhiteSpace(recordDate)
                    ? new string[] { string.Empty }
                    : new string[] { recordDate.Trim(), string.Empty };

                JToken created = null;
                // With a record date there are two attempts, the trimmed date and then an empty
                // string. Without a date there is a single attempt with an empty string.
                for (int i = 0; i < dateValues.Length; i++)
                {
                    string body = TrialKitWire.BuildUpsertRecordBody(subjectId, null, formId, intervalId, null,
                        new TrialKitFieldValue[] { new TrialKitFieldValue(dateFieldName, dateValues[i], dateFieldLabel) });
                    try
                    {
                        created = await WithPhase("ensure-record", () => SendUpsertRecordAsync(body));
                        break;
                    }
                    catch (TrialKitApiException ex)
                    {
                        // Only a vendor error on an attempt that is not the last one leads to a
                        // retry. Every other failure is rethrown at once.
                        if (ex.Facts == null || ex.Facts.VendorError == null || i == dateValues.Length - 1)
                            throw;
                    }
                }

                // The id from the create response is preferred. Searching again is only the
                // fallback when the response does not carry one.
                string createdId = sParser.TryExtractCreatedRecordId(created);
                if (createdId != null)
                    return createdId;

                // This search is by subject and form only and ignores the interval chosen above.
                recordId = await WithPhase("ensure-record", () => FindRecordAsync(subjectId, formId));
                if (recordId == null)
                {
                    var invisible = new TrialKitCallFacts
                    {
                        Phase = "ensure-record",
                        Endpoint = TrialKitWire.UpsertRecordPath(),
                        FormId = formId,
                        LocalRefusal = "created-record-invisible",
                        Detail = "record created but not visible via subject/3 (and its pk_id was absent from the create response)"
                    };
                    throw new TrialKitApiException(TrialKitFailureClassifier.Classify(invisible, ConfigSnapshot()).Message, invisible, null);
                }
                return recordId;
            }
            catch (TrialKitApiException ex)
            {
                // Fills in only facts that are missing, so values set by deeper calls stay as they
                // are. IntervalId stays null unless creation had already set
                // mLastEnsureRecordIntervalId, since it was cleared at the start.
                if (ex.Facts.FormId == null)
                    ex.Facts.FormId = formId;
                if (ex.Facts.IntervalId == null)
                    ex.Facts.IntervalId = mLastEnsureRecordIntervalId;
                throw;
            }
        }
    }
}
