using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Dicom
{
    /// <summary>Rules for following a storage-confirmation device that calls from a new address.</summary>
    public static class DeviceAddressFollow
    {
        /// <summary>How long an observed calling address counts as the device's latest.</summary>
        public static readonly TimeSpan LatestAddressMaxAge = TimeSpan.FromMinutes(30);

        /// <summary>A failed check of one address is not repeated before this.</summary>
        public static readonly TimeSpan FailedCheckCooldown = TimeSpan.FromMinutes(15);

        /// <summary>A device moved once is not moved again before this.</summary>
        public static readonly TimeSpan MoveCooldown = TimeSpan.FromHours(1);

        /// <summary>Worth checking: the device is registered for callbacks and calls from another host than the registered one.</summary>
        public static bool ShouldCheckNewAddress(bool registered, string registeredHost, string newHost)
        {
            string address = StorageConfirmationRequestBook.NormalizeHost(newHost);
            return registered && address != null && !StorageConfirmationRequestBook.SameHost(registeredHost, address);
        }
    }

    /// <summary>The address each AE Title was last seen calling from. Thread-safe.</summary>
    public sealed class DeviceLatestAddressBook
    {
        private readonly object mLock = new object();
        private readonly Dictionary<string, KeyValuePair<string, DateTimeOffset>> mLatest =
            new Dictionary<string, KeyValuePair<string, DateTimeOffset>>(StringComparer.OrdinalIgnoreCase);

        public void Observe(string aeTitle, string remoteHost, DateTimeOffset now)
        {
            string ae = Identity.AeTitle.Normalize(aeTitle);
            string host = StorageConfirmationRequestBook.NormalizeHost(remoteHost);
            if (ae == null || host == null) return;
            lock (mLock) mLatest[ae] = new KeyValuePair<string, DateTimeOffset>(host, now);
        }

        /// <summary>The latest address seen within <paramref name="maxAge"/>, or null.</summary>
        public string Latest(string aeTitle, DateTimeOffset now, TimeSpan maxAge)
        {
            string ae = Identity.AeTitle.Normalize(aeTitle);
            if (ae == null) return null;
            lock (mLock)
            {
                return mLatest.TryGetValue(ae, out var seen) && now - seen.Value <= maxAge ? seen.Key : null;
            }
        }
    }

    /// <summary>
    /// The address checks and moves per AE Title: one check at a time, no re-check of an address that just failed,
    /// no second move within the move cooldown. Thread-safe.
    /// </summary>
    public sealed class DeviceAddressCheckBook
    {
        private readonly object mLock = new object();
        private readonly HashSet<string> mRunning = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset> mFailed = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset> mMoved = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string aeTitle) => Identity.AeTitle.Normalize(aeTitle) ?? string.Empty;

        private static string FailedKey(string aeTitle, string address) => Key(aeTitle) + "|" + (StorageConfirmationRequestBook.NormalizeHost(address) ?? string.Empty);

        public bool TryBegin(string aeTitle, string address, DateTimeOffset now)
        {
            lock (mLock)
            {
                if (mFailed.TryGetValue(FailedKey(aeTitle, address), out var failedAt) && now - failedAt < DeviceAddressFollow.FailedCheckCooldown)
                    return false;
                return mRunning.Add(Key(aeTitle));
            }
        }

        public void Finish(string aeTitle, string address, bool verified, DateTimeOffset now)
        {
            lock (mLock)
            {
                mRunning.Remove(Key(aeTitle));
                if (verified) mFailed.Remove(FailedKey(aeTitle, address));
                else mFailed[FailedKey(aeTitle, address)] = now;
            }
        }

        public bool MovedRecently(string aeTitle, DateTimeOffset now)
        {
            lock (mLock) return mMoved.TryGetValue(Key(aeTitle), out var movedAt) && now - movedAt < DeviceAddressFollow.MoveCooldown;
        }

        public void RecordMove(string aeTitle, DateTimeOffset now)
        {
            lock (mLock) mMoved[Key(aeTitle)] = now;
        }
    }
}
