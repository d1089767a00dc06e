using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// A column as described by the server. The fields say how to read its values — the
    /// character set above all, because only columns in the binary character set are real bytes.
    /// </summary>
    public sealed class MySqlColumn
    {
        /// <summary>
        /// The character set number the server sends for binary data.
        /// </summary>
        public const int BinaryCharacterSet = 63;

        internal MySqlColumn(
            string schema,
            string table,
            string name,
            string originalName,
            int characterSet,
            uint length,
            byte type,
            ushort flags,
            byte decimals)
        {
            Schema = schema;
            Table = table;
            Name = name;
            OriginalName = originalName;
            CharacterSet = characterSet;
            Length = length;
            Type = type;
            Flags = flags;
            Decimals = decimals;
        }

        public string Schema { get; }

        public string Table { get; }

        public string Name { get; }

        public string OriginalName { get; }

        public int CharacterSet { get; }

        public uint Length { get; }

        public byte Type { get; }

        public ushort Flags { get; }

        public byte Decimals { get; }

        /// <summary>
        /// True when the column is in the binary character set and its values should be copied
        /// out with GetBytes rather than decoded.
        /// </summary>
        public bool IsBinary => CharacterSet == BinaryCharacterSet;

        public override string ToString() => Name;
    }

    /// <summary>
    /// A result set: column definitions plus the rows.
    /// </summary>
    public sealed class MySqlResultSet
    {
        private readonly Dictionary<string, int> ordinals;

        internal MySqlResultSet(IList<MySqlColumn> columns, IList<MySqlRow> rows)
        {
            Columns = new ReadOnlyCollection<MySqlColumn>(columns);
            Rows = new ReadOnlyCollection<MySqlRow>(rows);
            ordinals = Ordinals(columns);
            foreach (MySqlRow row in rows)
                row.Attach(ordinals);
        }

        public IReadOnlyList<MySqlColumn> Columns { get; }

        public IReadOnlyList<MySqlRow> Rows { get; }

        /// <summary>
        /// The column's position, -1 if it is not in the result. Names are matched ignoring case,
        /// and the first match wins on duplicate names.
        /// </summary>
        public int GetOrdinal(string name) =>
            name != null && ordinals.TryGetValue(name, out int ordinal) ? ordinal : -1;

        internal static Dictionary<string, int> Ordinals(IList<MySqlColumn> columns)
        {
            var dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Name != null && !dictionary.ContainsKey(columns[i].Name))
                    dictionary.Add(columns[i].Name, i);
            }
            return dictionary;
        }

        internal static readonly MySqlResultSet Empty = new MySqlResultSet(new MySqlColumn[0], new MySqlRow[0]);
    }

    /// <summary>
    /// One row's values, kept as the raw bytes the server sent. Text is decoded as UTF-8 and
    /// numbers are parsed with the invariant culture.
    /// </summary>
    public sealed class MySqlRow
    {
        private readonly byte[][] values;

        private IReadOnlyDictionary<string, int> ordinals;

        /// <summary>
        /// MySQL's documented extended TIME range.
        /// </summary>
        private const int MaxTimeHours = 838;

        internal MySqlRow(byte[][] values)
        {
            this.values = values;
        }

        public int FieldCount => values.Length;

        internal void Attach(IReadOnlyDictionary<string, int> columnOrdinals)
        {
            ordinals = columnOrdinals;
        }

        public bool IsNull(int ordinal) => Value(ordinal) == null;

        /// <summary>
        /// Decoded as UTF-8. NULL is returned as null, an empty string stays an empty string.
        /// </summary>
        public string GetString(int ordinal)
        {
            byte[] bytes = Value(ordinal);
            return bytes != null ? Encoding.UTF8.GetString(bytes) : null;
        }

        /// <summary>
        /// The raw bytes as the server sent them. Returns a copy, so the caller may change it freely.
        /// </summary>
        public byte[] GetBytes(int ordinal)
        {
            byte[] bytes = Value(ordinal);
            return bytes != null ? (byte[])bytes.Clone() : null;
        }

        public long? GetInt64(int ordinal)
        {
            string text = Ascii(ordinal);
            if (text == null) return null;
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
                throw new FormatException("Column " + ordinal + " is not a whole number.");
            return value;
        }

        public ulong? GetUInt64(int ordinal)
        {
            string text = Ascii(ordinal);
            if (text == null) return null;
            if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong value))
                throw new FormatException("Column " + ordinal + " is not an unsigned whole number.");
            return value;
        }

        public int? GetInt32(int ordinal)
        {
            long? value = GetInt64(ordinal);
            if (value != null && (value < int.MinValue || value > int.MaxValue))
                throw new FormatException("Column " + ordinal + " does not fit a 32-bit integer.");
            return value == null ? null : (int)value.Value;
        }

        public uint? GetUInt32(int ordinal)
        {
            ulong? value = GetUInt64(ordinal);
            if (value != null && value > uint.MaxValue)
                throw new FormatException("Column " + ordinal + " does not fit an unsigned 32-bit integer.");
            return value == null ? null : (uint)value.Value;
        }

        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.FFFFFFF",
            "yyyy-MM-dd",
        };

        /// <summary>
        /// MySQL's zero date is not representable; it is read as null.
        /// </summary>
        public DateTime? GetDateTime(int ordinal)
        {
            string text = Ascii(ordinal);
            if (text == null) return null;
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
                return value;
            if (text.Length >= 10 && (text.Substring(0, 4) == "0000" || text.Substring(5, 2) == "00" || text.Substring(8, 2) == "00"))
                return null;
            throw new FormatException("Column " + ordinal + " is not a date.");
        }

        /// <summary>
        /// MySQL TIME is [-]HH:MM:SS[.ffffff] with HH up to 838.
        /// </summary>
        public TimeSpan? GetTimeSpan(int ordinal)
        {
            string text = Ascii(ordinal);
            if (text == null) return null;

            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            string[] parts = (negative ? text.Substring(1) : text).Split(':');
            if (parts.Length != 3 ||
                !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int hours) ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) ||
                !decimal.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal seconds) ||
                hours > MaxTimeHours || minutes > 59 || seconds >= 60)
                throw new FormatException("Column " + ordinal + " is not a time.");

            var value = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromTicks((long)(seconds * TimeSpan.TicksPerSecond));
            return negative ? value.Negate() : value;
        }

        public bool IsNull(string column) => IsNull(Ordinal(column));

        public string GetString(string column) => GetString(Ordinal(column));

        public byte[] GetBytes(string column) => GetBytes(Ordinal(column));
        public long? GetInt64(string column) => GetInt64(Ordinal(column));

        public int? GetInt32(string column) => GetInt32(Ordinal(column));

        public uint? GetUInt32(string column) => GetUInt32(Ordinal(column));

        public DateTime? GetDateTime(string column) => GetDateTime(Ordinal(column));

        public TimeSpan? GetTimeSpan(string column) => GetTimeSpan(Ordinal(column));

        private int Ordinal(string column)
        {
            if (column == null || ordinals == null || !ordinals.TryGetValue(column, out int ordinal))
                throw new ArgumentException("The result has no column '" + column + "'.", nameof(column));
            return ordinal;
        }

        private byte[] Value(int ordinal)
        {
            if (ordinal < 0 || ordinal >= values.Length)
                throw new ArgumentOutOfRangeException(nameof(ordinal));
            return values[ordinal];
        }

        private string Ascii(int ordinal)
        {
            byte[] bytes = Value(ordinal);
            return bytes != null ? Encoding.ASCII.GetString(bytes).Trim() : null;
        }
    }
}
