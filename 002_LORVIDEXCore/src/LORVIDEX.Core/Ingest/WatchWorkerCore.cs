using System;
using System.IO;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Identity of one working file across its passes: the file name minus the last extension.
    /// </summary>
    public static class WorkingFileKey
    {
        public static string Of(string fileName)
        {
            return string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetFileNameWithoutExtension(fileName) ?? string.Empty;
        }
    }

    /// <summary>
    /// Facts about one working file, supplied by the caller at scan time. Times travel as UTC ticks.
    /// </summary>
    public sealed class WorkingFileFacts
    {
        /// <summary>Arrival time (file creation, UTC ticks); 0 when unknown.</summary>
        public long ArrivedUtcTicks { get; set; }

        /// <summary>Exam time read from the upload file itself; null when unknown.</summary>
        public DateTime? ExamDate { get; set; }
    }
}
