/*
 * Helpers for the index connector. A guarded start opens an index reader, runs the index lane and
 * turns any failure into a noted unreachable state. Small static selectors and predicates serve as
 * LINQ delegates over folders, index rows, browse rows, patients and owed items. A per-file step
 * reads the shared ledger under its lock, records the file's size lookup and adds the file to a
 * transfer count.
 */
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes {

    public sealed partial class OptosAdvanceConnectorService {

        /// <summary>
        /// Returns true only when the reader opens and the lane start completes. Any exception from
        /// opening, running or disposing the reader is noted for these settings and turned into
        /// false, so callers never see it thrown.
        /// </summary>
        private async Task<bool> StartIndexLaneGuardedAsync(
            OptosAdvanceIndexConnectionSettings settings) {
            try {
                using (var reader = await OptosAdvanceIndexReader.OpenAsync(settings).ConfigureAwait(false)) {
                    await StartIndexLaneAsync(reader, settings).ConfigureAwait(false);
                    return true;
                }
            } catch (Exception ex) {
                await NoteIndexUnreachableAsync(settings, ex).ConfigureAwait(false);
                return false;
            }
        }

        private static bool IsMonacoFolder(StorageFolder child) {
            return string.Equals(child.Name, "Monaco", StringComparison.OrdinalIgnoreCase);
        }

        private static string FolderName(StorageFolder folder) {
            return folder.Name;
        }

        private static string KeyOf(KeyValuePair<string, long> kv) {
            return kv.Key;
        }

        private static bool IsPastWorkingAge(KeyValuePair<string, long> kv, long nowTicks) {
            // Compares the ticks elapsed since the stored value with HistoryInWorkingMaxAge. The
            // test is strictly greater, so an entry exactly at the maximum age is still kept.
            return nowTicks - kv.Value > HistoryInWorkingMaxAge.Ticks;
        }

        private static MonacoFileObservation ObservationOf(ObservedFile entry) {
            return entry.Observation;
        }

        private static string RelativePathOf(ObservedFile entry) {
            return entry.Observation.RelativePath;
        }

        private static string GroupKey(IGrouping<string, ObservedFile> group) {
            return group.Key;
        }

        private static ObservedFile FirstOfGroup(IGrouping<string, ObservedFile> group) {
            return group.First();
        }

        private static long IndexRowId(OptosAdvanceIndexRow row) {
            return row.Id;
        }

        private static bool HasBrowseRow(OptosAdvanceVisitBrowseRow r) {
            return r != null;
        }

        private static string BrowseRowPatientKey(OptosAdvanceVisitBrowseRow r) {
            // A null cloud key becomes the empty string, so grouping or ordering by this key never
            // sees null.
            return CloudKeyFor(r.Visit.PatientId) ?? string.Empty;
        }

        private static DateTime BrowseRowVisitTime(OptosAdvanceVisitBrowseRow r) {
            // A visit with no local time sorts as the earliest.
            return r.Visit.VisitLocal ?? DateTime.MinValue;
        }

        private static Guid PatientIdOf(AlbeRo.Entities.Patient p) {
            return p.Id;
        }

        private static AlbeRo.Entities.Patient FirstOfGroup(IGrouping<Guid, AlbeRo.Entities.Patient> g) {
            return g.First();
        }

        private static bool HoldsHistoryEnd(OwedItem item) {
            return string.Equals(item.Lane, "history", StringComparison.Ordinal) && OptosAdvanceTransferCount.HoldsTheEnd(item);
        }

        private static string OwedItemKey(OwedItem item) {
            return item.Key;
        }

        private static bool IsDatabaseName(string name, OptosAdvanceIndexConnectionSettings settings) {
            return string.Equals(name, settings.Database, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasCloudKey(AlbeRo.Entities.Patient p, string key) {
            // A null patient yields false. The key comparison is ordinal and case-sensitive.
            return p != null && string.Equals(CloudKeyFor(p.EMRId), key, StringComparison.Ordinal);
        }

        private static bool SharesBirthDay(AlbeRo.Entities.Patient person, CloudPatientSample sample) {
            // A DOB of 0 is treated as unknown. If either side lacks a birth date the result is
            // false, so unknown dates never match.
            if (person.DOB != 0L && sample.DateOfBirth.HasValue) {
                return LORVIDEX.Core.Patients.DobDayMath.IsSameUtcDay(
                    person.DOB, DateTimeUtils.ConvertDOBToMillis(sample.DateOfBirth.Value.Date));
            }
            return false;
        }

        private Task RunTransferCensusForGenerationAsync(
            OptosAdvanceIndexConnectionSettings settings,
            string rootPath,
            int generation,
            bool mapOntoGrant,
            string storeDatabasePath,
            string countedFolder,
            string scope,
            string window,
            bool walkEnded,
            int remaining,
            long walkCeiling,
            DateTime since) {
            // The arguments are passed in a different order than they are received, so any change
            // to either signature must keep this mapping aligned.
            return PublishHistoryTransferNumbersFromIndexAsync(rootPath, mapOntoGrant, storeDatabasePath, countedFolder, settings,
                walkCeiling, since, generation, scope, remaining, window, walkEnded);
        }

        private void NoteFoundFile(
            long id,
            string filePath,
            bool isRejected,
            bool isOffline,
            string rootPath,
            bool mapOntoGrant,
            string storeDatabasePath,
            string countedFolder,
            IReadOnlyDictionary<string, long> fileSizes,
            OptosUploadSizes found,
            Dictionary<string, OwedItem> owed,
            OptosAdvanceTransferCount count,
            ref int foundNow,
            ref bool countAsked) {
            // A blank path is skipped entirely: it is not added to foundNow, the size lookup, or
            // the transfer count.
            if (string.IsNullOrWhiteSpace(filePath)) {
                return;
            }
            OptosLocalSeenLedgerRow ledgered;
            // The ledger is shared, so it is read under mLedgerLock. ledgered stays null when the
            // planner has no row for this file.
            lock (mLedgerLock) {
                if (!OptosAdvanceIndexPlanner.TryGetLedgered(mLedger, rootPath, filePath, mapOntoGrant, storeDatabasePath, out ledgered)) {
                    ledgered = null;
                }
            }
            var lookup = OptosAdvanceFoundSizes.Note(
                ledgered, fileSizes, found, countedFolder, rootPath, filePath, mapOntoGrant, storeDatabasePath);
            if (lookup == OptosAdvanceFoundSizes.Lookup.Found) {
                foundNow++;
            } else if (lookup == OptosAdvanceFoundSizes.Lookup.Missing && !countAsked) {
                countAsked = true;
                StoreSizeService.RequestCount("OptosAdvance", "photo");
            }
            // When no owed entry exists for this id, owedItem stays null and the count receives
            // null.
            owed.TryGetValue(OptosAdvanceOwedGuard.KeyFor(id), out var owedItem);
            count.Add(isRejected, isOffline, ledgered, owedItem);
        }

        private static List<string> ChildFolderNames(string rootPath) {
            // Yields only the names of direct subfolders, not full paths or nested folders.
            // EnumerateDirectories throws if rootPath does not exist.
            return System.IO.Directory.EnumerateDirectories(rootPath)
                .Select(path => System.IO.Path.GetFileName(path))
                .ToList();
        }
    }
}
