/*
 * Turns the rows of the tblKSS exam table in a Jet database snapshot into CellChekExam objects
 * with per-eye results. The snapshot overload finds the table and passes its column names and rows
 * to the second overload. That overload first checks that the required columns exist, then
 * converts each row through the Raw, Text, Int, Date and Bool helpers. Each row yields up to two
 * eye results, one per eye code, built from columns that carry the code as a suffix, and pachy
 * region readings are read only for pachy-only exams. A missing table or column throws
 * CellChekFormatException, while bad values in single cells become null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// Thrown when the database lacks the exam table or one of its required columns.
    /// </summary>
    public sealed class CellChekFormatException : Exception
    {
        public CellChekFormatException(string message) : base(message) { }
    }

    /// <summary>
    /// Values of one eye from one exam row; each nullable value is null when its column is absent,
    /// empty or not convertible.
    /// </summary>
    public sealed class CellChekEyeResult
    {
        public string Eye { get; internal set; }

        public string CellImageFile { get; internal set; }

        public string EyeImageFile { get; internal set; }

        public string OverlayFile { get; internal set; }

        public string ResultFile { get; internal set; }

        public string GraphFile { get; internal set; }

        public string AreaFile { get; internal set; }

        public string PachyFile { get; internal set; }

        public string PhotoMode { get; internal set; }

        public string Position { get; internal set; }

        public int? Magnification { get; internal set; }

        public string SizeClass { get; internal set; }

        public string AnalysisMethod { get; internal set; }

        public DateTime? AnalysisDate { get; internal set; }

        public IReadOnlyList<CellChekPachyReading> PachyReadings { get; internal set; }
            = new CellChekPachyReading[0];

        public int? PachyMicrons { get; internal set; }

        public int? CellDensity { get; internal set; }

        public int? CoefficientOfVariation { get; internal set; }

        public int? Hexagonality { get; internal set; }

        public int? CellCount { get; internal set; }

        public int? MaxCellArea { get; internal set; }

        public int? MinCellArea { get; internal set; }

        public int? AverageCellArea { get; internal set; }

        public int? CellAreaStandardDeviation { get; internal set; }

        /// <summary>
        /// Decides which eyes ReadExams keeps and which eyes PicturesOfThisEyeNearby counts.
        /// </summary>
        public bool HasCellImage
        {
            get { return !string.IsNullOrWhiteSpace(CellImageFile); }
        }

        /// <summary>
        /// Requires both an analysis date and a method, and a method of Unanalyzed in any letter
        /// case does not count.
        /// </summary>
        public bool IsAnalyzed
        {
            get
            {
                return AnalysisDate.HasValue && !string.IsNullOrWhiteSpace(AnalysisMethod)
                    && !string.Equals(AnalysisMethod.Trim(), "Unanalyzed", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// One row of the exam table; rows without a number or a date never become exams.
    /// </summary>
    public sealed class CellChekExam
    {
        public int Number { get; internal set; }

        public DateTime ExamDate { get; internal set; }

        public string Mode { get; internal set; }

        public string CellChekPatientId { get; internal set; }

        public string FirstName { get; internal set; }

        public string LastName { get; internal set; }

        public string Gender { get; internal set; }

        public DateTime? DateOfBirth { get; internal set; }

        public string Operator { get; internal set; }

        public string Doctor { get; internal set; }

        public string StudyId { get; internal set; }

        /// <summary>
        /// True only when the Delete cell holds a boolean true.
        /// </summary>
        public bool Deleted { get; internal set; }

        /// <summary>
        /// Compared ignoring case; it decides whether ReadExams reads the region pachy columns for
        /// each eye.
        /// </summary>
        public bool IsPachyOnly
        {
            get { return string.Equals(Mode, "Pachy", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Holds only eyes with a cell image or a pachy file, so it has zero, one or two entries,
        /// with OD first.
        /// </summary>
        public IReadOnlyList<CellChekEyeResult> Eyes { get; internal set; } = new CellChekEyeResult[0];
    }

    public static class CellChekDatabase
    {
        public const string ExamTable = "tblKSS";

        /// <summary>
        /// Each code is the suffix of the per-eye column names, for example Cell_Image_OD, and
        /// their order sets the order of Eyes.
        /// </summary>
        private static readonly string[] EyeCodes = new[] { "OD", "OS" };

        public static readonly IReadOnlyList<string> RequiredTables = new[] { ExamTable };

        /// <summary>
        /// Each region prefixes a pair of columns per eye, such as Center(AVE)_OD and
        /// Center(NUM)_OD.
        /// </summary>
        public static readonly IReadOnlyList<string> PachyRegions
            = new[] { "Center", "Superior", "Nasal", "Inferior", "Temporal" };

        /// <summary>
        /// A null snapshot throws ArgumentNullException, and a missing exam table throws
        /// CellChekFormatException.
        /// </summary>
        public static IReadOnlyList<CellChekExam> ReadExams(JetMdbSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            JetTableData table;
            if (!snapshot.TryGetTable(ExamTable, out table))
            {
                throw new CellChekFormatException(
                    "The database has no " + ExamTable + " table, so it is not a CellChek database.");
            }

            return ReadExams(table.ColumnNames, table.Rows);
        }

        public static IReadOnlyList<CellChekExam> ReadExams(
            IEnumerable<string> columnNames, IEnumerable<IReadOnlyDictionary<string, object>> rows)
        {
            // The column check ignores case, but each row lookup depends on the comparer of that
            // row's own dictionary; with null column names every required column counts as
            // missing.
            var columns = new HashSet<string>(columnNames ?? Enumerable.Empty<string>(),
                                              StringComparer.OrdinalIgnoreCase);
            // Only these columns are required; any other column that is absent simply reads as
            // null.
            foreach (var required in new[] { "Number", "Date", "First_Name", "Last_Name", "DOB",
                                             "Cell_Image_OD", "Cell_Image_OS", "Delete" })
            {
                if (!columns.Contains(required))
                {
                    throw new CellChekFormatException("The " + ExamTable + " table has no " + required
                        + " column.");
                }
            }

            var exams = new List<CellChekExam>();
            foreach (var row in rows ?? Enumerable.Empty<IReadOnlyDictionary<string, object>>())
            {
                // Rows whose Number or Date is missing or not convertible are skipped without
                // error.
                var number = Int(row, "Number");
                var examDate = Date(row, "Date");
                if (!number.HasValue || !examDate.HasValue)
                {
                    continue;
                }

                var exam = new CellChekExam
                {
                    Number = number.Value,
                    ExamDate = examDate.Value,
                    Mode = Text(row, "Mode"),
                    CellChekPatientId = Text(row, "Patient_ID"),
                    FirstName = Text(row, "First_Name"),
                    LastName = Text(row, "Last_Name"),
                    Gender = Text(row, "Gender"),
                    DateOfBirth = Date(row, "DOB"),
                    Operator = Text(row, "Operator"),
                    Doctor = Text(row, "Doctor"),
                    StudyId = Text(row, "StudyID"),
                    Deleted = Bool(row, "Delete")
                };

                var eyes = new List<CellChekEyeResult>();
                foreach (var eye in EyeCodes)
                {
                    var e = new CellChekEyeResult
                    {
                        Eye = eye,
                        CellImageFile = Text(row, "Cell_Image_" + eye),
                        EyeImageFile = Text(row, "Eye_Image_" + eye),
                        OverlayFile = Text(row, "Analysis_FN_" + eye),
                        ResultFile = Text(row, "Analysis_Result_" + eye),
                        GraphFile = Text(row, "Graph_FN_" + eye),
                        AreaFile = Text(row, "Analysis_Area_" + eye),
                        PachyFile = Text(row, "Pachy_FN_" + eye),
                        PhotoMode = Text(row, "Photo_Mode_" + eye),
                        Position = Text(row, "Position_" + eye),
                        Magnification = Int(row, "Magnification_" + eye),
                        SizeClass = Text(row, "SML_" + eye),
                        AnalysisMethod = Text(row, "Analysis_Method_" + eye),
                        AnalysisDate = Date(row, "Analysis_Date_" + eye),
                        PachyMicrons = Int(row, "Pachy_" + eye),
                        CellDensity = Int(row, "CD_" + eye),
                        CoefficientOfVariation = Int(row, "CV_" + eye),
                        Hexagonality = Int(row, "HEX_" + eye),
                        CellCount = Int(row, "NUM_" + eye),
                        MaxCellArea = Int(row, "MAX_" + eye),
                        MinCellArea = Int(row, "MIN_" + eye),
                        AverageCellArea = Int(row, "AVE_" + eye),
                        CellAreaStandardDeviation = Int(row, "SD_" + eye),
                        PachyReadings = exam.IsPachyOnly ? PachyReadingsOf(row, eye)
                            : new CellChekPachyReading[0]
                    };
                    // An eye with neither a cell image nor a pachy file is left out of Eyes, even
                    // when its other columns hold values.
                    if (e.HasCellImage || !string.IsNullOrWhiteSpace(e.PachyFile))
                    {
                        eyes.Add(e);
                    }
                }

                exam.Eyes = eyes;
                exams.Add(exam);
            }

            return exams;
        }

        /// <summary>
        /// Builds one reading per region whose average is positive, and a missing or unconvertible
        /// count becomes 0; for example Center(AVE)_OS of 540 with no Center(NUM)_OS gives a Center
        /// reading of 540 with count 0, while a region average of 0 is skipped.
        /// </summary>
        private static IReadOnlyList<CellChekPachyReading> PachyReadingsOf(
            IReadOnlyDictionary<string, object> row, string eye)
        {
            var readings = new List<CellChekPachyReading>();
            foreach (var region in PachyRegions)
            {
                var average = Int(row, region + "(AVE)_" + eye) ?? 0;
                if (average <= 0)
                {
                    continue;
                }

                readings.Add(new CellChekPachyReading(region, average, Int(row, region + "(NUM)_" + eye) ?? 0));
            }

            return readings;
        }

        /// <summary>
        /// A missing column, a null row, a null value and DBNull all become null, so the typed
        /// helpers test a single case.
        /// </summary>
        private static object Raw(IReadOnlyDictionary<string, object> row, string column)
        {
            object value;
            return row == null || !row.TryGetValue(column, out value) || value == null || value is DBNull
                ? null : value;
        }

        /// <summary>
        /// Converts with the invariant culture and trims, so a cell holding only spaces reads as
        /// null.
        /// </summary>
        private static string Text(IReadOnlyDictionary<string, object> row, string column)
        {
            var value = Raw(row, column);
            if (value == null)
            {
                return null;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional numbers to the nearest even integer, so 2.5 becomes 2
        /// and 3.5 becomes 4; text such as 12.0, values outside the int range and unconvertible
        /// types become null instead of throwing.
        /// </summary>
        private static int? Int(IReadOnlyDictionary<string, object> row, string column)
        {
            var value = Raw(row, column);
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only cells that already hold a DateTime count; text or numbers read as null.
        /// </summary>
        private static DateTime? Date(IReadOnlyDictionary<string, object> row, string column)
        {
            var value = Raw(row, column) as DateTime?;
            if (value == null)
            {
                return null;
            }

            var local = value.Value;
            // Rounds to the nearest whole second, with halves going up, and keeps the Kind; for
            // example 10:15:30.5 becomes 10:15:31 and 10:15:30.4 becomes 10:15:30.
            const long ticksPerSecond = 10000000L;
            return new DateTime(
                ((local.Ticks + (ticksPerSecond / 2)) / ticksPerSecond) * ticksPerSecond,
                local.Kind);
        }

        /// <summary>
        /// Only a boxed true counts; numbers such as 1 or -1, text and missing cells all read as
        /// false.
        /// </summary>
        private static bool Bool(IReadOnlyDictionary<string, object> row, string column)
        {
            var value = Raw(row, column);
            return value is bool && (bool)value;
        }
    }
}
