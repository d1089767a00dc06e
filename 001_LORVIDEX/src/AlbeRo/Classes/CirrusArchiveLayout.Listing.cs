using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeRo.Classes
{
    /// <summary>What one listing of the archive found: its shape, its bucket folders by kind, and the sentence the test shows.</summary>
    public sealed partial class CirrusArchiveLayout
    {
        internal CirrusArchiveLayout(string shape, IReadOnlyList<CirrusUploadBucket> buckets, string[] otherDataKinds)
        {
            Shape = shape;
            UploadBuckets = buckets ?? new CirrusUploadBucket[0];
            ActualDataKinds = otherDataKinds ?? new string[0];
        }

        internal string Shape { get; }

        internal IReadOnlyList<CirrusUploadBucket> UploadBuckets { get; }

        /// <summary>The per-patient folders among the buckets.</summary>
        internal IReadOnlyList<CirrusUploadBucket> PatientBuckets
        {
            get { return UploadBuckets.Where(b => b.Kind == CirrusBucketKind.SharedAguid).ToList(); }
        }

        /// <summary>The kinds (extensions) of the other files found where the bucket folders should be.</summary>
        internal string[] ActualDataKinds { get; }

        /// <summary>One sentence saying what the folder is.</summary>
        internal string Sentence
        {
            get
            {
                int scans = UploadBuckets.Count(b => b.Kind != CirrusBucketKind.Unrecognised);
                if (scans == 0)
                {
                    return UploadBuckets.Count == 0 ? "DradeZa can read the CIRRUS folder. It has no scan folders yet." : WrongFolderSentence;
                }
                return string.Format(CultureInfo.CurrentCulture, "DradeZa can read the CIRRUS archive ({0:N0} folders of scans).", scans);
            }
        }

        /// <summary>A bucket folder's kind by its name.</summary>
        internal static CirrusBucketKind KindOfBucket(string name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            Guid guid;
            if (IsBucketName(trimmed))
            {
                return CirrusBucketKind.BareUpscDday;
            }
            if (trimmed.IndexOf("SFL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CirrusBucketKind.BareUpscSflday;
            }
            if (Guid.TryParse(trimmed, out guid) || (trimmed.StartsWith("A", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 32 && Guid.TryParse(trimmed.Substring(1), out guid)))
            {
                return CirrusBucketKind.SharedAguid;
            }
            return CirrusBucketKind.Unrecognised;
        }
    }
}
