using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The Vantage half of the visit browse. Everything is pure: filtering visits by window and search,
    /// paging and counting them, and counting how much of a visit is already held.
    /// </summary>
    public static class VantageVisitBrowse
    {
        /// <summary>One browse page of Vantage visits (what the picker materialises).</summary>
        public static OptosAdvanceBrowsePage Page(
            IReadOnlyList<VantageVisit> visitsNewestFirst,
            OptosAdvanceBrowseQuery query,
            DateTime nowLocal,
            Func<VantageVisit, int> ledgeredPhotos)
        {
            if (query == null)
            {
                query = new OptosAdvanceBrowseQuery();
            }

            int pageSize = query.PageSize <= 0 ? OptosAdvanceBrowseQuery.DefaultPageSize : query.PageSize;
            DateTime since = OptosAdvanceBrowse.SinceLocal(query.Window, nowLocal);
            List<VantageVisit> filtered = (visitsNewestFirst ?? new List<VantageVisit>())
                .Where(visit => visit != null
                                && visit.VisitLocal >= since
                                && Matches(visit, query.Search))
                .ToList();

            int pageCount = OptosAdvanceBrowsePage.PageCountFor(filtered.Count, pageSize);
            int pageIndex = OptosAdvanceBrowsePage.ClampPageIndex(query.PageIndex, pageCount);
            var rows = new List<OptosAdvanceVisitBrowseRow>();
            foreach (VantageVisit visit in filtered.Skip(pageIndex * pageSize).Take(pageSize))
            {
                int ledgered = ledgeredPhotos == null ? 0 : ledgeredPhotos(visit);
                rows.Add(new OptosAdvanceVisitBrowseRow(visit.ToVisitRow(), ledgered));
            }

            return new OptosAdvanceBrowsePage(rows, filtered.Count, pageIndex, pageSize);
        }

        /// <summary>
        /// The search rule, with Vantage's keys: the whole search must match the START of last name,
        /// first name, or refcode — no contains, so "1" cannot match every visit, and an empty search shows
        /// everything.
        /// </summary>
        public static bool Matches(VantageVisit visit, string search)
        {
            string needle = (search ?? string.Empty).Trim();
            if (needle.Length == 0)
            {
                return true;
            }

            return StartsWith(visit.FamilyName, needle)
                   || StartsWith(visit.GivenName, needle)
                   || StartsWith(visit.RefCode, needle);
        }

        /// <summary>
        /// How many of this visit's photos were taken of this eye within the tolerance of this capture
        /// moment — the number a single cloud photo must prove before its checkmark counts.
        /// </summary>
        public static int PhotosOfEyeNear(
            VantageVisit visit,
            DateTime capturedLocal,
            string eye,
            TimeSpan tolerance)
        {
            if (visit == null)
            {
                return 1;
            }

            string wanted = string.IsNullOrWhiteSpace(eye) ? null : eye.Trim().ToUpperInvariant();
            int count = 0;
            foreach (VantageVisitPhoto photo in visit.Photos)
            {
                if (wanted != null && photo.Eye != null && !string.Equals(photo.Eye, wanted, StringComparison.Ordinal))
                {
                    continue;
                }

                if ((photo.CapturedLocal - capturedLocal).Duration() <= tolerance)
                {
                    count++;
                }
            }

            // Never less than one photo.
            return Math.Max(1, count);
        }

        /// <summary>
        /// How many of a visit's ON-DISK secondaries this PC already holds in its ledger, by the exact file
        /// name — no date math. This is "this PC saved N of the M files" without needing the cloud to answer.
        /// </summary>
        public static int CountLedgered(VantageVisit visit, OptosLocalSeenLedger ledger)
        {
            if (visit == null || ledger == null)
            {
                return 0;
            }

            int ledgered = 0;
            foreach (string name in visit.SecondaryFileNames)
            {
                if (ledger.TryGet(name, out _))
                {
                    ledgered++;
                }
            }

            return ledgered;
        }

        private static bool StartsWith(string value, string prefix)
        {
            return !string.IsNullOrEmpty(value)
                   && value.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
