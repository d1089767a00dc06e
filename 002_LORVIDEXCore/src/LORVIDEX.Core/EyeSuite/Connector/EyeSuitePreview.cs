using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// One folder observation joined to its patient snapshot, as the preview shows it.
    /// </summary>
    public sealed class EyeSuitePreviewRow
    {
        public string FileName { get; set; }

        public uint PatientRow { get; set; }

        public string LastName { get; set; }

        public string FirstName { get; set; }

        public DateTime? BirthDate { get; set; }

        public string Report { get; set; }

        public string Program { get; set; }

        public string Eye { get; set; }

        public DateTime? ExamTime { get; set; }

        public string WouldSend { get; set; }

        public string Outcome { get; set; }

        public IList<uint> ExamKeys { get; set; } = new List<uint>();
    }

    /// <summary>
    /// One of EyeSuite's protected data-export subfolders.
    /// </summary>
    public sealed class EyeSuiteProtectedFolder
    {
        public EyeSuiteProtectedFolder(string name, string path)
        {
            Name = name ?? string.Empty;
            Path = path ?? string.Empty;
        }

        /// <summary>EyeSuite's subfolder name; empty when not given.</summary>
        public string Name { get; private set; }

        /// <summary>The subfolder's path; empty when not given.</summary>
        public string Path { get; private set; }
    }
}
