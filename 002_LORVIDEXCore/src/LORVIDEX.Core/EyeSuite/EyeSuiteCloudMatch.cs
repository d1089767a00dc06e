using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.ImageNet5;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Pure cloud matching for EyeSuite printouts: for one table row, which cloud image it is.
    /// The time tolerance is ImageNet5's photo tolerance, shared rather than copied, and each
    /// image is handed to at most one row.
    /// </summary>
    public static class EyeSuiteCloudMatch
    {
        /// <summary>
        /// Largest time difference at which a cloud image still counts as the same capture as a
        /// printout row.
        /// </summary>
        public static readonly TimeSpan Tolerance = ImageNet5CloudMatch.PhotoTolerance;

        const string TrendSlotPrefix = "~trend|";

        /// <summary>
        /// One PDF produced by this device: the device name matches (trimmed, case-insensitive)
        /// and the file type is PDF.
        /// </summary>
        public static bool IsDevicePrintout(CloudImageFact fact, string deviceName)
        {
            return fact != null
                && !string.IsNullOrWhiteSpace(deviceName)
                && string.Equals(fact.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(fact.FileType, "PDF", StringComparison.Ordinal);
        }

        /// <summary>
        /// The image a printout row should carry as sent? Same device, same eye, not date-only,
        /// and within <see cref="Tolerance"/> of the row's capture time. Trend rows never match.
        /// </summary>
        public static bool IsExactPrintoutFor(CloudImageFact fact, string deviceName, EyeSuitePrintoutUnit unit)
        {
            return unit != null && !unit.IsTrend
                && unit.CapturedAt.HasValue && unit.Eye != null
                && IsDevicePrintout(fact, deviceName)
                && fact.Eye != null && string.Equals(fact.Eye, unit.Eye, StringComparison.Ordinal) && !fact.IsDateOnly
                && (fact.CapturedLocal - unit.CapturedAt.Value).Duration() <= Tolerance;
        }

        /// <summary>
        /// The closest exact printout for a row that is not consumed yet; ties go to the lowest
        /// image id. A found image is added to the consumed set when one is given.
        /// </summary>
        public static CloudImageFact FindPrintout(IEnumerable<CloudImageFact> facts, string deviceName, EyeSuitePrintoutUnit unit, ISet<Guid> consumed)
        {
            if (facts == null || unit == null)
                return null;
            CloudImageFact match = facts
                .Where(fact => IsExactPrintoutFor(fact, deviceName, unit) && (consumed == null || !consumed.Contains(fact.ImageId)))
                .OrderBy(fact => (fact.CapturedLocal - unit.CapturedAt.Value).Duration())
                .ThenBy(fact => fact.ImageId)
                .FirstOrDefault();
            if (match != null && consumed != null)
                consumed.Add(match.ImageId);
            return match;
        }

        /// <summary>
        /// A device PDF of both eyes (OU), not date-only, within <see cref="Tolerance"/> of a
        /// sent trend's time.
        /// </summary>
        public static bool IsTrendPdfAt(CloudImageFact fact, string deviceName, DateTime trendTime)
        {
            return IsDevicePrintout(fact, deviceName)
                && string.Equals(fact.Eye, "OU", StringComparison.Ordinal)
                && !fact.IsDateOnly
                && (fact.CapturedLocal - trendTime).Duration() <= Tolerance;
        }

        /// <summary>
        /// The trend times previously sent for a row's person, read from the ledger and journal keys.
        /// </summary>
        public static IReadOnlyList<DateTime> SentTrendTimes(IEnumerable<string> ledgerAndJournalKeys, string databaseId, IEnumerable<EyeSuitePrintoutUnit> personUnits)
        {
            return new EyeSuiteSentTrends(databaseId, ledgerAndJournalKeys).TimesFor(personUnits);
        }

        /// <summary>
        /// Already in the person's cloud facts? False when the person file is missing or the
        /// patient was not found.
        /// </summary>
        public static bool IsAlreadyInCloud(EyeSuitePersonCloudFacts person, string deviceName, EyeSuitePrintoutUnit unit)
        {
            return IsAlreadyInCloud(person, deviceName, unit, new[] { unit });
        }

        /// <summary>
        /// Already in the person's cloud facts, matched together with the person's other rows so
        /// that each image serves one row only.
        /// </summary>
        public static bool IsAlreadyInCloud(EyeSuitePersonCloudFacts person, string deviceName, EyeSuitePrintoutUnit unit, IEnumerable<EyeSuitePrintoutUnit> personUnits)
        {
            return IsAlreadyInCloud(person, deviceName, unit, personUnits, null);
        }

        /// <summary>
        /// As above; images of the sent trends compete for their own slots, so they are not
        /// handed to an ordinary row. Trend rows are never reported as present.
        /// </summary>
        public static bool IsAlreadyInCloud(EyeSuitePersonCloudFacts person, string deviceName, EyeSuitePrintoutUnit unit, IEnumerable<EyeSuitePrintoutUnit> personUnits, IEnumerable<DateTime> sentTrendTimes)
        {
            if (person == null || !person.PatientFound || unit == null || unit.IsTrend)
                return false;
            IEnumerable<EyeSuitePrintoutUnit> all = (personUnits ?? Enumerable.Empty<EyeSuitePrintoutUnit>()).Concat(new[] { unit });
            return Assign(person.Facts, deviceName, all, sentTrendTimes).ContainsKey(unit.Key);
        }

        /// <summary>
        /// The same capture may exist in an Octopus PDF or in a date-only printout from another
        /// route. Separate source, not a fallback inside this table's device matching: a PDF of
        /// the same day without eye or with a date only; the lowest image id wins.
        /// </summary>
        public static CloudImageFact FindOtherRoutePdf(IEnumerable<CloudImageFact> facts, string deviceName, EyeSuitePrintoutUnit unit)
        {
            if (facts == null || unit == null || unit.IsTrend || !unit.CapturedAt.HasValue)
                return null;
            return facts
                .Where(fact => fact != null
                    && string.Equals(fact.FileType, "PDF", StringComparison.Ordinal)
                    && (IsDevicePrintout(fact, deviceName)
                        || (fact.DeviceName != null && fact.DeviceName.IndexOf("Octopus", StringComparison.OrdinalIgnoreCase) >= 0))
                    && (fact.IsDateOnly || fact.Eye == null)
                    && fact.CapturedLocal.Date == unit.CapturedAt.Value.Date)
                .OrderBy(fact => fact.ImageId)
                .FirstOrDefault();
        }

        /// <summary>
        /// THE matching function: one person's facts and their rows in, row key to fact out.
        /// Claimed rows choose first, closest time first; every image serves at most one row.
        /// </summary>
        public static IReadOnlyDictionary<string, CloudImageFact> Assign(IEnumerable<CloudImageFact> facts, string deviceName,
            IEnumerable<EyeSuitePrintoutUnit> units)
        {
            return Assign(facts, deviceName, units, null);
        }

        /// <summary>
        /// As above; in the claimed pass the images of sent trends also claim one slot per trend
        /// time, and further images of those trends on the same whole second are set aside, so
        /// none of them is matched to an ordinary row.
        /// </summary>
        public static IReadOnlyDictionary<string, CloudImageFact> Assign(IEnumerable<CloudImageFact> facts, string deviceName,
            IEnumerable<EyeSuitePrintoutUnit> units, IEnumerable<DateTime> sentTrendTimes)
        {
            string device = deviceName;
            var allFacts = (facts ?? Enumerable.Empty<CloudImageFact>())
                .Where(fact => IsDevicePrintout(fact, device))
                .ToList();
            var allUnits = (units ?? Enumerable.Empty<EyeSuitePrintoutUnit>())
                .Where(unit => unit != null && !unit.IsTrend)
                .GroupBy(unit => unit.Key, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
            var sentTrends = (sentTrendTimes ?? Enumerable.Empty<DateTime>()).ToList();
            var result = new Dictionary<string, CloudImageFact>(StringComparer.OrdinalIgnoreCase);
            var claimedSlots = new HashSet<string>(StringComparer.Ordinal);
            var used = new HashSet<Guid>();
            foreach (bool claimed in new[] { true, false })
            {
                var candidates = new List<Tuple<string, CloudImageFact, TimeSpan>>();
                foreach (EyeSuitePrintoutUnit unit in allUnits.Where(unit => unit.IsClaimed == claimed))
                {
                    foreach (CloudImageFact fact in allFacts.Where(fact => IsExactPrintoutFor(fact, device, unit)))
                        candidates.Add(Tuple.Create(unit.Key, fact, (fact.CapturedLocal - unit.CapturedAt.Value).Duration()));
                }
                if (claimed)
                {
                    for (int index = 0; index < sentTrends.Count; index++)
                    {
                        string slot = TrendSlotPrefix + index.ToString(CultureInfo.InvariantCulture);
                        foreach (CloudImageFact fact in allFacts.Where(f => IsTrendPdfAt(f, device, sentTrends[index])))
                            candidates.Add(Tuple.Create(slot, fact, (fact.CapturedLocal - sentTrends[index]).Duration()));
                    }
                }
                foreach (var candidate in candidates.OrderBy(item => item.Item3).ThenBy(item => item.Item1, StringComparer.Ordinal).ThenBy(item => item.Item2.ImageId))
                {
                    if (used.Contains(candidate.Item2.ImageId)) continue;
                    if (candidate.Item1.StartsWith(TrendSlotPrefix, StringComparison.Ordinal))
                    {
                        if (claimedSlots.Add(candidate.Item1)) used.Add(candidate.Item2.ImageId);
                        continue;
                    }
                    if (result.ContainsKey(candidate.Item1)) continue;
                    result.Add(candidate.Item1, candidate.Item2);
                    used.Add(candidate.Item2.ImageId);
                }
                if (claimed)
                    foreach (DateTime trendTime in sentTrends)
                        foreach (CloudImageFact fact in allFacts.Where(f => !used.Contains(f.ImageId) && IsTrendPdfAt(f, device, trendTime) && WholeSecond(f.CapturedLocal) == WholeSecond(trendTime)))
                            used.Add(fact.ImageId);
            }
            return result;
        }

        static DateTime WholeSecond(DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Whether a row gets the gate: not a revision, not sent Again, and not a trend.
        /// </summary>
        public static bool GateApplies(EyeSuiteTransferItem item, EyeSuiteSendMode mode)
        {
            return item != null && !item.IsRevision && mode != EyeSuiteSendMode.Again && !item.Unit.IsTrend;
        }
    }
}
