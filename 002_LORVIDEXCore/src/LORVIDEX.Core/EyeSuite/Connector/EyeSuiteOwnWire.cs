using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    public sealed class EyeSuiteOwnDecision
    {
        public static readonly EyeSuiteOwnDecision Recreate = new EyeSuiteOwnDecision(EyeSuiteOwnChoice.Recreate, EyeSuiteOwnHoldReason.None, EyeSuiteOwnHoldReason.None);
        public static readonly EyeSuiteOwnDecision UseOwn = new EyeSuiteOwnDecision(EyeSuiteOwnChoice.UseOwn, EyeSuiteOwnHoldReason.None, EyeSuiteOwnHoldReason.None);

        private EyeSuiteOwnDecision(EyeSuiteOwnChoice choice, EyeSuiteOwnHoldReason holdReason, EyeSuiteOwnHoldReason recreatedBecause)
        {
            Choice = choice;
            HoldReason = holdReason;
            RecreatedBecause = recreatedBecause;
        }

        public EyeSuiteOwnChoice Choice { get; private set; }

        public EyeSuiteOwnHoldReason HoldReason { get; private set; }

        /// <summary>
        /// Why the chart PDF was recreated although EyeSuite's own printout was preferred
        /// and could not be used.
        /// <see cref="EyeSuiteOwnHoldReason.None"/> when the recreate was routine.
        /// </summary>
        public EyeSuiteOwnHoldReason RecreatedBecause { get; private set; }

        public static EyeSuiteOwnDecision Hold(EyeSuiteOwnHoldReason reason)
        {
            return new EyeSuiteOwnDecision(EyeSuiteOwnChoice.Hold, reason == EyeSuiteOwnHoldReason.None ? EyeSuiteOwnHoldReason.ReadFailed : reason, EyeSuiteOwnHoldReason.None);
        }

        /// <summary>
        /// EyeSuite's own printout could not be used for this reason, so the PDF is recreated
        /// instead.
        /// </summary>
        public static EyeSuiteOwnDecision RecreateBecause(EyeSuiteOwnHoldReason reason)
        {
            return new EyeSuiteOwnDecision(EyeSuiteOwnChoice.Recreate, EyeSuiteOwnHoldReason.None, reason == EyeSuiteOwnHoldReason.None ? EyeSuiteOwnHoldReason.ReadFailed : reason);
        }

        /// <summary>The hold is folder-wide (<see cref="EyeSuiteOwnPrintouts.IsFolderLevel"/>).</summary>
        public bool IsFolderLevel
        {
            get { return EyeSuiteOwnPrintouts.IsFolderLevel(HoldReason); }
        }
    }

    /// <summary>One row of the printouts folder's manifest.csv.</summary>
    public sealed class EyeSuiteOwnPrintoutManifestRow
    {
        internal EyeSuiteOwnPrintoutManifestRow(string fileName, IReadOnlyList<uint> examKeys, IReadOnlyList<string> eyes, IReadOnlyList<DateTime?> timestamps, uint patientKey, long bytes, bool ok)
        {
            FileName = fileName;
            ExamKeys = examKeys;
            Eyes = eyes;
            Timestamps = timestamps;
            PatientKey = patientKey;
            Bytes = bytes;
            Ok = ok;
        }

        public string FileName { get; private set; }

        public IReadOnlyList<uint> ExamKeys { get; private set; }

        public IReadOnlyList<string> Eyes { get; private set; }

        public IReadOnlyList<DateTime?> Timestamps { get; private set; }

        public uint PatientKey { get; private set; }

        /// <summary>The recorded file size; -1 when not recorded.</summary>
        public long Bytes { get; private set; }

        public bool Ok { get; private set; }
    }

    public static class EyeSuiteOwnPrintouts
    {
        /// <summary>Smallest file size accepted as a printout.</summary>
        public const long MinBytes = 1024;

        /// <summary>Largest file size accepted as a printout (20 MB).</summary>
        public const long MaxBytes = 20 * 1024 * 1024;

        public const string ManifestFileName = "manifest.csv";

        /// <summary>
        /// Header of the sources notes, format v2: file, source and reason code on each line.
        /// v1 (file and source only) still parses.
        /// </summary>
        public const string NotesHeader = "# eyesuite-sources v2";

        public const string NotesHeaderV1 = "# eyesuite-sources v1";

        /// <summary>
        /// The printout file names EyeSuite writes for one unit: both orders of the two exam
        /// keys for a both-eyes unit, one name for a single-eye unit; empty when the unit is
        /// incomplete or has no fixed name.
        /// </summary>
        public static IReadOnlyList<string> CandidateFileNames(EyeSuitePrintoutUnit unit)
        {
            List<string> names = new List<string>();
            if (unit == null || !unit.IsComplete)
            {
                return names;
            }
            if (unit.Kind == EyeSuitePrintoutKind.BothEyes && unit.Exams.Count == 2)
            {
                string first = unit.Exams[0].ExamKey.ToString(CultureInfo.InvariantCulture);
                string second = unit.Exams[1].ExamKey.ToString(CultureInfo.InvariantCulture);
                names.Add("exam_" + first + "_" + second + "_Both_eyes.pdf");
                names.Add("exam_" + second + "_" + first + "_Both_eyes.pdf");
            }
            else if (unit.Kind == EyeSuitePrintoutKind.Standard && unit.Exams.Count == 1 && unit.Exams[0].Eye != null)
            {
                names.Add("exam_" + unit.Exams[0].ExamKey.ToString(CultureInfo.InvariantCulture) + "_Standard_printout_" + unit.Exams[0].Eye + ".pdf");
            }
            return names;
        }

        /// <summary>
        /// The first candidate that the folder listing contains; works on the listing, so
        /// absent files are never opened.
        /// </summary>
        public static string FindIn(ICollection<string> folderNames, EyeSuitePrintoutUnit unit)
        {
            if (folderNames == null)
            {
                return null;
            }
            foreach (string candidate in CandidateFileNames(unit))
            {
                if (folderNames.Contains(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>Minimal structural check: size within limits, %PDF header and an %%EOF marker near the end.</summary>
        public static bool IsUsablePdf(byte[] bytes)
        {
            if (bytes == null || bytes.Length < MinBytes || bytes.Length > MaxBytes)
            {
                return false;
            }
            if (bytes[0] != (byte)'%' || bytes[1] != (byte)'P' || bytes[2] != (byte)'D' || bytes[3] != (byte)'F')
            {
                return false;
            }
            int start = Math.Max(0, bytes.Length - 1024);
            for (int i = bytes.Length - 5; i >= start; --i)
            {
                if (bytes[i] == (byte)'%' && bytes[i + 1] == (byte)'%' && bytes[i + 2] == (byte)'E' && bytes[i + 3] == (byte)'O' && bytes[i + 4] == (byte)'F')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The size judgment alone, for files the folder listing already measured.</summary>
        public static bool IsUsableSize(long bytes)
        {
            return bytes >= MinBytes && bytes <= MaxBytes;
        }

        /// <summary>
        /// Parses the module's manifest.csv: pk_examinations, eyes and exam_timestamps
        /// (";"-joined), pk_patient, output_file, and optionally bytes and status.
        /// Rows are keyed by output file (case-insensitive); a name appearing twice is
        /// ambiguous and removed; malformed rows are skipped. Null when the text is empty or
        /// the header lacks a required column.
        /// </summary>
        public static IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> ParseManifest(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            string[] header = lines[0].Trim().Split(',');
            int keys = Array.IndexOf(header, "pk_examinations");
            int eyes = Array.IndexOf(header, "eyes");
            int times = Array.IndexOf(header, "exam_timestamps");
            int patient = Array.IndexOf(header, "pk_patient");
            int file = Array.IndexOf(header, "output_file");
            int bytes = Array.IndexOf(header, "bytes");
            int status = Array.IndexOf(header, "status");
            if (keys < 0 || eyes < 0 || times < 0 || patient < 0 || file < 0)
            {
                return null;
            }
            int width = new[] { keys, eyes, times, patient, file, bytes, status }.Max() + 1;
            Dictionary<string, EyeSuiteOwnPrintoutManifestRow> rows = new Dictionary<string, EyeSuiteOwnPrintoutManifestRow>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; ++i)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split(',');
                if (fields.Length < width)
                {
                    continue;
                }
                EyeSuiteOwnPrintoutManifestRow row = ParseRow(fields, keys, eyes, times, patient, file, bytes, status);
                if (row == null)
                {
                    continue;
                }
                if (rows.ContainsKey(row.FileName) || ambiguous.Contains(row.FileName))
                {
                    rows.Remove(row.FileName);
                    ambiguous.Add(row.FileName);
                }
                else
                {
                    rows.Add(row.FileName, row);
                }
            }
            return new ReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow>(rows);
        }

        private static EyeSuiteOwnPrintoutManifestRow ParseRow(string[] fields, int keys, int eyes, int times, int patient, int file, int bytes, int status)
        {
            const NumberStyles Culture = NumberStyles.None;
            string fileName = fields[file].Trim();
            string[] examKeys = fields[keys].Split(';');
            string[] examEyes = fields[eyes].Split(';');
            string[] examTimes = fields[times].Split(';');
            uint patientKey;
            if (fileName.Length == 0 || examKeys.Length == 0 || examKeys.Length > 2 || examEyes.Length != examKeys.Length || examTimes.Length != examKeys.Length || !uint.TryParse(fields[patient].Trim(), Culture, CultureInfo.InvariantCulture, out patientKey))
            {
                return null;
            }
            List<uint> keyList = new List<uint>();
            List<DateTime?> stampList = new List<DateTime?>();
            for (int i = 0; i < examKeys.Length; ++i)
            {
                uint key;
                if (!uint.TryParse(examKeys[i].Trim(), Culture, CultureInfo.InvariantCulture, out key))
                {
                    return null;
                }
                keyList.Add(key);
                DateTime stamp;
                stampList.Add(DateTime.TryParseExact(examTimes[i].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp) ? stamp : null);
            }
            long byteCount = -1;
            long parsedBytes;
            if (bytes >= 0 && long.TryParse(fields[bytes].Trim(), Culture, CultureInfo.InvariantCulture, out parsedBytes))
            {
                byteCount = parsedBytes;
            }
            bool ok = status < 0 || string.Equals(fields[status].Trim(), "ok", StringComparison.OrdinalIgnoreCase);
            return new EyeSuiteOwnPrintoutManifestRow(fileName, keyList, examEyes.Select(delegate(string eye) { return eye.Trim().ToUpperInvariant(); }).ToList(), stampList, patientKey, byteCount, ok);
        }

        /// <summary>
        /// Whether the printout's patient, exam keys, eyes and timestamps (to the second) are
        /// the unit's, and its recorded size matches the file's when both are known; a null
        /// row or a recorded unsuccessful save never agrees.
        /// </summary>
        public static bool Agrees(EyeSuiteOwnPrintoutManifestRow row, EyeSuitePrintoutUnit unit, long fileBytes)
        {
            if (row == null || unit == null || !row.Ok || row.ExamKeys.Count != unit.Exams.Count || row.PatientKey != unit.PatientKey)
            {
                return false;
            }
            if (row.Bytes >= 0 && fileBytes >= 0 && row.Bytes != fileBytes)
            {
                return false;
            }
            for (int i = 0; i < row.ExamKeys.Count; ++i)
            {
                EyeSuiteExamRecord exam = unit.Exams.FirstOrDefault(delegate(EyeSuiteExamRecord candidate) { return candidate.ExamKey == row.ExamKeys[i]; });
                if (exam == null || exam.PatientKey != row.PatientKey || !string.Equals(exam.Eye, row.Eyes[i], StringComparison.OrdinalIgnoreCase) || !(exam.Timestamp.HasValue && row.Timestamps[i].HasValue) || (TruncateToSecond(exam.Timestamp.Value) != TruncateToSecond(row.Timestamps[i].Value)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops the sub-second part (unspecified kind) so timestamps compare to the second.
        /// </summary>
        private static DateTime TruncateToSecond(DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The folder state from what the probe managed: listing the folder, finding
        /// manifest.csv, reading and parsing it.
        /// </summary>
        public static EyeSuiteOwnFolderState FolderStateOf(bool listed, bool manifestPresent, bool manifestRead, IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> parsedManifest)
        {
            if (!listed)
            {
                return EyeSuiteOwnFolderState.Unavailable;
            }
            if (!manifestPresent)
            {
                return EyeSuiteOwnFolderState.ManifestMissing;
            }
            if (!manifestRead || parsedManifest == null)
            {
                return EyeSuiteOwnFolderState.ManifestUnreadable;
            }
            return EyeSuiteOwnFolderState.Healthy;
        }

        /// <summary>
        /// The decision: without a folder the PDF is recreated; a folder that is not healthy
        /// holds; in a healthy folder EyeSuite's own printout is used when it was found and its
        /// manifest row agrees, a missing or unusable file is recreated, and a disagreeing row,
        /// a timeout or a read failure holds.
        /// </summary>
        public static EyeSuiteOwnDecision Decide(EyeSuiteOwnFolderState folder, EyeSuiteOwnLookup lookup, bool manifestAgrees)
        {
            return Decide(folder, lookup, manifestAgrees, false);
        }

        /// <summary>
        /// Same judgment; when <paramref name="recreateWhenOwnUnavailable"/> a hold becomes a
        /// recreate recorded with its reason (<see cref="EyeSuiteOwnDecision.RecreatedBecause"/>).
        /// </summary>
        public static EyeSuiteOwnDecision Decide(EyeSuiteOwnFolderState folder, EyeSuiteOwnLookup lookup, bool manifestAgrees, bool recreateWhenOwnUnavailable)
        {
            EyeSuiteOwnDecision decision = DecideStrict(folder, lookup, manifestAgrees);
            return recreateWhenOwnUnavailable && decision.Choice == EyeSuiteOwnChoice.Hold
                ? EyeSuiteOwnDecision.RecreateBecause(decision.HoldReason)
                : decision;
        }

        private static EyeSuiteOwnDecision DecideStrict(EyeSuiteOwnFolderState folder, EyeSuiteOwnLookup lookup, bool manifestAgrees)
        {
            switch (folder)
            {
                case EyeSuiteOwnFolderState.NotSet:
                    return EyeSuiteOwnDecision.Recreate;
                case EyeSuiteOwnFolderState.ManifestMissing:
                    return EyeSuiteOwnDecision.Hold(EyeSuiteOwnHoldReason.ManifestMissing);
                case EyeSuiteOwnFolderState.ManifestUnreadable:
                    return EyeSuiteOwnDecision.Hold(EyeSuiteOwnHoldReason.ManifestUnreadable);
                case EyeSuiteOwnFolderState.Healthy:
                    break;
                default:
                    return EyeSuiteOwnDecision.Hold(EyeSuiteOwnHoldReason.FolderUnavailable);
            }
            switch (lookup)
            {
                case EyeSuiteOwnLookup.NoFile:
                case EyeSuiteOwnLookup.NotUsable:
                    return EyeSuiteOwnDecision.Recreate;
                case EyeSuiteOwnLookup.Found:
                    return manifestAgrees ? EyeSuiteOwnDecision.UseOwn : EyeSuiteOwnDecision.Hold(EyeSuiteOwnHoldReason.ManifestDisagrees);
                case EyeSuiteOwnLookup.TimedOut:
                    return EyeSuiteOwnDecision.Hold(EyeSuiteOwnHoldReason.TimedOut);
                default:
                    return EyeSuiteOwnDecision.Hold(EyeSuiteOwnHoldReason.ReadFailed);
            }
        }

        /// <summary>
        /// Hold reasons that concern the whole folder rather than one file, so they hold the
        /// whole submission.
        /// </summary>
        public static bool IsFolderLevel(EyeSuiteOwnHoldReason reason)
        {
            return reason == EyeSuiteOwnHoldReason.FolderUnavailable
                || reason == EyeSuiteOwnHoldReason.ManifestMissing
                || reason == EyeSuiteOwnHoldReason.ManifestUnreadable;
        }

        /// <summary>The folder-level hold reading off a probed <see cref="EyeSuiteOwnFolderState"/>; <see cref="EyeSuiteOwnHoldReason.None"/> for non-hold states.</summary>
        public static EyeSuiteOwnHoldReason FolderHoldOf(EyeSuiteOwnFolderState folder)
        {
            switch (folder)
            {
                case EyeSuiteOwnFolderState.Unavailable:
                    return EyeSuiteOwnHoldReason.FolderUnavailable;
                case EyeSuiteOwnFolderState.ManifestMissing:
                    return EyeSuiteOwnHoldReason.ManifestMissing;
                case EyeSuiteOwnFolderState.ManifestUnreadable:
                    return EyeSuiteOwnHoldReason.ManifestUnreadable;
                default:
                    return EyeSuiteOwnHoldReason.None;
            }
        }

        /// <summary>Stable code stored as the third source field (notes format v2), never the enum name; empty for None.</summary>
        public static string RecreatedReasonCode(EyeSuiteOwnHoldReason reason)
        {
            switch (reason)
            {
                case EyeSuiteOwnHoldReason.None:
                    return string.Empty;
                case EyeSuiteOwnHoldReason.FolderUnavailable:
                    return "folder-unavailable";
                case EyeSuiteOwnHoldReason.ManifestMissing:
                    return "manifest-missing";
                case EyeSuiteOwnHoldReason.ManifestUnreadable:
                    return "manifest-unreadable";
                case EyeSuiteOwnHoldReason.ManifestDisagrees:
                    return "manifest-mismatch";
                case EyeSuiteOwnHoldReason.TimedOut:
                    return "timeout";
                default:
                    return "read-error";
            }
        }

        /// <summary>Inverse of <see cref="RecreatedReasonCode"/>; an empty code is None, an unknown one is false.</summary>
        public static bool TryParseRecreatedReasonCode(string code, out EyeSuiteOwnHoldReason reason)
        {
            reason = EyeSuiteOwnHoldReason.None;
            if (string.IsNullOrEmpty(code))
            {
                return true;
            }
            foreach (EyeSuiteOwnHoldReason candidate in Enum.GetValues(typeof(EyeSuiteOwnHoldReason)))
            {
                if (candidate != EyeSuiteOwnHoldReason.None && string.Equals(RecreatedReasonCode(candidate), code, StringComparison.Ordinal))
                {
                    reason = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The reason clause for the line "Recreated — EyeSuite's own printout couldn't be read: {words}".</summary>
        public static string RecreatedReasonWords(EyeSuiteOwnHoldReason reason)
        {
            switch (reason)
            {
                case EyeSuiteOwnHoldReason.FolderUnavailable:
                    return "the printouts folder can't be opened";
                case EyeSuiteOwnHoldReason.ManifestMissing:
                    return "the printouts folder has no manifest.csv";
                case EyeSuiteOwnHoldReason.ManifestUnreadable:
                    return "the folder's manifest.csv can't be read";
                case EyeSuiteOwnHoldReason.ManifestDisagrees:
                    return "its manifest row doesn't match this exam";
                case EyeSuiteOwnHoldReason.TimedOut:
                    return "the folder didn't answer in time";
                default:
                    return "the file couldn't be read";
            }
        }

        /// <summary>
        /// The status line for a unit: for a saving, sent or moved unit the source it was sent
        /// with (with the reason when it was recreated for one), "sent earlier" when no source
        /// was recorded; empty while in the cloud or held back; otherwise what sending would do.
        /// </summary>
        public static string ReportWords(EyeSuiteUnitStatus status, EyeSuitePrintoutSource? sentSource, EyeSuiteOwnHoldReason recreatedBecause, EyeSuiteOwnFolderState folder, bool recreateWhenOwnUnavailable, bool ownFileInFolder, bool notSupported)
        {
            switch (status)
            {
                case EyeSuiteUnitStatus.Saving:
                case EyeSuiteUnitStatus.Sent:
                case EyeSuiteUnitStatus.Moved:
                    if (sentSource.HasValue)
                    {
                        return sentSource.Value == EyeSuitePrintoutSource.Recreated && recreatedBecause != EyeSuiteOwnHoldReason.None
                            ? "Recreated — EyeSuite's own printout couldn't be read: " + RecreatedReasonWords(recreatedBecause)
                            : SourceWords(sentSource.Value);
                    }
                    return status == EyeSuiteUnitStatus.Saving ? string.Empty : "sent earlier";
                case EyeSuiteUnitStatus.InCloud:
                case EyeSuiteUnitStatus.HeldBack:
                    return string.Empty;
            }
            EyeSuiteOwnHoldReason holding = FolderHoldOf(folder);
            if (holding != EyeSuiteOwnHoldReason.None)
            {
                return recreateWhenOwnUnavailable
                    ? "Recreated (will be) — EyeSuite's own printout can't be read: " + RecreatedReasonWords(holding)
                    : "waits for the printouts folder";
            }
            if (ownFileInFolder)
            {
                return "EyeSuite's own (in the folder)";
            }
            return notSupported ? "not supported yet" : "Recreated (will be)";
        }

        /// <summary>
        /// Hold wording that names EyeSuite's own printout. Pairs with
        /// <see cref="HoldSentence"/>.
        /// </summary>
        public static string HoldWords(EyeSuiteOwnHoldReason reason)
        {
            switch (reason)
            {
                case EyeSuiteOwnHoldReason.FolderUnavailable:
                    return "EyeSuite printouts folder cannot be opened";
                case EyeSuiteOwnHoldReason.ManifestMissing:
                    return "EyeSuite printouts folder has no manifest.csv";
                case EyeSuiteOwnHoldReason.ManifestUnreadable:
                    return "EyeSuite printouts folder's manifest.csv can't be read";
                case EyeSuiteOwnHoldReason.ManifestDisagrees:
                    return "EyeSuite's PDF does not match this exam";
                case EyeSuiteOwnHoldReason.TimedOut:
                    return "EyeSuite's PDF did not answer in time";
                default:
                    return "EyeSuite's PDF could not be read";
            }
        }

        /// <summary>
        /// The support line for a hold: the cause, then the way out.
        /// </summary>
        public static string HoldSentence(EyeSuiteOwnHoldReason reason)
        {
            switch (reason)
            {
                case EyeSuiteOwnHoldReason.FolderUnavailable:
                    return "The EyeSuite printouts folder chosen on the EyeSuite card cannot be opened or listed, so nothing is sent. Choose EyeSuite printouts folder again, or press Don't use a folder to send recreated printouts";
                case EyeSuiteOwnHoldReason.ManifestMissing:
                    return "The EyeSuite printouts folder has no manifest.csv, so DradeZa cannot check its PDFs against EyeSuite's exams; nothing is sent. Choose EyeSuite printouts folder again, or press Don't use a folder to send recreated printouts";
                case EyeSuiteOwnHoldReason.ManifestUnreadable:
                    return "The EyeSuite printouts folder's manifest.csv could not be read (or not in time), so DradeZa cannot check its PDFs; nothing is sent. Choose EyeSuite printouts folder again, or press Don't use a folder to send recreated printouts";
                case EyeSuiteOwnHoldReason.ManifestDisagrees:
                    return "The PDF with this exam's number in the EyeSuite printouts folder is not this exam (its manifest.csv row disagrees), so it is held, never put on this chart. Check that the folder was printed from this EyeSuite database, or press Don't use a folder";
                case EyeSuiteOwnHoldReason.TimedOut:
                    return "EyeSuite's PDF of this printout did not answer in time (the folder may be on a slow share); it is held, not recreated";
                default:
                    return "EyeSuite's PDF of this printout could not be read; it is held, not recreated";
            }
        }

        /// <summary>The wording for a printout source.</summary>
        public static string SourceWords(EyeSuitePrintoutSource source)
        {
            if (source == EyeSuitePrintoutSource.EyeSuiteOwn)
            {
                return "EyeSuite's own";
            }
            return "Recreated";
        }

        /// <summary>
        /// The sent units' sources, serialized as "# eyesuite-sources v2" + "{file}\t{source}\t{reason code}\n"
        /// lines in ordinal key order; the reason code is written only for recreated files and is
        /// empty otherwise. Blank keys and keys holding a tab or newline are skipped.
        /// </summary>
        public static string SerializeSources(IDictionary<string, EyeSuitePrintoutSource> sources)
        {
            return SerializeSources(sources, null);
        }

        public static string SerializeSources(IDictionary<string, EyeSuitePrintoutSource> sources, IDictionary<string, EyeSuiteOwnHoldReason> recreatedBecause)
        {
            StringBuilder text = new StringBuilder(NotesHeader);
            text.Append('\n');
            foreach (var item in (sources ?? new Dictionary<string, EyeSuitePrintoutSource>()).OrderBy(delegate(KeyValuePair<string, EyeSuitePrintoutSource> kvp) { return kvp.Key; }, StringComparer.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(item.Key) || item.Key.IndexOf('\t') >= 0 || item.Key.IndexOf('\n') >= 0)
                {
                    continue;
                }
                EyeSuiteOwnHoldReason reason;
                if (recreatedBecause == null || item.Value != EyeSuitePrintoutSource.Recreated || !recreatedBecause.TryGetValue(item.Key, out reason))
                {
                    reason = EyeSuiteOwnHoldReason.None;
                }
                text.Append(item.Key).Append('\t').Append(((int)item.Value).ToString(CultureInfo.InvariantCulture)).Append('\t').Append(RecreatedReasonCode(reason)).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Strict: a known header (v2 lines with three fields and a known reason code, v1 lines
        /// with two), a non-empty file name and a valid source value; false on anything else.
        /// </summary>
        public static bool TryDeserializeSources(string text, out Dictionary<string, EyeSuitePrintoutSource> sources)
        {
            Dictionary<string, EyeSuiteOwnHoldReason> reasons;
            return TryDeserializeSources(text, out sources, out reasons);
        }

        public static bool TryDeserializeSources(string text, out Dictionary<string, EyeSuitePrintoutSource> sources, out Dictionary<string, EyeSuiteOwnHoldReason> recreatedBecause)
        {
            sources = null;
            recreatedBecause = null;
            if (text == null)
            {
                return false;
            }
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            string header = lines[0].Trim();
            bool v2 = string.Equals(header, NotesHeader, StringComparison.Ordinal);
            if (!v2 && !string.Equals(header, NotesHeaderV1, StringComparison.Ordinal))
            {
                return false;
            }
            Dictionary<string, EyeSuitePrintoutSource> parsed = new Dictionary<string, EyeSuitePrintoutSource>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, EyeSuiteOwnHoldReason> reasons = new Dictionary<string, EyeSuiteOwnHoldReason>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; ++i)
            {
                if (lines[i].Length == 0)
                {
                    continue;
                }
                string[] fields = lines[i].Split('\t');
                int value;
                EyeSuiteOwnHoldReason reason = EyeSuiteOwnHoldReason.None;
                if (fields.Length != (v2 ? 3 : 2) || fields[0].Length == 0 || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out value) || (value != (int)EyeSuitePrintoutSource.Recreated && value != (int)EyeSuitePrintoutSource.EyeSuiteOwn) || (v2 && !TryParseRecreatedReasonCode(fields[2], out reason)))
                {
                    return false;
                }
                parsed[fields[0]] = (EyeSuitePrintoutSource)value;
                if (reason != EyeSuiteOwnHoldReason.None)
                {
                    reasons[fields[0]] = reason;
                }
            }
            sources = parsed;
            recreatedBecause = reasons;
            return true;
        }
    }
}
