using System;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>The data store operations CallDataStoreAsync runs, one per StorageMgr method of the same name.</summary>
        public enum DataStoreMethod
        {
            LoadTodaysPatientsAsync,
            LoadRecentActivityAsync,
            LoadPatientsFromQueryAsync,
            LoadPatientFromQueryAsync,
            LoadPatientsByDeviceAsync,
            SuperSearchPatientsAsync,
            InsertPatientAsync,
            InsertPatientAutoAsync,
            UpsertPatientAsync,
            AddNewPatientEmrIdAsync,
            DeletePatientAsync,
            LoadAllPatientsAsync,
            LoadImgsAsync,
            UpsertImgAsync,
            UpdateImgAsync,
            DeleteImgAsync,
            LoadLocationsAsync,
            LoadDevicesAsync,
            LoadModalitiesAsync,
            LoadImagesPerDeviceAsync
        }
    }

    /// <summary>
    /// The arguments of StorageMgr.CallDataStoreAsync; each DataStoreMethod reads the ones it needs.
    /// </summary>
    public class DataStoreMethodArgs
    {
        public Patient Patient { get; set; }
        public Patient InputPatient { get; set; }
        public Img Img { get; set; }
        public Guid PatientId { get; set; }
        public Guid DeviceId { get; set; }
        public string LocationId { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string EmrId { get; set; }
        /// <summary>LoadDevicesAsync: leave the devices' import and export folders unresolved.</summary>
        public bool SkipDeviceFolderResolution { get; set; }
    }
}
