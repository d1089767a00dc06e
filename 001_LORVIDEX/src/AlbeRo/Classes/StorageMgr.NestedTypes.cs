/*
 * Holds the nested result, record and bookkeeping types that StorageMgr uses, plus static state
 * shared by every instance: gates, a memo of resolved trial patients, throttle timestamps,
 * per-session sets and async-local traces for trial resolution, auto-save, uploading resume and
 * unsaved patient retry. It also contains two UI refresh hops. Each hop waits off the UI thread,
 * then uses the main view's dispatcher to run a dispatch method that updates the select-patient
 * page. Each dispatch clears its queued flag, which lets the next request claim a new hop, so at
 * most one hop of each kind is outstanding at a time.
 */
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Tga;
using SixLabors.ImageSharp.Formats.Tiff;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.MobileServices;
using Windows.ApplicationModel.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.System;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Trial;
using LORVIDEX.Core.Updates;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using System.Diagnostics;


using Application = Windows.UI.Xaml.Application;
using BackgroundTransfer = Windows.Networking.BackgroundTransfer;
using Windows.Networking.BackgroundTransfer;
using System.Threading;
using LORVIDEX.Core.Queueing;
using Windows.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights.DataContracts;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Immutable outcome of resolving a trial subject, created only through the four factories.
        /// Success carries a patient. Offline sets Deferred. Review sets NeedsReview. Retry sets
        /// neither flag, so a caller recognises it only as not succeeded, not deferred and not
        /// needing review.
        /// </summary>
        public sealed class TrialSubjectResolutionResult
        {
            private TrialSubjectResolutionResult(
                Patient patient,
                bool deferred,
                bool needsReview,
                string message)
            {
                Patient = patient;
                Deferred = deferred;
                NeedsReview = needsReview;
                Message = message;
            }

            public Patient Patient { get; private set; }
            /// <summary>
            /// Derived rather than stored. Success(null) would report false here with both flags
            /// clear, which reads exactly like a Retry result.
            /// </summary>
            public bool Succeeded => Patient != null;
            public bool Deferred { get; private set; }
            public bool NeedsReview { get; private set; }
            public string Message { get; private set; }

            public static TrialSubjectResolutionResult Success(Patient patient)
            {
                return new TrialSubjectResolutionResult(patient, false, false, null);
            }

            public static TrialSubjectResolutionResult Offline(string message)
            {
                return new TrialSubjectResolutionResult(null, true, false, message);
            }

            public static TrialSubjectResolutionResult Review(string message)
            {
                return new TrialSubjectResolutionResult(null, false, true, message);
            }

            public static TrialSubjectResolutionResult Retry(string message)
            {
                return new TrialSubjectResolutionResult(null, false, false, message);
            }
        }

        /// <summary>
        /// The initial and maximum counts are both 1, so at most one holder passes at a time and a
        /// second Release beyond that throws.
        /// </summary>
        private static readonly SemaphoreSlim sTrialSubjectResolveGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Keys use case-insensitive ordinal comparison, so two identifiers that differ only in
        /// letter case share one memo entry.
        /// </summary>
        private static readonly Dictionary<string, ResolvedTrialPatientMemo> sResolvedTrialPatients =
            new Dictionary<string, ResolvedTrialPatientMemo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Two-minute age limit, measured against ResolvedTrialPatientMemo.ResolvedUtc.
        /// </summary>
        private static readonly TimeSpan ResolvedTrialPatientSearchTtl = TimeSpan.FromMinutes(2);

        private static readonly AutoSaveCreateGate<Patient> sAutoSaveCreateGate =
            new AutoSaveCreateGate<Patient>(null);
        private static readonly ErrorLogPostCoalescer sErrorLogPostCoalescer =
            new ErrorLogPostCoalescer();
        private static readonly object sErrorLogPostTimerSync = new object();

        public static bool difxml = false;

        private static int sSessionTimeoutHandling = 0;

        private static int sDataStoreRefreshRetrying = 0;

        /// <summary>
        /// Generated once when the type initialises, in hyphenated 36-character "D" form, and it
        /// stays the same for the rest of the process.
        /// </summary>
        private static readonly string sUnassignedAutoSaveSessionId =
            Guid.NewGuid().ToString("D");
        /// <summary>
        /// MinValue start means the first session timeout can never fall inside the 10-second
        /// suppression window below.
        /// </summary>
        private static DateTimeOffset sLastSessionTimeoutHandledAt = DateTimeOffset.MinValue;
        private static readonly TimeSpan SessionTimeoutSuppressionWindow =
            TimeSpan.FromSeconds(10);

        /// <summary>
        /// Runs on the UI thread because RunActivityRefreshHopAsync hands it to the dispatcher. The
        /// stamp it writes is what the next hop measures its remaining delay from.
        /// </summary>
        private void DispatchActivityRefresh()
        {
            using (App.EnterUiSection("StorageMgr.RefreshDisplayedActivity.Dispatch"))
            {
                // Stamp the hop time FIRST, then clear the scheduling claim. Every
                // scheduler reads the stamp before claiming, so a claim it wins is
                // always followed by a full interval of quiet: burst saves collapse
                // to one dispatch per 5 seconds instead of one UI query per image.
                System.Threading.Volatile.Write(
                    ref mActivityRefreshLastStartedTicks, DateTime.UtcNow.Ticks);
                System.Threading.Interlocked.Exchange(ref mActivityRefreshQueued, 0);
                // If the current frame is not showing SelectPatientPage, the method returns with
                // the stamp already written and the claim already cleared. A skipped refresh
                // therefore still counts as a hop start for throttling.
                var frame = Window.Current.Content as Frame;
                var selectPatientPage = frame?.Content as SelectPatientPage;
                if (selectPatientPage == null)
                {
                    return;
                }

                // The feed reload is followed by the unsaved-image count, so an activity refresh
                // also covers what an unsaved-count refresh would do.
                selectPatientPage.LoadActivityFeed();
                selectPatientPage.CountUnsavedImgs();
            }
        }

        /// <summary>
        /// Unlike the activity dispatch, this writes no timestamp, so its only spacing comes from
        /// the fixed delay in RunUnsavedCountRefreshHopAsync.
        /// </summary>
        private void DispatchUnsavedCountRefresh()
        {
            using (App.EnterUiSection("StorageMgr.RefreshDisplayedUnsavedCount.Dispatch"))
            {
                // The claim is released before the page is touched, so a request that arrives
                // while the count runs can schedule a fresh hop instead of being lost.
                System.Threading.Interlocked.Exchange(ref mUnsavedCountRefreshQueued, 0);
                var frame = Window.Current.Content as Frame;
                var selectPatientPage = frame?.Content as SelectPatientPage;
                selectPatientPage?.CountUnsavedImgs();
            }
        }

        /// <summary>
        /// Clears the pending offline status first and then awaits the retry, so the status change
        /// is complete before any retry work starts.
        /// </summary>
        private async Task ResumePendingTrialWorkAsync()
        {
            ClearPendingTrialOfflineStatusIfOwned();
            await RetryPendingTrialWorkAsync();
        }

        /// <summary>
        /// Waits out whatever is left of the 5-second minimum since the last dispatch stamp. For
        /// example, a dispatch 2 s ago gives remainingTicks of 3 s and a 3 s wait, while a dispatch
        /// 7 s ago gives a negative remainder and no wait.
        /// </summary>
        private async Task RunActivityRefreshHopAsync()
        {
            try
            {
                long elapsedTicks = DateTime.UtcNow.Ticks -
                    System.Threading.Volatile.Read(ref mActivityRefreshLastStartedTicks);
                long remainingTicks = ActivityRefreshMinInterval.Ticks - elapsedTicks;
                if (remainingTicks > 0)
                {
                    // ConfigureAwait(false) lets the delay resume on any thread, because the UI
                    // work is marshalled explicitly by the next call.
                    await Task.Delay(TimeSpan.FromTicks(remainingTicks)).ConfigureAwait(false);
                }

                // RunAsync queues DispatchActivityRefresh on the main view's thread at normal
                // priority, and the awaited action completes once the dispatcher has run it.
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, DispatchActivityRefresh);
            }
            catch (Exception exception)
            {
                // The dispatch never ran, so nothing else clears the claim. Without this reset the
                // flag would stay set and block every later activity refresh.
                System.Threading.Interlocked.Exchange(ref mActivityRefreshQueued, 0);
                App.LogTelemetry("Activity feed refresh hop failed", exception, null, null);
            }
        }

        /// <summary>
        /// Always waits the full 5 seconds and does no elapsed-time check, so every unsaved-count
        /// refresh lands at least 5 s after the request that claimed it.
        /// </summary>
        private async Task RunUnsavedCountRefreshHopAsync()
        {
            try
            {
                await Task.Delay(ActivityRefreshMinInterval).ConfigureAwait(false);

                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    CoreDispatcherPriority.Normal, DispatchUnsavedCountRefresh);
            }
            catch (Exception exception)
            {
                // Same recovery as the activity hop: the claim is released here because
                // DispatchUnsavedCountRefresh did not run.
                System.Threading.Interlocked.Exchange(ref mUnsavedCountRefreshQueued, 0);
                App.LogTelemetry("Unsaved count refresh hop failed", exception, null, null);
            }
        }

        private static StorageMgr sStorageMgr = null;

        /// <summary>
        /// Starting and ceiling values for a modality-create retry delay, 30 seconds and 2 minutes,
        /// tracked per entry in ModalityCreateRetry.
        /// </summary>
        private static readonly TimeSpan ModalityCreateFirstRetryDelay =
            TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ModalityCreateMaxRetryDelay =
            TimeSpan.FromMinutes(2);

        /// <summary>
        /// The 15-second gate wait is longer than the 10-second request deadline below.
        /// </summary>
        private static readonly TimeSpan ModalityGateTimeout =
            TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ModalityRequestDeadline = TimeSpan.FromSeconds(10);

        private static readonly TimeSpan ModalityFallbackReportInterval =
            TimeSpan.FromMinutes(10);

        private static readonly TimeSpan DeviceTypesRetryDelay =
            TimeSpan.FromMinutes(1);

        /// <summary>
        /// The outer map is concurrent, but each inner per-Guid Dictionary is not, so concurrent
        /// writes to one inner map need their own coordination.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, Dictionary<string, double>> sAutoSaveStageTimings =
            new ConcurrentDictionary<Guid, Dictionary<string, double>>();
        /// <summary>
        /// Ordinal comparison, so keys are case-sensitive here, unlike the trial patient memo.
        /// </summary>
        private static readonly HashSet<string> sPatientFieldShortenedReported =
            new HashSet<string>(StringComparer.Ordinal);

        private static readonly TimeSpan EvidenceLookupBudget = TimeSpan.FromSeconds(20);

        private static readonly TimeSpan ActivityRefreshMinInterval = TimeSpan.FromSeconds(5);

        private static readonly object sSentToWebBacklogSweepLock = new object();
        private static readonly object sLiveSavedTodayLock = new object();
        /// <summary>
        /// Pairs with sLiveSavedTodayDay and sLiveSavedTodayLock. The day starts at MinValue, so
        /// the first comparison with any real date always sees a different day.
        /// </summary>
        private static readonly HashSet<Guid> sLiveSavedToday = new HashSet<Guid>();
        private static DateTime sLiveSavedTodayDay = DateTime.MinValue;

        private static readonly UploadInFlightRegistry sUploadsInFlightRegistry =
            new UploadInFlightRegistry();
        private static readonly UploadProgressAdvanceTracker sUploadProgressAdvance =
            new UploadProgressAdvanceTracker();
        /// <summary>
        /// The limiter is constructed with a value of 20.
        /// </summary>
        private static readonly LocalQueueQuarantineTelemetryLimiter sQuarantineTelemetry =
            new LocalQueueQuarantineTelemetryLimiter(20);

        /// <summary>
        /// These are plain HashSets rather than concurrent collections, so each access needs
        /// outside synchronisation to be thread-safe.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Guid>
            sDrainPhaseOneAttempted =
            new System.Collections.Generic.HashSet<Guid>();
        private static readonly System.Collections.Generic.HashSet<Guid> sUploadingResumeAttempted =
            new System.Collections.Generic.HashSet<Guid>();
        private static readonly System.Collections.Generic.HashSet<Guid>
            sUploadingResumeTwinReported =
            new System.Collections.Generic.HashSet<Guid>();
        private static readonly UploadingResumePolicy.QuietClock sUploadingResumeQuietClock =
            new UploadingResumePolicy.QuietClock();
        private static readonly UploadingResumePolicy.TransferProgressClock
            sUploadingTransferProgress = new UploadingResumePolicy.TransferProgressClock();

        private static readonly UploadingResumePolicy.OncePerSession
            sUploadingResumeBusyLogged = new UploadingResumePolicy.OncePerSession();
        private static readonly UploadingResumePolicy.OncePerSession
            sUploadingResumeCostedLogged = new UploadingResumePolicy.OncePerSession();

        private static readonly UploadingResumePolicy.DecisionLog sUploadingResumeDecisions =
            new UploadingResumePolicy.DecisionLog();
        private static readonly UploadingResumePolicy.DecisionLog sUploadingResumeHeldNotes =
            new UploadingResumePolicy.DecisionLog();
        /// <summary>
        /// Not readonly, so the whole set can be replaced rather than mutated in place.
        /// </summary>
        private static HashSet<Guid> sUploadingResumeInFlightLastTick =
            new HashSet<Guid>();

        /// <summary>
        /// Each async flow sees its own value. A scope set by a caller flows into the calls it
        /// awaits, but a value a callee assigns does not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<UploadingResumeAttemptScope>
            sUploadingResumeAttemptScope =
                new AsyncLocal<UploadingResumeAttemptScope>();

        #region Unsaved patient retry on resume

        /// <summary>
        /// All three attempt timestamps start at MinValue, so the first attempt of each kind is
        /// never held back by a recent-attempt check.
        /// </summary>
        private static DateTimeOffset sLastUnsavedDrainAttemptUtc = DateTimeOffset.MinValue;

        private static DateTimeOffset sLastUploadingResumeAttemptUtc = DateTimeOffset.MinValue;

        private static DateTimeOffset sLastUnsavedPatientRetryAttemptUtc = DateTimeOffset.MinValue;

        private static readonly UnsavedPatientRetryPolicy.SessionBook sUnsavedPatientRetryBook =
            new UnsavedPatientRetryPolicy.SessionBook();

        private static readonly Dictionary<Guid, long> sUnsavedEvidenceRecords =
            new Dictionary<Guid, long>();
        private static readonly object sEvidenceWaitersLock = new object();
        /// <summary>
        /// Guarded by sEvidenceWaitersLock, because Dictionary is not safe for concurrent use.
        /// </summary>
        private static readonly Dictionary<Guid, EvidenceWaiter> sEvidenceWaiters =
            new Dictionary<Guid, EvidenceWaiter>();
        private static readonly HashSet<Guid> sEvidenceNudged = new HashSet<Guid>();
        private static DateTimeOffset sEvidenceNudgeBlockedReportedUtc = DateTimeOffset.MinValue;
        private static DateTimeOffset sUnsavedPatientRetryCappedReportedUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Used as a concurrent set; the byte value carries no meaning.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, byte> sPersonChoiceNotWritten =
            new ConcurrentDictionary<Guid, byte>();

        /// <summary>
        /// Guid.Empty stands for "no record", and sUnsavedPatientRetryRecordLock pairs with this
        /// field.
        /// </summary>
        private static Guid sUnsavedPatientRetryRecordId = Guid.Empty;
        private static readonly object sUnsavedPatientRetryRecordLock = new object();

        private static readonly AsyncLocal<UnsavedPatientRetryTrace> sUnsavedPatientRetryTrace =
            new AsyncLocal<UnsavedPatientRetryTrace>();

        #endregion

        #region Uploading resume on recovery

        private static readonly object sUploadingDriveLock = new object();

        private static Guid sUploadingResumeRecordId = Guid.Empty;

        /// <summary>
        /// Another concurrent set keyed by Guid; the byte value is ignored.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, byte> sUpsertRefusedForUnsavedRetry =
            new ConcurrentDictionary<Guid, byte>();

        #endregion

        /// <summary>
        /// A cached patient together with the UTC time it was resolved. The entry is usable only
        /// while it is younger than ResolvedTrialPatientSearchTtl.
        /// </summary>
        private sealed class ResolvedTrialPatientMemo
        {
            public Patient Patient;
            public DateTime ResolvedUtc;
        }

        private sealed class PendingTrialRegistryCandidate
        {
            public PendingTrialRegistryCandidateState State { get; set; }
            public PendingTrialWorkRegistry Registry { get; set; }
            public string ReasonCode { get; set; }
        }

        /// <summary>
        /// Releases a semaphore the caller has already acquired; the constructor does not wait on
        /// the gate. Exchanging the field to null means only the first Dispose releases, even when
        /// two threads dispose at once, so the count cannot be over-released.
        /// </summary>
        private sealed class LocalQueueMutationLease : IDisposable
        {
            private SemaphoreSlim gate;

            public LocalQueueMutationLease(SemaphoreSlim gate)
            {
                this.gate = gate;
            }

            public void Dispose()
            {
                var heldGate = Interlocked.Exchange(ref gate, null);
                heldGate?.Release();
            }
        }

        internal sealed class PatientCacheChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Carries the changed patient's id and the patient object that should replace cached
            /// copies.
            /// </summary>
            public PatientCacheChangedEventArgs(Guid patientId, Patient authoritativePatient)
            {
                PatientId = patientId;
                AuthoritativePatient = authoritativePatient;
            }

            public Guid PatientId { get; private set; }
            public Patient AuthoritativePatient { get; private set; }
        }

        /// <summary>
        /// Immutable modality lookup result. Failed produces a null modality with UseDevice false,
        /// while keeping the outcome text and location id for reporting.
        /// </summary>
        internal sealed class ModalityResolution
        {
            internal ModalityResolution(Modality modality, bool useDevice, string outcome, string locationId)
            {
                Modality = modality;
                UseDevice = useDevice;
                Outcome = outcome;
                LocationId = locationId;
            }

            internal Modality Modality { get; }
            internal bool UseDevice { get; }
            internal string Outcome { get; }
            internal string LocationId { get; }

            internal static ModalityResolution Failed(string outcome, string locationId)
            {
                return new ModalityResolution(null, false, outcome, locationId);
            }
        }

        /// <summary>
        /// Mutable per-item retry state: the earliest UTC time of the next attempt and the delay in
        /// force, bounded by the 30-second and 2-minute constants.
        /// </summary>
        private sealed class ModalityCreateRetry
        {
            internal DateTime RetryAfterUtc;
            internal TimeSpan Delay;
        }

        /// <summary>
        /// The time of the last fallback report and how many fallbacks have accumulated since, to
        /// be reported against the 10-minute interval.
        /// </summary>
        private sealed class ModalityFallbackReport
        {
            internal DateTime LastReportedUtc;
            internal int Unreported;
        }

        /// <summary>
        /// Row shape for JSON deserialisation with lower-camel property names. Id is nullable, so a
        /// missing id deserialises to null rather than Guid.Empty.
        /// </summary>
        private sealed class DeviceTypeRow
        {
            [JsonProperty(PropertyName = "id")]
            public Guid? Id { get; set; }

            [JsonProperty(PropertyName = "name")]
            public string Name { get; set; }

            [JsonProperty(PropertyName = "modalityTypeName")]
            public string ModalityTypeName { get; set; }
        }

        /// <summary>
        /// Immutable auto-save outcome built only by the factories. Success succeeds. Failure is
        /// final (neither succeeded nor pending). Pending, NotSent and Waiting all keep the item
        /// pending, with NotSent adding Withheld and Waiting adding WaitingForEvidence. No factory
        /// sets both Withheld and WaitingForEvidence.
        /// </summary>
        public sealed class AutoSaveAttemptResult
        {
            private AutoSaveAttemptResult(
                bool succeeded,
                bool keepPending,
                string statusMessage,
                string diagnosticDetail,
                bool withheld = false)
            {
                Succeeded = succeeded;
                KeepPending = keepPending;
                StatusMessage = statusMessage;
                DiagnosticDetail = diagnosticDetail;
                Withheld = withheld;
            }

            public bool Succeeded { get; private set; }
            public bool KeepPending { get; private set; }
            public bool Withheld { get; private set; }
            public bool WaitingForEvidence { get; private set; }
            public string StatusMessage { get; private set; }
            public string DiagnosticDetail { get; private set; }

            public static AutoSaveAttemptResult Success()
            {
                return new AutoSaveAttemptResult(true, false, null, null);
            }

            public static AutoSaveAttemptResult Failure(string statusMessage, string diagnosticDetail)
            {
                return new AutoSaveAttemptResult(false, false, statusMessage, diagnosticDetail);
            }

            public static AutoSaveAttemptResult Pending(string statusMessage, string diagnosticDetail)
            {
                return new AutoSaveAttemptResult(false, true, statusMessage, diagnosticDetail);
            }

            public static AutoSaveAttemptResult NotSent(string statusMessage, string diagnosticDetail)
            {
                return new AutoSaveAttemptResult(false, true, statusMessage, diagnosticDetail, true);
            }

            public static AutoSaveAttemptResult Waiting(string statusMessage, string diagnosticDetail)
            {
                // The object initializer can set the private setter because it runs inside the
                // class itself.
                return new AutoSaveAttemptResult(false, true, statusMessage, diagnosticDetail)
                {
                    WaitingForEvidence = true
                };
            }
        }

        private sealed class UploadingDriveTrace
        {
            public Exception InsertError { get; set; }
        }

        private sealed class PatientMergeInsertRecoveryOutcome
        {
            public bool InsertSucceeded { get; set; }
            public StorageFile SerializedFile { get; set; }
        }

        /// <summary>
        /// Result of checking a serialized local queue entry. Found, Allowed, the unsaved and
        /// uploading flags, and the tenant and location it belongs to.
        /// </summary>
        private sealed class SerializedLocalQueueAuthorization
        {
            public bool Found { get; set; }
            public bool Allowed { get; set; }
            public bool HasUnsaved { get; set; }
            public bool HasUploading { get; set; }
            public int TenantId { get; set; }
            public Guid LocationId { get; set; }
        }

        /// <summary>
        /// Per-file facts gathered while counting the local queue: size and modified ticks, whether
        /// the file could be read, and the identity and capture fields read from it.
        /// </summary>
        private sealed class LocalQueueCountRecord
        {
            public ulong Size { get; set; }
            public long ModifiedTicks { get; set; }
            public bool Unreadable { get; set; }
            public Guid ImgId { get; set; }
            public int TenantId { get; set; }
            public Guid LocationId { get; set; }
            public long CaptureDate { get; set; }
            public bool ParkedAlreadyInCloud { get; set; }
        }

        private sealed class LocalQueueCountTotals
        {
            public readonly bool Authenticated;
            public readonly int TenantId;
            public readonly Guid LocationId;
            public readonly DateTime LocalDate;
            public int CapturedToday;
            public int LegacyUnstamped;
            public int ParkedAlreadyInCloud;

            /// <summary>
            /// Takes an authentication snapshot once. TenantId is 0 when there is no user or the
            /// tenant is null. A LocationId that fails to parse is left as Guid.Empty. LocalDate is
            /// fixed at construction, so a count that runs past midnight still uses the day it
            /// started.
            /// </summary>
            public LocalQueueCountTotals()
            {
                Authenticated = App.aAuth0User != null;
                TenantId = Authenticated ? App.aTenantId.GetValueOrDefault() : 0;
                Guid locationId;
                Guid.TryParse(App.aLocationId, out locationId);
                LocationId = locationId;
                LocalDate = DateTime.Today;
            }
        }

        /// <summary>
        /// Both fields are volatile, so a flag change from another thread is seen without locking.
        /// Active starts true.
        /// </summary>
        private sealed class UploadingResumeAttemptScope
        {
            public volatile bool SessionTimeout;
            public volatile bool Active = true;
        }

        /// <summary>
        /// Name, exam time in milliseconds and device id recorded for a patient that is waiting on
        /// evidence.
        /// </summary>
        private sealed class EvidenceWaiter
        {
            internal string First;
            internal string Last;
            internal long ExamMillis;
            internal Guid DeviceId;
        }

        /// <summary>
        /// Collects the first error of each stage and any unauthorized signal during one retry.
        /// SessionDead and Active are volatile, and Active starts true.
        /// </summary>
        private sealed class UnsavedPatientRetryTrace
        {
            public volatile bool SessionDead;
            public Exception LookupError { get; set; }
            public Exception CreateError { get; set; }
            public Exception PersistError { get; set; }
            public Exception InsertError { get; set; }
            public string Unauthorized { get; set; }
            public volatile bool Active = true;
        }

        private sealed class UnsavedPatientRetryOutcome
        {
            public bool Saved { get; set; }
            public bool WaitingForEvidence { get; set; }
            public string AuthSignal { get; set; }
            public bool SessionLevelAuth { get; set; }
        }

        private sealed class UploadingResumeAttempt
        {
            public bool Attempted { get; set; }
            public string SkipReason { get; set; }
            public UploadingResumePolicy.Outcome Outcome { get; set; }
            public bool CalledApi { get; set; }
            public string AuthStopSignal { get; set; }
        }

        private sealed class UploadingTransferView
        {
            public UploadingResumePolicy.BusyVerdict Verdict { get; set; }
            public bool OwnedByThisProcess { get; set; }
            public string Statuses { get; set; }
            public ulong BytesSent { get; set; }
            public ulong TotalBytes { get; set; }
            public int Operations { get; set; }
            /// <summary>
            /// Read-only reference, initialised to an empty list, so callers add to it but cannot
            /// replace it.
            /// </summary>
            public List<UploadOperation> StalledOperations { get; } = new List<UploadOperation>();
            /// <summary>
            /// Starts at MaxValue, the latest representable time, so any real stall time compares
            /// as earlier.
            /// </summary>
            public DateTimeOffset StalledSinceUtc { get; set; } = DateTimeOffset.MaxValue;
        }
    }
}
