using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The remembered size of every acquisition this application transferred, keyed by
    /// acquisition identifier.
    /// </summary>
    /// <remarks>
    /// Changed sizes are appended to a <see cref="CirrusJournal"/> and read back from it on load.
    /// </remarks>
    public sealed class CirrusUploadSizes
    {
        public const string VersionHeader = "# cirrus-upload-sizes v1";

        private readonly Dictionary<string, long> mBytes = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly HashSet<string> mDirty = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>What made the journal unusable, or an empty string when it was used.</summary>
        public string LoadProblem { get; private set; }

        public int Count { get { return mBytes.Count; } }

        /// <summary>
        /// Loads the remembered sizes. When there is no journal or it cannot be read, the
        /// reason is kept in <see cref="LoadProblem"/> and a new journal is started.
        /// </summary>
        public static CirrusUploadSizes Load(CirrusJournal journal)
        {
            var sizes = new CirrusUploadSizes { LoadProblem = string.Empty };
            List<string> records;

            if (journal == null || !journal.TryLoad(out records))
            {
                sizes.LoadProblem = journal == null ? "no store" : (journal.LoadProblem ?? string.Empty);
                if (journal != null)
                {
                    journal.StartNew();
                }

                return sizes;
            }

            foreach (string record in records)
            {
                sizes.Apply(record);
            }

            return sizes;
        }

        public void Set(string acquisitionKey, long bytes)
        {
            if (string.IsNullOrEmpty(acquisitionKey) || bytes < 0)
            {
                return;
            }

            long existing;
            if (mBytes.TryGetValue(acquisitionKey, out existing) && existing == bytes)
            {
                return;
            }

            mBytes[acquisitionKey] = bytes;
            mDirty.Add(acquisitionKey);
        }

        /// <summary>
        /// True while there is something the journal has not been told about.
        /// </summary>
        public bool IsDirty { get { return mDirty.Count > 0; } }

        public bool TryGet(string acquisitionKey, out long bytes)
        {
            bytes = 0;
            return acquisitionKey != null && mBytes.TryGetValue(acquisitionKey, out bytes);
        }

        /// <summary>
        /// Appends every change since the last drain and empties the pending set.
        /// </summary>
        /// <remarks>
        /// Only what is new is written, so a run that transferred nothing makes no write at all.
        /// </remarks>
        public int DrainChangesTo(CirrusJournal journal)
        {
            int written = 0;
            foreach (string key in mDirty)
            {
                long bytes;
                if (mBytes.TryGetValue(key, out bytes))
                {
                    journal.Add(Format(key, bytes));
                    written++;
                }
            }

            mDirty.Clear();

            return written;
        }

        public IEnumerable<string> AllRecords()
        {
            foreach (KeyValuePair<string, long> pair in mBytes)
            {
                yield return Format(pair.Key, pair.Value);
            }
        }

        private static string Format(string key, long bytes)
        {
            return "S\t" + CirrusJournal.Safe(key) + "\t" + bytes.ToString(CultureInfo.InvariantCulture);
        }

        private void Apply(string record)
        {
            string[] f = (record ?? string.Empty).Split('\t');
            long parsed;
            if (f.Length == 3 && f[0] == "S" && f[1].Length > 0 && CirrusJournal.TryL(f[2], out parsed) && parsed >= 0)
            {
                mBytes[f[1]] = parsed;
            }
        }
    }
}
