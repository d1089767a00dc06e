using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using Windows.Storage;

namespace AlbeRo
{
    /// <summary>The app state the patient work (StorageMgr's local queue and its lanes) shares.</summary>
    public sealed partial class App
    {
        /// <summary>One local queue recovery sweep at a time (durability checks and serialized writes).</summary>
        public static readonly SemaphoreSlim aLocalQueueRecoveryLock = new SemaphoreSlim(1, 1);

        /// <summary>Queue records a patient merge could not read: kept for the merge reminder until the user decides.</summary>
        internal static readonly ConcurrentBag<object> aMergeCount = new ConcurrentBag<object>();

        /// <summary>This is the Windows app: serialized images are never in Android scoped storage.</summary>
        public const bool aHasAndroidScopedSerializedImgStorage = false;
        public const bool aSerializedAndroidFolderPriority = false;
        public static readonly string aExternalMediaStoreSerializedDir = null;

        /// <summary>The image whose interrupted save (its .SER.tmp) the user asked to recover; empty when none.</summary>
        public static Guid aRecoverQueuedImageId = Guid.Empty;

        /// <summary>
        /// The renderer that re-renders a queued record from its original pixels, when one is installed; none is in this
        /// build, so a record is never rewritten that way.
        /// </summary>
        internal static Func<SerializedImgRecord, Task<byte[]>> aAtomStudyFidelity;

        /// <summary>The account's subscription status (StripeSubscriptionStatus); null when the cloud has not said.</summary>
        public static string aSubscriptionStatus;

        /// <summary>When the file was last written (its modified date).</summary>
        public static async Task<DateTimeOffset> AndroidModifiedDateTimeOf(StorageFile file)
        {
            return (await file.GetBasicPropertiesAsync()).DateModified;
        }

        /// <summary>Ends a queue lane: its key is given back once the UI has taken what the lane posted.</summary>
        public static async Task RespectfulLaneTeardownAsync(string laneKey)
        {
            await Task.Yield();
            StorageMgr.ReleaseLane(laneKey);
        }
    }
}
