using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The TrialKit send queue: every exported photo becomes an intent in the upload journal
    /// (edc/trialkit-journal.jsonl), a kick-driven drain pushes the pending ones, and each
    /// outcome is appended back to the journal, which stays the source of truth.
    /// </summary>
    public sealed partial class TrialKitService
    {
        public const string ConnectorKind = "TrialKit";
        private const string JournalFileName = "trialkit-journal.jsonl";
        private const int MaxAttempts = 8;
        private const int CoalesceQuietMs = 1500;
        private const int CoalesceMaxWaitMs = 15000;
        private const int TelemetryPropertyCap = 8000;
        private static readonly TimeSpan LookupMemoTtl = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan VisitPeekTtl = TimeSpan.FromMinutes(5);

        private static readonly ITrialKitResponseParser sParser = new TrialKitResponseParser();
        private static readonly SemaphoreSlim sPushGate = new SemaphoreSlim(1, 1);
        private static int sEnqueueStamp;
        private static int sDrainKickLoopActive;
        private static int sPushOrDrainCount;

        private static readonly object sLookupMemoLock = new object();
        private static readonly Dictionary<string, KeyValuePair<string, DateTime>> sRecordMemo = new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CachedSubject> sSubjectMemo = new Dictionary<string, CachedSubject>(StringComparer.OrdinalIgnoreCase);
        private static readonly object sVisitPeekLock = new object();
        private static readonly Dictionary<string, CachedVisitSchedule> sVisitPeekCache = new Dictionary<string, CachedVisitSchedule>(StringComparer.OrdinalIgnoreCase);

        private string mLastEnsureRecordIntervalId;
        private int mRecordMemoHits;
        private int mSubjectMemoHits;
        private long mEnsureRecordMs;
        private long mResolveSubjectMs;
        private long mResaveMs;
        private long mUploadMs;

        /// <summary>True while a push or a drain is running (updates wait for it).</summary>
        public static bool IsPushOrDrainInFlight
        {
            get { return Volatile.Read(ref sPushOrDrainCount) > 0 || Volatile.Read(ref sDrainKickLoopActive) != 0; }
        }

        private static string EdcFolderPath()
        {
            string root;
            try
            {
                root = ApplicationData.Current.LocalFolder.Path;
            }
            catch (Exception)
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVIDEX");
            }
            return Path.Combine(root, "edc");
        }

        public static EdcUploadJournal OpenJournal()
        {
            string folder = EdcFolderPath();
            Directory.CreateDirectory(folder);
            return new EdcUploadJournal(Path.Combine(folder, JournalFileName));
        }

        private static string OutboxPathFor(EdcUploadIntent intent)
        {
            return Path.Combine(EdcFolderPath(), "outbox", intent.IntentId + "_" + intent.FileName);
        }

        private static List<EdcUploadIntent> CurrentTrialKitIntents(EdcUploadJournal journal)
        {
            return journal.ReadCurrent().Where(i => string.Equals(i.ConnectorKind, ConnectorKind, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static bool IsOpen(EdcUploadIntent intent)
        {
            return intent.Status == EdcUploadStatus.Pending || TrialKitEnrollmentWait.IsWaiting(intent);
        }

        /// <summary>
        /// Journals the entries (an open intent for the same photo is reused, a photo already sent
        /// or queued is not queued twice unless it is an explicit resend) and kicks the drain.
        /// </summary>
        public static Task QueueForDrainAsync(List<TrialKitExportEntry> entries, string trigger)
        {
            return QueueCurrentActionAsync(entries, trigger);
        }

        private static async Task<List<KeyValuePair<TrialKitExportEntry, EdcUploadIntent>>> JournalIntentsAsync(List<TrialKitExportEntry> entries, EdcUploadJournal journal)
        {
            List<KeyValuePair<TrialKitExportEntry, EdcUploadIntent>> journaled = new List<KeyValuePair<TrialKitExportEntry, EdcUploadIntent>>();
            List<EdcUploadIntent> current = CurrentTrialKitIntents(journal);
            List<TrialKitDeviceRoute> routes = TrialKitDeviceRouting.Parse(App.aTrialKitDeviceRoutes);
            StorageFolder outbox = null;
            // Each open intent answers for one entry only, so two sends of one photo stay two intents.
            HashSet<string> claimed = new HashSet<string>(StringComparer.Ordinal);
            foreach (TrialKitExportEntry entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.FileName))
                    continue;
                string subject = (entry.EmrId ?? string.Empty).Trim();
                TrialKitDeviceRoute route = TrialKitDeviceRouting.Find(routes, entry.DeviceName);
                string formKey = route != null ? route.FormId : (App.aTrialKitFormId ?? string.Empty).Trim();
                string fieldKey = route != null ? route.FieldId : (App.aTrialKitFieldId ?? string.Empty).Trim();

                EdcUploadIntent open = entry.ExplicitResend ? null : current.FirstOrDefault(i => IsOpen(i) && !claimed.Contains(i.IntentId)
                    && ((entry.ImageId != Guid.Empty && i.ImageId == entry.ImageId)
                        || (string.Equals(i.ExternalSubjectId, subject, StringComparison.OrdinalIgnoreCase) && string.Equals(i.FileName, entry.FileName, StringComparison.OrdinalIgnoreCase))));
                if (open != null)
                {
                    claimed.Add(open.IntentId);
                    journaled.Add(new KeyValuePair<TrialKitExportEntry, EdcUploadIntent>(entry, open));
                    continue;
                }
                if (!TrialKitQueueAdmission.ShouldAdmit(current, entry.ImageId, ConnectorKind, formKey, fieldKey, entry.ExplicitResend))
                    continue;

                string folderPath = null;
                try { folderPath = entry.Folder == null ? null : entry.Folder.Path; } catch (Exception) { }
                EdcUploadIntent intent = EdcUploadIntent.Create(ConnectorKind, subject,
                    string.IsNullOrEmpty(folderPath) ? null : Path.Combine(folderPath, entry.FileName), entry.FileName, DateTime.UtcNow);
                intent.ImageId = entry.ImageId == Guid.Empty ? null : entry.ImageId;
                intent.FormKey = formKey;
                intent.FieldKey = fieldKey;
                intent.SiteKey = string.IsNullOrWhiteSpace(App.aTrialKitSiteId) ? null : App.aTrialKitSiteId.Trim();
                intent.CaptureDeviceName = entry.DeviceName;
                intent.CaptureDateUtc = entry.CaptureDateUtc;
                if (entry.Folder != null)
                {
                    if (outbox == null)
                        outbox = await GetOutboxFolderAsync();
                    await CopyToOutboxAsync(outbox, entry, intent);
                }
                journal.Append(intent);
                current.Add(intent);
                claimed.Add(intent.IntentId);
                journaled.Add(new KeyValuePair<TrialKitExportEntry, EdcUploadIntent>(entry, intent));
            }
            return journaled;
        }

        /// <summary>
        /// A new photo for a subject is a fresh reason to try that subject's failed photos again.
        /// </summary>
        private static void RearmFailedForQueuedSubjects(EdcUploadJournal journal, List<TrialKitExportEntry> entries)
        {
            HashSet<string> subjects = new HashSet<string>(entries.Where(e => e != null).Select(e => (e.EmrId ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (EdcUploadIntent intent in CurrentTrialKitIntents(journal))
            {
                if (subjects.Contains((intent.ExternalSubjectId ?? string.Empty).Trim()) && EdcSyncHistory.CanRetry(intent))
                    journal.Append(EdcSyncHistory.CreateRetry(intent));
            }
        }

        /// <summary>Re-arms the failed photos of one Sync-activity row; returns how many.</summary>
        public static int RearmFailedUploads(EdcSyncHistoryRow row)
        {
            if (row == null || row.Intents == null)
                return 0;
            EdcUploadJournal journal = OpenJournal();
            int rearmed = 0;
            foreach (EdcUploadIntent intent in row.Intents)
            {
                if (!EdcSyncHistory.CanRetry(intent))
                    continue;
                journal.Append(EdcSyncHistory.CreateRetry(intent));
                rearmed++;
            }
            if (rearmed > 0)
                TrialKitJournalMirrorService.Nudge("manual-retry");
            return rearmed;
        }

        /// <summary>Dismisses every unverified photo of one Sync-activity row; returns how many.</summary>
        public static int DismissRow(EdcSyncHistoryRow row, string reason)
        {
            if (row == null || row.Intents == null)
                return 0;
            EdcUploadJournal journal = OpenJournal();
            int removed = 0;
            foreach (EdcUploadIntent intent in row.Intents)
            {
                if (!EdcSyncHistory.CanDismiss(intent))
                    continue;
                journal.Append(EdcSyncHistory.CreateDismissal(intent, reason));
                removed++;
            }
            if (removed > 0)
                TrialKitJournalMirrorService.Nudge("dismiss");
            return removed;
        }

        /// <summary>"sent", "sending" or null (not yet queued / failed / dismissed) for one gallery photo.</summary>
        public static string GallerySendState(string emrId, string fileName)
        {
            if (string.IsNullOrWhiteSpace(emrId) || string.IsNullOrWhiteSpace(fileName))
                return null;
            string state = null;
            foreach (EdcUploadIntent intent in CurrentTrialKitIntents(OpenJournal()))
            {
                if (!string.Equals((intent.ExternalSubjectId ?? string.Empty).Trim(), emrId.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(intent.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (EdcUploadStatus.CountsAsUploaded(intent.Status))
                    return "sent";
                if (intent.Status == EdcUploadStatus.Pending)
                    state = "sending";
            }
            return state;
        }

        private static void KickDrainUntilQuiet(string trigger)
        {
            if (Interlocked.CompareExchange(ref sDrainKickLoopActive, 1, 0) != 0)
                return;
            Task.Run(() => DrainUntilQuietAsync(trigger));
        }

        /// <summary>
        /// Pushes every pending TrialKit intent of the journal once. Null when another drain or
        /// push holds the gate (the caller retries); otherwise the run's summary.
        /// </summary>
        public static async Task<TrialKitPushSummary> DrainPendingAsync(string trigger, Action<string> updateStatus = null)
        {
            if (!App.aTrialKitEnabled)
                return new TrialKitPushSummary();
            if (!await sPushGate.WaitAsync(0))
                return null;
            Interlocked.Increment(ref sPushOrDrainCount);
            try
            {
                EdcUploadJournal journal = OpenJournal();
                DateTime now = DateTime.UtcNow;
                bool eventTrigger = !TrialKitEnrollmentWait.IsJitteredTrigger(trigger);
                List<EdcUploadIntent> due = CurrentTrialKitIntents(journal)
                    .Where(i => (i.Status == EdcUploadStatus.Pending && i.Attempts < MaxAttempts) || TrialKitEnrollmentWait.WillLookUpEnrollment(i, now, MaxAttempts))
                    .Where(i => TrialKitEnrollmentWait.Decide(i, now, eventTrigger) != TrialKitEnrollmentWaitVerdict.Skip)
                    .ToList();
                if (due.Count == 0)
                    return new TrialKitPushSummary();

                StorageFolder outbox = await GetOutboxFolderAsync();
                List<TrialKitExportEntry> entries = new List<TrialKitExportEntry>();
                foreach (EdcUploadIntent intent in due)
                {
                    StorageFolder folder = null;
                    try
                    {
                        string dir = string.IsNullOrEmpty(intent.FilePath) ? null : Path.GetDirectoryName(intent.FilePath);
                        if (dir != null && Directory.Exists(dir))
                            folder = await StorageFolder.GetFolderFromPathAsync(dir);
                    }
                    catch (Exception)
                    {
                        folder = null;
                    }
                    entries.Add(new TrialKitExportEntry
                    {
                        EmrId = intent.ExternalSubjectId,
                        ImageId = intent.ImageId ?? Guid.Empty,
                        Folder = folder ?? outbox,
                        FileName = intent.FileName,
                        DeviceName = intent.CaptureDeviceName,
                        CaptureDateUtc = intent.CaptureDateUtc
                    });
                }

                string batchId = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                return await new TrialKitService().PushBatchAsync(batchId, entries, trigger, updateStatus);
            }
            finally
            {
                Interlocked.Decrement(ref sPushOrDrainCount);
                sPushGate.Release();
            }
        }

        /// <summary>
        /// The heartbeat's look at the photos waiting for enrollment, once signed in: a drain, on the wait's schedule
        /// as the launch drain's, when one of them is due its check.
        /// </summary>
        public static void NudgeEnrollmentWaitIfDue()
        {
            if (!App.aTrialKitEnabled || !StorageMgr.CheckIfAuthenticated())
                return;
            DateTime now = DateTime.UtcNow;
            if (CurrentTrialKitIntents(OpenJournal()).Any(i => TrialKitEnrollmentWait.Decide(i, now, false) == TrialKitEnrollmentWaitVerdict.CheckNow))
                _ = DrainPendingAsync("startup:heartbeat");
        }

        /// <summary>Pushes an export batch now (the Export page's "push to TrialKit").</summary>
        public async Task<TrialKitPushSummary> PushBatchAsync(List<TrialKitExportEntry> entries, Action<string> updateStatus)
        {
            await sPushGate.WaitAsync();
            Interlocked.Increment(ref sPushOrDrainCount);
            try
            {
                string batchId = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                return await PushBatchAsync(batchId, entries ?? new List<TrialKitExportEntry>(), "export", updateStatus);
            }
            finally
            {
                Interlocked.Decrement(ref sPushOrDrainCount);
                sPushGate.Release();
            }
        }

        /// <summary>The capture day the record of these intents is for, "MM-dd-yyyy" as TrialKit writes it.</summary>
        private static string RecordDateFor(IEnumerable<EdcUploadIntent> intents)
        {
            foreach (EdcUploadIntent intent in intents)
            {
                if (intent.CaptureDateUtc.HasValue)
                    return intent.CaptureDateUtc.Value.ToLocalTime().ToString("MM-dd-yyyy", CultureInfo.InvariantCulture);
                DateTime day;
                if (TrialKitSchedule.TryCaptureDayFromFileName(intent.FileName, out day))
                    return day.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture);
            }
            return DateTime.Now.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>The next free file slot of a record: past every sequence already used in it.</summary>
        private static int NextSequence(Dictionary<string, int> sequences, EdcUploadJournal journal, string transId)
        {
            int last;
            if (!sequences.TryGetValue(transId, out last))
            {
                last = 0;
                foreach (EdcUploadIntent intent in CurrentTrialKitIntents(journal))
                {
                    if (string.Equals(intent.VendorRecordKey, transId, StringComparison.OrdinalIgnoreCase)
                        && EdcUploadStatus.CountsAsUploaded(intent.Status) && intent.Sequence > last)
                        last = intent.Sequence;
                }
            }
            sequences[transId] = last + 1;
            return last + 1;
        }

        private static string PresentedUploadName(string fileName, int sequence)
        {
            string name = string.IsNullOrWhiteSpace(fileName) ? "photo.jpg" : fileName.Trim();
            return sequence <= 1 ? name : Path.GetFileNameWithoutExtension(name) + "_" + sequence.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(name);
        }

        /// <summary>
        /// A subject TrialKit does not list yet waits for enrollment (uncharged, checked again on the wait's schedule;
        /// once its window has passed it is marked failed, once); any other failure is charged as an attempt unless
        /// the photo is already waiting.
        /// </summary>
        private void RecordGroupFailure(EdcUploadJournal journal, IEnumerable<EdcUploadIntent> intents, TrialKitPushSummary summary, Exception ex)
        {
            TrialKitApiException apiException = ex as TrialKitApiException;
            bool enrollmentRefusal = apiException != null && apiException.Facts.SubjectNotFound;
            foreach (EdcUploadIntent intent in intents.ToList())
            {
                if (enrollmentRefusal)
                {
                    RecordEnrollmentWait(journal, intent, summary, apiException.Facts);
                    continue;
                }
                if (TrialKitEnrollmentWait.ShouldChargeAttempt(intent, false, false))
                    TrialKitEnrollmentWait.ChargeAttempt(intent, MaxAttempts);
                RecordUploadFailure(journal, intent, summary, ex);
            }
        }

        private static void RecordEnrollmentWait(EdcUploadJournal journal, EdcUploadIntent intent, TrialKitPushSummary summary, TrialKitCallFacts facts)
        {
            DateTime now = DateTime.UtcNow;
            intent.Status = EdcUploadStatus.Failed;
            TrialKitEnrollmentWait.RecordRefusal(intent, now);
            if (TrialKitEnrollmentWait.IsExpired(intent, now))
            {
                // The window has passed: parked for a person, no longer checked.
                intent.Attempts = MaxAttempts;
                intent.LastError = TrialKitEnrollmentWait.BuildLastError(TrialKitEnrollmentWait.DescribeExpired(intent), intent, now, facts.TriedSubjectIds);
                summary.Failed++;
                if (summary.FirstError == null)
                    summary.FirstError = TrialKitLastError.Message(intent.LastError);
            }
            else
            {
                intent.LastError = TrialKitEnrollmentWait.BuildLastError(intent, now, true, facts.TriedSubjectIds);
                summary.WaitingForEnrollment++;
            }
            journal.Append(intent);
        }

        /// <summary>
        /// Applies the enrollment wait's schedule the TrialKit settings hold (the standard one where they are empty);
        /// a stored value out of range leaves the schedule as it is and is returned as the reason.
        /// </summary>
        public static string ApplyEnrollmentWaitSettings()
        {
            string problem;
            TrialKitEnrollmentWaitSettings settings = TrialKitEnrollmentWaitSettings.Parse(App.aTrialKitWaitWindowDays,
                App.aTrialKitWaitFirstCheckMinutes, App.aTrialKitWaitFastWindowHours, App.aTrialKitWaitCheckSpacingMinutes, out problem);
            if (settings != null)
                TrialKitEnrollmentWait.Configure(settings);
            return problem;
        }

        /// <summary>
        /// A refused or failed send stays in the queue with its reason; after the last attempt it is
        /// marked failed (the operator can retry it from Sync activity or the web).
        /// </summary>
        private void RecordUploadFailure(EdcUploadJournal journal, EdcUploadIntent intent, TrialKitPushSummary summary, Exception ex)
        {
            TrialKitDiagnosis diagnosis = Diagnose(ex);
            intent.LastError = Truncate(Scrub(diagnosis.Message), 2000);
            intent.Status = intent.Attempts >= MaxAttempts ? EdcUploadStatus.Failed : EdcUploadStatus.Pending;
            intent.TransitionUtc = DateTime.UtcNow;
            journal.Append(intent);
            summary.Failed++;
            if (summary.Diagnosis == null)
                summary.Diagnosis = diagnosis;
            if (summary.FirstError == null)
                summary.FirstError = intent.LastError;
        }

        /// <summary>Reads each uploaded record back and marks its photos verified or uploaded-unverified.</summary>
        private async Task VerifyBatchAsync(EdcUploadJournal journal, List<TrialKitPendingProof> proofs, TrialKitPushSummary summary, string batchId, string trigger, Action<string> updateStatus)
        {
            foreach (TrialKitPendingProof proof in proofs)
            {
                EdcUploadIntent intent = proof.Intent;
                string readback = null;
                try
                {
                    updateStatus?.Invoke("TrialKit: confirming " + intent.FileName + "...");
                    readback = await ReadVerifiedRecordAsync(intent.VendorRecordKey);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("TrialKitSync verify read failed", ex, FailureProps(batchId, trigger, ex), null);
                }
                string evidence;
                bool verified = readback != null
                    && (TrialKitReadbackCheck.TryFindFileEvidence(readback, PresentedUploadName(intent.FileName, intent.Sequence), out evidence)
                        || TrialKitReadbackCheck.TryFindFileEvidence(readback, intent.FileName, out evidence));
                intent.Status = verified ? EdcUploadStatus.Verified : EdcUploadStatus.UploadedUnverified;
                intent.LastError = null;
                intent.TransitionUtc = DateTime.UtcNow;
                TrialKitEnrollmentWait.Clear(intent);
                journal.Append(intent);
                if (verified)
                    summary.Verified++;
                else
                    summary.Unverified++;
            }
        }

        private static Dictionary<string, string> FailureProps(string batchId, string trigger, Exception ex)
        {
            TrialKitDiagnosis diagnosis = Diagnose(ex);
            Dictionary<string, string> props = new Dictionary<string, string>
            {
                { "batchId", batchId ?? string.Empty },
                { "trigger", trigger ?? string.Empty },
                { "fixOwner", diagnosis.Owner.ToString() },
                { "coordinatorMessage", Truncate(diagnosis.Message, TelemetryPropertyCap) }
            };
            TrialKitApiException apiException = ex as TrialKitApiException;
            if (apiException != null && apiException.Facts != null)
            {
                props["phase"] = apiException.Facts.Phase ?? string.Empty;
                props["endpoint"] = apiException.Facts.Endpoint ?? string.Empty;
                if (apiException.Facts.HttpStatus.HasValue)
                    props["httpStatus"] = apiException.Facts.HttpStatus.Value.ToString(CultureInfo.InvariantCulture);
            }
            return props;
        }

        private void AddStageMeterProps(Dictionary<string, string> props)
        {
            props["resolveSubjectMs"] = mResolveSubjectMs.ToString(CultureInfo.InvariantCulture);
            props["ensureRecordMs"] = mEnsureRecordMs.ToString(CultureInfo.InvariantCulture);
            props["uploadMs"] = mUploadMs.ToString(CultureInfo.InvariantCulture);
            props["resaveMs"] = mResaveMs.ToString(CultureInfo.InvariantCulture);
            props["subjectMemoHits"] = mSubjectMemoHits.ToString(CultureInfo.InvariantCulture);
            props["recordMemoHits"] = mRecordMemoHits.ToString(CultureInfo.InvariantCulture);
        }

        private Task<TrialKitPendingProof> UploadOneAsync(EdcUploadJournal journal, EdcUploadIntent intent, StorageFile file, string transId, int sequence, TrialKitPushSummary summary, Action<string> updateStatus)
        {
            return UploadIntentAsync(intent, file, transId, sequence, journal, summary, updateStatus);
        }

        /// <summary>The result of one push or drain run.</summary>
        public sealed class TrialKitPushSummary
        {
            public string BatchId { get; set; }
            public int Uploaded { get; set; }
            public int Verified { get; set; }
            public int Unverified { get; set; }
            public int Failed { get; set; }
            public int WaitingForEnrollment { get; set; }
            public string FirstError { get; set; }
            public TrialKitDiagnosis Diagnosis { get; set; }

            /// <summary>The diagnosis to show, when anything failed.</summary>
            public TrialKitDiagnosis DisplayDiagnosis { get { return Failed > 0 ? Diagnosis : null; } }

            public override string ToString()
            {
                return TrialKitPushSummaryText.Describe(Verified, Unverified, Failed, WaitingForEnrollment,
                    Diagnosis == null ? null : Diagnosis.Message, FirstError);
            }
        }
    }

    internal sealed class TrialKitPendingProof
    {
        public EdcUploadIntent Intent { get; set; }
        public long UploadMs { get; set; }
        public bool IsNewUpload { get; set; }
    }

    internal sealed class TrialKitRecordDelivery
    {
        public string SubjectId { get; set; }
        public string FormId { get; set; }
        public string FieldId { get; set; }
        public string TransId { get; set; }
        public string FallbackRecordDate { get; set; }
    }

    /// <summary>One device rule: photos from this device go to this form and photo field.</summary>
    public sealed class TrialKitDeviceRoute
    {
        public string DeviceName { get; set; }
        public string FormId { get; set; }
        public string FieldId { get; set; }
    }

    /// <summary>
    /// The device rules setting: a JSON array of {"device","formid","fieldid"}; a device named in
    /// no rule uses the default form and field.
    /// </summary>
    public static class TrialKitDeviceRouting
    {
        public static List<TrialKitDeviceRoute> Parse(string text)
        {
            List<TrialKitDeviceRoute> routes = new List<TrialKitDeviceRoute>();
            if (string.IsNullOrWhiteSpace(text))
                return routes;
            try
            {
                Newtonsoft.Json.Linq.JArray array = Newtonsoft.Json.Linq.JArray.Parse(text);
                foreach (Newtonsoft.Json.Linq.JObject row in array.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    string device = ((string)row.GetValue("device", StringComparison.OrdinalIgnoreCase) ?? string.Empty).Trim();
                    string form = ((string)row.GetValue("formid", StringComparison.OrdinalIgnoreCase) ?? string.Empty).Trim();
                    string field = ((string)row.GetValue("fieldid", StringComparison.OrdinalIgnoreCase) ?? string.Empty).Trim();
                    if (device.Length > 0 && form.Length > 0 && field.Length > 0)
                        routes.Add(new TrialKitDeviceRoute { DeviceName = device, FormId = form, FieldId = field });
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            return routes;
        }

        public static TrialKitDeviceRoute Find(List<TrialKitDeviceRoute> routes, string deviceName)
        {
            if (routes == null || string.IsNullOrWhiteSpace(deviceName))
                return null;
            return routes.FirstOrDefault(r => string.Equals(r.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
