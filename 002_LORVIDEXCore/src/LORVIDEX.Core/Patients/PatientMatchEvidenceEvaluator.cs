/*
 * Decides whether incoming patient identity claims attach to an existing patient, fall through, go
 * to a review queue, or mint a new patient. Evaluate turns each visible candidate into a
 * PatientCandidateMatchEvidence record of name, EMR and date-of-birth flags. It then walks fixed
 * tiers in order: exact name plus EMR or DOB day, then first/last swapped name plus EMR or DOB
 * day, then name alone, else mint. The first tier that applies returns, and every result carries
 * the whole evidence list, the claims source and a reason string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Patients
{
    public static class PatientMatchEvidenceEvaluator
    {
        /// <summary>
        /// IsKnownDob treats this value, like null and 0, as an unknown date of birth.
        /// </summary>
        public const long NoDobPlaceholderMillis = -3885360000000L;
        /// <summary>
        /// MintReason is set only on the final MintNew branch of Evaluate; a mint caused by a
        /// disabled review queue leaves it null.
        /// </summary>
        public const string MintReasonNoCandidate = "no-candidate";
        public const string MintReasonDobConflictAllCandidates = "dob-conflict-all-candidates";

        /// <summary>
        /// 86,400,000, the width of the inclusive DOB-day window in IsLegacyDobDayMatch.
        /// </summary>
        private const long MillisecondsPerDay = 24L * 60 * 60 * 1000;

        public static PatientMatchResult Evaluate(
            PatientIdentityClaims claims,
            IEnumerable<PatientMatchCandidate> candidates,
            bool reviewQueueEnabled = false)
        {
            // Null claims throw, while null candidates are treated as an empty list and end in
            // MintNew with the no-candidate reason.
            if (claims == null)
            {
                throw new ArgumentNullException("claims");
            }

            // Null and hidden candidates are dropped before evidence is built, so they can neither
            // match nor appear in the result's evidence; input order is kept, which the
            // first-match selection below depends on.
            List<PatientCandidateMatchEvidence> evidence = (candidates ?? new List<PatientMatchCandidate>())
                .Where(candidate => candidate != null && !candidate.IsHidden)
                .Select(candidate => BuildCandidateEvidence(claims, candidate))
                .ToList();

            // Direct name alone is not enough here; the candidate also needs an exact EMR or a
            // DOB-day match.
            List<PatientCandidateMatchEvidence> legacyDirect = evidence
                .Where(item => item.DirectNameExact && (item.EmrExact || item.DobDayExact))
                .ToList();
            PatientCandidateMatchEvidence selectedDirect = SelectLegacyDirectMatch(claims, legacyDirect);
            if (selectedDirect != null)
            {
                return BuildResult(
                    PatientMatchTier.T1Exact,
                    PatientMatchDisposition.AttachExisting,
                    selectedDirect.Candidate,
                    claims,
                    evidence,
                    reviewQueueEnabled,
                    reason: "exact-name-with-emr-or-dob-day");
            }

            // Several direct matches with no single winner stop the search with FallThrough and no
            // patient, instead of trying swapped names or minting; so later steps never see a
            // direct-name item with EMR or DOB-day evidence.
            if (legacyDirect.Count > 0)
            {
                return BuildResult(
                    PatientMatchTier.None,
                    PatientMatchDisposition.FallThrough,
                    null,
                    claims,
                    evidence,
                    reviewQueueEnabled,
                    reason: "legacy-direct-match-ambiguous");
            }

            // SelectStrongest returns a candidate for any non-empty list, so any swapped-name item
            // with EMR or DOB-day evidence attaches here.
            PatientCandidateMatchEvidence selectedSwapped = SelectStrongest(evidence
                .Where(item => item.SwappedNameExact && (item.EmrExact || item.DobDayExact))
                .ToList());
            if (selectedSwapped != null)
            {
                return BuildResult(
                    PatientMatchTier.T2SwappedName,
                    PatientMatchDisposition.AttachExisting,
                    selectedSwapped.Candidate,
                    claims,
                    evidence,
                    reviewQueueEnabled,
                    reason: "swapped-name-with-emr-or-dob-day");
            }

            // After the two returns above, no item in this list has EmrExact or DobDayExact, so
            // the next filter in effect only removes items whose known DOBs contradict.
            var nameOnly = evidence
                .Where(item => item.DirectNameExact || item.SwappedNameExact)
                .ToList();
            var nameOnlyWithoutIdentityEvidence = nameOnly
                .Where(item => !item.EmrExact && !item.DobDayExact && !item.DobContradiction)
                .ToList();
            if (nameOnlyWithoutIdentityEvidence.Count > 0)
            {
                // With two or more review candidates no patient is named, only the tier and
                // disposition.
                PatientMatchCandidate reviewCandidate = nameOnlyWithoutIdentityEvidence.Count == 1
                    ? nameOnlyWithoutIdentityEvidence[0].Candidate
                    : null;
                // The tier stays T3ReviewQueue even when the queue is disabled; only disposition
                // and reason change.
                return BuildResult(
                    PatientMatchTier.T3ReviewQueue,
                    reviewQueueEnabled
                        ? PatientMatchDisposition.RouteToReview
                        : PatientMatchDisposition.MintNew,
                    reviewCandidate,
                    claims,
                    evidence,
                    reviewQueueEnabled,
                    reason: reviewQueueEnabled
                        ? "order-invariant-name-needs-review"
                        : "order-invariant-name-review-disabled");
            }

            // Because the review branch did not return, every remaining name-only item has a DOB
            // contradiction, so this is true exactly when nameOnly is non-empty. Example: claim
            // Ann Lee with a known DOB, one candidate Ann Lee with a known DOB on another day and
            // no EMR, gives dob-conflict-all-candidates.
            bool dobContradictionOnly = nameOnly.Count > 0
                && nameOnly.All(item => item.DobContradiction);
            return BuildResult(
                PatientMatchTier.None,
                PatientMatchDisposition.MintNew,
                null,
                claims,
                evidence,
                reviewQueueEnabled,
                mintReason: dobContradictionOnly
                    ? MintReasonDobConflictAllCandidates
                    : MintReasonNoCandidate,
                reason: dobContradictionOnly
                    ? "all-order-invariant-name-candidates-have-explicit-dob-conflicts"
                    : "no-order-invariant-name-candidate");
        }

        /// <summary>
        /// Wraps the tier, disposition and chosen patient with the evidence for every visible
        /// candidate, the claims source, the review flag and the reason, which becomes
        /// Evidence.Summary.
        /// </summary>
        private static PatientMatchResult BuildResult(
            PatientMatchTier tier,
            PatientMatchDisposition disposition,
            PatientMatchCandidate patient,
            PatientIdentityClaims claims,
            IReadOnlyList<PatientCandidateMatchEvidence> candidateEvidence,
            bool reviewQueueEnabled,
            string mintReason = null,
            string reason = null)
        {
            var evidence = new PatientMatchEvidence(
                claims.Source,
                reviewQueueEnabled,
                candidateEvidence,
                mintReason,
                reason);
            return new PatientMatchResult(tier, disposition, patient, evidence);
        }

        private static PatientCandidateMatchEvidence BuildCandidateEvidence(
            PatientIdentityClaims claims,
            PatientMatchCandidate candidate)
        {
            // Both name checks compare case-insensitively without trimming, and need all four
            // parts to be non-blank. A candidate whose first and last names are equal can set both
            // flags.
            bool directName = NamesExact(
                claims.FirstName,
                claims.LastName,
                candidate.FirstName,
                candidate.LastName);
            bool swappedName = NamesExact(
                claims.FirstName,
                claims.LastName,
                candidate.LastName,
                candidate.FirstName);
            // Unlike names, EMR ids must match ordinally with case; a blank id on either side
            // never matches.
            bool emr = HasText(claims.EmrId)
                && HasText(candidate.EmrId)
                && string.Equals(claims.EmrId, candidate.EmrId, StringComparison.Ordinal);
            bool claimDobKnown = IsKnownDob(claims.DobMillis);
            bool candidateDobKnown = IsKnownDob(candidate.DobMillis);
            bool dobDay = claimDobKnown && candidateDobKnown
                && IsLegacyDobDayMatch(claims.DobMillis.Value, candidate.DobMillis.Value);
            // A contradiction needs both DOBs known and outside the day window; an unknown DOB on
            // either side gives neither a match nor a contradiction.
            bool dobContradiction = claimDobKnown && candidateDobKnown && !dobDay;
            return new PatientCandidateMatchEvidence(
                candidate,
                directName,
                swappedName,
                emr,
                dobDay,
                claimDobKnown,
                candidateDobKnown,
                dobContradiction);
        }

        /// <summary>
        /// Picks one winner among direct matches, or returns null to signal ambiguity to Evaluate.
        /// </summary>
        private static PatientCandidateMatchEvidence SelectLegacyDirectMatch(
            PatientIdentityClaims claims,
            IReadOnlyList<PatientCandidateMatchEvidence> matches)
        {
            if (matches.Count == 0)
            {
                return null;
            }
            if (matches.Count == 1)
            {
                return matches[0];
            }

            PatientCandidateMatchEvidence partialIdentity = null;
            int partialIdentityCount = 0;
            foreach (PatientCandidateMatchEvidence match in matches)
            {
                // Exact millisecond equality, stricter than the day window behind DobDayExact, and
                // checked without IsKnownDob.
                bool dobExact = claims.DobMillis.HasValue
                    && match.Candidate.DobMillis.HasValue
                    && claims.DobMillis.Value == match.Candidate.DobMillis.Value;
                if (match.EmrExact && dobExact)
                {
                    // The first candidate in list order with both EMR and exact DOB wins at once.
                    return match;
                }
                if (match.EmrExact || dobExact)
                {
                    partialIdentity = match;
                    partialIdentityCount++;
                }
            }
            // Example: two matches that each have only an exact EMR give a count of 2, so null is
            // returned and Evaluate reports legacy-direct-match-ambiguous.
            return partialIdentityCount == 1 ? partialIdentity : null;
        }

        /// <summary>
        /// Preference is EMR plus DOB day, then EMR alone, then the first item; ties go to the
        /// earliest candidate in input order.
        /// </summary>
        private static PatientCandidateMatchEvidence SelectStrongest(
            IReadOnlyList<PatientCandidateMatchEvidence> matches)
        {
            if (matches.Count == 0)
            {
                return null;
            }
            return matches.FirstOrDefault(match => match.EmrExact && match.DobDayExact)
                ?? matches.FirstOrDefault(match => match.EmrExact)
                ?? matches[0];
        }

        /// <summary>
        /// Claim first and last are compared against whichever candidate fields the caller passes,
        /// which is how the swapped-order check reuses this.
        /// </summary>
        private static bool NamesExact(
            string claimFirst,
            string claimLast,
            string candidateFirst,
            string candidateLast)
        {
            return HasText(claimFirst)
                && HasText(claimLast)
                && HasText(candidateFirst)
                && HasText(candidateLast)
                && string.Equals(claimFirst, candidateFirst, StringComparison.OrdinalIgnoreCase)
                && string.Equals(claimLast, candidateLast, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasText(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Null, 0 and NoDobPlaceholderMillis all count as unknown.
        /// </summary>
        private static bool IsKnownDob(long? dobMillis)
        {
            return dobMillis.HasValue
                && dobMillis.Value != 0
                && dobMillis.Value != NoDobPlaceholderMillis;
        }

        /// <summary>
        /// The window is anchored to the candidate's day only: with a floor of D, claims from D
        /// through D + 86,400,000 inclusive match, while D - 1 does not.
        /// </summary>
        private static bool IsLegacyDobDayMatch(long claimDobMillis, long candidateDobMillis)
        {
            long candidateDayStart = DobDayMath.FloorToUtcDay(candidateDobMillis);
            return claimDobMillis >= candidateDayStart
                && claimDobMillis <= candidateDayStart + MillisecondsPerDay;
        }
    }

    /// <summary>
    /// Incoming identity to be matched; only Source passes unchanged into the result evidence.
    /// </summary>
    public sealed class PatientIdentityClaims
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DobMillis { get; set; }
        public string EmrId { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// An existing patient record offered for matching; candidates with IsHidden set are skipped
    /// entirely.
    /// </summary>
    public sealed class PatientMatchCandidate
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DobMillis { get; set; }
        public string EmrId { get; set; }
        public bool IsHidden { get; set; }
    }

    /// <summary>
    /// Flags computed once per visible candidate by BuildCandidateEvidence; every tier decision in
    /// Evaluate reads these rather than recomparing fields.
    /// </summary>
    public sealed class PatientCandidateMatchEvidence
    {
        internal PatientCandidateMatchEvidence(
            PatientMatchCandidate candidate,
            bool directNameExact,
            bool swappedNameExact,
            bool emrExact,
            bool dobDayExact,
            bool claimDobKnown,
            bool candidateDobKnown,
            bool dobContradiction)
        {
            Candidate = candidate;
            DirectNameExact = directNameExact;
            SwappedNameExact = swappedNameExact;
            EmrExact = emrExact;
            DobDayExact = dobDayExact;
            ClaimDobKnown = claimDobKnown;
            CandidateDobKnown = candidateDobKnown;
            DobContradiction = dobContradiction;
        }

        public PatientMatchCandidate Candidate { get; }
        public bool DirectNameExact { get; }
        public bool SwappedNameExact { get; }
        public bool EmrExact { get; }
        public bool DobDayExact { get; }
        public bool ClaimDobKnown { get; }
        public bool CandidateDobKnown { get; }
        public bool DobContradiction { get; }
    }

    /// <summary>
    /// Candidates holds evidence for every visible candidate, not just the chosen one, so callers
    /// can see why others were rejected.
    /// </summary>
    public sealed class PatientMatchEvidence
    {
        internal PatientMatchEvidence(
            string source,
            bool reviewQueueEnabled,
            IReadOnlyList<PatientCandidateMatchEvidence> candidates,
            string mintReason,
            string summary)
        {
            Source = source;
            ReviewQueueEnabled = reviewQueueEnabled;
            Candidates = candidates;
            MintReason = mintReason;
            Summary = summary;
        }

        public string Source { get; }
        public bool ReviewQueueEnabled { get; }
        public IReadOnlyList<PatientCandidateMatchEvidence> Candidates { get; }
        public string MintReason { get; }
        public string Summary { get; }
    }

    /// <summary>
    /// Patient is null for FallThrough, for MintNew and for a review result with more than one
    /// name-only candidate.
    /// </summary>
    public sealed class PatientMatchResult
    {
        internal PatientMatchResult(
            PatientMatchTier tier,
            PatientMatchDisposition disposition,
            PatientMatchCandidate patient,
            PatientMatchEvidence evidence)
        {
            Tier = tier;
            Disposition = disposition;
            Patient = patient;
            Evidence = evidence;
        }

        public PatientMatchTier Tier { get; }
        public PatientMatchDisposition Disposition { get; }
        public PatientMatchCandidate Patient { get; }
        public PatientMatchEvidence Evidence { get; }
    }
}
