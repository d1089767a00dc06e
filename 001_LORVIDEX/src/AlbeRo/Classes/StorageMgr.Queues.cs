using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    /// <summary>The pending trial queue's size for the signed-in tenant (what the update gate waits on).</summary>
    public struct PendingTrialQueueHealth
    {
        public int SubjectCount { get; set; }
        public int ImageCount { get; set; }
    }

    /// <summary>
    /// StorageMgr's queue facts read by other parts: the uploads in flight (the update gate), the pending trial queue's
    /// health, the local queue's ownership (tenant and location the items are stamped with), the selected images and
    /// the TrialKit send from the gallery.
    /// </summary>
    public partial class StorageMgr
    {
        private static int sUploadsInFlight;
        private static readonly ConcurrentDictionary<Guid, int> sUploadsInFlightByImage = new ConcurrentDictionary<Guid, int>();
        private static long sOldestUploadStartedUtcTicks;
        private static long sNewestUploadStartedUtcTicks;
        private static long sNewestUploadProgressUtcTicks;

        private int pendingTrialSubjectCount;
        private int pendingTrialImageCount;
        private int pendingTrialActionableSubjectCount;

        /// <summary>How many blob uploads are transmitting now.</summary>
        public static int UploadsInFlight => Volatile.Read(ref sUploadsInFlight);

        /// <summary>When the oldest upload still in flight started (MinValue when none).</summary>
        public static DateTimeOffset OldestUploadStartedUtc => FromTicks(ref sOldestUploadStartedUtcTicks);

        /// <summary>When the newest upload started (MinValue when none has).</summary>
        public static DateTimeOffset NewestUploadStartedUtc => FromTicks(ref sNewestUploadStartedUtcTicks);

        /// <summary>When an upload last made progress (MinValue when none has).</summary>
        public static DateTimeOffset NewestUploadProgressUtc => FromTicks(ref sNewestUploadProgressUtcTicks);

        private static DateTimeOffset FromTicks(ref long ticks)
        {
            long value = Interlocked.Read(ref ticks);
            return value == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(value, TimeSpan.Zero);
        }

        /// <summary>True while a file of the image is being uploaded by this process.</summary>
        private static bool IsUploadInFlight(Guid imageId)
        {
            return sUploadsInFlightByImage.TryGetValue(imageId, out int count) && count > 0;
        }

        private static void NoteUploadStarted(Guid imageId)
        {
            sUploadsInFlightByImage.AddOrUpdate(imageId, 1, (_, count) => count + 1);
            long now = DateTimeOffset.UtcNow.UtcTicks;
            if (Interlocked.Increment(ref sUploadsInFlight) == 1)
            {
                Interlocked.Exchange(ref sOldestUploadStartedUtcTicks, now);
            }
            Interlocked.Exchange(ref sNewestUploadStartedUtcTicks, now);
        }

        private static void NoteUploadProgress()
        {
            Interlocked.Exchange(ref sNewestUploadProgressUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
        }

        private static void NoteUploadEnded(Guid imageId)
        {
            if (sUploadsInFlightByImage.AddOrUpdate(imageId, 0, (_, count) => count - 1) <= 0)
            {
                sUploadsInFlightByImage.TryRemove(imageId, out _);
            }
            if (Interlocked.Decrement(ref sUploadsInFlight) <= 0)
            {
                Interlocked.Exchange(ref sUploadsInFlight, 0);
                Interlocked.Exchange(ref sOldestUploadStartedUtcTicks, 0);
            }
        }

        /// <summary>The pending trial queue's counts when StorageMgr exists, without creating it; zeros otherwise.</summary>
        public static PendingTrialQueueHealth GetExistingPendingTrialQueueHealth()
        {
            StorageMgr existing = Volatile.Read(ref sStorageMgr);
            if (existing == null)
            {
                return new PendingTrialQueueHealth();
            }
            lock (existing.pendingTrialRegistryLock)
            {
                return new PendingTrialQueueHealth
                {
                    SubjectCount = existing.pendingTrialSubjectCount,
                    ImageCount = existing.pendingTrialImageCount
                };
            }
        }

        /// <summary>
        /// The ownership new local queue items get now: the signed-in tenant and the app's location. False (and null)
        /// when either is unknown, so nothing is queued under an empty owner.
        /// </summary>
        public bool TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership)
        {
            Guid locationId;
            Guid.TryParse(App.aLocationId, out locationId);
            return LocalQueueOwnershipStamp.TryCreateForNewItem(
                CheckIfAuthenticated(), App.aTenantId.GetValueOrDefault(), locationId, out ownership);
        }

        /// <summary>Whether a queued image belongs to the signed-in tenant (Core's rule over the tenant and location it was stamped with).</summary>
        private static LocalQueueOwnershipDecision EvaluateLocalQueueOwnership(Img img)
        {
            Guid locationId;
            Guid.TryParse(App.aLocationId, out locationId);
            return LocalQueueOwnershipPolicy.Evaluate(CheckIfAuthenticated(), App.aTenantId.GetValueOrDefault(), locationId,
                img?.TenantId ?? 0, img?.LocationId ?? Guid.Empty);
        }

        /// <summary>An unsaved image parked by its retries whose cloud record was already created: the cloud holds it.</summary>
        private static bool IsParkedAlreadyInCloud(Img img)
        {
            return img != null && img.UnassignedAutoSaveCloudRecordCreated
                && img.UnassignedAutoSaveRetryState == UnsavedAutoSaveRetryPolicy.RetryState.Parked;
        }

        /// <summary>Empties the gallery's selection.</summary>
        public void ClearSelectedImgs()
        {
            mSelectedImgs.Clear();
        }

        /// <summary>
        /// Sends an image already on this PC to TrialKit (staged copy of its HD file); <paramref name="alreadyInKit"/>
        /// marks a deliberate resend of an image TrialKit already has.
        /// </summary>
        public Task TryQueueTrialKitFromLocalAsync(Img img, Patient patient, bool alreadyInKit = false)
        {
            return QueueTrialKitPushAsync(img, patient, alreadyInKit);
        }
    }
}
