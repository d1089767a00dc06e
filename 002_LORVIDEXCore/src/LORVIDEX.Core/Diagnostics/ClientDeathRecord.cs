using System;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// One client session that ended without saying so, with the Windows failure record that explains it when one was found.
    /// </summary>
    public sealed class ClientDeathRecord
    {
        public string EventId { get; set; }
        public string SessionId { get; set; }
        public DateTimeOffset DetectedUtc { get; set; }
        public DateTimeOffset SessionStartedUtc { get; set; }
        public string Cause { get; set; }
        public bool CauseKnown { get; set; }
        public string ExceptionCode { get; set; }
        public string FaultingModule { get; set; }
        public string BucketId { get; set; }
        public double MinutesAlive { get; set; }
        public string Section { get; set; }
        public double? AppMemoryMB { get; set; }
        public string WindowsEvidenceStatus { get; set; }
    }

    /// <summary>
    /// One Windows failure record (event log entry or WER report) naming the client.
    /// </summary>
    public sealed class ClientDeathWindowsRecord
    {
        public string Source { get; set; }
        public int EventId { get; set; }
        public string RecordId { get; set; }
        public DateTimeOffset Utc { get; set; }
        public string ExceptionCode { get; set; }
        public string FaultingModule { get; set; }
        public string BucketId { get; set; }
    }
}
