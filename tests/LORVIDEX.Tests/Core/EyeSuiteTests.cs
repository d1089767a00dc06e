using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosLocal;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class EyeSuiteTests
    {
        static readonly DateTime When = new DateTime(2025, 3, 4, 10, 11, 12);
        static readonly string Db = EyeSuiteLedger.DatabaseIdFromPatientUuid("5b1e-77aa-patient-one");

        static string Unit(params uint[] exams)
        {
            return EyeSuiteLedger.KeyFor(Db, exams.Select(e => new EyeSuiteUnitExamRef(e, e % 2 == 1 ? "OD" : "OS", When, 7)));
        }

        // The connector's ledger across a restart: a sent printout and one handled without a send are
        // written to the ledger file, read back, and still name their database and exams.
        [Fact]
        public void LedgerFileKeepsSentPrintoutsOfThisDatabase()
        {
            Assert.Equal(Db, EyeSuiteLedger.DatabaseIdFromPatientUuid("  5B1E-77AA-Patient-One "));
            string sent = Unit(101, 102), skipped = Unit(103);
            OptosLocalSeenLedger ledger = EyeSuiteLedger.NewLedger();
            EyeSuiteLedger.RecordSend(ledger, sent, 4096, 1234, new string('A', 64), 500);
            Assert.True(EyeSuiteLedger.RememberHandledWithoutSend(ledger, skipped, 600));
            Assert.False(EyeSuiteLedger.RememberHandledWithoutSend(ledger, skipped, 700));

            string path = Path.Combine(Path.GetTempPath(), "eyesuite-" + Guid.NewGuid().ToString("N") + ".tsv");
            try
            {
                File.WriteAllText(path, ledger.Serialize());
                Assert.True(EyeSuiteLedger.TryDeserialize(File.ReadAllText(path), out OptosLocalSeenLedger reread));
                Dictionary<string, EyeSuiteLedgerFact> facts = EyeSuiteLedger.Snapshot(reread);

                EyeSuiteLedgerFact fact = facts[sent];
                Assert.Equal((false, 4096L, 1234L, new string('a', 64), 500L),
                    (fact.HandledWithoutSend, fact.RecordBytes, fact.RowFingerprint, fact.ContentSha256, fact.IngestedUtcTicks));
                Assert.True(facts[skipped].HandledWithoutSend);
                Assert.Null(facts[skipped].ContentSha256);

                Assert.True(EyeSuiteLedger.TryParseUnitKey(sent, out string db, out IReadOnlyList<EyeSuiteUnitExamRef> exams));
                Assert.Equal(Db, db);
                Assert.Equal(new[] { "101-OD@7", "102-OS@7" }, exams.Select(e => e.ExamKey + "-" + e.Eye + "@" + e.PatientKey));
                Assert.All(exams, e => Assert.Equal(When, e.Timestamp));

                Assert.False(EyeSuiteLedger.IsLedgerMissing(facts.Keys, Db, true));
                Assert.True(EyeSuiteLedger.IsLedgerMissing(facts.Keys, EyeSuiteLedger.DatabaseIdFromPatientUuid("another-db"), true));
            }
            finally
            {
                File.Delete(path);
            }
        }

        // What the ledger file may hold after an upgrade or an accident: an old v1 file is carried over
        // without its fingerprints, a foreign file is refused, and an emptied one reads as a lost ledger.
        [Theory]
        [InlineData("v1", true, false)]
        [InlineData("foreign", false, false)]
        [InlineData("emptied", true, true)]
        public void LedgerFileVariants(string variant, bool accepted, bool missing)
        {
            string row = Unit(101) + "\t4096\t1234\t" + new string('b', 64) + "\t500\n";
            string text = variant == "v1" ? EyeSuiteLedger.HeaderV1 + "\n" + row
                : variant == "foreign" ? OptosLocalSeenLedger.VersionHeader + "\n" + row
                : "";

            Assert.Equal(accepted, EyeSuiteLedger.TryDeserialize(text, out OptosLocalSeenLedger ledger));
            if (!accepted) return;
            Dictionary<string, EyeSuiteLedgerFact> facts = EyeSuiteLedger.Snapshot(ledger);
            Assert.Equal(missing, EyeSuiteLedger.IsLedgerMissing(facts.Keys, Db, true));
            if (variant == "v1") Assert.Equal((4096L, 0L), (facts[Unit(101)].RecordBytes, facts[Unit(101)].RowFingerprint));
        }

        // A database with no patient yet has no identity of its own; the server names it instead.
        [Fact]
        public void EmptyDatabaseTakesItsIdentityFromTheServer()
        {
            Assert.Null(EyeSuiteLedger.DatabaseIdFromPatientUuid("  "));
            string byServer = EyeSuiteLedger.DatabaseIdFromServer("EyeSuite-PC", 3306, "EyeSuite");
            Assert.Equal(byServer, EyeSuiteLedger.DatabaseIdFromServer("eyesuite-pc ", 3306, "eyesuite"));
            Assert.NotEqual(byServer, EyeSuiteLedger.DatabaseIdFromServer("eyesuite-pc", 3307, "eyesuite"));
            Assert.Throws<ArgumentException>(() => EyeSuiteLedger.KeyFor(null, new EyeSuiteUnitExamRef[0]));
        }
    }
}
