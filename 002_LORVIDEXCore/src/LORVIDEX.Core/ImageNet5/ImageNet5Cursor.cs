using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// An IMAGEnet Media.timestamp rowversion as the connector sees it: 8 opaque bytes. Carried and
    /// compared; never parsed as a number or a time.
    ///
    /// Why opaque: SQL Server rowversion ordering is BIGENDIAN — the server compares it as an unsigned
    /// 64-bit integer, most-significant byte first.
    ///
    /// Ordering is unsigned, byte by byte. Never compare these as a signed Int64: every value at or
    /// above 0x80 byte-high would sort below zero and the poll would silently drop those rows.
    /// </summary>
    public sealed class ImageNet5Cursor : IComparable<ImageNet5Cursor>, IEquatable<ImageNet5Cursor>
    {
        /// <summary>A rowversion is always exactly 8 bytes.</summary>
        public const int Length = 8;

        /// <summary>
        /// Zero is below every real rowversion, and is what a first, never-synced run starts from.
        /// </summary>
        public static ImageNet5Cursor Zero { get; } = new ImageNet5Cursor(new byte[Length]);

        private readonly byte[] mBytes;

        private ImageNet5Cursor(byte[] owned) => mBytes = owned;

        /// <summary>The array is copied; the caller keeps its own.</summary>
        public static ImageNet5Cursor FromBytes(byte[] rowVersion)
        {
            if (rowVersion == null) throw new ArgumentNullException(nameof(rowVersion));
            if (rowVersion.Length != Length)
                throw new ArgumentException("A rowversion is exactly 8 bytes.", nameof(rowVersion));
            return new ImageNet5Cursor((byte[])rowVersion.Clone());
        }

        /// <summary>
        /// Test-fixture constructor: the value's 8 bytes, big endian.
        ///
        /// Unsigned, so the top bit is written as the high byte rather than lost.
        /// </summary>
        public static ImageNet5Cursor FromInt64(long value)
        {
            var bytes = new byte[Length];
            unchecked
            {
                ulong v = (ulong)value;
                for (int i = Length - 1; i >= 0; i--)
                {
                    bytes[i] = (byte)(v & 0xFF);
                    v >>= 8;
                }
            }
            return new ImageNet5Cursor(bytes);
        }

        /// <summary>16 hexadecimal characters, optionally with a 0x prefix.</summary>
        public static ImageNet5Cursor Parse(string hex)
        {
            if (!TryParse(hex, out var cursor))
                throw new FormatException("A cursor is exactly 16 hexadecimal characters.");
            return cursor!;
        }

        /// <summary>
        /// False on anything that is not exactly 16 hex characters (after an optional 0x prefix).
        /// </summary>
        public static bool TryParse(string hex, out ImageNet5Cursor? cursor)
        {
            cursor = null;
            if (hex == null) return false;

            string text = hex.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            if (text.Length != Length * 2) return false;

            var bytes = new byte[Length];
            for (int i = 0; i < Length; i++)
            {
                int hi = HexValue(text[i * 2]);
                int lo = HexValue(text[i * 2 + 1]);
                if (hi < 0 || lo < 0) return false;
                bytes[i] = (byte)((hi << 4) | lo);
            }

            cursor = new ImageNet5Cursor(bytes);
            return true;
        }

        public byte[] ToBytes() => (byte[])mBytes.Clone();

        /// <summary>16 lowercase hex characters.</summary>
        public string ToHex()
        {
            var sb = new StringBuilder(Length * 2);
            for (int i = 0; i < Length; i++)
                sb.Append(mBytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>Diagnostic form only — never store, never compare. Values can exceed long.MaxValue.</summary>
        public ulong ToUInt64()
        {
            ulong value = 0;
            unchecked
            {
                for (int i = 0; i < Length; i++)
                    value = (value << 8) | mBytes[i];
            }
            return value;
        }

        public bool IsZero
        {
            get
            {
                for (int i = 0; i < Length; i++)
                    if (mBytes[i] != 0) return false;
                return true;
            }
        }

        /// <summary>Unsigned memcmp, which is also SQL Server binary(8) ordering. -1 / 0 / 1.</summary>
        public int CompareTo(ImageNet5Cursor? other)
        {
            if (other == null) return 1;
            for (int i = 0; i < Length; i++)
            {
                int diff = mBytes[i] - other.mBytes[i];
                if (diff != 0) return diff < 0 ? -1 : 1;
            }
            return 0;
        }

        public bool Equals(ImageNet5Cursor? other) => other != null && CompareTo(other) == 0;

        public override bool Equals(object? obj) => Equals(obj as ImageNet5Cursor);

        public override int GetHashCode() => ToUInt64().GetHashCode();

        public override string ToString() => ToHex();

        /// <summary>
        /// The later of two cursors. Null either side loses.
        /// </summary>
        public static ImageNet5Cursor? Max(ImageNet5Cursor? left, ImageNet5Cursor? right)
        {
            if (left == null) return right;
            if (right == null) return left;
            return left.CompareTo(right) >= 0 ? left : right;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
