using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Whether the device list of the signed-in location is loaded, and the rules for a device name that matches none:
    /// load the list first (one load at a time), then create the device, hold the lookup or go on without a device.
    /// A list is published only by the load that read it for the current generation, so a late answer for an earlier
    /// sign-in is dropped.
    /// </summary>
    public sealed class DeviceListLoadGate
    {
        private static readonly TimeSpan HoldReportInterval = TimeSpan.FromMinutes(10);

        private readonly object _lock = new object();
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
        private string _loadedLocationId;
        private int _generation;
        private int _holdsSinceReport;
        private DateTimeOffset _lastHoldReportUtc = DateTimeOffset.MinValue;

        /// <summary>The one gate of the app's device list.</summary>
        public static DeviceListLoadGate Shared { get; } = new DeviceListLoadGate();

        /// <summary>The list's generation; a load remembers it when it starts and publishes only under the same one.</summary>
        public int Generation
        {
            get { lock (_lock) { return _generation; } }
        }

        /// <summary>True when the list published last is the list of <paramref name="locationId"/>.</summary>
        public bool IsLoadedFor(string locationId)
        {
            lock (_lock)
            {
                return !string.IsNullOrWhiteSpace(locationId)
                    && string.Equals(_loadedLocationId, locationId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Publishes a list read for <paramref name="locationId"/> by a load that started at <paramref name="observedGeneration"/>:
        /// <paramref name="onPublish"/> runs under the gate's lock. Refused when the generation moved on, and (unless
        /// <paramref name="force"/>) when the location's list is already published.
        /// </summary>
        public DeviceListPublishResult TryPublish(int observedGeneration, string locationId, bool force, Action onPublish)
        {
            lock (_lock)
            {
                if (observedGeneration != _generation)
                {
                    return DeviceListPublishResult.SignInChanged;
                }
                if (!force && !string.IsNullOrWhiteSpace(locationId)
                    && string.Equals(_loadedLocationId, locationId, StringComparison.OrdinalIgnoreCase))
                {
                    return DeviceListPublishResult.AlreadyLoaded;
                }
                onPublish?.Invoke();
                _loadedLocationId = locationId;
                return DeviceListPublishResult.Published;
            }
        }

        /// <summary>Runs <paramref name="load"/> when the location is known, one load at a time.</summary>
        public async Task LoadAsync(bool knownLocation, Func<Task<bool>> load)
        {
            if (!knownLocation || load == null)
            {
                return;
            }
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await load().ConfigureAwait(false);
            }
            finally
            {
                _loadLock.Release();
            }
        }

        /// <summary>
        /// Counts one held lookup; true at most every ten minutes, with <paramref name="missedLookups"/> the holds since
        /// the last report, so a device that never loads is reported without flooding.
        /// </summary>
        public bool TryClaimHoldReport(ref int missedLookups)
        {
            lock (_lock)
            {
                _holdsSinceReport++;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (now - _lastHoldReportUtc < HoldReportInterval)
                {
                    return false;
                }
                missedLookups = _holdsSinceReport;
                _holdsSinceReport = 0;
                _lastHoldReportUtc = now;
                return true;
            }
        }

        /// <summary>A name matched no device and the location's list is not loaded yet: load it before deciding.</summary>
        public static bool NeedsLoad(bool loadedForLocation, string deviceName)
        {
            return !loadedForLocation && !string.IsNullOrWhiteSpace(deviceName);
        }

        /// <summary>True when <paramref name="locationId"/> is one of the tenant's locations.</summary>
        public static bool IsKnownLocation(string locationId, IList<Guid> knownLocationIds)
        {
            return Guid.TryParse(locationId, out Guid id) && id != Guid.Empty
                && knownLocationIds != null && knownLocationIds.Contains(id);
        }

        /// <summary>
        /// What to do when no device matches: without permission to create, go on without a device; with it, create
        /// only once the location's list is loaded (else the device may exist and a twin would be made), else hold.
        /// </summary>
        public static DeviceMissAction DecideMiss(bool allowCloudCreate, bool loadedForLocation)
        {
            if (!allowCloudCreate)
            {
                return DeviceMissAction.ReturnWithoutDevice;
            }
            return loadedForLocation ? DeviceMissAction.CreateDevice : DeviceMissAction.HoldForRetry;
        }
    }
}
