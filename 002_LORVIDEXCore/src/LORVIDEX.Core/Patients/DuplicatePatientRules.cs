using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Patients
{
    /// <summary>A patient row as the duplicate check sees it.</summary>
    public sealed class DuplicatePatientRow
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmrId { get; set; }
        public long DobMillis { get; set; }
        public bool IsHidden { get; set; }
    }

    /// <summary>Two patient rows believed to be the same patient, and why.</summary>
    public sealed class DuplicatePatientCandidate
    {
        public Guid PatientIdA { get; set; }
        public Guid PatientIdB { get; set; }
        public DuplicateMatchReason Reason { get; set; }

        public bool Involves(Guid patientId)
        {
            return patientId != Guid.Empty && (PatientIdA == patientId || PatientIdB == patientId);
        }

        /// <summary>The pair's key, the same whichever row comes first.</summary>
        public string Key
        {
            get
            {
                string a = PatientIdA.ToString("N"), b = PatientIdB.ToString("N");
                return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
            }
        }
    }

    /// <summary>
    /// Which visible patient rows are the same patient twice: the same EMR id (<see cref="DuplicateMatchReason.EmrExact"/>),
    /// or the same first and last name and birth day (<see cref="DuplicateMatchReason.NameAndDob"/>). Text compares trimmed,
    /// case-insensitive and with runs of blanks as one.
    /// </summary>
    public static class DuplicatePatientRules
    {
        private static readonly Regex sBlanks = new Regex(@"\s+");

        /// <summary>The text as compared: trimmed, upper case, blanks collapsed; null when nothing is left.</summary>
        public static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return sBlanks.Replace(value.Trim(), " ").ToUpperInvariant();
        }

        public static List<DuplicatePatientCandidate> FindCandidates(IEnumerable<DuplicatePatientRow> rows)
        {
            List<DuplicatePatientRow> visible = (rows ?? Enumerable.Empty<DuplicatePatientRow>())
                .Where(r => r != null && !r.IsHidden && r.Id != Guid.Empty)
                .GroupBy(r => r.Id).Select(g => g.First()).ToList();
            var found = new Dictionary<string, DuplicatePatientCandidate>(StringComparer.Ordinal);

            foreach (var sameEmr in visible.Where(r => NormalizeText(r.EmrId) != null).GroupBy(r => NormalizeText(r.EmrId)))
                AddPairs(found, sameEmr.ToList(), DuplicateMatchReason.EmrExact);

            foreach (var sameNameDob in visible
                .Where(r => r.DobMillis != 0 && NormalizeText(r.FirstName) != null && NormalizeText(r.LastName) != null)
                .GroupBy(r => NormalizeText(r.LastName) + "|" + NormalizeText(r.FirstName) + "|" + DateTimeOffset.FromUnixTimeMilliseconds(r.DobMillis).UtcDateTime.Date.Ticks))
                AddPairs(found, sameNameDob.ToList(), DuplicateMatchReason.NameAndDob);

            return found.Values.ToList();
        }

        private static void AddPairs(Dictionary<string, DuplicatePatientCandidate> found, List<DuplicatePatientRow> group, DuplicateMatchReason reason)
        {
            for (int i = 0; i < group.Count; i++)
            {
                for (int j = i + 1; j < group.Count; j++)
                {
                    var candidate = new DuplicatePatientCandidate { PatientIdA = group[i].Id, PatientIdB = group[j].Id, Reason = reason };
                    if (!found.ContainsKey(candidate.Key))
                        found[candidate.Key] = candidate;
                }
            }
        }
    }
}
