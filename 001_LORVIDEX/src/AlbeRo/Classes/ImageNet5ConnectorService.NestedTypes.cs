/*
 * Holds the connector's timing constants, failure-state labels and lazily built singleton, plus
 * the small nested types its polling and transfer code passes around. LaneCursors is an immutable
 * pair of a live cursor and a backfill span. It is loaded from and saved to settings under four
 * keys, and each advance returns a new instance. LaneWalk maps row ids to uids for a named history
 * walk, and TodayRows ties a walk to one source lane and one day. LaneTransfer and TransferCensus
 * carry per-lane transfer state for the photo and OCT lanes, while RootHandle and PhotoCandidate
 * record resolved folders and media rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Transfers;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        // Jpg = eye photos, Dcm = OCT scans.
        private static readonly ConnectorStagingNames sStaging = new ConnectorStagingNames("imagenet5-stage",
            new[] { "imagenet5-stage.jpg", "imagenet5-oct-stage-opt.dcm", "imagenet5-oct-stage-op.dcm" });

        private static readonly TimeSpan TodayRowsSqlRetry = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DiagnosticsRefreshInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RootRefreshInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RootRetryInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan StageThrottle = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ScreenListRetryInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan HistoryBacklogCapOverrideMaxAge = TimeSpan.FromHours(24);

        /// <summary>
        /// Fixed status labels covering configuration, database, login, schema, folder, access,
        /// copy and OCT decode problems.
        /// </summary>
        private static readonly string[] FailureStates =
        {
            "not configured",
            "database unreachable",
            "login failed",
            "schema not recognized",
            "store root missing",
            "oct root missing",
            "oct archive folder missing",
            "access denied",
            "copy failed",
            "oct decode failed"
        };

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory alone is thread-safe, so the private constructor runs
        /// at most once even when several threads ask for the instance together.
        /// </summary>
        private static readonly Lazy<ImageNet5ConnectorService> sInstance =
            new Lazy<ImageNet5ConnectorService>(() => new ImageNet5ConnectorService());

        private static readonly TimeSpan OutcomesPersistInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan UploadSizesPersistInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StoreSizeOpenTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Import waits three times as long as browse for its gate: 60 seconds against 20.
        /// </summary>
        private static readonly TimeSpan BrowseGateTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan ImportGateTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan CloudCacheTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The manual generation counts as active first; because of short-circuiting, IsRunActive
        /// is consulted only for other generations.
        /// </summary>
        private bool IsGenerationActive(int generation)
        {
            return generation == ManualGeneration || IsRunActive(generation);
        }

        /// <summary>
        /// Returns the MRN only from a resolved or parked identity; any other result type, or null,
        /// fails both as casts and yields null.
        /// </summary>
        private static string IdentityMrn(ImageNet5IdentityResult identity)
        {
            var resolved = identity as ImageNet5ResolvedIdentity;
            if (resolved != null)
            {
                return resolved.Mrn;
            }
            var parked = identity as ImageNet5ParkedIdentity;
            if (parked != null)
            {
                return parked.Mrn;
            }
            return null;
        }

        /// <summary>
        /// Clears the in-flight flag with an atomic exchange, which also acts as a full fence, so
        /// other threads see the gate open at once.
        /// </summary>
        private void ExitPollGate()
        {
            Interlocked.Exchange(ref mPollInFlight, 0);
        }

        // A sample that never sees SQL reports -1.
        private sealed class PollTelemetrySample
        {
            internal long DbReadMs = -1;
            internal long Rows = -1;
        }

        // Live cursor plus the backfill span.
        private sealed class LaneCursors
        {
            /// <summary>
            /// Only the static factories and the advance methods build instances, and every setter
            /// is private, so a LaneCursors never changes after construction and callers must keep
            /// the instance each call returns.
            /// </summary>
            private LaneCursors(ImageNet5Cursor live, ImageNet5BackfillSpan span)
            {
                Live = live;
                Span = span;
            }

            internal ImageNet5Cursor Live { get; private set; }
            internal ImageNet5BackfillSpan Span { get; private set; }
            /// <summary>
            /// Backfill, BackfillTop, BackfillEnd and BackfillDone all read through to the current
            /// span rather than holding their own copies.
            /// </summary>
            internal ImageNet5Cursor Backfill { get { return Span.Low; } }
            internal ImageNet5Cursor BackfillTop { get { return Span.Top; } }
            internal ImageNet5Cursor BackfillEnd { get { return Span.End; } }
            internal bool BackfillDone { get { return Span.Done; } }

            internal static LaneCursors Fresh(ImageNet5Cursor liveStart)
            {
                return new LaneCursors(liveStart, ImageNet5BackfillSpan.Fresh(liveStart));
            }

            /// <summary>
            /// If the live cursor is missing or unparsable, everything restarts fresh from
            /// liveStart and any stored backfill values are ignored. Otherwise a bad backfill value
            /// becomes Zero, a bad top becomes null, and a bad end becomes the stored live cursor,
            /// and the span is rebuilt with Restore.
            /// </summary>
            internal static LaneCursors Load(string liveKey, string backfillKey, string topKey, string endKey, ImageNet5Cursor liveStart)
            {
                ImageNet5Cursor live;
                if (!ImageNet5Cursor.TryParse(ReadSetting(liveKey), out live))
                {
                    return Fresh(liveStart);
                }
                ImageNet5Cursor backfill;
                if (!ImageNet5Cursor.TryParse(ReadSetting(backfillKey), out backfill))
                {
                    backfill = ImageNet5Cursor.Zero;
                }
                ImageNet5Cursor top;
                if (!ImageNet5Cursor.TryParse(ReadSetting(topKey), out top))
                {
                    top = null;
                }
                ImageNet5Cursor end;
                if (!ImageNet5Cursor.TryParse(ReadSetting(endKey), out end))
                {
                    end = live;
                }
                return new LaneCursors(live, ImageNet5BackfillSpan.Restore(backfill, top, end));
            }

            /// <summary>
            /// Writes the four cursors as hex under the same four keys Load reads, so both calls
            /// must be given the keys in the same order.
            /// </summary>
            internal void Save(string liveKey, string backfillKey, string topKey, string endKey)
            {
                WriteSetting(liveKey, Live.ToHex());
                WriteSetting(backfillKey, Backfill.ToHex());
                WriteSetting(topKey, BackfillTop.ToHex());
                WriteSetting(endKey, BackfillEnd.ToHex());
            }

            internal LaneCursors AdvanceLive(ImageNet5Cursor cursor)
            {
                // Max stops the live cursor from moving backwards: advancing with an older cursor
                // keeps the current live value. The span is shared unchanged.
                return new LaneCursors(ImageNet5Cursor.Max(Live, cursor), Span);
            }

            internal LaneCursors AdvanceBackfill(ImageNet5Cursor cursor, bool newestFirst)
            {
                // With newestFirst the backfill walks downward, so the cursor lowers the span's
                // top; otherwise it walks upward and raises the low end. The live cursor is kept
                // either way.
                return new LaneCursors(Live, newestFirst ? Span.LowerTop(cursor) : Span.RaiseLow(cursor));
            }

            internal LaneCursors CompleteBackfill()
            {
                return new LaneCursors(Live, Span.Complete());
            }

            internal LaneCursors RestartBackfill(ImageNet5Cursor end)
            {
                // Discards the old span entirely, including its progress, and starts a fresh one
                // from the given end cursor.
                return new LaneCursors(Live, ImageNet5BackfillSpan.Fresh(end));
            }
        }

        private sealed class LaneWalk
        {
            /// <summary>
            /// Id-to-uid map taken by reference from the caller; this class only reads it.
            /// </summary>
            private readonly Dictionary<long, Guid> mUids;

            internal LaneWalk(string name, HistoryWalk walk, Dictionary<long, Guid> uids)
            {
                Name = name;
                Walk = walk;
                mUids = uids;
            }

            internal string Name { get; private set; }

            internal HistoryWalk Walk { get; private set; }

            /// <summary>
            /// Ids with no entry in the map are skipped, so the result can be shorter than the
            /// input. For example, ids [5, 9] with only 5 mapped give one uid. Input order is kept,
            /// and duplicate ids give duplicate uids.
            /// </summary>
            internal List<Guid> UidsOf(IReadOnlyList<long> ids)
            {
                var uids = new List<Guid>(ids.Count);
                foreach (var id in ids)
                {
                    Guid uid;
                    if (mUids.TryGetValue(id, out uid))
                    {
                        uids.Add(uid);
                    }
                }
                return uids;
            }

            internal bool TryGetUid(long id, out Guid uid) { return mUids.TryGetValue(id, out uid); }
        }

        private sealed class TodayRows
        {
            private readonly long mDayTicks;

            internal TodayRows(LaneWalk source, long dayTicks, HistoryWalk rows)
            {
                Source = source;
                mDayTicks = dayTicks;
                Rows = rows;
            }

            internal LaneWalk Source { get; private set; }

            internal HistoryWalk Rows { get; private set; }

            internal int FailedLooks { get; set; }

            /// <summary>
            /// Matches only the very same LaneWalk instance, compared by reference and not by name,
            /// and the same day ticks. A new walk object for the same lane therefore counts as a
            /// different source.
            /// </summary>
            internal bool IsFor(LaneWalk walk, long dayTicks)
            {
                return ReferenceEquals(Source, walk) && mDayTicks == dayTicks;
            }
        }

        // One owed-uid page's scan summary.
        private sealed class PageOutcome
        {
            internal ImageNet5Cursor AdvancedTo { get; set; }
            internal bool StoppedPending { get; set; }
            internal bool Failed { get; set; }
            internal int Copies { get; set; }
            internal int ArchivedNoFolder { get; set; }
        }

        private sealed class LaneTransfer
        {
            /// <summary>
            /// The flag selects the OCT or photo owed lane, and the tracker name is built from that
            /// lane, so the two lanes get differently named trackers.
            /// </summary>
            internal LaneTransfer(bool oct)
            {
                Oct = oct;
                Lane = oct ? OwedOctLane : OwedPhotoLane;
                Tracker = HistoryTransferHost.NewTracker("imagenet5-transfer-" + Lane);
            }

            internal LORVIDEX.Core.Transfers.HistoryTransferCensusGate Gate { get; } =
                new LORVIDEX.Core.Transfers.HistoryTransferCensusGate();
            internal bool Oct { get; private set; }
            internal string Lane { get; private set; }
            internal HistoryTransferTracker Tracker { get; private set; }
            /// <summary>
            /// Volatile so a census assigned on one thread is read fresh on others rather than from
            /// a stale cached value.
            /// </summary>
            internal volatile TransferCensus Ready;
            internal bool SawWalkEnd;
        }

        private sealed class TransferCensus
        {
            internal string Scope;
            internal string Window;
            internal string Source;
            internal bool WalkEnded;
            internal int SourceRows;
            internal int NotListable;
            internal List<string> Keys;
            internal List<bool> Passed;
        }

        // One folder a root may resolve through, plus how the grant for it was acquired.
        private sealed partial class RootHandle
        {
            /// <summary>
            /// Keeps the declared and granted locations separately alongside the opened folder.
            /// ResolvedAtUtcTicks stamps when the resolution happened, so the handle's age can be
            /// judged later.
            /// </summary>
            internal RootHandle(string declaredLocation, string grantedLocation, StorageFolder folder,
                ImageNet5RootState state, long resolvedAtUtcTicks)
            {
                DeclaredLocation = declaredLocation;
                GrantedLocation = grantedLocation;
                Folder = folder;
                State = state;
                ResolvedAtUtcTicks = resolvedAtUtcTicks;
            }

            internal string DeclaredLocation { get; private set; }
            internal string GrantedLocation { get; private set; }
            internal StorageFolder Folder { get; private set; }
            internal ImageNet5RootState State { get; private set; }
            internal long ResolvedAtUtcTicks { get; private set; }
        }

        // A photo media file to bind.
        private sealed partial class PhotoCandidate
        {
            /// <summary>
            /// Wraps a single media row; the row is set only here.
            /// </summary>
            internal PhotoCandidate(MediaRow row)
            {
                Row = row;
            }

            internal MediaRow Row { get; private set; }
        }
    }
}
