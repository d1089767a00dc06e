/*
 * Tracks discovery work for a source image database and persists it as a line-based text
 * checkpoint. Rows come in from two scans: a fast page moves a receive-stamp/image-id cursor
 * forward, and an inventory page moves an image-id position forward, with its end closing a cycle.
 * Each observed row creates or updates a work item keyed by object identity, and any version
 * change reopens the item under a fresh serial. A host pulls due tickets from DueWork and reports
 * back through Acknowledge or Defer; a report changes state only when its serial and generation
 * still match. Checkpoints take two steps: PrepareCheckpoint serializes and holds the progress,
 * then ConfirmPersisted publishes it or ReportPersistFailed drops it. Load parses the text back,
 * and falls back to a revalidating state when the text is unusable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The backfill work set: the unacknowledged remainder of one full inventory cycle.
    /// It must survive a host restart - a restart must resume where it stopped, not
    /// start a new cycle over the rows already reserved (CMA doc/plan.md, Backfill).
    /// </summary>
    public sealed class HeyexDbDiscoveryState
    {
        /// <summary>Header and version of the persisted format.</summary>
        public const string VersionHeader = "# heyex-db-discovery v1";

        /// <summary>
        /// Lets Parse tell a checkpoint of another format version (Unsupported) apart from text
        /// that is not a checkpoint at all (Corrupt).
        /// </summary>
        private const string HeaderPrefix = "# heyex-db-discovery ";
        /// <summary>
        /// Fields after the "item" tag: status, four key parts, work version, work serial, adopted
        /// flag, adopted version, adopted generation, adopted serial, attempts, next attempt, last
        /// image id, last receive stamp, and reason. ParseItem expects this count plus one, because
        /// parts[0] is the tag.
        /// </summary>
        private const int ItemFieldCount = 16;
        /// <summary>
        /// Defer cuts reasons to at most this many UTF-16 chars. It uses one char fewer when the
        /// cut would split a surrogate pair.
        /// </summary>
        public const int MaxReasonLength = 200;

        /// <summary>
        /// The work set, keyed by object identity. Items are mutated in place here, while
        /// TryGetItem hands out clones.
        /// </summary>
        private readonly Dictionary<HeyexDbObjectKey, HeyexDbWorkItem> mItems =
            new Dictionary<HeyexDbObjectKey, HeyexDbWorkItem>();
        private HeyexDbFastCursor mFast;
        private HeyexDbInventoryProgress mInventory;
        /// <summary>
        /// Serials start at 1, so 0 can mark "no open work", which is what CloseWork writes. The
        /// value is persisted as next-serial, so serials stay unique across a reload.
        /// </summary>
        private long mNextSerial = 1;
        /// <summary>
        /// The last revision handed out by PrepareCheckpoint. It only grows, even when a write
        /// fails, so a revision number is never reused within one instance.
        /// </summary>
        private long mLastRevision;
        private long mPublishedRevision;
        private HeyexDbProgress mPublished;
        /// <summary>
        /// Non-zero only while a prepared checkpoint awaits ConfirmPersisted or
        /// ReportPersistFailed.
        /// </summary>
        private long mPreparedRevision;
        /// <summary>
        /// The progress captured at prepare time. Non-null means a checkpoint is outstanding;
        /// confirming it publishes this snapshot, not whatever progress exists by then.
        /// </summary>
        private HeyexDbProgress mPreparedProgress;
        /// <summary>
        /// Set by every mutation. Cleared only by PrepareCheckpoint, and by Parse for a freshly
        /// loaded state.
        /// </summary>
        private bool mChanged;

        public HeyexDbDiscoveryState(string storeId, string generation)
        {
            // Null or empty tokens throw ArgumentException before any state is set.
            StoreId = RequireToken(storeId, "storeId");
            Generation = RequireToken(generation, "generation");
            mFast = HeyexDbFastCursor.Start;
            // Cycle 1, no position yet, and zero completed cycles.
            mInventory = new HeyexDbInventoryProgress(1, false, 0, 0);
            // Published progress starts equal to the initial progress at revision 0, so
            // PublishedProgress is never null.
            mPublished = WorkingProgress;
        }

        public string StoreId { get; }

        /// <summary>The current main-store generation. Every work serial is scoped to
        /// it; Acknowledge with a serial from another generation cannot complete work
        /// of this one.</summary>
        public string Generation { get; private set; }

        /// <summary>True when the loaded work set must be revalidated (CMA doc/plan.md:
        /// "restart must make owed work revalidate"). Cleared once a complete inventory
        /// cycle has run.</summary>
        public bool RecoveryRevalidation { get; private set; }

        public HeyexDbFastCursor FastCursor => mFast;
        public HeyexDbInventoryProgress Inventory => mInventory;

        /// <summary>Working progress, including changes since the last persisted
        /// checkpoint.</summary>
        public HeyexDbProgress WorkingProgress => new HeyexDbProgress(Generation, mFast, mInventory);

        /// <summary>The last checkpoint that was actually persisted. Never ahead of
        /// what a restart would recover.</summary>
        public HeyexDbProgress PublishedProgress => mPublished;

        public long PublishedRevision => mPublishedRevision;

        /// <summary>
        /// Also true while a prepared checkpoint is unconfirmed, because that text is not known to
        /// be written yet.
        /// </summary>
        public bool HasUnpersistedChanges => mChanged || mPreparedProgress != null;

        public int Count => mItems.Count;

        /// <summary>
        /// Walks the whole work set on every call.
        /// </summary>
        public int OpenWorkCount
        {
            get
            {
                var n = 0;
                foreach (var item in mItems.Values)
                {
                    if (item.HasOpenWork) n++;
                }
                return n;
            }
        }

        public int CompletedCount
        {
            get
            {
                var n = 0;
                foreach (var item in mItems.Values)
                {
                    if (item.Status == HeyexDbWorkStatus.Completed) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// A null key returns false instead of throwing. The clone keeps callers from changing the
        /// stored item.
        /// </summary>
        public bool TryGetItem(HeyexDbObjectKey key, out HeyexDbWorkItem item)
        {
            if (key != null && mItems.TryGetValue(key, out var found))
            {
                item = found.Clone();
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>
        /// Only completion in the current generation counts; CompletedInEarlierGeneration returns
        /// false.
        /// </summary>
        public bool IsCompleted(HeyexDbObjectKey key)
            => key != null && mItems.TryGetValue(key, out var item)
               && item.Status == HeyexDbWorkStatus.Completed;

        /// <summary>Apply one page read up the fast axis. The cursor advances to each
        /// observed row that lies beyond it.</summary>
        public HeyexDbPageResult ApplyFastPage(IEnumerable<HeyexDbObservation> rows)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            var result = new HeyexDbPageResult();
            foreach (var row in rows)
            {
                // Observe runs first and throws on a null row before the row's fields are read.
                // Rows earlier in the same page have already been applied by then and are not
                // rolled back.
                Observe(row, result);
                // The cursor only moves forward. A row at or behind it is still observed but
                // leaves the cursor where it is, so an out-of-order page ends at the furthest row
                // seen.
                if (mFast.Precedes(row.ReceiveStamp, row.SourceImageId))
                {
                    mFast = new HeyexDbFastCursor(row.ReceiveStamp, row.SourceImageId);
                    mChanged = true;
                }
            }
            return result;
        }

        public HeyexDbPageResult ApplyInventoryPage(
            IEnumerable<HeyexDbObservation> rows, bool reachedEnd)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            var result = new HeyexDbPageResult();
            foreach (var row in rows)
            {
                Observe(row, result);
                // The position only moves forward within the current cycle, and HasPosition
                // becomes true once a row has been passed.
                if (mInventory.Precedes(row.SourceImageId))
                {
                    mInventory = new HeyexDbInventoryProgress(
                        mInventory.Cycle, true, row.SourceImageId, mInventory.CompletedCycles);
                    mChanged = true;
                }
            }
            // An end report closes the cycle even for an empty page. Example: cycle 3, 2
            // completed, at image 900 becomes cycle 4, no position, 3 completed. Clearing recovery
            // means rows first seen from now on start as Pending instead of NeedsRevalidation.
            if (reachedEnd)
            {
                mInventory = new HeyexDbInventoryProgress(
                    mInventory.Cycle + 1, false, 0, mInventory.CompletedCycles + 1);
                RecoveryRevalidation = false;
                result.CycleCompleted = true;
                mChanged = true;
            }
            return result;
        }

        /// <summary>Start a new source generation: the main store changed identity or
        /// content mode. Closed work is then not proof (adopted in an earlier
        /// generation, CMA doc/plan.md), open work is re-dated for the new generation
        /// and its attempts and retry times restart, and inventory is walked again from
        /// the beginning. The fast cursor restarts too: an identity change can defeat
        /// its monotonicity. Returns false when the generation is unchanged.</summary>
        public bool BeginSourceGeneration(string generation)
        {
            RequireToken(generation, "generation");
            // Ordinal comparison. The same generation changes nothing and returns false.
            if (string.Equals(generation, Generation, StringComparison.Ordinal)) return false;
            Generation = generation;
            mFast = HeyexDbFastCursor.Start;
            // The cycle number moves on, but completed cycles do not, because the interrupted walk
            // never finished. Example: cycle 5 with 4 completed becomes cycle 6 with 4 completed.
            mInventory = new HeyexDbInventoryProgress(
                mInventory.Cycle + 1, false, 0, mInventory.CompletedCycles);
            foreach (var item in mItems.Values)
            {
                // Completions from the old generation are demoted, so the next observation reopens
                // them. Items already demoted are left as they are.
                if (item.Status == HeyexDbWorkStatus.Completed)
                {
                    item.Status = HeyexDbWorkStatus.CompletedInEarlierGeneration;
                }
                else if (item.HasOpenWork)
                {
                    // A new serial means a ticket issued under the old generation can never match
                    // again, on top of the generation check in Acknowledge.
                    item.WorkSerial = NewSerial();
                    item.Attempts = 0;
                    item.NextAttemptUtcTicks = 0;
                    item.LastReason = null;
                }
            }
            mChanged = true;
            return true;
        }

        /// <summary>Work that is due at the given instant, most recent receive stamp
        /// first. A host loop takes a bounded number and sends them; anything it does
        /// not get acknowledged stays open.</summary>
        public IReadOnlyList<HeyexDbWorkTicket> DueWork(long nowUtcTicks, int max)
        {
            var due = new List<HeyexDbWorkItem>();
            // Zero or negative max yields an empty list.
            if (max <= 0) return new List<HeyexDbWorkTicket>();
            foreach (var item in mItems.Values)
            {
                // Items that are new, or whose retry time was reset, carry 0 as their next
                // attempt, so they are due at any non-negative instant.
                if (item.HasOpenWork && item.NextAttemptUtcTicks <= nowUtcTicks)
                    due.Add(item);
            }
            // Ordering example: stamps 50 and 70 put 70 first; two items at stamp 70 with image
            // ids 3 and 9 put 9 first; a full tie falls back to ascending key.
            due.Sort(CompareDue);
            var count = Math.Min(max, due.Count);
            var tickets = new List<HeyexDbWorkTicket>(count);
            for (var i = 0; i < count; i++)
            {
                var item = due[i];
                // A ticket copies values at issue time. Pending items become imports and every
                // other open status becomes a revalidation; Attempts is the count before this
                // send.
                tickets.Add(new HeyexDbWorkTicket(
                    item.Key,
                    item.Status == HeyexDbWorkStatus.Pending
                        ? HeyexDbWorkKind.Import
                        : HeyexDbWorkKind.Revalidate,
                    item.WorkVersion,
                    item.WorkSerial,
                    Generation,
                    item.LastSourceImageId,
                    item.Attempts));
            }
            return tickets;
        }

        /// <summary>Apply an acknowledgement received asynchronously. Only work that is
        /// still identical to the ticket (serial, generation, version) completes; a
        /// reopened item ignores a late acknowledgement of its older work.</summary>
        public HeyexDbAckResult Acknowledge(HeyexDbWorkTicket ticket)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            // An unknown key reports Unknown before the generation is checked.
            if (!mItems.TryGetValue(ticket.Key, out var item)) return HeyexDbAckResult.Unknown;
            if (!string.Equals(ticket.Generation, Generation, StringComparison.Ordinal))
                return HeyexDbAckResult.Stale;
            // Every version change goes through Reopen, which assigns a new serial. So a matching
            // serial implies the ticket was issued for the item's current WorkVersion.
            if (item.HasOpenWork && ticket.Serial == item.WorkSerial)
            {
                item.Status = HeyexDbWorkStatus.Completed;
                item.EverAdopted = true;
                // The adopted version is the version the work was issued for, which is null when
                // rows carried no version.
                item.AdoptedVersion = item.WorkVersion;
                item.AdoptedGeneration = Generation;
                item.AdoptedSerial = item.WorkSerial;
                // CloseWork sets the serial to 0, so a second delivery of this ticket reaches the
                // AlreadyCompleted branch through AdoptedSerial instead.
                CloseWork(item);
                mChanged = true;
                return HeyexDbAckResult.Completed;
            }
            // A duplicate acknowledgement (same serial), or one from an older ticket for the same
            // version, changes nothing and leaves mChanged untouched. Example: serial 7
            // acknowledged once completes with AdoptedSerial 7; serial 7 again returns
            // AlreadyCompleted.
            if (item.Status == HeyexDbWorkStatus.Completed
                && (ticket.Serial == item.AdoptedSerial
                    || (ticket.Version != null
                        && string.Equals(ticket.Version, item.AdoptedVersion, StringComparison.Ordinal))))
            {
                return HeyexDbAckResult.AlreadyCompleted;
            }
            // Anything else, including an acknowledgement for reopened work, changes nothing.
            return HeyexDbAckResult.Stale;
        }

        /// <summary>Defer work (import lag or temporary failure): the item stays open
        /// and retries no earlier than the bounded backoff (CMA plan: seconds to
        /// minutes, then capped).</summary>
        public bool Defer(HeyexDbWorkTicket ticket, long nowUtcTicks, string reason)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            // Defer uses the same matching rules as Acknowledge, but reports any mismatch as
            // false.
            if (!mItems.TryGetValue(ticket.Key, out var item)) return false;
            if (!string.Equals(ticket.Generation, Generation, StringComparison.Ordinal))
                return false;
            if (!item.HasOpenWork || ticket.Serial != item.WorkSerial) return false;
            // The attempt count saturates at int.MaxValue instead of wrapping.
            if (item.Attempts < int.MaxValue) item.Attempts++;
            // The delay is chosen from the attempt count after the increment, so the first
            // deferral asks the policy for attempt 1.
            item.NextAttemptUtcTicks = nowUtcTicks
                                       + HeyexOwedPolicy.RetryDelay(item.Attempts).Ticks;
            // An empty reason is stored as null.
            item.LastReason = string.IsNullOrEmpty(reason) ? null : Shorten(reason);
            mChanged = true;
            return true;
        }

        private static string Shorten(string reason)
        {
            if (reason.Length <= MaxReasonLength) return reason;
            var cut = MaxReasonLength;
            // Example: a 250-char reason with a high surrogate at index 199 is cut to 199 chars,
            // keeping the pair whole.
            if (char.IsHighSurrogate(reason[cut - 1])) cut--;
            return reason.Substring(0, cut);
        }

        /// <summary>Cut the next checkpoint. The snapshot records the current progress
        /// and work set; the caller MUST report the result before cutting another
        /// checkpoint (CMA doc/plan.md, Delivery: a progress write must not outrun the
        /// destination acknowledgement).</summary>
        public HeyexDbCheckpoint PrepareCheckpoint()
        {
            // Serialize runs before any counter moves, so a throw there leaves the state
            // untouched. Preparing again before a report replaces the outstanding one: after
            // revisions 4 and 5, ConfirmPersisted(4) returns false.
            var revision = mLastRevision + 1;
            var text = Serialize(revision);
            mLastRevision = revision;
            mPreparedRevision = revision;
            mPreparedProgress = WorkingProgress;
            // Changes made after this point set mChanged again and go into the next checkpoint.
            mChanged = false;
            return new HeyexDbCheckpoint(revision, text);
        }

        /// <summary>The checkpoint was fully accepted by the destination.</summary>
        public bool ConfirmPersisted(long revision)
        {
            // Only the outstanding revision counts. Confirming publishes the snapshot captured at
            // prepare time and leaves mChanged alone.
            if (mPreparedProgress == null || revision != mPreparedRevision) return false;
            mPublished = mPreparedProgress;
            mPublishedRevision = revision;
            mPreparedProgress = null;
            mPreparedRevision = 0;
            return true;
        }

        /// <summary>The checkpoint was not written (CMA plan: hold progress behind a
        /// destination acknowledgement). The in-memory progress stays ahead, so the
        /// next checkpoint carries it once the destination is consistent again.
        /// Returns false for a revision that is not the prepared one, including a stale
        /// report after a newer checkpoint was already confirmed; that must not reopen
        /// one already written.</summary>
        public bool ReportPersistFailed(long revision)
        {
            if (mPreparedProgress == null || revision != mPreparedRevision) return false;
            mPreparedProgress = null;
            mPreparedRevision = 0;
            // Marks the state changed so the dropped progress is written again. mLastRevision is
            // not rolled back, so after revision 6 fails the next checkpoint is 7.
            mChanged = true;
            return true;
        }

        /// <summary>Load the last checkpoint. No checkpoint is fresh. A checkpoint
        /// that does not parse, or that carries a version this build cannot read, must
        /// NOT be used as if it were nothing (CMA doc/plan.md: arguments must not
        /// disappear silently): the result is a state in which every row is owed for
        /// revalidation until a complete cycle proves otherwise.</summary>
        public static HeyexDbLoadOutcome Load(
            string checkpointText, string storeId, string currentGeneration)
        {
            RequireToken(storeId, "storeId");
            RequireToken(currentGeneration, "currentGeneration");
            // Only null means "no checkpoint". An empty string goes on to Parse, which reports it
            // as Corrupt.
            if (checkpointText == null)
            {
                return new HeyexDbLoadOutcome(
                    HeyexDbLoadStatus.Fresh,
                    new HeyexDbDiscoveryState(storeId, currentGeneration),
                    null,
                    false);
            }
            var status = Parse(checkpointText, out var state, out var detail);
            // A checkpoint that parsed but names another store is treated like an unusable one.
            if (status == HeyexDbLoadStatus.Loaded
                && !string.Equals(state.StoreId, storeId, StringComparison.Ordinal))
            {
                status = HeyexDbLoadStatus.OtherStore;
                detail = "checkpoint belongs to another source store";
            }
            if (status != HeyexDbLoadStatus.Loaded)
            {
                var fresh = new HeyexDbDiscoveryState(storeId, currentGeneration);
                // Recovery mode makes every row first observed in this state NeedsRevalidation
                // instead of Pending. mChanged makes the next checkpoint overwrite the unusable
                // text.
                fresh.RecoveryRevalidation = true;
                fresh.mChanged = true;
                return new HeyexDbLoadOutcome(status, fresh, detail, false);
            }
            // A loaded checkpoint keeps its own recovery flag. A differing generation demotes its
            // completions and reopens open work, and the returned flag records that.
            var regenerated = state.BeginSourceGeneration(currentGeneration);
            return new HeyexDbLoadOutcome(HeyexDbLoadStatus.Loaded, state, null, regenerated);
        }

        // ---- internals -------------------------------------------------------

        private void Observe(HeyexDbObservation row, HeyexDbPageResult result)
        {
            // Thrown from inside a page loop, so rows already applied stay applied.
            if (row == null) throw new ArgumentException("A page cannot contain a missing row.");
            result.Observed++;
            var version = row.Version;
            if (!mItems.TryGetValue(row.Key, out var item))
            {
                // New rows start owed: Pending normally, or NeedsRevalidation while recovery is
                // set. Either way the next attempt is 0, so they are due at once.
                item = new HeyexDbWorkItem(row.Key)
                {
                    Status = RecoveryRevalidation
                        ? HeyexDbWorkStatus.NeedsRevalidation
                        : HeyexDbWorkStatus.Pending,
                    WorkVersion = version,
                    WorkSerial = NewSerial(),
                    LastSourceImageId = row.SourceImageId,
                    LastReceiveStamp = row.ReceiveStamp,
                };
                mItems.Add(row.Key, item);
                mChanged = true;
                result.NewWork++;
                return;
            }
            // The position fields are refreshed regardless of status. They drive DueWork ordering
            // and the image id carried on tickets.
            if (item.LastSourceImageId != row.SourceImageId
                || item.LastReceiveStamp != row.ReceiveStamp)
            {
                item.LastSourceImageId = row.SourceImageId;
                item.LastReceiveStamp = row.ReceiveStamp;
                mChanged = true;
            }
            switch (item.Status)
            {
                case HeyexDbWorkStatus.Pending:
                    // Ordinal equality, where two null versions also count as the same.
                    if (SameVersion(item.WorkVersion, version))
                    {
                        result.Unchanged++;
                        return;
                    }
                    // New work under a new serial. Backoff is reset only when the new version is
                    // known. Example: "a" observed as "b" resets attempts, while "a" observed with
                    // no version keeps them.
                    Reopen(item, HeyexDbWorkStatus.Pending, version, retryNow: version != null);
                    result.ChangedWork++;
                    return;
                case HeyexDbWorkStatus.NeedsRevalidation:
                    // With both the row's version and the adopted version known, the adoption can
                    // settle the revalidation without sending anything.
                    if (version != null && item.EverAdopted && item.AdoptedVersion != null)
                    {
                        if (!string.Equals(version, item.AdoptedVersion, StringComparison.Ordinal))
                        {
                            // The source changed since adoption, so the object must be imported
                            // again.
                            Reopen(item, HeyexDbWorkStatus.Pending, version, retryNow: true);
                            result.ChangedWork++;
                            return;
                        }
                        // Same version adopted in this generation means the earlier adoption still
                        // holds. The item closes again and counts as Confirmed.
                        if (string.Equals(
                                item.AdoptedGeneration, Generation, StringComparison.Ordinal))
                        {
                            item.Status = HeyexDbWorkStatus.Completed;
                            CloseWork(item);
                            mChanged = true;
                            result.Confirmed++;
                            return;
                        }
                    }
                    // An adoption from an earlier generation, or an unknown version, falls back to
                    // comparing against the work version.
                    if (SameVersion(item.WorkVersion, version))
                    {
                        result.Unchanged++;
                        return;
                    }
                    Reopen(item, HeyexDbWorkStatus.NeedsRevalidation, version, retryNow: version != null);
                    result.ChangedWork++;
                    return;
                case HeyexDbWorkStatus.Completed:
                    // A known version on both sides decides directly: equal leaves the completion
                    // as it is, different reopens as an import.
                    if (version != null && item.AdoptedVersion != null)
                    {
                        if (string.Equals(version, item.AdoptedVersion, StringComparison.Ordinal))
                        {
                            result.Unchanged++;
                        }
                        else
                        {
                            Reopen(item, HeyexDbWorkStatus.Pending, version, retryNow: true);
                            result.ChangedWork++;
                        }
                        return;
                    }
                    // Without both versions, a completion cannot be checked, so the item is
                    // reopened for revalidation. This happens every time such a row is observed.
                    Reopen(item, HeyexDbWorkStatus.NeedsRevalidation, version, retryNow: true);
                    result.Revalidations++;
                    return;
                case HeyexDbWorkStatus.CompletedInEarlierGeneration:
                    // A completion from an earlier generation is always reopened: as an import
                    // when known versions differ, otherwise as a revalidation.
                    if (version != null && item.AdoptedVersion != null
                        && !string.Equals(version, item.AdoptedVersion, StringComparison.Ordinal))
                    {
                        Reopen(item, HeyexDbWorkStatus.Pending, version, retryNow: true);
                        result.ChangedWork++;
                    }
                    else
                    {
                        Reopen(item, HeyexDbWorkStatus.NeedsRevalidation, version, retryNow: true);
                        result.Revalidations++;
                    }
                    return;
                // Any other status is left untouched.
                default:
                    return;
            }
        }

        private void Reopen(HeyexDbWorkItem item, HeyexDbWorkStatus status, string version, bool retryNow)
        {
            item.Status = status;
            item.WorkVersion = version;
            // A fresh serial turns every outstanding ticket for this item stale in Acknowledge and
            // Defer.
            item.WorkSerial = NewSerial();
            if (retryNow)
            {
                item.Attempts = 0;
                item.NextAttemptUtcTicks = 0;
                item.LastReason = null;
            }
            mChanged = true;
        }

        /// <summary>
        /// Zeroes every open-work field. ParseItem uses a zero serial and a null work version to
        /// recognise a closed item.
        /// </summary>
        private static void CloseWork(HeyexDbWorkItem item)
        {
            item.WorkVersion = null;
            item.WorkSerial = 0;
            item.Attempts = 0;
            item.NextAttemptUtcTicks = 0;
            item.LastReason = null;
        }

        private long NewSerial()
        {
            // Post-increment: returns the current value, then advances the counter.
            return mNextSerial++;
        }

        private static bool SameVersion(string a, string b)
        {
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        private static int CompareDue(HeyexDbWorkItem a, HeyexDbWorkItem b)
        {
            // Most recent receive stamp first; ties keep a fixed order for reproducible
            // tests and replay.
            var c = b.LastReceiveStamp.CompareTo(a.LastReceiveStamp);
            if (c != 0) return c;
            c = b.LastSourceImageId.CompareTo(a.LastSourceImageId);
            if (c != 0) return c;
            // Keys compare ascending only as the last tie-breaker.
            return a.Key.CompareTo(b.Key);
        }

        private static string RequireToken(string value, string name)
        {
            // Returns the value so it can be assigned in the same expression.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("A non-empty token is required.", name);
            return value;
        }

        // ---- persistence -----------------------------------------------------

        private string Serialize(long revision)
        {
            // The layout is a header, then fixed-order tag lines (store, generation, revision,
            // next-serial, recovery, fast, inventory), one item line per object, and an end line.
            // Every line ends with LF.
            var sb = new StringBuilder(256 + mItems.Count * 160);
            sb.Append(VersionHeader).Append('\n');
            sb.Append("store\t").Append(Escape(StoreId)).Append('\n');
            sb.Append("generation\t").Append(Escape(Generation)).Append('\n');
            sb.Append("revision\t").Append(Num(revision)).Append('\n');
            sb.Append("next-serial\t").Append(Num(mNextSerial)).Append('\n');
            sb.Append("recovery\t").Append(RecoveryRevalidation ? '1' : '0').Append('\n');
            sb.Append("fast\t");
            // With no position yet, "-" is written, which Parse maps back to the start cursor.
            if (mFast.HasPosition)
            {
                sb.Append(Num(mFast.ReceiveStamp)).Append('\t').Append(Num(mFast.ImageId));
            }
            else
            {
                sb.Append('-');
            }
            sb.Append('\n');
            // Fields: cycle, completed cycles, then the position after which the walk resumes, or
            // "-" when none.
            sb.Append("inventory\t").Append(Num(mInventory.Cycle)).Append('\t')
              .Append(Num(mInventory.CompletedCycles)).Append('\t')
              .Append(mInventory.HasPosition ? Num(mInventory.AfterImageId) : "-").Append('\n');

            var keys = new List<HeyexDbObjectKey>(mItems.Keys);
            // Sorting keys makes the same state always produce the same text.
            keys.Sort();
            foreach (var key in keys)
            {
                var item = mItems[key];
                sb.Append("item\t").Append(StatusText(item.Status));
                sb.Append('\t').Append(Escape(key.PatientKey));
                sb.Append('\t').Append(Escape(key.StudyInstanceUid));
                sb.Append('\t').Append(Escape(key.SeriesInstanceUid));
                sb.Append('\t').Append(Escape(key.ImageInstanceUid));
                sb.Append('\t').Append(Optional(item.WorkVersion));
                sb.Append('\t').Append(Num(item.WorkSerial));
                sb.Append('\t').Append(item.EverAdopted ? '1' : '0');
                sb.Append('\t').Append(Optional(item.AdoptedVersion));
                sb.Append('\t').Append(Optional(item.AdoptedGeneration));
                sb.Append('\t').Append(Num(item.AdoptedSerial));
                sb.Append('\t').Append(item.Attempts.ToString(CultureInfo.InvariantCulture));
                sb.Append('\t').Append(Num(item.NextAttemptUtcTicks));
                sb.Append('\t').Append(Num(item.LastSourceImageId));
                sb.Append('\t').Append(Num(item.LastReceiveStamp));
                sb.Append('\t').Append(Optional(item.LastReason));
                sb.Append('\n');
            }
            // The item count on the end line lets Parse detect a truncated item list.
            sb.Append("end\t").Append(mItems.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        private static HeyexDbLoadStatus Parse(
            string text, out HeyexDbDiscoveryState state, out string detail)
        {
            state = null;
            detail = null;
            // An empty or whitespace-only text is Corrupt, not Fresh.
            if (text.Length == 0 || text.Trim().Length == 0)
            {
                detail = "empty checkpoint";
                return HeyexDbLoadStatus.Corrupt;
            }
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Escaped values cannot contain a raw CR, so stripping one only removes a CRLF
                // line ending.
                if (lines[i].EndsWith("\r", StringComparison.Ordinal))
                    lines[i] = lines[i].Substring(0, lines[i].Length - 1);
            }
            if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
            {
                if (lines[0].StartsWith(HeaderPrefix, StringComparison.Ordinal))
                {
                    detail = "unsupported checkpoint version";
                    return HeyexDbLoadStatus.Unsupported;
                }
                detail = "line 1: not a discovery checkpoint";
                return HeyexDbLoadStatus.Corrupt;
            }
            // The text must end in LF, which leaves an empty final element after the split.
            // Example: "…end\t3\n" splits into [..., "end\t3", ""].
            if (lines.Length < 2 || lines[lines.Length - 1].Length != 0)
            {
                detail = "checkpoint does not end with a complete line";
                return HeyexDbLoadStatus.Corrupt;
            }
            // The number of real lines, excluding the empty element after the last LF.
            var count = lines.Length - 1;

            try
            {
                // A 0-based index just past the header. Fields advances it, so after a read `at`
                // equals the 1-based number of the line just read; that is why Bad(at, …) points
                // at it.
                var at = 1;
                var storeId = Unescape(Fields(lines, count, ref at, "store", 1)[0], at);
                var generation = Unescape(Fields(lines, count, ref at, "generation", 1)[0], at);
                var revision = ParseNum(Fields(lines, count, ref at, "revision", 1)[0], at);
                var nextSerial = ParseNum(Fields(lines, count, ref at, "next-serial", 1)[0], at);
                var recovery = ParseFlag(Fields(lines, count, ref at, "recovery", 1)[0], at);

                // An escaped field can decode to an empty string, which the constructor would
                // reject, so it is caught here as a format error.
                if (storeId.Length == 0 || generation.Length == 0)
                    throw Bad(at, "store and generation are required");
                // Revision 0 is allowed, but serials start at 1.
                if (revision < 0 || nextSerial < 1)
                    throw Bad(at, "revision or serial out of range");

                var fast = FieldsAnyCount(lines, count, ref at, "fast");
                HeyexDbFastCursor cursor;
                // Either "-" for no position, or exactly a receive stamp and an image id.
                if (fast.Length == 1 && fast[0] == "-")
                    cursor = HeyexDbFastCursor.Start;
                else if (fast.Length == 2)
                    cursor = new HeyexDbFastCursor(ParseNum(fast[0], at), ParseNum(fast[1], at));
                else
                    throw Bad(at, "fast position");

                var inventory = Fields(lines, count, ref at, "inventory", 3);
                var cycle = ParseNum(inventory[0], at);
                var completed = ParseNum(inventory[1], at);
                if (cycle < 1 || completed < 0) throw Bad(at, "inventory cycle out of range");
                // The position is either "-" or an image id. It is checked before ParseNum, which
                // would reject "-".
                HeyexDbInventoryProgress progress = inventory[2] == "-"
                    ? new HeyexDbInventoryProgress(cycle, false, 0, completed)
                    : new HeyexDbInventoryProgress(cycle, true, ParseNum(inventory[2], at), completed);

                var result = new HeyexDbDiscoveryState(storeId, generation);
                result.RecoveryRevalidation = recovery;
                result.mFast = cursor;
                result.mInventory = progress;
                result.mNextSerial = nextSerial;
                // The item lines run up to the first line that does not start with the item tag.
                // That line must then be the end line.
                while (at < count && lines[at].StartsWith("item\t", StringComparison.Ordinal))
                {
                    var line = lines[at];
                    // Passes the 1-based line number, and the generation and next serial that
                    // ParseItem checks each item against.
                    var item = ParseItem(line, at + 1, generation, nextSerial);
                    if (result.mItems.ContainsKey(item.Key))
                        throw Bad(at + 1, "duplicate source object");
                    result.mItems.Add(item.Key, item);
                    at++;
                }
                var declared = ParseNum(Fields(lines, count, ref at, "end", 1)[0], at);
                if (declared != result.mItems.Count)
                    throw Bad(at, "item count does not match end line");
                // Anything after the end line, other than the final LF, makes the whole checkpoint
                // Corrupt.
                if (at != count) throw Bad(at + 1, "text after end line");

                // The stored revision counts as published, so the next PrepareCheckpoint produces
                // revision + 1.
                result.mLastRevision = revision;
                result.mPublishedRevision = revision;
                result.mPublished = result.WorkingProgress;
                result.mChanged = false;
                state = result;
                return HeyexDbLoadStatus.Loaded;
            }
            catch (FormatException ex)
            {
                detail = ex.Message;
                return HeyexDbLoadStatus.Corrupt;
            }
        }

        private static HeyexDbWorkItem ParseItem(
            string line, int lineNumber, string generation, long nextSerial)
        {
            var parts = line.Split('\t');
            // Exactly the tag plus 16 fields. Example: a reason containing a raw tab would add a
            // field, which is why Escape encodes tabs.
            if (parts.Length != ItemFieldCount + 1) throw Bad(lineNumber, "item field count");
            var status = ParseStatus(parts[1], lineNumber);
            HeyexDbObjectKey key;
            try
            {
                // An ArgumentException from building the key is reported as a format error, so it
                // ends up as Corrupt instead of escaping Load.
                key = new HeyexDbObjectKey(
                    Unescape(parts[2], lineNumber), Unescape(parts[3], lineNumber),
                    Unescape(parts[4], lineNumber), Unescape(parts[5], lineNumber));
            }
            catch (ArgumentException)
            {
                throw Bad(lineNumber, "item identity part missing");
            }
            var item = new HeyexDbWorkItem(key)
            {
                Status = status,
                WorkVersion = ParseOptional(parts[6], lineNumber),
                WorkSerial = ParseNum(parts[7], lineNumber),
                EverAdopted = ParseFlag(parts[8], lineNumber),
                AdoptedVersion = ParseOptional(parts[9], lineNumber),
                AdoptedGeneration = ParseOptional(parts[10], lineNumber),
                AdoptedSerial = ParseNum(parts[11], lineNumber),
                NextAttemptUtcTicks = ParseNum(parts[13], lineNumber),
                LastSourceImageId = ParseNum(parts[14], lineNumber),
                LastReceiveStamp = ParseNum(parts[15], lineNumber),
                LastReason = ParseOptional(parts[16], lineNumber),
            };
            var attempts = ParseNum(parts[12], lineNumber);
            // The value is parsed as a long and range-checked before the cast to int.
            if (attempts < 0 || attempts > int.MaxValue) throw Bad(lineNumber, "attempts out of range");
            item.Attempts = (int)attempts;
            if (item.HasOpenWork)
            {
                // An open serial must already have been issued. Example: with next-serial 10,
                // serial 10 is rejected because it would be handed out again.
                if (item.WorkSerial < 1 || item.WorkSerial >= nextSerial)
                    throw Bad(lineNumber, "open work serial out of range");
            }
            else
            {
                // A closed item carries no work version and no serial, and must have been adopted.
                // Completed must be adopted in this file's generation; the earlier-generation
                // status may carry any generation.
                if (item.WorkSerial != 0 || item.WorkVersion != null || !item.EverAdopted)
                    throw Bad(lineNumber, "completed item without adoption");
                var current = string.Equals(
                    item.AdoptedGeneration, generation, StringComparison.Ordinal);
                if (status == HeyexDbWorkStatus.Completed && !current)
                    throw Bad(lineNumber, "completion generation mismatch");
            }
            if (item.EverAdopted)
            {
                // An adoption needs its generation, and a serial that was already issued.
                if (item.AdoptedGeneration == null || item.AdoptedSerial < 1
                    || item.AdoptedSerial >= nextSerial)
                    throw Bad(lineNumber, "adoption record out of range");
            }
            else if (item.AdoptedVersion != null || item.AdoptedGeneration != null
                     || item.AdoptedSerial != 0)
            {
                throw Bad(lineNumber, "adoption fields without adoption");
            }
            return item;
        }

        private static string[] Fields(string[] lines, int count, ref int at, string tag, int expected)
        {
            var fields = FieldsAnyCount(lines, count, ref at, tag);
            if (fields.Length != expected) throw Bad(at, tag + " field count");
            return fields;
        }

        private static string[] FieldsAnyCount(
            string[] lines, int count, ref int at, string tag)
        {
            // A missing line is reported by the 1-based number it should have had.
            if (at >= count) throw Bad(at + 1, "missing " + tag + " line");
            var parts = lines[at].Split('\t');
            if (!string.Equals(parts[0], tag, StringComparison.Ordinal))
                throw Bad(at + 1, "expected " + tag + " line");
            at++;
            // The returned fields exclude the tag.
            var fields = new string[parts.Length - 1];
            Array.Copy(parts, 1, fields, 0, fields.Length);
            return fields;
        }

        private static string StatusText(HeyexDbWorkStatus status)
        {
            switch (status)
            {
                case HeyexDbWorkStatus.Pending: return "pending";
                case HeyexDbWorkStatus.NeedsRevalidation: return "revalidate";
                case HeyexDbWorkStatus.Completed: return "completed";
                case HeyexDbWorkStatus.CompletedInEarlierGeneration: return "completed-earlier";
                default: throw new ArgumentOutOfRangeException(nameof(status));
            }
        }

        private static HeyexDbWorkStatus ParseStatus(string text, int lineNumber)
        {
            switch (text)
            {
                case "pending": return HeyexDbWorkStatus.Pending;
                case "revalidate": return HeyexDbWorkStatus.NeedsRevalidation;
                case "completed": return HeyexDbWorkStatus.Completed;
                case "completed-earlier": return HeyexDbWorkStatus.CompletedInEarlierGeneration;
                default: throw Bad(lineNumber, "unknown item status");
            }
        }

        private static string Num(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static long ParseNum(string text, int lineNumber)
        {
            // Only a leading sign is accepted: no whitespace, thousands separators or exponents.
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var value))
            {
                throw Bad(lineNumber, "not a number");
            }
            return value;
        }

        private static bool ParseFlag(string text, int lineNumber)
        {
            // Strict: only "0" and "1", as Serialize writes them.
            if (text == "0") return false;
            if (text == "1") return true;
            throw Bad(lineNumber, "not a 0/1 flag");
        }

        private static string Optional(string value)
        {
            // A present value gets a "=" prefix, so a real "-" value, written as "=-", stays
            // distinct from "missing". An empty string comes back as null.
            return string.IsNullOrEmpty(value) ? "-" : "=" + Escape(value);
        }

        private static string ParseOptional(string text, int lineNumber)
        {
            if (text == "-") return null;
            // A bare "=" is rejected, since Optional never writes one.
            if (text.Length > 1 && text[0] == '=') return Unescape(text.Substring(1), lineNumber);
            throw Bad(lineNumber, "optional value");
        }

        private static string Escape(string value)
        {
            // Only the four characters that would break the line and field layout are encoded.
            // Otherwise the same string is returned. Example: "a\tb" becomes "a%09b".
            if (value.IndexOfAny(new[] { '%', '\t', '\r', '\n' }) < 0) return value;
            var sb = new StringBuilder(value.Length + 8);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '%': sb.Append("%25"); break;
                    case '\t': sb.Append("%09"); break;
                    case '\r': sb.Append("%0D"); break;
                    case '\n': sb.Append("%0A"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Decode %25/%09/%0D/%0A; any other %xx and a cut escape are
        /// rejected (CMA plan: unknown or half escapes must not be guessed at).</summary>
        private static string Unescape(string text, int lineNumber)
        {
            if (text.IndexOf('%') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c != '%')
                {
                    sb.Append(c);
                    continue;
                }
                // At least two characters must follow the '%'. Example: in "%2" the escape is cut.
                if (i + 2 >= text.Length) throw Bad(lineNumber, "cut escape");
                // Only the upper-case codes that Escape writes are accepted, so "%0d" is rejected.
                switch (text.Substring(i + 1, 2))
                {
                    case "25": sb.Append('%'); break;
                    case "09": sb.Append('\t'); break;
                    case "0D": sb.Append('\r'); break;
                    case "0A": sb.Append('\n'); break;
                    default: throw Bad(lineNumber, "unknown escape");
                }
                i += 2;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns rather than throws, so callers write "throw Bad(...)" and the compiler sees that
        /// the branch ends.
        /// </summary>
        private static FormatException Bad(int lineNumber, string rule)
        {
            return new FormatException(
                "line " + lineNumber.ToString(CultureInfo.InvariantCulture) + ": " + rule);
        }
    }
}
