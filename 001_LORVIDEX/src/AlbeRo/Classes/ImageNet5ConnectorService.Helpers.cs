/*
 * Helpers for the connector's partial class. The photo helpers map a decoder's codec to a working
 * file type, tell corrupt images apart from other failures, and build each acquisition's extracted
 * data and working file name. The OCT lane records datasets in the seen-ledger through the shared
 * mOctScanPolicy and mOctLedger, and turns tenant settings into export options. The probe helpers
 * turn SQL failures into one-line operator text and spread summary counts into preview buckets.
 * Handoff reservations round-trip through a headered, tab-separated, base64-escaped text journal,
 * and local settings are read and written as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Topcon;
using LORVIDEX.Dicom.Topcon;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Windows.ApplicationModel;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The ImageNet 5 connector — the app-side service that turns an IMAGEnet 5 SQL Server instance
    /// into acquisitions for the normal ingest pipeline.
    /// </summary>
    public sealed partial class ImageNet5ConnectorService
    {
        // ------------------------------------------------------------------------------------
        // Pixel sanitization helpers
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// The file type for a decoded photo's WinRT codec id. Null for a codec not listed here.
        /// </summary>
        private static string PhotoFileTypeOf(Guid codecId)
        {
            // The four extensions returned here are exactly the set IsPhotoWorkingFileType
            // accepts, so any type produced by this mapping passes that check.
            if (codecId == BitmapDecoder.JpegDecoderId) return ".jpg";
            if (codecId == BitmapDecoder.PngDecoderId) return ".png";
            if (codecId == BitmapDecoder.BmpDecoderId) return ".bmp";
            if (codecId == BitmapDecoder.TiffDecoderId) return ".tif";
            return null;
        }

        /// <summary>
        /// True when a decode failure is a CORRUPT IMAGE rather than infrastructure trouble: either a
        /// CLR InvalidDataException or a WinRT imaging error with a 0x8898xxxx HResult.
        /// </summary>
        private static bool IsPhotoDecodeFailure(Exception ex)
        {
            if (ex is InvalidDataException) return true;
            // The mask keeps only the high 16 bits, and unchecked is needed because both literals
            // exceed int.MaxValue; e.g. an HResult of 0x88981234 masks to 0x88980000 and returns
            // true, while 0x80071234 masks to 0x80070000 and returns false.
            return (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x88980000);
        }

        /// <summary>
        /// True when the staged working file's type is one the WinRT codec can decode + re-encode.
        /// </summary>
        private static bool IsPhotoWorkingFileType(string fileType)
        {
            // Null becomes empty and case is folded, so ".JPG" matches while null or ".gif"
            // returns false.
            switch ((fileType ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".png":
                case ".bmp":
                case ".tif":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The identity's extracted data plus the device modality (abbreviation and, when known, its
        /// full DICOM name) and the gender flag derived from the sex value.
        /// </summary>
        private static Dictionary<string, string> BuildExtractedData(ImageNet5IdentityResult identity, ImageNet5DeviceName device)
        {
            // ToExtractedData seeds the dictionary; the keys assigned below overwrite any
            // same-named entries it returned.
            Dictionary<string, string> data = identity.ToExtractedData();
            data["modality"] = device.ModalityAbbreviation;
            string modalityName = null;
            // A failing modality-name lookup is swallowed so it cannot stop ingest; the name is
            // simply left out.
            try
            {
                modalityName = StorageMgr.Instance.GetFullDicomModalityName(device.ModalityAbbreviation);
            }
            catch { modalityName = null; }
            if (!string.IsNullOrWhiteSpace(modalityName))
                data["modalityName"] = modalityName;
            // gender is True for "M" and False for "F" in any case; any other sex value leaves the
            // key as ToExtractedData set it.
            if (data.TryGetValue("sex", out string sex))
            {
                if (string.Equals(sex, "M", StringComparison.OrdinalIgnoreCase))
                    data["gender"] = bool.TrueString;
                else if (string.Equals(sex, "F", StringComparison.OrdinalIgnoreCase))
                    data["gender"] = bool.FalseString;
            }
            return data;
        }

        /// <summary>
        /// <c>{uid:N}[-r{sha8}]_-imagenet5-_{ext}</c> — the revision suffix only for a revised blob.
        /// </summary>
        private static string ChooseWorkingName(Guid mediaUid, string contentSha256, bool isRevision, string fileType)
        {
            // The "N" format gives 32 lowercase hex digits with no hyphens.
            string name = mediaUid.ToString("N");
            // Example: a revision whose hash starts "a1b2c3d4" becomes "{32 hex}-ra1b2c3d4" +
            // WorkingNameMarker + ".jpg"; a first version has no suffix, so each revision gets a
            // distinct name. A revision needs a hash of at least 8 characters.
            if (isRevision)
                name = name + "-r" + contentSha256.Substring(0, 8);
            return name + WorkingNameMarker + fileType;
        }

        /// <summary>
        /// Uses the same 32-hex form as the working name's prefix.
        /// </summary>
        private static string LedgerKey(Guid uid) => uid.ToString("N");

        private static bool OwnershipMatchesCurrentScope(LocalQueueOwnershipStamp expected)
        {
            // False when no stamp was expected or the current ownership cannot be snapshotted;
            // otherwise both tenant and location must still equal the captured stamp.
            return expected != null
                && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp current)
                && current.TenantId == expected.TenantId
                && current.LocationId == expected.LocationId;
        }

        // ------------------------------------------------------------------------------------
        // OCT conversion lane
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Records an OCT dataset in the seen-ledger. A revision updates the existing entry (through the
        /// scan policy once it has evaluated); when there is none to update, it is added fresh.
        /// </summary>
        private void LedgerOct(string key, OptosLocalFileObservation observation, string contentSha256, bool isRevision)
        {
            // UTC ticks keep ledger stamps free of the local time zone.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (isRevision)
            {
                // Before the scan policy has evaluated, revisions are marked directly in the
                // ledger; after that they go through the policy.
                bool marked = mOctScanPolicy.HasEvaluated
                    ? mOctScanPolicy.MarkRevision(key, observation.SizeBytes, observation.LastWriteUtcTicks, contentSha256, nowTicks)
                    : mOctLedger.MarkRevision(key, observation.SizeBytes, observation.LastWriteUtcTicks, contentSha256, nowTicks);
                // A false result means no existing entry was marked, so the revision is still
                // recorded as a new entry.
                if (!marked)
                    mOctLedger.Add(key, observation.SizeBytes, observation.LastWriteUtcTicks, contentSha256, nowTicks);
            }
            else
            {
                mOctLedger.Add(key, observation.SizeBytes, observation.LastWriteUtcTicks, contentSha256, nowTicks);
            }
        }

        /// <summary>
        /// Backfill order: newest first when the app setting asks for it.
        /// </summary>
        private static bool BackfillNewestFirst => App.aProcessNewestFirst;

        /// <summary>
        /// Reads the tenant's conversion selections into the export options: the encoding
        /// (Lossless/Baseline/Raw), frame averaging and JPEG quality. Out-of-range values clamp to
        /// the defaults.
        /// </summary>
        private static OptExportOptions BuildExportOptions()
        {
            OptExportOptions opts = new OptExportOptions();
            // Trimming and lower-casing let " Baseline " match; null, empty or misspelled values
            // fall through to Lossless.
            switch ((App.aImageNet5OctEncoding ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "baseline": opts.Encoding = OptEncoding.JpegBaseline; break;
                case "raw": opts.Encoding = OptEncoding.Raw; break;
                default: opts.Encoding = OptEncoding.Lossless; break;      // "lossless" or unknown
            }
            int fa = App.aImageNet5OctAveraging;
            // Only 2 and 3 are kept; any other value, e.g. 1 or 4, becomes 0.
            opts.FrameAveraging = fa == 2 || fa == 3 ? fa : 0;
            int q = App.aImageNet5OctJpegQuality;
            // Clamped to 1–100: 0 becomes 1, 150 becomes 100, 85 is unchanged.
            opts.JpegQuality = q < 1 ? 1 : (q > 100 ? 100 : q);
            return opts;
        }

        private static byte[] SaveDicomToBytes(DicomFile file)
        {
            // The file is saved into memory and copied out as an array before the stream is
            // disposed.
            using (MemoryStream ms = new MemoryStream())
            {
                file.Save(ms);
                return ms.ToArray();
            }
        }

        private static bool HasDicmPreamble(byte[] bytes)
        {
            // A DICOM Part 10 file has a 128-byte preamble followed by "DICM" at offsets 128–131,
            // so null or anything shorter than 132 bytes returns false.
            return bytes != null && bytes.Length >= 132
                && bytes[128] == 'D' && bytes[129] == 'I' && bytes[130] == 'C' && bytes[131] == 'M';
        }

        // ------------------------------------------------------------------------------------
        // Probe (Configure Now)
        // ------------------------------------------------------------------------------------

        private static bool LooksLikeWindowsAccount(string login)
        {
            if (string.IsNullOrWhiteSpace(login)) return false;
            string text = login.Trim();
            return text.IndexOf('\\') >= 0 || text.StartsWith(@"./", StringComparison.Ordinal) ||
                text.IndexOf('@') >= 0;
        }

        private static string TrimForOperator(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "no details";
            // CR and LF become spaces so the text stays on one line.
            string singleLine = message.Replace("\r", " ").Replace("\n", " ").Trim();
            // Text over 180 characters keeps 177 plus an ellipsis.
            return singleLine.Length <= 180 ? singleLine : singleLine.Substring(0, 177) + "…";
        }

        /// <summary>
        /// Without settings, the text says "the SQL Server" and the account-type advice is skipped.
        /// </summary>
        private static string DescribeSqlFailure(ImageNet5SqlException ex) => DescribeSqlFailure(ex, null);

        private static string DescribeSqlFailure(ImageNet5SqlException ex, ImageNet5ConnectionSettings settings)
        {
            // Invariant culture keeps the error number free of locale digit grouping.
            string code = ex.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string location = settings == null || string.IsNullOrWhiteSpace(settings.Server) ? "the SQL Server" : "'" + settings.Server + "'";
            switch (ex.Category)
            {
                case ImageNet5SqlFailureCategory.LoginFailed:
                    // A rejected SQL-auth login that looks like a Windows account gets advice to
                    // switch the sign-in mode; this check runs before the Windows-auth branch.
                    if (settings != null && settings.UsesWindowsAuth == false && LooksLikeWindowsAccount(settings.Login))
                        return "'" + settings.Login + "' looks like a Windows account, not a SQL login. Set 'Sign in with' to Windows — no login or password needed (SQL error " + code + ").";
                    if (settings != null && settings.UsesWindowsAuth)
                        return "SQL Server " + location + " didn't accept this PC's Windows user (SQL error " + code + "). Fix: press Get the setup file at the top of this card, run CONNECT-ImageNet.cmd on the PC where IMAGEnet's SQL Server runs (this PC when IMAGEnet is installed here), and paste the setup code it shows. Also check the database name is spelled exactly as listed.";
                    return "SQL Server did not accept the SQL login or password, or the database is not on this server (SQL error " + code + "). Fix: re-type the SQL login and password above and pick the database from the list, or run CONNECT-ImageNet.cmd on the IMAGEnet PC (Get the setup file, top of this card) and paste its new setup code.";
                case ImageNet5SqlFailureCategory.InstanceNotResolved:
                    return "SQL Server at " + location + " is running but DradeZa cannot reach it over TCP: its TCP/IP protocol is off, the SQL Server Browser service is stopped, or Windows has not yet let this app reach SQL Server on this PC. One-time fix on that machine: Get the setup file (top of this card), run CONNECT-ImageNet.cmd there (one administrator approval), then paste the setup code it shows. If TCP is already on, type the server as MACHINE,PORT (for example localhost,1433) to skip the Browser (SQL error " + code + ").";
                case ImageNet5SqlFailureCategory.Unreachable:
                    return "SQL Server at " + location + " did not answer in time. Pick it from 'Find servers', or check the name and that SQL Server is running on that machine. New setup? Run CONNECT-ImageNet.cmd there (Get the setup file, top of this card) (SQL error " + code + ").";
                default:
                    // Unclassified failures show the server's own message, trimmed to one short
                    // line.
                    return "SQL Server returned an error (SQL error " + code + "): " + TrimForOperator(ex.Message);
            }
        }

        private static OptosLocalPreviewCounts SynthesizeCounts(long today, long last7, long last30, long all, DateTime nowLocal)
        {
            // Negative values become 0 and values above int.MaxValue become int.MaxValue.
            int clampInt(long value) => value > int.MaxValue ? int.MaxValue : (value < 0 ? 0 : (int)value);
            // The counts are cumulative, so subtraction yields disjoint buckets: today=2, last7=5,
            // last30=9, all=20 gives 2, 3, 4 and 11. Math.Max turns negative differences into 0.
            int t = clampInt(today), w = clampInt(Math.Max(0L, last7 - today)), m = clampInt(Math.Max(0L, last30 - last7)), r = clampInt(Math.Max(0L, all - last30));
            // Each bucket is filled with copies of one representative date (now, and 3, 15 and 400
            // days back) and handed to the same counting routine that takes real timestamps.
            return OptosLocalPreview.Count(Enumerable.Repeat(nowLocal, t).Concat(Enumerable.Repeat(nowLocal.AddDays(-3), w)).Concat(Enumerable.Repeat(nowLocal.AddDays(-15), m)).Concat(Enumerable.Repeat(nowLocal.AddDays(-400), r)), nowLocal.Ticks);
        }

        /// <summary>
        /// The same clamp as the local function in SynthesizeCounts.
        /// </summary>
        private static int ClampToInt(long value) => value > int.MaxValue ? int.MaxValue : (value < 0 ? 0 : (int)value);

        // ------------------------------------------------------------------------------------
        // Handoff reservations
        // ------------------------------------------------------------------------------------

        private Task EnsureHandoffReservationsLoadedAsync() => ImageNet5HandoffJournal.Instance.EnsureLoadedAsync(err => Log(err));

        private static string SerializeHandoffReservations(IDictionary<string, DurableHandoffReservation> reservations)
        {
            // The header is the first line; the reader rejects any text that does not start with
            // it.
            StringBuilder builder = new StringBuilder(HandoffJournalHeader + "\n");
            // Sorting by working name makes the same set of reservations always produce identical
            // text.
            foreach (DurableHandoffReservation reservation in reservations.Values.OrderBy(item => item.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // Base64 keeps tabs or newlines inside names from breaking the tab-and-line
                // layout; the location is written in the hyphenated "D" form that Guid.TryParse
                // reads back.
                builder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(reservation.WorkingDisplayName))).Append('\t')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(reservation.OriginalFileName))).Append('\t')
                    .Append(reservation.TenantId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(reservation.LocationId.ToString("D")).Append('\t')
                    .Append(reservation.StoreFingerprintSha256).Append('\t')
                    .Append(SerializeExtractedData(reservation.ExtractedData)).Append('\n');
            }
            return builder.ToString();
        }

        private static bool TryDeserializeHandoffReservations(string serialized,
            out Dictionary<string, DurableHandoffReservation> reservations)
        {
            reservations = null;
            if (serialized == null) return false;
            // Lines split on LF, and the TrimEnd('\r') calls below also accept CRLF text.
            string[] lines = serialized.Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), HandoffJournalHeader, StringComparison.Ordinal))
                return false;
            // Case-insensitive keys match the comparer the writer sorts by, so names differing
            // only in case count as duplicates.
            Dictionary<string, DurableHandoffReservation> result = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                string line = lines[index].TrimEnd('\r');
                // Blank lines are skipped, including the empty piece after the final '\n'.
                if (line.Length == 0) continue;
                string[] fields = line.Split('\t');
                // Any malformed line fails the whole journal, and reservations stays null.
                if (fields.Length != 6) return false;
                string workingName;
                string originalFileName;
                try
                {
                    workingName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0]));
                    originalFileName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]));
                }
                catch { return false; }
                // Each line needs non-blank names, a positive tenant made only of digits
                // (NumberStyles.None rejects signs and spaces), a non-empty location, a
                // 64-character fingerprint, parsable extracted data and a working name not already
                // seen.
                if (string.IsNullOrWhiteSpace(workingName) || string.IsNullOrWhiteSpace(originalFileName)
                    || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int tenantId) || tenantId <= 0
                    || !Guid.TryParse(fields[3], out Guid locationId) || locationId == Guid.Empty
                    || fields[4].Length != 64
                    || !TryDeserializeExtractedData(fields[5], out Dictionary<string, string> extractedData)
                    || result.ContainsKey(workingName))
                    return false;
                result.Add(workingName, new DurableHandoffReservation(workingName, originalFileName, tenantId, locationId, fields[4], extractedData));
            }
            reservations = result;
            return true;
        }

        private static string SerializeExtractedData(IDictionary<string, string> extractedData)
        {
            // Keys are sorted ordinally, and base64 keeps ',' and ':' from appearing inside an
            // entry. A null value is written as empty and reads back as "".
            return string.Join(",", extractedData.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Key)) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value ?? string.Empty))));
        }

        private static bool TryDeserializeExtractedData(string serialized, out Dictionary<string, string> extractedData)
        {
            extractedData = null;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Blank input returns false with extractedData left null.
            if (string.IsNullOrWhiteSpace(serialized)) return false;
            foreach (string entry in serialized.Split(','))
            {
                string[] fields = entry.Split(':');
                // Each entry needs exactly one ':' between its base64 key and value.
                if (fields.Length != 2) return false;
                try
                {
                    string key = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0]));
                    string value = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]));
                    // A blank or repeated key fails the whole set.
                    if (string.IsNullOrWhiteSpace(key) || result.ContainsKey(key)) return false;
                    result.Add(key, value);
                }
                catch { return false; }
            }
            extractedData = result;
            return result.Count > 0;
        }

        // ------------------------------------------------------------------------------------
        // Local setting helpers
        // ------------------------------------------------------------------------------------

        private static string ReadSetting(string key)
        {
            try
            {
                // A missing key or a non-string value gives null, and any exception while reading
                // also gives null.
                return ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out object value) ? value as string : null;
            }
            catch { return null; }
        }

        private static void WriteSetting(string key, string value)
        {
            // Null removes the key, so a later ReadSetting returns null. Unlike ReadSetting, this
            // method does not catch exceptions, so they reach the caller.
            if (value == null) ApplicationData.Current.LocalSettings.Values.Remove(key);
            else ApplicationData.Current.LocalSettings.Values[key] = value;
        }
    }
}
