using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Background transport that ships the TrialKit telemetry journal to the reporting server.
    /// The journal is the durable source of truth; this service only retries it. It has its own
    /// 30-minute timer plus one launch warm-up.
    /// </summary>
    public static class TrialKitJournalMirrorService
    {
        private const int MaxLinesPerBatch = 500;
        private const int MaxBatchesPerNudge = 20;
        private const int TimerIntervalMinutes = 30;

        private static Timer sTimer;
        private static Timer sWarmupTimer;
        private static int sRunning;

        /// <summary>
        /// Idempotent. Safe to call more than once.
        /// </summary>
        public static void Start()
        {
            try
            {
                if (sTimer != null)
                {
                    return;
                }

                sTimer = new Timer(_ => Nudge("timer"), null, TimeSpan.Zero, TimeSpan.FromMinutes(TimerIntervalMinutes));

                // Launch warm-up, two minutes out so it never competes with app startup.
                sWarmupTimer = new Timer(_ => Nudge("launch-warmup"), null, TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                try { App.LogTelemetry("TrialKit journal mirror start failed", ex); } catch { }
            }
        }

        /// <summary>
        /// Coalesced nudge: if a run is already in flight, this is a deliberate no-op (a later
        /// run picks up whatever landed since). Never runs on the UI thread.
        /// </summary>
        public static void Nudge(string reason)
        {
            if (Interlocked.CompareExchange(ref sRunning, 1, 0) != 0)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    await RunAsync(reason);
                }
                catch (Exception ex)
                {
                    try { App.LogTelemetry("TrialKit journal mirror crashed", ex); } catch { }
                }
                finally
                {
                    Interlocked.Exchange(ref sRunning, 0);
                }
            });
        }

        private static async Task RunAsync(string reason)
        {
            if (String.IsNullOrWhiteSpace(App.aApiToken))
            {
                return;
            }

            var store = TrialKitService.OpenJournal();
            var mirror = new EdcJournalMirror(store.JournalPath);
            var nodeId = PresenceBeaconService.GetOrCreateNodeId();

            for (int batchNumber = 0; batchNumber < MaxBatchesPerNudge; batchNumber++)
            {
                EdcJournalMirrorBatch batch;
                try
                {
                    batch = mirror.ReadNextBatch(MaxLinesPerBatch);
                }
                catch (IOException)
                {
                    // The next nudge retries.
                    return;
                }

                if (batch.IsEmpty)
                {
                    return;
                }

                if (batch.Lines.Count == 0)
                {
                    // Nothing to send in this range, only repeat checks. Skip them durably
                    // without spending a network attempt.
                    if (batch.RepeatCheckLineCount > 0)
                    {
                        App.LogTelemetry("TrialKit journal mirror repeat checks skipped", null, new Dictionary<string, string>
                        {
                            { "reason", reason },
                            { "startLine", batch.StartLine.ToString() },
                            { "repeatChecksSkipped", batch.RepeatCheckLineCount.ToString() },
                            { "consumed", batch.ConsumedLineCount.ToString() }
                        });
                    }

                    mirror.Advance(batch);
                    continue;
                }

                var lines = batch.Lines.Select(line => ToWireLine(line, nodeId)).ToList();

                var json = JsonConvert.SerializeObject(lines);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await ApiService.PostTrialKitJournalAsync(content);
                if (response == null || !response.IsSuccessStatusCode)
                {
                    // Journal is the source of truth; the next nudge retries from this watermark.
                    App.LogTelemetry("TrialKit journal mirror post failed", null, new Dictionary<string, string>
                    {
                        { "reason", reason },
                        { "status", response != null ? ((int)response.StatusCode).ToString() : "no-response" },
                        { "startLine", batch.StartLine.ToString() },
                        { "lines", batch.Lines.Count.ToString() }
                    });
                    return;
                }

                await ReportOutcomesAsync(response, reason, batch);
                mirror.Advance(batch);
            }
        }

        private static Dictionary<string, object> ToWireLine(EdcJournalMirrorLine line, string nodeId)
        {
            var intent = line.Intent;
            return new Dictionary<string, object>
            {
                { "intentid", intent.IntentId },
                { "nodeid", nodeId },
                { "connectorkind", intent.ConnectorKind },
                { "sitekey", intent.SiteKey },
                { "status", intent.Status },
                { "transitionutc", line.TransitionUtc },
                { "subjectid", intent.ExternalSubjectId },
                { "filename", intent.FileName },
                { "formkey", intent.FormKey },
                { "fieldkey", intent.FieldKey },
                { "vendorrecordkey", intent.VendorRecordKey },
                { "vendordockey", intent.VendorDocKey },
                { "sequence", intent.Sequence },
                { "attempts", intent.Attempts },
                { "intentcreatedutc", intent.CreatedUtc },
                { "capturedevicename", intent.CaptureDeviceName },
                { "networkname", intent.NetworkName },
                { "lasterror", intent.LastError },
                { "imageid", intent.ImageId }
            };
        }

        /// <summary>
        /// Per-batch telemetry: accepted/duplicate/rejected counts, and a few rejected reason
        /// strings so rejections are visible from the device log instead of silent.
        /// </summary>
        private static async Task ReportOutcomesAsync(HttpResponseMessage response, string reason, EdcJournalMirrorBatch batch)
        {
            try
            {
                var outcome = JObject.Parse(await response.Content.ReadAsStringAsync());
                int rejected = outcome.Value<int?>("rejected") ?? 0;
                var props = new Dictionary<string, string>
                {
                    { "reason", reason },
                    { "startLine", batch.StartLine.ToString() },
                    { "accepted", (outcome.Value<int?>("accepted") ?? 0).ToString() },
                    { "duplicate", (outcome.Value<int?>("duplicate") ?? 0).ToString() },
                    { "rejected", rejected.ToString() },
                    { "repeatChecksSkipped", batch.RepeatCheckLineCount.ToString() }
                };

                if (rejected > 0)
                {
                    props["rejectedReasons"] = String.Join(" | ",
                        ((outcome["results"] as JArray) ?? new JArray())
                            .Where(r => (string)r["outcome"] == "rejected")
                            .Select(r => (string)r["reason"])
                            .Take(3));
                }

                App.LogTelemetry("TrialKit journal mirror batch posted", null, props);
            }
            catch (Exception ex)
            {
                // A bad response body must never stop the journal from advancing.
                try { App.LogTelemetry("TrialKit journal mirror outcome parse failed", ex); } catch { }
            }
        }
    }
}
