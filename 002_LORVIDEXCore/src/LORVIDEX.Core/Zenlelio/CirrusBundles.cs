/*
 * Wraps one acquisition's objects and exposes identifying fields read from a representative
 * object. LinkKey passes patient, study, laterality, start date and start time to
 * CirrusBundleBuilder.Key. Analyses starts empty; internal code adds to it through AnalysisList.
 * CirrusBundleSet carries the acquisitions alongside analyses left unlinked or ambiguous, and
 * objects not recognized.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One acquisition and its analyses, linked by patient, study, laterality,
    /// start date and start time.
    /// </summary>
    public sealed class CirrusAcquisition
    {
        internal CirrusAcquisition(string patientId, string seriesInstanceUid, List<CirrusObject> objects)
        {
            PatientId = patientId;
            SeriesInstanceUid = seriesInstanceUid;
            Objects = objects;
            Analyses = new List<CirrusObject>();

            // Prefers the first object with a non-empty start time, else objects[0]; an empty list
            // therefore throws.
            var any = objects.FirstOrDefault(o => !string.IsNullOrEmpty(o.PerformedProcedureStepStartTime))
                      ?? objects[0];
            // Null fields become empty strings, so LinkKey never receives null from these
            // properties.
            StudyInstanceUid = any.StudyInstanceUid ?? string.Empty;
            Laterality = any.Laterality ?? string.Empty;
            PerformedProcedureStepStartDate = any.PerformedProcedureStepStartDate ?? string.Empty;
            PerformedProcedureStepStartTime = any.PerformedProcedureStepStartTime ?? string.Empty;
            ProtocolCodeMeaning = any.ProtocolCodeMeaning ?? string.Empty;
        }

        public string PatientId { get; }
        public string SeriesInstanceUid { get; }
        public string StudyInstanceUid { get; }
        public string Laterality { get; }
        public string PerformedProcedureStepStartDate { get; }
        public string PerformedProcedureStepStartTime { get; }
        public string ProtocolCodeMeaning { get; }

        public IReadOnlyList<CirrusObject> Objects { get; }
        public IReadOnlyList<CirrusObject> Analyses { get; }
        /// <summary>
        /// The cast holds because the constructor always assigns a List; additions made here show
        /// up in Analyses.
        /// </summary>
        internal List<CirrusObject> AnalysisList => (List<CirrusObject>)Analyses;

        /// <summary>
        /// Returns the first object with a matching role, or null when none matches.
        /// </summary>
        public CirrusObject Find(CirrusRole role) => Objects.FirstOrDefault(o => o.Role == role);

        public CirrusObject Cube => Find(CirrusRole.Cube);

        public string LinkKey => CirrusBundleBuilder.Key(
            PatientId, StudyInstanceUid, Laterality, PerformedProcedureStepStartDate, PerformedProcedureStepStartTime);
    }

    public sealed class CirrusBundleSet
    {
        public IReadOnlyList<CirrusAcquisition> Acquisitions { get; internal set; }
        public IReadOnlyList<CirrusObject> UnlinkedAnalyses { get; internal set; }
        public IReadOnlyList<CirrusObject> AmbiguousAnalyses { get; internal set; }
        public IReadOnlyList<CirrusObject> Unrecognized { get; internal set; }
    }
}
