using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// The max-rowversion cursor AND the identity of the database it belongs to. A cursor recorded
    /// against one database must never be honoured by another.
    ///
    /// The fingerprint is <c>server + database + create date</c>. All three together, not the create
    /// date alone: a database can be recreated or restored beneath the same name, in which case a stale
    /// cursor could be HIGHER than the new database's maximum rowversion and nothing would be read.
    /// </summary>
    public sealed class ImageNet5CursorState
    {
        private const char Separator = '|';

        public ImageNet5CursorState(ImageNet5Cursor cursor, string databaseFingerprint)
        {
            if (cursor == null) throw new ArgumentNullException(nameof(cursor));
            if (string.IsNullOrWhiteSpace(databaseFingerprint))
                throw new ArgumentException("A database fingerprint is required.", nameof(databaseFingerprint));

            Cursor = cursor;
            DatabaseFingerprint = databaseFingerprint.Trim().ToLowerInvariant();
        }

        public ImageNet5Cursor Cursor { get; }

        public string DatabaseFingerprint { get; }

        /// <summary>True when this state was recorded against the given database fingerprint.</summary>
        public bool BelongsTo(string databaseFingerprint)
        {
            return databaseFingerprint != null
                && string.Equals(DatabaseFingerprint, databaseFingerprint.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A new state at the given cursor; the identity does not change.</summary>
        public ImageNet5CursorState Advance(ImageNet5Cursor cursor)
            => new ImageNet5CursorState(cursor, DatabaseFingerprint);

        public static string Fingerprint(string server, string database, DateTime createDate)
        {
            string material = Canonical(server) + "|" + Canonical(database) + "|"
                              + createDate.Ticks.ToString(CultureInfo.InvariantCulture);
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public string Serialize() => Cursor.ToHex() + Separator + DatabaseFingerprint;

        /// <summary>
        /// False on anything malformed. The form is a 16-hex-digit cursor and a non-blank fingerprint
        /// separated by '|'; a bare value with no separator is refused, as the fingerprint is not
        /// optional.
        /// </summary>
        public static bool TryDeserialize(string? serialized, out ImageNet5CursorState? state)
        {
            state = null;
            if (string.IsNullOrWhiteSpace(serialized)) return false;

            string[] parts = serialized.Trim().Split(Separator);
            if (parts.Length != 2) return false;
            if (!ImageNet5Cursor.TryParse(parts[0], out var cursor)) return false;
            if (string.IsNullOrWhiteSpace(parts[1])) return false;

            state = new ImageNet5CursorState(cursor!, parts[1]);
            return true;
        }

        private static string Canonical(string? value)
            => (value ?? string.Empty).Trim().ToUpperInvariant();
    }
}
