using System.Collections.Generic;

namespace AlbeRo.Entities
{
    /// <summary>
    /// A Modality Worklist preset: which patients the local worklist offers, and to which calling AEs.
    /// </summary>
    public class DicomMwlPreset
    {
        public string PresetId { get; set; }
        public string DisplayName { get; set; }
        public bool IsEnabled { get; set; }
        public string SourceKind { get; set; }
        /// <summary>At most this many worklist entries; 0 for no limit of its own.</summary>
        public int MaxEntries { get; set; }
        public string Notes { get; set; }
        public List<DicomMwlCallingAeRule> CallingAeRules { get; set; }
    }

    /// <summary>
    /// A calling-AE filter of a worklist preset: what one modality asking for the worklist gets.
    /// </summary>
    public class DicomMwlCallingAeRule
    {
        public string RuleId { get; set; }
        public string CallingAETitle { get; set; }
        public bool IsEnabled { get; set; }
        public string Modality { get; set; }
        public string ScheduledStationAETitle { get; set; }
        public string ScheduledStationName { get; set; }
        public int MaxResults { get; set; }
        public string Notes { get; set; }
    }
}
