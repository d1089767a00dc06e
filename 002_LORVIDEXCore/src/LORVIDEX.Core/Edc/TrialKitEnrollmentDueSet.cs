using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// Subjects whose enrollment check is due RIGHT NOW (not-enrolled case).
    ///
    /// <para>A held "waiting for enrollment" intent whose subject was marked due may be re-run on the next
    /// cycle instead of waiting for its timed retry.</para>
    ///
    /// <para>Only failed intents that will actually look up enrollment are marked. A subject is removed once
    /// it has been checked, so the set does not grow without bound.</para>
    /// </summary>
    public sealed class TrialKitEnrollmentDueSet
    {
        private readonly HashSet<string> mDue = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object mLock = new object();

        /// <summary>How many subjects are currently due — for diagnostics and tests.</summary>
        public int Count
        {
            get { lock (mLock) { return mDue.Count; } }
        }

        /// <summary>Mark one subject due (e.g. a manual Try again — the practitioner has asked us to look now).</summary>
        public void MarkDue(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return;
            lock (mLock) { mDue.Add(Normalize(subject)); }
        }

        /// <summary>
        /// Mark due EVERY failed intent that will actually look up enrollment. Returns how many subjects
        /// became newly due.
        /// </summary>
        public int MarkEventDue(IEnumerable<EdcUploadIntent> intents, DateTime nowUtc, int maxAttempts)
        {
            int marked = 0;
            if (intents == null) return 0;
            foreach (EdcUploadIntent intent in intents)
            {
                if (intent == null || intent.Status != "failed") continue;
                if (!TrialKitEnrollmentWait.WillLookUpEnrollment(intent, nowUtc, maxAttempts)) continue;
                if (string.IsNullOrWhiteSpace(intent.ExternalSubjectId)) continue;
                lock (mLock)
                {
                    if (mDue.Add(Normalize(intent.ExternalSubjectId))) marked++;
                }
            }
            return marked;
        }

        public bool IsDue(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return false;
            lock (mLock) { return mDue.Contains(Normalize(subject)); }
        }

        /// <summary>Forget one subject once its check ran.</summary>
        public void Checked(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return;
            lock (mLock) { mDue.Remove(Normalize(subject)); }
        }

        /// <summary>
        /// Drop every due subject that is not in the given list, so only the listed subjects stay due.
        /// </summary>
        public void KeepOnly(IEnumerable<string> stillWaiting)
        {
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (stillWaiting != null)
            {
                foreach (string s in stillWaiting)
                {
                    if (!string.IsNullOrWhiteSpace(s)) keep.Add(Normalize(s));
                }
            }
            lock (mLock)
            {
                mDue.RemoveWhere(s => !keep.Contains(s));
            }
        }

        /// <summary>A copy of the currently due subjects.</summary>
        public IReadOnlyCollection<string> Snapshot()
        {
            lock (mLock) { return new List<string>(mDue); }
        }

        private static string Normalize(string subject)
        {
            return subject.Trim().ToUpperInvariant();
        }
    }
}
