using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// One connector lane's history transfer as counted at one moment: what the device listed, what came, what
    /// was already there, what is still waiting and why the rest did not come. Every surface reads this one shape.
    /// </summary>
    public sealed class HistoryTransferRecord
    {
        private readonly Dictionary<string, int> mSkipped = new Dictionary<string, int>(StringComparer.Ordinal);

        public HistoryTransferRecord(string connector, string lane)
        {
            Connector = connector;
            Lane = lane;
        }

        public string Connector { get; }
        public string Lane { get; }

        /// <summary>"started", "snapshot" or "complete".</summary>
        public string State { get; set; }

        public string Window { get; set; }
        public string Order { get; set; }
        public string Source { get; set; }

        /// <summary>"midway" when the transfer was adopted after earlier work, otherwise empty.</summary>
        public string Adopted { get; set; }

        public long StartedUtcTicks { get; set; }
        public long NowUtcTicks { get; set; }
        public long EndedUtcTicks { get; set; }

        /// <summary>Rows the device's own database holds.</summary>
        public int SourceRows { get; set; }

        /// <summary>Source rows the walk could not place.</summary>
        public int NotListable { get; set; }

        public int Listed { get; set; }
        public int Came { get; set; }
        public int CameAtStart { get; set; }
        public int AlreadyThere { get; set; }
        public int Pending { get; set; }
        public int MissingFiles { get; set; }
        public int Parked { get; set; }
        public int Errors { get; set; }

        /// <summary>-1 when not measured.</summary>
        public long SourceBytes { get; set; } = -1L;
        public long InUnifiedBytes { get; set; } = -1L;
        public long UploadedBytes { get; set; } = -1L;

        /// <summary>Rows carrying an uploaded byte count.</summary>
        public int UploadedBytesRows { get; set; }

        /// <summary>The estimated finish, UTC ticks; 0 when none.</summary>
        public long FinishUtcTicks { get; set; }

        /// <summary>The rate over the estimator's recent samples.</summary>
        public double RecentRatePerMinute { get; set; }

        /// <summary>What the estimator could say: see <see cref="HistoryFinishEstimate"/>.</summary>
        public string EstimateState { get; set; }

        public bool IsComplete
        {
            get { return string.Equals(State, "complete", StringComparison.Ordinal); }
        }

        /// <summary>Rows in Unified: those that came and those already there.</summary>
        public int InUnified
        {
            get { return Math.Max(0, Came) + Math.Max(0, AlreadyThere); }
        }

        /// <summary>Rows left on the device, each with its reason.</summary>
        public int NotInUnified
        {
            get
            {
                int sum = Math.Max(0, MissingFiles);
                foreach (int count in mSkipped.Values) sum += Math.Max(0, count);
                return sum;
            }
        }

        /// <summary>Listed rows no count accounts for; negative when the counts overlap.</summary>
        public int Unexplained
        {
            get { return Math.Max(0, Listed) - InUnified - Math.Max(0, Pending) - NotInUnified - Math.Max(0, Parked); }
        }

        /// <summary>Rows that came during this pass per minute of it; 0 before anything can be measured.</summary>
        public double RatePerMinute
        {
            get
            {
                int came = Came - CameAtStart;
                double minutes = TimeSpan.FromTicks(NowUtcTicks - StartedUtcTicks).TotalMinutes;
                return StartedUtcTicks > 0 && came > 0 && minutes > 0 ? came / minutes : 0d;
            }
        }

        /// <summary>Minutes until the waiting rows have come at the recent (else average) rate; 0 with nothing waiting, -1 when unknown.</summary>
        public double EtaMinutes
        {
            get
            {
                if (Pending <= 0) return 0d;
                double rate = RecentRatePerMinute > 0 ? RecentRatePerMinute : RatePerMinute;
                return rate > 0 ? Pending / rate : -1d;
            }
        }

        /// <summary>The telemetry event of this record: "HistoryTransfer" and its state ("HistoryTransferStarted" …).</summary>
        public string EventName
        {
            get
            {
                string state = string.IsNullOrEmpty(State) ? "Snapshot" : char.ToUpperInvariant(State[0]) + State.Substring(1);
                return "HistoryTransfer" + state;
            }
        }

        /// <summary>A start or an end is sent as soon as it happens; snapshots wait for the next batch.</summary>
        public bool IsSentOnce
        {
            get { return string.Equals(State, "started", StringComparison.Ordinal) || IsComplete; }
        }

        /// <summary>The words of the record, as telemetry properties.</summary>
        public IDictionary<string, string> ToProperties()
        {
            var properties = new Dictionary<string, string>
            {
                ["connector"] = Connector ?? string.Empty,
                ["lane"] = Lane ?? string.Empty,
                ["state"] = State ?? string.Empty,
                ["window"] = Window ?? string.Empty,
                ["order"] = Order ?? string.Empty,
                ["source"] = Source ?? string.Empty,
                ["adopted"] = Adopted ?? string.Empty,
                ["estimate"] = EstimateState ?? string.Empty,
            };
            foreach (KeyValuePair<string, int> skipped in mSkipped)
                properties["skipped." + skipped.Key] = skipped.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return properties;
        }

        /// <summary>The counts of the record, as telemetry measurements.</summary>
        public IDictionary<string, double> ToMetrics()
        {
            var metrics = new Dictionary<string, double>
            {
                ["sourceRows"] = SourceRows,
                ["notListable"] = NotListable,
                ["listed"] = Listed,
                ["came"] = Came,
                ["cameAtStart"] = CameAtStart,
                ["alreadyThere"] = AlreadyThere,
                ["pending"] = Pending,
                ["missingFiles"] = MissingFiles,
                ["parked"] = Parked,
                ["errors"] = Errors,
                ["inUnified"] = InUnified,
                ["notInUnified"] = NotInUnified,
                ["unexplained"] = Unexplained,
                ["sourceBytes"] = SourceBytes,
                ["inUnifiedBytes"] = InUnifiedBytes,
                ["uploadedBytes"] = UploadedBytes,
                ["uploadedBytesRows"] = UploadedBytesRows,
                ["ratePerMinute"] = RatePerMinute,
                ["etaMinutes"] = EtaMinutes,
            };
            if (StartedUtcTicks > 0 && NowUtcTicks >= StartedUtcTicks)
                metrics["elapsedMinutes"] = TimeSpan.FromTicks(NowUtcTicks - StartedUtcTicks).TotalMinutes;
            return metrics;
        }

        /// <summary>One line for the stage log: "state lane listed= came= …".</summary>
        public string ToStageDetail()
        {
            var text = new System.Text.StringBuilder();
            text.Append(State ?? "snapshot").Append(' ').Append(Connector).Append('/').Append(Lane);
            text.Append(" window=").Append(Window ?? string.Empty).Append(" listed=").Append(Listed)
                .Append(" came=").Append(Came).Append(" alreadyThere=").Append(AlreadyThere)
                .Append(" pending=").Append(Pending).Append(" missingFiles=").Append(MissingFiles)
                .Append(" parked=").Append(Parked).Append(" errors=").Append(Errors)
                .Append(" unexplained=").Append(Unexplained);
            foreach (KeyValuePair<string, int> skipped in mSkipped)
                text.Append(" skipped.").Append(skipped.Key).Append('=').Append(skipped.Value);
            return text.ToString();
        }

        public IReadOnlyDictionary<string, int> Skipped
        {
            get { return mSkipped; }
        }

        public int SkippedFor(string reason)
        {
            int count;
            return reason != null && mSkipped.TryGetValue(reason, out count) ? count : 0;
        }

        /// <summary>Sets a reason's count; a count of 0 or less removes it.</summary>
        public void SetSkipped(string reason, int count)
        {
            if (string.IsNullOrEmpty(reason)) return;
            if (count > 0) mSkipped[reason] = count;
            else mSkipped.Remove(reason);
        }
    }
}
