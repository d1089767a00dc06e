using System;
using System.Linq;
using LORVIDEX.Core.Transfers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class TransfersTests
    {
        static readonly UnificationReportContext Context = new UnificationReportContext
        {
            PcName = "FRONT-DESK",
            GeneratedUtcTicks = new DateTime(2026, 3, 10, 9, 0, 0, DateTimeKind.Utc).Ticks,
        };

        static HistoryTransferRecord Record(string connector, string lane, int listed, int came, int already, int pending, string state)
        {
            return new HistoryTransferRecord(connector, lane)
            {
                State = state, Window = "30d", Listed = listed, Came = came, AlreadyThere = already, Pending = pending,
            };
        }

        // Two finished lanes, one with files left behind: the headline sums both lanes in words, the level is
        // "gaps", and every left-behind file is named with its reason on its own device line.
        [Fact]
        public void ReportSumsLanesAndNamesWhatDidNotCome()
        {
            var optos = Record("OptosAdvance", "photo", 1000, 600, 300, 0, "complete");
            optos.MissingFiles = 4;
            optos.SetSkipped(TransferReasons.NotAnImage, 2);
            optos.SetSkipped("vendorLocked", 1);
            var imagenet = Record("ImageNet5", "oct", 250, 250, 0, 0, "complete");

            var report = UnificationReport.Build(new[] { optos, null, imagenet }, Context);

            Assert.Equal(UnificationReport.LevelGaps, report.Level);
            Assert.Equal("1,150 of 1,250 images in Unified", report.Headline);
            Assert.Equal("92%", report.PercentWords);
            Assert.Equal("7 not sent, 93 unaccounted for", report.Detail);
            Assert.Equal(new[] { "Optos Advance", "IMAGEnet OCT scans" }, report.Devices.Select(d => d.Name));
            Assert.Equal(new[] { "4 not on this PC's disk", "2 not images", "1 vendorLocked" },
                report.Devices[0].Reasons.Select(r => r.Words));
            Assert.Equal(1250, (int)JObject.Parse(report.ToJson())["totals"]["onDevices"]);
        }

        // No lanes at all, a lane still running with no rate measured yet, and a finished lane whose counts overlap
        // (more reached than listed) each read honestly rather than as a bare zero or a hidden negative.
        [Theory]
        [InlineData(0, 0, 0, "nothing", "No history transfer yet", "")]
        [InlineData(10, 4, 6, "running", "4 of 10 images in Unified", "Running")]
        [InlineData(10, 12, 0, "gaps", "12 of 10 images in Unified", "Counts overlap by 2")]
        public void ReportReadsEmptyRunningAndOverlappingCounts(int listed, int came, int pending, string level, string headline, string detail)
        {
            var records = listed == 0 && pending == 0
                ? new HistoryTransferRecord[0]
                : new[] { Record("Cirrus", "oct", listed, came, 0, pending, pending > 0 ? "snapshot" : "complete") };

            var report = UnificationReport.Build(records, Context);

            Assert.Equal(new[] { level, headline, detail }, new[] { report.Level, report.Headline, report.Detail });
        }
    }
}
