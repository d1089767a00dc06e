using System;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>
    /// What an export ties together: one Study, one Frame of Reference, one Series, shared by the
    /// OPT and the OP — generated once per export and passed to both converters.
    /// </summary>
    public sealed class TopconStudyContext
    {
        public string StudyInstanceUid { get; set; }
        public string FrameOfReferenceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string StationName { get; set; }
        public string SourceDatasetIdent { get; set; }

        /// <summary>
        /// Caller-supplied local study instant. This is not UTC, and no offset is embedded.
        /// </summary>
        public DateTime? StudyDateTime { get; set; }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(StudyInstanceUid)) throw new ArgumentException("StudyInstanceUid is required.");
            if (string.IsNullOrWhiteSpace(FrameOfReferenceUid)) throw new ArgumentException("FrameOfReferenceUid is required.");
            if (string.IsNullOrWhiteSpace(SeriesInstanceUid)) throw new ArgumentException("SeriesInstanceUid is required.");
        }
    }
}
