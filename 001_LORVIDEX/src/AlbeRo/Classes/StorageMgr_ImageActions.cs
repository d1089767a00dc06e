/*
 * Fills an image's device identity and modality from a device name, and replays parked trial and
 * image work. Device resolution runs in a fixed order: match the name against the cached devices,
 * reload the location's device list through the shared DeviceListLoadGate, then either stop, throw
 * so the caller can retry, or create the device through ApiService. Each path reads the current
 * App.aLocationId, and mUseCloud and mLocations gate the reload. The trial-heartbeat replays run
 * PendingTrialHeartbeatPersist on the UI thread, and the reconnect path first waits for the
 * connection to hold.
 */
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Resolves the incoming device name to an existing device for this tenant. When the name is
        /// not found, the location's device list is loaded first; if it is still not found the device
        /// is created through the API when allowed, otherwise the lookup is held or skipped. The
        /// matched device's identity and modality are copied onto <paramref name="img"/>.
        /// </summary>
        public async Task ProcessDeviceAndModalityFromName(Img img, string deviceName, string scanModality, string modalityTypeName, bool allowCloudCreate)
        {
            // One shared gate instance holds per-location load state and hold reporting across all
            // calls, so concurrent resolves for the same location see the same state.
            var deviceListGate = DeviceListLoadGate.Shared;
            // family can be null, and each later use checks it before reading Kind, Names or
            // Abbreviation.
            var family = ScanModalityRule.ForScan(scanModality, modalityTypeName);
            var device = MatchDeviceByName(deviceName);

            // A reload happens only when the first match fails and the gate reports that one is
            // needed for this location and name.
            if (device == null && DeviceListLoadGate.NeedsLoad(deviceListGate.IsLoadedFor(App.aLocationId), deviceName))
            {
                var loadLocationId = App.aLocationId;
                var loadGeneration = deviceListGate.Generation;
                var knownLocation = false;
                try
                {
                    var knownLocations = mLocations;
                    // mLocations is read once into a local. The location counts as known only when
                    // the cloud is enabled, the machine is online, the user is authenticated and
                    // the location id is among the non-null location ids.
                    knownLocation = mUseCloud && App.IsConnectedToInternet() && CheckIfAuthenticated()
                        && DeviceListLoadGate.IsKnownLocation(loadLocationId,
                            knownLocations?.Where(l => l != null).Select(l => l.Id).ToList());
                }
                catch (Exception)
                {
                    // A failure anywhere in the check passes false to the gate instead of aborting
                    // the resolve.
                    knownLocation = false;
                }

                // The loader refreshes this location's devices and reports success. The name is
                // matched again afterwards because the list may now contain it.
                await deviceListGate.LoadAsync(knownLocation, async () =>
                {
                    await SetLocationDevices();
                    return true;
                });
                device = MatchDeviceByName(deviceName);
            }

            if (device == null)
            {
                // The miss decision depends on whether creation is allowed and whether the list is
                // now loaded for this location. Returning leaves img unchanged, holding throws,
                // and any other action creates the device.
                var missAction = DeviceListLoadGate.DecideMiss(allowCloudCreate, deviceListGate.IsLoadedFor(App.aLocationId));
                if (missAction == DeviceMissAction.ReturnWithoutDevice)
                    return;

                if (missAction == DeviceMissAction.HoldForRetry)
                {
                    int missedLookups = 0;
                    // Telemetry is sent only when TryClaimHoldReport returns true. missedLookups
                    // is passed by ref and reported as holdsSinceLastReport, which throttles
                    // repeated hold logs.
                    if (deviceListGate.TryClaimHoldReport(ref missedLookups))
                        App.LogTelemetry("DeviceCreateHeld", null, new Dictionary<string, string>
                        {
                            { "requestedDevice", deviceName ?? string.Empty },
                            { "reason", "device-list-not-loaded-for-location" },
                            { "hasLocationId", (!string.IsNullOrWhiteSpace(App.aLocationId)).ToString() },
                            { "locationsLoaded", (mLocations != null && mLocations.Count > 0).ToString() }
                        }, new Dictionary<string, double>
                        {
                            { "holdsSinceLastReport", missedLookups }
                        });
                    // The throw stops the method before img is touched, so the caller can run the
                    // lookup again later.
                    throw new DeviceListNotReadyException(deviceName);
                }

                // Any other miss action: create the device via AddDevice.
                ModalityResolution resolvedAdd = null;
                DeviceTypeMatch registeredType = null;
                string createSource;
                try
                {
                    // A known registered-device scan family resolves its modality from the scan.
                    // Otherwise the device type is looked up by name, and its modality type name
                    // drives the resolution. With no type match, resolvedAdd stays null.
                    if (family != null && family.Kind == ScanModalityKind.KnownRegisteredDevice)
                    {
                        createSource = "scan";
                        var knownResolution = await ResolveLocationModalityAsync(
                            ScanModalityRule.ForNewDevice(family), Guid.Empty, null, "device", true);
                        resolvedAdd = knownResolution;
                    }
                    else
                    {
                        createSource = "device-type";
                        registeredType = await GetDeviceTypeMatchAsync(deviceName);
                        if (registeredType != null)
                        {
                            var registeredResolution = await ResolveLocationModalityAsync(
                                ScanModalityRule.ForDeviceType(registeredType.ModalityTypeName), Guid.Empty, null, "device", true);
                            resolvedAdd = registeredResolution;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception becomes a failed resolution. The create then takes the server
                    // path, and the telemetry source becomes "exception-server".
                    createSource = "exception";
                    resolvedAdd = ModalityResolution.Failed("exception:" + ex.GetType().Name, App.aLocationId);
                }
                // The resolved modality is used only if it exists and belongs to the current
                // location, compared case-insensitively. A modality resolved for another location
                // falls to the server path.
                bool serverModalityForCreate = resolvedAdd?.Modality != null
                    && string.Equals(resolvedAdd.LocationId, App.aLocationId, StringComparison.OrdinalIgnoreCase);

                if (serverModalityForCreate)
                {
                    await ApiService.Instance.AddNewDeviceAsync(
                        deviceName, resolvedAdd.LocationId,
                        resolvedAdd.Modality.Id,
                        registeredType?.DeviceTypeId,
                        null);
                }
                else
                {
                    // No modality resolved for this location, so the server resolves it; only a
                    // known scan family passes its modality name as a hint.
                    createSource += "-server";
                    // Names[0] is the hint. Every other case sends null and lets the server
                    // choose.
                    var modalityForCreate = family != null && family.Kind == ScanModalityKind.KnownRegisteredDevice
                        ? family.Names[0]
                        : null;
                    await ApiService.Instance.AddNewDeviceAsync(deviceName, null, Guid.Empty, null, modalityForCreate);
                }
                // A new match is tried after the create. It can still be null, which the check
                // below handles.
                device = MatchDeviceByName(deviceName);
                // The created device may carry the resolved modality id without a name. In that
                // case the locally known name is filled in.
                if (device != null && serverModalityForCreate && device.ModalityId == resolvedAdd.Modality.Id && string.IsNullOrWhiteSpace(device.ModalityName))
                    device.ModalityName = resolvedAdd.Modality.Name;

                App.LogTelemetry("DeviceCreatedWithModality", null, new Dictionary<string, string>
                {
                    { "device", deviceName ?? string.Empty },
                    { "deviceId", device?.Id.ToString() ?? string.Empty },
                    { "modality", serverModalityForCreate ? resolvedAdd.Modality.Name : string.Empty },
                    { "modalityId", serverModalityForCreate ? resolvedAdd.Modality.Id.ToString() : string.Empty },
                    { "deviceTypeId", registeredType?.DeviceTypeId?.ToString() ?? string.Empty },
                    { "source", createSource },
                    { "outcome", resolvedAdd?.Outcome ?? string.Empty },
                    { "scanModality", family?.Abbreviation ?? scanModality ?? string.Empty },
                    { "scanKind", family?.Kind.ToString() ?? "none" },
                    { "locationId", App.aLocationId ?? string.Empty }
                }, null);
                resolvedAdd = null;
                registeredType = null;
            }

            if (device == null)
            {
                // The log uses img.DeviceName, the image's existing value, because img has not
                // been updated yet.
                Utils.WriteErrorLogAsync("AutoSave", "Failed to match existing device", img.DeviceName + " was not found as a device for this tenant");
                return;
            }

            img.DeviceId = device.Id;
            img.DeviceTypeId = device.DeviceTypeId;
            // The image takes the matched device's stored name, which may differ in form from the
            // requested deviceName.
            img.DeviceName = device.Name;
            // The family is passed along so the image modality can follow the scan when one was
            // given.
            await ApplyImageModalityAsync(img, device, family);
        }

        /// <summary>Replays a trial heartbeat persist that was parked while offline, on the UI thread.</summary>
        private static async Task ReplayPendingTrialHeartbeatAsync(StorageMgr existing)
        {
            try
            {
                // Failures from marshalling or from the replay itself are logged and not rethrown.
                await RunOnUiThreadAsync(() => PendingTrialHeartbeatPersist.ReplayAsync(existing));
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Pending trial heartbeat replay failed", ex, null, null);
            }
        }

        /// <summary>
        /// Flags an image whose retried reconciliation matched a different patient than the one it was
        /// stored for, so the user chooses the patient, and parks its unsaved state back to its file.
        /// Returns whether the park succeeded.
        /// </summary>
        private async Task<bool> TryParkUnsavedImgForLaterRetryAsync(Img img, Guid storedPatientId, Guid reconciledPatientId)
        {
            // The review flags and IsDirty are set before serializing, so the parked copy carries
            // the pending patient choice.
            img.PatientMatchNeedsReview = true;
            img.PatientMatchReviewReason = "This image was kept on this computer for one patient, but its study was later matched to a different patient. Choose the patient, then save.";
            // The evidence string records both patient ids for later inspection.
            img.PatientMatchReviewEvidence = string.Format("outcome=retry-reconciliation-differs storedPatientId={0} reconciledPatientId={1}", storedPatientId, reconciledPatientId);
            img.IsDirty = true;
            try
            {
                // The method passes localQueueMutationLeaseHeld: false, meaning the caller holds
                // no local queue mutation lease.
                return await SerializeUnsavedImgAsync(img, localQueueMutationLeaseHeld: false);
            }
            catch (Exception ex)
            {
                try
                {
                    // The logging call is guarded too, so a failed park always returns false and
                    // never throws.
                    App.LogTelemetry("UnsavedPatientRetry park failed", ex, null, null);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// After connectivity returns, waits briefly and, if still connected, replays the pending
        /// trial work on the UI thread.
        /// </summary>
        private async void ReplayPendingTrialOnReconnect()
        {
            // This method is async void, so its exceptions cannot reach a caller. This early
            // return needs no guard, and everything after it is caught below.
            if (!App.IsConnectedToInternet())
                return;
            try
            {
                // Waiting twelve seconds and checking again skips the replay when the connection
                // drops right after returning.
                await Task.Delay(TimeSpan.FromSeconds(12.0));
                if (!App.IsConnectedToInternet())
                    return;
                await RunOnUiThreadAsync(async () =>
                {
                    // The replay gets this instance, unlike the static variant, which takes an
                    // existing StorageMgr.
                    await PendingTrialHeartbeatPersist.ReplayAsync(this);
                });
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Pending trial reconnect replay failed", ex, null, null);
            }
        }
    }
}
