using System;
using System.IO;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using CSJ2K;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Net.NetworkInformation;

namespace AlbeRo.Classes
{
    public partial class DicomReceiver
    {

        private partial class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider, IDicomNServiceProvider, IDicomCFindProvider, IDicomCGetProvider, IDicomCMoveProvider
        {
            public async Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
            {
                var inPath = "";
                string fileName;
                int pathlim;
                Windows.Storage.StorageFolder storageFolder = AppSettings.dicomLocalStorage;
                Windows.Storage.StorageFile sampleFile;

                inPath = request.SOPInstanceUID.UID;
                inPath = AppUtil.CleanDicomUidForFilePath(inPath);
                fileName = inPath + ".dcm";

                pathlim = 2000; 
                if (inPath.Length >= pathlim)
                    inPath = inPath.Substring(0, pathlim);

                // save dicom file
                sampleFile = await storageFolder.CreateFileAsync(fileName, Windows.Storage.CreationCollisionOption.ReplaceExisting);
                await Windows.Storage.FileIO.WriteBytesAsync(sampleFile, request.File.ToByteArray());

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
            {
                // let library handle logging and error response
                return Task.CompletedTask;
            }
        }
    }
}
