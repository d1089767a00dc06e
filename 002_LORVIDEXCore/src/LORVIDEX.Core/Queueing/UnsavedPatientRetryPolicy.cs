using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Decides whether the app retries sending a record that has no patient yet (the "holding
    /// area" rows). The decision lives here and is pure and testable. The scan still owns
    /// filesystem access.
    ///
    /// Every lane this one might collide with is checked first: auto-save off, auto-export on,
    /// another owner, a pending review, or an earlier cloud answer all keep this lane quiet.
    /// Everything this lane does is a plain Create and never overwrites a stored cloud record.
    /// </summary>
    public static class UnsavedPatientRetryPolicy
    {
        /// <summary>Attempts one tick may make.</summary>
        public const int MaxAttemptsPerTick = 3;

        /// <summary>Stop a session instead of hammering the cloud after this many attempts in a day.</summary>
        public const int MaxAttemptsPerDay = 200;

        /// <summary>Evidence attempts one tick may make.</summary>
        public const int MaxEvidenceAttemptsPerTick = 2;

        /// <summary>Evidence attempts allowed in a day.</summary>
        public const int MaxEvidenceAttemptsPerDay = 200;

        /// <summary>Never re-look at a record that the cloud refused for a person to decide.</summary>
        public static readonly TimeSpan SkippedRecheck = TimeSpan.FromHours(1);

        /// <summary>
        /// How long a session stop holds. It does not require a restart; the first check after
        /// it has passed lifts it.
        /// </summary>
        public static readonly TimeSpan AuthStopDuration = TimeSpan.FromHours(4);

        /// <summary>Give up on a record this old; its original patient can no longer be chosen reliably.</summary>
        public static readonly TimeSpan MaxRecordAge = TimeSpan.FromDays(14);

        /// <summary>A record whose sidecar was written inside this window belongs to a session still running.</summary>
        public static readonly TimeSpan MinimumQuietAge = TimeSpan.FromMinutes(10);

        /// <summary>Longest wait between evidence looks while the same visit is still open.</summary>
        public static readonly TimeSpan SameVisitEvidenceRecheck = TimeSpan.FromMinutes(30);

        /// <summary>An exam taken within this window of now counts as the same visit.</summary>
        public static readonly TimeSpan SameVisitEvidenceWindow = TimeSpan.FromHours(24);

        private static readonly TimeSpan[] BackOff =
        {
            TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromHours(4),
            TimeSpan.FromHours(12), TimeSpan.FromHours(24)
        };

        public static TimeSpan DelayAfterFailures(int failures)
            => failures <= 0 ? TimeSpan.Zero : BackOff[Math.Min(failures, BackOff.Length) - 1];

        /// <summary>True when the exam time (Unix milliseconds) lies within SameVisitEvidenceWindow of now.</summary>
        public static bool IsSameVisitStillOpen(long examMillis, DateTimeOffset nowUtc)
            => examMillis > 0
               && Math.Abs(nowUtc.ToUnixTimeMilliseconds() - examMillis) < SameVisitEvidenceWindow.TotalMilliseconds;

        /// <summary>
        /// True when a cloud answer refuses the record for the rest of this session: any 4xx
        /// except 401 (handled by the session stop), 408 and 429 (transient), and 409, which are
        /// tried again on the normal schedule.
        /// </summary>
        public static bool IsRefusalForSession(int? httpStatus)
        {
            if (!httpStatus.HasValue) return false;
            int status = httpStatus.Value;
            return status >= 400 && status < 500 && status != 401 && status != 408 && status != 409 && status != 429;
        }

        /// <summary>
        /// True when a decision means "leave this record alone and look again later" because the
        /// answer will not change within a running session.
        /// </summary>
        public static bool DefersRecheck(Decision decision)
        {
            switch (decision)
            {
                case Decision.SkipOtherOwner:
                case Decision.SkipNeedsPerson:
                case Decision.SkipUnassignedLane:
                case Decision.SkipMissingIdentity:
                case Decision.SkipImageFileMissing:
                    return true;
                default:
                    return false; // attempt, off/export/aged/young/open-in-gallery: transient
            }
        }

        /// <summary>
        /// What one tick should do with a single record. Pure decision over facts the caller
        /// gathered.
        /// </summary>
        public static Decision Decide(RecordFacts facts, DateTimeOffset nowUtc)
        {
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            if (!facts.AutoSaveEnabled) return Decision.SkipAutoSaveOff;
            if (facts.AutoExportEnabled) return Decision.SkipAutoExportOn;
            if (facts.Ignored || facts.PendingTrial || facts.HeldForOpenPatient) return Decision.SkipOtherOwner;
            if (facts.PatientMatchNeedsReview || facts.PatientReferenceRecoveryAttempted || facts.PermanentFailureOrParked)
                return Decision.SkipNeedsPerson;
            if (facts.CloudRecordCreated || facts.LastHttpStatus != 0 || facts.HasServerReason)
                return Decision.SkipUnassignedLane;
            if (!facts.KnownDevice || !facts.HasLastName || !facts.HasFirstName || !facts.HasDobOrId)
                return Decision.SkipMissingIdentity;
            if (facts.HdFilePresent == false) return Decision.SkipImageFileMissing;
            if (!IsWithinAgeWindow(facts.CreatedUtc, nowUtc)) return Decision.SkipAged;
            if (!facts.EvidenceJustArrived && !IsQuiet(facts.LastWriteUtc, nowUtc)) return Decision.SkipYoung;
            if (facts.OpenInGallery) return Decision.SkipOpenInGallery;
            return Decision.Attempt;
        }

        public static bool IsWithinAgeWindow(DateTimeOffset createdUtc, DateTimeOffset nowUtc)
            => nowUtc - createdUtc <= MaxRecordAge;

        public static bool IsQuiet(DateTimeOffset lastWriteUtc, DateTimeOffset nowUtc)
            => nowUtc - lastWriteUtc >= MinimumQuietAge;

        /// <summary>
        /// Which kind of submission one attempt must make: a record that already carries its
        /// patient is saved to that stored patient; a bare result is matched by its recovered
        /// name/DOB/ID and saved there.
        /// </summary>
        public static Route RouteFor(bool hasPatientOnDisk)
            => hasPatientOnDisk ? Route.SaveToStoredPatient : Route.MatchAndSave;

        public static string RouteName(Route route)
            => route == Route.SaveToStoredPatient ? "storedPatient" : "matchAndSave";

        public static string DecisionName(Decision decision)
        {
            switch (decision)
            {
                case Decision.Attempt: return "attempt";
                case Decision.SkipAutoSaveOff: return "autoSaveOff";
                case Decision.SkipAutoExportOn: return "autoExportOn";
                case Decision.SkipOtherOwner: return "otherOwner";
                case Decision.SkipNeedsPerson: return "needsPerson";
                case Decision.SkipUnassignedLane: return "unassignedLane";
                case Decision.SkipMissingIdentity: return "missingIdentity";
                case Decision.SkipImageFileMissing: return "imageFileMissing";
                case Decision.SkipAged: return "aged";
                case Decision.SkipYoung: return "young";
                case Decision.SkipOpenInGallery: return "openInGallery";
                default: return "unknown";
            }
        }

        public enum Decision
        {
            Attempt,
            SkipAutoSaveOff,
            SkipAutoExportOn,
            SkipOtherOwner,
            SkipNeedsPerson,
            SkipUnassignedLane,
            SkipMissingIdentity,
            SkipImageFileMissing,
            SkipAged,
            SkipYoung,
            SkipOpenInGallery
        }

        /// <summary>How one attempt is submitted; see RouteFor for the per-record choice.</summary>
        public enum Route
        {
            /// <summary>The record already carries the patient it belongs to.</summary>
            SaveToStoredPatient,
            /// <summary>A bare result matched by the recovered name/DOB/ID.</summary>
            MatchAndSave
        }

        /// <summary>The per-record facts the scan gathers before asking Decide.</summary>
        public sealed class RecordFacts
        {
            public bool AutoSaveEnabled { get; set; }
            public bool AutoExportEnabled { get; set; }
            public bool Ignored { get; set; }
            public bool PendingTrial { get; set; }
            public bool HeldForOpenPatient { get; set; }
            public bool PatientMatchNeedsReview { get; set; }
            public bool PatientReferenceRecoveryAttempted { get; set; }
            public bool PermanentFailureOrParked { get; set; }
            public bool CloudRecordCreated { get; set; }
            public int LastHttpStatus { get; set; }
            public bool HasServerReason { get; set; }
            public bool KnownDevice { get; set; }
            public bool HasLastName { get; set; }
            public bool HasFirstName { get; set; }
            public bool HasDobOrId { get; set; }
            public bool? HdFilePresent { get; set; }
            public DateTimeOffset CreatedUtc { get; set; }
            public DateTimeOffset LastWriteUtc { get; set; }
            public bool OpenInGallery { get; set; }
            public bool EvidenceJustArrived { get; set; }
        }

        /// <summary>
        /// Per-session memory: attempt caps, back-off, the session stop, and the count. All of it
        /// is "this session" by construction; the next app launch starts fresh. Not thread-safe.
        /// </summary>
        public sealed class SessionBook
        {
            private readonly Dictionary<Guid, Entry> mEntries = new Dictionary<Guid, Entry>();
            private readonly Queue<DateTimeOffset> mRecentAttempts = new Queue<DateTimeOffset>();
            private readonly Queue<DateTimeOffset> mRecentEvidenceAttempts = new Queue<DateTimeOffset>();

            public int Attempts { get; private set; }

            /// <summary>Non-null once Stop ended this session's lane, until AuthStopDuration has passed.</summary>
            public string StopReason { get; private set; }

            public DateTimeOffset StoppedAtUtc { get; private set; }

            public bool IsStopped(DateTimeOffset nowUtc, out bool lifted)
            {
                lifted = false;
                if (StopReason == null) return false;
                if (nowUtc - StoppedAtUtc >= AuthStopDuration)
                {
                    StopReason = null;
                    lifted = true;
                    return false;
                }
                return true;
            }

            public bool CapReached(DateTimeOffset nowUtc)
            {
                while (mRecentAttempts.Count > 0 && nowUtc - mRecentAttempts.Peek() >= TimeSpan.FromDays(1))
                    mRecentAttempts.Dequeue();
                return mRecentAttempts.Count >= MaxAttemptsPerDay;
            }

            public bool EvidenceCapReached(DateTimeOffset nowUtc)
            {
                while (mRecentEvidenceAttempts.Count > 0 && nowUtc - mRecentEvidenceAttempts.Peek() >= TimeSpan.FromDays(1))
                    mRecentEvidenceAttempts.Dequeue();
                return mRecentEvidenceAttempts.Count >= MaxEvidenceAttemptsPerDay;
            }

            public void RecordEvidenceAttempt(DateTimeOffset nowUtc)
            {
                mRecentEvidenceAttempts.Enqueue(nowUtc);
            }

            /// <summary>
            /// When this record may be looked at again, as this session measured it, or
            /// DateTimeOffset.MaxValue for a record refused for the session. MinValue (also the
            /// answer for a record not yet known) means due now.
            /// </summary>
            public DateTimeOffset NextDueOf(Guid imageId)
                => mEntries.TryGetValue(imageId, out Entry found) ? found.NextDueUtc : DateTimeOffset.MinValue;

            /// <summary>
            /// Push the record's next look out, in session memory only, keeping whichever
            /// deadline is later: a refusal record's MaxValue is never shortened. Unlike
            /// RecordOutcome this touches neither the failure count nor the attempt count.
            /// </summary>
            public void Defer(Guid imageId, DateTimeOffset untilUtc)
            {
                if (!mEntries.TryGetValue(imageId, out Entry found))
                {
                    found = new Entry();
                    mEntries[imageId] = found;
                }
                if (untilUtc > found.NextDueUtc) found.NextDueUtc = untilUtc;
            }

            /// <summary>
            /// Makes a known record due now (unless it was refused for the session) and returns
            /// a mark of its previous state, which UndoNudgedLook can restore.
            /// </summary>
            public NudgeMark MakeDue(Guid imageId)
            {
                if (!mEntries.TryGetValue(imageId, out Entry found))
                    return default(NudgeMark);
                NudgeMark mark = new NudgeMark { Known = true, NextDueUtc = found.NextDueUtc, Looks = found.Looks };
                if (found.NextDueUtc != DateTimeOffset.MaxValue) found.NextDueUtc = DateTimeOffset.MinValue;
                return mark;
            }

            /// <summary>
            /// Restore the state a MakeDue mark recorded. A MaxValue refusal is never disturbed.
            /// </summary>
            public void UndoNudgedLook(Guid imageId, NudgeMark mark)
            {
                if (!mEntries.TryGetValue(imageId, out Entry found)) return;
                if (found.NextDueUtc == DateTimeOffset.MaxValue) return; // a refusal: invariant everywhere
                if (!mark.Known)
                {
                    // No entry existed before the nudge, so removing it is a true undo.
                    mEntries.Remove(imageId);
                    return;
                }
                found.Looks = mark.Looks;
                found.NextDueUtc = mark.NextDueUtc;
            }

            public bool IsDue(Guid imageId, DateTimeOffset nowUtc)
                => !mEntries.TryGetValue(imageId, out Entry found) || nowUtc >= found.NextDueUtc;

            /// <summary>Counts one attempt toward the session total and the daily cap.</summary>
            public void RecordAttempt(DateTimeOffset nowUtc)
            {
                Attempts++;
                mRecentAttempts.Enqueue(nowUtc);
            }

            public int FailuresOf(Guid imageId)
                => mEntries.TryGetValue(imageId, out Entry found) ? found.Failures + found.Looks : 0;

            public void RecordOutcome(
                Guid imageId,
                bool saved,
                DateTimeOffset nowUtc,
                bool refusedForSession = false,
                bool waitingForEvidence = false,
                bool sameVisitStillOpen = false)
            {
                if (saved)
                {
                    mEntries.Remove(imageId);
                    return;
                }
                Entry found;
                if (!mEntries.TryGetValue(imageId, out found))
                {
                    found = new Entry();
                    mEntries[imageId] = found;
                }
                TimeSpan wait;
                if (waitingForEvidence)
                {
                    // A wait for evidence, not a failure: counted on its own back-off curve,
                    // capped while the same visit is still open.
                    found.Looks++;
                    wait = DelayAfterFailures(found.Looks);
                    if (sameVisitStillOpen && wait > SameVisitEvidenceRecheck) wait = SameVisitEvidenceRecheck;
                }
                else
                {
                    found.Failures++;
                    wait = DelayAfterFailures(found.Failures);
                }
                // A refused record is never re-looked at this session.
                found.NextDueUtc = refusedForSession ? DateTimeOffset.MaxValue : nowUtc + wait;
            }

            /// <summary>First reason wins; later stops do not overwrite it.</summary>
            public bool Stop(string reason, DateTimeOffset nowUtc)
            {
                if (StopReason != null || string.IsNullOrEmpty(reason)) return false;
                StopReason = reason;
                StoppedAtUtc = nowUtc;
                return true;
            }

            public struct NudgeMark
            {
                public bool Known;
                public DateTimeOffset NextDueUtc;
                public int Looks;
            }

            private sealed class Entry
            {
                public int Failures;
                public DateTimeOffset NextDueUtc;
                public int Looks;
            }
        }
    }
}
