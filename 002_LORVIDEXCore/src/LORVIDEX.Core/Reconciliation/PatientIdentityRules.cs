using System;

namespace LORVIDEX.Core.Reconciliation
{
    /// <summary>
    /// Pure, Windows.*-free identity scoring for the provisional->reconciled
    /// transition, so the classification is verifiable off-device.
    /// </summary>
    public static class PatientIdentityRules
    {
        public const string VerdictAutoMatched = "auto-matched";
        public const string VerdictNeedsReview = "needs-review";

        public const string TierEmrAndDob = "T1";
        public const string TierEmrNameDobMissing = "T2";
        public const string TierDobAndName = "T3";
        public const string TierWeakSignal = "T4";
        public const string TierConflictingIdentifier = "T-conflict-dob";

        public static string NormalizeIdentityText(string value)
        {
            return String.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
        }

        public static string NormalizeEmrId(string value, bool ignoreLeadingZeros)
        {
            var normalized = NormalizeIdentityText(value);
            if (normalized == null)
            {
                return null;
            }
            if (!ignoreLeadingZeros)
            {
                return normalized;
            }
            var trimmed = normalized.TrimStart('0');
            return trimmed.Length == 0 ? "0" : trimmed;
        }

        /// <summary>
        /// Device name vs the reconciled patient's name. Last name is the
        /// hard gate and must match exactly. First name is weak evidence by
        /// design (nicknames, a single captured initial): a missing first
        /// name or a matching initial agrees.
        /// </summary>
        public static bool NamesAgree(
            string deviceLast, string deviceFirst,
            string patientLast, string patientFirst)
        {
            var normalizedDeviceLast = NormalizeIdentityText(deviceLast);
            var normalizedPatientLast = NormalizeIdentityText(patientLast);
            if (normalizedDeviceLast == null || !String.Equals(normalizedDeviceLast, normalizedPatientLast, StringComparison.Ordinal))
            {
                return false;
            }

            var normalizedDeviceFirst = NormalizeIdentityText(deviceFirst);
            var normalizedPatientFirst = NormalizeIdentityText(patientFirst);
            if (normalizedDeviceFirst == null || normalizedPatientFirst == null)
            {
                return true;
            }
            return String.Equals(normalizedDeviceFirst, normalizedPatientFirst, StringComparison.Ordinal)
                || normalizedDeviceFirst[0] == normalizedPatientFirst[0];
        }

        /// <summary>
        /// One application of the scoring table. Any DOB or EMR conflict
        /// forces needs-review regardless of how much name agreement exists.
        /// autoMatchEnabled demotes an otherwise auto-matched outcome back to
        /// needs-review — it never changes the tier label itself, and a
        /// conflict-driven needs-review is unaffected by the toggle.
        /// </summary>
        public static TierClassification Classify(
            bool emrAgrees,
            bool emrConflict,
            bool dobAgrees,
            bool dobConflict,
            bool dobMissing,
            bool nameAgrees,
            bool autoMatchEnabled)
        {
            string verdict;
            string tier;

            if ((dobConflict || emrConflict))
            {
                verdict = VerdictNeedsReview;
                tier = TierConflictingIdentifier;
            }
            else if (emrAgrees && dobAgrees)
            {
                verdict = VerdictAutoMatched;
                tier = TierEmrAndDob;
            }
            else if (emrAgrees && dobMissing && nameAgrees)
            {
                verdict = VerdictAutoMatched;
                tier = TierEmrNameDobMissing;
            }
            else if (dobAgrees && nameAgrees)
            {
                verdict = VerdictNeedsReview;
                tier = TierDobAndName;
            }
            else
            {
                verdict = VerdictNeedsReview;
                tier = TierWeakSignal;
            }

            var demoted = false;
            if (verdict == VerdictAutoMatched && !autoMatchEnabled)
            {
                verdict = VerdictNeedsReview;
                demoted = true;
            }

            return new TierClassification(verdict, tier, demoted);
        }
    }

    public sealed class TierClassification
    {
        public TierClassification(string verdict, string tier, bool demotedBySetting)
        {
            Verdict = verdict;
            Tier = tier;
            DemotedBySetting = demotedBySetting;
        }

        public string Verdict { get; }
        public string Tier { get; }
        public bool DemotedBySetting { get; }
    }
}
