using System;
using System.Reflection;
using AlbeRo.Classes;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using Xunit;

namespace LORVIDEX.Tests.App
{
    /// <summary>
    /// The device connectors' decisions, minus their WinRT file and settings calls: the HEYEX pass's twin check
    /// (HeyexConnectorService.SkipTwinOrCloudDuplicateAsync and RecordTwinSkip, after a first copy was converted
    /// and its fingerprint kept), the CIRRUS working-file marker as SaveOrigin reads it, and Optos Advance's
    /// "Import again" plan (ImportStudiesAsync with reimport).
    /// </summary>
    public sealed class ConnectorTests
    {
        static HeyexScanFingerprint Scan(int sid, long now) => HeyexTwinSeriesPolicy.Fingerprint(sid, 7, 31,
            HeyexTwinSeriesPolicy.PatientKeyFor("P-100", "Lee", "Ann", new DateTime(1970, 1, 2)), "OD", 3, 49, 812_000L, now - 1000,
            new DateTime(2025, 6, 10, 9, 30, 12, DateTimeKind.Utc), HeyexExamTimeSource.ExamTimeChunk, "0123456789abcdef0123456789abcdef", now);

        // HEYEX holds one scan under SIDs 501 and 502: 501 is converted (ledger row and kept fingerprint), then the
        // ordinary pass meets 502 and skips it as 501's twin; the twin reason is a decision, not owed a retry.
        // The manual lane still saves it.
        [Fact]
        public void HeyexPassSkipsTheSecondCopyOfAScanAsTwin()
        {
            long now = DateTime.UtcNow.Ticks;
            var ledger = new HeyexLedger();
            var saved = new HeyexSavedScans();
            HeyexScanFingerprint first = Scan(501, now);
            ledger.Record(501, first.SdbSizeBytes, first.SdbLastWriteUtcTicks, "aa", HeyexLedgerOutcome.Converted, null, now);
            Assert.True(saved.Record(first));

            HeyexTwinDecision twin = HeyexTwinSeriesPolicy.Decide(Scan(502, now), saved, ledger, HeyexTwinLane.Live);
            Assert.Equal((HeyexTwinOutcome.SkipAsTwin, 501), (twin.Outcome, twin.TwinOfSid));
            HeyexLedgerRow row = ledger.Record(502, first.SdbSizeBytes, first.SdbLastWriteUtcTicks, "aa", HeyexLedgerOutcome.Skipped,
                HeyexTwinSeriesPolicy.TwinReason(twin.TwinOfSid), now);
            Assert.False(HeyexOwedPolicy.IsOwed(row));
            Assert.Equal(HeyexTwinOutcome.SaveManualTwin, HeyexTwinSeriesPolicy.Decide(Scan(502, now), saved, ledger, HeyexTwinLane.Manual).Outcome);
            // A copy whose pixels differ is another scan and is converted.
            HeyexScanFingerprint other = Scan(503, now);
            other.PixelHash = "ffffffffffffffffffffffffffffffff";
            Assert.Equal(HeyexTwinOutcome.Save, HeyexTwinSeriesPolicy.Decide(other, saved, ledger, HeyexTwinLane.Live).Outcome);
        }

        // The CIRRUS connector names its working files with its marker; the saves and the store eviction tell the
        // connector from the name by SaveOrigin's markers.
        [Fact]
        public void CirrusWorkingNamesCarryTheMarkerSaveOriginReads()
        {
            FieldInfo field = typeof(CirrusConnectorService).GetField("WorkingNameMarker", BindingFlags.NonPublic | BindingFlags.Static);
            string marker = (string)field.GetRawConstantValue();
            Assert.Equal("cirrus", SaveOrigin.ConnectorOf("cirrus-0123456789abcdef" + marker + "opt.dcm"));
        }

        // A visit whose photo this PC copied before: a plain import finds nothing to copy (AlreadyImported),
        // "Import again" (reimport: no copies counted) copies the photo again.
        [Fact]
        public void OptosAdvanceImportAgainCopiesACopiedVisitAgain()
        {
            var rows = new[] { new OptosAdvanceIndexRow { Id = 11, StudyDbId = 4, FilePath = @"D:\OptosAdvance\Database\2025\06\img11.jpg" } };
            var copies = new OptosLocalSeenLedger();
            copies.Add(IndexBackfillPlanner.LedgerKeyFor(@"D:\OptosAdvance\Database", rows[0].FilePath, false, null), 100, 1, new string('a', 64), 1);

            Assert.Empty(OptosAdvanceIndexPlanner.Plan(rows, 0L, @"D:\OptosAdvance\Database", copies, false, null).Candidates);
            OptosAdvanceIndexPlan again = OptosAdvanceIndexPlanner.Plan(rows, 0L, @"D:\OptosAdvance\Database", new OptosLocalSeenLedger(), false, null);
            Assert.Equal(11, Assert.Single(again.Candidates).Row.Id);
        }
    }
}
