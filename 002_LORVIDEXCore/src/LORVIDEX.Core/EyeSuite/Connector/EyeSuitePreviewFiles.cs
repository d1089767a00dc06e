namespace LORVIDEX.Core.EyeSuite.Connector {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// What a PDF preview contains: pure planning and naming, no files and no window, so a preview
    /// can be planned, checked and refused without a screen.
    /// </summary>
    public static class EyeSuitePreviewFiles {
        /// <summary> The manifest written beside the PDFs. One row per made preview and one per exam that could not be made. </summary>
        public const string ManifestName = "dradeza-preview-manifest.csv";

        /// <summary> What a row says DradeZa would still send for a recreated preview. </summary>
        public const string WouldSendRecreated = "recreated";
        /// <summary> EyeSuite made this PDF: DradeZa did not touch it and never deletes one. </summary>
        public const string WouldSendOwn = "EyeSuite's own (printouts folder)";

        /// <summary> The sentence shown next to the button: previews hold patient data. </summary>
        public const string PatientDataSentence = "The PDFs and the list hold patient names and birth dates, so choose a folder on this PC.";

        /// <summary>
        /// What a preview holds: the units the transfer plan still has pending, planned without a pause.
        /// Empty when the plan names no database or lists no exams.
        /// </summary>
        public static IReadOnlyList<EyeSuitePrintoutUnit> WouldSend(EyeSuitePlanInput plan) {
            if (plan == null || plan.Exams == null || string.IsNullOrEmpty(plan.DatabaseId)) return new EyeSuitePrintoutUnit[0];
            return EyeSuiteTransferPlanner.Plan(new EyeSuitePlanInput {
                Exams = plan.Exams, DatabaseId = plan.DatabaseId, Ledger = plan.Ledger, ReservedKeys = plan.ReservedKeys,
                NowLocal = plan.NowLocal, Options = plan.Options, HasSentBefore = plan.HasSentBefore,
                Pause = EyeSuitePauseReason.None, HeldAtHostKeys = plan.HeldAtHostKeys,
            }).Pending.Select(item => item.Unit).ToList();
        }

        /// <summary> The report a unit is, for the manifest and the file name, before any words are chosen for the patient. </summary>
        public static string TypeIdOf(EyeSuitePrintoutUnit unit) {
            if (unit == null) return string.Empty;
            if (unit.IsTrend) return EyeSuiteReportCatalog.TrendTypeId(unit.Progression);
            return unit.Kind == EyeSuitePrintoutKind.BothEyes ? "both-eyes" : "eye-page";
        }

        /// <summary>
        /// What a unit is called in words: a trend as <see cref="EyeSuiteReportCatalog.TrendLabel"/> says it,
        /// the report's own words otherwise.
        /// </summary>
        public static string ReportWords(EyeSuitePrintoutUnit unit) {
            if (unit == null) return string.Empty;
            if (unit.IsTrend) return EyeSuiteReportCatalog.TrendLabel(unit);
            if (unit.Kind == EyeSuitePrintoutKind.BothEyes) return "Both eyes";
            switch (unit.Eye) {
                case "OD": return "Right eye page";
                case "OS": return "Left eye page";
                default: return "Eye page";
            }
        }

        /// <summary>
        /// The file a unit becomes, carrying its index, type, exam time and exam numbers, and no patient name.
        /// A visit too long for one name keeps its first and last number and the count rather than being cut short.
        /// </summary>
        public static string FileName(int index, string typeId, DateTime? time, IEnumerable<uint> examKeys) {
            string stamp = time.HasValue ? time.Value.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) : "no-time";
            string joined = string.Join("-", (examKeys ?? Enumerable.Empty<uint>()).Select(key => key.ToString(CultureInfo.InvariantCulture)));
            if (joined.Length > 80) {
                List<uint> keys = examKeys.ToList();
                joined = keys[0].ToString(CultureInfo.InvariantCulture) + "-to-" + keys[keys.Count - 1].ToString(CultureInfo.InvariantCulture)
                    + "-" + keys.Count.ToString(CultureInfo.InvariantCulture) + "exams";
            }
            string type = Regex.Replace(typeId ?? "report", @"[^a-z0-9-]", "-");
            return (index > 0 ? index.ToString("D4", CultureInfo.InvariantCulture) + " " : string.Empty) + type + " " + stamp + " " + joined + ".pdf";
        }

        /// <summary>
        /// Why a PDF cannot be written where the clinician pointed, or null when it can. A preview is still
        /// patient data (names, birth dates, numbers), so it may not land in, inside or above a protected folder.
        /// </summary>
        public static string FolderRefusal(string pickedPath, IEnumerable<EyeSuiteProtectedFolder> protectedFolders) {
            if (string.IsNullOrWhiteSpace(pickedPath)) return "That folder has no path DradeZa can write to. Choose a folder on this PC.";
            foreach (EyeSuiteProtectedFolder folder in protectedFolders ?? Enumerable.Empty<EyeSuiteProtectedFolder>()) {
                if (folder != null && !string.IsNullOrWhiteSpace(folder.Path) && IsSameOrNested(pickedPath, folder.Path)) {
                    return "Not that folder: it is " + folder.Name + ", or inside it or above it. DradeZa reads from it, so previews must not land there. Choose a folder of its own on this PC.";
                }
            }
            return null;
        }

        /// <summary> True when <paramref name="a"/> is <paramref name="b"/>, inside it or above it. Case-insensitive path comparison with no trailing separator, the rule the protected folders use. </summary>
        public static bool IsSameOrNested(string a, string b) {
            string pa = NormalizePath(a), pb = NormalizePath(b);
            if (pa.Length == 0 || pb.Length == 0) return false;
            string pathA = pa.EndsWith("\\", StringComparison.Ordinal) ? pa : pa + "\\";
            string pathB = pb.EndsWith("\\", StringComparison.Ordinal) ? pb : pb + "\\";
            return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase)
                || pa.StartsWith(pathB, StringComparison.OrdinalIgnoreCase)
                || pb.StartsWith(pathA, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePath(string path) {
            string p = (path ?? string.Empty).Trim().Replace('/', '\\');
            while (p.Length > 3 && p.EndsWith("\\", StringComparison.Ordinal)) p = p.Substring(0, p.Length - 1);
            return p;
        }

        /// <summary> The manifest's header; one place, so the file and its tests agree on the columns. </summary>
        public static string ManifestHeader {
            get { return "file,patient_row,last_name,first_name,birth_date,report,program,eye,exam_numbers,exam_time,would_send,outcome"; }
        }

        /// <summary> One row of the manifest, CSV-escaped. The caller makes it from the same <see cref="EyeSuitePrintoutUnit"/> the file carries. </summary>
        public static string ManifestLine(EyeSuitePreviewRow row) {
            if (row == null) throw new ArgumentNullException("row");
            string[] cells = {
                row.FileName,
                row.PatientRow.ToString(CultureInfo.InvariantCulture),
                row.LastName,
                row.FirstName,
                row.BirthDate.HasValue ? row.BirthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty,
                row.Report,
                row.Program,
                row.Eye,
                string.Join(" ", (row.ExamKeys ?? new List<uint>()).Select(key => key.ToString(CultureInfo.InvariantCulture))),
                row.ExamTime.HasValue ? row.ExamTime.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : string.Empty,
                row.WouldSend,
                row.Outcome,
            };
            return string.Join(",", cells.Select(Csv));
        }

        /// <summary> The whole manifest: the header, then one line per row, ending with a newline. </summary>
        public static string Manifest(IEnumerable<EyeSuitePreviewRow> rows) {
            StringBuilder text = new StringBuilder(ManifestHeader).Append("\r\n");
            foreach (EyeSuitePreviewRow row in rows ?? Enumerable.Empty<EyeSuitePreviewRow>()) text.Append(ManifestLine(row)).Append("\r\n");
            return text.ToString();
        }

        /// <summary>
        /// The manifest row a made unit earns. The patient's row, names, birth date and the program are
        /// recorded, never the identifier.
        /// </summary>
        public static EyeSuitePreviewRow RowOf(EyeSuitePrintoutUnit unit, string fileName, string wouldSend, string outcome) {
            if (unit == null) throw new ArgumentNullException("unit");
            EyeSuitePatientRow patient = unit.Patient;
            string program = unit.IsTrend ? EyeSuiteTrendPrintouts.ProgramName(unit.TrendProgram) : unit.Exams.Select(exam => exam.Exam.Program).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
            return new EyeSuitePreviewRow {
                FileName = fileName ?? string.Empty,
                PatientRow = unit.PatientKey,
                LastName = patient == null ? null : patient.LastName,
                FirstName = patient == null ? null : patient.FirstName,
                BirthDate = patient == null ? null : patient.BirthDate,
                Report = ReportWords(unit),
                Program = program == null ? string.Empty : program.Trim(),
                Eye = unit.Eye,
                ExamKeys = unit.Exams.Select(exam => exam.ExamKey).ToList(),
                ExamTime = unit.CapturedAt,
                WouldSend = wouldSend ?? WouldSendRecreated,
                Outcome = outcome ?? string.Empty,
            };
        }

        /// <summary>
        /// "Made N of M" for the box under the button, counting the exams that could not be made among
        /// those handled, and naming the manifest when any could not be made.
        /// </summary>
        public static string ProgressWords(int made, int notMade, int total, CultureInfo culture) {
            culture = culture ?? CultureInfo.CurrentCulture;
            return "Made " + (made + notMade).ToString("N0", culture) + " of " + total.ToString("N0", culture) + " previews"
                + (notMade > 0 ? " · " + notMade.ToString("N0", culture) + " could not be made (see " + ManifestName + ")" : string.Empty);
        }

        private static string Csv(string value) {
            value = value ?? string.Empty;
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
