using System;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Which office (state scope) an EyeSuite database sends from on this PC, and whether anything was sent
    /// under it yet. Kept in the local settings as "scope|sent" or "scope|confirmed".
    /// </summary>
    public sealed class EyeSuiteSendBinding
    {
        private const string SentWord = "sent";
        private const string ConfirmedWord = "confirmed";

        public EyeSuiteSendBinding(string scopeKey, bool sent)
        {
            ScopeKey = scopeKey;
            Sent = sent;
        }

        /// <summary>The scope ("tenant.location") the database sends from.</summary>
        public string ScopeKey { get; }

        /// <summary>True once a printout or photo was handed over under this binding.</summary>
        public bool Sent { get; }

        public string Format()
        {
            return ScopeKey + "|" + (Sent ? SentWord : ConfirmedWord);
        }

        /// <summary>The binding a saved text names; null for an empty or malformed text.</summary>
        public static EyeSuiteSendBinding Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string[] parts = text.Trim().Split('|');
            if (parts.Length != 2 || EyeSuiteSendLock.LocationOfScopeKey(parts[0]) == null) return null;
            if (string.Equals(parts[1], SentWord, StringComparison.Ordinal)) return new EyeSuiteSendBinding(parts[0], true);
            if (string.Equals(parts[1], ConfirmedWord, StringComparison.Ordinal)) return new EyeSuiteSendBinding(parts[0], false);
            return null;
        }
    }
}
