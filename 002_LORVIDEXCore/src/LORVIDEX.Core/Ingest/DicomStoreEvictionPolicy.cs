using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    // One row of the stored DICOM objects, handed to the eviction decision. Plain data.
    public sealed class DicomStoreEvictionCandidate
    {
        public string InternalInstanceId { get; set; }
        public string SopInstanceUid { get; set; }
        public string SourceKind { get; set; }
        public string AppImageId { get; set; }
        public string CloudOriginalState { get; set; }
        public string CloudHdImgUrl { get; set; }
        public string CloudMappingLastSeenUtc { get; set; }
        public string ReceivedUtc { get; set; }
        public string RetentionState { get; set; }
        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }
        public string RestoredForCommitmentUtc { get; set; }

        public DicomStoreEvictionCandidate() { }
    }

    // The selected rows plus one counter per verdict that kept a row, so every row
    // looked at is accounted for.
    public sealed class DicomStoreEvictionBatch
    {
        private readonly Dictionary<DicomStoreEvictionVerdict, int> mKept =
            new Dictionary<DicomStoreEvictionVerdict, int>();

        public DicomStoreEvictionBatch()
        {
            Selected = new List<DicomStoreEvictionCandidate>();
        }

        public List<DicomStoreEvictionCandidate> Selected { get; private set; }
        public long SelectedBytes { get; internal set; }
        // Rows that are evictable but were left for a later pass.
        public int DeferredEvictable { get; internal set; }

        public int Kept(DicomStoreEvictionVerdict verdict)
        {
            int count;
            return mKept.TryGetValue(verdict, out count) ? count : 0;
        }

        public IEnumerable<KeyValuePair<DicomStoreEvictionVerdict, int>> KeptCounts
        {
            get { return mKept; }
        }

        internal void CountKept(DicomStoreEvictionVerdict verdict)
        {
            int count;
            mKept.TryGetValue(verdict, out count);
            mKept[verdict] = count + 1;
        }
    }
}
