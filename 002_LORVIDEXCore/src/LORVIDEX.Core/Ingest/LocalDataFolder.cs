using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The local data folder setting: its token and setting name, the lane folders that live
    /// under it, the path checks the settings page makes, and the wording it shows.
    /// </summary>
    public static class LocalDataFolder
    {
        public const string Token = "LocalDataRoot";
        public const string SettingName = "localdatafolder";

        /// <summary>The single unit for every number this feature shows: binary, like Explorer says "GB".</summary>
        public const long GiB = 1073741824L;

        /// <summary>
        /// About 4 MB of data per OCT scan file. Estimated, never exact.
        /// </summary>
        public const long ApproxBytesPerScan = 4L * 1024 * 1024;

        public static bool IsLaneFolderName(string name)
        {
            if (name == null)
            {
                return false;
            }

            foreach (string lane in LaneFolderNames)
            {
                if (string.Equals(lane, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A sidecar on disk: the two formats the lanes write, but not the brief tmp files a save
        /// leaves between its copy and its move.
        /// </summary>
        public static bool IsSidecarFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            string name = fileName.Trim();
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".seg.bin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A folder that was set but cannot be opened: new data falls back to the system drive
        /// until the folder is back.
        /// </summary>
        public static bool ShouldFallBack(bool granted, bool opens)
        {
            return granted && !opens;
        }

        /// <summary>
        /// Is the candidate at or under the root, case-insensitively. False for an empty
        /// candidate or root.
        /// </summary>
        public static bool IsInside(string candidatePath, string rootPath)
        {
            string candidate = Normalize(candidatePath);
            string root = Normalize(rootPath);
            if (candidate.Length == 0 || root.Length == 0)
            {
                return false;
            }

            if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return candidate.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return path.Trim().Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// The machine a UNC path names (\\host\share\... to host), or null for a local
        /// drive or anything not shaped like \\host. See IsThisPc.
        /// </summary>
        public static string UncHost(string path)
        {
            string trimmed = Normalize(path);
            if (!trimmed.StartsWith("\\\\", StringComparison.Ordinal) || trimmed.Length < 3)
            {
                return null;
            }

            int slash = trimmed.IndexOf('\\', 2);
            string host = slash > 2 ? trimmed.Substring(2, slash - 2) : trimmed.Substring(2);
            return host.Length > 0 ? host : null;
        }

        /// <summary>
        /// Is this name this computer, in any of its forms: localhost, a loopback address,
        /// one of the names or addresses given for this PC, or a name with the same short name.
        /// </summary>
        public static bool IsThisPc(string host, System.Collections.Generic.IEnumerable<string> thisPcNames)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            string name = host.Trim().TrimEnd('.');
            if (name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || name == "127.0.0.1" || name == "::1" || name == "[::1]")
            {
                return true;
            }

            if (thisPcNames == null)
            {
                return false;
            }

            bool isAddress = IsIpLiteral(name);
            foreach (string thisName in thisPcNames)
            {
                if (string.IsNullOrWhiteSpace(thisName))
                {
                    continue;
                }

                string normal = thisName.Trim().TrimEnd('.');
                if (name.Equals(normal, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The same short name counts as this PC, but only for names: an IP address
                // never matches a name.
                if (!isAddress && !IsIpLiteral(normal)
                    && ShortName(name).Equals(ShortName(normal), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>"server.home.local" to "server": the leading label of a computer name.</summary>
        private static string ShortName(string name)
        {
            int dot = name.IndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        private static bool IsIpLiteral(string name)
        {
            return System.Net.IPAddress.TryParse(name.Trim('[', ']'), out _);
        }

        /// <summary>
        /// Is this the same folder now as in an earlier read, judged by its child folders'
        /// names and creation times rather than by its own name.
        ///
        /// Both listings must be complete and of the same non-zero size, hold the same
        /// name and creation-time pairs, and at least one child must carry a creation time
        /// no earlier than <see cref="EarliestKnownCreationTicks"/>. Anything it cannot tell
        /// comes out false.
        /// </summary>
        public static bool SameFolderIdentity(
            System.Collections.Generic.IReadOnlyCollection<System.Collections.Generic.KeyValuePair<string, long>> childFoldersA,
            bool truncatedA,
            System.Collections.Generic.IReadOnlyCollection<System.Collections.Generic.KeyValuePair<string, long>> childFoldersB,
            bool truncatedB)
        {
            if (truncatedA || truncatedB || childFoldersA == null || childFoldersB == null
                || childFoldersA.Count == 0 || childFoldersA.Count != childFoldersB.Count)
            {
                return false;
            }

            // At least one child must carry a real creation time, or listings full of undated
            // children would match on shape alone.
            bool anyDated = false;
            var keysA = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var keysB = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var child in childFoldersA)
            {
                if (child.Value >= EarliestKnownCreationTicks)
                {
                    anyDated = true;
                }

                keysA.Add((child.Key ?? string.Empty) + "|" + child.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (!anyDated)
            {
                return false;
            }

            foreach (var child in childFoldersB)
            {
                keysB.Add((child.Key ?? string.Empty) + "|" + child.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            return keysA.SetEquals(keysB);
        }

        /// <summary>
        /// The path's drive, upper-cased with the colon: "D:" for "d:\data", and
        /// \\server for a UNC path. Empty for a path with no drive shape.
        /// </summary>
        public static string DriveLabel(string path)
        {
            string trimmed = Normalize(path);
            if (trimmed.Length >= 2 && trimmed[1] == ':')
            {
                return trimmed.Substring(0, 2).ToUpperInvariant();
            }

            if (trimmed.StartsWith("\\\\", StringComparison.Ordinal))
            {
                int slash = trimmed.IndexOf('\\', 2);
                return slash > 2 ? trimmed.Substring(0, slash) : trimmed;
            }

            return string.Empty;
        }

        /// <summary>"42 GB" / "9.5 GB": one decimal under 10, whole numbers after; "?" for unknown.</summary>
        public static string FormatGb(long bytes)
        {
            if (bytes < 0)
            {
                return "?";
            }

            double gb = bytes / (double)GiB;
            return (gb < 10 ? gb.ToString("0.0", CultureInfo.InvariantCulture)
                            : gb.ToString("0", CultureInfo.InvariantCulture)) + " GB";
        }

        /// <summary>"1,247".</summary>
        public static string FormatCount(long count)
        {
            return count.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The presence line's state:
        ///
        ///   none      - nothing stored at all: on the system drive, deliberately;
        ///   fallback  - stored but not openable;
        ///   full      - a folder that opens, on a drive that is low;
        ///   set       - a folder that opens, with room.
        /// </summary>
        public static string PresenceState(bool granted, bool opens)
        {
            return PresenceState(granted, opens, false);
        }

        public static string PresenceState(bool granted, bool opens, bool driveLow)
        {
            if (!granted)
            {
                return "none";
            }

            if (!opens)
            {
                return "fallback";
            }

            return driveLow ? "full" : "set";
        }

        /// <summary>
        /// Is the local data drive below its free-space floor? Both numbers must be known:
        /// unknown is not low.
        /// </summary>
        public static bool IsDataDriveLow(long freeBytes, long capacityBytes)
        {
            if (freeBytes < 0 || capacityBytes <= 0)
            {
                return false;
            }

            return freeBytes < DiskSpaceFloor.FloorBytes(capacityBytes);
        }

        public static string NotSetText(long filesOnC, long bytesOnC)
        {
            string existing = filesOnC > 0
                ? FormatCount(filesOnC) + " files, " + FormatGb(bytesOnC) + " of OCT layer data sit in the app's own folder on this PC's system drive"
                : "OCT layer data goes to the app's own folder on this PC's system drive";
            return "Not set. " + existing + ", about 4 MB per OCT scan, and nothing trims it. On a PC with a second drive, pick a folder there; the files already here move over.";
        }

        public static string SetText(string path, long files, long bytes, long? freeBytes)
        {
            return SetText(path, files, bytes, freeBytes, 0);
        }

        public static string SetText(string path, long files, long bytes, long? freeBytes, long leftoverFiles)
        {
            string holding = files > 0
                ? FormatCount(files) + " files, " + FormatGb(bytes)
                : "empty so far";
            string room = freeBytes.HasValue ? "; " + FormatGb(freeBytes.Value) + " free on that drive" : string.Empty;
            string leftover = leftoverFiles > 0
                ? " " + FormatCount(leftoverFiles) + " files are still on this PC's system drive and are being moved over."
                : string.Empty;
            return path + " — OK — " + holding + room + ". OCT layer data from every lane is written here." + leftover;
        }

        public static string MissingText(string path)
        {
            return path + " — cannot be opened (drive unplugged, share unreachable, or the folder was removed?). New OCT layer data goes to this PC's system drive until it is back, then moves over by itself. Pick it again, or Forget it to keep using the system drive.";
        }

        public static string FullText(string path, long freeBytes)
        {
            return path + " — that drive is nearly full (" + FormatGb(freeBytes) + " free). New OCT layer data goes to this PC's system drive until space is freed there; the system drive's own guard then pauses history transfers as usual.";
        }

        public static string ForgetText(string path)
        {
            return "Forgotten. The files in " + path + " stay there (nothing is deleted); new OCT layer data goes to this PC's system drive.";
        }

        public static string ConflictText(string what)
        {
            return "That folder is DradeZa's " + what + " folder (or contains it), so it cannot be the local data folder. Pick an empty folder on the drive with the most free space (for example D:\\DradeZa-data).";
        }

        public static string SameDriveText(string drive)
        {
            return "That folder is on " + drive + ", this PC's system drive, which is the drive this setting is meant to spare. Pick a folder on another drive (for example D:\\DradeZa-data).";
        }

        public static string MovingText(int moved, int total, long bytesMoved)
        {
            return "Moving the OCT layer data already on this PC: " + FormatCount(moved) + " of " + FormatCount(total) + " files (" + FormatGb(bytesMoved) + ") so far...";
        }

        /// <summary>
        /// Files that could not be moved are reported as staying on the system drive, never as gone.
        /// </summary>
        public static string MovedText(int moved, int failed, long bytes, long milliseconds)
        {
            string took = (milliseconds / 1000.0).ToString("0", CultureInfo.InvariantCulture);
            if (moved == 0 && failed == 0)
            {
                return "Nothing to move: no OCT layer data was on the system drive.";
            }

            return "Moved " + FormatCount(moved) + " files (" + FormatGb(bytes) + ") in " + took + " s"
                + (failed > 0 ? "; " + FormatCount(failed) + " could not be moved and stay on the system drive (see the support log)." : ".");
        }

        /// <summary>
        /// The lane save folders the data lives under, i.e.
        /// &lt;root&gt;\live-scans\&lt;one of these&gt;\...
        /// </summary>
        public static readonly string[] LaneFolderNames = new string[]
        {
            "imagenet5-oct-seg",
            "heyex-oct-seg",
            "cirrus-oct-seg"
        };

        /// <summary>
        /// Jan 1 1990: a creation time older than this cannot anchor an identity check.
        /// </summary>
        public static readonly long EarliestKnownCreationTicks = new System.DateTime(1990, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).Ticks;
    }

    /// <summary>
    /// What a move over did. Files that could not be moved stay where they are and are counted,
    /// never deleted.
    /// </summary>
    public sealed class LocalDataMoveResult
    {
        public int Moved;
        public int Failed;
        public int Skipped;
        /// <summary>
        /// Gone between the plan being written and being read. Like Skipped this is not a failure.
        /// </summary>
        public int Vanished;
        public long Bytes;
        public long Milliseconds;
        public int Total;
        /// <summary>
        /// Walks of the root made, counting the first.
        /// </summary>
        public int Passes;
    }

    /// <summary>
    /// Free space and capacity of one drive, in bytes; -1 means unknown.
    /// </summary>
    public sealed class LocalDataDriveSizes
    {
        public long FreeBytes = -1;
        public long CapacityBytes = -1;
    }

    /// <summary>
    /// One walk of the data folder, counted and measured together.
    /// </summary>
    public sealed class LocalDataMeasure
    {
        public long Files;
        public long Bytes;
    }

    /// <summary>
    /// Marks a lane's extracted fields so the save keeps a group file's pages rather than
    /// merging them. A sentinel value rather than a boolean so a stray flag from anywhere
    /// else can never mean it.
    /// </summary>
    public static class MultiPageHandoff
    {
        public const string Key = "keeppages";
        public const string Value = "true";

        public static void Mark(System.Collections.Generic.IDictionary<string, string> extracted)
        {
            if (extracted != null)
            {
                extracted[Key] = Value;
            }
        }

        public static bool KeepsPages(System.Collections.Generic.IDictionary<string, string> extracted)
        {
            string value;
            return extracted != null && extracted.TryGetValue(Key, out value) && value == Value;
        }
    }
}
