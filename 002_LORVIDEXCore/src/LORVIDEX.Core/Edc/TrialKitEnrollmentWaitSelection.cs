/*
 * Merges candidate rows that name the same subject and picks which of those subjects to work on
 * next. Rows match on the trimmed subject, ignoring case, and each merged row keeps a summary of
 * its group. Select filters the merged list by the transport-backoff flags, sorts it with Order
 * and caps it at maxSubjects. It also returns the re-armed subjects that were left out, in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// Work selection for TrialKit subjects held in enrollment wait.
    /// </summary>
    public static class TrialKitEnrollmentWaitSelection
    {
        public sealed class SubjectCandidate
        {
            public string Subject { get; set; }
            public bool ReArmed { get; set; }
            public bool Due { get; set; }
            public DateTime OldestLastChecked { get; set; }
        }

        public sealed class Result
        {
            internal Result(IReadOnlyList<SubjectCandidate> selected, IReadOnlyList<SubjectCandidate> reArmedNotSelected)
            {
                Selected = selected;
                ReArmedNotSelected = reArmedNotSelected;
            }

            public IReadOnlyList<SubjectCandidate> Selected { get; }
            public IReadOnlyList<SubjectCandidate> ReArmedNotSelected { get; }
        }

        public static Result Select(
            IEnumerable<SubjectCandidate> candidates,
            bool transportBackoff,
            bool backoffBypassedByPerson,
            int maxSubjects)
        {
            if (candidates == null) throw new ArgumentNullException("candidates");
            // Rows with a null or blank subject are dropped before grouping. For example, "ABC "
            // and "abc" form one group. Its Subject is the ordinally smallest trimmed spelling,
            // which is "ABC" because uppercase sorts before lowercase. ReArmed and Due are true if
            // any row has them, and OldestLastChecked is the earliest value in the group.
            List<SubjectCandidate> ordinal = candidates
                .Where(candidate => candidate != null && !string.IsNullOrWhiteSpace(candidate.Subject))
                .GroupBy(candidate => candidate.Subject.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => new SubjectCandidate
                {
                    Subject = group.Select(candidate => candidate.Subject.Trim()).OrderBy(subject => subject, StringComparer.Ordinal).First(),
                    ReArmed = group.Any(candidate => candidate.ReArmed),
                    Due = group.Any(candidate => candidate.Due),
                    OldestLastChecked = group.Min(candidate => candidate.OldestLastChecked)
                })
                .ToList();

            IEnumerable<SubjectCandidate> selectableSet;
            // Without backoff, a subject qualifies if it is re-armed or due. During backoff, only
            // re-armed subjects qualify, and only when backoffBypassedByPerson is set; otherwise
            // nothing is selected.
            if (!transportBackoff)
            {
                selectableSet = ordinal.Where(candidate => candidate.ReArmed || candidate.Due);
            }
            else
            {
                selectableSet = backoffBypassedByPerson
                    ? ordinal.Where(candidate => candidate.ReArmed)
                    : Enumerable.Empty<SubjectCandidate>();
            }

            // A negative maxSubjects is clamped to 0, which selects nothing. A cap larger than the
            // count returns every qualifying subject.
            List<SubjectCandidate> selected = Order(selectableSet)
                .Take(Math.Max(0, maxSubjects))
                .ToList();
            HashSet<string> selectedSubjects = new HashSet<string>(
                selected.Select(candidate => candidate.Subject),
                StringComparer.OrdinalIgnoreCase);
            // The lookup ignores case, matching how subjects were grouped. During backoff with no
            // bypass, every re-armed subject ends up here.
            List<SubjectCandidate> reArmedNotSelected = Order(ordinal.Where(candidate =>
                    candidate.ReArmed && !selectedSubjects.Contains(candidate.Subject)))
                .ToList();
            return new Result(selected.AsReadOnly(), reArmedNotSelected.AsReadOnly());
        }

        /// <summary>
        /// Re-armed subjects sort first, then the oldest check comes first. Subject order, first
        /// ignoring case and then ordinal, breaks ties so the result is deterministic.
        /// </summary>
        private static IOrderedEnumerable<SubjectCandidate> Order(IEnumerable<SubjectCandidate> candidates)
        {
            return candidates
                .OrderByDescending(candidate => candidate.ReArmed)
                .ThenBy(candidate => candidate.OldestLastChecked)
                .ThenBy(candidate => candidate.Subject, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Subject, StringComparer.Ordinal);
        }
    }
}
