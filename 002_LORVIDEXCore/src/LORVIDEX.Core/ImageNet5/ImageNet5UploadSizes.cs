using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// The exact byte count each answered upload reported, remembered so that a folder
    /// which count-matched without a confirmation can repay it at this very upstream
    /// without sending a second byte.
    ///
    /// The key is (lane, the first exact ImageUID) of the folder the file is in rather
    /// than the file itself, matching the ownership ledger's key: a slice file may be
    /// added in any order and so is never the key of anything.
    /// </summary>
    public sealed class ImageNet5UploadSizes
    {
        public const string VersionHeader = "# imagenet5-upload-sizes v1";

        private readonly Dictionary<string, long> mBytes = new Dictionary<string, long>(StringComparer.Ordinal);

        public int Count { get { return mBytes.Count; } }

        public bool TryGet(string lane, string key, out long bytes)
        {
            bytes = 0;
            return IsPart(lane) && IsPart(key) && mBytes.TryGetValue(Compose(lane, key), out bytes);
        }

        /// <summary>Only a count that was really read is kept — a negative count means
        /// unknown and is never recorded.</summary>
        public void Record(string lane, string key, long bytes)
        {
            if (bytes < 0 || !IsPart(lane) || !IsPart(key)) return;
            mBytes[Compose(lane, key)] = bytes;
        }

        /// <summary>A private copy, so a walk can be judged against counts remembered as it
        /// started rather than against ones this very walk is still adding.</summary>
        public ImageNet5UploadSizes Snapshot()
        {
            ImageNet5UploadSizes copy = new ImageNet5UploadSizes();
            foreach (KeyValuePair<string, long> held in mBytes) copy.mBytes.Add(held.Key, held.Value);
            return copy;
        }

        /// <summary>Takes what a newer read left behind, key by key; nothing already here
        /// that the newer read lacks is thrown away.</summary>
        public void MergeFrom(ImageNet5UploadSizes newer)
        {
            if (newer == null) return;
            foreach (KeyValuePair<string, long> held in newer.mBytes) mBytes[held.Key] = held.Value;
        }

        public string Serialize()
        {
            StringBuilder payload = new StringBuilder();
            payload.Append(VersionHeader).Append('\n');

            List<string> keys = new List<string>(mBytes.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                payload.Append(key).Append('\t')
                    .Append(mBytes[key].ToString(CultureInfo.InvariantCulture))
                    .Append('\n');
            }
            return payload.ToString();
        }

        public static bool TryDeserialize(string serialized, out ImageNet5UploadSizes store)
        {
            store = new ImageNet5UploadSizes();
            if (string.IsNullOrWhiteSpace(serialized)) return true;

            string[] lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal)) { store = null; return false; }

            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;

                string[] parts = line.Split('\t');
                long bytes;
                if (parts.Length < 3 || !IsPart(parts[0]) || !IsPart(parts[1])
                    || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes)
                    || bytes < 0)
                {
                    continue;
                }
                store.mBytes[Compose(parts[0], parts[1])] = bytes;
            }
            return true;
        }

        private static string Compose(string lane, string key)
        {
            return lane + "\t" + key;
        }

        private static bool IsPart(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0;
        }
    }
}
