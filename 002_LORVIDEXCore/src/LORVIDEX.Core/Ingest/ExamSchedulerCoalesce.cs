using System;
using System.IO;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// An exam scheduler that rewrites its exam XML in a folder of its own leaves several versions of it there; only
    /// the newest is the exam, the others are skipped when the folder is listed. <see cref="IsInitialized"/> is set
    /// once such a folder is configured.
    /// </summary>
    public static class ExamSchedulerCoalesce
    {
        public sealed class ExamXml
        {
            public ExamXml(string path) { Path = path; }

            /// <summary>Full path of the exam XML; null when the folder holds none.</summary>
            public string Path { get; }
        }

        public static bool IsInitialized { get; set; }

        /// <summary>The newest *.xml of <paramref name="folder"/> (last written, then name); an empty answer when there is none.</summary>
        public static ExamXml TryResolveExamXmlFile(DirectoryInfo folder)
        {
            if (folder == null || !folder.Exists)
            {
                return new ExamXml(null);
            }
            FileInfo newest = folder.EnumerateFiles("*.xml")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            return new ExamXml(newest?.FullName);
        }
    }
}
