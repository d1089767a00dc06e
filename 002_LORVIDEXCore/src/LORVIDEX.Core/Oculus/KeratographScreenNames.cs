using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The name the Keratograph gives a screen picture it saves into the print folder, read back:
    /// "Last_First_Right|Left_yyyyMMdd-HHmmss_screen.jpg" (with an .EMR file beside it), or the
    /// IMAGEnet-style "ID_yyyyMMdd_HHmmss_KERATOGRAPH_R|L_nn.png".
    /// </summary>
    public sealed class KeratographScreenName
    {
        private static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };

        public string LastName { get; private set; }
        public string FirstName { get; private set; }
        /// <summary>The patient ID the IMAGEnet-style name starts with; null for the named form.</summary>
        public string PatientId { get; private set; }
        /// <summary>"OD" or "OS".</summary>
        public string Eye { get; private set; }
        /// <summary>The device word of the IMAGEnet-style name, else "Keratograph".</summary>
        public string Device { get; private set; }
        /// <summary>The exam's date and time, to the second, as the name carries it.</summary>
        public DateTime ExamDate { get; private set; }
        /// <summary>The date and time embedded in the name (the same instant as <see cref="ExamDate"/>).</summary>
        public DateTime EmbeddedDate { get { return ExamDate; } }
        /// <summary>Which screen: the screen word of the named form, the number of the IMAGEnet-style one.</summary>
        public string Kind { get; private set; }
        /// <summary>The screen's own name as written.</summary>
        public string ScreenName { get; private set; }
        /// <summary>The file's extension, lower case, with its dot.</summary>
        public string Extension { get; private set; }
        public KeratographScreenSource Source { get; private set; }

        /// <summary>Reads a screen picture's name; false (name null) when it is not one.</summary>
        public static bool TryParse(string fileName, out KeratographScreenName name)
        {
            name = null;
            string extension;
            string stem;
            if (!SplitName(fileName, out stem, out extension) || Array.IndexOf(PictureExtensions, extension) < 0)
                return false;
            string[] parts = stem.Split('_');

            // ID_date_time_KERATOGRAPH_R|L_nn
            if (parts.Length >= 6)
            {
                int n = parts.Length;
                DateTime when;
                string eye = EyeOfLetter(parts[n - 2]);
                if (Regex.IsMatch(parts[n - 1], "^[0-9]{1,3}$") && eye != null
                    && parts[n - 3].IndexOf("KERATOGRAPH", StringComparison.OrdinalIgnoreCase) >= 0
                    && DateTime.TryParseExact(parts[n - 5] + parts[n - 4], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                {
                    string id = string.Join("_", parts, 0, n - 5).Trim();
                    if (id.Length == 0) return false;
                    name = new KeratographScreenName
                    {
                        PatientId = id,
                        Eye = eye,
                        Device = parts[n - 3],
                        ExamDate = when,
                        Kind = parts[n - 1],
                        ScreenName = parts[n - 1],
                        Extension = extension,
                        Source = KeratographScreenSource.ImageNet,
                    };
                    return true;
                }
            }

            NamedParts named;
            if (!NamedParts.TryRead(parts, out named)) return false;
            name = new KeratographScreenName
            {
                LastName = named.LastName,
                FirstName = named.FirstName,
                Eye = named.Eye,
                Device = KeratographIdentity.NewDeviceName,
                ExamDate = named.When,
                Kind = named.Screen,
                ScreenName = named.Screen,
                Extension = extension,
                Source = KeratographScreenSource.Jpg,
            };
            return true;
        }

        /// <summary>A picture whose name is close to a screen picture's (it has the device word or a
        /// Right/Left and a date in it), worth listing as a near miss.</summary>
        public static bool LooksLikeOne(string fileName)
        {
            string extension;
            string stem;
            if (!SplitName(fileName, out stem, out extension) || Array.IndexOf(PictureExtensions, extension) < 0)
                return false;
            return stem.IndexOf("KERATOGRAPH", StringComparison.OrdinalIgnoreCase) >= 0
                || (Regex.IsMatch(stem, "_(Right|Left)_", RegexOptions.IgnoreCase) && Regex.IsMatch(stem, "[0-9]{8}"));
        }

        internal static bool SplitName(string fileName, out string stem, out string extension)
        {
            stem = null;
            extension = null;
            if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(new[] { '\\', '/' }) >= 0) return false;
            int dot = fileName.LastIndexOf('.');
            if (dot <= 0) return false;
            stem = fileName.Substring(0, dot);
            extension = fileName.Substring(dot).ToLowerInvariant();
            return true;
        }

        internal static string EyeOfLetter(string text)
        {
            if (string.Equals(text, "R", StringComparison.OrdinalIgnoreCase)) return "OD";
            if (string.Equals(text, "L", StringComparison.OrdinalIgnoreCase)) return "OS";
            return null;
        }

        /// <summary>The parts of a "Last_First_Right|Left_yyyyMMdd-HHmmss_screen" name.</summary>
        internal sealed class NamedParts
        {
            internal string LastName;
            internal string FirstName;
            internal string Eye;
            internal DateTime When;
            internal string Screen;

            internal static bool TryRead(string[] parts, out NamedParts named)
            {
                named = null;
                for (int i = parts.Length - 2; i >= 3; i--)
                {
                    DateTime when;
                    if (!DateTime.TryParseExact(parts[i], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                        continue;
                    string eye = string.Equals(parts[i - 1], "Right", StringComparison.OrdinalIgnoreCase) ? "OD"
                        : string.Equals(parts[i - 1], "Left", StringComparison.OrdinalIgnoreCase) ? "OS" : null;
                    string screen = string.Join("_", parts, i + 1, parts.Length - i - 1).Trim();
                    string last = parts[0].Trim();
                    string first = string.Join("_", parts, 1, i - 2).Trim();
                    if (eye == null || screen.Length == 0 || last.Length == 0 || first.Length == 0) return false;
                    named = new NamedParts { LastName = last, FirstName = first, Eye = eye, When = when, Screen = screen };
                    return true;
                }
                return false;
            }
        }
    }

    /// <summary>The name the Keratograph prints a PDF under: "Last_First_Right|Left_yyyyMMdd-HHmmss_screen.pdf".</summary>
    public sealed class KeratographPrintoutName
    {
        public string LastName { get; private set; }
        public string FirstName { get; private set; }
        /// <summary>"OD" or "OS".</summary>
        public string Eye { get; private set; }
        public DateTime ExamDate { get; private set; }
        /// <summary>The screen that was printed.</summary>
        public string ScreenName { get; private set; }

        /// <summary>Reads a printout's name; false (name null) when it is not one.</summary>
        public static bool TryParse(string fileName, out KeratographPrintoutName name)
        {
            name = null;
            string stem;
            string extension;
            KeratographScreenName.NamedParts named;
            if (!KeratographScreenName.SplitName(fileName, out stem, out extension) || extension != ".pdf"
                || !KeratographScreenName.NamedParts.TryRead(stem.Split('_'), out named))
                return false;
            name = new KeratographPrintoutName
            {
                LastName = named.LastName,
                FirstName = named.FirstName,
                Eye = named.Eye,
                ExamDate = named.When,
                ScreenName = named.Screen,
            };
            return true;
        }
    }

    /// <summary>Which exam a printout's or screen picture's name points to.</summary>
    public sealed class KeratographPrintoutMatch
    {
        public KeratographPrintoutMatchKind Kind { get; }
        /// <summary>The exam, when exactly one matched.</summary>
        public KeratographExam Exam { get; }
        /// <summary>How many exams agreed with the name.</summary>
        public int Candidates { get; }

        internal KeratographPrintoutMatch(KeratographPrintoutMatchKind kind, KeratographExam exam, int candidates)
        {
            Kind = kind;
            Exam = exam;
            Candidates = candidates;
        }

        /// <summary>A printout's exam: the patient's name, the eye and the exam time to the second. Copies of one exam fold into one.</summary>
        public static KeratographPrintoutMatch Find(KeratographPrintoutName name, IEnumerable<KeratographExam> exams)
        {
            if (name == null) throw new ArgumentNullException("name");
            return Of(CandidatesOf(exams, name.Eye, name.ExamDate)
                .Where(exam => SameName(exam.LastName, name.LastName) && SameName(exam.FirstName, name.FirstName)));
        }

        internal static IEnumerable<KeratographExam> CandidatesOf(IEnumerable<KeratographExam> exams, string eye, DateTime when)
        {
            return (exams ?? Enumerable.Empty<KeratographExam>())
                .Where(exam => exam != null && exam.IsKeratograph && exam.PatientFound
                    && string.Equals(exam.Eye, eye, StringComparison.Ordinal)
                    && (exam.ExamDate - when).Duration() < TimeSpan.FromSeconds(1));
        }

        internal static KeratographPrintoutMatch Of(IEnumerable<KeratographExam> matches)
        {
            List<KeratographExam> list = matches.GroupBy(exam => exam.ExamId).Select(group => group.First()).ToList();
            if (list.Count == 1) return new KeratographPrintoutMatch(KeratographPrintoutMatchKind.Matched, list[0], 1);
            return new KeratographPrintoutMatch(list.Count == 0 ? KeratographPrintoutMatchKind.NoExam : KeratographPrintoutMatchKind.Ambiguous, null, list.Count);
        }

        internal static bool SameName(string a, string b)
        {
            return string.Equals(Regex.Replace((a ?? string.Empty).Trim(), @"\s+", " "),
                Regex.Replace((b ?? string.Empty).Trim(), @"\s+", " "), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>One printout as the transfer record counts it.</summary>
    public sealed class KeratographPrintoutLook
    {
        public KeratographPrintoutLook(KeratographPrintoutState state, long size, long uploadedBytes)
        {
            State = state;
            Size = size;
            UploadedBytes = uploadedBytes;
        }

        public KeratographPrintoutState State { get; }
        /// <summary>The file's size; -1 while not known.</summary>
        public long Size { get; }
        /// <summary>What the send put in the save lane; 0 when it was already there, -1 when not sent.</summary>
        public long UploadedBytes { get; }
    }

    /// <summary>
    /// The .EMR file the Keratograph writes beside a screen picture: "Key=Value" lines naming the
    /// patient and the exam. Used only to check the exam a picture's name matched.
    /// </summary>
    public sealed class KeratographEmr
    {
        public string LastName { get; private set; }
        public string FirstName { get; private set; }
        public DateTime? BirthDate { get; private set; }
        /// <summary>"OD", "OS" or null.</summary>
        public string Eye { get; private set; }
        public DateTime? ExamDate { get; private set; }

        /// <summary>Reads the file's text; false (emr null) when it names no patient.</summary>
        public static bool TryParse(byte[] bytes, out KeratographEmr emr)
        {
            emr = null;
            if (bytes == null || bytes.Length == 0) return false;
            string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                if (!values.ContainsKey(key)) values.Add(key, line.Substring(eq + 1).Trim());
            }
            var read = new KeratographEmr
            {
                LastName = First(values, "LastName", "Name", "Surname"),
                FirstName = First(values, "FirstName", "Forename", "GivenName"),
                BirthDate = Date(First(values, "BirthDate", "DateOfBirth", "DOB")),
                ExamDate = Date(First(values, "ExamDate", "Date", "ExamTime")),
            };
            string eye = First(values, "Eye", "Side");
            read.Eye = eye == null ? null
                : eye.StartsWith("R", StringComparison.OrdinalIgnoreCase) || eye.Equals("OD", StringComparison.OrdinalIgnoreCase) ? "OD"
                : eye.StartsWith("L", StringComparison.OrdinalIgnoreCase) || eye.Equals("OS", StringComparison.OrdinalIgnoreCase) ? "OS" : null;
            if (string.IsNullOrWhiteSpace(read.LastName)) return false;
            emr = read;
            return true;
        }

        /// <summary>Null when the file agrees with the exam; else the first fact that differs
        /// ("last-name", "first-name", "birth-date", "eye", "exam-date").</summary>
        public string DisagreesWith(KeratographExam exam)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            if (!KeratographPrintoutMatch.SameName(LastName, exam.LastName)) return "last-name";
            if (!string.IsNullOrWhiteSpace(FirstName) && !KeratographPrintoutMatch.SameName(FirstName, exam.FirstName)) return "first-name";
            if (BirthDate.HasValue && exam.DateOfBirth.HasValue && BirthDate.Value.Date != exam.DateOfBirth.Value.Date) return "birth-date";
            if (Eye != null && exam.Eye != null && !string.Equals(Eye, exam.Eye, StringComparison.Ordinal)) return "eye";
            if (ExamDate.HasValue && (ExamDate.Value - exam.ExamDate).Duration() >= TimeSpan.FromSeconds(1)) return "exam-date";
            return null;
        }

        private static string First(Dictionary<string, string> values, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value;
                if (values.TryGetValue(key, out value) && value.Length > 0) return value;
            }
            return null;
        }

        private static DateTime? Date(string text)
        {
            DateTime parsed;
            if (text != null && DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMdd", "yyyyMMdd-HHmmss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;
            return null;
        }
    }

    /// <summary>One exam held in scope: why, and since when.</summary>
    public sealed class KeratographHeldInScopeRow
    {
        public KeratographHeldInScopeRow(string key, KeratographParkReason reason, long sinceUtcTicks)
        {
            Key = key;
            Reason = reason;
            SinceUtcTicks = sinceUtcTicks;
        }

        public string Key { get; }
        public KeratographParkReason Reason { get; }
        public long SinceUtcTicks { get; }
    }

    /// <summary>
    /// The exams held in scope, kept on the seen ledger so they stay shown across restarts: one row
    /// per exam, its park reason in the size column and the time it was first held as its ingest time.
    /// </summary>
    public static class KeratographHeldInScope
    {
        /// <summary>The ledger name prefix of a held-in-scope row.</summary>
        public const string Prefix = "keratograph-held|";

        /// <summary>The held exams by exam key.</summary>
        public static Dictionary<string, KeratographHeldInScopeRow> Read(OptosLocalSeenLedger ledger)
        {
            var held = new Dictionary<string, KeratographHeldInScopeRow>(StringComparer.Ordinal);
            if (ledger == null) return held;
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows)
            {
                if (!row.FileName.StartsWith(Prefix, StringComparison.Ordinal) || row.FileName.Length <= Prefix.Length) continue;
                string key = KeratographLedger.ExamKeyPrefix + row.FileName.Substring(Prefix.Length);
                KeratographParkReason reason = Enum.IsDefined(typeof(KeratographParkReason), (int)row.SizeBytes)
                    ? (KeratographParkReason)(int)row.SizeBytes : KeratographParkReason.None;
                held[key] = new KeratographHeldInScopeRow(key, reason, row.IngestedUtcTicks);
            }
            return held;
        }

        /// <summary>Holds an exam in scope; a row already there keeps its first time and takes the new reason.</summary>
        public static void Remember(OptosLocalSeenLedger ledger, string examKey, KeratographParkReason reason, long sinceUtcTicks)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            string name = Prefix + KeratographLedger.TailOf(examKey);
            OptosLocalSeenLedgerRow row;
            if (ledger.TryGet(name, out row))
                ledger.MarkRevision(name, (long)reason, 0L, row.ContentSha256, row.IngestedUtcTicks);
            else
                ledger.Add(name, (long)reason, 0L, KeratographLedger.PseudoShaOf(name), Math.Max(0L, sinceUtcTicks));
        }

        public static bool Forget(OptosLocalSeenLedger ledger, string examKey)
        {
            return ledger != null && ledger.Remove(Prefix + KeratographLedger.TailOf(examKey));
        }
    }

    public static partial class KeratographPrintouts
    {
        /// <summary>How long a sent printout waits between checks that it was printed again.</summary>
        public static readonly TimeSpan PrintedAgainRecheck = TimeSpan.FromMinutes(2);

        /// <summary>Sent printouts checked for a new print per listing.</summary>
        public const int MaxPrintedAgainChecks = 3;

        /// <summary>
        /// Which listed files to keep track of, as indexes into <paramref name="names"/>: the newest
        /// first (in listing order when <paramref name="createdUtcTicks"/> is null, the listing being
        /// newest written first; else newest created first), at most <paramref name="max"/>, and past
        /// that every file <paramref name="pending"/> still says is on its way.
        /// </summary>
        public static IEnumerable<int> ChooseListed(IList<string> names, IList<long> createdUtcTicks,
            ISet<string> previousNames, Func<string, bool> pending, int max)
        {
            if (names == null) return new int[0];
            IEnumerable<int> order = Enumerable.Range(0, names.Count);
            if (createdUtcTicks != null)
                order = order.OrderByDescending(i => i < createdUtcTicks.Count ? createdUtcTicks[i] : long.MinValue)
                    .ThenByDescending(i => names[i], StringComparer.OrdinalIgnoreCase);
            var chosen = new List<int>();
            foreach (int index in order)
            {
                if (chosen.Count < max || (pending != null && pending(names[index])))
                    chosen.Add(index);
            }
            return chosen;
        }

        /// <summary>
        /// Which watched (sent) printouts to check for a new print now, as indexes: those last checked
        /// at least <see cref="PrintedAgainRecheck"/> ago, longest unchecked first, at most
        /// <see cref="MaxPrintedAgainChecks"/>; ties go to the newest listed.
        /// </summary>
        public static IEnumerable<int> PickPrintedAgainChecks(IList<long> watchedUtcTicks, bool newestFirst, long nowUtcTicks)
        {
            if (watchedUtcTicks == null) return new int[0];
            return Enumerable.Range(0, watchedUtcTicks.Count)
                .Where(i => nowUtcTicks - watchedUtcTicks[i] >= PrintedAgainRecheck.Ticks)
                .OrderBy(i => watchedUtcTicks[i])
                .ThenBy(i => newestFirst ? i : -i)
                .Take(MaxPrintedAgainChecks)
                .ToList();
        }

        /// <summary>The printouts' transfer tally: sent ones came (or were already there when sent by
        /// content), held ones are parked, the rest pending.</summary>
        public static HistoryTransferRecord BuildRecord(IEnumerable<KeratographPrintoutLook> looks)
        {
            var record = new HistoryTransferRecord("Keratograph", "printout");
            long sourceBytes = 0;
            bool sourceKnown = true;
            long uploaded = 0;
            int uploadedRows = 0;
            foreach (KeratographPrintoutLook look in looks ?? Enumerable.Empty<KeratographPrintoutLook>())
            {
                if (look == null) continue;
                record.Listed++;
                if (look.Size >= 0) sourceBytes += look.Size; else sourceKnown = false;
                switch (look.State)
                {
                    case KeratographPrintoutState.Sent:
                        if (look.UploadedBytes == 0L) record.AlreadyThere++;
                        else record.Came++;
                        if (look.UploadedBytes > 0L)
                        {
                            uploaded += look.UploadedBytes;
                            uploadedRows++;
                        }
                        break;
                    case KeratographPrintoutState.NameNotRead:
                    case KeratographPrintoutState.Ambiguous:
                    case KeratographPrintoutState.NoExam:
                    case KeratographPrintoutState.ExamHeld:
                    case KeratographPrintoutState.NotAPdf:
                        record.Parked++;
                        break;
                    default:
                        record.Pending++;
                        break;
                }
            }
            record.SourceBytes = sourceKnown ? sourceBytes : -1L;
            record.UploadedBytes = uploadedRows > 0 ? uploaded : -1L;
            record.UploadedBytesRows = uploadedRows;
            return record;
        }
    }

    public static partial class KeratographScreens
    {
        /// <summary>The ledger name prefix of a screen picture's row.</summary>
        public const string KeyPrefix = "keratograph-screen|";

        /// <summary>A screen picture's exam: for the named form the patient's name, eye and time; for
        /// the IMAGEnet-style form the eye and time, narrowed by the patient ID when more than one fits.</summary>
        public static KeratographPrintoutMatch Find(KeratographScreenName screen, IEnumerable<KeratographExam> exams)
        {
            if (screen == null) throw new ArgumentNullException("screen");
            List<KeratographExam> candidates = KeratographPrintoutMatch.CandidatesOf(exams, screen.Eye, screen.ExamDate).ToList();
            if (screen.Source == KeratographScreenSource.Jpg)
                return KeratographPrintoutMatch.Of(candidates.Where(exam =>
                    KeratographPrintoutMatch.SameName(exam.LastName, screen.LastName)
                    && KeratographPrintoutMatch.SameName(exam.FirstName, screen.FirstName)));
            KeratographPrintoutMatch match = KeratographPrintoutMatch.Of(candidates);
            if (match.Kind == KeratographPrintoutMatchKind.Ambiguous && !string.IsNullOrWhiteSpace(screen.PatientId))
                return KeratographPrintoutMatch.Of(candidates.Where(exam => SameId(exam.ExternalId, screen.PatientId)));
            return match;
        }

        /// <summary>The identity of a screen picture: eye, device, embedded time and screen.</summary>
        public static string KeyOf(string eye, string device, DateTime embeddedDate, string kind)
        {
            return (eye ?? "NA") + "|" + (device ?? string.Empty).Trim().ToLowerInvariant() + "|"
                + embeddedDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "|"
                + (kind ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>A screen picture's ledger key: its exam and its identity.</summary>
        public static string KeyOf(KeratographExam exam, KeratographScreenName screen)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            if (screen == null) throw new ArgumentNullException("screen");
            return KeyPrefix + KeratographLedger.TailOf(KeratographTransferItem.KeyOf(exam)) + "|" + SentIdentityOf(screen);
        }

        /// <summary>What a sent screen picture is known by, whatever exam it went with.</summary>
        public static string SentIdentityOf(KeratographScreenName screen)
        {
            if (screen == null) throw new ArgumentNullException("screen");
            return KeyOf(screen.Eye, screen.Device, screen.EmbeddedDate, screen.Kind);
        }

        /// <summary>The identity part of a screen picture's ledger key; null for any other row.</summary>
        public static string SentIdentityOfKey(string ledgerKey)
        {
            if (ledgerKey == null || !ledgerKey.StartsWith(KeyPrefix, StringComparison.Ordinal)) return null;
            string rest = ledgerKey.Substring(KeyPrefix.Length);
            int bar = rest.IndexOf('|');
            return bar < 0 || bar == rest.Length - 1 ? null : rest.Substring(bar + 1);
        }

        /// <summary>
        /// How the patient ID in an IMAGEnet-style name compares with the exam's patient: "none" (the
        /// name carries none), "no-id" (the exam's patient has none), "agrees", or "differs".
        /// </summary>
        public static string IdCheck(KeratographScreenName screen, KeratographExam exam, IEnumerable<KeratographExam> exams)
        {
            if (screen == null) throw new ArgumentNullException("screen");
            if (exam == null) throw new ArgumentNullException("exam");
            if (screen.Source != KeratographScreenSource.ImageNet || string.IsNullOrWhiteSpace(screen.PatientId)) return "none";
            if (SameId(exam.ExternalId, screen.PatientId)) return "agrees";
            // Another patient of the same device carrying this ID makes it theirs.
            bool anotherPatients = (exams ?? Enumerable.Empty<KeratographExam>())
                .Any(other => other != null && other.PatientInternalId != exam.PatientInternalId && SameId(other.ExternalId, screen.PatientId));
            if (string.IsNullOrWhiteSpace(exam.ExternalId) && !anotherPatients) return "no-id";
            return "differs";
        }

        private static bool SameId(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
                && string.Equals(a.Trim().TrimStart('0'), b.Trim().TrimStart('0'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed partial class KeratographTransferItem
    {
        /// <summary>The exam's seen-ledger key (see <see cref="KeyOf"/>).</summary>
        public string Key { get { return KeyOf(Exam); } }

        /// <summary>The exam's identity: resolved whenever the item was planned.</summary>
        public KeratographIdentity Identity { get { return KeratographIdentity.Resolve(Exam); } }

        /// <summary>The file name picture <paramref name="picture"/> (1-based) of an exam is filed under.</summary>
        public static string WorkingNameOf(KeratographExam exam, int picture, string marker)
        {
            if (exam == null) throw new ArgumentNullException("exam");
            return "keratograph_"
                + exam.ExamDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_"
                + exam.ExamId.ToString(CultureInfo.InvariantCulture) + "_"
                + (exam.Eye ?? "NA") + "_" + picture.ToString(CultureInfo.InvariantCulture) + (marker ?? string.Empty) + ".png";
        }
    }
}
