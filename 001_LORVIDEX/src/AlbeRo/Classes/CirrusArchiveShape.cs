using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The words the CIRRUS folder test reads an archive with: how the folder is read (its driver), what shape it has,
    /// the eye folders, and the clock comparison between two witnesses.
    /// </summary>
    internal static class CirrusArchiveShape
    {
        /// <summary>The archive is read straight from its path by the file system.</summary>
        public const string DriverWindows = "windows";

        /// <summary>The archive is read through the folder grant (the broker) only.</summary>
        public const string DriverBroker = "broker";

        /// <summary>The folder holds bucket folders of scans.</summary>
        public const string ShapeBuckets = "buckets";

        /// <summary>The folder holds nothing this test recognises.</summary>
        public const string ShapeUnrecognised = "unrecognised";

        public const string EyeRight = "R";
        public const string EyeLeft = "L";

        /// <summary>The folder each eye's buckets sit in, where an archive splits them by eye.</summary>
        public static readonly IReadOnlyDictionary<string, string> EyeDirectoryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { EyeRight, "OD" },
            { EyeLeft, "OS" }
        };

        /// <summary>How far apart two clock witnesses may be before the test says they disagree.</summary>
        public static readonly TimeSpan ClockTolerance = TimeSpan.FromDays(1);

        /// <summary>A bucket (day) folder's name as the settings page shows it: trimmed, without a trailing dot.</summary>
        public static string CleanDayName(string bucket)
        {
            return (bucket ?? string.Empty).Trim().TrimEnd('.');
        }

        /// <summary>True when two UTC times (ticks) are further apart than <see cref="ClockTolerance"/>; the note says by how much.</summary>
        public static bool ClockDisagrees(long firstUtcTicks, long secondUtcTicks, out string note)
        {
            TimeSpan apart = TimeSpan.FromTicks(Math.Abs(firstUtcTicks - secondUtcTicks));
            if (apart <= ClockTolerance)
            {
                note = null;
                return false;
            }
            note = apart.TotalDays >= 2
                ? ((int)apart.TotalDays).ToString(CultureInfo.InvariantCulture) + " days apart"
                : ((int)apart.TotalHours).ToString(CultureInfo.InvariantCulture) + " hours apart";
            return true;
        }
    }

    /// <summary>What a bucket folder of the archive is, by its name.</summary>
    internal enum CirrusBucketKind
    {
        /// <summary>A folder of no known kind.</summary>
        Unrecognised,
        /// <summary>A folder of acquisition records: the archive's E-numbered bucket folders.</summary>
        BareUpscDday,
        /// <summary>A folder of acquisition records whose name marks it SFL.</summary>
        BareUpscSflday,
        /// <summary>A per-patient folder named by a GUID.</summary>
        SharedAguid
    }

    /// <summary>One bucket folder of the archive: its kind, its eye (when the archive splits by eye) and its data files.</summary>
    internal sealed class CirrusUploadBucket
    {
        public string Name { get; internal set; }
        public CirrusBucketKind Kind { get; internal set; }
        /// <summary>"R", "L", or null when the archive does not split by eye.</summary>
        public string Eye { get; internal set; }
        /// <summary>The archive (.DCM) files in the folder.</summary>
        public IReadOnlyList<string> Files { get; internal set; }
    }
}
