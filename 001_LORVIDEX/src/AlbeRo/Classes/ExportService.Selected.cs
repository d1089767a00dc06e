using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        /// <summary>
        /// The gallery's export: writes the given images of one patient, as their original files named by
        /// BuildNativeExportFileName, into a sub-folder for the patient inside a folder the user picks.
        /// Answers how many files were written (0 when the user cancels the picker).
        /// </summary>
        public async Task<int> ExportImgsAsync(Patient patient, IList<Img> imgs)
        {
            if (patient == null || imgs == null || imgs.Count == 0)
                return 0;

            await AuthenticationService.EnsureFreshSessionAsync("ExportService.ExportImgsAsync");

            StorageFolder folder = await PickExportFolder();
            if (folder == null)
                return 0;

            StorageFolder patientFolder = await folder.CreateFolderAsync(MakeFolderNameForPatient(patient), CreationCollisionOption.OpenIfExists);
            var usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int written = 0;
            for (int i = 0; i < imgs.Count; i++)
            {
                updateStatusAction($"Exporting image {i + 1}/{imgs.Count}");
                string fileName = BuildNativeExportFileName(imgs[i], patient, usedFileNames);
                await DownloadImgToFolder(patientFolder, imgs[i].HdImgUrl, fileName);
                written++;
            }

            updateStatusAction(string.Empty);
            return written;
        }
    }
}
