using System;

namespace AlbeRo.Entities
{
    /// <summary>The body of Patient/attach: the source patient is attached to (merged into) the destination patient.</summary>
    public class AttachPatientRequestDTO
    {
        public SourceDestinationPatientDTO Value { get; set; }
    }

    public class SourceDestinationPatientDTO
    {
        public Guid SourcePatient { get; set; }
        public Guid DestinationPatient { get; set; }
    }
}
