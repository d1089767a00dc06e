using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What capture intake asks of StorageMgr: the pass-through export, whether an unassigned image goes to the web, the upload state for diagnostics.</summary>
    public partial class StorageMgr
    {
        /// <summary>
        /// Pass-through export (App.aExportPassThrough): a copy of the incoming file, as it came, in the export folder,
        /// under the name of the device folder it arrived in.
        /// </summary>
        public async Task ExportPassThrough(StorageFile incomingFile, StorageFolder sourceFolder)
        {
            StorageFolder exportFolder = await ConfigService.GetExportFolder();
            if (exportFolder == null || incomingFile == null)
            {
                return;
            }

            string subfolder = sourceFolder == null ? null : new string(sourceFolder.Name.Split(Path.GetInvalidFileNameChars()).SelectMany(s => s).ToArray());
            StorageFolder target = string.IsNullOrWhiteSpace(subfolder)
                ? exportFolder
                : await exportFolder.CreateFolderAsync(subfolder, CreationCollisionOption.OpenIfExists);
            await incomingFile.CopyAsync(target, incomingFile.Name, NameCollisionOption.GenerateUniqueName);
        }

        /// <summary>True when an image without a patient would be pushed to the web as unassigned (its device's or the site's setting).</summary>
        public bool WouldReachWebUnassigned(Img img)
        {
            return img != null && IsUnassignedWebPushEnabledFor(img);
        }

        /// <summary>The background uploads under way, for the capture pipeline's diagnostics.</summary>
        public Task<string> GetBackgroundUploadDiagnosticSummaryAsync()
        {
            return GetBackgroundUploadSummaryAsync();
        }
    }
}
