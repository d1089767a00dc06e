/*
 * Mutable result of one capture: success and status fields, an item count, a flag for a success
 * with zero rows, and paths for the folder and for the request, response, summary and raw
 * artifacts.
 */
namespace AlbeRo.Classes
{
    public sealed class PatientTodayAuditCaptureResult
    {
        public bool Succeeded { get; set; }
        public int StatusCode { get; set; }
        public string StatusName { get; set; }
        public int ItemCount { get; set; }
        public bool AuthoritativeZeroRowSuccess { get; set; }
        public string ArtifactFolderPath { get; set; }
        public string RequestArtifactPath { get; set; }
        public string ResponseArtifactPath { get; set; }
        public string SummaryArtifactPath { get; set; }
        public string RawArtifactPath { get; set; }
    }
}
