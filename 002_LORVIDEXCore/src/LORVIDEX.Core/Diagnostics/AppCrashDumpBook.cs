/*
 * Plain data holders for tracking local crash dumps. AppCrashDumpFile describes one dump on disk
 * by its path, process, size, times and SHA-256. AppCrashDumpState holds the names already
 * reported together with a running total and a schema version that starts at 1.
 * AppCrashDumpSelection sorts one scan into new and too-old files plus counts of settling and
 * already-reported ones. AppCrashDumpKeyState records dump settings seen at a parent level and an
 * app level, along with an error text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>One local crash dump file.</summary>
    public sealed class AppCrashDumpFile
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        public int ProcessId { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>Last write time of the file.</summary>
        public DateTimeOffset WrittenUtc { get; set; }
        /// <summary>Creation time of the file.</summary>
        public DateTimeOffset CreatedUtc { get; set; }
        /// <summary>SHA-256 of the complete file bytes.</summary>
        public string Sha256 { get; set; }
    }

    public sealed class AppCrashDumpState
    {
        public int SchemaVersion { get; set; } = 1;
        public bool Initialized { get; set; }
        public DateTimeOffset UpdatedUtc { get; set; }
        public long ReportedTotal { get; set; }
        public List<string> Reported { get; set; } = new List<string>();
    }

    public sealed class AppCrashDumpSelection
    {
        /// <summary>
        /// New and TooOld are created with the object and have no setter, so callers fill these
        /// lists instead of replacing them; the other two outcomes are kept only as counts.
        /// </summary>
        public List<AppCrashDumpFile> New { get; } = new List<AppCrashDumpFile>();
        public List<AppCrashDumpFile> TooOld { get; } = new List<AppCrashDumpFile>();
        public int Settling { get; set; }
        public int AlreadyReported { get; set; }
    }

    public sealed class AppCrashDumpKeyState
    {
        public bool ParentExists { get; set; }
        public string ParentDumpFolder { get; set; }
        /// <summary>
        /// Nullable ints let an absent setting be told apart from a value of zero.
        /// </summary>
        public int? ParentDumpCount { get; set; }
        public int? ParentDumpType { get; set; }
        public int ParentValueCount { get; set; }
        public bool AppKeyExists { get; set; }
        public string AppDumpFolder { get; set; }
        public int? AppDumpCount { get; set; }
        public int? AppDumpType { get; set; }
        public string Error { get; set; }
    }
}
