using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Devices by name and the modality an image gets: the scan's modality family (Core's ScanModalityRule) looked up in the
    /// location's modalities, created once when missing (with a back-off between failed creates), else the device's own.
    /// </summary>
    public partial class StorageMgr
    {
        /// <summary>What ChooseModality found: the modality to use, the device's own, or the name to create.</summary>
        private sealed class ModalityChoice
        {
            public string Reason;
            public bool UseDevice;
            public string CreateName;
        }

        // the registered device types (Device/types), read once and kept
        private List<DeviceTypeEntry> mDeviceTypes;

        /// <summary>The location's device with this name (trimmed, case-insensitive), or null.</summary>
        private Device MatchDeviceByName(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return null;
            }
            string name = deviceName.Trim();
            return (mDevices ?? new System.Collections.ObjectModel.ObservableCollection<Device>()).ToList()
                .FirstOrDefault(d => d != null && string.Equals(d.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Reads the location's modalities (when not held yet) and devices.</summary>
        private async Task SetLocationDevices()
        {
            if (mModalities == null)
            {
                await LoadModalitiesAsync(App.aLocationId);
            }
            await LoadDevicesAsync(App.aLocationId, true);
        }

        private Task<ModalityResolution> ResolveLocationModalityAsync(ScanModalityFamily family, Guid deviceModalityId, string deviceModalityName, string purpose, bool ignoreWait)
        {
            return EnsureModalityForScanTypeAsync(family, deviceModalityId, deviceModalityName, purpose, ignoreWait);
        }

        private Task<DeviceTypeMatch> GetDeviceTypeMatchAsync(string deviceName)
        {
            return ResolveDeviceTypeIdAsync(deviceName);
        }

        /// <summary>The image's modality: its family's modality at the location when there is one, else the device's.</summary>
        private async Task ApplyImageModalityAsync(Img img, Device device, ScanModalityFamily family)
        {
            ModalityResolution resolution = family == null
                ? null
                : await EnsureModalityForScanTypeAsync(family, device.ModalityId, device.ModalityName, "image");
            if (resolution?.Modality != null)
            {
                img.ModalityId = resolution.Modality.Id;
                img.ModalityName = resolution.Modality.Name;
                return;
            }
            img.ModalityId = device.ModalityId;
            img.ModalityName = device.ModalityName ?? ModalitiesFor(App.aLocationId)?.FirstOrDefault(m => m != null && m.Id == device.ModalityId)?.Name;
        }

        /// <summary>
        /// The family's modality among <paramref name="modalities"/>: the device's own when it is of the family, else the first
        /// named like the family. None found: the device's own modality for a family the registry does not know, else the
        /// family's name to create.
        /// </summary>
        private static ModalityChoice ChooseModality(ScanModalityFamily family, List<Modality> modalities, Guid deviceModalityId, string deviceModalityName, out Modality hit)
        {
            hit = null;
            Modality deviceModality = deviceModalityId == Guid.Empty ? null : modalities.FirstOrDefault(m => m.Id == deviceModalityId);
            if (deviceModality != null && family.IsNamed(deviceModality.Name ?? deviceModalityName))
            {
                hit = deviceModality;
                return new ModalityChoice { Reason = "device-modality" };
            }
            foreach (string name in family.Names)
            {
                hit = modalities.FirstOrDefault(m => string.Equals(m.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    return new ModalityChoice { Reason = "family-name" };
                }
            }
            if (family.Kind != ScanModalityKind.KnownRegisteredDevice && deviceModalityId != Guid.Empty)
            {
                return new ModalityChoice { Reason = "device-fallback", UseDevice = true };
            }
            return new ModalityChoice { Reason = "missing", CreateName = family.CreateName };
        }

        private static string ModalityRetryKey(int generation, string locationId, string modalityName)
        {
            return generation + "|" + (locationId ?? string.Empty) + "|" + (modalityName ?? string.Empty).Trim();
        }

        private bool IsModalityCreateWaiting(string retryKey)
        {
            lock (mModalityCreateRetryLock)
            {
                return mModalityCreateRetries.TryGetValue(retryKey, out ModalityCreateRetry retry) && DateTime.UtcNow < retry.RetryAfterUtc;
            }
        }

        /// <summary>After a failed create: the next try waits, twice as long each time up to the most.</summary>
        private void DelayModalityCreate(string retryKey)
        {
            lock (mModalityCreateRetryLock)
            {
                mModalityCreateRetries.TryGetValue(retryKey, out ModalityCreateRetry retry);
                TimeSpan delay = retry == null ? ModalityCreateFirstRetryDelay
                    : TimeSpan.FromTicks(Math.Min(retry.Delay.Ticks * 2, ModalityCreateMaxRetryDelay.Ticks));
                mModalityCreateRetries[retryKey] = new ModalityCreateRetry { Delay = delay, RetryAfterUtc = DateTime.UtcNow + delay };
            }
        }

        private void ClearModalityCreateDelay(string retryKey)
        {
            lock (mModalityCreateRetryLock)
            {
                mModalityCreateRetries.Remove(retryKey);
            }
        }

        /// <summary>The call's answer, or a failed one ("deadline") when it takes longer than the modality request deadline.</summary>
        private static async Task<ApiGetResult<T>> WithModalityDeadline<T>(Task<ApiGetResult<T>> call) where T : class
        {
            Task finished = await Task.WhenAny(call, Task.Delay(ModalityRequestDeadline)).ConfigureAwait(false);
            if (finished != call)
            {
                _ = call.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return new ApiGetResult<T>(null, 0, "deadline");
            }
            return await call.ConfigureAwait(false);
        }
    }
}
