/*
 * Adds session-expiry handling, cloud patient lookup and device assignment to the shared
 * StorageMgr class. The logout check looks at expiry first, may try a silent refresh, and only
 * then forces session-timeout handling. The patient lookup records each failure and also triggers
 * timeout handling when the error signals an expired session. Device assignment picks a device set
 * up for the import folder, copies it onto the image, then applies that device's modality rule for
 * the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Auth0.OidcClient;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using AlbeRo.Services;
using IdentityModel.OidcClient;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Convenience wrapper that always allows a silent refresh attempt.
        /// </summary>
        public static async Task<bool> LogoutIfUnauthenticatedAsync()
        {
            return await LogoutIfUnauthenticated(true);
        }

        /// <summary>
        /// Returns true only when the session was ended; false means work may continue, either
        /// because auth has not expired or because a refresh succeeded.
        /// </summary>
        public static async Task<bool> LogoutIfUnauthenticated(bool allowSilentRefresh = true)
        {
            if (!HasAuthenticationExpired())
            {
                return false;
            }

            if (allowSilentRefresh)
            {
                var refreshResult = await AuthenticationService.TryRefreshSessionAsync("StorageMgr.LogoutIfUnauthenticated");
                if (refreshResult)
                {
                    return false;
                }
            }

            await HandleSessionTimeoutAsync(
                "StorageMgr.LogoutIfUnauthenticated",
                "Detected missing or expired auth state before continuing work.");
            return true;
        }

        public async Task<Patient> MatchExistingPatient(string lastName, string firstName, string emrid, long dob, CancellationToken cancellation = new CancellationToken())
        {
            // Outside cloud mode no lookup is attempted and the result is null.
            if (mUseCloud)
            {
                var body = new Dictionary<string, string>
                {
                    ["action"] = "name",
                    ["tenantid"] = App.aAuth0User.Profile["tenantid"].ToString(),
                    ["username"] = App.aAuth0User.Profile["name"].ToString(),
                    ["locationid"] = "",
                    ["lastname"] = lastName,
                    ["firstname"] = firstName,
                };

                try
                {
                    return await ApiService.Instance.MatchExistingPatient(lastName, firstName, emrid, dob, cancellation);
                }
                catch (Exception e)
                {
                    // The failure is recorded before the expiry check, so every failed lookup is
                    // noted, including those that also end the session; the exception is then
                    // swallowed and null returned.
                    NoteUnsavedPatientRetryError(UnsavedPatientRetryErrorStep.Lookup, e);

                    if (IsExpiredSessionException(e))
                    {
                        await HandleSessionTimeoutAsync(
                            "StorageMgr.MatchExistingPatient",
                            "Expired session detected while looking up a patient: " + e.Message);
                    }

                    return null;
                }
            }

            return null;
        }

        public async Task ApplyDevice(string importFolderPath, string scanModality, string modalityTypeName, Img img)
        {
            var matchingDevices = mDevices.Where(x => x.ImportFolderPath == importFolderPath).ToList();
            // Keeps the image's current device if it is one of the folder's devices, otherwise
            // takes the first; an image with an empty DeviceId always gets the first match.
            var matchingDevice = matchingDevices.FirstOrDefault(x => img.DeviceId != Guid.Empty && x.Id == img.DeviceId) ??
                                 matchingDevices.FirstOrDefault();

            // With no device for the folder the image is left unchanged and no modality is
            // applied.
            if (matchingDevice != null)
            {
                img.DeviceId = matchingDevice.Id;
                img.DeviceName = matchingDevice.Name;
                await ApplyImageModalityAsync(img, matchingDevice, ScanModalityRule.ForScan(scanModality, modalityTypeName));
            }
        }
    }
}
