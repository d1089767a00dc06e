using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>One index row the connector still has to copy: its row, where its file is read from on this PC
    /// (null when the index path cannot be placed under the chosen folder) and the seen-ledger key it is kept under.</summary>
    public sealed class OptosAdvanceIndexCandidate
    {
        public OptosAdvanceIndexCandidate(OptosAdvanceIndexRow row, string sourcePath, string ledgerKey)
        {
            Row = row;
            SourcePath = sourcePath;
            LedgerKey = ledgerKey;
        }

        public OptosAdvanceIndexRow Row { get; }

        public string SourcePath { get; }

        public string LedgerKey { get; }
    }

    /// <summary>What a page of index rows comes to: the photo rows it holds and the ones still to copy, in index order.</summary>
    public sealed class OptosAdvanceIndexPlan
    {
        public OptosAdvanceIndexPlan(IReadOnlyList<OptosAdvanceIndexCandidate> candidates, int photoRows, long highestId)
        {
            Candidates = candidates ?? new List<OptosAdvanceIndexCandidate>();
            PhotoRows = photoRows;
            HighestId = highestId;
        }

        public IReadOnlyList<OptosAdvanceIndexCandidate> Candidates { get; }

        /// <summary>Rows that are photos (not companion files).</summary>
        public int PhotoRows { get; }

        /// <summary>The highest row id the page held (the cursor it came with when it held none).</summary>
        public long HighestId { get; }
    }

    public static partial class OptosAdvanceIndexPlanner
    {
        /// <summary>The folder Optos Advance keeps its photos in, below its own install folder.</summary>
        public const string StoreSegment = @"\Monaco\Database\";

        /// <summary>
        /// The rows after <paramref name="cursor"/> still to copy: photos (no companion files) that are neither rejected
        /// nor on offline storage and whose seen-ledger key is not in <paramref name="ledger"/>, in id order.
        /// </summary>
        public static OptosAdvanceIndexPlan Plan(IEnumerable<OptosAdvanceIndexRow> rows, long cursor, string rootPath,
            OptosLocalSeenLedger ledger, bool mapOntoGrant, string storeDatabasePath)
        {
            var candidates = new List<OptosAdvanceIndexCandidate>();
            int photos = 0;
            long highest = cursor;
            foreach (OptosAdvanceIndexRow row in (rows ?? Enumerable.Empty<OptosAdvanceIndexRow>()).Where(r => r != null).OrderBy(r => r.Id))
            {
                if (row.Id <= cursor)
                    continue;
                highest = Math.Max(highest, row.Id);
                if (row.IsCompanion || string.IsNullOrWhiteSpace(row.FilePath))
                    continue;
                photos++;
                if (row.IsRejected || row.IsOffline)
                    continue;
                OptosLocalSeenLedgerRow seen;
                if (TryGetLedgered(ledger, rootPath, row.FilePath, mapOntoGrant, storeDatabasePath, out seen))
                    continue;
                string key = StoreRelativePath(row.FilePath, storeDatabasePath, rootPath) ?? row.FilePath;
                candidates.Add(new OptosAdvanceIndexCandidate(row, SourcePathOf(row.FilePath, rootPath, mapOntoGrant, storeDatabasePath), key));
            }
            return new OptosAdvanceIndexPlan(candidates, photos, highest);
        }

        /// <summary>Whether the ledger holds the file under any of its keys (see <see cref="LedgerKeysFor"/>).</summary>
        public static bool TryGetLedgered(OptosLocalSeenLedger ledger, string rootPath, string filePath, bool mapOntoGrant,
            string storeDatabasePath, out OptosLocalSeenLedgerRow row)
        {
            row = null;
            if (ledger == null)
                return false;
            foreach (string key in LedgerKeysFor(rootPath, filePath, mapOntoGrant, storeDatabasePath))
                if (ledger.TryGet(key, out row))
                    return true;
            row = null;
            return false;
        }

        /// <summary>
        /// The keys an index file may be ledgered under: its path below the store's Database folder (the folder lane's
        /// "study\series\file" key), then, for a local index, the full path the index names.
        /// </summary>
        public static IReadOnlyList<string> LedgerKeysFor(string rootPath, string filePath, bool mapOntoGrant, string storeDatabasePath)
        {
            var keys = new List<string>();
            if (string.IsNullOrWhiteSpace(filePath))
                return keys;
            string relative = StoreRelativePath(filePath, storeDatabasePath, rootPath);
            if (relative != null)
                keys.Add(relative);
            if (!mapOntoGrant && !keys.Contains(filePath, StringComparer.OrdinalIgnoreCase))
                keys.Add(filePath);
            return keys;
        }

        /// <summary>Where this PC reads an index file: the path itself for an index on this PC, otherwise its place
        /// below the chosen folder's Database folder; null when the path has no such place.</summary>
        public static string SourcePathOf(string filePath, string rootPath, bool mapOntoGrant, string storeDatabasePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;
            if (!mapOntoGrant)
                return filePath;
            string relative = StoreRelativePath(filePath, null, null);
            string baseFolder = string.IsNullOrWhiteSpace(storeDatabasePath) ? rootPath : storeDatabasePath;
            if (relative == null || string.IsNullOrWhiteSpace(baseFolder))
                return null;
            return JoinWindowsPath(baseFolder, relative);
        }

        /// <summary>The part of an index path below the store's Database folder: below <paramref name="storeDatabasePath"/>
        /// or <paramref name="rootPath"/> when it starts with one, otherwise after its <c>\Monaco\Database\</c> segment.</summary>
        public static string StoreRelativePath(string filePath, string storeDatabasePath, string rootPath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;
            string path = filePath.Replace('/', '\\');
            foreach (string folder in new[] { storeDatabasePath, rootPath })
            {
                if (string.IsNullOrWhiteSpace(folder))
                    continue;
                string prefix = folder.Replace('/', '\\').TrimEnd('\\') + "\\";
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.Length > prefix.Length)
                    return path.Substring(prefix.Length);
            }
            int at = path.IndexOf(StoreSegment, StringComparison.OrdinalIgnoreCase);
            if (at < 0 || at + StoreSegment.Length >= path.Length)
                return null;
            return path.Substring(at + StoreSegment.Length);
        }

        /// <summary>The store folder the newest index files share: the folder up to and including their
        /// <c>\Monaco\Database</c> segment, or the common folder of the paths when they have none.</summary>
        public static string StoreFolderOfRows(IReadOnlyList<string> newestPaths)
        {
            var paths = (newestPaths ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Replace('/', '\\')).ToList();
            if (paths.Count == 0)
                return null;
            var stores = paths
                .Select(p => { int at = p.IndexOf(StoreSegment, StringComparison.OrdinalIgnoreCase); return at < 0 ? null : p.Substring(0, at + StoreSegment.Length - 1); })
                .Where(s => s != null)
                .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
            if (stores != null)
                return stores;
            string common = ParentOf(paths[0]);
            foreach (string p in paths.Skip(1))
                while (common != null && !p.StartsWith(common + "\\", StringComparison.OrdinalIgnoreCase))
                    common = ParentOf(common);
            return common;
        }

        /// <summary>Up to <paramref name="take"/> of the newest paths that lie in <paramref name="storeFolder"/>
        /// (all of them when no store folder is known), newest first.</summary>
        public static IReadOnlyList<string> NewestRowsIn(IReadOnlyList<string> newestPaths, string storeFolder, int take)
        {
            string prefix = string.IsNullOrWhiteSpace(storeFolder) ? null : storeFolder.Replace('/', '\\').TrimEnd('\\') + "\\";
            return (newestPaths ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Where(p => prefix == null || p.Replace('/', '\\').StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Max(0, take))
                .ToList();
        }

        /// <summary>
        /// Where, inside the chosen folder, the newest index file would be if the chosen folder is the store, its
        /// Monaco folder or the folder above that; empty when the newest path is not in the store folder.
        /// </summary>
        public static IReadOnlyList<string> PlacesInChosenFolder(string chosenFolder, string storeFolder, string newestPath)
        {
            var places = new List<string>();
            string relative = StoreRelativePath(newestPath, storeFolder, null);
            if (string.IsNullOrWhiteSpace(chosenFolder) || relative == null)
                return places;
            foreach (string below in new[] { string.Empty, "Database", @"Monaco\Database" })
            {
                string place = JoinWindowsPath(below.Length == 0 ? chosenFolder : JoinWindowsPath(chosenFolder, below), relative);
                if (!places.Contains(place, StringComparer.OrdinalIgnoreCase))
                    places.Add(place);
            }
            return places;
        }

        /// <summary>Two parts of a Windows path joined by one backslash (the index and the store are Windows paths).</summary>
        public static string JoinWindowsPath(string folder, string relative)
        {
            return folder.Replace('/', '\\').TrimEnd('\\') + "\\" + relative.Replace('/', '\\').TrimStart('\\');
        }

        private static string ParentOf(string path)
        {
            int at = path.TrimEnd('\\').LastIndexOf('\\');
            return at <= 0 ? null : path.Substring(0, at);
        }
    }
}
