/*
 * Fetches this node's takeover rows from the activity feed and parses them, then filters them
 * against the local upload journal and a text ledger of takeovers already consumed. For each new
 * row, an allowed retirement appends a record to the journal; a refused one is only noted. Both
 * outcomes go into the ledger, which is passed through Prune and rewritten. A telemetry event
 * summarises the pass, and a mirror nudge follows only when at least one intent was retired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Reads the Trial Kit activity feed for rows on this node that were taken over on the
    /// server, retires the matching local upload intents where allowed, and records each
    /// (intent, takenOverUtc) pair in a local ledger so it is consumed only once.
    /// </summary>
    public static class TrialKitServerTakeoverService
    {
        // How many newest takeover rows one poll reads.
        private const int PageSize = 200;

        public static async Task ConsumeAsync(string reason)
        {
            // The node id scopes the query, so the feed returns only rows from this node.
            string nodeId = PresenceBeaconService.GetOrCreateNodeId();

            string json = await ApiService.Instance.GetTrialKitActivityJson(
                "nodeid=" + Uri.EscapeDataString(nodeId) + "&takenover=true&pagesize=" +
                PageSize.ToString());
            // A null response ends the pass before the journal or ledger is touched.
            if (json == null)
                return;
            var takeovers = ParseTakeovers(json);
            if (takeovers.Count == 0)
                return;

            EdcUploadJournal journal = TrialKitService.OpenJournal();
            // Only TrialKit intents with a non-blank id are indexed. Keys ignore case, and a later
            // record with the same id overwrites an earlier one, so the last record read wins.
            var byIntent = new Dictionary<string, EdcUploadIntent>(
                StringComparer.OrdinalIgnoreCase);
            foreach (EdcUploadIntent record in journal.ReadCurrent())
            {
                if (record.ConnectorKind == "TrialKit" &&
                    !string.IsNullOrWhiteSpace(record.IntentId))
                {
                    byIntent[record.IntentId] = record;
                }
            }

            // The policy gets each journal intent's activity time alongside its id, with the same
            // case-insensitive keys as byIntent.
            Dictionary<string, DateTime> knownRows = byIntent.ToDictionary(
                p => p.Key, p => p.Value.ActivityUtc, StringComparer.OrdinalIgnoreCase);
            // The ledger file sits beside the journal file. When it does not exist yet, Parse
            // receives null.
            string ledgerPath = Path.Combine(
                Path.GetDirectoryName(journal.JournalPath),
                "server-takeover-consumed.txt");
            Dictionary<string, DateTime> consumed =
                TrialKitWebRetryLedger.Parse(
                    File.Exists(ledgerPath) ? File.ReadAllLines(ledgerPath) : null);

            List<TrialKitServerTakeover> fresh =
                TrialKitServerTakeoverPolicy.SelectNew(takeovers, consumed, knownRows);
            if (fresh.Count == 0)
                return;

            int retired = 0;
            var ignored = new List<string>();
            var subjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime now = DateTime.UtcNow;
            foreach (TrialKitServerTakeover takeover in fresh)
            {
                EdcUploadIntent intent = byIntent[takeover.IntentId];
                if (TrialKitServerTakeoverPolicy.CanTakeOver(intent))
                {
                    journal.Append(TrialKitServerTakeoverPolicy.CreateRecord(intent, takeover, now));
                    retired++;
                    // A null subject id is added as an empty entry rather than skipped.
                    subjects.Add((intent.ExternalSubjectId ?? string.Empty).Trim());
                    if (!string.IsNullOrWhiteSpace(takeover.VisitName))
                        visits.Add(takeover.VisitName.Trim());
                }
                else
                {
                    // The work is kept; the ledger entry below keeps the poll from
                    // reporting it again.
                    ignored.Add(intent.Status ?? "?");
                }
                // Keyed by intent, so a later takeover time for the same intent replaces the
                // earlier one.
                consumed[takeover.IntentId] = takeover.TakenOverUtc;
            }

            // Runs before the write, so the saved ledger is whatever Prune leaves given the
            // journal's current intent ids.
            TrialKitWebRetryLedger.Prune(consumed, byIntent.Keys);
            // A failed write is only logged; journal records appended above stay in place and the
            // pass continues to telemetry.
            try
            {
                File.WriteAllLines(ledgerPath, TrialKitWebRetryLedger.Encode(consumed));
            }
            catch (Exception ex)
            {
                App.LogTelemetry("TrialKitSync server takeover ledger write failed", ex);
            }

            // fresh is non-empty at this point, so Max always has a value.
            App.LogTelemetry(
                "TrialKitSync server takeover consumed",
                null,
                new Dictionary<string, string>
                {
                    { "reason", reason ?? string.Empty },
                    { "reported", fresh.Count.ToString(CultureInfo.InvariantCulture) },
                    { "retired", retired.ToString(CultureInfo.InvariantCulture) },
                    { "subjects", string.Join(",", subjects) },
                    { "visits", string.Join(",", visits) },
                    { "ignoredStatuses", string.Join(",", ignored) },
                    {
                        "newestTakenOverUtc",
                        fresh.Max(t => t.TakenOverUtc).ToString("o")
                    }
                });

            // The mirror is nudged only when the journal actually changed.
            if (retired > 0)
                TrialKitJournalMirrorService.Nudge("server-takeover");
        }

        internal static List<TrialKitServerTakeover> ParseTakeovers(string json)
        {
            var takeovers = new List<TrialKitServerTakeover>();
            // JObject.Parse throws on malformed or non-object JSON, and nothing here catches it,
            // so the exception reaches ConsumeAsync's caller.
            var root = JObject.Parse(json);
            // Property names match regardless of case, so "Items" or "intentId" are also found. A
            // missing or non-array items value yields an empty list.
            var items = root.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray;
            if (items == null)
                return takeovers;
            foreach (JToken token in items)
            {
                var obj = token as JObject;
                if (obj == null)
                    continue;
                string intent = (string)obj.GetValue("intentid", StringComparison.OrdinalIgnoreCase);
                JToken when = obj.GetValue("takenoverutc", StringComparison.OrdinalIgnoreCase);
                // Rows lacking an intent id or a takeover time are dropped silently rather than
                // treated as errors.
                if (string.IsNullOrWhiteSpace(intent) || when == null || when.Type == JTokenType.Null)
                    continue;
                DateTime seized;
                // A token already typed as a date is converted to UTC. A string is parsed with the
                // invariant culture: no zone means UTC, and an offset is shifted to UTC. An
                // unparseable string drops the row.
                if (when.Type == JTokenType.Date)
                    seized = ((DateTime)when).ToUniversalTime();
                else if (!DateTime.TryParse(
                             (string)when,
                             CultureInfo.InvariantCulture,
                             DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                             out seized))
                    continue;
                // By, VisitName and ServerIntentId stay null when their properties are absent.
                takeovers.Add(new TrialKitServerTakeover
                {
                    IntentId = intent,
                    TakenOverUtc = seized,
                    By = (string)obj.GetValue("takenoverby", StringComparison.OrdinalIgnoreCase),
                    VisitName = (string)obj.GetValue("takenovervisit", StringComparison.OrdinalIgnoreCase),
                    ServerIntentId = (string)obj.GetValue("serverintentid", StringComparison.OrdinalIgnoreCase)
                });
            }
            return takeovers;
        }
    }
}
