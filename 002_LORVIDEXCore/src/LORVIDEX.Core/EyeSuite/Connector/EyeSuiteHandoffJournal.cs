using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// What a reservation may do after a restart, decided from where its file is now.
    /// </summary>
    public enum EyeSuiteHandoffRecovery
    {
        /// <summary>Still in the working folder.</summary>
        Keep,

        /// <summary>Gone, but never copied. Offer again.</summary>
        DropAndReoffer,

        /// <summary>Gone, copied, but not in the ledger yet: remember it as handled.</summary>
        DropAndRememberHandled,

        /// <summary>Gone, copied and already in the ledger. Nothing to keep.</summary>
        Drop
    }

    /// <summary>
    /// The reservations this connector has handed over, written down so that they survive a restart.
    /// </summary>
    public static class EyeSuiteHandoffJournal
    {
        public const string Header = "# eyesuite-handoffs v2";

        /// <summary>
        /// v1 journals have one fewer tab-separated column: the copied flag is missing.
        /// </summary>
        public const string HeaderV1 = "# eyesuite-handoffs v1";

        /// <summary>Decide from where a reservation's file now is. Pure, so that it can be tested.</summary>
        public static EyeSuiteHandoffRecovery Decide(bool inWorking, bool copied, bool ledgered)
        {
            if (inWorking) return EyeSuiteHandoffRecovery.Keep;
            if (!copied) return EyeSuiteHandoffRecovery.DropAndReoffer;
            return ledgered ? EyeSuiteHandoffRecovery.Drop : EyeSuiteHandoffRecovery.DropAndRememberHandled;
        }

        /// <summary>
        /// Format v2: one tab-separated line per reservation, texts in base64, ordered by working display name.
        /// </summary>
        public static string Serialize(IEnumerable<EyeSuiteHandoffReservation> reservations)
        {
            var builder = new StringBuilder(Header + "\n");
            foreach (var item in (reservations ?? Enumerable.Empty<EyeSuiteHandoffReservation>()).Where(item => item != null)
                .OrderBy(item => item.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(B64(item.WorkingDisplayName)).Append('\t')
                    .Append(B64(item.ItemKey)).Append('\t')
                    .Append(B64(item.OriginalFileName)).Append('\t')
                    .Append(item.TenantId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(item.LocationId.ToString("D")).Append('\t')
                    .Append(item.DatabaseFingerprintSha256).Append('\t')
                    .Append(string.Join(",", item.ExtractedData.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => B64(pair.Key) + ":" + B64(pair.Value ?? string.Empty))))
                    .Append('\t').Append(item.Copied ? "1" : "0")
                    .Append('\n');
            }

            return builder.ToString();
        }

        public static bool TryDeserialize(string serialized, out Dictionary<string, EyeSuiteHandoffReservation> reservations)
        {
            reservations = null;
            if (serialized == null) return false;
            var lines = serialized.Split('\n');
            var header = lines[0].TrimEnd('\r');
            var isV2 = string.Equals(header, Header, StringComparison.Ordinal);
            if (!isV2 && !string.Equals(header, HeaderV1, StringComparison.Ordinal)) return false;

            var expectedColumns = isV2 ? 8 : 7;
            var result = new Dictionary<string, EyeSuiteHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (var lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                var line = lines[lineIndex].TrimEnd('\r');
                if (line.Length == 0) continue;
                var columns = line.Split('\t');
                if (columns.Length != expectedColumns) return false;
                try
                {
                    var displayName = FromB64(columns[0]);
                    var itemKey = FromB64(columns[1]);
                    var originalFileName = FromB64(columns[2]);
                    int tenantId;
                    Guid fingerprint;
                    if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(itemKey)
                        || !int.TryParse(columns[3], NumberStyles.None, CultureInfo.InvariantCulture, out tenantId) || tenantId <= 0
                        || !Guid.TryParse(columns[4], out fingerprint) || fingerprint == Guid.Empty || columns[5].Length != 64
                        || result.ContainsKey(displayName)) return false;
                    var extracted = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var pair in columns[6].Split(','))
                    {
                        var parts = pair.Split(':');
                        if (parts.Length != 2) return false;
                        var name = FromB64(parts[0]);
                        if (string.IsNullOrWhiteSpace(name) || extracted.ContainsKey(name)) return false;
                        extracted.Add(name, FromB64(parts[1]));
                    }

                    if (extracted.Count == 0) return false;
                    bool copied = false;
                    if (isV2)
                    {
                        if (columns[7] != "0" && columns[7] != "1") return false;
                        copied = columns[7] == "1";
                    }
                    result.Add(displayName, new EyeSuiteHandoffReservation(displayName, itemKey, originalFileName, tenantId, fingerprint, columns[5], extracted, copied));
                }
                catch (FormatException) { return false; }
                catch (ArgumentException) { return false; }
            }

            reservations = result;
            return true;
        }

        private static string B64(string value) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

        private static string FromB64(string value) =>
            Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
