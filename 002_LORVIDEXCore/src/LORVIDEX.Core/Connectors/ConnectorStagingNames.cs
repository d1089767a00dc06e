/*
 * Builds and recognizes names for connector staging files, each shaped as prefix-stamp-sequence
 * followed by an extension or a dash tail. The stamp is a hex value fixed per process from the UTC
 * ticks at first use, and a per-instance counter keeps each name unique within that process.
 * IsLeftover treats a file as removable when it is a listed legacy name, or when it parses as this
 * prefix's pattern with a stamp other than this instance's own. The constructor and Next validate
 * their input so that names stay single leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace LORVIDEX.Core.Connectors {

    /// <summary>One connector staging namespace with per-process, prefix-disambiguated(first-dash) names.
    ///        A new wrapper launch therefore does not delete a file another process may still have open.
    ///        Old names remain an explicit legacy sweep, without a glob that could collide with another prefix.</summary>
    public sealed class ConnectorStagingNames {
        public const int MaxLeftoversPerSweep = 100;
        const int MaxStampLength = 32;
        static string sCurrentProcessStamp;
        readonly HashSet<string> mLegacyNames;
        readonly string mPrefix, mProcessStamp;
        long mSequence;
        public ConnectorStagingNames(string prefix, IEnumerable<string> legacyNames) : this(prefix, CurrentProcessStamp, legacyNames) { }
        public ConnectorStagingNames(string prefix, string processStamp, IEnumerable<string> legacyNames) {
            if (string.IsNullOrWhiteSpace(prefix) || prefix.EndsWith("-", StringComparison.Ordinal)
                || HasPathCharacter(prefix)) {
                throw new ArgumentException("A staging prefix is a plain name without a trailing '-'.", "prefix");
            }
            // A null stamp yields length 0, which IsHex rejects, so the second condition never
            // reads Length on null.
            if (!IsHex(processStamp, 0, processStamp == null ? 0 : processStamp.Length) || processStamp.Length > MaxStampLength) {
                throw new ArgumentException("A process stamp is 1-32 hex digits.", "processStamp");
            }
            mPrefix = prefix;
            // Generated names use lowercase, while IsLeftover compares stamps case-insensitively.
            mProcessStamp = processStamp.ToLowerInvariant();
            // Legacy names match in any case, and null or empty entries are skipped.
            mLegacyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (legacyNames != null) {
                foreach (string name in legacyNames) {
                    if (!string.IsNullOrEmpty(name)) { mLegacyNames.Add(name); }
                }
            }
        }

        /// <summary>Created on first use. Tests create independent instances with fixed stamps, and one process keeps its current stamp as complete.</summary>
        public static string CurrentProcessStamp {
            get {
                string value = Volatile.Read(ref sCurrentProcessStamp);
                if (value == null) {
                    // Only the first computed stamp is published, so a thread that loses the race
                    // reads the winner's value and the whole process sees one stamp.
                    Interlocked.CompareExchange(ref sCurrentProcessStamp, StampFor(DateTime.UtcNow), null);
                    value = Volatile.Read(ref sCurrentProcessStamp);
                }
                return value;
            }
        }
        public string Prefix { get { return mPrefix; } }
        public string ProcessStamp { get { return mProcessStamp; } }
        /// <summary>
        /// The 64-bit tick count is padded to 16 lowercase hex digits, for example 255 ticks
        /// becomes "00000000000000ff", which fits the 32-digit limit.
        /// </summary>
        public static string StampFor(DateTime utc) { return utc.Ticks.ToString("x16", CultureInfo.InvariantCulture); }
        /// <summary>Unique leaf suffix: prefix-stamp-sequence plus a '.png' extension or a '-&lt;leaf&gt;.dcm' tail; it never needs an existence probe.</summary>
        public string Next(string suffix) {
            if (string.IsNullOrEmpty(suffix) || (suffix[0] != '.' && suffix[0] != '-') || suffix.Length < 2 || HasPathCharacter(suffix)) {
                throw new ArgumentException("A staging suffix starts with '.' or '-' and is a plain name.", "suffix");
            }
            // The atomic increment gives concurrent callers distinct numbers, starting at 1.
            long next = Interlocked.Increment(ref mSequence);
            // With prefix "scan", stamp "00000000000000ff" and ".png", the first call returns
            // "scan-00000000000000ff-1.png".
            return mPrefix + "-" + mProcessStamp + "-" + next.ToString(CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>Legacy or any other process's directly-staged service file. Never a subtree command; one directory-level removal owner has a complete, bounded catalog.</summary>
        public bool IsLeftover(string fileName) {
            if (string.IsNullOrEmpty(fileName)) { return false; }
            // Listed legacy names count as leftovers whether or not they fit the stamped pattern.
            if (mLegacyNames.Contains(fileName)) { return true; }
            string stamp;
            // Files carrying this instance's own stamp are never leftovers, and names outside the
            // pattern are ignored.
            return TryReadStamp(fileName, out stamp) && !string.Equals(stamp, mProcessStamp, StringComparison.OrdinalIgnoreCase);
        }

        bool TryReadStamp(string fileName, out string stamp) {
            stamp = null;
            int stampStart = mPrefix.Length + 1;
            // The prefix may match in any case but must be followed by a dash and at least one
            // more character.
            if (fileName.Length <= stampStart || !fileName.StartsWith(mPrefix, StringComparison.OrdinalIgnoreCase)
                || fileName[mPrefix.Length] != '-') {
                return false;
            }
            // The stamp runs up to the next dash and must be 1 to 32 hex digits.
            int stampEnd = fileName.IndexOf('-', stampStart);
            if (stampEnd < 0 || stampEnd - stampStart > MaxStampLength || !IsHex(fileName, stampStart, stampEnd - stampStart)) { return false; }
            int sequenceStart = stampEnd + 1, sequenceEnd = sequenceStart;
            while (sequenceEnd < fileName.Length && fileName[sequenceEnd] >= '0' && fileName[sequenceEnd] <= '9') { sequenceEnd++; }
            // At least one digit is required, followed by '.' or '-' and at least one more
            // character, matching the two-character minimum on Next's suffix.
            if (sequenceEnd == sequenceStart || sequenceEnd >= fileName.Length - 1
                || (fileName[sequenceEnd] != '.' && fileName[sequenceEnd] != '-')) {
                return false;
            }
            stamp = fileName.Substring(stampStart, stampEnd - stampStart);
            return true;
        }
        static bool IsHex(string text, int start, int length) {
            if (text == null || length <= 0) { return false; }
            for (int index = start; index < start + length; index++) {
                char value = text[index];
                if (!((value >= '0' && value <= '9') || (value >= 'a' && value <= 'f') || (value >= 'A' && value <= 'F'))) { return false; }
            }
            return true;
        }
        static bool HasPathCharacter(string text) {
            // Backslash, slash and colon are rejected so a name cannot point outside a single
            // directory entry.
            return text.IndexOf('\\') >= 0 || text.IndexOf('/') >= 0 || text.IndexOf(':') >= 0;
        }
    }
}
