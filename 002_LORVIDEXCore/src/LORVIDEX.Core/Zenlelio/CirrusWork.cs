using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// One catalog entry in the form the cycle consumes - the file's key, what
    /// this app's own reads measured, and the role the file holds (or, for a
    /// skipped file, the reason it was skipped).
    /// </summary>
    public sealed class CirrusWorkFile
    {
        internal CirrusWorkFile(CirrusCatalogRow row, CirrusRole role, string skipReason)
        {
            Bucket = row.Bucket;
            Name = row.Name;
            Key = row.Key;
            Size = row.Size;
            LastWriteUtcTicks = row.WriteTicks;
            CirrusFileFacts facts = row.Facts;
            Kind = facts == null ? CirrusSopKind.Unknown : facts.Kind;
            Frames = facts == null ? 0 : facts.Frames;
            Rows = facts == null ? 0 : facts.Rows;
            Columns = facts == null ? 0 : facts.Columns;
            SopHash = facts == null ? 0 : facts.SopHash;
            Role = role;
            SkipReason = skipReason ?? string.Empty;
        }

        public string Bucket { get; }
        public string Name { get; }
        public string Key { get; }
        public long Size { get; }
        public long LastWriteUtcTicks { get; }
        public CirrusSopKind Kind { get; }
        public int Frames { get; }
        public int Rows { get; }
        public int Columns { get; }
        /// <summary>The file's SOP hash from its facts, or zero when there were none.</summary>
        internal long SopHash { get; }
        public CirrusRole Role { get; }
        /// <summary>Non-empty for a skipped file: the reason it was skipped.</summary>
        public string SkipReason { get; }
    }

    /// <summary>
    /// One study that has something owed to it, with its files.
    /// </summary>
    public sealed class CirrusWorkItem
    {
        public string Key { get; internal set; }
        public string AcquisitionKey { get; internal set; }
        public CirrusLane Lane { get; internal set; }
        public bool IsFollowUp { get { return Lane == CirrusLane.AnalysisFollowUp; } }
        public CirrusPatientIdentity Patient { get; internal set; }
        public string Eye { get; internal set; }
        /// <summary>The local capture date and time; null when unknown.</summary>
        public DateTime? CapturedLocal { get; internal set; }
        public string CaptureDay { get; internal set; }
        public string Protocol { get; internal set; }
        public CirrusCloudVerdict Cloud { get; internal set; }
        public IReadOnlyList<CirrusWorkFile> Uploads { get; internal set; } = None;
        public IReadOnlyList<CirrusWorkFile> Analyses { get; internal set; } = None;
        public IReadOnlyList<CirrusWorkFile> Skipped { get; internal set; } = None;
        public IReadOnlyList<CirrusWorkFile> InCloud { get; internal set; } = None;
        public int FileCount { get { return Uploads.Count + Analyses.Count; } }
        private static readonly CirrusWorkFile[] None = new CirrusWorkFile[0];
    }

    /// <summary>One tick's answer.</summary>
    public sealed class CirrusTickResult
    {
        public bool Ran { get; internal set; }
        public IReadOnlyList<CirrusWorkItem> WorkItems { get; internal set; }
        public bool MoreWork { get; internal set; }
        public CirrusProgress Progress { get; internal set; }
        public CirrusTickMetrics Metrics { get; internal set; }
        public IReadOnlyList<CirrusOwedChange> OwedChanges { get; internal set; }
        public int Retrying { get; internal set; }
        public CirrusTickResult() { }
    }

    public sealed class CirrusParkedItem
    {
        public string Key { get; internal set; }
        public bool IsFile { get; internal set; }
        public string Reason { get; internal set; }
        public string Day { get; internal set; }
        public string Eye { get; internal set; }
        public CirrusParkedItem() { }
    }
}
