using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Turns a web "Retry" request for a Trial Kit upload into a re-queued upload on the client
    /// that holds the files.
    ///
    /// <para>The consumed ledger is keyed on the request: <c>intentId → the retry-request
    /// timestamp already consumed</c>. Only a strictly newer timestamp counts as a new
    /// request.</para>
    /// </summary>
    public static class TrialKitWebRetryService
    {
        private const int PageSize = 200;
        private const string LedgerFileName = "web-retry-consumed.txt";
        // Only the statuses the web Retry action is offered for.
        private static readonly string[] RetryableStatuses = { "failed", "needs-review" };

        private static int sRunning;
        // Edge-trigger for the telemetry report, so the same finding is sent only once.
        private static int sTakeoverCapabilityReported;

        /// <summary>
        /// Fire-and-forget entry point. A poll already in progress makes this a no-op.
        /// </summary>
        public static void Nudge(string reason)
        {
            if (Interlocked.CompareExchange(ref sRunning, 1, 0) != 0)
            {
                return;
            }
            System.Threading.Tasks.Task.Run(new System.Func<System.Threading.Tasks.Task>(async () =>
            {
                try
                {
                    await RunAsync(reason);
                }
                catch (System.Exception ex)
                {
                    // Telemetry only; the poll must never fault out.
                    try { App.LogTelemetry("TrialKitSync web retry poll crashed", ex); } catch { }
                }
                finally
                {
                    Interlocked.Exchange(ref sRunning, 0);
                }
            }));
        }

        private static async System.Threading.Tasks.Task RunAsync(string reason)
        {
            if (!App.aTrialKitEnabled || string.IsNullOrWhiteSpace(App.aApiToken)
                || !App.IsConnectedToInternet())
            {
                return;
            }

            if (!await ConsumeRetriesAsync(reason))
            {
                return;
            }

            try
            {
                await TrialKitServerTakeoverService.ConsumeAsync(reason);
            }
            catch (System.Exception takeoverEx)
            {
                try
                {
                    App.LogTelemetry("TrialKitSync server takeover poll crashed", takeoverEx);
                }
                catch
                {
                }
            }
        }

        /// <returns>True when a fetched page reported the server's takeover fields.</returns>
        private static async Task<bool> ConsumeRetriesAsync(string reason)
        {
            var nodeId = PresenceBeaconService.GetOrCreateNodeId();

            // Gathered across all retryable statuses first so the journal is opened once.
            var requests = new List<TrialKitWebRetryRequest>();
            var sawTakeoverField = false;
            foreach (var status in RetryableStatuses)
            {
                var json = await ApiService.Instance.GetTrialKitActivityJson(
                    "nodeid=" + Uri.EscapeDataString(nodeId) +
                    "&status=" + status + "&pagesize=" + PageSize);
                if (json == null)
                {
                    return false;
                }

                if (!sawTakeoverField && TrialKitServerTakeoverPolicy.PageReportsTakeovers(json))
                {
                    sawTakeoverField = true;
                    if (Interlocked.Exchange(ref sTakeoverCapabilityReported, 1) == 0)
                    {
                        App.LogTelemetry("TrialKitSync server reports takeovers", null, new Dictionary<string, string>
                        {
                            ["reason"] = reason ?? string.Empty,
                            ["status"] = status
                        });
                    }
                }

                requests.AddRange(ParseRequests(json));
            }

            if (requests.Count == 0)
            {
                return sawTakeoverField;
            }

            var journal = TrialKitService.OpenJournal();

            // Current Trial Kit intents by intent id.
            var currentByIntent = new Dictionary<string, EdcUploadIntent>(StringComparer.OrdinalIgnoreCase);
            foreach (var intent in journal.ReadCurrent())
            {
                if (intent.ConnectorKind == "TrialKit"
                    && !string.IsNullOrWhiteSpace(intent.IntentId))
                {
                    currentByIntent[intent.IntentId] = intent;
                }
            }
            var headActivityByIntent = currentByIntent.ToDictionary(
                p => p.Key,
                p => p.Value.ActivityUtc,
                StringComparer.OrdinalIgnoreCase);

            var ledgerPath = Path.Combine(
                Path.GetDirectoryName(journal.JournalPath), LedgerFileName);
            var consumed = TrialKitWebRetryLedger.Parse(
                File.Exists(ledgerPath) ? File.ReadAllLines(ledgerPath) : null);

            var fresh = TrialKitWebRetryLedger.SelectNew(requests, consumed, headActivityByIntent);
            if (fresh.Count == 0)
            {
                return sawTakeoverField;
            }

            var rearmed = 0;
            var outcomeIgnored = new List<string>();
            var subjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var request in fresh)
            {
                var intent = currentByIntent[request.IntentId];
                if (EdcSyncHistory.CanRetry(intent))
                {
                    journal.Append(EdcSyncHistory.CreateRetry(intent));
                    rearmed++;
                    subjects.Add((intent.ExternalSubjectId ?? string.Empty).Trim());
                }
                else
                {
                    outcomeIgnored.Add(intent.Status ?? "?");
                }

                // Marked consumed whether or not a rearm happened, so a request for an intent
                // that is no longer rearmable is not treated as new again.
                consumed[request.IntentId] = request.RequestedUtc;
            }
            TrialKitWebRetryLedger.Prune(consumed, currentByIntent.Keys);
            try
            {
                File.WriteAllLines(ledgerPath, TrialKitWebRetryLedger.Encode(consumed));
            }
            catch (Exception ledgerEx)
            {
                App.LogTelemetry("TrialKitSync web retry ledger write failed", ledgerEx);
            }

            App.LogTelemetry("TrialKitSync web retry consumed", null, new Dictionary<string, string>
            {
                ["reason"] = reason ?? string.Empty,
                ["requested"] = fresh.Count.ToString(CultureInfo.InvariantCulture),
                ["rearmed"] = rearmed.ToString(CultureInfo.InvariantCulture),
                ["subjects"] = string.Join(",", subjects),
                ["ignoredStatuses"] = string.Join(",", outcomeIgnored),
                ["newestRequestUtc"] = fresh.Max(r => r.RequestedUtc).ToString("o")
            });

            if (rearmed > 0)
            {
                TrialKitJournalMirrorService.Nudge("web-retry");
                await TrialKitService.DrainPendingAsync("web-retry");
            }

            return sawTakeoverField;
        }

        /// <summary>
        /// Extract the consumable retry requests from one page. Rows that are not objects, or
        /// that lack an intent id or a readable retry timestamp, are skipped.
        /// </summary>
        internal static List<TrialKitWebRetryRequest> ParseRequests(string json)
        {
            var result = new List<TrialKitWebRetryRequest>();
            var parsedPage = JObject.Parse(json);
            var items = parsedPage.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray;
            if (items == null)
            {
                return result;
            }

            foreach (var token in items)
            {
                if (!(token is JObject envelope))
                {
                    continue;
                }
                var intentId = (string)envelope.GetValue("intentid", StringComparison.OrdinalIgnoreCase);
                var stampedToken = envelope.GetValue("retryrequestedutc", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(intentId)
                    || stampedToken == null || stampedToken.Type == JTokenType.Null)
                {
                    // Both are mandatory: the intent id names the intent to rearm, and the
                    // timestamp keys the consumed ledger.
                    continue;
                }

                // A date token is expected; a string is accepted as well.
                DateTime stamped;
                if (stampedToken.Type == JTokenType.Date)
                {
                    stamped = ((DateTime)stampedToken).ToUniversalTime();
                }
                else if (!DateTime.TryParse(
                    (string)stampedToken, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out stamped))
                {
                    continue;
                }

                result.Add(new TrialKitWebRetryRequest { IntentId = intentId, RequestedUtc = stamped });
            }
            return result;
        }
    }
}
