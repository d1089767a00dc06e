using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using Xunit;

namespace LORVIDEX.Tests.App
{
    /// <summary>
    /// KeratographConnectorService's pass over the station folder, minus its WinRT file calls: the catalog's rows
    /// (ParseDatabase; the rows are given here, no Jet file can be made), the arrivals against the keys already seen
    /// (PersistKnownKeysAsync), the plan (RunConnectorLoopAsync), and the exam lane reading each pending exam's
    /// file out of the exam folder (SendExamAsync: stat, settle, read, KeratographExamFile.Read).
    /// </summary>
    public sealed class FolderConnectorTests : IDisposable
    {
        static readonly DateTime Now = new DateTime(2025, 6, 10, 15, 0, 0);
        readonly string mFolder = Directory.CreateTempSubdirectory("kerato-station-").FullName;
        readonly OptosLocalSeenLedger mLedger = new OptosLocalSeenLedger("# keratograph-ledger v1");
        readonly KeratographExamFileSettle mSettle = new KeratographExamFileSettle();

        static readonly string[] PatientColumns = { "InternalID", "LastName", "FirstName", "DateOfBirth" };
        static readonly string[] ExamColumns = { "InternalID", "ExamID", "Eye", "DeviceNumber", "DateOfExam", "BitmapFile" };
        static readonly IReadOnlyDictionary<string, object>[] Patients =
        {
            new Dictionary<string, object> { { "InternalID", 1 }, { "LastName", "Lee" }, { "FirstName", "Ann" }, { "DateOfBirth", new DateTime(1970, 1, 2) } },
            new Dictionary<string, object> { { "InternalID", 2 }, { "LastName", "Roe" }, { "FirstName", "Bo" }, { "DateOfBirth", new DateTime(1980, 3, 4) } },
        };

        static IReadOnlyDictionary<string, object> Exam(int id, int patient, DateTime when, int device = 30) =>
            new Dictionary<string, object> { { "InternalID", patient }, { "ExamID", id }, { "Eye", 2 }, { "DeviceNumber", device }, { "DateOfExam", when }, { "BitmapFile", "EX" + id.ToString("D6") + ".CPR" } };

        static IReadOnlyList<KeratographExam> Catalog(params IReadOnlyDictionary<string, object>[] exams) =>
            KeratographDatabase.ReadExams(PatientColumns, Patients, ExamColumns, exams, out _);

        // A C3P exam file with one 8x6 PNG picture part, and its first `cut` bytes when it is still being written.
        static byte[] ExamFile(int cut = int.MaxValue)
        {
            byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
            byte[] png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }
                .Concat(BE(13)).Concat(Encoding.ASCII.GetBytes("IHDR")).Concat(BE(8)).Concat(BE(6)).Concat(new byte[] { 8, 2, 0, 0, 0 }).Concat(new byte[4])
                .Concat(BE(0)).Concat(Encoding.ASCII.GetBytes("IEND")).Concat(new byte[4]).ToArray();
            byte[] block = new byte[] { 0x21, 0x00 }.Concat(png).ToArray();
            byte[] file = Encoding.ASCII.GetBytes("C3P\0").Concat(BitConverter.GetBytes(1)).Concat(BitConverter.GetBytes(block.Length - 1)).Concat(block).ToArray();
            return file.Take(cut).ToArray();
        }

        string Put(KeratographExam exam, byte[] bytes, DateTime writtenUtc)
        {
            string path = Path.Combine(mFolder, exam.BitmapFile.Trim());
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTimeUtc(path, writtenUtc);
            return path;
        }

        // PersistKnownKeysAsync: the Keratograph keys of this read, the new ones among those seen before, each new one
        // not yet sent remembered in the ledger as an arrival; the known list is kept in a file for the next start.
        HashSet<string> Known(IReadOnlyList<KeratographExam> exams, HashSet<string> known)
        {
            var found = new HashSet<string>(exams.Where(e => e.IsKeratograph).Select(KeratographTransferItem.KeyOf), StringComparer.Ordinal);
            foreach (string key in KeratographArrivals.NewKeys(known, found))
                if (!mLedger.TryGet(key, out _)) KeratographArrivals.Remember(mLedger, key, DateTime.UtcNow.Ticks);
            string file = Path.Combine(mFolder, "known.txt");
            File.WriteAllText(file, KeratographArrivals.Serialize(Path.Combine(mFolder, "catalog.mdb"), found));
            return KeratographArrivals.TryParse(File.ReadAllText(file), Path.Combine(mFolder, "catalog.mdb"));
        }

        // RunConnectorLoopAsync's plan: ledger as "already sent", the window "today", the arrivals read back from the ledger.
        KeratographTransferPlan Plan(IReadOnlyList<KeratographExam> exams) =>
            KeratographTransferPlanner.Plan(exams, key => mLedger.TryGet(key, out _), key => KeratographLedger.IsNoPicture(mLedger, key),
                Now, OptosLocalBackfillWindow.Today, true, null, KeratographArrivals.Read(mLedger));

        // SendExamAsync up to the hand-over: the exam's file in the folder, its settle verdict, then its reading.
        string Look(KeratographTransferItem item, DateTime nowUtc)
        {
            var file = new FileInfo(Path.Combine(mFolder, item.Exam.BitmapFile.Trim()));
            if (!file.Exists) return "missing";
            KeratographSettleVerdict settle = mSettle.Observe(item.Key, file.Length, file.LastWriteTimeUtc.Ticks, nowUtc.Ticks);
            if (settle != KeratographSettleVerdict.Ready) return settle.ToString();
            KeratographExamFileResult read = KeratographExamFile.Read(File.ReadAllBytes(file.FullName));
            if (read.Kind == KeratographExamFileKind.Incomplete) mSettle.NotWhole(item.Key);
            return read.Kind == KeratographExamFileKind.PicturesPresent ? read.ToSend.Count + " picture" : read.Kind.ToString();
        }

        // The first read is the baseline: today's exam goes and an old one stays outside the window. Exams that turn
        // up in the catalog afterwards are sent whatever their date, and once they are sent, nothing else is planned.
        [Fact]
        public void PassPlansExactlyTheExamsNewToTheFolder()
        {
            var first = Catalog(Exam(101, 1, Now.Date.AddHours(9)), Exam(102, 2, Now.AddDays(-200)), Exam(103, 2, Now.Date.AddHours(10), device: 20));
            HashSet<string> known = Known(first, null);
            KeratographTransferPlan plan = Plan(first);
            Assert.Equal(new[] { "keratograph|101 today" }, plan.Pending.Select(p => p.Key + (p.IsToday ? " today" : " history")));
            Assert.Equal((2, 1, 1), (plan.Exams, plan.NotKeratograph, plan.OutsideWindow));
            DateTime nowUtc = DateTime.UtcNow;
            Put(plan.Pending[0].Exam, ExamFile(), nowUtc.AddMinutes(-10));
            Assert.Equal("1 picture", Look(plan.Pending[0], nowUtc));
            KeratographLedger.RecordExamDone(mLedger, "keratograph|101", 100, 0, new string('a', 64), nowUtc.Ticks);

            var second = Catalog(Exam(101, 1, Now.Date.AddHours(9)), Exam(102, 2, Now.AddDays(-200)), Exam(103, 2, Now.Date.AddHours(10), device: 20),
                Exam(104, 1, Now.AddDays(-40)), Exam(105, 2, Now.Date.AddHours(14)));
            Known(second, known);
            plan = Plan(second);

            Assert.Equal(new[] { "keratograph|105 today", "keratograph|104 history" }, plan.Pending.Select(p => p.Key + (p.IsToday ? " today" : " history")));
            Assert.Equal((1, 1), (plan.AlreadySent, plan.OutsideWindow));
            Assert.Equal(new[] { "missing", "missing" }, plan.Pending.Select(p => Look(p, nowUtc)));
            foreach (KeratographTransferItem item in plan.Pending)
            {
                Put(item.Exam, ExamFile(), nowUtc.AddMinutes(-5));
                Assert.Equal("1 picture", Look(item, nowUtc));
                KeratographLedger.RecordExamDone(mLedger, item.Key, 100, 0, new string('b', 64), nowUtc.Ticks);
            }
            plan = Plan(second);
            Assert.Empty(plan.Pending);
            Assert.Equal(new[] { "keratograph|104", "keratograph|105" }, KeratographArrivals.Settled(KeratographArrivals.Read(mLedger), plan.Evaluated).OrderBy(k => k));
            // A known list kept for another catalog is not this one's: the next read is a baseline again.
            Assert.Null(KeratographArrivals.TryParse(KeratographArrivals.Serialize(@"D:\TOPO\catalog.mdb", known), Path.Combine(mFolder, "catalog.mdb")));
        }

        // The exam file still being written: a first look waits, a read that finds it cut short is marked not whole
        // so its unchanged bytes are never taken as ready, and only the finished file is read and sent. A file that
        // never stops changing is given up after 30 minutes.
        [Fact]
        public void HalfWrittenExamFileIsNotSentYet()
        {
            KeratographTransferItem item = Plan(Catalog(Exam(105, 2, Now.Date.AddHours(14)))).Pending.Single();
            DateTime t = DateTime.UtcNow;
            Put(item.Exam, ExamFile(cut: 30), t);

            Assert.Equal("Wait", Look(item, t.AddSeconds(1)));
            Assert.Equal("Incomplete", Look(item, t.AddSeconds(6)));
            Assert.Equal("Wait", Look(item, t.AddSeconds(11)));
            Assert.Equal("Wait", Look(item, t.AddMinutes(3)));

            Put(item.Exam, ExamFile(), t.AddMinutes(3));
            Assert.Equal("Wait", Look(item, t.AddMinutes(3).AddSeconds(1)));
            Assert.Equal("1 picture", Look(item, t.AddMinutes(3).AddSeconds(6)));

            var growing = new KeratographExamFileSettle();
            Assert.Equal(KeratographSettleVerdict.Wait, growing.Observe(item.Key, 10, t.Ticks, t.Ticks));
            Assert.Equal(KeratographSettleVerdict.GaveUp, growing.Observe(item.Key, 20, t.AddMinutes(30).Ticks, t.AddMinutes(30).Ticks));
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }
    }
}
