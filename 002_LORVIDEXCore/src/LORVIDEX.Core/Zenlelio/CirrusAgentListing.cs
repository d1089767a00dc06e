/*
 * Reads and writes the three text formats of the Cirrus listing exchange: a request naming a root
 * and its write time, per-bucket TSV files of name, size and write-tick rows sealed by a content
 * hash, and a manifest that sums up one listing pass with a line per bucket and a closing count.
 * Every format starts with a fixed header line, separates fields with tabs and lines with LF,
 * tolerates a CR before LF, and writes numbers with the invariant culture. The parsers return null
 * for malformed text instead of a partial result, so a truncated manifest or bucket file reads as
 * absent. IsUsable and FreshFor then judge whether a parsed manifest matches a root and is recent
 * enough to reuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Wire format of the Cirrus "cold listing", kept under the
    /// <c>unified-imaging\cirrus-agent</c> folder:
    /// <code>
    ///   request.txt          "# cirrus-agent-request v1" / root / written-Utc-ticks
    ///   listing.txt          "# cirrus-agent-listing v1" then key/value lines, ending with an
    ///                        end line that carries the bucket count
    ///   listing\b-{bucket}.tsv   "# cirrus-agent-bucket v1" + stamp, then name/size/ticks rows
    /// </code>
    /// </summary>
    public static class CirrusAgentListing
    {
        /// <summary>
        /// These pieces compose the layout shown above; for example BucketFileName("07") yields
        /// b-07.tsv inside the listing folder.
        /// </summary>
        public const string FolderRelativePath = @"unified-imaging\cirrus-agent";
        public const string RequestFileName = "request.txt";
        public const string ListingFolderName = "listing";
        public const string ManifestFileName = "listing.txt";
        public const string BucketFilePrefix = "b-";
        public const string BucketFileExtension = ".tsv";

        /// <summary>
        /// Each parser requires its header as the exact first line, ignoring a trailing CR; a
        /// bucket file's header line also carries the bucket name and stamp after tabs.
        /// </summary>
        internal const string RequestHeader = "# cirrus-agent-request v1";
        internal const string ManifestHeader = "# cirrus-agent-listing v1";
        internal const string BucketHeader = "# cirrus-agent-bucket v1";

        /// <summary>A coordinator rewrites its request this often while something consumes it.</summary>
        public static readonly TimeSpan RequestRefresh = TimeSpan.FromSeconds(60);
        /// <summary>A manifest echoing a request this young settles the wait.</summary>
        public static readonly TimeSpan RequestFreshFor = TimeSpan.FromMinutes(3);
        /// <summary>Lower bound of a manifest's freshness window.</summary>
        public static readonly TimeSpan ManifestFreshFor = TimeSpan.FromSeconds(90);

        /// <summary>
        /// A null bucket gives "b-.tsv"; the name is used as given, without cleaning.
        /// </summary>
        public static string BucketFileName(string bucket)
        {
            return BucketFilePrefix + (bucket ?? "") + BucketFileExtension;
        }

        /// <summary>Order-independent FNV-1a hash over the upper-cased name, size and write
        /// ticks of every entry; never <see cref="long.MinValue"/>.</summary>
        public static long ContentStamp(IEnumerable<CirrusFileStamp> entries)
        {
            // FNV-1a 64-bit offset basis; every UTF-16 char of each line is XORed in and then
            // multiplied by the FNV prime, with ulong arithmetic wrapping on overflow.
            ulong hash = 14695981039346656037UL;
            // Null entries are dropped and the rest sorted ordinally by upper-cased name, so the
            // same set listed in another order gives the same stamp.
            foreach (CirrusFileStamp entry in (entries ?? Enumerable.Empty<CirrusFileStamp>())
                .Where(x => x != null)
                .OrderBy(x => x.Name.ToUpperInvariant(), StringComparer.Ordinal))
            {
                // Each entry contributes "NAME\tsize\tticks\n", e.g. a.jpg of 10 bytes becomes
                // "A.JPG\t10\t<ticks>\n", so a change of case alone leaves the stamp unchanged.
                string line = entry.Name.ToUpperInvariant() + "\t"
                    + entry.Size.ToString(CultureInfo.InvariantCulture) + "\t"
                    + entry.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture) + "\n";
                foreach (char ch in line)
                {
                    hash ^= ch;
                    hash *= 1099511628211UL;
                }
            }
            long stamp = (long)hash;
            // Folding long.MinValue keeps a real stamp apart from the long.MinValue that
            // ParseBucket reports when it rejects the text before reading a stamp.
            return stamp == long.MinValue ? long.MinValue + 1 : stamp;
        }

        public static string FormatRequest(string root, DateTime writtenUtc)
        {
            // The root is cleaned so it stays one field; the time goes out as raw ticks, which
            // ParseRequestRoot reads back as UTC.
            return RequestHeader + "\nroot\t" + Clean(root) + "\nwritten\t"
                + writtenUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n";
        }

        public static string ParseRequestRoot(string text, out DateTime writtenUtc)
        {
            writtenUtc = DateTime.MinValue;
            string root = null;
            // Lines with other keys or fewer than two fields are ignored, and a repeated key keeps
            // its last value.
            foreach (string[] fields in Lines(text, RequestHeader))
            {
                if (fields.Length >= 2 && fields[0] == "root")
                {
                    root = fields[1];
                }
                else if (fields.Length >= 2 && fields[0] == "written")
                {
                    // A missing or out-of-range value leaves writtenUtc at DateTime.MinValue; a
                    // non-numeric one reads as tick 0, the same instant.
                    writtenUtc = TicksUtc(fields[1]);
                }
            }
            // A blank root, or a first line that is not the request header, returns null.
            return string.IsNullOrWhiteSpace(root) ? null : root;
        }

        public static string FormatBucket(string bucket, long stamp, IEnumerable<CirrusFileStamp> entries)
        {
            var text = new System.Text.StringBuilder();
            // The header line holds the cleaned bucket name and the stamp as 16 hex digits, which
            // ParseBucket checks against the expected bucket and the rows.
            text.Append(BucketHeader).Append('\t').Append(Clean(bucket)).Append('\t').Append(Hex(stamp)).Append('\n');
            foreach (CirrusFileStamp entry in entries ?? Enumerable.Empty<CirrusFileStamp>())
            {
                // Null entries and entries with empty names are left out, since ParseBucket
                // rejects a row with an empty name.
                if (entry != null && !string.IsNullOrEmpty(entry.Name))
                {
                    text.Append(Clean(entry.Name)).Append('\t')
                        .Append(entry.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                        .Append(entry.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            return text.ToString();
        }

        public static List<CirrusFileStamp> ParseBucket(string text, string bucket, out long stamp)
        {
            stamp = long.MinValue;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // Text without any LF has no complete header line and is rejected.
            int lineEnd = text.IndexOf('\n');
            if (lineEnd < 0)
            {
                return null;
            }
            string[] header = text.Substring(0, lineEnd).TrimEnd('\r').Split('\t');
            // The bucket name is compared case-insensitively, so a header for "AB" still matches
            // bucket "ab".
            if (header.Length < 3 || header[0] != BucketHeader
                || !string.Equals(header[1], bucket, StringComparison.OrdinalIgnoreCase)
                || !TryHex(header[2], out stamp))
            {
                return null;
            }
            var entries = new List<CirrusFileStamp>();
            foreach (string raw in text.Substring(lineEnd + 1).Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                // Unlike manifest bucket lines, one malformed row (too few fields, empty name,
                // unparsable number, or ticks outside the DateTime range) discards the whole
                // bucket; fields past the third are ignored.
                if (fields.Length < 3 || fields[0].Length == 0
                    || !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size)
                    || !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)
                    || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                {
                    return null;
                }
                entries.Add(new CirrusFileStamp(fields[0], size, new DateTime(ticks, DateTimeKind.Utc)));
            }
            // The header stamp must equal the hash of exactly what follows it.
            if (ContentStamp(entries) != stamp)
            {
                return null;
            }
            // A header-only file is valid when its stamp equals ContentStamp of no entries, and
            // yields an empty list rather than null.
            return entries;
        }

        public static string FormatManifest(CirrusAgentManifest m)
        {
            var text = new System.Text.StringBuilder();
            // Keys go out in a fixed order, though ParseManifest accepts them in any order.
            text.Append(ManifestHeader).Append('\n');
            text.Append("root\t").Append(Clean(m.Root)).Append('\n');
            text.Append("pass\t").Append(m.Pass.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("started\t").Append(m.PassStartedUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("finished\t").Append(m.PassFinishedUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("ms\t").Append(m.PassMs.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("agent\t").Append(Clean(m.AgentVersion)).Append('\n');
            if (!string.IsNullOrEmpty(m.Error))
            {
                text.Append("error\t").Append(Clean(m.Error)).Append('\n');
            }
            foreach (CirrusAgentBucket bucket in m.Buckets)
            {
                // An empty bucket error still gets its tab, e.g. "bucket\tA\t<16 hex>\t3\t", which
                // splits back into five fields with an empty fifth.
                text.Append("bucket\t").Append(Clean(bucket.Name)).Append('\t')
                    .Append(Hex(bucket.Stamp)).Append('\t')
                    .Append(bucket.Files.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(Clean(bucket.Error)).Append('\n');
            }
            // ParseManifest counts the manifest as complete only when this line is present and its
            // count matches the bucket lines accepted before it, so a file cut off earlier parses
            // as null.
            text.Append("end\t").Append(m.Buckets.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return text.ToString();
        }

        /// <summary>Null for anything that is not a complete manifest: header mismatch, no
        /// end line, an end count the bucket lines do not meet, or no root.</summary>
        public static CirrusAgentManifest ParseManifest(string text)
        {
            var manifest = new CirrusAgentManifest();
            bool sealed_ = false;
            foreach (string[] fields in Lines(text, ManifestHeader))
            {
                if (fields.Length < 2)
                {
                    continue;
                }
                switch (fields[0])
                {
                    case "root":
                        manifest.Root = fields[1];
                        break;
                    case "pass":
                        manifest.Pass = ParseLong(fields[1]);
                        break;
                    case "started":
                        manifest.PassStartedUtcTicks = ParseLong(fields[1]);
                        break;
                    case "finished":
                        manifest.PassFinishedUtcTicks = ParseLong(fields[1]);
                        break;
                    case "ms":
                        manifest.PassMs = ParseLong(fields[1]);
                        break;
                    case "agent":
                        manifest.AgentVersion = fields[1];
                        break;
                    case "error":
                        manifest.Error = fields[1];
                        break;
                    case "bucket":
                        // A bucket line with fewer than four fields, an empty name or a bad hex
                        // stamp is skipped, so it does not count toward the end total and the end
                        // check then fails.
                        if (fields.Length < 4 || fields[1].Length == 0
                            || !TryHex(fields[2], out long stamp))
                        {
                            break;
                        }
                        manifest.Buckets.Add(new CirrusAgentBucket
                        {
                            Name = fields[1],
                            Stamp = stamp,
                            Files = (int)Math.Min(int.MaxValue,
                                Math.Max(0L, ParseLong(fields[3]))),
                            Error = fields.Length >= 5 ? fields[4] : string.Empty
                        });
                        break;
                    case "end":
                        // Compared with the bucket lines accepted so far; a later end line
                        // overwrites the result.
                        sealed_ = ParseLong(fields[1]) == manifest.Buckets.Count;
                        break;
                }
            }
            return sealed_ && !string.IsNullOrEmpty(manifest.Root) ? manifest : null;
        }

        /// <summary>A manifest is usable only if it is for this root, carries no error, not
        /// every bucket faulted, and it finished within its freshness window.</summary>
        public static bool IsUsable(CirrusAgentManifest m, string rootPath, DateTime nowUtc)
        {
            if (m == null || string.IsNullOrEmpty(rootPath) || !string.IsNullOrEmpty(m.Error)
                || !SameRoot(m.Root, rootPath))
            {
                return false;
            }
            // A manifest with no buckets passes this check; with buckets, one error-free bucket
            // keeps it usable.
            if (m.Buckets.Count > 0 && m.Buckets.All(b => !string.IsNullOrEmpty(b.Error)))
            {
                return false;
            }
            long age = nowUtc.Ticks - m.PassFinishedUtcTicks;
            // A finish up to one minute after nowUtc is still accepted. E.g. with FreshFor of 110
            // s, a pass that finished 100 s ago is usable and one 120 s ago is not.
            return age <= FreshFor(m).Ticks && age >= -TimeSpan.FromMinutes(1).Ticks;
        }

        /// <summary>Age bound for reusing a complete manifest: four times the pass duration
        /// (capped at ten minutes) plus 30 seconds, kept between
        /// <see cref="ManifestFreshFor"/> and ten minutes.
        /// </summary>
        public static TimeSpan FreshFor(CirrusAgentManifest m)
        {
            // PassMs is clamped into 0..ten minutes; a null manifest counts as zero, which yields
            // the 90 s floor.
            long walkMs = m == null ? 0 : Math.Max(0, Math.Min(m.PassMs, (long)TimeSpan.FromMinutes(10).TotalMilliseconds));
            long derived = walkMs * TimeSpan.TicksPerMillisecond * 4 + TimeSpan.FromSeconds(30).Ticks;
            // E.g. PassMs 20000: 4 × 20 s + 30 s = 110 s, within bounds; PassMs 5000 gives 50 s,
            // raised to 90 s; anything above 142.5 s is capped at ten minutes.
            return TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(10).Ticks,
                Math.Max(ManifestFreshFor.Ticks, derived)));
        }

        public static bool SameRoot(string a, string b)
        {
            // E.g. "D:\Scans\ " and "d:\scans" match; null equals empty.
            return string.Equals(TrimRoot(a), TrimRoot(b), StringComparison.OrdinalIgnoreCase);
        }

        static string TrimRoot(string p)
        {
            return (p ?? "").Trim().TrimEnd('\\', '/');
        }

        static System.Collections.Generic.IEnumerable<string[]> Lines(string text, string header)
        {
            if (string.IsNullOrEmpty(text))
            {
                yield break;
            }
            // Blank lines are skipped without ending the scan.
            string[] lines = text.Split('\n');
            if (lines.Length == 0 || lines[0].TrimEnd('\r') != header)
            {
                yield break;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length > 0)
                {
                    yield return line.Split('\t');
                }
            }
        }

        static string Clean(string s)
        {
            // Tabs and line breaks become spaces so a value cannot split into extra fields or
            // lines; null becomes empty.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        static string Hex(long v)
        {
            // Writes the raw 64 bits as lowercase hex, e.g. -1 becomes ffffffffffffffff; TryHex
            // reads through ulong, so negative stamps round-trip.
            return ((ulong)v).ToString("x16", CultureInfo.InvariantCulture);
        }

        static bool TryHex(string s, out long v)
        {
            // On failure u is 0, so v is 0 and callers must check the return value.
            bool ok = ulong.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong u);
            v = (long)u;
            return ok;
        }

        static long ParseLong(string s)
        {
            // Invalid or missing numbers read as 0, so a bad manifest value never rejects the
            // manifest.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
        }

        static DateTime TicksUtc(string s)
        {
            long t = ParseLong(s);
            // Out-of-range ticks map to DateTime.MinValue rather than throwing from the
            // constructor.
            return t >= DateTime.MinValue.Ticks && t <= DateTime.MaxValue.Ticks
                ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue;
        }
    }
}
