using System;
using System.Collections.Generic;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Builds the unification report from the node's shelved transfer records
    /// (HistoryTransferHost.ShelvedRecords) and the live-first switch, a cheap
    /// read of an already-published in-memory value.
    ///
    /// Report.Build computes the report; this host supplies the collected facts
    /// (name, office, version, time, records, live-first).
    /// </summary>
    internal static class TransferReportHost
    {
        /// <summary>Telemetry event names.</summary>
        internal const string ShownEvent = "TransferReportShown";
        internal const string SavedEvent = "TransferReportSaved";
        internal const string CopiedEvent = "TransferReportCopied";

        /// <summary>The fresh, complete report: every shelf row plus the live
        /// backup-first switch's current state.</summary>
        internal static UnificationReport Current()
        {
            var now = DateTimeOffset.Now;
            var context = new UnificationReportContext
            {
                PcName = Environment.MachineName ?? string.Empty,
                Office = string.Empty, // not captured
                AppVersion = AppVersion(),
                GeneratedUtcTicks = now.UtcDateTime.Ticks,
                LocalOffset = now.Offset,
                LiveFirst = NodeHealthReader.HistoryLiveFirst,
            };
            return UnificationReport.Build(HistoryTransferHost.ShelvedRecords(), context);
        }

        /// <summary>Logs one event with the schema and counts. Exceptions are
        /// swallowed: telemetry must never reach the caller or the UI.</summary>
        internal static void Log(string eventName, UnificationReport report, string kind)
        {
            try
            {
                if (report == null) return;
                App.LogTelemetry(eventName,
                    properties: new Dictionary<string, string>
                    {
                        ["schema"] = "unification-report-v1",
                        ["level"] = report.Level ?? string.Empty,
                        ["kind"] = kind ?? string.Empty,
                    },
                    measurements: new Dictionary<string, double>
                    {
                        ["devices"] = report.Devices.Count,
                        ["onDevices"] = report.OnDevices,
                        ["inUnified"] = report.InUnified,
                        ["waiting"] = report.Waiting,
                        ["notInUnified"] = report.NotInUnified,
                        ["noReasonOnRecord"] = report.Unexplained,
                    });
            }
            catch (Exception) { }
        }

        /// <summary>"Unification status &lt;PC&gt; &lt;YYYY-MM-DD&gt;"; the
        /// extension comes from the chosen format. No time of day; the date is
        /// when the report was built, not now.</summary>
        internal static string SuggestedFileName(UnificationReport report)
        {
            var local = new DateTime(report.Context.GeneratedUtcTicks, DateTimeKind.Utc).Add(report.Context.LocalOffset);
            var pc = string.IsNullOrWhiteSpace(report.Context.PcName) ? "PC" : report.Context.PcName;
            return "Unification status " + pc + " " + local.ToString("yyyy-MM-dd");
        }

        private static string AppVersion()
        {
            try
            {
                // The package identity's version; unreadable yields "".
                var v = Windows.ApplicationModel.Package.Current.Id.Version;
                return v.Major + "." + v.Minor + "." + v.Build + "." + v.Revision;
            }
            catch (Exception) { return string.Empty; }
        }
    }
}
