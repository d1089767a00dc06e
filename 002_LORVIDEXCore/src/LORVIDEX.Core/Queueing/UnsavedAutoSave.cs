/*
 * Classifies upload failures and words them for display, and runs the retry policy for automatic
 * uploads of unsaved imagery. The failure text helpers match status 400 together with a
 * server-reason fragment to decide whether an item went to the web Unassigned list or failed
 * permanently. The retry policy reads a caller-owned Snapshot: ShouldAttempt gates each try, and
 * RecordFailure returns an immutable FailureDecision that the caller copies back into its record.
 * Client failures share a budget per UTC day, transient failures back off by a consecutive count,
 * and permanent failures park the item.
 */
using System;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Plain-language wording for unsaved automatic uploads.
    /// </summary>
    public static class UnsavedAutoSaveFailureText
    {
        public const string DefaultServerFailureMessage = "The server could not finish assigning this image.";
        public const string SentToWebUnassignedMessage =
            "Sent to the web Unassigned list. The server could not read this file, so assign it to a patient there in the web app.";

        /// <summary>
        /// Matched case-insensitively anywhere within the server reason.
        /// </summary>
        private const string UnreadableOnServerFragment = "Image data extraction was unsuccessful";
        private static readonly string[] PermanentBadRequestFragments =
        {
            UnreadableOnServerFragment
        };

        /// <summary>
        /// Requires status exactly 400 and the unreadable-data fragment; any other status, or a
        /// blank reason, gives false.
        /// </summary>
        public static bool IsSentToWebUnassigned(int httpStatus, string serverReason)
        {
            return httpStatus == 400
                && !string.IsNullOrWhiteSpace(serverReason)
                && serverReason.IndexOf(UnreadableOnServerFragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An item is archived as sent to the web Unassigned list only when its cloud
        /// record was created and the last failure was the server being unable to
        /// read its image data.
        /// </summary>
        public static bool ShouldArchiveAsSentToWebUnassigned(bool cloudRecordCreated, int lastHttpStatus, string lastServerReason)
        {
            return cloudRecordCreated && IsSentToWebUnassigned(lastHttpStatus, lastServerReason);
        }

        /// <summary>
        /// Scans every listed fragment, so adding a fragment makes more 400 reasons count as
        /// permanent.
        /// </summary>
        public static bool IsPermanentClientFailure(int httpStatus, string serverReason)
        {
            if (httpStatus != 400 || string.IsNullOrWhiteSpace(serverReason))
                return false;
            foreach (string fragment in PermanentBadRequestFragments)
            {
                if (serverReason.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a raw server failure reason (which may be empty, a known
        /// permanent-rejection sentence, a JSON error object, or other text) to a
        /// short message safe to show a clinician. A raw JSON object or array is
        /// never shown verbatim; any other server text is returned trimmed.
        /// </summary>
        public static string ToPlainLanguage(int httpStatus, string serverReason)
        {
            // Checked first, so a reason meeting both tests gets the Unassigned wording.
            if (IsSentToWebUnassigned(httpStatus, serverReason))
            {
                return SentToWebUnassignedMessage;
            }
            if (IsPermanentClientFailure(httpStatus, serverReason))
            {
                return "The server couldn't read this file's image data, so it can't be saved automatically. Fix the source file and use Try again now, or delete it.";
            }
            // A null or blank reason with any status falls back to the default message.
            if (string.IsNullOrWhiteSpace(serverReason))
                return DefaultServerFailureMessage;

            string trimmed = serverReason.Trim();
            // JSON is detected only by the first character after trimming. For example, status 400
            // with "{...}" gives "The server rejected this image (HTTP 400). Support has the
            // details.", and status 0 gives the default message.
            if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                return httpStatus > 0
                    ? "The server rejected this image (HTTP " + httpStatus + "). Support has the details."
                    : DefaultServerFailureMessage;
            }

            return trimmed;
        }
    }

    /// <summary>
    /// Client-owned bounded retry policy for automatic unsaved-imagery upload.
    /// Callers update mutable local records from the immutable decision; no network
    /// probing participates here.
    /// </summary>
    public static class UnsavedAutoSaveRetryPolicy
    {
        /// <summary>
        /// When a client failure brings the day's count to this value, the item is parked until the
        /// UTC date changes.
        /// </summary>
        public const int MaxAutomaticClientFailuresPerUtcDay = 5;

        /// <summary>
        /// Indexed by the day's client-failure count minus one: the 1st waits 30 seconds and the
        /// 4th waits 1 hour, and the 5th parks instead of reading the table.
        /// </summary>
        private static readonly TimeSpan[] ClientFailureDelays =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromHours(1)
        };

        /// <summary>
        /// The index is clamped to the last entry, so the 6th and every later consecutive transient
        /// failure wait 24 hours.
        /// </summary>
        private static readonly TimeSpan[] TransientFailureDelays =
        {
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(6),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(24)
        };

        public enum RetryState
        {
            Ready = 0,
            RetryScheduled,
            Parked,
            Completed
        }

        public enum FailureKind
        {
            Client = 0,
            Transient,
            Permanent
        }

        /// <summary>
        /// Mutable copy of a record's retry fields; the policy reads it but never writes to it.
        /// </summary>
        public sealed class Snapshot
        {
            public RetryState State { get; set; }
            public int ClientFailuresToday { get; set; }
            public DateTimeOffset ClientFailureWindowUtc { get; set; }
            public int ConsecutiveTransientFailures { get; set; }
            public DateTimeOffset NextAttemptUtc { get; set; }
            public bool PermanentlyFailed { get; set; }
        }

        public sealed class FailureDecision
        {
            internal FailureDecision(
                RetryState state,
                int clientFailuresToday,
                DateTimeOffset clientFailureWindowUtc,
                int consecutiveTransientFailures,
                DateTimeOffset nextAttemptUtc,
                bool permanentlyFailed = false)
            {
                State = state;
                ClientFailuresToday = clientFailuresToday;
                ClientFailureWindowUtc = clientFailureWindowUtc;
                ConsecutiveTransientFailures = consecutiveTransientFailures;
                NextAttemptUtc = nextAttemptUtc;
                PermanentlyFailed = permanentlyFailed;
            }

            public RetryState State { get; private set; }
            public int ClientFailuresToday { get; private set; }
            public DateTimeOffset ClientFailureWindowUtc { get; private set; }
            public int ConsecutiveTransientFailures { get; private set; }
            public DateTimeOffset NextAttemptUtc { get; private set; }
            public bool PermanentlyFailed { get; private set; }
            public bool IsParked { get { return State == RetryState.Parked; } }
        }

        /// <summary>
        /// Checks run in a fixed order. A manual retry is refused only for Completed, even when the
        /// item is parked or failed permanently. Completed and permanently failed items are
        /// otherwise never attempted. A restart passes while today's client budget remains. A
        /// parked item waits for a new UTC day, and a scheduled item waits for its time. Ready, or
        /// a scheduled item with no time, is attempted.
        /// </summary>
        public static bool ShouldAttempt(Snapshot snapshot, DateTimeOffset nowUtc, bool manualRetry, bool restartRetry = false)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");
            nowUtc = nowUtc.ToUniversalTime();

            if (manualRetry)
                return snapshot.State != RetryState.Completed;
            if (snapshot.State == RetryState.Completed)
                return false;
            if (snapshot.PermanentlyFailed)
                return false;

            // A MinValue window never counts as a new day, so the stored count stands.
            bool dayChanged = IsNewUtcDay(snapshot.ClientFailureWindowUtc, nowUtc);
            int failuresToday = dayChanged ? 0 : snapshot.ClientFailuresToday;

            // Restart recovery is a fresh pass. It may clear an old transient
            // backoff, but it does not bypass permanent failure and it does not
            // reset an exhausted client-failure budget within the same UTC day.
            if (restartRetry && failuresToday < MaxAutomaticClientFailuresPerUtcDay)
                return true;

            // Example: an item parked at 23:50 UTC with that day's window is attempted again at
            // 00:05 the next day.
            if (snapshot.State == RetryState.Parked)
                return dayChanged;
            if (snapshot.State == RetryState.RetryScheduled
                && snapshot.NextAttemptUtc != DateTimeOffset.MinValue)
                return nowUtc >= snapshot.NextAttemptUtc.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Rolls the client window to today first, so the budget is always counted against the
        /// current UTC day. A transient failure keeps the client count, while a client or permanent
        /// failure resets the transient count to 0.
        /// </summary>
        public static FailureDecision RecordFailure(Snapshot snapshot, FailureKind failureKind, DateTimeOffset nowUtc)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");
            // Rejects integer casts that name no FailureKind member.
            if (!Enum.IsDefined(typeof(FailureKind), failureKind))
                throw new ArgumentOutOfRangeException("failureKind");
            nowUtc = nowUtc.ToUniversalTime();

            int clientFailures = snapshot.ClientFailuresToday;
            DateTimeOffset clientWindow = snapshot.ClientFailureWindowUtc;
            // The first failure on a new UTC day restarts the count, with a window at that day's
            // midnight.
            if (IsNewUtcDay(clientWindow, nowUtc))
            {
                clientFailures = 0;
                clientWindow = StartOfUtcDay(nowUtc);
            }
            else if (clientWindow == DateTimeOffset.MinValue)
            {
                // The first recorded failure on a record starts its window.
                clientWindow = StartOfUtcDay(nowUtc);
            }

            if (failureKind == FailureKind.Permanent)
            {
                // The PermanentlyFailed flag, not Parked alone, stops ShouldAttempt from clearing
                // this when the UTC day changes.
                return new FailureDecision(
                    RetryState.Parked,
                    clientFailures,
                    clientWindow,
                    0,
                    DateTimeOffset.MinValue,
                    true);
            }

            if (failureKind == FailureKind.Client)
            {
                clientFailures++;
                if (clientFailures >= MaxAutomaticClientFailuresPerUtcDay)
                {
                    return new FailureDecision(
                        RetryState.Parked,
                        clientFailures,
                        clientWindow,
                        0,
                        DateTimeOffset.MinValue);
                }

                // The count is between 1 and 4 here, so the index stays inside the four delays.
                // Raising the daily maximum above five would need a longer table.
                TimeSpan delay = ClientFailureDelays[clientFailures - 1];
                return new FailureDecision(
                    RetryState.RetryScheduled,
                    clientFailures,
                    clientWindow,
                    0,
                    nowUtc.Add(delay));
            }

            // A negative stored count is treated as 0. Example: 7 previous failures become 8, and
            // min(7, 5) gives index 5, a 24-hour wait.
            int previousTransientFailures = Math.Max(0, snapshot.ConsecutiveTransientFailures);
            int transientFailures = previousTransientFailures + 1;
            int backoffIndex = Math.Min(transientFailures - 1, TransientFailureDelays.Length - 1);
            return new FailureDecision(
                RetryState.RetryScheduled,
                clientFailures,
                clientWindow,
                transientFailures,
                nowUtc.Add(TransientFailureDelays[backoffIndex]));
        }

        /// <summary>
        /// Compares UTC calendar dates; a MinValue window means no failure has been counted yet.
        /// </summary>
        private static bool IsNewUtcDay(DateTimeOffset windowUtc, DateTimeOffset nowUtc)
        {
            return windowUtc != DateTimeOffset.MinValue
                && windowUtc.ToUniversalTime().Date != nowUtc.ToUniversalTime().Date;
        }

        /// <summary>
        /// Returns midnight UTC of the value's UTC date, with a zero offset.
        /// </summary>
        private static DateTimeOffset StartOfUtcDay(DateTimeOffset value)
        {
            DateTime day = value.UtcDateTime;
            return new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, TimeSpan.Zero);
        }
    }
}
