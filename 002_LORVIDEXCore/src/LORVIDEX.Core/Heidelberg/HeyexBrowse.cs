using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The master's filter state: the window drop-down, the "new only" view
    /// and the optional search (null = no text filter). Matching
    /// (case-insensitive) is numeric equality on pid/sid for digit terms and
    /// otherwise a substring of the patient's id or name components.
    /// </summary>
    public sealed class HeyexBrowseQuery
    {
        /// <summary>Rows per page when the query names no positive size.</summary>
        public const int DefaultPageSize = 200;

        public HeyexBrowseWindow Window { get; set; }
        public bool NewOnly { get; set; }
        public string Search { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; } = DefaultPageSize;
    }

    /// <summary>One master row: the index entry, its status and why.</summary>
    public sealed class HeyexBrowseRow
    {
        public HeyexSeriesIndexEntry Entry { get; set; }
        public HeyexBrowseStatus Status { get; set; }
        public string Reason { get; set; }
        public long LedgerUtcTicks { get; set; }

        /// <summary>Whether "New + selected" may include this row.</summary>
        public bool CanImport { get { return Entry != null && Entry.IsConvertible; } }

        /// <summary>Whether the ledger says this row was imported.</summary>
        public bool AlreadyImported { get { return Status == HeyexBrowseStatus.Imported; } }

        /// <summary>Whether DradeZa holds this exam, as set by the host.</summary>
        public HeyexCloudPresence CloudPresence { get; set; }

        /// <summary>Nearest matching cloud examination time in the user's
        /// local clock; null without a match.</summary>
        public DateTime? CloudMatchLocal { get; set; }

        /// <summary>Which key the cloud match came from.</summary>
        public string CloudMatchSource { get; set; }

        /// <summary>True when the cloud match rests on the date alone.</summary>
        public bool CloudMatchDateOnly { get; set; }

        /// <summary>The DradeZa patient id of the cloud match; null
        /// otherwise.</summary>
        public Guid? CloudPatientId { get; set; }

        /// <summary>The DradeZa image id of the cloud match; null
        /// otherwise.</summary>
        public Guid? CloudImageId { get; set; }

        /// <summary>Whether this scan is in DradeZa: imported according
        /// to the ledger, or found in the cloud under any source
        /// (<see cref="CloudPresence"/>).</summary>
        public bool InDradeZaAnySource
        {
            get { return AlreadyImported || CloudPresence == HeyexCloudPresence.Present; }
        }
    }

    /// <summary>One page of rows with the paging state.</summary>
    public sealed class HeyexBrowsePage
    {
        public HeyexBrowsePage()
        {
            Rows = new List<HeyexBrowseRow>();
        }

        public List<HeyexBrowseRow> Rows { get; }

        /// <summary>Rows matching the query, before paging.</summary>
        public int Total { get; set; }

        /// <summary>The "N new" number: matching rows a run would convert.</summary>
        public int Importable { get; set; }

        public int PageIndex { get; set; }
        public int PageCount { get; set; }

        public bool HasPrevious { get { return PageIndex > 0; } }
        public bool HasNext { get { return PageIndex + 1 < PageCount; } }
    }

    /// <summary>
    /// The master's decision core: the index crossed with the ledger into
    /// per-row status, filtered by window/search, newest exam first, paged.
    /// UI-free and OS-free; the host supplies the clock and the
    /// UTC-to-local conversion (the ledger and the index keep UTC).
    /// </summary>
    public static partial class HeyexBrowse
    {
        /// <summary>
        /// One page of the master. Window bounds compare the entry's exam
        /// date in LOCAL time (the clock the user reads); rows without an
        /// examination time can only appear under <see cref="HeyexBrowseWindow.All"/>.
        /// </summary>
        public static HeyexBrowsePage Page(HeyexIndex index,
                                           HeyexLedger ledger,
                                           HeyexBrowseQuery query,
                                           DateTime nowUtc,
                                           Func<DateTime, DateTime> utcToLocal)
        {
            return Page(index, ledger, query, nowUtc, utcToLocal, 0L);
        }

        /// <summary>
        /// <see cref="Page"/> with the cursor baseline: entries the cursor
        /// policy counts as baseline describe
        /// <see cref="HeyexBrowseStatus.NotImported"/> instead of new.
        /// </summary>
        public static HeyexBrowsePage Page(HeyexIndex index,
                                           HeyexLedger ledger,
                                           HeyexBrowseQuery query,
                                           DateTime nowUtc,
                                           Func<DateTime, DateTime> utcToLocal,
                                           long baselineUtcTicks)
        {
            if (index == null) throw new ArgumentNullException("index");
            if (ledger == null) throw new ArgumentNullException("ledger");
            if (query == null) throw new ArgumentNullException("query");
            if (utcToLocal == null) throw new ArgumentNullException("utcToLocal");

            DateTime nowLocal = utcToLocal(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc)).Date;

            DateTime? windowStart;
            switch (query.Window)
            {
                case HeyexBrowseWindow.Today:
                    windowStart = nowLocal;
                    break;
                case HeyexBrowseWindow.Last7Days:
                    windowStart = nowLocal.AddDays(-6);
                    break;
                case HeyexBrowseWindow.Last30Days:
                    windowStart = nowLocal.AddDays(-29);
                    break;
                default:
                    windowStart = null;
                    break;
            }

            string search = (query.Search ?? string.Empty).Trim();
            List<HeyexBrowseRow> matching = new List<HeyexBrowseRow>();
            int importable = 0;

            foreach (HeyexSeriesIndexEntry entry in index.Entries)
            {
                if (windowStart != null)
                {
                    if (entry.ExamUtc == null) continue;
                    DateTime examLocal = utcToLocal(entry.ExamUtc.Value).Date;
                    if (examLocal < windowStart.Value) continue;
                }
                if (search.Length > 0 && !Matches(entry, search)) continue;

                HeyexBrowseRow row = Describe(entry, ledger, baselineUtcTicks);
                bool newRow = row.Status == HeyexBrowseStatus.New
                              || row.Status == HeyexBrowseStatus.NotImported;
                if (query.NewOnly && !newRow) continue;
                if (newRow) importable++;
                matching.Add(row);
            }

            matching.Sort(delegate(HeyexBrowseRow a, HeyexBrowseRow b)
            {
                int byTime = b.Entry.ExamUtcTicks.CompareTo(a.Entry.ExamUtcTicks);
                if (byTime != 0) return byTime;
                return b.Entry.Sid.CompareTo(a.Entry.Sid);
            });

            int pageSize = query.PageSize > 0 ? query.PageSize : HeyexBrowseQuery.DefaultPageSize;
            HeyexBrowsePage page = new HeyexBrowsePage();
            page.Total = matching.Count;
            page.Importable = importable;
            page.PageCount = matching.Count == 0
                ? 0
                : (matching.Count + pageSize - 1) / pageSize;

            int requested = query.PageIndex;
            if (requested < 0) requested = 0;
            if (page.PageCount > 0 && requested >= page.PageCount)
            {
                requested = page.PageCount - 1;
            }
            page.PageIndex = requested;

            int from = requested * pageSize;
            for (int i = from; i < matching.Count && i < from + pageSize; i++)
            {
                page.Rows.Add(matching[i]);
            }
            return page;
        }

        /// <summary>The status of one entry against the ledger and the rule.</summary>
        public static HeyexBrowseRow Describe(HeyexSeriesIndexEntry entry, HeyexLedger ledger)
        {
            return Describe(entry, ledger, 0L);
        }

        public static HeyexBrowseRow Describe(HeyexSeriesIndexEntry entry, HeyexLedger ledger,
                                              long baselineUtcTicks)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            if (ledger == null) throw new ArgumentNullException("ledger");

            HeyexBrowseRow row = new HeyexBrowseRow();
            row.Entry = entry;

            HeyexLedgerRow ledgered;
            if (ledger.TryGet(entry.Sid, out ledgered))
            {
                row.LedgerUtcTicks = ledgered.UtcTicks;
                row.Reason = ledgered.Reason;
                if (ledgered.StampChanged(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks)
                    && entry.IsConvertible)
                {
                    // A changed file stamp makes a convertible row new again.
                    row.Status = HeyexBrowseStatus.New;
                    return row;
                }
                switch (ledgered.Outcome)
                {
                    case HeyexLedgerOutcome.Converted:
                        row.Status = HeyexBrowseStatus.Imported;
                        break;
                    case HeyexLedgerOutcome.Baseline:
                        row.Status = entry.IsConvertible
                            ? HeyexBrowseStatus.NotImported
                            : HeyexBrowseStatus.CannotImport;
                        break;
                    case HeyexLedgerOutcome.Failed:
                        row.Status = HeyexBrowseStatus.Failed;
                        break;
                    default:
                        row.Status = HeyexBrowseStatus.Skipped;
                        break;
                }
                return row;
            }

            if (!entry.IsConvertible)
            {
                row.Status = HeyexBrowseStatus.CannotImport;
                row.Reason = HeyexCursorPolicy.SkipReasonFor(entry);
            }
            else
            {
                row.Status = (baselineUtcTicks > 0
                              && HeyexCursorPolicy.IsBaseline(entry, baselineUtcTicks))
                    ? HeyexBrowseStatus.NotImported
                    : HeyexBrowseStatus.New;
            }
            return row;
        }

        /// <summary>
        /// The canonical status wording, one definition so the window's meta
        /// line and a headless isolated run's trace cannot
        /// drift apart. For a ledger-skipped row the
        /// ledger's own reason is the authority (it is what the run recorded);
        /// never-touched convertible rows say "new".
        /// </summary>
        public static string StatusText(HeyexBrowseRow row)
        {
            if (row == null) throw new ArgumentNullException("row");
            switch (row.Status)
            {
                case HeyexBrowseStatus.New:
                    return "new";
                case HeyexBrowseStatus.NotImported:
                    return "not imported";
                case HeyexBrowseStatus.Imported:
                    return "in DradeZa";
                case HeyexBrowseStatus.Failed:
                    return "failed";
                case HeyexBrowseStatus.Skipped:
                case HeyexBrowseStatus.CannotImport:
                    return ReasonText(row.Reason);
                default:
                    return string.Empty;
            }
        }

        /// <summary>Plain-English wording for a cursor-skip reason token.</summary>
        public static string ReasonText(string reason)
        {
            switch ((reason ?? string.Empty).Trim())
            {
                case "notOct":
                    return "not an OCT scan";
                case "octa":
                    return "OCT angiography (not supported yet)";
                case "noSdb":
                    return "scan file missing";
                case "noFolder":
                    return "patient folder not on disk";
                case "unsettled":
                    return "file was still being written";
                case "unreadable":
                    return "couldn't be read";
                case "duplicate":
                    return "already there";
                case "pairedIr":
                    return "IR photo of a cube (comes in with it)";
                case "notImage":
                    return "not an image or report";
                case "":
                    return "skipped";
                default:
                    if (reason.StartsWith("twin:", StringComparison.Ordinal))
                    {
                        return "already there (HEYEX keeps this scan twice)";
                    }
                    if (reason.StartsWith("stage:", StringComparison.Ordinal))
                    {
                        return "failed while saving";
                    }
                    return "skipped (" + reason + ")";
            }
        }

        /// <summary>Full displayable patient name ("surname, givenName"); a
        /// missing component yields the other one alone.</summary>
        public static string PatientText(HeyexSeriesIndexEntry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            string surname = (entry.Surname ?? string.Empty).Trim();
            string given = (entry.GivenName ?? string.Empty).Trim();
            if (surname.Length == 0 && given.Length == 0)
            {
                return "(no name) pid " + entry.Pid.ToString(CultureInfo.InvariantCulture);
            }
            if (surname.Length == 0) return given;
            if (given.Length == 0) return surname;
            return surname + ", " + given;
        }

        /// <summary>Laterality for the window's OD/OS/— cell: R is rechts
        /// (OD), L links (OS), anything else shows a dash.</summary>
        public static string EyeText(string eye)
        {
            switch ((eye ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "R":
                    return "OD";
                case "L":
                    return "OS";
                default:
                    return "—";
            }
        }

        /// <summary>Same numeric pid/sid, else a case-insensitive substring
        /// of the id, either name component or the full name.</summary>
        private static bool Matches(HeyexSeriesIndexEntry entry, string search)
        {
            int number;
            if (int.TryParse(search, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                if (entry.Pid == number || entry.Sid == number) return true;
            }
            return Contains(entry.PatientId, search)
                   || Contains(entry.Surname, search)
                   || Contains(entry.GivenName, search)
                   || Contains(PatientText(entry), search);
        }

        private static bool Contains(string haystack, string needle)
        {
            return !string.IsNullOrEmpty(haystack)
                   && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
