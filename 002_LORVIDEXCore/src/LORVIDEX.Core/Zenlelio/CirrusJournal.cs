using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// A durable state file made of a base file plus an append-only journal.
    ///
    /// So: MUTATIONS APPEND LINES to a journal; the base file is rewritten only
    /// at compaction, together with a fresh, empty journal.
    ///
    /// A record is `payload + TAB + "~" + CRC32-hex`. A bad line is dropped and
    /// counted, never trusted.
    ///
    /// Not thread-safe.
    /// </summary>
    public sealed class CirrusJournal
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        private readonly ICirrusStateStore mStore;
        private readonly string mHeader;
        /// Lines issued but not yet appended.
        private StringBuilder mPending = new StringBuilder();
        private int mPendingLines;

        public CirrusJournal(ICirrusStateStore store, string baseName, string header)
        {
            mStore = store;
            BaseName = baseName;
            JournalName = baseName + ".journal";
            mHeader = header;
        }

        public string BaseName { get; }
        public string JournalName { get; }
        public string Generation { get; private set; }
        public long Sequence { get; private set; }
        /// Sealed lines currently in the journal file (issued + adopted).
        public int JournalLines { get; private set; }
        /// Records the base holds; the compaction trigger's reference.
        public int BaseRecords { get; private set; }
        /// Lines that failed their seal at the last load. > 0 means state was
        /// repaired, and the next compaction writes it back clean.
        public int DroppedLines { get; private set; }
        public string LoadProblem { get; private set; }
        /// Lines issued but not yet flushed — the ones a crash would take.
        public int PendingLines { get { return mPendingLines; } }

        //--- load ----------------------------------------------------------

        /// Load base + journal and return the canonical state (base records,
        /// then journal records not covered by the base). False means the base
        /// is missing or its header could not be read; callers must not treat
        /// that as an empty file.
        public bool TryLoad(out List<string> records)
        {
            records = new List<string>();
            LoadProblem = string.Empty;
            DroppedLines = 0;

            var buffer = mStore == null ? null : mStore.Read(BaseName);
            if (string.IsNullOrEmpty(buffer))
            {
                LoadProblem = "none";
                return false;
            }

            var lines = SplitLines(buffer);
            var header = lines.Length == 0 ? null : Verify(lines[0]);
            var headerSpaced = header == null ? new string[0] : header.Split(new[] { '\t' });
            long sequence;
            if (headerSpaced.Length != 3
                || !string.Equals(headerSpaced[0], mHeader, StringComparison.Ordinal)
                || headerSpaced[1].Length == 0
                || !long.TryParse(headerSpaced[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence))
            {
                LoadProblem = "unreadable header";
                return false;
            }
            Generation = headerSpaced[1];
            Sequence = sequence;

            string record;
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                {
                    continue;
                }
                record = Verify(lines[i]);
                if (record == null)
                {
                    //--- Most likely the final line, cut short by a crash mid-write.
                    DroppedLines++;
                    continue;
                }
                records.Add(record);
            }
            BaseRecords = records.Count;

            //--- Journal: adopt only records this journal itself issued (matching
            //    generation) with a sequence the base does not already cover. A
            //    journal from another generation is not ours to splice into.
            JournalLines = 0;
            var journalBuffer = mStore.Read(JournalName);
            if (!string.IsNullOrEmpty(journalBuffer))
            {
                var journalLines = SplitLines(journalBuffer);
                var spaced = journalLines.Length == 0 ? new string[0] : journalLines[0].Split(new[] { '\t' });
                if (spaced.Length == 2
                    && string.Equals(spaced[0], mHeader + "-journal", StringComparison.Ordinal)
                    && string.Equals(spaced[1], Generation, StringComparison.Ordinal))
                {
                    for (int i = 1; i < journalLines.Length; i++)
                    {
                        if (journalLines[i].Length == 0)
                        {
                            continue;
                        }
                        var line = Verify(journalLines[i]);
                        var tab = line == null ? -1 : line.IndexOf('\t');
                        long sequenceValue;
                        if (tab <= 0
                            || !long.TryParse(line.Substring(0, tab), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out sequenceValue))
                        {
                            DroppedLines++;
                            continue;
                        }
                        JournalLines++;
                        if (sequenceValue <= sequence)
                        {
                            continue;
                        }
                        records.Add(line.Substring(tab + 1));
                        if (sequenceValue > Sequence)
                        {
                            Sequence = sequenceValue;
                        }
                    }
                }
            }
            return true;
        }

        /// Begin a fresh generation + journal. Stale journal lines from an older
        /// generation become inert (they carry the old generation) and are never
        /// replayed.
        public void StartNew()
        {
            Generation = Guid.NewGuid().ToString("N");
            Sequence = 0;
            JournalLines = 0;
            BaseRecords = 0;
            ResetPending();
        }

        private void ResetPending()
        {
            //--- A buffer that grew large is discarded, not kept.
            mPending = mPending.Capacity > 16384 ? new StringBuilder() : mPending.Clear();
            mPendingLines = 0;
        }

        //--- Mutations (issue; Flush() is the only writer) -----------------

        /// Queue one mutation. Never touches the base file and never replaces
        /// anything.
        public void Add(string record)
        {
            mPending.Append(Seal((++Sequence).ToString(CultureInfo.InvariantCulture) + "\t" + record));
            mPending.Append('\n');
            mPendingLines++;
        }

        /// Append everything issued since the last flush as ONE append (so a
        /// crash keeps a whole-record prefix). Returns the bytes written, for
        /// the caller's write budget.
        public int Flush()
        {
            if (mPendingLines == 0 || mStore == null)
            {
                return 0;
            }
            var block = "\n" + mPending.ToString();
            mStore.Append(JournalName, block);
            JournalLines += mPendingLines;
            ResetPending();
            return block.Length;
        }

        /// Whether the journal has grown past its compaction threshold. The
        /// caller then calls <see cref="Compact"/> with the records it has loaded.
        public bool CompactionDue(int floor)
        {
            //--- Relative to the larger of the floor (which governs while the base is
            //    small) and what the base itself already covers.
            return JournalLines + mPendingLines > Math.Max(floor, BaseRecords);
        }

        //--- Compaction ----------------------------------------------------

        /// Rewrite the base as the full canonical set, then retire the journal.
        /// Returns the bytes written, for the caller's write budget.
        public int Compact(IEnumerable<string> allRecords)
        {
            if (mStore == null)
            {
                return 0;
            }
            if (string.IsNullOrEmpty(Generation))
            {
                StartNew();
            }
            //--- Every mutation in the journal is already folded into the records
            //    the caller passes, so the new base carries everything; the old
            //    journal is then dead.
            var sequence = Sequence + 1;
            var buffer = new StringBuilder();
            Seal(buffer, mHeader + "\t" + Generation + "\t" + sequence.ToString(CultureInfo.InvariantCulture));
            buffer.Append('\n');
            int count = 0;
            foreach (var record in allRecords)
            {
                Seal(buffer, record);
                buffer.Append('\n');
                count++;
            }
            var contents = buffer.ToString();
            mStore.Replace(BaseName, contents);
            Sequence = sequence;
            mStore.Replace(JournalName, mHeader + "-journal\t" + Generation + "\n");
            BaseRecords = count;
            JournalLines = 0;
            ResetPending();
            return contents.Length;
        }

        //--- Field helpers ---------------------------------------------------

        /// Make a value safe to store in a tab-separated field: tabs and line
        /// breaks become spaces.
        public static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            if (value.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0)
            {
                return value;
            }
            var safe = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                safe.Append(c == '\t' || c == '\r' || c == '\n' ? ' ' : c);
            }
            return safe.ToString();
        }

        public static string L(long value) { return value.ToString(CultureInfo.InvariantCulture); }

        public static bool TryL(string text, out long value)
        {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryI(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        //--- Sealing ---------------------------------------------------------------

        internal static void Seal(StringBuilder sb, string content)
        {
            sb.Append(content).Append("\t~")
                .Append(Crc32(content).ToString("x8", CultureInfo.InvariantCulture));
        }

        internal static string Seal(string content)
        {
            var sb = new StringBuilder(content.Length + 12);
            Seal(sb, content);
            return sb.ToString();
        }

        /// The record inside a sealed line, or null if the seal does not hold.
        /// CRC-32 is a change detector here — one flipped bit anywhere in the
        /// record changes it.
        internal static string Verify(string line)
        {
            if (line == null || line.Length < 10)
            {
                return null;
            }
            var mark = line.Length - 10;
            if (line[mark] != '\t' || line[mark + 1] != '~')
            {
                return null;
            }
            uint expected;
            if (!uint.TryParse(line.Substring(mark + 2), System.Globalization.NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out expected))
            {
                return null;
            }
            var content = line.Substring(0, mark);
            return Crc32(content) == expected ? content : null;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint value = 0; value < 256; value++)
            {
                var crc = value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
                table[value] = crc;
            }
            return table;
        }

        //--- CRC-32 over both bytes of every UTF-16 unit, low byte first.
        internal static uint Crc32(string text)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < text.Length; i++)
            {
                var unit = text[i];
                crc = CrcTable[(crc ^ (byte)unit) & 0xFF] ^ (crc >> 8);
                crc = CrcTable[(crc ^ (byte)(unit >> 8)) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ uint.MaxValue;
        }

        private static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}
