using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Upload;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What capture intake asks of StorageMgr: the inbox names of a new image's files, the pass-through export, whether an unassigned image goes to the web, the upload state for diagnostics.</summary>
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

        /// <summary>
        /// Names a new image's files in the image inbox on its record, before capture makes them: HD_{id}.{TYPE} (HdImgUrl),
        /// THUMBNAIL_{id}.PNG (ThumbnailUrl), {id}.PNG (ImgUrl, the display PNG of a PDF, TIF or DICOM), the names the
        /// upload (GetUploadOperationAsync) reads from the record.
        /// </summary>
        public static void NameInboxFiles(Img img)
        {
            img.HdImgUrl = ImgUploadPlan.BuildHdFileName(img.Id, img.FileType);
            img.ThumbnailUrl = ImgUploadPlan.BuildThumbnailFileName(img.Id);
            img.ImgUrl = ImgUploadPlan.BuildConvertedFileName(img.Id);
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
