using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Patients
{
    /// <summary>One image already on a same-name chart: when and on which device it was taken.</summary>
    public sealed class NameEvidenceImage
    {
        public long CaptureMillis { get; set; }
        public Guid DeviceId { get; set; }
        public bool IsHidden { get; set; }
    }

    /// <summary>One chart whose name is exactly the file's name, with its images.</summary>
    public sealed class NameEvidenceCandidate
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsHidden { get; set; }
        public List<NameEvidenceImage> Images { get; set; } = new List<NameEvidenceImage>();
    }

    /// <summary>What the rule decided, and why, in words for the log.</summary>
    public sealed class NameEvidenceDecision
    {
        public NameEvidenceOutcome Outcome { get; set; }
        public Guid PatientId { get; set; }
        public string Reason { get; set; }
        public int ExactNames { get; set; }
        public int WithEvidence { get; set; }
    }

    /// <summary>
    /// Filing an image that carries a name but no birth date: it goes to a chart only when exactly
    /// one visible chart has exactly that name and that chart already holds an image from the same
    /// device taken the same local day (the same visit). Several charts, or one with no such image,
    /// are for a person to decide; no chart yet means waiting for the visit's evidence.
    /// </summary>
    public static class NameAndSameDayRule
    {
        /// <summary>The visible rows whose first and last names equal the file's, ignoring case and outer spaces.</summary>
        public static List<T> ExactNameRows<T>(IEnumerable<T> rows, string firstName, string lastName,
            Func<T, string> first, Func<T, string> last, Func<T, bool> hidden)
        {
            List<T> matches = new List<T>();
            if (rows == null || string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
                return matches;
            foreach (T row in rows)
            {
                if (row == null || hidden(row))
                    continue;
                if (SameName(first(row), firstName) && SameName(last(row), lastName))
                    matches.Add(row);
            }
            return matches;
        }

        /// <summary>True when both chart numbers are known and differ: that chart is someone else.</summary>
        public static bool ChartNumberDisagrees(string fileChartNumber, string rowChartNumber)
        {
            string a = (fileChartNumber ?? string.Empty).Trim();
            string b = (rowChartNumber ?? string.Empty).Trim();
            return a.Length > 0 && b.Length > 0 && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static NameEvidenceDecision Decide(long examMillis, Guid deviceId, IReadOnlyCollection<NameEvidenceCandidate> candidates,
            bool searchReachedCap, long nowMillis, TimeZoneInfo zone)
        {
            List<NameEvidenceCandidate> visible = (candidates ?? new List<NameEvidenceCandidate>()).Where(c => c != null && !c.IsHidden).ToList();
            NameEvidenceDecision decision = new NameEvidenceDecision { ExactNames = visible.Count };
            if (searchReachedCap)
            {
                decision.Outcome = NameEvidenceOutcome.NeedsPerson;
                decision.Reason = "name-search-capped";
                return decision;
            }
            if (examMillis <= 0)
            {
                decision.Outcome = visible.Count == 0 ? NameEvidenceOutcome.WaitForEvidence : NameEvidenceOutcome.NeedsPerson;
                decision.Reason = "no-exam-time";
                return decision;
            }
            List<NameEvidenceCandidate> withEvidence = visible.Where(c => HasSameVisitImage(c, examMillis, deviceId, zone)).ToList();
            decision.WithEvidence = withEvidence.Count;
            if (withEvidence.Count == 1)
            {
                decision.Outcome = NameEvidenceOutcome.Attach;
                decision.PatientId = withEvidence[0].Id;
                decision.Reason = visible.Count == 1 ? "one-chart-same-visit" : "one-of-several-same-visit";
                return decision;
            }
            if (withEvidence.Count > 1)
            {
                decision.Outcome = NameEvidenceOutcome.NeedsPerson;
                decision.Reason = "several-charts-same-visit";
                return decision;
            }
            bool visitOpen = Math.Abs(nowMillis - examMillis) < TimeSpan.FromHours(24).TotalMilliseconds;
            decision.Outcome = visitOpen ? NameEvidenceOutcome.WaitForEvidence : NameEvidenceOutcome.NeedsPerson;
            decision.Reason = visible.Count == 0
                ? (visitOpen ? "no-chart-yet" : "no-chart-visit-closed")
                : (visitOpen ? "no-same-visit-image-yet" : "no-same-visit-image");
            return decision;
        }

        /// <summary>
        /// True when a newly saved image (its name, time and device) is the evidence a waiting file needs:
        /// same name, same device, same local day.
        /// </summary>
        public static bool CouldProve(string waitingFirst, string waitingLast, long waitingExamMillis, Guid waitingDeviceId,
            string savedFirst, string savedLast, long savedCaptureMillis, Guid savedDeviceId, TimeZoneInfo zone)
        {
            return SameName(waitingFirst, savedFirst) && SameName(waitingLast, savedLast)
                && waitingExamMillis > 0 && savedCaptureMillis > 0
                && waitingDeviceId != Guid.Empty && waitingDeviceId == savedDeviceId
                && SameLocalDay(waitingExamMillis, savedCaptureMillis, zone);
        }

        private static bool HasSameVisitImage(NameEvidenceCandidate candidate, long examMillis, Guid deviceId, TimeZoneInfo zone)
        {
            if (candidate.Images == null || deviceId == Guid.Empty)
                return false;
            return candidate.Images.Any(i => i != null && !i.IsHidden && i.DeviceId == deviceId && i.CaptureMillis > 0
                && SameLocalDay(i.CaptureMillis, examMillis, zone));
        }

        private static bool SameLocalDay(long aMillis, long bMillis, TimeZoneInfo zone)
        {
            TimeZoneInfo z = zone ?? TimeZoneInfo.Utc;
            DateTime a = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(aMillis), z).Date;
            DateTime b = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(bMillis), z).Date;
            return a == b;
        }

        private static bool SameName(string a, string b)
        {
            string x = (a ?? string.Empty).Trim();
            string y = (b ?? string.Empty).Trim();
            return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
