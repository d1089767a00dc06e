using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// Catalogue images held back in this scope, kept on <see cref="OptosLocalSeenLedger"/>
    /// under their own prefix. An image key is unique within one database's catalogue, not
    /// across them, so the database id is part of the key. A held row records no length.
    /// </summary>
    public static class EyeSuiteImageHeldInScope
    {
        public const string Prefix = "eyesuite-image-held|";

        public static string KeyFor(string databaseId, uint imageKey)
        {
            EyeSuiteLedger.RequireDatabaseId(databaseId);
            return Prefix + databaseId + "|" + imageKey.ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsHeldKey(string? key)
            => key is not null && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        public static bool TryParse(string? key, out string? databaseId, out uint imageKey)
        {
            databaseId = null;
            imageKey = 0;
            if (!IsHeldKey(key)) return false;

            string rest = key!.Substring(Prefix.Length);
            int barPos = rest.IndexOf('|');
            if (barPos <= 0) return false;

            string db = rest.Substring(0, barPos).ToLowerInvariant();
            if (!EyeSuiteLedger.IsDatabaseId(db)) return false;
            if (!uint.TryParse(rest.Substring(barPos + 1), NumberStyles.None, CultureInfo.InvariantCulture, out uint image))
                return false;

            databaseId = db;
            imageKey = image;
            return true;
        }

        /// <summary>The held image keys of one database, from everything in the ledger.</summary>
        public static HashSet<uint> Read(OptosLocalSeenLedger? ledger, string databaseId)
        {
            var set = new HashSet<uint>();
            if (ledger is null || !EyeSuiteLedger.IsDatabaseId(databaseId)) return set;

            foreach (var row in ledger.Rows)
                if (TryParse(row.FileName, out string? db, out uint image) && string.Equals(db, databaseId, StringComparison.Ordinal))
                    set.Add(image);
            return set;
        }

        /// <summary>Adds one held image; returns <c>false</c> if it was already held.</summary>
        public static bool Remember(OptosLocalSeenLedger ledger, string databaseId, uint imageKey, long nowUtcTicks)
        {
            if (ledger is null) throw new ArgumentNullException(nameof(ledger));

            string key = KeyFor(databaseId, imageKey);
            if (ledger.TryGet(key, out _)) return false;

            ledger.Add(key, 0, 0, EyeSuiteLedger.PseudoShaOf(key), Math.Max(0, nowUtcTicks));
            return true;
        }

        /// <summary>Removes one held image, if present.</summary>
        public static bool Forget(OptosLocalSeenLedger? ledger, string databaseId, uint imageKey)
            => ledger is not null
               && EyeSuiteLedger.IsDatabaseId(databaseId)
               && ledger.Remove(KeyFor(databaseId, imageKey));
    }
}
