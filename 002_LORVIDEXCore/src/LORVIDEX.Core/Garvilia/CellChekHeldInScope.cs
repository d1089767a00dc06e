/*
 * Records which CellChek pictures are held, with a reason and a time, as extra rows in an
 * OptosLocalSeenLedger. Each picture key starting with cellchek| maps to a ledger file name
 * starting with cellchek-held| followed by the same remainder, and TryParse maps it back. Remember
 * adds a row only once and Forget removes it. Read collects the rows into a map keyed by picture
 * key, taking the reason from each row's LastWriteUtcTicks and the time from its IngestedUtcTicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Garvilia
{
    public sealed class CellChekHeldInScopeRow
    {
        internal CellChekHeldInScopeRow(string pictureKey, CellChekParkReason reason, long sinceUtcTicks)
        {
            PictureKey = pictureKey;
            Reason = reason;
            SinceUtcTicks = sinceUtcTicks;
        }

        public string PictureKey { get; }

        public CellChekParkReason Reason { get; }

        public long SinceUtcTicks { get; }
    }

    public static class CellChekHeldInScope
    {
        public const string Prefix = "cellchek-held|";

        private const string PicturePrefix = "cellchek|";

        /// <summary>
        /// For example cellchek|abc becomes cellchek-held|abc; a null key, another prefix or the
        /// bare prefix throws ArgumentException.
        /// </summary>
        public static string KeyFor(string pictureKey)
        {
            if (!IsPictureKey(pictureKey))
            {
                throw new ArgumentException("A CellChek picture key starts with \"" + PicturePrefix
                                            + "\".", "pictureKey");
            }

            return Prefix + pictureKey.Substring(PicturePrefix.Length);
        }

        /// <summary>
        /// Requires at least one character after the prefix, so the bare prefix is not a held key.
        /// </summary>
        public static bool IsHeldKey(string key)
        {
            return key != null && key.StartsWith(Prefix, StringComparison.Ordinal)
                   && key.Length > Prefix.Length;
        }

        /// <summary>
        /// Reverses KeyFor, so cellchek-held|abc gives back cellchek|abc.
        /// </summary>
        public static bool TryParse(string key, out string pictureKey)
        {
            pictureKey = null;
            if (!IsHeldKey(key))
            {
                return false;
            }

            pictureKey = PicturePrefix + key.Substring(Prefix.Length);
            return true;
        }

        /// <summary>
        /// A null ledger gives an empty map; rows that are not held keys are skipped, and for a
        /// repeated picture key the first row wins.
        /// </summary>
        public static Dictionary<string, CellChekHeldInScopeRow> Read(OptosLocalSeenLedger ledger)
        {
            var rows = new Dictionary<string, CellChekHeldInScopeRow>(StringComparer.Ordinal);
            if (ledger == null)
            {
                return rows;
            }

            foreach (var row in ledger.Rows)
            {
                string pictureKey;
                if (TryParse(row.FileName, out pictureKey) && !rows.ContainsKey(pictureKey))
                {
                    rows.Add(pictureKey, new CellChekHeldInScopeRow(
                        pictureKey, ReasonOf(row.LastWriteUtcTicks), row.IngestedUtcTicks));
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns false and leaves the stored reason unchanged when a row already exists; negative
        /// reasons and times are stored as 0.
        /// </summary>
        public static bool Remember(OptosLocalSeenLedger ledger, string pictureKey,
            CellChekParkReason reason, long nowUtcTicks)
        {
            if (ledger == null)
            {
                throw new ArgumentNullException("ledger");
            }

            var fileName = KeyFor(pictureKey);
            OptosLocalSeenLedgerRow existing;
            if (ledger.TryGet(fileName, out existing))
            {
                return false;
            }

            ledger.Add(fileName, 0, Math.Max(0, (int)reason), CellChekLedger.PseudoShaOf(fileName),
                       Math.Max(0, nowUtcTicks));
            return true;
        }

        /// <summary>
        /// Unlike Remember, a null ledger or a bad key returns false instead of throwing.
        /// </summary>
        public static bool Forget(OptosLocalSeenLedger ledger, string pictureKey)
        {
            return ledger != null && IsPictureKey(pictureKey) && ledger.Remove(KeyFor(pictureKey));
        }

        private static bool IsPictureKey(string key)
        {
            return key != null && key.StartsWith(PicturePrefix, StringComparison.Ordinal)
                   && key.Length > PicturePrefix.Length;
        }

        /// <summary>
        /// Zero, negative, above the int range or undefined values all become None, so a stored 0
        /// reads back as None.
        /// </summary>
        private static CellChekParkReason ReasonOf(long stored)
        {
            return stored <= 0 || stored > int.MaxValue
                   || !Enum.IsDefined(typeof(CellChekParkReason), (int)stored)
                ? CellChekParkReason.None : (CellChekParkReason)(int)stored;
        }
    }
}
