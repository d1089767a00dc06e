using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Reconciliation;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// What the browse window asks for: the date window, the search text, and which page of what size.
    /// </summary>
    public sealed class OptosAdvanceBrowseQuery
    {
        public const int DefaultPageSize = 25;

        public OptosAdvanceBrowseWindow Window { get; set; }

        public string Search { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; } = DefaultPageSize;
    }

    /// <summary>
    /// One visit row as the browse shows it: the visit, how many of its photos this PC copied, and what
    /// the cloud answered about it.
    /// </summary>
    public sealed partial class OptosAdvanceVisitBrowseRow
    {
        public OptosAdvanceVisitBrowseRow(OptosAdvanceVisitRow visit, int ledgeredPhotos)
        {
            if (visit == null)
            {
                throw new ArgumentNullException(nameof(visit));
            }

            Visit = visit;
            LedgeredPhotos = Math.Max(0, ledgeredPhotos);
        }

        public OptosAdvanceVisitRow Visit { get; }

        /// <summary>How many of the visit's photos this PC's ledger holds.</summary>
        public int LedgeredPhotos { get; }

        /// <summary>True when this PC copied every photo of a visit that has photos.</summary>
        public bool AllLedgered => Visit.PhotoCount > 0 && LedgeredPhotos >= Visit.PhotoCount;

        public bool CanImport => Visit.PhotoCount > 0;

        public OptosAdvanceCloudPresence CloudPresence { get; set; }

        /// <summary>The cloud holds a patient under this visit's Medical Record Number whose name or birth date differ.</summary>
        public bool PatientIdentityConflict { get; set; }

        public Guid? CloudPatientId { get; set; }

        public Guid? CloudImageId { get; set; }

        public int CloudMatchedPhotos { get; set; }

        /// <summary>Local time of the matched cloud photo.</summary>
        public DateTime? CloudMatchLocal { get; set; }

        public bool CloudMatchDateOnly { get; set; }

        /// <summary>The producer's name for the matched cloud photo.</summary>
        public string CloudMatchSource { get; set; }

        /// <summary>True when the visit is already held, by this PC's ledger or by the cloud.</summary>
        public bool InDradeZaAnySource => AllLedgered || CloudPresence == OptosAdvanceCloudPresence.Present;

        public int CloudSkippedPhotos { get; set; }

        /// <summary>Whether an import should ask first.</summary>
        public bool AskBeforeImport
        {
            get
            {
                if (InDradeZaAnySource)
                {
                    return true;
                }

                if (CloudSkippedPhotos <= 0)
                {
                    return false;
                }

                return CloudPresence != OptosAdvanceCloudPresence.Absent
                       && CloudPresence != OptosAdvanceCloudPresence.Partial
                       && CloudPresence != OptosAdvanceCloudPresence.PatientNotFound;
            }
        }

        public OptosAdvanceVisitStatus Status
        {
            get
            {
                if (!CanImport)
                {
                    return OptosAdvanceVisitStatus.CannotImport;
                }

                if (InDradeZaAnySource)
                {
                    return OptosAdvanceVisitStatus.Imported;
                }

                if (LedgeredPhotos > 0 || CloudPresence == OptosAdvanceCloudPresence.Partial)
                {
                    return OptosAdvanceVisitStatus.Partial;
                }

                return OptosAdvanceVisitStatus.NotImported;
            }
        }
    }

    /// <summary>
    /// A page of visit browse rows: one browse window's result, with its total and page bounds.
    /// </summary>
    public sealed class OptosAdvanceBrowsePage
    {
        public OptosAdvanceBrowsePage(IEnumerable<OptosAdvanceVisitBrowseRow> rows, long total, int pageIndex, int pageSize)
        {
            Rows = new ReadOnlyCollection<OptosAdvanceVisitBrowseRow>(new List<OptosAdvanceVisitBrowseRow>(rows ?? Enumerable.Empty<OptosAdvanceVisitBrowseRow>()));
            Total = Math.Max(0, total);
            PageSize = pageSize <= 0 ? OptosAdvanceBrowseQuery.DefaultPageSize : pageSize;
            PageCount = PageCountFor(Total, PageSize);
            PageIndex = ClampPageIndex(pageIndex, PageCount);
        }

        public IReadOnlyList<OptosAdvanceVisitBrowseRow> Rows { get; }

        public long Total { get; }

        public int PageIndex { get; }

        public int PageSize { get; }

        public int PageCount { get; }

        public bool HasPrevious => PageIndex > 0;

        public bool HasNext => PageIndex + 1 < PageCount;

        /// <summary>How many pages a total rounds up to (0 when there is nothing to page).</summary>
        public static int PageCountFor(long total, int pageSize)
        {
            if (total <= 0 || pageSize <= 0)
            {
                return 0;
            }

            return (int)Math.Min(int.MaxValue, (total + pageSize - 1) / pageSize);
        }

        /// <summary>A page index held inside [0, pageCount-1] (0 when there are no pages).</summary>
        public static int ClampPageIndex(int pageIndex, int pageCount)
        {
            if (pageCount <= 0)
            {
                return 0;
            }

            return Math.Max(0, Math.Min(pageIndex, pageCount - 1));
        }
    }

    /// <summary>
    /// The browse window's pure policy: date windows, device filtering, cloud matching, and the visit
    /// status rule. No database and no network; both read stores feed in.
    /// </summary>
    public static class OptosAdvanceBrowse
    {
        private const long OneDayMillis = 86400000L;

        private const long PlaceholderDobMillis = -3885360000000L;

        /// <summary>The lowest local time each browse window shows. All starts at 1 January 1753.</summary>
        public static DateTime SinceLocal(OptosAdvanceBrowseWindow window, DateTime nowLocal)
        {
            switch (window)
            {
                case OptosAdvanceBrowseWindow.Last7Days:
                    return nowLocal.AddDays(-7);
                case OptosAdvanceBrowseWindow.Last30Days:
                    return nowLocal.AddDays(-30);
                case OptosAdvanceBrowseWindow.All:
                    return new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
                default:
                    return nowLocal.Date;
            }
        }

        /// <summary>The settings tag for a window (today / 7d / 30d / all).</summary>
        public static OptosAdvanceBrowseWindow WindowFromTag(string tag)
        {
            switch ((tag ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "7d":
                    return OptosAdvanceBrowseWindow.Last7Days;
                case "30d":
                    return OptosAdvanceBrowseWindow.Last30Days;
                case "all":
                    return OptosAdvanceBrowseWindow.All;
                default:
                    return OptosAdvanceBrowseWindow.Today;
            }
        }

        /// <summary>The settings tag for a window — the inverse of <see cref="WindowFromTag"/>.</summary>
        public static string WindowTag(OptosAdvanceBrowseWindow window)
        {
            switch (window)
            {
                case OptosAdvanceBrowseWindow.Last7Days:
                    return "7d";
                case OptosAdvanceBrowseWindow.Last30Days:
                    return "30d";
                case OptosAdvanceBrowseWindow.All:
                    return "all";
                default:
                    return "today";
            }
        }

        /// <summary>The tile label the browse window counts with.</summary>
        public static string WindowLabel(OptosAdvanceBrowseWindow window)
        {
            switch (window)
            {
                case OptosAdvanceBrowseWindow.Last7Days:
                    return "the last 7 days";
                case OptosAdvanceBrowseWindow.Last30Days:
                    return "the last 30 days";
                case OptosAdvanceBrowseWindow.All:
                    return "all visits";
                default:
                    return "today";
            }
        }

        /// <summary>
        /// Whether a producer/device name is an Optos machine: names containing OPTOS, OPTOMAP, DAYTONA,
        /// CALIFORNIA, MONACO, or SILVERSTONE, or a <c>P200</c> model prefix not followed by a digit
        /// (P200C, P200DTx).
        /// </summary>
        public static bool IsOptosDevice(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return false;
            }

            string upper = deviceName.Trim().ToUpperInvariant();
            foreach (string part in OptosDeviceNameParts)
            {
                if (upper.Contains(part))
                {
                    return true;
                }
            }

            // P200xx model names, but not a longer number that merely starts with P200.
            int at = upper.IndexOf("P200", StringComparison.Ordinal);
            while (at >= 0)
            {
                int after = at + 4;
                if (after >= upper.Length || !char.IsDigit(upper[after]))
                {
                    return true;
                }

                at = upper.IndexOf("P200", at + 1, StringComparison.Ordinal);
            }

            return false;
        }

        private static readonly string[] OptosDeviceNameParts =
        {
            "OPTOS",
            "OPTOMAP",
            "DAYTONA",
            "CALIFORNIA",
            "MONACO",
            "SILVERSTONE"
        };

        /// <summary>
        /// True when a cloud fact is an Optos photo: OCT facts skipped, device per IsOptosDevice.
        /// </summary>
        public static bool IsOptosPhoto(CloudImageFact fact)
        {
            return fact != null && !fact.IsOct && IsOptosDevice(fact.DeviceName);
        }

        /// <summary>How many of a visit's photos the cloud holds, N of M. Consumes one matching Optos fact
        /// per photo (no eye given) until one goes unmatched. <paramref name="firstMatch"/> is the first
        /// matched fact.</summary>
        public static int CountCloudMatches(IEnumerable<CloudImageFact> facts,
                                            int photoCount,
                                            DateTime? capturedLocal,
                                            ISet<Guid> consumed,
                                            out CloudImageFact firstMatch)
        {
            firstMatch = null;
            if (facts == null || photoCount <= 0 || !capturedLocal.HasValue)
            {
                return 0;
            }

            List<CloudImageFact> optosFacts = facts.Where(IsOptosPhoto).ToList();
            ISet<Guid> guard = consumed ?? new HashSet<Guid>();
            int matched = 0;
            for (int i = 0; i < photoCount; i++)
            {
                CloudImageFact hit = ImageNet5CloudMatch.FindMatch(optosFacts, false, null, capturedLocal, guard);
                if (hit == null)
                {
                    break;
                }

                if (firstMatch == null)
                {
                    firstMatch = hit;
                }

                matched++;
            }

            return matched;
        }

        /// <summary>True when the cloud holds all <paramref name="photoCount"/> photos of a visit,
        /// derived from the count.</summary>
        public static bool IsWholeVisitInCloud(IEnumerable<CloudImageFact> facts, int photoCount, DateTime? capturedLocal)
        {
            if (photoCount <= 0)
            {
                return false;
            }

            CloudImageFact first;
            return CountCloudMatches(facts, photoCount, capturedLocal, null, out first) >= photoCount;
        }

        /// <summary>
        /// Whether ONE photo is held: true when the cloud has at least
        /// <paramref name="photosOfThisEyeNearby"/> Optos photos of this eye near this capture moment.
        /// </summary>
        public static bool IsPhotoHeld(IEnumerable<CloudImageFact> facts, string eye, DateTime capturedLocal, int photosOfThisEyeNearby)
        {
            if (facts == null)
            {
                return false;
            }

            List<CloudImageFact> optosFacts = facts.Where(IsOptosPhoto).ToList();
            int need = Math.Max(1, photosOfThisEyeNearby);
            var consumed = new HashSet<Guid>();
            int matched = 0;
            DateTime? when = capturedLocal;
            while (matched < need && ImageNet5CloudMatch.FindMatch(optosFacts, false, eye, when, consumed) != null)
            {
                matched++;
            }

            return matched >= need;
        }

        /// <summary>Presence from matched/of counts: zero matched (or no photos) is Absent, fewer than
        /// all is Partial, all is Present.</summary>
        public static OptosAdvanceCloudPresence PresenceFor(int matched, int photoCount)
        {
            if (photoCount <= 0 || matched <= 0)
            {
                return OptosAdvanceCloudPresence.Absent;
            }

            return matched < photoCount
                ? OptosAdvanceCloudPresence.Partial
                : OptosAdvanceCloudPresence.Present;
        }

        /// <summary>
        /// The checkmark's second part. Carries the matched photo's time with a leading comma that
        /// supplies the separator the caller omits, and the producer's own name.
        /// </summary>
        private static string DescribeMatch(OptosAdvanceVisitBrowseRow row)
        {
            string when = row.CloudMatchLocal == null
                ? null
                : row.CloudMatchLocal.Value.ToString(row.CloudMatchDateOnly ? "d" : "g", CultureInfo.CurrentCulture);
            string producer = string.IsNullOrWhiteSpace(row.CloudMatchSource) ? "other source" : row.CloudMatchSource;
            return when == null ? " · " + producer : ", " + when + " · " + producer;
        }

        /// <summary>Whether one cloud patient row is plausibly the same patient as the Optos visit:
        /// last and first name EXACT (ordinal ignore case), plus one passing criterion — the same
        /// normalized identifier, or a birth date within one day — the placeholder DOB sentinel never
        /// counting as a DOB match.</summary>
        public static bool IsSamePerson(string visitFamilyName,
                                        string visitGivenName,
                                        long? visitDobMillis,
                                        string visitPatientId,
                                        string patientLastName,
                                        string patientFirstName,
                                        long? patientDobMillis,
                                        string patientEmrId)
        {
            if (!NameEquals(visitFamilyName, patientLastName) || !NameEquals(visitGivenName, patientFirstName))
            {
                return false;
            }

            if (visitDobMillis.HasValue && patientDobMillis.HasValue
                && patientDobMillis.Value != PlaceholderDobMillis
                && Math.Abs(visitDobMillis.Value - patientDobMillis.Value) <= OneDayMillis)
            {
                return true;
            }

            string machine = PatientIdentityRules.NormalizeEmrId(visitPatientId, false);
            string server = PatientIdentityRules.NormalizeEmrId(patientEmrId, false);
            return machine != null && string.Equals(machine, server, StringComparison.Ordinal);
        }

        private static bool NameEquals(string left, string right)
        {
            string a = (left ?? string.Empty).Trim();
            string b = (right ?? string.Empty).Trim();
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The plain count phrase — "X of Y copied by this PC".</summary>
        private static string LedgerWords(OptosAdvanceVisitBrowseRow row)
        {
            int photos = row.Visit.PhotoCount;
            return row.LedgeredPhotos > 0
                ? row.LedgeredPhotos.ToString(CultureInfo.CurrentCulture) + " of " + photos.ToString(CultureInfo.CurrentCulture) + " copied by this PC"
                : "not imported";
        }
        /// <summary>The row's one status line. The ledger beats the cloud, and "in DradeZa" stands
        /// for whole visits exactly; a partial visit reads "N of M in DradeZa".
        /// </summary>
        public static string StatusText(OptosAdvanceVisitBrowseRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            int photos = row.Visit.PhotoCount;
            if (!row.CanImport)
            {
                return "no photos";
            }

            if (row.AllLedgered)
            {
                return "in DradeZa (copied by this PC)";
            }

            switch (row.CloudPresence)
            {
                case OptosAdvanceCloudPresence.Present:
                    return "in DradeZa" + DescribeMatch(row);
                case OptosAdvanceCloudPresence.Partial:
                    return row.CloudMatchedPhotos.ToString(CultureInfo.CurrentCulture) + " of " + photos.ToString(CultureInfo.CurrentCulture) + " in DradeZa" + DescribeMatch(row);
                case OptosAdvanceCloudPresence.Checking:
                    return LedgerWords(row) + " · checking…";
                case OptosAdvanceCloudPresence.NoMrn:
                    return LedgerWords(row) + " (no patient ID to check)";
                case OptosAdvanceCloudPresence.PatientNotFound:
                    return LedgerWords(row) + " (patient not in DradeZa)";
                case OptosAdvanceCloudPresence.PatientAmbiguous:
                    return LedgerWords(row) + " (? several patients have this ID)";
                case OptosAdvanceCloudPresence.Failed:
                    return LedgerWords(row) + " (? couldn't check the cloud)";
                case OptosAdvanceCloudPresence.Absent:
                    return LedgerWords(row);
                default:
                    return LedgerWords(row);
            }
        }
    }
}
