using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One file in the device log, as read from the store listing.
    /// <para>
    /// The name is kept packed, one byte a character instead of two, while it is pure ASCII.
    /// </para>
    /// </summary>
    public sealed class CirrusCatalogRow
    {
        private readonly object mName;
        private readonly int mId;
        private byte mFlags;
        private byte mState;
        private CirrusRowProblem mProblem;

        /// <remarks>
        /// Takes writes of a zero or empty value on a row with no failure history, so clearing a value
        /// never creates a problem record.
        /// </remarks>
        [ThreadStatic] private static CirrusRowProblem sScratch;

        internal CirrusCatalogRow(long id, string bucket, string name)
        {
            mId = (int)Math.Min(int.MaxValue, Math.Max(0L, id));
            Bucket = bucket ?? string.Empty;
            mName = CirrusNames.Pack(name ?? string.Empty);
        }

        public long Id { get { return mId; } }

        public string Bucket { get; }

        public string Name { get { return CirrusNames.Unpack(mName); } }

        public string Key { get { return Bucket + "/" + Name; } }

        public long Size { get; internal set; }
        public long WriteTicks { get; internal set; }
        public long ObservedTicks { get; internal set; }
        public long ConfirmedTicks { get; internal set; }

        public bool DiscoveredNew { get { return (mFlags & FlagNew) != 0; } internal set { SetFlag(FlagNew, value); } }
        public bool Gone { get { return (mFlags & FlagGone) != 0; } internal set { SetFlag(FlagGone, value); } }

        /// <summary>
        /// The reported file's state, kept as a byte and converted on read.
        /// </summary>
        public CirrusHeaderState HeaderState
        {
            get { return (CirrusHeaderState)mState; }
            internal set { mState = (byte)value; }
        }

        public int HeaderFailures { get { return mProblem == null ? 0 : mProblem.Failures; } internal set { Problem(value != 0).Failures = value; } }
        public long RetryAtTicks { get { return mProblem == null ? 0L : mProblem.RetryAtTicks; } internal set { Problem(value != 0L).RetryAtTicks = value; } }
        public string Reason { get { return mProblem == null ? string.Empty : mProblem.Reason ?? string.Empty; } internal set { Problem(!string.IsNullOrEmpty(value)).Reason = value; } }

        public CirrusFileFacts Facts { get; internal set; }

        internal CirrusIndexedAs IndexedAs { get; set; }
        internal object IndexRef { get; set; }

        internal bool InPending
        {
            get { return (mFlags & FlagPending) != 0; }
            set { SetFlag(FlagPending, value); }
        }
        internal bool InRetrying
        {
            get { return (mFlags & FlagRetrying) != 0; }
            set { SetFlag(FlagRetrying, value); }
        }

        /// <summary>
        /// Next row sharing this one's name hash.
        /// </summary>
        internal CirrusCatalogRow NextSameHash { get; set; }

        public bool IsStable(long minGapTicks)
        {
            return ConfirmedTicks - ObservedTicks >= minGapTicks;
        }

        /// <summary>Compares the name without materialising a string for a packed one.</summary>
        internal bool NameIs(string name)
        {
            return CirrusNames.Equal(mName, name);
        }

        internal void ClearProblem()
        {
            mProblem = null;
        }

        private CirrusRowProblem Problem(bool create)
        {
            return mProblem ?? (create ? (mProblem = new CirrusRowProblem()) : Scratch);
        }

        private static CirrusRowProblem Scratch
        {
            get { return sScratch ?? (sScratch = new CirrusRowProblem()); }
        }

        private const byte FlagNew = 1;
        private const byte FlagGone = 2;
        private const byte FlagPending = 4;
        private const byte FlagRetrying = 8;

        private void SetFlag(byte flag, bool on)
        {
            mFlags = on ? (byte)(mFlags | flag) : (byte)(mFlags & ~flag);
        }
    }

    /// <summary>
    /// The members that only exist once something has gone wrong with a file. Held behind one
    /// reference so a file that has never failed carries only a null.
    /// </summary>
    internal sealed class CirrusRowProblem
    {
        internal int Failures;
        internal long RetryAtTicks;
        internal string Reason;
    }

    /// <summary>
    /// A row's name as its own bytes, one a character, when every character is below 0x80.
    /// <para>A name with any character at or above 0x80 is left as a string.</para>
    /// </summary>
    internal static class CirrusNames
    {
        internal static object Pack(string name)
        {
            for (int i = 0; i < name.Length; i++) if (name[i] >= 0x80) return name;
            var b = new byte[name.Length];
            for (int i = 0; i < name.Length; i++) b[i] = (byte)name[i];
            return b;
        }

        internal static string Unpack(object packed)
        {
            var b = packed as byte[];
            if (b == null) return (string)packed;
            var c = new char[b.Length];
            for (int i = 0; i < b.Length; i++) c[i] = (char)b[i];
            return new string(c);
        }

        /// <summary>Case-insensitive for ASCII letters. A non-ASCII character can only equal itself.</summary>
        internal static bool Equal(object packed, string name)
        {
            if (name == null) return false;
            var b = packed as byte[];
            if (b == null) return string.Equals((string)packed, name, StringComparison.OrdinalIgnoreCase);
            if (b.Length != name.Length) return false;
            for (int i = 0; i < b.Length; i++)
            {
                char a = (char)b[i], o = name[i];
                if (a != o && (o >= 0x80 || Upper(a) != Upper(o))) return false;
            }
            return true;
        }

        private static char Upper(char c)
        {
            return c >= 'a' && c <= 'z' ? (char)(c - 32) : c;
        }
    }

    /// <summary>
    /// Every row this catalogue has produced, indexed by name.
    /// <para>A name is looked up by its 64-bit hash, with rows that collide chained through
    /// <see cref="CirrusCatalogRow.NextSameHash"/>. Every match is checked with <see cref="CirrusCatalogRow.NameIs"/>,
    /// so a collision can never be mistaken for the wrong file.</para>
    /// </summary>
    internal sealed class CirrusRowTable
    {
        internal int Count { get; private set; }

        internal bool TryGet(string name, out CirrusCatalogRow row)
        {
            CirrusCatalogRow head;
            if (name != null && mByHash.TryGetValue(CirrusHash.Name(name), out head))
            {
                for (var card = head; card != null; card = card.NextSameHash)
                    if (card.NameIs(name)) { row = card; return true; }
            }
            row = null;
            return false;
        }

        internal void Add(CirrusCatalogRow row, string name)
        {
            ulong hash = CirrusHash.Name(name);
            CirrusCatalogRow head;
            if (mByHash.TryGetValue(hash, out head)) row.NextSameHash = head;
            mByHash[hash] = row;
            Count++;
        }

        internal IEnumerable<CirrusCatalogRow> Rows
        {
            get
            {
                foreach (var head in mByHash.Values)
                    for (var card = head; card != null; card = card.NextSameHash)
                        yield return card;
            }
        }

        private readonly Dictionary<ulong, CirrusCatalogRow> mByHash = new Dictionary<ulong, CirrusCatalogRow>();
    }

    /// <summary>
    /// Outcome of merging one folder listing into the catalogue.
    /// </summary>
    public sealed class CirrusListingDiff
    {
        public int Entries { get; internal set; }
        public int Added { get; internal set; }
        public int Changed { get; internal set; }
        public int Gone { get; internal set; }

        public int Revived { get; internal set; }
        public long NewestAddedWriteTicks { get; internal set; }
        public bool Deferred { get; internal set; }
    }
}
