using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The Keratograph's arrivals, on the shared seen ledger: one vocabulary for "has this
    /// already been considered".
    /// </summary>
    public static class KeratographArrivals
    {
        /// <summary>The ledger name prefix of an arrival row.</summary>
        public const string Prefix = "keratograph-new|";

        /// <summary>The header line, then the database path (so a changed folder can never
        /// inherit the old folder's arrivals), then one arrival key per line, sorted.</summary>
        public const string KnownHeader = "# keratograph-known v1";

        /// <summary>Every current arrival not already known, each once.</summary>
        public static List<string> NewKeys(ICollection<string> known, IEnumerable<string> current)
        {
            var result = new List<string>();
            if (known == null) return result;
            foreach (string canonical in current ?? Enumerable.Empty<string>())
                if (canonical != null && !known.Contains(canonical) && !result.Contains(canonical))
                    result.Add(canonical);
            return result;
        }

        public static string Serialize(string databasePath, IEnumerable<string> keys)
        {
            var sb = new StringBuilder();
            sb.Append(KnownHeader).Append('\n');
            sb.Append((databasePath ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
            foreach (string key in (keys ?? Enumerable.Empty<string>())
                .Where(KeratographLedger.IsExamKey)
                .OrderBy(k => k, StringComparer.Ordinal))
                sb.Append(key).Append('\n');
            return sb.ToString();
        }

        /// <summary>Null when the text is empty, the database changed, or the format is
        /// wrong: the caller then records NOTHING.</summary>
        public static HashSet<string> TryParse(string text, string databasePath)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] lines = text.Split('\n');
            if (lines.Length < 2
                || !string.Equals(lines[0].TrimEnd('\r'), KnownHeader, StringComparison.Ordinal)
                || !string.Equals(lines[1].TrimEnd('\r'), databasePath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return null;
            var set = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 2; i < lines.Length; i++)
            {
                string key = lines[i].TrimEnd('\r');
                if (KeratographLedger.IsExamKey(key)) set.Add(key);
            }
            return set;
        }

        /// <summary>
        /// The exam keys of the arrival rows this collector has recorded in the ledger.
        /// </summary>
        public static HashSet<string> Read(OptosLocalSeenLedger ledger)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (ledger == null) return set;
            foreach (OptosLocalSeenLedgerRow r in ledger.Rows)
                if (r.FileName.StartsWith(Prefix, StringComparison.Ordinal)
                    && r.FileName.Length > Prefix.Length)
                    set.Add("keratograph|" + r.FileName.Substring(Prefix.Length));
            return set;
        }

        /// <summary>Records an arrival once; a row already present is untouched, so an
        /// arrival is timestamped ONCE.</summary>
        public static bool Remember(OptosLocalSeenLedger ledger, string examKey, long nowUtcTicks)
        {
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            string name = Prefix + KeratographLedger.TailOf(examKey);
            if (ledger.TryGet(name, out _)) return false;
            ledger.Add(name, 0, 0, KeratographLedger.PseudoShaOf(name), Math.Max(0L, nowUtcTicks));
            return true;
        }

        public static bool Forget(OptosLocalSeenLedger ledger, string examKey)
        {
            return ledger != null && KeratographLedger.IsExamKey(examKey)
                && ledger.Remove(Prefix + KeratographLedger.TailOf(examKey));
        }

        /// <summary>
        /// The arrivals that have settled: those whose evaluation's decision is AlreadySent or
        /// NotAPicture, and those with no evaluation at all while other evaluations were given
        /// (the exam left).
        /// </summary>
        public static List<string> Settled(IEnumerable<string> arrivals, IEnumerable<KeratographExamEvaluation> evaluated)
        {
            var byKey = new Dictionary<string, KeratographExamEvaluation>(StringComparer.Ordinal);
            foreach (KeratographExamEvaluation exam in evaluated ?? Enumerable.Empty<KeratographExamEvaluation>())
                if (exam != null && exam.Key != null && !byKey.ContainsKey(exam.Key))
                    byKey.Add(exam.Key, exam);
            var settled = new List<string>();
            foreach (string key in arrivals ?? Enumerable.Empty<string>())
                if (byKey.TryGetValue(key, out KeratographExamEvaluation exam))
                {
                    if (exam.Decision == KeratographPlanDecision.AlreadySent
                        || exam.Decision == KeratographPlanDecision.NotAPicture)
                        settled.Add(key);
                }
                else if (byKey.Count > 0)
                    // No evaluation for it means the exam left, unless the caller passed none
                    // at all (then nothing settles).
                    settled.Add(key);
            return settled;
        }
    }

    /// <summary>
    /// The Keratograph's card wording, shared so it is taught once.
    /// </summary>
    public static class KeratographCard
    {
        public const string Database = "Database";
        public const string NewExams = "New exams";
        public const string OlderExams = "Older exams";
        public const string Printouts = "Printouts";
        public const string Change = "Change";
        public const string SendOlder = "Send older exams";
        public const string PickPrintFolder = "Pick print folder";
        public const string Maps = "Maps";
        public const string PickExportFolder = "Pick export folder";
        public const string HowToSetUp = "How to set up";
        public const string ExportsOffDetail = "Pick the folder the Keratograph exports into";
        public const string ExportsWaitingDetail = "Waiting for the first export";
        public const string ReadOnly = "read only";
        public const string Off = "Off";
        public const string NoneToSend = "None to send";
        public const string OlderOrder = "most recently seen patients first";
        public const string PrintoutsDetail = "Printouts and screen pictures here; each goes with its exam";
        public const string PrintoutsOffDetail = "Pick the folder the Keratograph prints PDFs into";
        public const string Footer = "DradeZa only reads the Keratograph's files. It never changes anything in C:\\TOPO.";

        public static string PrintoutsUnreadable(bool accessDenied)
        {
            return accessDenied
                ? "No permission to read this folder. Pick print folder."
                : "This folder could not be read. Pick print folder.";
        }

        /// <summary>The window choices: saved value and label.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> WindowChoices = new[]
        {
            new KeyValuePair<string, string>("off", "Nothing older"),
            new KeyValuePair<string, string>("today", "Today"),
            new KeyValuePair<string, string>("7d", "Last 7 days"),
            new KeyValuePair<string, string>("30d", "Last 30 days"),
            new KeyValuePair<string, string>("all", "Whole history"),
        };

        /// <summary>
        /// The window's saved value: an unrecognised value is the default ("today").
        /// </summary>
        public static int WindowIndexOf(string value)
        {
            string v = (value ?? string.Empty).Trim().ToLowerInvariant();
            for (int i = 0; i < WindowChoices.Count; i++)
                if (WindowChoices[i].Key == v) return i;
            return 1;
        }

        public static string WindowValueAt(int index)
        {
            return index >= 0 && index < WindowChoices.Count ? WindowChoices[index].Key : "today";
        }

        /// <param name="healthState">the collector's word for the state of things.</param>
        public static string StateWord(bool switchedOn, string healthState)
        {
            switch (switchedOn)
            {
                case false:
                    return Off;
            }
            switch (healthState ?? string.Empty)
            {
                case "watching":
                    return "Watching";
                case "starting":
                case "stopped":
                case "":
                    return "Starting";
                case "stalled":
                    return "Starting again";
                case "disabled":
                    return Off;
                case "folder not chosen":
                    return "Needs a folder";
                case "autosave disabled":
                    return "Autosave off";
                case "folder not answering":
                    return "Waiting for the folder";
                case "database unreadable":
                    return "Waiting for the database";
                default:
                    // Anything else reads as waiting, never as an error.
                    return "Not watching";
            }
        }

        /// <summary>
        /// The database line, naming how many other Keratograph databases are not read.
        /// </summary>
        public static string DatabaseNote(string healthState, string folder, int otherDatabasesInUse)
        {
            string note = DatabaseNote(healthState, folder);
            if (otherDatabasesInUse <= 0 || !string.Equals(note, ReadOnly, StringComparison.Ordinal)) return note;
            return otherDatabasesInUse == 1
                ? "read only. 1 other Keratograph database is not read."
                : "read only. " + otherDatabasesInUse.ToString(CultureInfo.InvariantCulture) + " other Keratograph databases are not read.";
        }

        public static string DatabaseNote(string healthState, string folder)
        {
            // The claim names the folder because the folder is something the operator chose.
            string f = string.IsNullOrWhiteSpace(folder) ? "C:\\TOPO" : folder.Trim();
            switch (healthState ?? string.Empty)
            {
                case "pdms on sql server":
                    return "GO.XML in " + f + " points to a SQL Server. Only the Keratograph's own"
                        + " catalog.mdb can be read.";
                case "database unreadable":
                    return "catalog.mdb in " + f + " could not be read just now. Trying again.";
                case "database not recognized":
                    return "The database in " + f
                        + " is not the Keratograph's. Change the Database folder.";
                case "not a keratograph folder":
                    return f + " has no catalog.mdb and TOPO.BMP. Change the Database folder.";
                case "keratograph not turned on":
                    return "GO.XML in " + f + " has the Keratograph turned off."
                        + " Change the Database folder.";
                case "access denied":
                    return "No permission to read " + f + ". Change the Database folder.";
                case "folder missing":
                case "folder not chosen":
                    return "Pick the Keratograph's folder (usually C:\\TOPO).";
                case "folder not answering":
                    return f + " is not answering. Trying again.";
                default:
                    return ReadOnly;
            }
        }

        public static string OlderWords(int toSend)
        {
            return toSend > 0 ? toSend.ToString("N0", CultureInfo.InvariantCulture) + " to send" : NoneToSend;
        }

        // 'last exam Mon 11-14 7:02 PM' / 'no exams yet'
        public static string LastExamWords(DateTime? lastExamLocal)
        {
            if (!lastExamLocal.HasValue) return "no exams yet";
            return "last exam " + lastExamLocal.Value.ToString("ddd MM-dd h:mm tt", CultureInfo.InvariantCulture);
        }

        public static string ExportsUnreadable(bool accessDenied)
        {
            return accessDenied
                ? "No permission to read this folder. Pick export folder."
                : "This folder cannot be read now. Pick export folder.";
        }

        // "Last map" shows the newest map that has arrived: its time today, else its date.
        public static string LastMapWords(DateTime? lastLocal, DateTime nowLocal)
        {
            if (!lastLocal.HasValue) return ExportsWaitingDetail;
            return "Last map " + (lastLocal.Value.Date == nowLocal.Date
                ? lastLocal.Value.ToString("h:mm tt", CultureInfo.CurrentCulture)
                : lastLocal.Value.ToString("MMM d", CultureInfo.CurrentCulture));
        }

        // A refused folder, with the reason and the advice that follows it.
        public static string ExportFolderRefusal(string reason)
        {
            return reason + " In the Keratograph, export into a folder of its own, for example C:\\Unified_imaging\\keratograph-export.";
        }

        public static string PrintFolderRefusal(string reason)
        {
            return reason + " In the Keratograph, Print to PDF into a folder of its own, for example C:\\Unified_imaging\\keratograph-printouts.";
        }

        // The steps that set up the Keratograph's export.
        public static readonly string[] ExportSteps = new[]
        {
            "In File Explorer, make the folder C:\\Unified_imaging\\keratograph-export.",
            "In the Keratograph: Settings > Miscellaneous Settings > Export.",
            "Under External Software, pick User 1 in Label. Edit Label, type Unified, OK.",
            "Tick Active. Data will be exported to directory: C:\\Unified_imaging\\keratograph-export.",
            "Untick Remove old files before export. Leave Zip-File Format ticked. Tick Create PatientExport.xml and Automatic export. Save.",
            "Here, press Pick export folder and choose the same folder.",
            "An older exam: open it in the Keratograph, then External Software > Unified.",
        };

        /// <summary>
        /// Older exams, not today's, inside the window (or in scope by memory): how many are
        /// still to send and how many are already sent.
        /// </summary>
        public static KeratographOlderCount CountOlder(
            IEnumerable<KeratographExamEvaluation> evaluated,
            OptosLocalBackfillWindow window, DateTime nowLocal)
        {
            int toSend = 0;
            int sent = 0;
            foreach (KeratographExamEvaluation exam in evaluated ?? new KeratographExamEvaluation[0])
            {
                if (exam == null) continue;
                if (exam.ExamDate.Date == nowLocal.Date) continue;   // live already, in its place
                bool inWindow = exam.InScopeByMemory
                    || (window != null && window.Includes(exam.ExamDate, nowLocal.Ticks));
                if (!inWindow) continue;
                if (exam.Decision == KeratographPlanDecision.AlreadySent) sent++;
                else if (exam.Decision == KeratographPlanDecision.PendingHistory ||
                         exam.Decision == KeratographPlanDecision.OutsideWindow)
                    toSend++;
            }
            return new KeratographOlderCount(toSend, sent);
        }
    }

    // 'Send older exams (271 to send)', and the progress of a running send.
    public sealed class KeratographOlderCount
    {
        internal KeratographOlderCount(int toSend, int sent) { ToSend = toSend; Sent = sent; }
        public int ToSend { get; }
        public int Sent { get; }
        // With nothing to send the bar must not read EMPTY.
        public double Percent => ToSend + Sent == 0 ? 100 : 100.0 * Sent / (ToSend + Sent);
    }
}
