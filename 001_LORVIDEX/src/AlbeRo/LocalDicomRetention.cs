/*
 * Plain mutable data holders for local DICOM retention: eviction marks, pending evicted files, an
 * index record paired with a restore value, and aggregate counts, with no logic of their own.
 */
using FellowOakDicom;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;

namespace AlbeRo.Classes
{
    internal sealed class LocalDicomEvictionMark
    {
        public string InternalInstanceId { get; set; }
        public string FilePath { get; set; }
        public string NormalizedDatasetSha256 { get; set; }
    }

    internal sealed class LocalDicomPendingEvictedFile
    {
        public string InternalInstanceId { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// The Row-prefixed values are stored separately from FilePath, so the two paths can differ
        /// for the same instance.
        /// </summary>
        public string RowRetentionState { get; set; }
        public string RowFilePath { get; set; }
        public string RowSopInstanceUid { get; set; }
    }

    internal sealed class LocalDicomEvictionRow
    {
        public LocalDicomIndexRecord Record { get; set; }
        public string RestoredForCommitmentUtc { get; set; }
    }

    internal sealed class LocalDicomRetentionStats
    {
        public long RetainedCount { get; set; }
        public long RetainedBytes { get; set; }
        public long EvictedCount { get; set; }
        public long EvictedBytes { get; set; }
        /// <summary>
        /// Unlike the retained and evicted categories, the other category keeps a count but no byte
        /// total.
        /// </summary>
        public long OtherCount { get; set; }
    }
}
