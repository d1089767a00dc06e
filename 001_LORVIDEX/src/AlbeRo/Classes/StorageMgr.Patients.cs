using System;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>One patient by id from the cloud, kept in the roster the lists and the lookups read; one location by id.</summary>
    public partial class StorageMgr
    {
        /// <summary>The patient's full record from the cloud (GET Patient?id=); null when the cloud has none.</summary>
        public async Task<Patient> LoadPatientById(Guid patientId)
        {
            if (patientId == Guid.Empty)
            {
                return null;
            }
            return (await ApiService.Instance.GetPatientAsync(patientId).ConfigureAwait(false))?.FirstOrDefault(p => p != null && p.Id == patientId);
        }

        /// <summary>The patient's full record from the cloud, not from the roster.</summary>
        public Task<Patient> GetPatientFromApiAsync(Guid patientId)
        {
            return LoadPatientById(patientId);
        }

        /// <summary>Keeps the record in the roster (replacing an older copy of the same patient), on the UI thread the lists bind on.</summary>
        public Task CachePatientAsync(Patient patient)
        {
            if (patient == null || patient.Id == Guid.Empty)
            {
                return Task.CompletedTask;
            }
            return RunOnUiThreadAsync(() =>
            {
                if (mPatients == null)
                {
                    return Task.CompletedTask;
                }
                Patient older = mPatients.FirstOrDefault(p => p != null && p.Id == patient.Id);
                if (older == null)
                {
                    mPatients.Add(patient);
                }
                else
                {
                    mPatients[mPatients.IndexOf(older)] = patient;
                }
                return Task.CompletedTask;
            });
        }

        /// <summary>The tenant's location with this id, from the locations loaded at sign-in (loaded now when there are none); null when unknown.</summary>
        public async Task<Location> GetLocationAsync(string locationId)
        {
            if (!Guid.TryParse(locationId, out Guid id) || id == Guid.Empty)
            {
                return null;
            }
            var locations = mLocations;
            if (locations == null || locations.Count == 0)
            {
                locations = await ApiService.Instance.LoadLocationsAsync().ConfigureAwait(false);
                mLocations = locations;
            }
            return locations?.FirstOrDefault(l => l != null && l.Id == id);
        }
    }
}
