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
		/// <summary>The folder the probe looked at (the chosen folder, or the reader's root when none is chosen).</summary>
		public string ProbedPath { get; internal set; }
		/// <summary>True when the probed folder is a drive-letter path, which exists only while the share is mapped.</summary>
		public bool PathIsDriveAddressed { get; internal set; }
		/// <summary>Acquisition record folders (UPSC DDAY) found.</summary>
		public int UpscDdayDirs { get; internal set; }
		/// <summary>Acquisition record folders (UPSC SFLDAY) found.</summary>
		public int UpscSflDirs { get; internal set; }
		/// <summary>Shared per-patient (AGUID) donation buckets found.</summary>
		public int AguidBuckets { get; internal set; }
		/// <summary>Folders of no known CIRRUS kind.</summary>
		public int UnrecognisedDirs { get; internal set; }
		/// <summary>Buckets under the right-eye folder.</summary>
		public int EyesR { get; internal set; }
		/// <summary>Buckets under the left-eye folder.</summary>
		public int EyesL { get; internal set; }
		/// <summary>Image data files in the acquisition buckets.</summary>
		public int DataFiles { get; internal set; }
		/// <summary>The first bucket names listed (at most eight), for the settings page.</summary>
		public IReadOnlyList<string> FirstBucketNames { get; internal set; } = new string[0];
		/// <summary>This computer's local time when the clock was probed.</summary>
		public string NowLocal { get; internal set; }
		/// <summary>The newest acquisition data file, relative to the archive.</summary>
		public string NewestDataFile { get; internal set; }
		/// <summary>That file's write time, local.</summary>
		public string NewestDataFileLocal { get; internal set; }
		/// <summary>True when this computer's clock and the newest data file's write time disagree.</summary>
		public bool ClockSuspectNewestFile { get; internal set; }
		/// <summary>True when the newest data file's own write and creation times disagree.</summary>
		public bool ClockSuspectNewestFileInternal { get; internal set; }
	}
}
