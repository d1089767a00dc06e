using LORVIDEX.Core.Health;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Net;
using LORVIDEX.Core.Queueing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Assembles one node's health (LORVIDEX.Core.Health.SiteHealth) on this PC.
    /// Recomputed on read. The history-import outcome arrives from the history
    /// watcher; the pool-side facts arrive from a background read.
    /// </summary>
    internal static class NodeHealthReader
    {
        // Pool-side facts (site agent, DICOM listener, store folders, peers) change
        // slowly and can be slow to read, so they are read off the UI thread every
        // ~90 s.
        private static readonly TimeSpan PoolReadInterval = TimeSpan.FromSeconds(90);

        // Telemetry cadence: once shortly after start, then hourly, plus on change
        // (at least five minutes apart).
        private static readonly TimeSpan FirstSendAfter = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan SendInterval = TimeSpan.FromHours(1);
        private static readonly TimeSpan SendOnChangeSpacing = TimeSpan.FromMinutes(5);

        // Live-save counter; fills its own facts on every read.
        internal static readonly LiveSaveTally LiveSaves = new LiveSaveTally();

        // Failed-live-save ledger; fills its own facts on every read.
        internal static readonly FailedSaveTally FailedSaves = new FailedSaveTally();

        // Image-history counter: the files the history queue finished, per hour.
        private static readonly HourWindow sHistoryHour = new HourWindow();

        // A peer read counts for ten minutes; before the first one, peers show as
        // pending during the first five minutes after start.
        private static readonly TimeSpan PeersFreshFor = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan PeersPendingFor = TimeSpan.FromMinutes(5);

        private static readonly long sStartedUtcTicks = DateTime.UtcNow.Ticks;

        // One snapshot of the history fetcher's state, as last noted. Replaced
        // whole (never mutated). Null until the first note.
        private sealed class HistoryFeed
        {
            internal HistoryFilesSnapshot Files;
            internal HistoryPauseReason Reason;
            internal IReadOnlyList<HistorySourceStatus> Sources;
            /// <summary>Name -> when it entered can't-tell (UTC ticks), so the
            /// feed/history "since" is stable across reads.</summary>
            internal Dictionary<string, long> CantTellSince;
        }

        // What the pool-side read produced. Never mutated once published in sPool.
        private sealed class PoolFeed
        {
            // Agent facts, from the on-pool status file's telemetry properties.
            internal string AgentState = "";
            internal int AgentAgeMinutes = -1;
            internal string AgentVersion = "";
            internal string AutoSignIn = "";

            // DICOM listener, from the bridge's alive announcement.
            internal bool DicomListening;
            internal int DicomPort;
            internal string DicomAeTitle = "";

            // The two store folders' counts and oldest ages. -1 = not readable this
            // run.
            internal int Unsaved = -1;
            internal int UnsavedOldestHours = -1;
            internal int Uploading = -1;
            internal int UploadingOldestHours = -1;

            // Other nodes' beacons, from the last readable answer.
            internal List<PeerNode> Peers;
            internal long PeersReadUtcTicks;
        }

        private static HistoryFeed sHistory;
        private static PoolFeed sPool;
        private static int sPoolReadInFlight;
        private static long sLastPoolReadUtcTicks;
        private static long sLastSentUtcTicks;
        private static string sLastSentKey;
        private static string sLastPeersOutcome;

        /// <summary>True while the last import read counted history as a live-save fact.</summary>
        internal static bool HistoryLiveFirst {
            get { var h = Volatile.Read(ref sHistory); return h != null && h.Reason == HistoryPauseReason.LiveFirst; }
        }

        /// <summary>Called from the history watcher's timer thread (never the UI
        /// thread) with the fetcher's state: the files counts, why it is stopped and
        /// the importer's per-source outcome.</summary>
        internal static void NoteHistory(HistoryFilesSnapshot files, HistoryPauseReason reason, IReadOnlyList<HistorySourceStatus> sources)
        {
            try
            {
                var now = DateTime.UtcNow.Ticks;
                var prior = Volatile.Read(ref sHistory);

                // Carry each can't-tell source's start forward so its "since" is stable.
                var cantTell = new Dictionary<string, long>(StringComparer.Ordinal);
                if (sources != null)
                {
                    foreach (var s in sources)
                    {
                        if (s == null || s.State != HistorySourceState.Unknown) continue;
                        cantTell[s.Name] = prior != null && prior.CantTellSince.TryGetValue(s.Name, out long t) ? t : now;
                    }
                }

                if (files != null) sHistoryHour.Note(now, files.Done);

                Volatile.Write(ref sHistory, new HistoryFeed
                {
                    Files = files,
                    Reason = reason,
                    Sources = sources,
                    CantTellSince = cantTell
                });
            }
            catch { }
        }

        /// <summary>Read the facts and compose. Cheap, no I/O.</summary>
        internal static Reading Current()
        {
            var now = DateTime.UtcNow.Ticks;
            var localOffset = TimeSpan.Zero;
            var facts = new NodeHealthFacts();
            try
            {
                localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                Fill(facts, now);
            }
            catch (Exception ex)
            {
                // Health is read off a timer and on boot - a failure here must not
                // surface to the volunteer, but it must not be invisible either.
                try { App.LogTelemetry("NodeHealth read failed", ex); } catch { }
            }

            var pool = Volatile.Read(ref sPool);
            bool peersKnown = pool != null && pool.Peers != null
                              && (now - pool.PeersReadUtcTicks) < PeersFreshFor.Ticks;
            bool peersPending = !peersKnown
                                && (pool == null || pool.Peers == null)
                                && facts.SignedIn && !facts.Offline
                                && (now - sStartedUtcTicks) < PeersPendingFor.Ticks;

            var view = SiteHealth.Compose(NodeHealthRules.Evaluate(facts, now, localOffset),
                peersKnown ? pool.Peers : null, peersKnown, now, localOffset, peersPending);
            return new Reading { View = view, Facts = facts, UtcTicks = now, LocalOffset = localOffset };
        }

        /// <summary>Gather the synchronous facts. Pool-side fields come from the last
        /// background read; until it lands they stay unknown rather than zero.</summary>
        private static void Fill(NodeHealthFacts facts, long now)
        {
            var localNow = DateTime.Now;
            try { facts.NodeId = PresenceBeaconService.GetOrCreateNodeId() ?? ""; } catch { }
            facts.MachineName = Environment.MachineName ?? "";
            facts.AppVersion = App.version ?? "";
            facts.SignedIn = StorageMgr.CheckIfAuthenticated();
            facts.Offline = App.IsKnownOffline;

            // Live saves and failed live saves fill their own facts.
            LiveSaves.Fill(localNow, facts);

            FailedSaves.Fill(localNow, facts);

            // This PC's IPv4 address, when known.
            var net = NetworkFactsService.Current;
            if (net != null && !string.IsNullOrWhiteSpace(net.Ipv4)) facts.Ipv4.Add(net.Ipv4.Trim());

            var pool = Volatile.Read(ref sPool);
            if (pool != null)
            {
                facts.AgentState = pool.AgentState;
                facts.AgentAgeMinutes = pool.AgentAgeMinutes;
                facts.AgentVersion = pool.AgentVersion;
                facts.AutoSignIn = pool.AutoSignIn;
                facts.DicomListening = pool.DicomListening;
                facts.DicomPort = pool.DicomPort;
                facts.DicomAeTitle = pool.DicomAeTitle;
                facts.UnsavedCount = pool.Unsaved;
                facts.UnsavedOldestHours = pool.UnsavedOldestHours;
                facts.UploadingCount = pool.Uploading;
                facts.UploadingOldestHours = pool.UploadingOldestHours;
            }

            var hist = Volatile.Read(ref sHistory);
            if (hist == null || !facts.SignedIn) return;

            if (hist.Files != null)
            {
                facts.QueueWaiting = hist.Files.Waiting;
                facts.StuckFiles = hist.Files.Stuck;
                facts.StuckSinceUtcTicks = hist.Files.StuckSinceUtc.HasValue ? hist.Files.StuckSinceUtc.Value.Ticks : 0L;
            }

            // Files finished in the last hour, and how many minutes of it were observed.
            int savedHour, observed;
            sHistoryHour.Read(now, out savedHour, out observed);
            facts.HistorySavedLastHour = savedHour;
            facts.HistoryObservedMinutes = observed;

            switch (hist.Reason)
            {
                case HistoryPauseReason.Disk:
                    facts.HistoryPause = "disk";
                    facts.HistoryPauseNote = DiskSpaceGuard.HistoryPauseNote ?? "";
                    break;
                case HistoryPauseReason.Update:
                    facts.HistoryPause = "update";
                    break;
                case HistoryPauseReason.Uploads:
                    facts.HistoryPause = "uploads";
                    break;
                case HistoryPauseReason.LiveFirst:
                    facts.HistoryPause = "live";
                    break;
                case HistoryPauseReason.Offline:
                    facts.HistoryPause = "offline";
                    break;
            }

            // Per-source state, the files still waiting and the files not brought in.
            long waiting = 0, stuck = 0;
            var sources = hist.Sources ?? new List<HistorySourceStatus>();
            foreach (var s in sources)
            {
                if (s == null) continue;
                var cs = new ConnectorFacts { Label = s.Name, Note = s.Note ?? "", Left = s.Left };
                switch (s.State)
                {
                    case HistorySourceState.Counting: cs.State = "counting"; facts.HistoryCounting = true; break;
                    case HistorySourceState.Bringing: cs.State = "importing"; break;
                    case HistorySourceState.Paused: cs.State = "paused"; break;
                    case HistorySourceState.Unknown:
                        cs.State = "can't tell";
                        long t;
                        cs.CantTellSinceUtcTicks = hist.CantTellSince.TryGetValue(s.Name, out t) ? t : now;
                        break;
                    default: cs.State = "done"; break;
                }
                // "Left" counts only for a source that is still in progress.
                if (s.Left > 0 && s.State != HistorySourceState.Done && s.State != HistorySourceState.FinishedBeforeRestart) waiting += s.Left;
                stuck += s.NotBroughtIn;
                facts.Connectors.Add(cs);
            }
            facts.HistoryWaiting = waiting;
            facts.RetryingCount = stuck;
        }

        /// <summary>Best-effort nudge from a timer or sign-in, throttled. IO may be
        /// slow (mapped drive, unreachable store).</summary>
        internal static void NudgeIfDue()
        {
            try
            {
                var now = DateTime.UtcNow.Ticks;
                if (now - Interlocked.Read(ref sLastPoolReadUtcTicks) >= PoolReadInterval.Ticks
                    && Interlocked.CompareExchange(ref sPoolReadInFlight, 1, 0) == 0)
                {
                    // Stamp the attempt NOW, synchronously: otherwise a read stuck on
                    // an unreachable store never advances the clock and every interval
                    // queues another read on top of the stuck one.
                    Interlocked.Exchange(ref sLastPoolReadUtcTicks, now);
                    Task.Run(async () =>
                    {
                        try
                        {
                            await ReadPoolFactsAsync().ConfigureAwait(false);
                        }
                        catch { }
                        finally { Interlocked.Exchange(ref sPoolReadInFlight, 0); }
                    });
                }
                SendIfDue(now);
            }
            catch { }
        }

        /// <summary>Off the UI thread: the pool reads, then publish.</summary>
        private static async Task ReadPoolFactsAsync()
        {
            var prior = Volatile.Read(ref sPool);
            var fresh = new PoolFeed();

            // Agent: read ONLY the telemetry properties out of its one-line status
            // file (the site's own view of the scheduled task).
            try
            {
                var p = AgentStatusService.ReadTelemetryProperties();
                fresh.AgentState = Value(p, "agentStatusState");
                fresh.AgentVersion = Value(p, "agentVersion");
                fresh.AutoSignIn = Value(p, "autoSignIn");
                if (int.TryParse(Value(p, "agentStatusAgeMinutes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int age))
                    fresh.AgentAgeMinutes = age;
            }
            catch { }

            // DICOM listener: the bridge's alive-announcement.
            try
            {
                var p = DicomReceiver.ReadListenerTelemetryProperties();
                fresh.DicomListening = string.Equals(Value(p, "dicomListening"), "true", StringComparison.OrdinalIgnoreCase);
                var ae = Value(p, "dicomAeTitle");
                fresh.DicomAeTitle = string.Equals(ae, "(none)", StringComparison.Ordinal) ? "" : ae;
                if (int.TryParse(Value(p, "dicomPort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
                    fresh.DicomPort = port;
            }
            catch { }

            // Manual-save queues. One snapshot enumeration per folder; count and age
            // derive from the same collection so they cannot describe different states.
            var readUtc = DateTimeOffset.UtcNow;

            try
            {
                List<DateTimeOffset> g;
                g = await ClientHealthService.ListQueueRecordCreatedAsync(App.aUnsavedFolder, App.aUnsavedPath).ConfigureAwait(false);
                fresh.Unsaved = g.Count;
                fresh.UnsavedOldestHours = QueueRecordAge.OldestWholeHours(g, readUtc) ?? 0;
            }
            catch { }
            try
            {
                List<DateTimeOffset> g;
                g = await ClientHealthService.ListQueueRecordCreatedAsync(App.aUploadingFolder, App.aUploadingPath).ConfigureAwait(false);
                fresh.Uploading = g.Count;
                fresh.UploadingOldestHours = QueueRecordAge.OldestWholeHours(g, readUtc) ?? 0;
            }
            catch { }

            // Peers: carry the previous read's view across a momentary refusal, but
            // never beyond PeersFreshFor - a stopped node must stop appearing.
            fresh.Peers = prior != null ? prior.Peers : null;
            fresh.PeersReadUtcTicks = prior != null ? prior.PeersReadUtcTicks : 0L;
            var peersOutcome = "error";

            try
            {
                if (!StorageMgr.CheckIfAuthenticated())
                {
                    peersOutcome = "not-asked-signed-out";
                }
                else if (App.IsKnownOffline)
                {
                    peersOutcome = "not-asked-offline";
                }
                else
                {
                    var json = await ApiService.Instance.GetPresenceNodesJson().ConfigureAwait(false);
                    List<PeerNode> peers = null;
                    if (PresenceNodesJson.TryParse(json, out peers))
                    {
                        fresh.Peers = peers;
                        fresh.PeersReadUtcTicks = DateTime.UtcNow.Ticks;
                        peersOutcome = "ok";
                    }
                    else
                    {
                        peersOutcome = json == null ? "no-answer" : "unreadable-answer";
                    }
                }
            }
            catch { }

            Volatile.Write(ref sPool, fresh);
            NotePeersOutcome(peersOutcome);
        }

        private static void NotePeersOutcome(string outcome)
        {
            try
            {
                var prior = Interlocked.Exchange(ref sLastPeersOutcome, outcome);
                if (string.Equals(prior, outcome, StringComparison.Ordinal)) return;
                var props = new Dictionary<string, string>
                {
                    { "outcome", outcome },
                    { "secondsSinceStart", ((DateTime.UtcNow.Ticks - sStartedUtcTicks) / TimeSpan.TicksPerSecond).ToString(CultureInfo.InvariantCulture) }
                };
                App.LogTelemetry("NodeHealthPeersRead", null, props, null);
            }
            catch { }
        }

        /// <summary>Send when the first-boot message is due, when an hour has passed,
        /// or - throttled - when the content changed since the last send.</summary>
        private static void SendIfDue(long now)
        {
            if (now - sStartedUtcTicks < FirstSendAfter.Ticks || Volatile.Read(ref sPool) == null)
                return;

            var last = Interlocked.Read(ref sLastSentUtcTicks);
            bool hourly = last == 0 || now - last >= SendInterval.Ticks;
            if (!hourly && now - last < SendOnChangeSpacing.Ticks) return;

            // Carries the whole reading, not just the site view: the metrics
            // describe the same node the verdict does.
            var reading = Current();
            var key = NodeHealthTelemetry.ChangeKey(reading.View.ThisPc, reading.View);
            if (!hourly && string.Equals(key, Volatile.Read(ref sLastSentKey), StringComparison.Ordinal))
                return;

            // CompareExchange across BOTH throttles, so neither a second timer
            // firing nor a different source's change can double-fire the event.
            if (Interlocked.CompareExchange(ref sLastSentUtcTicks, now, last) != last)
                return;

            Volatile.Write(ref sLastSentKey, key);
            App.LogTelemetry("NodeHealth", null,
                NodeHealthTelemetry.Properties(reading.View.ThisPc, reading.View),
                NodeHealthTelemetry.Metrics(reading.Facts, reading.View));
        }

        /// <summary>One read's result: the view and the facts it was composed from.</summary>
        internal sealed class Reading
        {
            internal SiteHealthView View;
            internal NodeHealthFacts Facts;
            internal long UtcTicks;
            internal TimeSpan LocalOffset;
        }

        private static string Value(Dictionary<string, string> properties, string key)
        {
            string v;
            return properties != null && properties.TryGetValue(key, out v) && v != null ? v.Trim() : "";
        }
    }
}
