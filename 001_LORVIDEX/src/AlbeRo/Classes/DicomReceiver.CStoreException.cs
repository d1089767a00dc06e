/*
 * Gives the nested DICOM store provider a handler for exceptions raised while storing a received
 * instance; the handler does no work of its own.
 */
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
            /// <summary>
            /// Returns an already completed task, so the exception and temporary file name pass
            /// through here without being acted on.
            /// </summary>
            public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
            {
                // let library handle logging and error response
                return Task.CompletedTask;
            }
        }
    }
}
