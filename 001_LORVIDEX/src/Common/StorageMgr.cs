using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Auth0.OidcClient;
using LORVIDEX.Core.Classes;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using AlbeRo.Services;
using IdentityModel.OidcClient;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        public static async Task<bool> LogoutIfUnauthenticatedAsync()
        {
            return await LogoutIfUnauthenticated(true);
        }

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

        public async Task<Patient> MatchExistingPatient(string lastname, string firstname, string emrid, long dob)
        {
            var matchingPatients = SnapshotPatientRoster()
                .Where(p => p.Lastname.ToUpper() == lastname.ToUpper() && p.Firstname.ToUpper() == firstname.ToUpper())
                .ToList();

            Patient existingPatient = null;
            var matchingPatients2 = matchingPatients.Where(p => p.EMRId == emrid || (dob >= DateTimeUtils.ResolveMillisToDay(p.DOB) && dob <= (DateTimeUtils.ResolveMillisToDay(p.DOB) + 86400000L))).ToList();
            if (matchingPatients2.Count > 1)
            {
                foreach (var patient in matchingPatients2)
                {
                    if (patient.EMRId == emrid && patient.DOB == dob)
                    {
                        existingPatient = patient;
                        break;
                    }
                    else if (patient.DOB == dob || patient.EMRId == emrid)
                    {
                        existingPatient = patient;
                    }
                }
            }
            else
            {
                existingPatient = matchingPatients2.SingleOrDefault();
            }

            if (existingPatient != null)
            {
                return existingPatient;
            }

            return await MatchExistingDbPatient(lastname, firstname, emrid, dob);
        }

        public async Task ApplyDevice(string importFolderPath, string scanModality, string modalityTypeName, Img img)
        {
            var matchingDevices = mDevices.Where(x => x.ImportFolderPath == importFolderPath).ToList();
            var matchingDevice = matchingDevices.FirstOrDefault(x => img.DeviceId != Guid.Empty && x.Id == img.DeviceId) ??
                                 matchingDevices.FirstOrDefault();

            if (matchingDevice != null)
            {
                img.DeviceId = matchingDevice.Id;
                img.DeviceName = matchingDevice.Name;
                await ApplyImageModalityAsync(img, matchingDevice, ScanModalityRule.ForScan(scanModality, modalityTypeName));
            }
        }
    }
}
