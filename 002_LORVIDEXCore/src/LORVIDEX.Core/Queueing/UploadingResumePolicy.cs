using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// The decisions behind the Uploading folder's automatic quiet-period resume: is a record
    /// old enough to retry, did every part of its file upload finish, where should it go after
    /// the API call. Everything here is a pure function over plain state, so the rules that keep
    /// an image in its folder or move it to Unsaved Images are exercised without the network
    /// or the filesystem.
    /// </summary>
    public static class UploadingResumePolicy
    {
        /// <summary>
        /// How long a file must have sat untouched before it counts as an interrupted upload
        /// rather than one still being written.
        /// </summary>
        public static readonly TimeSpan MinimumQuietAge = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Past this age a record is no longer resumed automatically.
        /// </summary>
        public static readonly TimeSpan MaximumAutomaticAge = TimeSpan.FromHours(48);

        /// <summary>
        /// Most resume attempts made in one tick.
        /// </summary>
        public const int MaxAttemptsPerTick = 2;

        /// <summary>
        /// Most API-attempting resumes one process makes; see <see cref="SessionCapReached"/>.
        /// </summary>
        public const int MaxApiAttemptsPerSession = 50;

        /// <summary>
        /// Shown on an Unsaved Images tile when its file still exists but the upload could not
        /// be finished automatically; assigning a patient and saving re-uploads the file.
        /// </summary>
        public const string InterruptedUnsavedReason =
            "Its upload was interrupted and could not be finished automatically. " +
            "Choose the patient and press Save to send it again.";

        /// <summary>
        /// Shown instead when the file is gone too: a record without its file cannot be sent
        /// again from this computer.
        /// </summary>
        public const string FilesMissingUnsavedReason =
            "The image file is no longer on this computer, so it can't be sent from here. " +
            "Delete this tile. If the image is not on the patient's chart in the web app, " +
            "resend it from the device.";

        /// <summary>
        /// Shown on an Unsaved Images tile whose upload has waited too long for an automatic
        /// resend while its file is still on disk.
        /// </summary>
        public const string AgedUnsavedReason =
            "This image's upload did not finish and it has waited on this computer for more " +
            "than two days. Check the patient's chart in the web app; if the image is missing, " +
            "choose the patient and press Save.";

        /// <summary>
        /// Shown when a record is already in the web app's Unassigned list and has to be
        /// assigned to a patient there.
        /// </summary>
        public const string CloudUnassignedUnsavedReason =
            "This image is already in the web app's Unassigned list. " +
            "Assign it to a patient there.";

        /// <summary>
        /// A repeat of the same decision for a record is logged at most once per this interval
        /// (see <see cref="DecisionLog"/>).
        /// </summary>
        public static readonly TimeSpan DecisionRepeatInterval = TimeSpan.FromMinutes(30);

        /// <summary>
        /// How long a transfer listing counts as fresh.
        /// </summary>
        public static readonly TimeSpan TransferListingFreshFor = TimeSpan.FromSeconds(30);

        /// <summary>What the queue's recorded operations say about a record's file upload.</summary>
        public sealed class UploadOperationSnapshot
        {
            public UploadOperationSnapshot(string sourceFileName, TransferState state)
            {
                SourceFileName = sourceFileName;
                State = state;
            }

            public string SourceFileName { get; }
            public TransferState State { get; }
        }

        /// <summary>
        /// Reduces a queued transfer's recorded status to whether the upload still holds
        /// resources: <c>Busy</c> for a transfer that is running or paused, <c>Succeeded</c>
        /// for a completed transfer with an HTTP 2xx status, and <c>Failed</c> for everything else.
        /// </summary>
        public static TransferState ClassifyTransfer(TransferStatus status, uint? httpStatusCode)
        {
            switch (status)
            {
            case TransferStatus.Running:
            case TransferStatus.Paused:
                return TransferState.Busy;

            case TransferStatus.Completed:
                if (!httpStatusCode.HasValue || httpStatusCode.Value < 200 || httpStatusCode.Value > 299)
                {
                    return TransferState.Failed;
                }

                return TransferState.Succeeded;

            default:
                return TransferState.Failed;
            }
        }

        /// <summary>
        /// The source file names a record needs queued transfers for from one upload: the
        /// original file always, plus the thumbnail and, for converted types, the converted
        /// file when local thumbnails are allowed. Each URL may be a local path or a server
        /// path; its final path segment is the file's name.
        /// </summary>
        public static IReadOnlyList<string> ExpectedSourceFileNames(
            bool createLocalThumbnails,
            string fileType,
            string hdUrl,
            string thumbnailUrl,
            string convertedUrl)
        {
            List<string> expected = new List<string> { FileNameOf(hdUrl) };
            if (createLocalThumbnails)
            {
                expected.Add(FileNameOf(thumbnailUrl));
                if (RequiresConvertedUpload(fileType))
                {
                    expected.Add(FileNameOf(convertedUrl));
                }
            }

            return expected;
        }

        /// <summary>PDFs, TIFs and DICOMs are uploaded together with a converted file.</summary>
        public static bool RequiresConvertedUpload(string fileType)
        {
            return string.Equals(fileType, "PDF", StringComparison.Ordinal)
                || string.Equals(fileType, "TIF", StringComparison.Ordinal)
                || string.Equals(fileType, "DCM", StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether every expected source file has a succeeded operation, some operation is
        /// still busy, or the record's operations are incomplete.
        /// </summary>
        public static BlobState ClassifyBlobs(
            IReadOnlyCollection<string> expectedSourceFileNames,
            IReadOnlyCollection<UploadOperationSnapshot> operations)
        {
            if (operations == null || operations.Count == 0)
            {
                return BlobState.NoOperations;
            }

            bool anyBusy = false;
            bool allSucceeded = true;
            foreach (UploadOperationSnapshot operation in operations)
            {
                if (operation == null || operation.State == TransferState.Busy)
                {
                    allSucceeded = false;
                }

                if (operation != null && operation.State == TransferState.Busy)
                {
                    anyBusy = true;
                }
            }

            if (allSucceeded && CoversExpected(expectedSourceFileNames, operations))
            {
                return BlobState.AllExpectedCompleted;
            }

            return anyBusy ? BlobState.InProgress : BlobState.Incomplete;
        }

        /// <summary>True when the record has waited on disk for longer than
        /// <see cref="MaximumAutomaticAge"/>; an unknown creation time never counts.</summary>
        public static bool IsTooOldForAutomaticSend(DateTimeOffset createdUtc, DateTimeOffset nowUtc)
        {
            if (createdUtc == default(DateTimeOffset))
            {
                return false;
            }

            return (nowUtc - createdUtc) > MaximumAutomaticAge;
        }

        /// <summary>
        /// True when the record is already in the web app's Unassigned list and a patient has
        /// been assigned to it locally.
        /// </summary>
        public static bool IsCloudUnassignedWithPatient(bool cloudRecordCreated, bool patientAssigned)
        {
            return cloudRecordCreated && patientAssigned;
        }

        /// <summary>
        /// True for the routes that call the image API: insert-only and reupload.
        /// </summary>
        public static bool RouteCallsApi(Route route)
        {
            return route == Route.InsertOnly || route == Route.Reupload;
        }

        /// <summary>
        /// Turns a record's busy transfers into a verdict: owned by this process, not busy,
        /// still progressing, or stalled when every busy transfer has stopped progressing.
        /// </summary>
        public static BusyVerdict ClassifyBusy(bool ownedByThisProcess, int busyTransfers, int stalledBusyTransfers)
        {
            if (ownedByThisProcess)
            {
                return BusyVerdict.OwnedByThisProcess;
            }

            if (busyTransfers <= 0)
            {
                return BusyVerdict.NotBusy;
            }

            // Any busy transfer that is not stalled counts as progress.
            return stalledBusyTransfers < busyTransfers
                ? BusyVerdict.PersistedProgressing
                : BusyVerdict.PersistedStalled;
        }

        /// <summary>True when the network connection is roaming, over or near its data limit, or restricts background data.</summary>
        public static bool IsCostedNetwork(bool roaming, bool overDataLimit, bool approachingDataLimit, bool backgroundDataUsageRestricted)
        {
            return roaming || overDataLimit || approachingDataLimit || backgroundDataUsageRestricted;
        }

        /// <summary>A reupload waits while the network is costed.</summary>
        public static bool ShouldDeferOnCostedNetwork(Route route, bool costedNetwork)
        {
            return costedNetwork && route == Route.Reupload;
        }

        /// <summary>
        /// What holds back an API-calling route: today's work in flight first, then a live
        /// upload that blocks while no ingest is running.
        /// </summary>
        public static ApiHold ApiRouteHold(bool todayWorkInFlight, bool ingestRunning, bool uploadInFlightBlocking)
        {
            if (todayWorkInFlight)
            {
                return ApiHold.TodayWork;
            }

            if (!ingestRunning && uploadInFlightBlocking)
            {
                return ApiHold.LiveUpload;
            }

            return ApiHold.None;
        }

        public static string ApiHoldName(ApiHold hold)
        {
            switch (hold)
            {
            case ApiHold.TodayWork:
                return "todayWork";

            case ApiHold.LiveUpload:
                return "liveUpload";

            default:
                return "none";
            }
        }

        public static string DecisionName(Decision decision)
        {
            switch (decision)
            {
            case Decision.Attempt:
                return "attempt";

            case Decision.SkipBusy:
                return "busy";

            case Decision.SkipAlreadyAttempted:
                return "alreadyAttempted";

            case Decision.SkipDuplicateCopies:
                return "duplicateCopies";

            default:
                return "young";
            }
        }

        /// <summary>True for the verdicts that leave the record alone: owned or still progressing.</summary>
        public static bool IsBusy(BusyVerdict verdict)
        {
            return verdict == BusyVerdict.OwnedByThisProcess || verdict == BusyVerdict.PersistedProgressing;
        }

        /// <summary>
        /// A busy transfer with no progress for this long is treated as stalled.
        /// </summary>
        public static readonly TimeSpan PersistedTransferStallLimit = TimeSpan.FromMinutes(10);

        /// <summary>
        /// True when a busy operation has shown no progress for at least the stall limit.
        /// </summary>
        public static bool IsPersistedTransferStalled(DateTimeOffset lastProgressUtc, DateTimeOffset nowUtc)
        {
            return nowUtc - lastProgressUtc >= PersistedTransferStallLimit;
        }

        /// <summary>
        /// For a stalled verdict, the earlier of the clock's quiet start and the stall start;
        /// otherwise the clock's quiet start.
        /// </summary>
        public static DateTimeOffset EffectiveQuietSince(
            BusyVerdict verdict,
            DateTimeOffset clockQuietSinceUtc,
            DateTimeOffset stalledSinceUtc)
        {
            return verdict == BusyVerdict.PersistedStalled && stalledSinceUtc < clockQuietSinceUtc
                ? stalledSinceUtc
                : clockQuietSinceUtc;
        }

        /// <summary>True once the process has issued its lifetime cap of API-attempting resumes.</summary>
        public static bool SessionCapReached(int apiAttemptsThisSession)
        {
            return apiAttemptsThisSession >= MaxApiAttemptsPerSession;
        }

        /// <summary>
        /// Which authentication stop signal the tick observed on its own error, or <c>null</c>
        /// when it saw none. Priority: an HTTP 401, then a session refresh signal, then an
        /// expired session, then a 401 from the patient reference recovery, then a handled
        /// session timeout.
        /// </summary>
        public static string AuthStopSignal(
            int? errorHttpStatus,
            bool errorIsSessionRefreshSignal,
            bool errorIsSessionExpired,
            bool patientReferenceRecoveryStarted,
            bool sessionTimeoutHandled)
        {
            if (errorHttpStatus == 401)
            {
                return "http401";
            }

            if (errorIsSessionRefreshSignal)
            {
                return "sessionRefreshSignal";
            }

            if (errorIsSessionExpired)
            {
                return "sessionExpired";
            }

            if (patientReferenceRecoveryStarted)
            {
                return "patientReference401";
            }

            if (sessionTimeoutHandled)
            {
                return "sessionTimeout";
            }

            return null;
        }

        /// <summary>
        /// Whether a record may have its upload retried or its API call issued now. The quiet
        /// conditions guard against a file still being written.
        /// </summary>
        public static Decision Decide(
            bool busy,
            bool alreadyAttempted,
            bool hasUnsavedCopy,
            DateTimeOffset lastWriteUtc,
            DateTimeOffset quietSinceUtc,
            DateTimeOffset nowUtc)
        {
            if (busy)
            {
                return Decision.SkipBusy;
            }

            if (alreadyAttempted)
            {
                return Decision.SkipAlreadyAttempted;
            }

            if (hasUnsavedCopy)
            {
                return Decision.SkipDuplicateCopies;
            }

            if (nowUtc - lastWriteUtc < MinimumQuietAge || nowUtc - quietSinceUtc < MinimumQuietAge)
            {
                return Decision.SkipYoung;
            }

            return Decision.Attempt;
        }

        public static RecordLocation Locate(bool inUploading, bool inUnsaved)
        {
            if (inUploading && inUnsaved)
            {
                return RecordLocation.Both;
            }

            if (inUploading)
            {
                return RecordLocation.Uploading;
            }

            return inUnsaved ? RecordLocation.Unsaved : RecordLocation.Gone;
        }

        /// <summary>
        /// True when an attempt left the record in the Uploading folder and it is no longer busy.
        /// </summary>
        public static bool ShouldMoveToUnsavedAfterAttempt(RecordLocation after, bool busy)
        {
            return after == RecordLocation.Uploading && !busy;
        }

        /// <summary>
        /// What one attempt did to the record, read off where it ended up.
        /// </summary>
        public enum Outcome
        {
            Inserted,
            Reuploaded,
            MovedToUnsaved,
            LeftInUploading,

            /// <summary>The record's files are missing.</summary>
            FilesMissing,

            /// <summary>The record needs review.</summary>
            Review,
        }

        public static Outcome ClassifyOutcome(Route route, RecordLocation after)
        {
            if (route == Route.FilesMissing)
            {
                return Outcome.FilesMissing;
            }

            if (route == Route.Review)
            {
                return Outcome.Review;
            }

            if (!RouteCallsApi(route))
            {
                return after == RecordLocation.Unsaved ? Outcome.MovedToUnsaved : Outcome.LeftInUploading;
            }

            switch (after)
            {
            case RecordLocation.Gone:
                return route == Route.InsertOnly ? Outcome.Inserted : Outcome.Reuploaded;

            case RecordLocation.Unsaved:
                return Outcome.MovedToUnsaved;

            default:
                return Outcome.LeftInUploading;
            }
        }

        public static string OutcomeName(Outcome outcome)
        {
            switch (outcome)
            {
            case Outcome.Inserted:
                return "inserted";

            case Outcome.Reuploaded:
                return "reuploaded";

            case Outcome.MovedToUnsaved:
                return "movedToUnsaved";

            case Outcome.FilesMissing:
                return "filesMissing";

            case Outcome.Review:
                return "review";

            default:
                return "leftInUploading";
            }
        }

        /// <summary>
        /// Diagnostic name for a route.
        /// </summary>
        public static string RouteName(Route route)
        {
            switch (route)
            {
            case Route.InsertOnly:
                return "insertOnly";

            case Route.FilesMissing:
                return "filesMissing";

            case Route.Review:
                return "review";

            case Route.Aged:
                return "aged";

            case Route.CloudUnassigned:
                return "cloudUnassigned";

            default:
                return "reupload";
            }
        }

        /// <summary>
        /// True when the original file is gone and no transfer is in progress, unless every
        /// expected file completed for a record that has a patient.
        /// </summary>
        public static bool IsFilesMissing(BlobState blobs, bool patientAssigned, bool hdFilePresent)
        {
            if (hdFilePresent || blobs == BlobState.InProgress)
            {
                return false;
            }

            return !(blobs == BlobState.AllExpectedCompleted && patientAssigned);
        }

        /// <summary>
        /// The reason shown on a record's Unsaved Images tile: none for <see cref="Route.Review"/>,
        /// the Unassigned-list text for <see cref="Route.CloudUnassigned"/>, the missing-files
        /// text when the route says so or the original file is gone, the aged text for
        /// <see cref="Route.Aged"/>, and the interrupted text otherwise.
        /// </summary>
        public static string UnsavedTileReason(Route route, bool hdFilePresent)
        {
            if (route == Route.Review)
            {
                return null;
            }

            if (route == Route.CloudUnassigned)
            {
                return CloudUnassignedUnsavedReason;
            }

            if (route == Route.FilesMissing || !hdFilePresent)
            {
                return FilesMissingUnsavedReason;
            }

            if (route == Route.Aged)
            {
                return AgedUnsavedReason;
            }

            return InterruptedUnsavedReason;
        }

        /// <summary>
        /// Whether the Unsaved Images tile should be given <paramref name="reason"/>: a non-empty
        /// reason, a record with no existing reason that does not need patient review, and, for a
        /// record already created in the web app, only the Unassigned-list reason.
        /// </summary>
        public static bool ShouldStampUnsavedReason(string reason, bool hasExistingReason, bool needsPatientReview, bool cloudRecordCreated)
        {
            return !string.IsNullOrEmpty(reason) &&
                !hasExistingReason &&
                !needsPatientReview &&
                (!cloudRecordCreated || string.Equals(reason, CloudUnassignedUnsavedReason, StringComparison.Ordinal));
        }

        /// <summary>Whole minutes between <paramref name="nowUtc"/> and <paramref name="since"/>, for the decisions log; 0 for a future date.</summary>
        public static int WholeMinutes(DateTimeOffset since, DateTimeOffset nowUtc)
        {
            TimeSpan age = nowUtc - since;
            return age <= TimeSpan.Zero ? 0 : (int)Math.Floor(age.TotalMinutes);
        }

        private static bool CoversExpected(
            IReadOnlyCollection<string> expectedSourceFileNames,
            IReadOnlyCollection<UploadOperationSnapshot> operations)
        {
            if (expectedSourceFileNames == null || expectedSourceFileNames.Count == 0)
            {
                // Defensive: without an expectation nothing can cover it.
                return false;
            }

            foreach (string expectedName in expectedSourceFileNames)
            {
                if (string.IsNullOrEmpty(expectedName))
                {
                    return false;
                }

                bool covered = false;
                foreach (UploadOperationSnapshot operation in operations)
                {
                    if (operation != null &&
                        operation.State == TransferState.Succeeded &&
                        string.Equals(operation.SourceFileName, expectedName, StringComparison.OrdinalIgnoreCase))
                    {
                        covered = true;
                        break;
                    }
                }

                if (!covered)
                {
                    return false;
                }
            }

            return true;
        }

        private static string FileNameOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            int lastSeparator = url.LastIndexOfAny(new[] { '\\', '/' });
            return lastSeparator < 0 ? url : url.Substring(lastSeparator + 1);
        }

        /// <summary>Shape of the records' per-operation queue states the policy reads.</summary>
        public enum TransferState
        {
            /// <summary>Finished - Completed with an HTTP 2xx status.</summary>
            Succeeded,

            /// <summary>Running or paused; leave the record alone.</summary>
            Busy,

            /// <summary>Stopped short of a result; leftover queue state, not pending work.</summary>
            Failed,
        }

        /// <summary>
        /// A queued transfer's status.
        /// </summary>
        public enum TransferStatus
        {
            Unknown,
            Idle,
            Running,
            Paused,
            Completed,
            Canceled,
            Error,
        }

        /// <summary>
        /// What a record's queued operations say about its files.
        /// </summary>
        public enum BlobState
        {
            /// <summary>No operation references this record's files.</summary>
            NoOperations,

            /// <summary>Every expected file has a succeeded operation.</summary>
            AllExpectedCompleted,

            /// <summary>Some operation is still busy.</summary>
            InProgress,

            /// <summary>Operations exist but some expected file has no succeeded one and nothing is busy.</summary>
            Incomplete,
        }

        /// <summary>What holds back an API-calling route.</summary>
        public enum ApiHold
        {
            None,
            TodayWork,
            LiveUpload,
        }

        /// <summary>
        /// The outcome of <see cref="Decide"/>: attempt the record now, or skip it for a reason.
        /// </summary>
        public enum Decision
        {
            Attempt,
            SkipBusy,
            SkipAlreadyAttempted,
            SkipDuplicateCopies,
            SkipYoung,
        }

        /// <summary>Where a record is found after an attempt.</summary>
        public enum RecordLocation
        {
            Gone,
            Uploading,
            Unsaved,
            Both,
        }

        /// <summary>Tracks when each operation last made byte progress.</summary>
        public sealed class TransferProgressClock
        {
            /// <summary>
            /// Observes the bytes sent for one operation and returns when its byte count last
            /// changed; the first observation counts as progress.
            /// </summary>
            public DateTimeOffset Observe(Guid operationId, ulong bytesSent, DateTimeOffset nowUtc)
            {
                if (!mEntries.TryGetValue(operationId, out var entry))
                {
                    mEntries[operationId] = new Entry { BytesSent = bytesSent, LastProgressUtc = nowUtc };
                    return nowUtc;
                }

                if (entry.BytesSent != bytesSent)
                {
                    entry.BytesSent = bytesSent;
                    entry.LastProgressUtc = nowUtc;
                }

                return entry.LastProgressUtc;
            }

            /// <summary>Drops clocks for operations no longer present, so the map cannot grow without bound.</summary>
            public void Retain(ICollection<Guid> presentOperationIds)
            {
                if (presentOperationIds == null)
                {
                    mEntries.Clear();
                    return;
                }

                List<Guid> stale = new List<Guid>();
                foreach (Guid id in mEntries.Keys)
                {
                    if (!presentOperationIds.Contains(id))
                    {
                        stale.Add(id);
                    }
                }

                foreach (Guid id in stale)
                {
                    mEntries.Remove(id);
                }
            }

            public int Count => mEntries.Count;

            private sealed class Entry
            {
                public ulong BytesSent;
                public DateTimeOffset LastProgressUtc;
            }

            private readonly Dictionary<Guid, Entry> mEntries = new Dictionary<Guid, Entry>();
        }

        /// <summary>
        /// Remembers logged decisions per record so the log reads as edges: a repeat of the same
        /// decision is coalesced to one line per <see cref="UploadingResumePolicy.DecisionRepeatInterval"/>;
        /// a changed decision logs immediately. Thread-safe.
        /// </summary>
        public sealed class DecisionLog
        {
            private readonly object mLock = new object();

            /// <summary>
            /// Returns true when a verdict should be logged for this key: always on a change, else
            /// at most once per repeat interval. An entry is replaced when due, so a verdict that
            /// keeps repeating surfaces once per interval rather than never.
            /// </summary>
            public bool ShouldLog(Guid key, string decision, DateTimeOffset nowUtc)
            {
                lock (mLock)
                {
                    if (mEntries.TryGetValue(key, out Entry existing) &&
                        string.Equals(existing.Decision, decision, StringComparison.Ordinal) &&
                        (nowUtc - existing.LoggedUtc) < UploadingResumePolicy.DecisionRepeatInterval)
                    {
                        return false;
                    }

                    mEntries[key] = new Entry { Decision = decision, LoggedUtc = nowUtc };
                    return true;
                }
            }

            /// <summary>Drops keys no longer present so the map cannot grow without bound.</summary>
            public void Retain(ICollection<Guid> presentKeys)
            {
                lock (mLock)
                {
                    if (presentKeys == null)
                    {
                        mEntries.Clear();
                        return;
                    }

                    List<Guid> stale = new List<Guid>();
                    foreach (Guid key in mEntries.Keys)
                    {
                        if (!presentKeys.Contains(key))
                        {
                            stale.Add(key);
                        }
                    }

                    foreach (Guid key in stale)
                    {
                        mEntries.Remove(key);
                    }
                }
            }

            public int Count
            {
                get
                {
                    lock (mLock)
                    {
                        return mEntries.Count;
                    }
                }
            }

            private sealed class Entry
            {
                public string Decision;
                public DateTimeOffset LoggedUtc;
            }

            private readonly Dictionary<Guid, Entry> mEntries = new Dictionary<Guid, Entry>();
        }

        /// <summary>Tracks which keys have already been seen this process.</summary>
        public sealed class OncePerSession
        {
            /// <summary>Returns true only the first time a key is passed.</summary>
            public bool First(Guid key)
            {
                return mSeen.Add(key);
            }

            private readonly HashSet<Guid> mSeen = new HashSet<Guid>();
        }

        /// <summary>
        /// Remembers when each record was first observed quiet; a busy observation restarts it.
        /// </summary>
        public sealed class QuietClock
        {
            public DateTimeOffset Observe(Guid imageId, bool busy, DateTimeOffset nowUtc)
            {
                if (busy)
                {
                    mQuietSince.Remove(imageId);
                    return nowUtc;
                }

                if (!mQuietSince.TryGetValue(imageId, out DateTimeOffset quietSince))
                {
                    quietSince = nowUtc;
                    mQuietSince[imageId] = quietSince;
                }

                return quietSince;
            }

            /// <summary>Drops entries for records no longer present, so the map cannot grow without bound.</summary>
            public void Retain(ICollection<Guid> presentImageIds)
            {
                if (presentImageIds == null)
                {
                    mQuietSince.Clear();
                    return;
                }

                List<Guid> stale = new List<Guid>();
                foreach (Guid id in mQuietSince.Keys)
                {
                    if (!presentImageIds.Contains(id))
                    {
                        stale.Add(id);
                    }
                }

                foreach (Guid id in stale)
                {
                    mQuietSince.Remove(id);
                }
            }

            public int Count => mQuietSince.Count;

            private readonly Dictionary<Guid, DateTimeOffset> mQuietSince = new Dictionary<Guid, DateTimeOffset>();
        }

        /// <summary>What a record's queued work means for resuming it.</summary>
        public enum BusyVerdict
        {
            /// <summary>Nothing busy: the record is free to be resumed.</summary>
            NotBusy,

            /// <summary>An operation of this process is still busy.</summary>
            OwnedByThisProcess,

            /// <summary>Some busy operation moved within the stall limit.</summary>
            PersistedProgressing,

            /// <summary>No busy operation moved within the stall limit.</summary>
            PersistedStalled,
        }

        /// <summary>How a record is resumed.</summary>
        public enum Route
        {
            InsertOnly,
            Reupload,
            FilesMissing,
            Review,
            Aged,
            CloudUnassigned,
        }
    }
}
