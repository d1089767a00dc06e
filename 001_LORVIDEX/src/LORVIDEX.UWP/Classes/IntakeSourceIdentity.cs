using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Which source an intake came from: the kind of source and the database (or lane folder) it reads.
    /// Two identities are equal when both agree (paths compared without case).
    /// </summary>
    public sealed class IntakeSourceIdentity : IEquatable<IntakeSourceIdentity>
    {
        public const string CellChekLaneKind = "cellchek-lane";
        public const string CellChekDatabaseKind = "cellchek-database";

        private IntakeSourceIdentity(string kind, string path)
        {
            Kind = kind;
            DatabasePath = path;
        }

        public string Kind { get; }
        public string DatabasePath { get; }

        /// <summary>The CellChek lane (picture folder polled by the lane); null without a path.</summary>
        public static IntakeSourceIdentity CellChekLaneSource(string path)
        {
            return Create(CellChekLaneKind, path);
        }

        /// <summary>The CellChek exams database; null without a path.</summary>
        public static IntakeSourceIdentity CellChekDatabaseSource(string path)
        {
            return Create(CellChekDatabaseKind, path);
        }

        /// <summary>A stable id of the CellChek source of a location that holds no patient data.</summary>
        public static string CellChekSourceStableId(Guid locationId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("cellchek:" + locationId.ToString("D", CultureInfo.InvariantCulture)));
                StringBuilder text = new StringBuilder("cellchek-");
                for (int i = 0; i < 8; i++)
                    text.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        private static IntakeSourceIdentity Create(string kind, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            return new IntakeSourceIdentity(kind, path.Trim().TrimEnd('\\', '/'));
        }

        public bool Equals(IntakeSourceIdentity other)
        {
            return other != null
                && string.Equals(Kind, other.Kind, StringComparison.Ordinal)
                && string.Equals(DatabasePath, other.DatabasePath, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IntakeSourceIdentity);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Kind) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(DatabasePath);
        }

        public override string ToString()
        {
            return Kind + ":" + DatabasePath;
        }
    }
}
