using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>What is known about one study that was offered.</summary>
    public enum TransferOutcomeKind
    {
        /// <summary>Not settled yet.</summary>
        Pending,
        /// <summary>The study came.</summary>
        Came,
        /// <summary>The server already had it; nothing was sent.</summary>
        AlreadyThere,
        /// <summary>Not in the Unified store; such rows carry a reason.</summary>
        NotInUnified
    }

    /// <summary>One offered study, as the ledger remembers it.</summary>
    public sealed class TransferOutcomeRow
    {
        internal TransferOutcomeRow(string key, TransferOutcomeKind kind, string reason, long firstUtcTicks, long lastUtcTicks)
        {
            Key = key;
            Kind = kind;
            Reason = reason ?? string.Empty;
            FirstUtcTicks = firstUtcTicks;
            LastUtcTicks = lastUtcTicks;
        }

        /// <summary>Stable importer identity; never empty.</summary>
        public string Key { get; }
        public TransferOutcomeKind Kind { get; internal set; }

        /// <summary>The reason, or an empty string for non NotInUnified rows.</summary>
        public string Reason { get; internal set; }

        /// <summary>UTC ticks when this key entered its current classification.</summary>
        public long FirstUtcTicks { get; internal set; }

        /// <summary>UTC ticks of the last Set.</summary>
        public long LastUtcTicks { get; internal set; }
    }

    /// <summary>
    /// The outcome of each offered study, keyed case-insensitively, with a version header. It is serialized as
    /// tab-separated lines sorted by key, so the text never depends on dictionary order.
    /// </summary>
    public sealed class TransferOutcomeLedger
    {
        readonly string mVersionHeader;
        readonly Dictionary<string, TransferOutcomeRow> mRows = new Dictionary<string, TransferOutcomeRow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The version line written first and required when parsing.</summary>
        public TransferOutcomeLedger(string versionHeader)
        {
            if (string.IsNullOrWhiteSpace(versionHeader)) throw new ArgumentException("A version header is required.", nameof(versionHeader));
            // A TSV delimiter in the header truncates it on parse, and every row is then rejected.
            if (versionHeader.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) throw new ArgumentException("A version header cannot contain TSV record delimiters.", nameof(versionHeader));
            mVersionHeader = versionHeader;
        }

        public string Header { get { return mVersionHeader; } }
        public int Count { get { return mRows.Count; } }

        /// <summary>Separate copy; later changes to this ledger do not reach it.</summary>
        public TransferOutcomeLedger Snapshot()
        {
            var copy = new TransferOutcomeLedger(mVersionHeader);
            foreach (var row in mRows.Values) copy.mRows.Add(row.Key, new TransferOutcomeRow(row.Key, row.Kind, row.Reason, row.FirstUtcTicks, row.LastUtcTicks));
            return copy;
        }

        /// <summary>Stable and ordinal by key. Equal case-insensitive keys fall back to ordinal comparison;
        /// that is a deterministic tie-break among invalid duplicates before serialisation.</summary>
        public IReadOnlyList<TransferOutcomeRow> Rows
        {
            get
            {
                var rows = new List<TransferOutcomeRow>(mRows.Values);
                rows.Sort(CompareRows);
                return rows;
            }
        }

        /// <summary>true when the row is new or changed. Kind and reason are replaced together.</summary>
        public bool Set(string key, TransferOutcomeKind kind, string reason, long nowUtcTicks)
        {
            ValidateKey(key);
            if (nowUtcTicks < 0) throw new ArgumentOutOfRangeException(nameof(nowUtcTicks));
            reason = Normalize(reason, kind);
            TransferOutcomeRow row;
            if (!mRows.TryGetValue(key, out row))
            {
                mRows.Add(key, new TransferOutcomeRow(key, kind, reason, nowUtcTicks, nowUtcTicks));
                return true;
            }
            var changed = row.Kind != kind || !string.Equals(row.Reason, reason, StringComparison.Ordinal);
            if (changed)
            {
                row.Kind = kind;
                row.Reason = reason;
                row.FirstUtcTicks = nowUtcTicks;
            }
            var lastChanged = row.LastUtcTicks != nowUtcTicks;
            row.LastUtcTicks = nowUtcTicks;
            return changed || lastChanged;
        }

        /// <summary>Sets the given UTC bounds, unlike <see cref="Set(string, TransferOutcomeKind, string, long)"/>; the first is kept no later than the last.</summary>
        public void Set(string key, TransferOutcomeKind kind, string reason, long firstUtcTicks, long lastUtcTicks)
        {
            ValidateKey(key);
            if (firstUtcTicks < 0 || lastUtcTicks < 0) throw new ArgumentOutOfRangeException(nameof(firstUtcTicks));
            reason = Normalize(reason, kind);
            mRows[key] = new TransferOutcomeRow(key, kind, reason, Math.Min(firstUtcTicks, lastUtcTicks), lastUtcTicks);
        }

        public bool Remove(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && mRows.Remove(key);
        }

        public bool TryGet(string key, out TransferOutcomeRow row)
        {
            if (string.IsNullOrWhiteSpace(key)) { row = null; return false; }
            return mRows.TryGetValue(key, out row);
        }

        /// <summary>True when the key has a row of this kind.</summary>
        public bool Is(string key, TransferOutcomeKind kind)
        {
            TransferOutcomeRow row;
            return TryGet(key, out row) && row.Kind == kind;
        }

        public int CountOf(TransferOutcomeKind kind)
        {
            int count = 0;
            foreach (var row in mRows.Values) if (row.Kind == kind) count++;
            return count;
        }

        public IReadOnlyList<TransferOutcomeRow> RowsOf(TransferOutcomeKind kind)
        {
            var rows = new List<TransferOutcomeRow>();
            foreach (var row in mRows.Values) if (row.Kind == kind) rows.Add(row);
            rows.Sort(CompareRows);
            return rows;
        }

        public string Serialize()
        {
            var text = new StringBuilder();
            text.Append(mVersionHeader).Append('\n');
            var rows = new List<TransferOutcomeRow>(mRows.Values);
            rows.Sort(CompareRows);
            foreach (var row in rows)
            {
                text.Append(row.Key).Append('\t')
                    .Append(KindName(row.Kind)).Append('\t')
                    .Append(row.Reason).Append('\t')
                    .Append(row.FirstUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(row.LastUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// An empty value is a new ledger. Otherwise the first line must be the exact version header, and each
        /// non-empty line after it is one row with at least five tab-separated fields. An invalid row or a duplicate
        /// key makes the whole value invalid, except an invalid last line with no newline after it, which is treated
        /// as a cut-off write and dropped. CRLF and CR line ends are accepted.
        /// </summary>
        /// <param name="serialized">Persisted text; empty is a new ledger.</param>
        /// <param name="expectedHeader">The version line the caller requires.</param>
        /// <param name="ledger">The parsed ledger, or null when the value is not a valid ledger.</param>
        public static bool TryDeserialize(string serialized, string expectedHeader, out TransferOutcomeLedger ledger)
        {
            ledger = new TransferOutcomeLedger(expectedHeader);
            if (string.IsNullOrWhiteSpace(serialized)) return true;

            var normalized = serialized.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split(new[] { '\n' });
            var hasFinalNewline = normalized.EndsWith("\n", StringComparison.Ordinal);
            if (!string.Equals(lines[0], expectedHeader, StringComparison.Ordinal))
            {
                ledger = null;
                return false;
            }

            int lastLine = FindLastNonEmptyLine(lines);
            for (int index = 1; index <= lastLine; index++)
            {
                var line = lines[index];
                if (line.Length == 0) continue;
                TransferOutcomeRow row;
                if (!TryParseRow(line, out row))
                {
                    // An unparseable last line with no newline after it is a cut-off write.
                    if (index == lastLine && !hasFinalNewline) break;
                    ledger = null;
                    return false;
                }

                if (ledger.mRows.ContainsKey(row.Key))
                {
                    ledger = null;
                    return false;
                }
                ledger.mRows.Add(row.Key, row);
            }
            return true;
        }

        static bool TryParseRow(string line, out TransferOutcomeRow row)
        {
            row = null;
            var fields = line.Split(new[] { '\t' });
            if (fields.Length < 5) return false;

            TransferOutcomeKind kind;
            long first;
            long last;
            if (!TryParseKind(fields[1], out kind)
                || !long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out first)
                || !long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out last)) return false;
            string reason;
            try
            {
                ValidateKey(fields[0]);
                reason = Normalize(fields[2], kind);
            }
            catch (ArgumentException) { return false; }
            row = new TransferOutcomeRow(fields[0], kind, reason, first, last);
            return true;
        }

        static string KindName(TransferOutcomeKind kind)
        {
            switch (kind)
            {
                case TransferOutcomeKind.Came: return "came";
                case TransferOutcomeKind.AlreadyThere: return "alreadyThere";
                case TransferOutcomeKind.NotInUnified: return "notInUnified";
                default: return "pending";
            }
        }

        static bool TryParseKind(string text, out TransferOutcomeKind kind)
        {
            switch (text)
            {
                case "came": kind = TransferOutcomeKind.Came; return true;
                case "alreadyThere": kind = TransferOutcomeKind.AlreadyThere; return true;
                case "notInUnified": kind = TransferOutcomeKind.NotInUnified; return true;
                case "pending": kind = TransferOutcomeKind.Pending; return true;
                default: kind = TransferOutcomeKind.Pending; return false;
            }
        }

        static string Normalize(string reason, TransferOutcomeKind kind)
        {
            if (kind != TransferOutcomeKind.NotInUnified) return string.Empty;
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A not-in-Unified outcome needs a reason.", nameof(reason));
            if (reason.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) throw new ArgumentException("Reasons cannot contain TSV record delimiters.", nameof(reason));
            return reason.Trim();
        }

        static void ValidateKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A row key is required.", nameof(key));
            if (key.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) throw new ArgumentException("Row keys cannot contain TSV record delimiters.", nameof(key));
        }

        static int CompareRows(TransferOutcomeRow left, TransferOutcomeRow right)
        {
            var comparison = StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key);
            return comparison != 0 ? comparison : StringComparer.Ordinal.Compare(left.Key, right.Key);
        }

        static int FindLastNonEmptyLine(string[] lines)
        {
            for (int index = lines.Length - 1; index >= 0; index--) if (lines[index].Length > 0) return index;
            return 0;
        }
    }
}
