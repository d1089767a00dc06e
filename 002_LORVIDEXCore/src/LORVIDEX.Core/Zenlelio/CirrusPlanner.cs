using System;
using System.Collections.Generic;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Pure watcher-level questions, kept outside the scan for testability.
    /// </summary>
    public static class CirrusPlanner
    {
        public const int DefaultMaxHistoryPerTick = 1;

        // The live floor is the Optos one, shared rather than copied.
        public static DateTime LiveFloorLocal(DateTime nowLocal, DateTime watcherStartedLocal) =>
            OptosAdvanceLiveLane.FloorLocal("today", nowLocal, watcherStartedLocal);

        // Settings without a window key keep the default rather than turning
        // history off.
        public static bool IsHistoryEnabled(CirrusDiscoverySettings settings)
        {
            var window = (settings == null ? null : settings.HistoryWindow) ?? "today";
            return window.Trim().ToLowerInvariant() != "off";
        }

        public static DateTime HistoryFloorLocal(
            CirrusDiscoverySettings settings, DateTime nowLocal, DateTime watcherStartedLocal) =>
            OptosAdvanceLiveLane.FloorLocal(
                settings == null ? "today" : settings.HistoryWindow, nowLocal, watcherStartedLocal);

        // A group is judged by its own captured date against the live floor.
        public static bool IsLive(CirrusAcquisitionGroup group, DateTime liveFloorLocal) =>
            IsLive(group, liveFloorLocal, DateTime.MinValue);

        // A newly discovered group travels the live lane when its captured
        // date is not older than the appeared floor, even if it is older than
        // the live floor.
        public static bool IsLive(CirrusAcquisitionGroup group, DateTime liveFloorLocal, DateTime appearedFloorLocal)
        {
            if (group == null) return false;
            if (group.HasNewDiscovery && !OptosAdvanceLiveLane.IsHistory(group.CapturedLocal, appearedFloorLocal))
                return true;
            return group.CapturedLocal.HasValue && !OptosAdvanceLiveLane.IsHistory(group.CapturedLocal, liveFloorLocal);
        }

        // The appearance mark is never later than now, so a clock running
        // fast cannot push the floor into the future.
        public static DateTime AppearedFloorLocal(DateTime? appearedLocal, DateTime nowLocal, TimeSpan maxLiveCatchUp)
        {
            var mark = appearedLocal.HasValue && appearedLocal.Value < nowLocal ? appearedLocal.Value : nowLocal;
            return mark - maxLiveCatchUp;
        }

        public static bool IsOlderAppearance(CirrusAcquisitionGroup group, DateTime appearedFloorLocal)
        {
            return group != null && group.HasNewDiscovery
                && OptosAdvanceLiveLane.IsHistory(group.CapturedLocal, appearedFloorLocal);
        }

        public static int LiveOrder(CirrusAcquisitionGroup a, CirrusAcquisitionGroup b, DateTime liveFloorLocal) =>
            LiveOrder(a.CapturedLocal, a.Id, b.CapturedLocal, b.Id, liveFloorLocal);

        public static int LiveOrder(
            DateTime? aCapturedLocal,
            long aId,
            DateTime? bCapturedLocal,
            long bId,
            DateTime liveFloorLocal)
        {
            // Anything that is not history goes before anything that is.
            bool aHistory = aCapturedLocal.HasValue && OptosAdvanceLiveLane.IsHistory(aCapturedLocal, liveFloorLocal);
            bool bHistory = bCapturedLocal.HasValue && OptosAdvanceLiveLane.IsHistory(bCapturedLocal, liveFloorLocal);
            if (aHistory != bHistory) return aHistory ? 1 : -1;

            int compared = (aCapturedLocal ?? DateTime.MinValue).CompareTo(bCapturedLocal ?? DateTime.MinValue);
            // Outside history, dated work goes newest first and undated work
            // goes ahead of dated work.
            if (!aHistory && aCapturedLocal.HasValue && bCapturedLocal.HasValue)
                compared = -compared;
            else if (!aHistory && aCapturedLocal.HasValue != bCapturedLocal.HasValue)
                compared = aCapturedLocal.HasValue ? 1 : -1;

            // The id is the last tie-breaker.
            return compared == 0 ? aId.CompareTo(bId) : compared;
        }

        // The backfill's per-tick allowance follows the same queue-depth
        // pacing as the Optos backfill, capped at maxPerTick.
        public static int HistoryBudget(bool liveBusy, TimeSpan sinceLastLive,
            int filesWaitingInSaveLane, int maxWaitingInSaveLane, int maxPerTick, TimeSpan liveQuiet)
        {
            var byQueue = OptosLocalBackfillPacing.AllowByQueueDepth(liveBusy,
                Math.Max(0L, sinceLastLive.Ticks), Math.Max(0, filesWaitingInSaveLane),
                Math.Max(1, maxWaitingInSaveLane), Math.Max(0L, liveQuiet.Ticks));
            return Math.Max(0, Math.Min(maxPerTick, byQueue));
        }

        // Which window and direction a walk was planned under, so a resume
        // never carries a position across a change of either.
        public static string Scope(CirrusDiscoverySettings settings) =>
            (settings == null ? "today" : (settings.HistoryWindow ?? "today")).Trim().ToLowerInvariant()
            + "|" + (settings == null || settings.NewestFirst ? "newest" : "oldest");

        // Every group with members, at or below the ceiling and inside the
        // history window, becomes one walk entry. No wall clock, no filesystem.
        public static List<HistoryWalkEntry> WalkEntries(
            IEnumerable<CirrusAcquisitionGroup> groups, long ceiling, DateTime historyFloorLocal)
        {
            var list = new List<HistoryWalkEntry>();
            foreach (var group in groups)
            {
                if (group.Members.Count == 0) continue;
                if (group.Id > ceiling) continue;
                if (OptosAdvanceLiveLane.IsHistory(group.CapturedLocal, historyFloorLocal)) continue;
                list.Add(new HistoryWalkEntry(group.Id, group.PatientHash, group.CapturedLocal ?? DateTime.MinValue));
            }
            return list;
        }
    }

    /// <summary>
    /// A walk's position, persisted so a pause resumes where it stopped. The
    /// key is recorded as well as the index, so resume can re-locate it in the
    /// plan. Plain version-one text.
    /// </summary>
    public sealed class CirrusWalkState
    {
        public const string VersionHeader = "# cirrus-walk v1";
        public string Generation { get; set; }
        public string Scope { get; set; }
        public long Ceiling { get; set; }
        public int Round { get; set; }
        public HistoryWalkKey? Key { get; set; }
        public int Position { get; set; }
        public int Count { get; set; }

        public string Serialize() =>
            string.Join("\t", new string[]
            {
                VersionHeader, Generation ?? string.Empty, Scope ?? string.Empty,
                CirrusJournal.L(Ceiling), Round.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Key.HasValue ? "1" : "0",
                CirrusJournal.L(Key.HasValue ? Key.Value.PatientLatestTicks : 0),
                CirrusJournal.L(Key.HasValue ? Key.Value.PatientGroup : 0),
                CirrusJournal.L(Key.HasValue ? Key.Value.CapturedTicks : 0),
                CirrusJournal.L(Key.HasValue ? Key.Value.Id : 0),
                Position.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }) + "\n";

        public static CirrusWalkState TryParse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var parts = text.Trim('\r', '\n', ' ').Split('\t');
            long ceiling, latest, patient, captured, id;
            int round, position, count;
            if (parts.Length != 12 || parts[0] != VersionHeader
                || !CirrusJournal.TryL(parts[3], out ceiling)
                || !CirrusJournal.TryI(parts[4], out round)
                || !CirrusJournal.TryL(parts[6], out latest)
                || !CirrusJournal.TryL(parts[7], out patient)
                || !CirrusJournal.TryL(parts[8], out captured)
                || !CirrusJournal.TryL(parts[9], out id)
                || !CirrusJournal.TryI(parts[10], out position)
                || !CirrusJournal.TryI(parts[11], out count)) return null;
            return new CirrusWalkState
            {
                Generation = parts[1], Scope = parts[2], Ceiling = ceiling, Round = round,
                Key = parts[5] == "1"
                    ? new HistoryWalkKey(latest, patient, captured, id) : null,
                Position = position, Count = count
            };
        }
    }
}
