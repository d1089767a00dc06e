/*
 * Keeps a thread-safe, case-insensitive map from key to delivered byte count, with a version
 * number that rises on each real change, and round-trips it through a header line plus
 * tab-separated rows. Record and Remove bump the version only when the contents change, so
 * Serialize(out version) lets a caller tell whether a saved copy is still current. TryDeserialize
 * rebuilds a store from text, and AdoptOlder merges in a store from a previous process without
 * overwriting entries this one already holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.OptosLocal
{
    public sealed partial class OptosUploadSizes
    {
        public const string OptosLocalHeader = "# optos-local-upload-sizes v1";
        public const string OptosAdvanceHeader = "# optos-advance-upload-sizes v1";

        readonly Dictionary<string, long> mByKey = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly string mHeader;
        /// <summary>
        /// Taken by every public instance member that reads or writes mByKey or mVersion.
        /// </summary>
        readonly object mLock = new object();
        long mVersion;

        public OptosUploadSizes(string versionHeader)
        {
            if (string.IsNullOrWhiteSpace(versionHeader) || versionHeader.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("A one-line version header is required.", nameof(versionHeader));
            mHeader = versionHeader;
        }

        public string Header => mHeader;
        public int Count
        {
            get { lock (mLock) return mByKey.Count; }
        }
        public long Version
        {
            get { lock (mLock) return mVersion; }
        }

        public bool TryGet(string key, out long bytes)
        {
            // On a miss or an empty key, bytes is 0, so callers must rely on the return value
            // rather than on bytes.
            bytes = 0;
            if (string.IsNullOrEmpty(key)) return false;
            lock (mLock) return mByKey.TryGetValue(key, out bytes);
        }

        public bool Record(string key, long bytes)
        {
            // Keys with a tab or line break and negative counts are refused, so every kept entry
            // serializes to one parseable row.
            if (!IsKeepableKey(key) || bytes < 0) return false;
            lock (mLock)
            {
                long existing;
                // Example: Record("a", 10) returns true and the version becomes 1. Record("A", 10)
                // then returns false and leaves the version unchanged, since the key matches
                // without case and the value is equal. Record("A", 12) returns true and the
                // version becomes 2.
                if (mByKey.TryGetValue(key, out existing) && existing == bytes) return false;
                mByKey[key] = bytes;
                mVersion++;
                return true;
            }
        }

        public bool Remove(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (mLock)
            {
                if (!mByKey.Remove(key)) return false;
                mVersion++;
                return true;
            }
        }

        /// <summary>
        /// Restart adoption: old sizes never replace current-process ones, but any delivery the previous
        /// process recorded and this one has not yet seen keeps its byte count.
        /// </summary>
        public void AdoptOlder(OptosUploadSizes older)
        {
            if (older == null || ReferenceEquals(older, this)) return;
            List<KeyValuePair<string, long>> pairs;
            // Copies the older store's pairs under its lock and releases that lock before taking
            // this store's, so the method never holds both locks at once.
            lock (older.mLock) pairs = new List<KeyValuePair<string, long>>(older.mByKey);
            lock (mLock)
            {
                foreach (var pair in pairs)
                    if (!mByKey.ContainsKey(pair.Key)) mByKey[pair.Key] = pair.Value;
            }
        }

        public string Serialize()
        {
            long version;
            return Serialize(out version);
        }

        public string Serialize(out long version)
        {
            List<KeyValuePair<string, long>> pairs;
            lock (mLock)
            {
                pairs = new List<KeyValuePair<string, long>>(mByKey);
                // The version is read under the same lock as the copy, so it names exactly the
                // contents being written; sorting and formatting then run outside the lock.
                version = mVersion;
            }
            pairs.Sort((left, right) =>
            {
                int caseInsensitive = StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key);
                return caseInsensitive != 0 ? caseInsensitive : StringComparer.Ordinal.Compare(left.Key, right.Key);
            });
            var sb = new StringBuilder();
            sb.Append(mHeader).Append('\n');
            foreach (var pair in pairs)
                sb.Append(pair.Key).Append('\t')
                    .Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        public static bool TryDeserialize(string serialized, string expectedHeader, out OptosUploadSizes store)
        {
            store = new OptosUploadSizes(expectedHeader);
            // Blank text gives an empty store and true; an invalid expectedHeader makes the
            // constructor throw instead.
            if (string.IsNullOrWhiteSpace(serialized)) return true;
            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(lines[0], expectedHeader, StringComparison.Ordinal)) { store = null; return false; }
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                string[] columns = line.Split('\t');
                long bytes;
                // A row with fewer than two columns, a blank key or a count that is not plain
                // digits is skipped rather than failing the load. A repeated key keeps its last
                // value, and the loaded store's version stays 0.
                if (columns.Length >= 2 && !string.IsNullOrWhiteSpace(columns[0]) && long.TryParse(columns[1], NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
                    store.mByKey[columns[0]] = bytes;
            }
            return true;
        }

        static bool IsKeepableKey(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && key.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0;
        }
    }
}
