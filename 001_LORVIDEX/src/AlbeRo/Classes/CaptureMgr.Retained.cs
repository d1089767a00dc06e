using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What other parts ask of the working pass: a pass after the disk had room again, and a retained DICOM taken in.</summary>
    public static partial class CaptureMgr
    {
        /// <summary>The disk has room again (DiskSpaceGuard): run a working pass for the files the full disk held back.</summary>
        public static Task RequestWorkingPassAfterDiskFullAsync()
        {
            StartWorkingFolderPass();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes a DICOM kept in the retained store (a C-GET/C-MOVE answer) into DradeZa: a copy goes to the working
        /// folder, its origin is noted (<paramref name="acceptanceLabel"/>: the reason and the source AE), and a pass
        /// saves it. The retained file stays. False when no one is signed in, there is no working folder, or the copy failed.
        /// </summary>
        public static async Task<bool> AcceptRetainedDicomIntoDradeZaAsync(StorageFile retainedFile, string acceptanceLabel)
        {
            StorageFolder workingFolder = App.aWorkingFolder;
            if (retainedFile == null || workingFolder == null || !StorageMgr.CheckIfAuthenticated())
            {
                return false;
            }

            try
            {
                StorageFile workingFile = await retainedFile.CopyAsync(workingFolder, retainedFile.Name, NameCollisionOption.GenerateUniqueName);
                TrackWorkingFileOrigin(workingFile, workingFile.Name, Path.GetDirectoryName(retainedFile.Path), retainedFile.Name);
                await NoteWorkingArrivalAsync(workingFile);
                return true;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("CaptureMgr",
                    "stage=retained-dicom-accept-failed label=" + (acceptanceLabel ?? "(none)") + " file=" + retainedFile.Name, ex);
                return false;
            }
        }
    }
}
