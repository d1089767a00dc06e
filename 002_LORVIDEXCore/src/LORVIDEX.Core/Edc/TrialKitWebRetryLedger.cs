using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Edc
{
    /// <summary>A web "Retry" request for one upload intent, as the activity feed reports it.</summary>
    public sealed class TrialKitWebRetryRequest
    {
        public string IntentId { get; set; }
        public DateTime RequestedUtc { get; set; }
    }

    /// <summary>
    /// The consumed ledger of web requests (retries, server takeovers): intentId → the newest
    /// request timestamp already acted on, one "intentId|timestamp" line per intent.
    /// </summary>
    public static class TrialKitWebRetryLedger
    {
        private const char Separator = '|';

        public static Dictionary<string, DateTime> Parse(IEnumerable<string> lines)
        {
            Dictionary<string, DateTime> consumed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            if (lines == null) return consumed;
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                int cut = line.IndexOf(Separator);
                if (cut <= 0) continue;
                string intentId = line.Substring(0, cut).Trim();
                DateTime stamp;
                if (!DateTime.TryParse(line.Substring(cut + 1).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out stamp)) continue;
                stamp = stamp.ToUniversalTime();
                DateTime known;
                if (!consumed.TryGetValue(intentId, out known) || stamp > known) consumed[intentId] = stamp;
            }
            return consumed;
        }

        public static List<string> Encode(Dictionary<string, DateTime> consumed)
        {
            List<string> lines = new List<string>();
            if (consumed == null) return lines;
            foreach (KeyValuePair<string, DateTime> pair in consumed.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                lines.Add(pair.Key + Separator + pair.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            return lines;
        }

        /// <summary>Drops ledger entries for intents the journal no longer holds.</summary>
        public static void Prune(Dictionary<string, DateTime> consumed, IEnumerable<string> currentIntentIds)
        {
            if (consumed == null) return;
            HashSet<string> keep = new HashSet<string>(currentIntentIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (string key in consumed.Keys.ToList())
                if (!keep.Contains(key)) consumed.Remove(key);
        }

        /// <summary>
        /// The requests to act on: one per intent (its newest), only for intents the journal holds,
        /// strictly newer than what the ledger already consumed and than the intent's own last change.
        /// </summary>
        public static List<TrialKitWebRetryRequest> SelectNew(IEnumerable<TrialKitWebRetryRequest> requests,
            Dictionary<string, DateTime> consumed, Dictionary<string, DateTime> headActivityByIntent)
        {
            Dictionary<string, TrialKitWebRetryRequest> newest = new Dictionary<string, TrialKitWebRetryRequest>(StringComparer.OrdinalIgnoreCase);
            foreach (TrialKitWebRetryRequest request in requests ?? Enumerable.Empty<TrialKitWebRetryRequest>())
            {
                if (request == null || string.IsNullOrWhiteSpace(request.IntentId)) continue;
                if (!IsNew(request.IntentId, request.RequestedUtc, consumed, headActivityByIntent)) continue;
                TrialKitWebRetryRequest seen;
                if (!newest.TryGetValue(request.IntentId, out seen) || request.RequestedUtc > seen.RequestedUtc) newest[request.IntentId] = request;
            }
            return newest.Values.ToList();
        }

        internal static bool IsNew(string intentId, DateTime requestedUtc, Dictionary<string, DateTime> consumed, Dictionary<string, DateTime> headActivityByIntent)
        {
            DateTime head;
            if (headActivityByIntent == null || !headActivityByIntent.TryGetValue(intentId, out head)) return false;
            DateTime done;
            if (consumed != null && consumed.TryGetValue(intentId, out done) && requestedUtc <= done) return false;
            return requestedUtc > head.ToUniversalTime();
        }
    }

    /// <summary>What a server takeover of an upload means for the local journal.</summary>
    public static class TrialKitServerTakeoverPolicy
    {
        /// <summary>True when the activity page carries the server's takeover fields.</summary>
        public static bool PageReportsTakeovers(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                JObject root = JObject.Parse(json);
                if (root.GetValue("takenoverutc", StringComparison.OrdinalIgnoreCase) != null) return true;
                JArray items = root.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray;
                return items != null && items.OfType<JObject>().Any(o => o.GetValue("takenoverutc", StringComparison.OrdinalIgnoreCase) != null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static List<TrialKitServerTakeover> SelectNew(IEnumerable<TrialKitServerTakeover> takeovers,
            Dictionary<string, DateTime> consumed, Dictionary<string, DateTime> knownRows)
        {
            Dictionary<string, TrialKitServerTakeover> newest = new Dictionary<string, TrialKitServerTakeover>(StringComparer.OrdinalIgnoreCase);
            foreach (TrialKitServerTakeover takeover in takeovers ?? Enumerable.Empty<TrialKitServerTakeover>())
            {
                if (takeover == null || string.IsNullOrWhiteSpace(takeover.IntentId)) continue;
                if (!TrialKitWebRetryLedger.IsNew(takeover.IntentId, takeover.TakenOverUtc, consumed, knownRows)) continue;
                TrialKitServerTakeover seen;
                if (!newest.TryGetValue(takeover.IntentId, out seen) || takeover.TakenOverUtc > seen.TakenOverUtc) newest[takeover.IntentId] = takeover;
            }
            return newest.Values.ToList();
        }

        /// <summary>Work not yet delivered (and not already retired) can be taken over by the server.</summary>
        public static bool CanTakeOver(EdcUploadIntent intent)
        {
            return intent != null && !EdcUploadStatus.CountsAsUploaded(intent.Status) && intent.Status != EdcUploadStatus.Dismissed;
        }

        /// <summary>A new retired (dismissed) line for the intent, naming who took it over and where.</summary>
        public static EdcUploadIntent CreateRecord(EdcUploadIntent intent, TrialKitServerTakeover takeover, DateTime nowUtc)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (takeover == null) throw new ArgumentNullException(nameof(takeover));
            string note = "taken over on the server" + (string.IsNullOrWhiteSpace(takeover.By) ? string.Empty : " by " + takeover.By.Trim())
                + (string.IsNullOrWhiteSpace(takeover.VisitName) ? string.Empty : " (visit " + takeover.VisitName.Trim() + ")");
            EdcUploadIntent record = EdcSyncHistory.CreateDismissal(intent, note);
            record.VendorDocKey = string.IsNullOrWhiteSpace(takeover.ServerIntentId) ? intent.VendorDocKey : takeover.ServerIntentId;
            record.TransitionUtc = nowUtc;
            return record;
        }
    }
}
