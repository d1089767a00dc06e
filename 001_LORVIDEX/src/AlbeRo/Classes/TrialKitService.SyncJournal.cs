/*
 * Records exported files as upload intents in a persistent journal and pushes them to TrialKit in
 * batches. QueueCurrentActionAsync only journals entries and starts a background drain, while
 * PushBatchAsync does the actual upload. A batch is grouped by subject, then form, then capture
 * day, with one imaging record per group. Failures are written back to the journal per subject,
 * per group or per file, so one failure does not stop the rest of the batch. All uploads are
 * verified together at the end, and records that received files are then saved again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using LORVIDEX.Core.Edc;

namespace AlbeRo.Classes
{
    public sealed partial class TrialKitService
    {
        #region TrialKit sync journal

        /// <summary>
        /// Queues entries without uploading them: the intents go into the journal and a background
        /// drain is started for the given trigger.
        /// </summary>
        public static async Task QueueCurrentActionAsync (List<TrialKitExportEntry> entries, string trigger)
        {
            // A null or empty list returns early, so the journal is not opened, the stamp is not
            // bumped and no drain starts.
            if (entries == null || entries.Count == 0)
            {
                return;
            }
            LORVIDEX.Core.Edc.EdcUploadJournal journal = TrialKitService.OpenJournal();
            await TrialKitService.JournalIntentsAsync(entries, journal);
            // Runs after the intents are written, so it works on subjects that are now in the
            // journal.
            TrialKitService.RearmFailedForQueuedSubjects(journal, entries);
            // Interlocked keeps the increment of this shared static counter atomic when several
            // callers queue at once. It is bumped before the drain is kicked.
            System.Threading.Interlocked.Increment(ref TrialKitService.sEnqueueStamp);
            TrialKitService.KickDrainUntilQuiet(trigger);
        }

        /// <summary>
        /// Pushes one batch of exported files: resolves each subject, ensures one
        /// imaging record per form and capture day, uploads every file into it,
        /// then verifies the batch and re-saves the delivered records.
        /// </summary>
        private async Task<TrialKitPushSummary> PushBatchAsync (string batchId, List<TrialKitExportEntry> entries, string trigger, Action<string> updateStatus)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            TrialKitPushSummary summary = new TrialKitPushSummary { BatchId = batchId };
            EdcUploadJournal journal = TrialKitService.OpenJournal();
            // Each pair links an export entry to its journaled intent. Later steps read the file
            // location from the entry and write state to the intent.
            List<KeyValuePair<TrialKitExportEntry, EdcUploadIntent>> journaled = await TrialKitService.JournalIntentsAsync(entries, journal);
            // Tracks the next sequence number per transaction id for this batch only.
            Dictionary<string, int> sequences = new Dictionary<string, int>();
            List<TrialKitPendingProof> proofs = new List<TrialKitPendingProof>();
            List<TrialKitRecordDelivery> deliveries = new List<TrialKitRecordDelivery>();

            // The subject key is trimmed and upper-cased, so " ab12" and "AB12" form one group and
            // are resolved once. A null EmrId becomes the empty key.
            foreach (IGrouping<string, KeyValuePair<TrialKitExportEntry, EdcUploadIntent>> subjectGroup in journaled.GroupBy((KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair) => {
                return (pair.Key.EmrId ?? string.Empty).Trim().ToUpperInvariant();
            }))
            {
                string emrId = subjectGroup.Key;
                string subjectId;
                try
                {
                    updateStatus?.Invoke("TrialKit: resolving subject " + emrId + "...");
                    TrialKitSubjectResolution resolution = await ResolveSubjectAsync(emrId);
                    if (!resolution.Found)
                    {
                        // The throw lands in the catch below, which fails every intent of this
                        // subject and moves on to the next subject.
                        throw TrialKitService.SubjectNotFound(resolution);
                    }
                    subjectId = resolution.SubjectKey;
                    foreach (KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair in subjectGroup)
                    {
                        // Each intent keeps the site key the resolution actually used.
                        pair.Value.SiteKey = resolution.SiteKeyUsed;
                        // Enrolled now: a photo that waited for the subject goes along, fresh.
                        if (TrialKitEnrollmentWait.HasWaitHistory(pair.Value))
                        {
                            TrialKitEnrollmentWait.TakeAlongAfterEnrollment(pair.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RecordGroupFailure(journal, subjectGroup.Select((KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair) => pair.Value), summary, ex);
                    Dictionary<string, string> failureProps = TrialKitService.FailureProps(batchId, trigger, ex);
                    failureProps["emrId"] = emrId;
                    App.LogTelemetry("TrialKitSync subject resolution failed", ex, failureProps, null);
                    continue;
                }

                foreach (IGrouping<string, KeyValuePair<TrialKitExportEntry, EdcUploadIntent>> formGroup in subjectGroup.GroupBy((KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair) => {
                    return pair.Value.FormKey ?? string.Empty;
                }))
                {
                    // The day key is derived from the single intent. The same string names the
                    // imaging record and later becomes the delivery's FallbackRecordDate.
                    foreach (IGrouping<string, KeyValuePair<TrialKitExportEntry, EdcUploadIntent>> dayGroup in formGroup.GroupBy((KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair) => {
                        return TrialKitService.RecordDateFor(new EdcUploadIntent[] { pair.Value });
                    }))
                    {
                        string transId;
                        try
                        {
                            // The form key comes from the group's first entry. Because the
                            // grouping maps null to "", a group keyed "" may pass a null FormKey
                            // here.
                            transId = await EnsureImagingRecordAsync(subjectId, dayGroup.First().Value.FormKey, dayGroup.Key);
                        }
                        catch (Exception ex)
                        {
                            // Only this form and day group is failed; other days and forms of the
                            // same subject still run.
                            RecordGroupFailure(journal, dayGroup.Select((KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair) => pair.Value), summary, ex);
                            Dictionary<string, string> failureProps = TrialKitService.FailureProps(batchId, trigger, ex);
                            failureProps["emrId"] = emrId;
                            failureProps["formId"] = formGroup.Key;
                            failureProps["captureDay"] = dayGroup.Key;
                            App.LogTelemetry("TrialKitSync subject resolution failed", ex, failureProps, null);
                            continue;
                        }

                        bool anyUploaded = false;
                        foreach (KeyValuePair<TrialKitExportEntry, EdcUploadIntent> pair in dayGroup)
                        {
                            EdcUploadIntent intent = pair.Value;
                            // The attempt is charged before the file lookup, so a missing file
                            // still counts as an attempt.
                            TrialKitEnrollmentWait.ChargeAttempt(intent, 8);
                            try
                            {
                                // The file is looked up in the export folder first, then in the
                                // outbox. If both miss, the throw below records this one file as
                                // failed.
                                StorageFile file = await pair.Key.Folder.TryGetItemAsync(pair.Key.FileName) as StorageFile;
                                if (file == null)
                                {
                                    file = await TrialKitService.TryGetOutboxFileAsync(intent);
                                }
                                if (file == null)
                                {
                                    throw new FileNotFoundException("Exported file missing on disk.", intent.FileName);
                                }
                                // A pinned resend reuses its stored sequence, for example 3 stays
                                // 3. Otherwise, including when the stored value is 0, the next
                                // number is taken from the per-transaction counter shared by this
                                // batch.
                                int sequence = TrialKitSchedule.ResendKeepsPin(intent.VendorRecordKey, transId) && intent.Sequence > 0
                                    ? intent.Sequence
                                    : TrialKitService.NextSequence(sequences, journal, transId);
                                // The proof is kept and checked later in VerifyBatchAsync, not
                                // right after each upload.
                                proofs.Add(await UploadOneAsync(journal, intent, file, transId, sequence, summary, updateStatus));
                                anyUploaded = true;
                            }
                            catch (Exception ex)
                            {
                                // A failed file is recorded on its own intent, and the loop
                                // continues with the next file in the group.
                                RecordUploadFailure(journal, intent, summary, ex);
                                Dictionary<string, string> failureProps = TrialKitService.FailureProps(batchId, trigger, ex);
                                failureProps["emrId"] = emrId;
                                failureProps["fileName"] = intent.FileName;
                                failureProps["transId"] = transId;
                                failureProps["sequence"] = intent.Sequence.ToString();
                                App.LogTelemetry("TrialKitSync upload failed", ex, failureProps, null);
                            }
                        }

                        // A record is queued for re-saving only if at least one of its files
                        // uploaded; the field key is taken from the group's first entry.
                        if (anyUploaded)
                        {
                            deliveries.Add(new TrialKitRecordDelivery {
                                SubjectId = subjectId,
                                FormId = dayGroup.First().Value.FormKey,
                                FieldId = dayGroup.First().Value.FieldKey,
                                TransId = transId,
                                FallbackRecordDate = dayGroup.Key
                            });
                        }
                    }
                }
            }

            // Verification runs once over all proofs, after every group has been tried. Re-saving
            // comes after it and uses only the collected deliveries.
            await VerifyBatchAsync(journal, proofs, summary, batchId, trigger, updateStatus);
            await ResaveDeliveredRecordsAsync(deliveries);
            // The elapsed time covers the whole batch, including verification and re-saving.
            stopwatch.Stop();
            Dictionary<string, string> props = new Dictionary<string, string> {
                { "batchId", batchId },
                { "trigger", trigger },
                { "uploaded", summary.Uploaded.ToString() },
                { "verified", summary.Verified.ToString() },
                { "unverified", summary.Unverified.ToString() },
                { "failed", summary.Failed.ToString() },
                { "durationMs", stopwatch.ElapsedMilliseconds.ToString() }
            };
            AddStageMeterProps(props);
            App.LogTelemetry("TrialKitSync batch complete", null, props, null);
            // The mirror service is nudged only after the summary is complete and has been logged.
            TrialKitJournalMirrorService.Nudge("batch-complete");
            return summary;
        }

        /// <summary>
        /// Signs in if needed and reads back the record for a transaction id
        /// during the verify phase; null when nothing came back.
        /// </summary>
        private async Task<string> ReadVerifiedRecordAsync (string transId)
        {
            // Sign-in comes first so the fetch below runs with a session.
            await EnsureSignedInAsync();
            JToken token = await TrialKitService.WithPhase<JToken>("verify", () => FetchVerificationAsync(transId));
            // A non-null token is returned as its JSON text; null means nothing was read back.
            return token == null ? null : token.ToString();
        }

        #endregion
    }
}
