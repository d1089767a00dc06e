using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Tests.Agent;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class OptosTests
    {
        const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        static MonacoFileObservation Obs(string path, long size) { return new MonacoFileObservation(path, size, 5000); }

        // OptosLocal: the store scan plans new, stable, in-window files newest first, and a file recorded in the
        // ledger (after a save/load round trip, as the connector persists it) is not planned again.
        [Fact]
        public void MonacoScanPlansStableNewFilesAndLedgerRoundTripStopsRepeats()
        {
            var today = @"ANNA.20260310101500000\S1\";
            var current = new List<MonacoFileObservation>
            {
                Obs(today + "a.dcm", 100),
                Obs(@"ANNA.20260309090000000\S1\b.dcm", 200),          // yesterday
                Obs(@"ANNA.20260310101500000\Headers\h.dcm", 10),      // header folder: never
                Obs(@"OLD.20250101000000000\S\x.dcm", 10),             // outside the window
                Obs(today + "new.dcm", 50),                            // first sighting: still landing
                Obs(today + "done.dcm", 70),                           // already in the ledger
            };
            var previous = current.Where(o => !o.RelativePath.EndsWith("new.dcm"))
                .ToDictionary(o => o.RelativePath, o => o, StringComparer.OrdinalIgnoreCase);
            var ledger = new OptosLocalSeenLedger();
            ledger.Add(today + "done.dcm", 70, 5000, Sha, 1);
            long now = new DateTime(2026, 3, 10, 12, 0, 0).Ticks;
            var window = OptosLocalBackfillWindow.TrailingDays(1);

            var plan = MonacoStoreScanner.Plan(current, previous, ledger, window, now, 10);

            Assert.Equal(new[] { today + "a.dcm", @"ANNA.20260309090000000\S1\b.dcm" }, plan.Candidates.Select(c => c.RelativePath));
            Assert.Equal(new DateTime(2026, 3, 10, 10, 15, 0), plan.Candidates[0].CapturedLocal);
            Assert.Equal(4, plan.InWindowTotal);
            Assert.Equal(1, plan.AlreadyIngested);
            Assert.Equal(1, plan.SkippedUnstable);

            ledger.Add(today + "a.dcm", 100, 5000, Sha, 2);
            OptosLocalSeenLedger reloaded;
            Assert.True(OptosLocalSeenLedger.TryDeserialize(ledger.Serialize(), out reloaded));
            var again = MonacoStoreScanner.Plan(current, previous, reloaded, window, now, 10);
            Assert.Equal(new[] { @"ANNA.20260309090000000\S1\b.dcm" }, again.Candidates.Select(c => c.RelativePath));
            Assert.Equal(2, again.AlreadyIngested);
        }

        // A damaged snapshot is refused with the reader's own format error, naming what was wrong.
        [Theory]
        [InlineData(100, 0, "Truncated database")]
        [InlineData(2048, 0, "header signature")]
        [InlineData(4096, 2, "Access 2007")]
        public void JetReaderRefusesDamagedDatabase(int length, int version, string expected)
        {
            var bytes = new byte[length];
            if (version > 0)
            {
                bytes[1] = 1;
                Encoding.ASCII.GetBytes("Standard Jet DB").CopyTo(bytes, 4);
                bytes[20] = (byte)version;
            }

            var error = Assert.Throws<JetFormatException>(() => JetMdbReader.Read(bytes, new[] { "Patients" }));
            Assert.Contains(expected, error.Message);
        }

        // A ledger file with the wrong header or a broken middle row is refused whole; a torn last row (no newline)
        // is dropped and the complete rows are kept.
        [Theory]
        [InlineData("# other v1\n", false, 0)]
        [InlineData("# optos-local-ledger v1\na.dcm\t1\t2\t" + Sha + "\t3\nb.dcm\tX\t2\t" + Sha + "\t3\nc.dcm\t1\t2\t" + Sha + "\t3\n", false, 0)]
        [InlineData("# optos-local-ledger v1\na.dcm\t1\t2\t" + Sha + "\t3\nb.dcm\t1\t2\t01", true, 1)]
        public void LedgerLoadRefusesDamageButKeepsRowsBeforeATornEnd(string text, bool loads, int rows)
        {
            OptosLocalSeenLedger ledger;
            Assert.Equal(loads, OptosLocalSeenLedger.TryDeserialize(text, out ledger));
            Assert.Equal(rows, loads ? ledger.Count : 0);
        }

        static CloudImageFact Fact(int hour, int minute, string device, string modality = "Color Photo")
        {
            return new CloudImageFact(Guid.NewGuid(), new DateTime(2026, 3, 10, hour, minute, 0), "OD", modality, device);
        }

        // OptosAdvance browse and catch-up: only Optos photos near the visit count; a partial visit reads "1 of 2";
        // the catch-up may skip a visit only when the cloud also covers the photos this PC may have added.
        [Fact]
        public void BrowseCountsCloudMatchesAndCatchUpCountsOwnCopiesIn()
        {
            var visitAt = new DateTime(2026, 3, 10, 10, 15, 0);
            var facts = new List<CloudImageFact>
            {
                Fact(10, 16, "Optos California"),
                Fact(10, 15, "Optos Monaco", "Optical Coherence Tomography"),
                Fact(10, 15, "Topcon Maestro"),
                Fact(11, 0, "Optos California"),
            };
            CloudImageFact first;
            int matched = OptosAdvanceBrowse.CountCloudMatches(facts, 2, visitAt, null, out first);
            var row = new OptosAdvanceVisitBrowseRow(
                new OptosAdvanceVisitRow(1, "1.2.3", "Lee", "Anna", "P1", null, "F", visitAt, 2, "CLINIC"), 0)
            {
                CloudPresence = OptosAdvanceBrowse.PresenceFor(matched, 2),
                CloudMatchedPhotos = matched,
                CloudMatchSource = first.DeviceName,
            };

            Assert.Equal(1, matched);
            Assert.Equal(OptosAdvanceVisitStatus.Partial, row.Status);
            Assert.Equal("1 of 2 in DradeZa · Optos California", OptosAdvanceBrowse.StatusText(row));

            facts.Add(Fact(10, 14, "Optos P200DTx"));
            Assert.True(OptosAdvanceCatchUpGate.IsWholeVisitInCloud(facts, 2, visitAt, false, 0));
            Assert.False(OptosAdvanceCatchUpGate.IsWholeVisitInCloud(facts, 2, visitAt, false, 1));
        }

        // The catch-up never believes the cloud for a visit this PC copied part of, or one with no capture time.
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void CatchUpGateRefusesWhatItCannotCheck(bool copiedPart, bool hasCaptureTime)
        {
            var facts = new[] { Fact(10, 15, "Optos California"), Fact(10, 16, "Optos California") };
            DateTime? at = hasCaptureTime ? new DateTime(2026, 3, 10, 10, 15, 0) : null;
            Assert.False(OptosAdvanceCatchUpGate.IsWholeVisitInCloud(facts, 2, at, copiedPart, 0));
        }

        // OptosAdvance history walk: a copy still in Working\ counts against the budget at every check, not only the first.
        [Fact]
        public async Task HistoryCopyStillInWorkingCountsAtEveryBudgetCheck()
        {
            var service = AlbeRo.Classes.OptosAdvanceConnectorService.Instance;
            var tracked = (Dictionary<string, long>)service.GetType().GetField("mHistoryInWorking",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(service);
            string name = "optos-walk-" + Guid.NewGuid().ToString("N");
            string copy = Path.GetFullPath(name + ".dcm");   // no Working folder chosen here: the copy's path is relative
            File.WriteAllBytes(copy, new byte[] { 1 });
            try
            {
                lock (tracked) tracked[name + ".stage"] = DateTime.UtcNow.Ticks;
                Assert.Equal(1, await (Task<int>)Internal.Call(service, "CountHistoryStillInWorkingAsync"));
                Assert.Equal(1, await (Task<int>)Internal.Call(service, "CountHistoryStillInWorkingAsync"));
            }
            finally
            {
                lock (tracked) tracked.Remove(name + ".stage");
                File.Delete(copy);
            }
        }
    }
}
