using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Reconciliation;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Another HEYEX series of the same patient: its id, its eye and its local exam time when known.
    /// </summary>
    public sealed class HeyexCloudSibling
    {
        public HeyexCloudSibling(int sid, string eye, DateTime? examLocal)
        {
            Sid = sid;
            Eye = eye;
            ExamLocal = examLocal;
        }

        public int Sid { get; }
        public string Eye { get; }
        public DateTime? ExamLocal { get; }
    }

    /// <summary>
    /// The outcome of one duplicate check, with the numbers it stands on and the first cloud image matched.
    /// </summary>
    public sealed class HeyexCloudDuplicateDecision
    {
        public HeyexCloudDuplicateDecision(bool isDuplicate, int matchedImages, int distinctCaptures, int competingSeries, string why, CloudImageFact firstMatch)
        {
            IsDuplicate = isDuplicate;
            MatchedImages = matchedImages;
            DistinctCaptures = distinctCaptures;
            CompetingSeries = competingSeries;
            Why = why ?? string.Empty;
            FirstMatch = firstMatch;
        }

        /// <summary>True when the distinct captures reach the number of competing series.</summary>
        public bool IsDuplicate { get; }
        /// <summary>How many cloud images matched this series.</summary>
        public int MatchedImages { get; }
        /// <summary>The matched images counted as captures: images closer together than the capture window count once.</summary>
        public int DistinctCaptures { get; }
        /// <summary>1 for the series itself plus every sibling that competes for the same cloud images.</summary>
        public int CompetingSeries { get; }
        /// <summary>The reason for the log: enough / notEnough / noMatch / noTime.</summary>
        public string Why { get; }
        /// <summary>The first matched cloud image, or null when nothing matched.</summary>
        public CloudImageFact FirstMatch { get; }

        /// <summary>Not a duplicate, although some cloud images matched.</summary>
        public bool NoFreeMatch
        {
            get { return !IsDuplicate && MatchedImages > 0; }
        }
    }

    /// <summary>
    /// Decides whether a HEYEX series is already in the cloud: it matches the cloud's Heidelberg images by eye
    /// and capture time, counts the distinct captures among them and compares that with the number of the
    /// patient's series that could claim the same images.
    /// </summary>
    public static class HeyexCloudDuplicatePolicy
    {
        /// <summary>
        /// Cloud images closer together than this count as one capture.
        /// </summary>
        public static readonly TimeSpan SameCaptureWindow = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// The decision, kept whole so the log can say why it was made.
        /// </summary>
        public static HeyexCloudDuplicateDecision Decide(IEnumerable<CloudImageFact> facts, string eye, DateTime? examLocal, IEnumerable<HeyexCloudSibling> siblings)
        {
            if (examLocal == null) return new HeyexCloudDuplicateDecision(false, 0, 0, 1, "noTime", null);
            var all = facts == null ? new List<CloudImageFact>() : facts.Where(IsHeidelbergFact).ToList();
            var matched = MatchAll(all, all, eye, examLocal.Value);
            if (matched.Count == 0) return new HeyexCloudDuplicateDecision(false, 0, 0, 1, "noMatch", null);
            var connectorIds = new HashSet<Guid>(all.Select(f => f.ImageId));
            var competing = 1;
            if (siblings != null)
                foreach (var sibling in siblings)
                    if (sibling != null && Competes(sibling, eye, matched, connectorIds)) competing++;
            var distinct = DistinctCaptures(matched);
            var duplicate = distinct >= competing;
            return new HeyexCloudDuplicateDecision(duplicate, matched.Count, distinct, competing, duplicate ? "enough" : "notEnough", matched[0]);
        }

        /// <summary>
        /// Every cloud image that matches the series: first the direct matches, then the connector uploads, each
        /// image taken at most once.
        /// </summary>
        public static List<CloudImageFact> MatchAll(IList<CloudImageFact> facts, IList<CloudImageFact> connectorFacts, string eye, DateTime examLocal)
        {
            var consumed = new HashSet<Guid>();
            var matched = new List<CloudImageFact>();
            for (CloudImageFact one; facts != null && (one = ImageNet5CloudMatch.FindMatch(facts, true, eye, examLocal, consumed)) != null; ) matched.Add(one);
            for (CloudImageFact one; connectorFacts != null && (one = ImageNet5CloudMatch.FindConnectorUpload(connectorFacts, eye, examLocal, consumed)) != null; ) matched.Add(one);
            return matched;
        }

        /// <summary>
        /// The matched images counted as captures: timed images closer than <see cref="SameCaptureWindow"/> to
        /// the previous one join its capture; date-only images count as at least one capture.
        /// </summary>
        public static int DistinctCaptures(IEnumerable<CloudImageFact> matched)
        {
            if (matched == null) return 0;
            var facts = matched.Where(f => f != null).ToList();
            var clockMinutes = facts.Where(f => !f.IsDateOnly).Select(f => f.CapturedLocal).OrderBy(t => t).ToList();
            var clusters = 0;
            DateTime? previous = null;
            foreach (var minute in clockMinutes)
            {
                if (previous == null || minute - previous.Value > SameCaptureWindow) clusters++;
                previous = minute;
            }
            return Math.Max(clusters, facts.Any(f => f.IsDateOnly) ? 1 : 0);
        }

        /// <summary>
        /// Whether a sibling series could claim one of the matched images. A sibling without an exam time
        /// competes whenever its eye is compatible.
        /// </summary>
        public static bool Competes(HeyexCloudSibling sibling, string eye, IList<CloudImageFact> matched, ISet<Guid> connectorIds)
        {
            if (sibling == null) return false;
            if (sibling.ExamLocal == null) return EyesCompatible(eye, sibling.Eye);
            foreach (var match in matched) {
                var one = new[] { match };
                if (ImageNet5CloudMatch.FindMatch(one, true, sibling.Eye, sibling.ExamLocal, null) != null) return true;
                if (connectorIds != null && connectorIds.Contains(match.ImageId) && ImageNet5CloudMatch.FindConnectorUpload(one, sibling.Eye, sibling.ExamLocal, null) != null) return true;
            }
            return false;
        }

        /// <summary>A cloud image whose device name points at a Heidelberg instrument.</summary>
        public static bool IsHeidelbergFact(CloudImageFact fact)
        {
            if (fact == null || string.IsNullOrWhiteSpace(fact.DeviceName)) return false;
            var device = fact.DeviceName.ToUpperInvariant();
            return device.Contains("HEIDELBERG") || device.Contains("SPECTRALIS") || device.Contains("HEYEX") || device.Contains("HRA");
        }

        private static bool EyesCompatible(string first, string second)
        {
            var firstEye = ImageNet5CloudMatch.NormalizeEye(first);
            var secondEye = ImageNet5CloudMatch.NormalizeEye(second);
            return firstEye == null || secondEye == null || string.Equals(firstEye, secondEye, StringComparison.Ordinal);
        }
    }
}
