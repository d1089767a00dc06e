/*
 * Supports the connector's image browsing and activity history. It turns a SQL failure into a
 * short user-facing message by category, marks browse items with their import time from the seen
 * ledger, and formats UTC ticks for local display. It also drops a patient's cached cloud presence
 * and converts the activity list to and from text. SerializeActivity and DeserializeActivity are a
 * pair: the header line decides whether text is read at all, and each entry line holds eight
 * tab-separated fields whose order both methods must keep in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Reconciliation;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        static string DescribeBrowseSqlFailure(ImageNet5SqlException ex, ImageNet5ConnectionSettings settings)
        {
            switch (ex.Category)
            {
                // Unreachable and InstanceNotResolved share one message; any other category falls
                // to the default, which shows the SQL error number in invariant digits.
                case ImageNet5SqlFailureCategory.Unreachable:
                case ImageNet5SqlFailureCategory.InstanceNotResolved:
                    return "Can\'t reach SQL Server " + settings.Server + ". Check it is running, then Test connection.";
                case ImageNet5SqlFailureCategory.LoginFailed:
                    return "SQL Server " + settings.Server + " rejected the sign-in or database name. Fix them above, then Test connection.";
                default:
                    return "SQL Server error " + ex.Number.ToString(CultureInfo.InvariantCulture)
                        + " while listing images. Send support log if it repeats.";
            }
        }
        // Ledger facts only (no filesystem access).
        static void FillImported(ImageNet5BrowseItem item, OptosLocalSeenLedger ledger)
        {
            OptosLocalSeenLedgerRow row;
            // A null ledger or a missing row leaves ImportedAtUtc as it was; the lookup key is
            // built from the item's Uid through LedgerKey.
            if (ledger != null && ledger.TryGet(LedgerKey(item.Uid), out row))
            {
                item.ImportedAtUtc = new DateTimeOffset(new DateTime(row.IngestedUtcTicks, DateTimeKind.Utc));
            }
        }
        static string LocalStamp(long utcTicks)
        {
            // The ticks are read as UTC, shifted to the machine's time zone, and printed with the
            // "g" pattern (short date plus short time) in the current culture.
            return new DateTimeOffset(new DateTime(utcTicks, DateTimeKind.Utc))
                .ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }
        public void InvalidateCloudPresence(string mrn)
        {
            // The cache key is the normalized id; when normalization returns null nothing is
            // removed.
            string key = PatientIdentityRules.NormalizeEmrId(mrn, false);
            if (key == null)
            {
                return;
            }
            lock (mCloudCache)
            {
                mCloudCache.Remove(key);
            }
        }
        // Versioned tab-separated lines: whenUtcTicks, kind, result (base64), source,
        // mrn (base64), eye, uid, captureDateTicks (empty when unknown).
        // Base64 makes the separators unambiguous for free text the user typed.
        static string SerializeActivity(List<ImageNet5ActivityEntry> entries)
        {
            StringBuilder builder = new StringBuilder(ActivityHeader + "\n");
            foreach (ImageNet5ActivityEntry entry in entries)
            {
                // Any kind other than Oct is written as the photo lane, a null Source becomes
                // "lane", and the Uid is written in "N" form (32 hex digits, no hyphens).
                builder.Append(entry.WhenUtc.UtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(entry.Kind == ImageNet5BrowseItemKind.Oct ? OwedOctLane : OwedPhotoLane).Append('\t')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Result ?? string.Empty))).Append('\t')
                    .Append(entry.Source ?? "lane").Append('\t')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Mrn ?? string.Empty))).Append('\t')
                    .Append(entry.Eye ?? string.Empty).Append('\t')
                    .Append(entry.Uid.ToString("N")).Append('\t')
                    .Append(entry.CaptureDate.HasValue
                        ? entry.CaptureDate.Value.Ticks.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    .Append('\n');
            }
            return builder.ToString();
        }
        static List<ImageNet5ActivityEntry> DeserializeActivity(string serialized)
        {
            List<ImageNet5ActivityEntry> entries = new List<ImageNet5ActivityEntry>();
            if (serialized == null)
            {
                return entries;
            }
            string[] lines = serialized.Split('\n');
            // Text without the exact header on its first line yields an empty list, so text in
            // another layout is ignored rather than misread.
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), ActivityHeader, StringComparison.Ordinal))
            {
                return entries;
            }
            for (int index = 1; index < lines.Length; index++)
            {
                string line = lines[index].TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                long whenTicks;
                Guid uid;
                // Bad lines are skipped one by one: a field count other than eight, ticks with a
                // sign or spaces (NumberStyles.None rejects both), or an unparsable uid.
                if (fields.Length != 8 || !long.TryParse(fields[0],
                        NumberStyles.None, CultureInfo.InvariantCulture, out whenTicks) || !Guid.TryParse(fields[6], out uid))
                {
                    continue;
                }
                string resultText;
                string mrnText;
                // A line whose result or MRN field is not valid base64 is dropped instead of
                // failing the whole load.
                try
                {
                    resultText = Encoding.UTF8.GetString(Convert.FromBase64String(fields[2]));
                    mrnText = Encoding.UTF8.GetString(Convert.FromBase64String(fields[4]));
                }
                catch
                {
                    continue;
                }
                DateTime? capture;
                long raw;
                // Capture ticks are kept only in 1..DateTime.MaxValue.Ticks; an empty field, "0"
                // or a larger number gives null.
                capture = fields[7].Length != 0 && long.TryParse(fields[7],
                        NumberStyles.None, CultureInfo.InvariantCulture, out raw)
                        && raw > 0 && raw <= DateTime.MaxValue.Ticks ? new DateTime(raw) : null;
                // Ticks beyond DateTime.MaxValue are clamped so the constructor can't throw; any
                // lane other than the OCT one reads as Photo, and an empty MRN or eye becomes null
                // while Source is kept as read.
                entries.Add(new ImageNet5ActivityEntry(
                    new DateTimeOffset(new DateTime(
                        Math.Min(whenTicks, DateTime.MaxValue.Ticks), DateTimeKind.Utc)),
                    string.Equals(fields[1], OwedOctLane, StringComparison.Ordinal) ? ImageNet5BrowseItemKind.Oct : ImageNet5BrowseItemKind.Photo,
                    resultText,
                    fields[3],
                    mrnText.Length == 0 ? null : mrnText,
                    fields[5].Length == 0 ? null : fields[5],
                    uid,
                    capture));
            }
            return entries;
        }
    }
}
