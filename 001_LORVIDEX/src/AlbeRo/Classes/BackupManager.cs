using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The work that carries the OCT layer data (the sidecar files, the app's auxiliary data) from the system drive
    /// into the chosen local data folder, through <see cref="ConfigService.MoveExistingSidecarsToLocalDataFolderAsync"/>
    /// (which runs one move at a time).
    /// </summary>
    public sealed class BackupManager
    {
        private static readonly Lazy<BackupManager> sInstance = new Lazy<BackupManager>(() => new BackupManager());

        private long mPlanned;

        private BackupManager()
        {
        }

        public static BackupManager Instance { get { return sInstance.Value; } }

        /// <summary>Sidecar files the last start found on the system drive still to carry over.</summary>
        public long PlannedAuxiliaryDataUploads { get { return Interlocked.Read(ref mPlanned); } }

        /// <summary>The workers run while someone is signed in.</summary>
        public bool IsRunning { get { return StorageMgr.CheckIfAuthenticated(); } }

        /// <summary>Starts carrying what is left on the system drive into the local data folder, when one is set.</summary>
        public void StartAllWorkers()
        {
            _ = MoveLeftoversAsync();
        }

        private async Task MoveLeftoversAsync()
        {
            try
            {
                StorageFolder root = ConfigService.HasLocalDataFolderGrant() ? await ConfigService.GetLocalDataRootFolderAsync() : null;
                if (root == null)
                {
                    Interlocked.Exchange(ref mPlanned, 0);
                    return;
                }
                Interlocked.Exchange(ref mPlanned, await ConfigService.CountSidecarsOnSystemDriveAsync());
                await ConfigService.MoveExistingSidecarsToLocalDataFolderAsync(root);
                Interlocked.Exchange(ref mPlanned, await ConfigService.CountSidecarsOnSystemDriveAsync());
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Local data folder move failed", ex);
            }
        }
    }

    /// <summary>What still waits to go into the local data folder.</summary>
    public sealed class UploadQueueDatabase
    {
        private static readonly UploadQueueDatabase sService = new UploadQueueDatabase();

        private UploadQueueDatabase()
        {
        }

        public static Task<UploadQueueDatabase> GetService()
        {
            return Task.FromResult(sService);
        }

        /// <summary>Sidecar files still on the system drive while a local data folder is set (none without one).</summary>
        public async Task<long> GetPendingAuxiliaryDataCountAsync()
        {
            return ConfigService.HasLocalDataFolderGrant() ? await ConfigService.CountSidecarsOnSystemDriveAsync() : 0;
        }
    }
}
