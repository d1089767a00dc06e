using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// One subject's slice of the current upload intent set, along with the counts a
    /// station operator needs to tell "still sending" from "needs you" apart.
    /// </summary>
    public sealed class EdcSyncHistoryRow
    {
        public string SubjectId { get; set; }
        public List<EdcUploadIntent> Intents { get; set; } = new List<EdcUploadIntent>();
        public int SentCount { get; set; }
        public int UnverifiedCount { get; set; }
        public int WaitingCount { get; set; }
        public int GaveUpCount { get; set; }
        /// <summary>
        /// Records waiting for enrollment, counted apart from <see cref="WaitingCount"/>
        /// so a subject that is merely mid-retry never reads as one stuck on enrollment.
        /// </summary>
        public int WaitingForEnrollmentCount { get; set; }
        public DateTime NewestUtc { get; set; }
        public DateTime? GaveUpUtc { get; set; }
        public string LatestProblem { get; set; }
        /// <summary>
        /// The problem from the newest record that gave up, as distinct from
        /// <see cref="LatestProblem"/> across every record. Null when nothing among this
        /// subject's records has given up with an error.
        /// </summary>
        public string GaveUpProblem { get; set; }
        /// <summary>
        /// Most recent problem among the records waiting for enrollment, tracked apart
        /// from <see cref="GaveUpProblem"/>. Null when no such record carries an error.
        /// </summary>
        public string LatestWaitingProblem { get; set; }
        public int TotalCount { get { return SentCount + UnverifiedCount + WaitingCount + GaveUpCount + WaitingForEnrollmentCount; } }
        public bool NeedsAttention { get { return GaveUpCount > 0; } }
        public bool AllSent { get { return SentCount == TotalCount && TotalCount > 0; } }
    }

    /// <summary>
    /// Groups current EDC upload intents by subject and decides what a given intent's
    /// operator action should be, surfaces the most recent problem per subject, and
    /// produces a new dismissed intent from an old one rather than ever mutating the
    /// original in place — see <see cref="CreateRetry"/> and <see cref="CreateDismissal"/>.
    /// </summary>
    public static class EdcSyncHistory
    {
        public static List<EdcSyncHistoryRow> GroupBySubject(IEnumerable<EdcUploadIntent> currentIntents, int maxAttempts)
        {
            Dictionary<string, EdcSyncHistoryRow> bySubject = new Dictionary<string, EdcSyncHistoryRow>(StringComparer.OrdinalIgnoreCase);
            List<EdcSyncHistoryRow> result = new List<EdcSyncHistoryRow>();
            // When each row's LatestProblem was last taken, so the newest problem wins.
            Dictionary<EdcSyncHistoryRow, DateTime> latestProblemUtc = new Dictionary<EdcSyncHistoryRow, DateTime>();
            Dictionary<EdcSyncHistoryRow, DateTime> latestWaitingProblemUtc = new Dictionary<EdcSyncHistoryRow, DateTime>();

            if (currentIntents != null)
            {
                foreach (EdcUploadIntent intent in currentIntents)
                {
                    if (intent == null) continue;
                    if (intent.Status == EdcUploadStatus.Dismissed) continue;

                    string subjectKey = (intent.ExternalSubjectId ?? string.Empty).Trim().ToUpperInvariant();
                    if (subjectKey.Length == 0) subjectKey = "(no subject id)";

                    if (!bySubject.TryGetValue(subjectKey, out EdcSyncHistoryRow row))
                    {
                        row = new EdcSyncHistoryRow { SubjectId = subjectKey };
                        bySubject[subjectKey] = row;
                        result.Add(row);
                    }

                    row.Intents.Add(intent);
                    DateTime intentActivityUtc = intent.ActivityUtc;
                    if (intentActivityUtc > row.NewestUtc) row.NewestUtc = intentActivityUtc;

                    if (intent.Status == EdcUploadStatus.Verified)
                    {
                        row.SentCount++;
                    }
                    else if (intent.Status == EdcUploadStatus.Uploaded || intent.Status == EdcUploadStatus.UploadedUnverified)
                    {
                        row.UnverifiedCount++;
                        RememberProblem(row, intent, latestProblemUtc);
                    }
                    else if (intent.Status == EdcUploadStatus.Failed && maxAttempts > 0 && intent.Attempts >= maxAttempts)
                    {
                        row.GaveUpCount++;
                        RememberProblem(row, intent, latestProblemUtc);

                        // The newest give-up reason is also kept on its own, so the fold
                        // after grouping can quote it.
                        if (!string.IsNullOrEmpty(intent.LastError))
                        {
                            if (row.GaveUpUtc == null || intentActivityUtc >= row.GaveUpUtc.Value)
                            {
                                row.GaveUpProblem = TrialKitLastError.Message(intent.LastError);
                                row.GaveUpUtc = intentActivityUtc;
                            }
                        }
                    }
                    else if (TrialKitEnrollmentWait.IsWaiting(intent))
                    {
                        row.WaitingForEnrollmentCount++;
                        RememberProblem(row, intent, latestProblemUtc);
                        // The newest wait reason is also kept on its own fold.
                        if (!string.IsNullOrEmpty(intent.LastError))
                        {
                            DateTime? waitingSoFar = latestWaitingProblemUtc.TryGetValue(row, out DateTime seen) ? seen : null;
                            if (waitingSoFar == null || intentActivityUtc >= waitingSoFar.Value)
                            {
                                row.LatestWaitingProblem = TrialKitLastError.Message(intent.LastError);
                                latestWaitingProblemUtc[row] = intentActivityUtc;
                            }
                        }
                    }
                    else
                    {
                        row.WaitingCount++;
                        // Still-waiting records can carry a current problem message too,
                        // so the most recent problem wins regardless of its record's kind.
                        RememberProblem(row, intent, latestProblemUtc);
                    }
                }
            }

            // A subject that has given up quotes its give-up reason, with the waiting
            // reason appended when it differs.
            foreach (EdcSyncHistoryRow row in result)
            {
                if (row.GaveUpProblem == null) continue;
                bool hasStillWaitingProblem = row.LatestWaitingProblem != null;
                row.LatestProblem = hasStillWaitingProblem && !string.Equals(row.LatestWaitingProblem, row.GaveUpProblem, StringComparison.Ordinal)
                    ? row.GaveUpProblem + " Also: " + row.LatestWaitingProblem
                    : row.GaveUpProblem;
            }

            result.Sort((a, b) => b.NewestUtc.CompareTo(a.NewestUtc));
            return result;
        }

        /// <summary>
        /// Only a failed intent can be retried — not a verified upload, not one already
        /// dismissed.
        /// </summary>
        public static bool CanRetry(EdcUploadIntent intent)
        {
            return intent != null && intent.Status == EdcUploadStatus.Failed;
        }

        /// <summary>
        /// Anything short of a verified upload (and not already dismissed) can be
        /// dismissed — including one still pending, which never reached a terminal
        /// state on its own.
        /// </summary>
        public static bool CanDismiss(EdcUploadIntent intent)
        {
            return intent != null && intent.Status != EdcUploadStatus.Verified && intent.Status != EdcUploadStatus.Dismissed;
        }

        /// <summary>
        /// A new "dismissed" intent for the same file — never a mutation of
        /// <paramref name="intent"/> itself. The reason (from an operator note, for
        /// instance) is folded into LastError.
        /// </summary>
        public static EdcUploadIntent CreateDismissal(EdcUploadIntent intent, string reason)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (!CanDismiss(intent)) throw new InvalidOperationException("Only unverified work can be dismissed.");

            return new EdcUploadIntent
            {
                IntentId = intent.IntentId,
                ConnectorKind = intent.ConnectorKind,
                ExternalSubjectId = intent.ExternalSubjectId,
                FilePath = intent.FilePath,
                FileName = intent.FileName,
                ImageId = intent.ImageId,
                FormKey = intent.FormKey,
                FieldKey = intent.FieldKey,
                SiteKey = intent.SiteKey,
                VendorRecordKey = intent.VendorRecordKey,
                Sequence = intent.Sequence,
                Status = EdcUploadStatus.Dismissed,
                Attempts = intent.Attempts,
                CreatedUtc = intent.CreatedUtc,
                LastError = string.IsNullOrWhiteSpace(reason) ? "dismissed by operator" : reason,
                CaptureDeviceName = intent.CaptureDeviceName,
                NetworkName = intent.NetworkName,
                CaptureDateUtc = intent.CaptureDateUtc,
                EnrollmentWaitStartedUtc = intent.EnrollmentWaitStartedUtc,
                EnrollmentLastCheckedUtc = intent.EnrollmentLastCheckedUtc,
                EnrollmentChecks = intent.EnrollmentChecks
            };
        }

        /// <summary>
        /// Retrying a failed upload gives it a fresh attempt budget, status back to
        /// pending, prior error cleared. Like CreateDismissal, this is a derived new
        /// intent, never an in-place mutation.
        /// </summary>
        public static EdcUploadIntent CreateRetry(EdcUploadIntent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (!CanRetry(intent)) throw new InvalidOperationException("Only failed uploads can be manually retried.");

            return new EdcUploadIntent
            {
                IntentId = intent.IntentId,
                ConnectorKind = intent.ConnectorKind,
                ExternalSubjectId = intent.ExternalSubjectId,
                FilePath = intent.FilePath,
                FileName = intent.FileName,
                ImageId = intent.ImageId,
                FormKey = intent.FormKey,
                FieldKey = intent.FieldKey,
                SiteKey = intent.SiteKey,
                VendorRecordKey = intent.VendorRecordKey,
                Sequence = intent.Sequence,
                Status = EdcUploadStatus.Pending,
                Attempts = 0,
                CreatedUtc = intent.CreatedUtc,
                LastError = null,
                CaptureDeviceName = intent.CaptureDeviceName,
                NetworkName = intent.NetworkName,
                CaptureDateUtc = intent.CaptureDateUtc,
                EnrollmentWaitStartedUtc = intent.EnrollmentWaitStartedUtc,
                EnrollmentLastCheckedUtc = intent.EnrollmentLastCheckedUtc,
                EnrollmentChecks = intent.EnrollmentChecks
            };
        }

        private static void RememberProblem(EdcSyncHistoryRow row, EdcUploadIntent intent, Dictionary<EdcSyncHistoryRow, DateTime> latestProblemUtc)
        {
            if (string.IsNullOrEmpty(intent.LastError)) return;

            DateTime activityUtc = intent.ActivityUtc;
            if (latestProblemUtc.TryGetValue(row, out DateTime seen) && activityUtc < seen) return;

            latestProblemUtc[row] = activityUtc;
            row.LatestProblem = TrialKitLastError.Message(intent.LastError);
        }

        /// <summary>
        /// The rows the History window should actually draw out of their full set when
        /// a bounded draw cap is in effect: every row that needs attention, plus as
        /// many of the remaining rows as fit under the cap. Attention rows are never
        /// trimmed by the cap. Order is preserved; a cap of 0 (or any cap the set
        /// already fits under) returns the input unchanged.
        ///
        /// This bounds how many rows the History window lays out, never how many
        /// records feed the counts it shows: the caller counts the full set and hands
        /// this only the rows.
        /// </summary>
        public static List<EdcSyncHistoryRow> VisibleRows(IReadOnlyList<EdcSyncHistoryRow> rows, int maxRows)
        {
            List<EdcSyncHistoryRow> visible = new List<EdcSyncHistoryRow>();
            if (rows == null) return visible;

            if (maxRows <= 0 || rows.Count <= maxRows)
            {
                visible.AddRange(rows);
                return visible;
            }

            int attentionCount = 0;
            foreach (EdcSyncHistoryRow row in rows)
            {
                if (row != null && row.NeedsAttention) attentionCount++;
            }

            // Attention rows always draw (even past the cap, on a pathological
            // all-attention set); only the other rows are trimmed.
            int quietAllowed = Math.Max(0, maxRows - attentionCount);
            int quietKept = 0;
            foreach (EdcSyncHistoryRow row in rows)
            {
                if (row == null) continue;
                if (row.NeedsAttention)
                {
                    visible.Add(row);
                }
                else if (quietKept < quietAllowed)
                {
                    visible.Add(row);
                    quietKept++;
                }
            }

            return visible;
        }
    }
}
