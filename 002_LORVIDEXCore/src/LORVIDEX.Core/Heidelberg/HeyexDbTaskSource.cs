using System;

namespace LORVIDEX.Core.Heidelberg
{
    #region Work claims and durable progress

    /// <summary>One row of the durable discovery work queue.</summary>
    public sealed class HeyexDbWorkItem
    {
        internal HeyexDbWorkItem(HeyexDbObjectKey key)
        {
            Key = key;
        }

        public HeyexDbObjectKey Key { get; }

        /// <summary>Awaiting work, currently claimed, rate limited, or needing a revisit.</summary>
        public HeyexDbWorkStatus Status { get; internal set; }

        /// <summary>The opaque version from the observation the queued work belongs to.</summary>
        public string WorkVersion { get; internal set; }

        /// <summary>Fresh-read identity of the observation the queued work belongs to.</summary>
        public long WorkSerial { get; internal set; }

        /// <summary>The object/series has held usable content at least once.</summary>
        public bool EverAdopted { get; internal set; }

        /// <summary>Version of the series for which content was last adopted.</summary>
        public string AdoptedVersion { get; internal set; }

        /// <summary>Generation of the series for which content was last adopted.</summary>
        public string AdoptedGeneration { get; internal set; }

        /// <summary>Stamp generation of the last adoption.</summary>
        public long AdoptedSerial { get; internal set; }

        /// <summary>Failed load attempts in this request series.</summary>
        public int Attempts { get; internal set; }

        /// <summary>Earliest UTC instant of the next scheduled attempt. 0 means claimable immediately.</summary>
        public long NextAttemptUtcTicks { get; internal set; }

        /// <summary>The last attempt's rejection as text, kept between attempts.</summary>
        public string LastReason { get; internal set; }

        /// <summary>Source image id of the last observation.</summary>
        public long LastSourceImageId { get; internal set; }

        /// <summary>Receive stamp of the last observation.</summary>
        public long LastReceiveStamp { get; internal set; }

        public bool HasOpenWork
        {
            get { return Status == HeyexDbWorkStatus.Pending || Status == HeyexDbWorkStatus.NeedsRevalidation; }
        }

        internal HeyexDbWorkItem Clone()
        {
            return (HeyexDbWorkItem)MemberwiseClone();
        }
    }

    /// <summary>
    /// What a source hands to a load boundary: the object and why it needs loading (plus the
    /// bounded-retry context, see <see cref="PriorAttempts"/>).
    /// </summary>
    public sealed class HeyexDbWorkTicket
    {
        /// <param name="priorAttempts">Failed load attempts in this request series.</param>
        public HeyexDbWorkTicket(HeyexDbObjectKey key, HeyexDbWorkKind kind, string version, long serial, string generation, long sourceImageId, int priorAttempts)
        {
            Key = key ?? throw new ArgumentNullException("key");
            Kind = kind;
            Version = string.IsNullOrEmpty(version) ? null : version;
            Serial = serial;
            Generation = generation;
            SourceImageId = sourceImageId;
            PriorAttempts = priorAttempts;
        }

        public HeyexDbObjectKey Key { get; }

        /// <summary>Why the work exists: brand-new object or parameter mismatch.</summary>
        public HeyexDbWorkKind Kind { get; }

        /// <summary>The opaque version the worker observed for this object.</summary>
        public string Version { get; }

        /// <summary>Fresh-read identity of the observation the version was read from.</summary>
        public long Serial { get; }

        /// <summary>Generation of the observed series.</summary>
        public string Generation { get; }

        /// <summary>Source image id of the observation.</summary>
        public long SourceImageId { get; }

        /// <summary>Failed load attempts in this request series.</summary>
        public int PriorAttempts { get; }
    }

    /// <summary>
    /// One opaque evidence bookmark of the discovery source. Its presence is progress; no
    /// shape, origin, or order of the text is ever interpreted.
    /// </summary>
    public sealed class HeyexDbCheckpoint
    {
        internal HeyexDbCheckpoint(long revision, string text)
        {
            Revision = revision;
            Text = text;
        }

        /// <summary>Sequence number of the durable write; callers compare this, never parse markers.</summary>
        public long Revision { get; }

        public string Text { get; }
    }

    /// <summary>Result of reporting one fetched page.</summary>
    public sealed class HeyexDbPageResult
    {
        public int Observed { get; internal set; }

        /// <summary>Rows new to the queue.</summary>
        public int NewWork { get; internal set; }

        /// <summary>Existing rows whose observed version changed.</summary>
        public int ChangedWork { get; internal set; }

        /// <summary>Rows that had held content and need a revisit but not a load.</summary>
        public int Revalidations { get; internal set; }

        /// <summary>Adopted objects observed unchanged with matching parameters.</summary>
        public int Confirmed { get; internal set; }

        /// <summary>Objects observed unchanged without any parameter verification.</summary>
        public int Unchanged { get; internal set; }

        public bool CycleCompleted { get; internal set; }
    }

    #endregion

    /// <summary>Classification of one worker snapshot against validated load indexes.</summary>
    public sealed class HeyexDbLoadOutcome
    {
        internal HeyexDbLoadOutcome(HeyexDbLoadStatus status, HeyexDbDiscoveryState state, string detail, bool generationChanged)
        {
            Status = status;
            State = state;
            Detail = detail;
            GenerationChanged = generationChanged;
        }

        public HeyexDbLoadStatus Status { get; }

        /// <summary>Content state of the cached study's discovery source.</summary>
        public HeyexDbDiscoveryState State { get; }

        /// <summary>Operator-facing reason.</summary>
        public string Detail { get; }

        /// <summary>True when this snapshot began a newly adopted series.</summary>
        public bool GenerationChanged { get; }
    }
}
