using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosLocal;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class CellChekTests
    {
        static readonly DateTime Now = new DateTime(2025, 6, 10, 15, 0, 0);
        static readonly string[] Columns = { "Number", "Date", "First_Name", "Last_Name", "DOB", "Cell_Image_OD", "Cell_Image_OS", "Delete" };

        static Dictionary<string, object> Row(int number, DateTime date, string last)
        {
            return new Dictionary<string, object>
            {
                { "Number", number }, { "Date", date }, { "First_Name", "Ann" }, { "Last_Name", last },
                { "DOB", new DateTime(1970, 1, 2) }, { "Cell_Image_OD", "C" + number.ToString("D8") + "_OD.jpg" },
                { "Cell_Image_OS", null }, { "Delete", false },
            };
        }

        static CellChekTransferPlan Plan(IReadOnlyList<CellChekExam> exams, string sentKey)
        {
            return CellChekTransferPlanner.Plan(exams, key => key == sentKey, Now, OptosLocalBackfillWindow.TrailingDays(30), true, null, null);
        }

        static string Sha(string path)
        {
            using (SHA256 sha = SHA256.Create()) return Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(path)));
        }

        // The connector's pass: tblKSS rows become exams, the plan sends today's pictures first, then the
        // history, and a picture already sent or outside the window is not sent; two exams filed at one
        // instant with the same picture file are one picture, kept under the lower exam number.
        [Fact]
        public void PlanSendsTodayFirstAndTellsIdenticalPicturesApart()
        {
            var rows = new[]
            {
                Row(12, Now.Date.AddHours(9), "Lee"), Row(11, Now.Date.AddHours(9), "Lee"),
                Row(13, Now.AddDays(-9), "Roe"), Row(14, Now.AddDays(-200), "Roe"), Row(15, Now.AddDays(-1), "Roe"),
            };
            IReadOnlyList<CellChekExam> exams = CellChekDatabase.ReadExams(Columns, rows);

            CellChekTransferPlan plan = Plan(exams, "cellchek|15|OD");

            Assert.Equal(new[] { "11 today", "12 today", "13 history" }, plan.Pending.Select(p => p.Exam.Number + (p.IsToday ? " today" : " history")));
            Assert.Equal((5, 1, 1), (plan.Pictures, plan.AlreadySent, plan.OutsideWindow));

            string folder = Path.Combine(Path.GetTempPath(), "cellchek-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (CellChekExam exam in exams)
                    File.WriteAllBytes(Path.Combine(folder, CellChekIdenticalPictures.PictureOf(exam, "OD")), new byte[] { 1, 2, (byte)(exam.Number == 12 ? 11 : exam.Number) });
                CellChekExam copy = exams.Single(e => e.Number == 12);
                IReadOnlyList<CellChekExam> siblings = CellChekIdenticalPictures.SiblingsOf(exams, copy, "OD");
                Assert.Equal(new[] { 11 }, siblings.Select(s => s.Number));
                var siblingShas = siblings.ToDictionary(s => s.Number, s => Sha(Path.Combine(folder, CellChekIdenticalPictures.PictureOf(s, "OD"))));

                CellChekIdenticalVerdict verdict = CellChekIdenticalPictures.Evaluate(copy, Sha(Path.Combine(folder, "C00000012_OD.jpg")), siblings, siblingShas);

                Assert.Equal((true, 11), (verdict.IsCopy, verdict.KeeperNumber));
                CellChekExam keeper = exams.Single(e => e.Number == 11);
                CellChekIdenticalVerdict kept = CellChekIdenticalPictures.Evaluate(keeper, siblingShas[11],
                    CellChekIdenticalPictures.SiblingsOf(exams, keeper, "OD"), new Dictionary<int, string> { { 12, siblingShas[11] } });
                Assert.Equal((false, 11, 12), (kept.IsCopy, kept.KeeperNumber, kept.CopyNumbers.Single()));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // An empty field in a row: no exam date drops the row, a missing name or birth date holds the picture.
        [Theory]
        [InlineData("Date", null)]
        [InlineData("Last_Name", CellChekParkReason.MissingName)]
        [InlineData("DOB", CellChekParkReason.MissingOrInvalidBirthDate)]
        public void EmptyFieldDropsOrHoldsThePicture(string field, CellChekParkReason? held)
        {
            Dictionary<string, object> row = Row(21, Now.AddHours(-1), "Lee");
            row[field] = null;

            IReadOnlyList<CellChekExam> exams = CellChekDatabase.ReadExams(Columns, new[] { row });
            CellChekTransferPlan plan = Plan(exams, null);

            Assert.Equal(held == null ? 0 : 1, exams.Count);
            Assert.Empty(plan.Pending);
            if (held != null) Assert.Equal(1, plan.Held[held.Value]);
        }

        // A database without the columns of a CellChek exam table is refused, not read as empty.
        [Fact]
        public void TableWithoutItsColumnsIsRefused()
        {
            Assert.Throws<CellChekFormatException>(() => CellChekDatabase.ReadExams(Columns.Where(c => c != "DOB"), new Dictionary<string, object>[0]));
        }
    }
}
