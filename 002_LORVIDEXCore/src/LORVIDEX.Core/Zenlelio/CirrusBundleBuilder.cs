/*
 * Sorts scanned objects into per-series acquisitions and links each analysis object to the
 * acquisitions it belongs to. Build groups non-analysis objects by patient and series UID, orders
 * each group, has CirrusRoleClassifier classify it, and wraps it in a CirrusAcquisition indexed by
 * its LinkKey. Each analysis is then looked up by the key AnalysisKey builds, narrowed by
 * NarrowToConstituentCube, and attached to every remaining target. SurfaceAnalysesFor later
 * filters an acquisition's analyses using the same series-number rule.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    public static class CirrusBundleBuilder
    {
        public static CirrusBundleSet Build(IEnumerable<CirrusObject> objects)
        {
            var acquisitions = new List<CirrusAcquisition>();
            var rawAnalyses = new List<CirrusObject>();
            var unrecognized = new List<CirrusObject>();

            // groupOrder records keys in first-seen order, so acquisitions come out in input order
            // rather than in dictionary order.
            var groups = new Dictionary<string, List<CirrusObject>>(System.StringComparer.Ordinal);
            var groupOrder = new List<string>();
            foreach (var o in objects ?? Enumerable.Empty<CirrusObject>())
            {
                if (o == null) continue;
                // Kind is checked before the series UID, so an analysis lacking a series UID is
                // still treated as an analysis.
                if (o.Kind == CirrusSopKind.Analysis) rawAnalyses.Add(o);
                else if (o.Kind == CirrusSopKind.Unknown || string.IsNullOrEmpty(o.SeriesInstanceUid))
                    unrecognized.Add(o);
                else
                {
                    // The separator character keeps patient "ab" with series "c" apart from
                    // patient "a" with series "bc".
                    var key = (o.PatientId ?? string.Empty) + "\u0001" + o.SeriesInstanceUid;
                    List<CirrusObject> list;
                    if (!groups.TryGetValue(key, out list))
                    {
                        list = new List<CirrusObject>();
                        groups[key] = list;
                        groupOrder.Add(key);
                    }
                    list.Add(o);
                }
            }

            var acqByLink = new Dictionary<string, List<CirrusAcquisition>>(System.StringComparer.Ordinal);
            foreach (var key in groupOrder)
            {
                // Objects without an instance number sort last and path breaks ties, e.g.
                // instances 3, none, 1 become 1, 3, none.
                var ordered = groups[key]
                    .OrderBy(o => o.InstanceNumber ?? int.MaxValue)
                    .ThenBy(o => o.Path ?? string.Empty, System.StringComparer.Ordinal)
                    .ToList();
                CirrusRoleClassifier.ClassifySeries(ordered);
                // Every group holds at least one object, so ordered[0] exists.
                var acq = new CirrusAcquisition(ordered[0].PatientId ?? string.Empty, ordered[0].SeriesInstanceUid, ordered);
                acquisitions.Add(acq);
                List<CirrusAcquisition> bucket;
                // Several acquisitions can share one link key, so each key maps to a list.
                if (!acqByLink.TryGetValue(acq.LinkKey, out bucket)) acqByLink[acq.LinkKey] = bucket = new List<CirrusAcquisition>();
                bucket.Add(acq);
            }

            var unlinked = new List<CirrusObject>();
            var ambiguous = new List<CirrusObject>();
            foreach (var a in rawAnalyses)
            {
                // The role is set even when the analysis ends up unlinked.
                a.Role = CirrusRole.Analysis;
                List<CirrusAcquisition> targets;
                // An analysis without a procedure-step start time stays unlinked even when its key
                // would match.
                if (!acqByLink.TryGetValue(AnalysisKey(a), out targets) ||
                    string.IsNullOrEmpty(a.PerformedProcedureStepStartTime))
                {
                    unlinked.Add(a);
                    continue;
                }
                targets = NarrowToConstituentCube(a, targets);
                // Analyses still matching several acquisitions after narrowing are attached to all
                // of them and are also recorded as ambiguous.
                if (targets.Count > 1) ambiguous.Add(a);
                foreach (var t in targets) t.AnalysisList.Add(a);
            }

            return new CirrusBundleSet
            {
                Acquisitions = acquisitions,
                UnlinkedAnalyses = unlinked,
                AmbiguousAnalyses = ambiguous,
                Unrecognized = unrecognized
            };
        }

        /// <summary>
        /// A MontageCONSTITUENT's own Volume Cube carries the same per-file identity the analysis targets, so
        /// a constituent's grid references match several cubes of one montage. When exactly one member is the
        /// cube named by the grid, that narrowing is definite â€” and without it the constituent, which is not a
        /// drawable surface, would count as ambiguous.
        /// </summary>
        internal static List<CirrusAcquisition> NarrowToConstituentCube(CirrusObject analysis, List<CirrusAcquisition> targets)
        {
            if (targets == null || targets.Count < 2 || analysis == null || !analysis.IsMontageConstituent)
                return targets;
            // E.g. targets with series 1, 2 and 3 and montage index 2 leave only the series-2
            // acquisition; zero or two matches keep the whole list.
            var own = targets.Where(t => SeriesNumberOf(t) == analysis.MontageIndex).ToList();
            return own.Count == 1 ? own : targets;
        }

        public static IReadOnlyList<CirrusObject> SurfaceAnalysesFor(CirrusAcquisition acquisition)
        {
            if (acquisition == null) return new CirrusObject[0];
            var series = SeriesNumberOf(acquisition);
            // Combined montage analyses are dropped; a constituent is kept only when this
            // acquisition's series number is known and equals its montage index.
            return acquisition.Analyses
                .Where(a => !a.IsMontageCombined && (!a.IsMontageConstituent || (series.HasValue && series == a.MontageIndex)))
                .ToList();
        }

        /// <summary>Series number is taken from the cube when it has one; otherwise any object that has one
        /// stands in for the acquisition.</summary>
        private static int? SeriesNumberOf(CirrusAcquisition acquisition)
        {
            var cube = acquisition.Cube;
            if (cube != null && cube.SeriesNumber.HasValue) return cube.SeriesNumber;
            // Yields null when no object carries a series number.
            return acquisition.Objects.Select(o => o.SeriesNumber).FirstOrDefault(n => n.HasValue);
        }

        public static string AnalysisKey(CirrusObject analysis)
        {
            return Key(analysis.PatientId, analysis.StudyInstanceUid, analysis.Laterality,
                analysis.PerformedProcedureStepStartDate, analysis.PerformedProcedureStepStartTime);
        }

        internal static string Key(string patientId, string studyUid, string laterality, string ppsDate, string ppsTime)
        {
            // Laterality is upper-cased, so "r" and "R" give the same key; a null field and an
            // empty one also give the same key.
            return (patientId ?? string.Empty) + "\u0001" + (studyUid ?? string.Empty)
                   + "\u0001" + (laterality ?? string.Empty).ToUpperInvariant()
                   + "\u0001" + (ppsDate ?? string.Empty) + "\u0001" + (ppsTime ?? string.Empty);
        }
    }
}
