using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Remembers the SopInstanceUid of an instance by image id so a downstream
    /// task (extract signal) can address the exact instance even when several
    /// instances share a series. Replaces the old "first match of the series"
    /// pick, which let an extract signal bind to the wrong acquisition.
    /// Bounded and thread-safe. Lives in Core so it is unit-testable.
    /// </summary>
    public sealed class DicomIdentityCache
    {
        public const int DefaultUnavailableCapacity = 2000;
        // Synthetic upload GUIDs are random; a mixed signal/image batch could
        // otherwise grow the memory cache until process restart.
        private readonly int mCapacity;
        private readonly int mUnavailableCapacity;
        private readonly TimeSpan mShortExpiry;
        private readonly TimeSpan mConfirmedFailureExpiry;
        private readonly Func<DateTime> mUtcNow;
        public DicomIdentityCache(int capacity = 4096)
            : this(capacity, DefaultUnavailableCapacity, DefaultShortExpiry,
                DefaultConfirmedFailureExpiry, null)
        {
        }
        private readonly object mLock = new object();
        private readonly Dictionary<Guid, CachedDicomIdentity> mSopByImageId =
            new Dictionary<Guid, CachedDicomIdentity>();
        private readonly Queue<Guid> mOrder = new Queue<Guid>();
        // Images whose already-cached SOP was reported as a conflict: the cached
        // winner is minted at the image's FIRST Remember and never updated, so
        // without this every later event for an image re-ran the cross-device
        // scan and re-dedupe'd (pass-2 re-report of the same accession+time is an
        // await Task.Run(device list) + full signal scan, per event). The set is
        // pruned with the entry, so it stays bounded by mCapacity.
        private readonly HashSet<Guid> mSopConflictReported = new HashSet<Guid>();
        // imageId -> node; identity, status and bounded negative-cache lifetime.
        private readonly Dictionary<Guid,
            LinkedListNode<UnavailableEntry>> mUnavailableByImageId =
            new Dictionary<Guid, LinkedListNode<UnavailableEntry>>();
        private readonly LinkedList<UnavailableEntry> mUnavailableOrder =
            new LinkedList<UnavailableEntry>();
        public DicomIdentityCache(int capacity, int unavailableCapacity,
            TimeSpan shortExpiry, TimeSpan confirmedFailureExpiry, Func<DateTime> utcNow)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            if (unavailableCapacity < 1)
                throw new ArgumentOutOfRangeException("unavailableCapacity");
            if (shortExpiry <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("shortExpiry");
            if (confirmedFailureExpiry <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("confirmedFailureExpiry");
            mCapacity = capacity;
            mUnavailableCapacity = unavailableCapacity;
            mShortExpiry = shortExpiry;
            mConfirmedFailureExpiry = confirmedFailureExpiry;
            mUtcNow = utcNow ?? (() => DateTime.UtcNow);
        }
        public int UnavailableCount { get { lock (mLock) { return mUnavailableByImageId.Count; } } }
        public int Count { get { lock (mLock) { return mSopByImageId.Count; } } } // test hook
        public static bool ShouldRememberStatus(int httpStatus)
        {
            // 0 means transport failure; 502/503/504 are proxy/gateway transients.
            // Other HTTP 5xx may represent a persistent handler/decode failure.
            return httpStatus == 0 ||
                (httpStatus >= 500 && httpStatus <= 599 && httpStatus != 502 &&
                 httpStatus != 503 && httpStatus != 504);
        }
        public static readonly TimeSpan DefaultShortExpiry = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan DefaultConfirmedFailureExpiry = TimeSpan.FromHours(6);
        public bool TryGet(Guid imageId, out string sopInstanceUid)
        {
            lock (mLock)
            {
                CachedDicomIdentity identity;
                bool found = mSopByImageId.TryGetValue(imageId, out identity);
                sopInstanceUid = found ? identity.SopInstanceUid : null;
                return found;
            }
        }
        public bool TryGetIdentity(Guid imageId, out CachedDicomIdentity identity)
        {
            lock (mLock) return mSopByImageId.TryGetValue(imageId, out identity);
        }
        public void Remember(Guid imageId, string sopInstanceUid)
        {
            string ignoredConflict;
            RememberIdentity(imageId, new CachedDicomIdentity(
                null, null, sopInstanceUid, null, null, null, false), out ignoredConflict);
        }
        public void RememberIdentity(Guid imageId, CachedDicomIdentity identity)
        {
            string ignoredConflict;
            RememberIdentity(imageId, identity, out ignoredConflict);
        }
        /// <summary>
        /// Returns true when the SOP instance has changed since the first
        /// identity captured for the image. Launch/image selection must never
        /// silently bind a signal to a different instance of the same series,
        /// so callers can also re-dedupe when this returns true.
        /// </summary>
        public bool RememberIdentity(Guid imageId, CachedDicomIdentity identity,
            out string existingSopOnConflict)
        {
            existingSopOnConflict = null;
            if (imageId == Guid.Empty || identity == null || identity.SopInstanceUid == null)
                return false;
            lock (mLock)
            {
                RemoveUnavailableLocked(imageId);
                CachedDicomIdentity existing;
                if (mSopByImageId.TryGetValue(imageId, out existing))
                {
                    if (!string.Equals(existing.SopInstanceUid, identity.SopInstanceUid,
                        StringComparison.Ordinal))
                    {
                        // Report only the FIRST conflicting Remember per image. The
                        // stored winner never changes for a live image, so every
                        // repeat would re-run the (expensive, main-thread) cross-
                        // device re-dedupe for a conflict already being handled.
                        // Still true: the winner just changed a signal's location.
                        if (!mSopConflictReported.Add(imageId)) return false;
                        existingSopOnConflict = existing.SopInstanceUid;
                        return true;
                    }
                    // Same SOP: keep the first cached winner, only filling
                    // the fields it lacked. A second output
                    // format calling RememberIdentity must not shrink the
                    // cached projection key.
                    mSopByImageId[imageId] = identity.MergeOver(existing);
                    return false;
                }
                while (mSopByImageId.Count >= mCapacity && mOrder.Count > 0)
                {
                    Guid evicted = mOrder.Dequeue();
                    mSopByImageId.Remove(evicted);
                    mSopConflictReported.Remove(evicted);
                }
                mSopByImageId[imageId] = identity;
                mOrder.Enqueue(imageId);
                return false;
            }
        }


        private sealed class UnavailableEntry
        {
            public Guid ImageId;
            public int HttpStatus;
            public DateTime ExpiresUtc;
            public bool ServerFailureLogged;
        }

        public bool IsKnownUnavailable(Guid imageId, out int httpStatus)
        {
            httpStatus = 0;
            lock (mLock)
            {
                LinkedListNode<UnavailableEntry> node;
                if (!mUnavailableByImageId.TryGetValue(imageId, out node) ||
                    mUtcNow() >= node.Value.ExpiresUtc) return false;
                httpStatus = node.Value.HttpStatus;
                return true;
            }
        }
        public bool RememberUnavailable(Guid imageId, int httpStatus, out TimeSpan retryAfter)
        {
            retryAfter = TimeSpan.Zero;
            if (imageId == Guid.Empty || !ShouldRememberStatus(httpStatus)) return false;
            lock (mLock)
            {
                // Expired-but-even-cached: the stale SOP is why/how
                // this very image's lookup failed, and keeping it
                // means the caller's blind retry hits the cached SOP
                // instead of guessing the series' first instance. A
                // fresh identity (e.g. staged seconds before launch)
                // is not in the way and wins.
                if (mSopByImageId.ContainsKey(imageId)) return false;
                DateTime now = mUtcNow();
                // Refresh, never add a second key for the same image.
                LinkedListNode<UnavailableEntry> existingNode;
                if (mUnavailableByImageId.TryGetValue(imageId, out existingNode))
                {
                    UnavailableEntry existing = existingNode.Value;
                    if (now < existing.ExpiresUtc)
                    {
                        existing.HttpStatus = httpStatus;
                        retryAfter = existing.ExpiresUtc - now;
                        return false;
                    }
                    bool wasConfirmedFailure = IsServerFailure(existing.HttpStatus) &&
                        IsServerFailure(httpStatus);
                    retryAfter = wasConfirmedFailure ? mConfirmedFailureExpiry : mShortExpiry;
                    bool logServerFailure = IsServerFailure(httpStatus) &&
                        !existing.ServerFailureLogged;
                    existing.HttpStatus = httpStatus;
                    existing.ExpiresUtc = now + retryAfter;
                    if (logServerFailure) existing.ServerFailureLogged = true;
                    return logServerFailure;
                }
                while (mUnavailableByImageId.Count >= mUnavailableCapacity &&
                    mUnavailableOrder.First != null)
                {
                    mUnavailableByImageId.Remove(mUnavailableOrder.First.Value.ImageId);
                    mUnavailableOrder.RemoveFirst();
                }
                retryAfter = mShortExpiry;
                LinkedListNode<UnavailableEntry> node = mUnavailableOrder.AddLast(new
                    UnavailableEntry {
                    ImageId = imageId, HttpStatus = httpStatus, ExpiresUtc = now + mShortExpiry,
                    ServerFailureLogged = IsServerFailure(httpStatus)
                });
                mUnavailableByImageId[imageId] = node;
                return true;
            }
        }
        private static bool IsServerFailure(int httpStatus)
        {
            return httpStatus >= 500 && httpStatus <= 599;
        }
        private void RemoveUnavailableLocked(Guid imageId)
        {
            LinkedListNode<UnavailableEntry> node;
            if (!mUnavailableByImageId.TryGetValue(imageId, out node)) return;
            mUnavailableByImageId.Remove(imageId);
            mUnavailableOrder.Remove(node);
        }
    }
}
