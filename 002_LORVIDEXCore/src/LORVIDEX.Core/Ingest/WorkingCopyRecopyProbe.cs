using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// UWP-free helpers for deciding whether a watched candidate in the same
    /// originating folder is a duplicate delivery of a source file that already has
    /// an unprocessed working copy.
    /// </summary>
    public static class WorkingCopyRecopyProbe
    {
        /// <summary>
        /// Return every working-copy identifier that came from the same display
        /// filename delivered from the same originating folder, or null when
        /// there is none.
        /// </summary>
        public static List<string> FindCandidateWorkingKeys(
            IEnumerable<KeyValuePair<string, string>> originalNamesByWorkingKey,
            IReadOnlyDictionary<string, string> originFoldersByWorkingKey,
            string sourceFileName,
            string originFolderPath)
        {
            if (originalNamesByWorkingKey == null ||
                originFoldersByWorkingKey == null ||
                string.IsNullOrWhiteSpace(originFolderPath))
            {
                return null;
            }

            List<string> candidates = null;

            foreach (KeyValuePair<string, string> item in originalNamesByWorkingKey)
            {
                if (!string.Equals(item.Value, sourceFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string itemOriginFolderPath;
                if (originFoldersByWorkingKey.TryGetValue(item.Key, out itemOriginFolderPath) &&
                    string.Equals(itemOriginFolderPath, originFolderPath, StringComparison.OrdinalIgnoreCase))
                {
                    List<string> list = candidates ?? new List<string>();
                    candidates = list;
                    list.Add(item.Key);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Confirm a same-name, same-origin candidate by comparing sizes. The
        /// caller supplies size lookups so the logic stays testable without
        /// Windows.Storage.
        /// </summary>
        public static async Task<bool> IsDuplicateOfUnprocessedWorkingCopyAsync(
            IEnumerable<KeyValuePair<string, string>> originalNamesByWorkingKey,
            IReadOnlyDictionary<string, string> originFoldersByWorkingKey,
            string sourceFileName,
            string sourceFileType,
            string originFolderPath,
            Func<Task<ulong>> getSourceSizeAsync,
            Func<string, Task<ulong?>> tryGetWorkingCopySizeAsync)
        {
            if (getSourceSizeAsync == null)
            {
                throw new ArgumentNullException("getSourceSizeAsync");
            }

            if (tryGetWorkingCopySizeAsync == null)
            {
                throw new ArgumentNullException("tryGetWorkingCopySizeAsync");
            }

            List<string> candidateKeys = FindCandidateWorkingKeys(
                originalNamesByWorkingKey,
                originFoldersByWorkingKey,
                sourceFileName,
                originFolderPath);

            if (candidateKeys == null)
            {
                return false;
            }

            ulong sourceSize = await getSourceSizeAsync().ConfigureAwait(false);

            foreach (string workingKey in candidateKeys)
            {
                ulong? workingCopySize = await tryGetWorkingCopySizeAsync(
                    workingKey + sourceFileType
                ).ConfigureAwait(false);

                if (workingCopySize.HasValue && workingCopySize.Value == sourceSize)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
