using System;

namespace AlbeRo.Models
{
    /// <summary>One DICOM traffic event of the support log, as the connections dashboard lists it.</summary>
    public sealed class DicomTrafficEventRow
    {
        public DateTimeOffset Timestamp { get; set; }
        public string TimeText { get; set; }
        public string PeerAETitle { get; set; }
        public string Category { get; set; }
        public string Direction { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
        public StatusKind StatusKind { get; set; }
        public string StatusLabel { get; set; }
        public string RetainedPatientText { get; set; }
        public string RetainedStudyText { get; set; }
        public string RetainedSourceText { get; set; }
        public string RetainedStatusText { get; set; }
    }

    /// <summary>One entry of the dashboard's inbox/outbox attention queues.</summary>
    public sealed class DicomQueueRow
    {
        public DateTimeOffset Timestamp { get; set; }
        public string TimeText { get; set; }
        public string Summary { get; set; }
        public string FriendlyDetail { get; set; }
        public string RawDetail { get; set; }
        public int SortPriority { get; set; }
        public StatusKind StatusKind { get; set; }
        public string StatusLabel { get; set; }
    }
}
