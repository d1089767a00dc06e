using System;
using System.Threading.Tasks;


using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.AccessCache;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
	public partial class StorageMgr
	{
		public async Task<StorageFile?> ExportImageAsync(Img img, Patient patient)
		{
			// get the device export folder
			var destinationFolder = await GetDeviceExportFolder(img.DeviceId);
			if (destinationFolder == null) return null;

			// get the source file - the one in local storage HD directory
			var sourcePath = await GetLocalHDImgPathAsync(img);
			var sourceFile = await StorageFile.GetFileFromPathAsync(sourcePath);

			var newFileName = BuildExportFileName(img, patient);

			string strExceptionMsg = string.Empty;
			StorageFile newStorageFile = null;

			// copy the file to the device's export folder, generating a unique name if a file of the same name exists
			try
			{
				newStorageFile = await sourceFile.CopyAsync(destinationFolder, newFileName, NameCollisionOption.GenerateUniqueName);
			}
			catch (Exception ex)
			{
				strExceptionMsg = ex.Message;
			}

			if (strExceptionMsg != string.Empty)
			{
				await Utils.ShowOKDialogAsync(strExceptionMsg, "Export Error");
				return null;
			}

			if (newStorageFile != null)
			{
				await TryQueueTrialKitPushAsync(img, patient, destinationFolder, newStorageFile.Name);
			}

			return newStorageFile;
		}
	}
}
