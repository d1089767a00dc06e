/*
 * Keeps an in-memory, case-insensitive map from file name to its seen row, and round-trips it
 * through a tab-separated text form whose first line is a version header. Add records a first
 * sighting, ConfirmUnchanged refreshes only size and write time, and MarkRevision replaces every
 * field. All three validate through ValidateStamp or ValidateRow, so no row with a tab or line
 * break in its name, a negative number or a malformed hash enters the map. Serialize and the Rows
 * view both sort with CompareRows, so the output is stable from run to run. TryDeserialize
 * rebuilds a ledger only when the header matches exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Local connector's seen-file persistence: one TSV row per file (FileName, SizeBytes,
    /// LastWriteUtcTicks, ContentSha256, IngestedUtcTicks) under a local-specific version header.
    /// </summary>
    public sealed partial class OptosLocalSeenLedger
    {
        /// <summary>
        /// Default header, written as the first serialized line and required character for
        /// character by the one-argument TryDeserialize.
        /// </summary>
        public const string VersionHeader = "# optos-local-ledger v1";

        /// <summary>
        /// Keyed without case, so "IMG.jpg" and "img.jpg" are the same file: Add rejects the
        /// second, and a loaded text that holds both is refused.
        /// </summary>
        readonly Dictionary<string, OptosLocalSeenLedgerRow> mRows =
            new Dictionary<string, OptosLocalSeenLedgerRow>(StringComparer.OrdinalIgnoreCase);
        readonly string mVersionHeader;

        public OptosLocalSeenLedger() : this(VersionHeader)
        {
        }

        public OptosLocalSeenLedger(string versionHeader)
        {
            if (string.IsNullOrWhiteSpace(versionHeader))
                throw new ArgumentException("A version header is required.", nameof(versionHeader));
            // The header must be a single line with no tab, because Serialize writes it first and
            // TryDeserialize compares the whole first line against it; a line break inside it
            // would split it, and the comparison could never match.
            if (versionHeader.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("A version header cannot contain TSV record delimiters.", nameof(versionHeader));
            mVersionHeader = versionHeader;
        }

        public string Header => mVersionHeader;
        public int Count => mRows.Count;

        public IReadOnlyList<OptosLocalSeenLedgerRow> Rows
        {
            get
            {
                // Builds a new sorted list on each call. The list is a snapshot of which rows
                // exist, but its elements are the same row objects the ledger updates in place.
                var ordered = new List<OptosLocalSeenLedgerRow>(mRows.Values);
                ordered.Sort(CompareRows);
                return ordered;
            }
        }

        /// <summary>Record first ingestion; an existing file name is an identity bug, not an upsert.</summary>
        public void Add(string fileName, long sizeBytes, long lastWriteUtcTicks, string contentSha256,
            long ingestedUtcTicks)
        {
            // Validation runs before insertion, so a bad row throws without touching the map. A
            // name already present, in any casing, makes Dictionary.Add throw instead of
            // overwriting.
            ValidateRow(fileName, sizeBytes, lastWriteUtcTicks, contentSha256, ingestedUtcTicks);
            mRows.Add(fileName, new OptosLocalSeenLedgerRow(fileName, sizeBytes, lastWriteUtcTicks,
                contentSha256, ingestedUtcTicks));
        }

        public int CountWithPrefix(string prefix)
        {
            return CountWithPrefix(prefix, null);
        }

        public int CountWithPrefix(string prefix, Func<OptosLocalSeenLedgerRow, bool> include)
        {
            // A null or empty prefix counts nothing rather than everything. Matching ignores case,
            // and include, when given, filters further; for example, prefix "r" with rows
            // "R1.jpg", "r2.jpg" and "x.jpg" returns 2.
            if (string.IsNullOrEmpty(prefix)) return 0;
            int count = 0;
            foreach (var pair in mRows)
                if (pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && (include == null || include(pair.Value))) count++;
            return count;
        }

        public bool Remove(string fileName)
        {
            // Blank names return false before the dictionary is consulted, which also keeps a null
            // key away from Dictionary.Remove, which would throw on it.
            return !string.IsNullOrWhiteSpace(fileName) && mRows.Remove(fileName);
        }

        public bool TryGet(string fileName, out OptosLocalSeenLedgerRow row)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                row = null;
                return false;
            }
            return mRows.TryGetValue(fileName, out row);
        }

        /// <summary>Refresh observed metadata only. Content identity and first-ingestion time are immutable.</summary>
        public bool ConfirmUnchanged(string fileName, long sizeBytes, long lastWriteUtcTicks)
        {
            // Throws on an invalid name or on a negative size or time even when the file is
            // absent; only after validation does a missing file return false.
            ValidateStamp(fileName, sizeBytes, lastWriteUtcTicks);
            OptosLocalSeenLedgerRow row;
            if (!mRows.TryGetValue(fileName, out row)) return false;
            row.SizeBytes = sizeBytes;
            row.LastWriteUtcTicks = lastWriteUtcTicks;
            return true;
        }

        public bool MarkRevision(string fileName, long sizeBytes, long lastWriteUtcTicks,
            string contentSha256, long ingestedUtcTicks)
        {
            ValidateRow(fileName, sizeBytes, lastWriteUtcTicks, contentSha256, ingestedUtcTicks);
            OptosLocalSeenLedgerRow row;
            // Unlike Add, an absent file is not created: the caller gets false and the ledger is
            // unchanged.
            if (!mRows.TryGetValue(fileName, out row)) return false;
            row.SizeBytes = sizeBytes;
            row.LastWriteUtcTicks = lastWriteUtcTicks;
            row.ContentSha256 = contentSha256;
            row.IngestedUtcTicks = ingestedUtcTicks;
            return true;
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            // Lines end with a bare '\n' and the last row gets one too, so a fully written text
            // always ends in a newline; TryDeserialize uses this to tell a complete file from a
            // torn one.
            sb.Append(mVersionHeader).Append('\n');
            var ordered = new List<OptosLocalSeenLedgerRow>(mRows.Values);
            ordered.Sort(CompareRows);
            for (int i = 0; i < ordered.Count; i++)
            {
                var row = ordered[i];
                // Numbers use the invariant culture, so the digits carry no locale grouping. The
                // field order here must match the column indexes that TryParseRow reads.
                sb.Append(row.FileName).Append('\t')
                    .Append(row.SizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(row.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(row.ContentSha256).Append('\t')
                    .Append(row.IngestedUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return sb.ToString();
        }

        public static bool TryDeserialize(string serialized, out OptosLocalSeenLedger ledger)
        {
            return TryDeserialize(serialized, VersionHeader, out ledger);
        }

        public static bool TryDeserialize(string serialized, string expectedHeader,
            out OptosLocalSeenLedger ledger)
        {
            // An invalid expectedHeader makes this constructor throw rather than return false.
            // Null, empty or whitespace-only text yields an empty ledger and true, so a missing
            // file loads as no history.
            ledger = new OptosLocalSeenLedger(expectedHeader);
            if (string.IsNullOrWhiteSpace(serialized)) return true;

            // CRLF and lone CR become LF first, so files edited on Windows split the same way, and
            // a trailing "\r" still counts as a terminating newline.
            var normalized = serialized.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n');
            bool hasTerminatingNewline = normalized.EndsWith("\n", StringComparison.Ordinal);
            if (!StringComparer.Ordinal.Equals(lines[0], expectedHeader))
            {
                ledger = null;
                return false;
            }
            // With only a header, or a header followed by blank lines, this returns 0 and the loop
            // reads no rows.
            int lastNonEmpty = FindLastNonEmptyLine(lines);
            // Example, where H stands for a valid hash: "header\nA\t1\t2\tH\t3\nB\t5" parses A,
            // then fails on "B\t5"; that line is the last non-empty one and has no final newline,
            // so parsing stops and A alone is kept. The same text ending in "\n" is rejected
            // outright.
            for (int i = 1; i <= lastNonEmpty; i++)
            {
                if (lines[i].Length == 0) continue;
                OptosLocalSeenLedgerRow row;
                if (!TryParseRow(lines[i], out row))
                {
                    // A torn terminal row without its newline is skipped, keeping every complete row.
                    // Any other malformed row refuses the whole ledger.
                    if (i == lastNonEmpty && !hasTerminatingNewline) break;
                    ledger = null;
                    return false;
                }
                // A repeated file name, compared without case, refuses the whole ledger rather
                // than letting one row win.
                if (ledger.mRows.ContainsKey(row.FileName))
                {
                    ledger = null;
                    return false;
                }
                ledger.mRows.Add(row.FileName, row);
            }
            return true;
        }

        static bool TryParseRow(string line, out OptosLocalSeenLedgerRow row)
        {
            row = null;
            var columns = line.Split('\t');
            // Five columns are needed; any tab-separated columns after the fifth are ignored.
            if (columns.Length < 5) return false;
            long size;
            long lastWrite;
            long ingested;
            // NumberStyles.None accepts only digits, so a sign, spaces or grouping fail, and a
            // value above long.MaxValue fails TryParse instead of wrapping.
            if (!long.TryParse(columns[1], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                || !long.TryParse(columns[2], NumberStyles.None, CultureInfo.InvariantCulture, out lastWrite)
                || !long.TryParse(columns[4], NumberStyles.None, CultureInfo.InvariantCulture, out ingested))
                return false;
            // Reuses the checks that guard Add. ArgumentOutOfRangeException derives from
            // ArgumentException, so every failed check here becomes false.
            try
            {
                ValidateRow(columns[0], size, lastWrite, columns[3], ingested);
            }
            catch (ArgumentException)
            {
                return false;
            }
            row = new OptosLocalSeenLedgerRow(columns[0], size, lastWrite, columns[3], ingested);
            return true;
        }

        static void ValidateRow(string fileName, long sizeBytes, long lastWriteUtcTicks,
            string contentSha256, long ingestedUtcTicks)
        {
            ValidateStamp(fileName, sizeBytes, lastWriteUtcTicks);
            if (!IsLowercaseSha256(contentSha256))
                throw new ArgumentException("Content SHA-256 must be exactly 64 lowercase hexadecimal characters.",
                    nameof(contentSha256));
            if (ingestedUtcTicks < 0) throw new ArgumentOutOfRangeException(nameof(ingestedUtcTicks));
        }

        static void ValidateStamp(string fileName, long sizeBytes, long lastWriteUtcTicks)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("A file name is required.", nameof(fileName));
            if (fileName.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("File names cannot contain TSV record delimiters.", nameof(fileName));
            if (sizeBytes < 0) throw new ArgumentOutOfRangeException(nameof(sizeBytes));
            if (lastWriteUtcTicks < 0) throw new ArgumentOutOfRangeException(nameof(lastWriteUtcTicks));
        }

        /// <summary>
        /// Exactly 64 characters, each from 0-9 or a-f, pass, so an uppercase digest is refused
        /// rather than normalized.
        /// </summary>
        static bool IsLowercaseSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool lowerHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!lowerHex) return false;
            }
            return true;
        }

        static int CompareRows(OptosLocalSeenLedgerRow left, OptosLocalSeenLedgerRow right)
        {
            // Case-insensitive order comes first, so "a.jpg" sorts before "B.jpg", although
            // ordinal order would put 'B' (0x42) ahead of 'a' (0x61); the ordinal comparison only
            // separates names that differ solely in case.
            int caseInsensitive = StringComparer.OrdinalIgnoreCase.Compare(left.FileName, right.FileName);
            return caseInsensitive != 0 ? caseInsensitive
                : StringComparer.Ordinal.Compare(left.FileName, right.FileName);
        }

        static int FindLastNonEmptyLine(string[] lines)
        {
            // Scans backward for the last line with any characters; a line holding only spaces
            // counts as non-empty.
            for (int i = lines.Length - 1; i >= 0; i--) if (lines[i].Length > 0) return i;
            return 0;
        }
    }
}
