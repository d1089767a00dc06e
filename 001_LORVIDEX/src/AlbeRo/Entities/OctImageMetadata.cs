/*
 * Carries display settings for one OCT image and one metadata entry per frame. Frames starts as an
 * empty list, so callers can add frames without a null check. DisplayWidthStretch defaults to 1.0.
 * The nullable frame fields allow a value to be absent rather than zero.
 */
namespace AlbeRo.Entities
{
    public class OctImageMetadata
    {
        public string StudyInstanceUid { get; set; }
        public bool UseZenlelioWindow { get; set; }
        public double DisplayWidthStretch { get; set; } = 1.0;
        public int FrameIndex { get; set; }
        public System.Collections.Generic.List<OctFrameMetadata> Frames { get; set; }
            = new System.Collections.Generic.List<OctFrameMetadata>();
    }

    public partial class OctFrameMetadata
    {
        public int FrameZeroBasedIndex { get; set; }
        public string StackId { get; set; }
        public int? InStackPositionNumber { get; set; }
        public double? ImagePositionPatientZ { get; set; }
        public string ReferencedSopInstanceUid { get; set; }
        public System.Collections.Generic.IReadOnlyList<float> ReferenceCoordinates { get; set; }
    }
}
