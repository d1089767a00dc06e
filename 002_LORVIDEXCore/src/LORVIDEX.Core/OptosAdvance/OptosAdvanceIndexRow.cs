using System;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// One row of the Optos Advance image index: one stored photo, with its visit and patient.
    /// </summary>
    public sealed class OptosAdvanceIndexRow
    {
        public long Id { get; set; }
        /// <summary>The visit (study) the photo belongs to.</summary>
        public int StudyDbId { get; set; }
        public string StudyInstanceUid { get; set; }
        /// <summary>Full path of the photo file as Optos Advance stored it.</summary>
        public string FilePath { get; set; }
        /// <summary>When the photo was taken (local time).</summary>
        public DateTime? CapturedAt { get; set; }
        /// <summary>When Optos Advance stored the photo (local time).</summary>
        public DateTime? StoredAt { get; set; }
        /// <summary>Optos Advance's own patient code.</summary>
        public string AdvanceCode { get; set; }
        public string PatientId { get; set; }
        public string PatientFamilyName { get; set; }
        public string PatientGivenName { get; set; }
        public DateTime? PatientDateOfBirth { get; set; }
        /// <summary>A companion file of another photo (not a photo of its own).</summary>
        public bool IsCompanion { get; set; }
        /// <summary>The photo's file is on offline (archived) storage.</summary>
        public bool IsOffline { get; set; }
        /// <summary>The photo was rejected in Optos Advance.</summary>
        public bool IsRejected { get; set; }
    }
}
