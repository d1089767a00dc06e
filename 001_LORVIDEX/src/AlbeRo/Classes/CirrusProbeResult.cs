using System;
using System.Collections.Generic;

namespace AlbeRo.Classes
{
	/// <summary>
	/// Result of probing one archive location.
	/// </summary>
	public sealed class CirrusProbeResult
	{
		public bool Ok { get; internal set; }
		/// <summary>One calm sentence saying what the location IS.</summary>
		public string Sentence { get; internal set; }
		public string ArchivePath { get; internal set; }
		/// <summary>Disclosed archive shape, such as "flat" / "bucketed" / "empty"
		/// / "unreachable" / "unknown".</summary>
		public string Shape { get; internal set; }
		/// <summary>Bucket directories found at the top level.</summary>
		public int Buckets { get; internal set; }
		/// <summary>Elapsed time for the probe in milliseconds.</summary>
		public long ElapsedMs { get; internal set; }
		/// <summary>Optional concrete detail about the probe.</summary>
		public string Detail { get; internal set; }
		/// <summary>Newest file's last write time, if any file was seen.</summary>
		public System.Nullable<System.DateTimeOffset> NewestFileUtc { get; internal set; }
		/// <summary>Count of bucket directories enumerated during the probe.</summary>
		public int BucketsListed { get; internal set; }
		/// <summary>Count of files seen across all enumerated directories
		/// during the probe.</summary>
		public int FilesListed { get; internal set; }
		/// <summary>Wall time the archive listing took, in ms.</summary>
		public long ListingMs { get; internal set; }
		/// <summary>True when the picked archive path is a drive-letter
		/// path (e.g. <c>C:\…</c>) rather than a UNC.</summary>
		public bool IsDriveLetterPath { get; internal set; }
		/// <summary>Clock skew in days between the probe host's "now" and the
		/// newest file's mtime. Null when no files were listed.</summary>
		public System.Nullable<double> ClockSkewDays { get; internal set; }
		/// <summary>Where the probe sourced the newest content timestamp.</summary>
		public string ClockSource { get; internal set; }
		/// <summary>Non-blocking diagnostics; empty list on a clean run.</summary>
		public IReadOnlyList<string> Warnings { get; internal set; } = new string[0];
	}
}
