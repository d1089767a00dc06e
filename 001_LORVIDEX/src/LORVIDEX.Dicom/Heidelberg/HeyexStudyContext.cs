/*
 * Carries the study, frame-of-reference and series UIDs that a writer passes to the DICOM helpers;
 * Validate must pass first.
 */
using System;

namespace LORVIDEX.Dicom.Heidelberg
{
    public sealed class HeyexStudyContext
    {
        public string StudyInstanceUid { get; set; }
        public string FrameOfReferenceUid { get; set; }

        public string SeriesInstanceUid { get; set; }

        /// <summary>
        /// Null, empty or whitespace-only values throw, checked in field order, so only the first
        /// missing UID is reported.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(StudyInstanceUid))
                throw new ArgumentException("StudyInstanceUid is required.");
            if (string.IsNullOrWhiteSpace(FrameOfReferenceUid))
                throw new ArgumentException("FrameOfReferenceUid is required.");
            if (string.IsNullOrWhiteSpace(SeriesInstanceUid))
                throw new ArgumentException("SeriesInstanceUid is required.");
        }
    }
}
