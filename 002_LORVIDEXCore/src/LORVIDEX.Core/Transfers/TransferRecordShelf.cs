/*
 * Stores one JSON transfer record per connector and lane through caller-supplied string read and
 * write delegates. A separate index entry holds a newline-separated list of every record key
 * written so far. Put merges each new record with the stored one under one lock: it passes the
 * prior rate samples, start tick and held anchor to HistoryFinishEstimate.Update, then writes the
 * record and registers its key. All walks the index, decodes each entry with FromJson and sorts
 * the records by catalogue position, while AsOfUtcTicks reads a single entry. Absent or malformed
 * fields decode to fixed defaults instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// One appliance's last recorded pass for each connector. The writer passes a tiny string read/write pair, so
    /// this schema is portable C# and unit-testable without a UWP settings object.
    /// </summary>
    public sealed class TransferRecordShelf
    {
        /// <summary>
        /// Appended to the prefix to form the index entry's key; prefix "shelf" gives
        /// "shelf|index".
        /// </summary>
        private const string IndexSuffix = "|index";
        private readonly string mPrefix;
        private readonly Func<string, string> mRead;
        private readonly Action<string, string> mWrite;
        /// <summary>
        /// Makes each read-modify-write of a record entry and the index entry atomic with respect
        /// to other calls on this instance.
        /// </summary>
        private readonly object mLock = new object();

        public TransferRecordShelf(string settingPrefix, Func<string, string> read, Action<string, string> write)
        {
            if (string.IsNullOrWhiteSpace(settingPrefix)) throw new ArgumentException("A setting prefix is required.", nameof(settingPrefix));
            // Trimmed, so " shelf " and "shelf" address the same stored keys.
            mPrefix = settingPrefix.Trim();
            mRead = read ?? throw new ArgumentNullException(nameof(read));
            mWrite = write ?? throw new ArgumentNullException(nameof(write));
        }

        public void Put(HistoryTransferRecord record)
        {
            if (record == null) return;
            string key = KeyFor(record.Connector, record.Lane);
            lock (mLock)
            {
                string encoded = ToJson(record);
                // Any failure while reading, parsing or estimating is swallowed. The record is
                // still written in whichever encoding was last produced: plain, with samples, or
                // with the held anchor.
                try
                {
                    JObject older = string.IsNullOrWhiteSpace(mRead(key)) ? null : JObject.Parse(mRead(key));
                    // With nothing stored, Update receives null samples, a start tick of -1 and an
                    // anchor of 0. The samples it returns are the ones persisted.
                    var acceptedSamples = HistoryFinishEstimate.Update(record, older == null ? null : Samples(older["samples"]), older == null ? -1L : Ticks(older["started"]), older == null ? 0L : Held(older));
                    encoded = ToJson(record, acceptedSamples);
                    // The shown anchor is a UTC tick, not a civil hour. A record with its own finish uses it; otherwise the prior
                    // durable value is carried through a row of the same pass.
                    long heldAnchor = record.FinishUtcTicks > 0L ? record.FinishUtcTicks : older != null && Ticks(older["started"]) == record.StartedUtcTicks ? Held(older) : 0L;
                    // Example: a record without its own finish whose start tick matches the stored
                    // one inherits the stored "held" value, or "finish" for entries that lack
                    // "held". A new pass with a different start tick gets no anchor.
                    if (heldAnchor > 0L)
                    {
                        var extended = JObject.Parse(encoded);
                        extended["held"] = heldAnchor.ToString(CultureInfo.InvariantCulture);
                        encoded = extended.ToString(Formatting.None);
                    }
                }
                catch (Exception) { }
                // The entry is written before the index is touched, so a key is added to the index
                // only after its entry has been written.
                mWrite(key, encoded);
                var keys = ReadIndex();
                // The index is rewritten only for a new key, so repeated Puts for the same
                // connector and lane cost one extra write at most once.
                if (!keys.Contains(key)) { keys.Add(key); mWrite(mPrefix + IndexSuffix, string.Join("\n", keys)); }
            }
        }

        public long AsOfUtcTicks(string connector, string lane)
        {
            HistoryTransferRecord record;
            // Yields 0 when no entry is stored or the entry fails to decode.
            lock (mLock) record = FromJson(mRead(KeyFor(connector, lane)));
            return record == null ? 0L : record.NowUtcTicks;
        }

        public IReadOnlyList<HistoryTransferRecord> All()
        {
            var records = new List<HistoryTransferRecord>();
            lock (mLock)
                foreach (string key in ReadIndex())
                {
                    HistoryTransferRecord record = FromJson(mRead(key));
                    if (record != null) records.Add(record);
                }
            // The list is local, so sorting needs no lock.
            records.Sort(Compare);
            return records.AsReadOnly();
        }

        /// <summary>
        /// Example: prefix "shelf", connector " a " and a null lane give "shelf|a|default". A null
        /// connector becomes an empty segment.
        /// </summary>
        private string KeyFor(string connector, string lane) { return mPrefix + "|" + (connector ?? string.Empty).Trim() + "|" + (string.IsNullOrWhiteSpace(lane) ? "default" : lane.Trim()); }
        private List<string> ReadIndex()
        {
            var keys = new List<string>();
            string text = mRead(mPrefix + IndexSuffix);
            if (!string.IsNullOrEmpty(text))
                foreach (string part in text.Split('\n'))
                    if (part.Length > 0 && !keys.Contains(part)) keys.Add(part);
            return keys;
        }
        private static int Compare(HistoryTransferRecord a, HistoryTransferRecord b)
        {
            // Known connectors follow the catalogue order.
            int order = CatalogOrder(a.Connector).CompareTo(CatalogOrder(b.Connector));
            if (order != 0) return order;
            // Unknown future connector IDs remain deterministic without disturbing the known catalogue order.
            order = string.CompareOrdinal(a.Connector, b.Connector);
            // Records with equal connectors fall back to ordinal lane order.
            return order == 0 ? string.CompareOrdinal(a.Lane, b.Lane) : order;
        }
        private static int CatalogOrder(string connector)
        {
            for (int i = 0; i < HistoryTransferCatalog.All.Count; i++)
                if (string.Equals(HistoryTransferCatalog.All[i].Connector, connector, StringComparison.Ordinal)) return i;
            // Unknown connectors all get the same maximum rank. They therefore sort after every
            // catalogue entry and are ordered only by the ordinal comparisons in Compare.
            return int.MaxValue;
        }
        public static string ToJson(HistoryTransferRecord record) { return ToJson(record, null); }

        /// <summary>Serializes estimator samples when the caller supplies them.</summary>
        public static string ToJson(HistoryTransferRecord record, IList<HistoryRateSample> samples)
        {
            if (record == null) return null;
            var skipped = new JObject();
            // Skipped reasons become a nested object mapping each reason to its count.
            foreach (KeyValuePair<string, int> reason in record.Skipped) skipped[reason.Key] = reason.Value;
            // Tick values are written as invariant-culture strings and read back through Ticks,
            // while counts and byte totals stay JSON numbers. A null state becomes "snapshot", and
            // other null strings become empty text.
            JObject encoded = new JObject { ["schema"] = "history-transfer-v1", ["connector"] = record.Connector, ["lane"] = record.Lane,
                ["state"] = record.State ?? "snapshot", ["window"] = record.Window ?? string.Empty, ["order"] = record.Order ?? string.Empty,
                ["source"] = record.Source ?? string.Empty, ["adopted"] = record.Adopted ?? string.Empty, ["started"] = record.StartedUtcTicks.ToString(CultureInfo.InvariantCulture),
                ["now"] = record.NowUtcTicks.ToString(CultureInfo.InvariantCulture), ["ended"] = record.EndedUtcTicks.ToString(CultureInfo.InvariantCulture),
                ["sourceRows"] = record.SourceRows, ["notListable"] = record.NotListable, ["listed"] = record.Listed, ["came"] = record.Came,
                ["cameAtStart"] = record.CameAtStart, ["alreadyThere"] = record.AlreadyThere, ["pending"] = record.Pending, ["missingFiles"] = record.MissingFiles,
                ["parked"] = record.Parked, ["errors"] = record.Errors, ["sourceBytes"] = record.SourceBytes, ["inUnifiedBytes"] = record.InUnifiedBytes,
                ["uploadedBytes"] = record.UploadedBytes, ["uploadedBytesRows"] = record.UploadedBytesRows,
                ["skipped"] = skipped, ["finish"] = record.FinishUtcTicks.ToString(CultureInfo.InvariantCulture), ["recentRate"] = record.RecentRatePerMinute,
                ["estimate"] = record.EstimateState ?? string.Empty };
            // With no samples, the "samples" key is omitted entirely. Each sample is a two-element
            // array of tick string and count, which is the shape Samples accepts.
            if (samples != null && samples.Count > 0)
            {
                var encodedSamples = new JArray();
                foreach (var sample in samples) encodedSamples.Add(new JArray(sample.UtcTicks.ToString(CultureInfo.InvariantCulture), sample.Came));
                encoded["samples"] = encodedSamples;
            }
            return encoded.ToString(Formatting.None);
        }
        /// <summary>Returns null for absent, malformed, or wrong-schema text; the row then says "not run" instead of fabricating values.</summary>
        public static HistoryTransferRecord FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                JObject encoded = JObject.Parse(json);
                // Text with any other schema value, or none, decodes as absent.
                if (!string.Equals((string)encoded["schema"], "history-transfer-v1", StringComparison.Ordinal)) return null;
                string connector = (string)encoded["connector"];
                if (string.IsNullOrWhiteSpace(connector)) return null;
                // Missing numeric fields decode as 0, except byte totals, which decode as -1
                // through Bytes. UploadedBytesRows is clamped to at least 0.
                var record = new HistoryTransferRecord(connector, (string)encoded["lane"]) { State = (string)encoded["state"] ?? "snapshot", Window = (string)encoded["window"] ?? string.Empty,
                    Order = (string)encoded["order"] ?? string.Empty, Source = (string)encoded["source"] ?? string.Empty, Adopted = (string)encoded["adopted"] ?? string.Empty,
                    StartedUtcTicks = Ticks(encoded["started"]), NowUtcTicks = Ticks(encoded["now"]), EndedUtcTicks = Ticks(encoded["ended"]), SourceRows = Int(encoded["sourceRows"]), NotListable = Int(encoded["notListable"]),
                    Listed = Int(encoded["listed"]), Came = Int(encoded["came"]), CameAtStart = Int(encoded["cameAtStart"]), AlreadyThere = Int(encoded["alreadyThere"]), Pending = Int(encoded["pending"]), MissingFiles = Int(encoded["missingFiles"]),
                    Parked = Int(encoded["parked"]), Errors = Int(encoded["errors"]), SourceBytes = Bytes(encoded["sourceBytes"]), InUnifiedBytes = Bytes(encoded["inUnifiedBytes"]),
                    UploadedBytes = Bytes(encoded["uploadedBytes"]), UploadedBytesRows = Math.Max(0, Int(encoded["uploadedBytesRows"])), FinishUtcTicks = Ticks(encoded["finish"]),
                    RecentRatePerMinute = Rate(encoded["recentRate"]), EstimateState = (string)encoded["estimate"] ?? string.Empty };
                if (encoded["skipped"] is JObject skipped)
                    foreach (var reason in skipped)
                    {
                        // Int turns a non-numeric count into 0, so that reason is kept with a zero
                        // count. Negative counts and blank keys are dropped.
                        int count = Int(reason.Value);
                        // Older records may carry the retired "fileMissing" reason; only that one is dropped.
                        if (count >= 0 && !string.IsNullOrWhiteSpace(reason.Key) && !string.Equals(reason.Key, "fileMissing", StringComparison.Ordinal)) record.SetSkipped(reason.Key, count);
                    }
                return record;
            }
            catch (Exception) { return null; }
        }
        /// <summary>Durable terminal/estimate anchor. Older records predate the separate key; their finish anchor still works.</summary>
        private static long Held(JObject entry)
        {
            // Prefers an explicit positive "held" value and falls back to "finish". Either one is
            // 0 when missing or unparseable.
            long anchor = Ticks(entry["held"]);
            return anchor > 0L ? anchor : Ticks(entry["finish"]);
        }
        private static List<HistoryRateSample> Samples(JToken token)
        {
            var samples = new List<HistoryRateSample>();
            // Anything other than an array yields an empty list, which Update receives in place of
            // stored samples.
            if (!(token is JArray encoded)) return samples;
            foreach (JToken item in encoded)
                if (item is JArray pair && pair.Count == 2)
                {
                    long tick = Ticks(pair[0]); int count = Int(pair[1]);
                    // Items that are not exactly two elements, or whose tick is not positive or
                    // whose count is negative, are skipped.
                    if (tick > 0L && count >= 0) samples.Add(new HistoryRateSample(tick, count));
                }
            return samples;
        }
        /// <summary>
        /// Missing, null or unconvertible values give 0, and negative rates are clamped to 0.
        /// </summary>
        private static double Rate(JToken token) { try { return token == null || token.Type == JTokenType.Null ? 0d : Math.Max(0d, (double)token); } catch (Exception) { return 0d; } }
        /// <summary>
        /// Parses the token's string form, so it reads the invariant-culture strings that ToJson
        /// writes. Unparseable text yields 0.
        /// </summary>
        private static long Ticks(JToken token) { return token == null || !long.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? 0L : value; }
        /// <summary>
        /// -1 marks an unknown byte total. Missing, null or unconvertible values, and anything
        /// below -1, become -1.
        /// </summary>
        private static long Bytes(JToken token) { if (token == null || token.Type == JTokenType.Null) return -1L; try { return Math.Max(-1L, (long)token); } catch (Exception) { return -1L; } }
        /// <summary>
        /// Missing, null or unconvertible values give 0. Negative numbers pass through unchanged,
        /// and callers decide whether to clamp them.
        /// </summary>
        private static int Int(JToken token) { if (token == null || token.Type == JTokenType.Null) return 0; try { return (int)token; } catch (Exception) { return 0; } }
    }
}
