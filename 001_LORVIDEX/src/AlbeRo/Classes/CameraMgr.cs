using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EDSDKLib;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The fundus camera on USB, through Canon's EDSDK: the camera list, the session, ISO / Tv / picture style,
    /// the snap, and the FA (fluorescein angiography) timer counters the gallery shows. The gallery drives it with
    /// <see cref="SendCommand"/>; a camera command file dropped in the watch folder (device tag CAMERA, one
    /// "Command[=value]" line) comes in through <see cref="ProcessCommand"/> the same way.
    /// </summary>
    public partial class CameraMgr
    {
        public enum ShootingModes { None, Color, FA, RedFree }

        public enum CameraAPIs { EDSDK, PCSDK }

        public class Camera
        {
            public string Description { get; set; }
            public string PictureStyle { get; set; }
            public string ISO { get; set; }
            public string Tv { get; set; }
            public int Lefty { get; set; }
            internal IntPtr Ref { get; set; }
        }

        private static readonly Lazy<CameraMgr> sInstance = new Lazy<CameraMgr>(() => new CameraMgr());
        public static CameraMgr Instance => sInstance.Value;

        private readonly List<IntPtr> mCameraRefs = new List<IntPtr>();
        private bool mSdkInitialized;

        // how long a snap waits for the camera to hand its picture over (kEdsObjectEvent_DirItemRequestTransfer)
        private static readonly TimeSpan PictureTransferTimeout = TimeSpan.FromSeconds(30);
        private EDSDK.EdsObjectEventHandler mObjectEventHandler;
        private string mPictureFolder;
        private TaskCompletionSource<string> mPictureArrival;

        public CameraAPIs CameraAPI { get; set; } = CameraAPIs.EDSDK;
        public ShootingModes ShootingMode { get; set; } = ShootingModes.None;

        public int FAMinutesTotal { get; set; }
        public int FASecondsTotal { get; set; }
        public int FAMinutesInterval { get; set; }
        public int FASecondsInterval { get; set; }

        public List<string> Cameras { get; } = new List<string>();
        public int CamerasSelectedIndex { get; set; } = -1;
        public Camera WorkingCamera { get; private set; } = new Camera();
        public bool CameraSessionIsOpen { get; private set; }

        // the camera's own value lists (EDSDK names: "ISO 100", "PictureStyle_Standard"), filled when a session opens
        public List<string> ISOList { get; } = new List<string>();
        public List<string> PictureStyleList { get; } = new List<string>();
        public List<string> TvList { get; } = new List<string>();

        public List<string> SnapCounts { get; } = new List<string> { "1", "2", "3", "4", "5" };
        public List<string> OneTimeSnaps { get; } = new List<string> { "1" };
        public List<string> FACycleModes { get; } = new List<string> { "FA", "Free" };
        public List<string> RedFreeCycleModes { get; } = new List<string> { "Red-free", "Free" };

        public string StatusText { get; set; } = string.Empty;
        public object PhotoLoaded { get; set; }
        public bool ShootingInProgress { get; set; }
        public bool LiveViewOn { get; set; }
        public bool IsQuickLookActive { get; set; }

        private CameraMgr()
        {
        }

        /// <summary>Runs one camera command: OpenSession, CloseSession, RefreshCamera, ISOSelected, TvSelected, PictureStyleSelected, SnapPhoto.</summary>
        public async Task SendCommand(string command, object value = null)
        {
            string arg = value?.ToString();
            switch (command)
            {
                case "RefreshCamera":
                    await RefreshCameraListAsync().ConfigureAwait(false);
                    break;
                case "OpenSession":
                    await OpenSession(arg).ConfigureAwait(false);
                    break;
                case "CloseSession":
                    await CloseSession().ConfigureAwait(false);
                    break;
                case "ISOSelected":
                    await SelectISO(arg).ConfigureAwait(false);
                    break;
                case "TvSelected":
                    await SelectTv(arg).ConfigureAwait(false);
                    break;
                case "PictureStyleSelected":
                    WorkingCamera.PictureStyle = arg;
                    break;
                case "SnapPhoto":
                    PhotoLoaded = await TakePhoto(WorkingCamera.PictureStyle, 1, null).ConfigureAwait(false);
                    break;
                default:
                    StatusText = $"Unknown camera command '{command}'.";
                    break;
            }
        }

        /// <summary>A camera command file from the watch folder: its first line is "Command" or "Command=value"; the file is removed once run.</summary>
        public async Task ProcessCommand(StorageFile commandFile)
        {
            string text = await FileIO.ReadTextAsync(commandFile);
            string line = (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) is string[] lines && lines.Length > 0 ? lines[0].Trim() : string.Empty;
            int eq = line.IndexOf('=');
            string command = eq < 0 ? line : line.Substring(0, eq).Trim();
            string value = eq < 0 ? null : line.Substring(eq + 1).Trim();
            if (command.Length > 0)
            {
                await SendCommand(command, value);
            }
            await commandFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
        }

        public Task OpenSession()
        {
            return OpenSession(null);
        }

        public async Task OpenSession(string camDescription)
        {
            if (CameraSessionIsOpen)
            {
                await CloseSession().ConfigureAwait(false);
            }

            await RefreshCameraListAsync().ConfigureAwait(false);
            int index = string.IsNullOrEmpty(camDescription) ? (Cameras.Count > 0 ? 0 : -1) : Cameras.IndexOf(camDescription);
            if (index < 0)
            {
                StatusText = Cameras.Count == 0 ? "No camera found. Connect the camera by USB and turn it on." : $"Camera '{camDescription}' not found.";
                return;
            }

            IntPtr cameraRef = mCameraRefs[index];
            uint err = EDSDK.EdsOpenSession(cameraRef);
            if (err != EDSDK.EDS_ERR_OK)
            {
                StatusText = $"Could not open the camera session (EDSDK error 0x{err:X}).";
                return;
            }

            CamerasSelectedIndex = index;
            WorkingCamera = new Camera { Description = Cameras[index], Ref = cameraRef, PictureStyle = WorkingCamera.PictureStyle, Lefty = WorkingCamera.Lefty };
            CameraSessionIsOpen = true;
            FillFromPropertyDesc(EDSDK.PropID_ISOSpeed, ISOList);
            FillFromPropertyDesc(EDSDK.PropID_Tv, TvList);
            FillFromPropertyDesc(EDSDK.PropID_PictureStyle, PictureStyleList);
            StatusText = "Camera is ready";
        }

        public Task CloseSession()
        {
            if (CameraSessionIsOpen)
            {
                EDSDK.EdsCloseSession(WorkingCamera.Ref);
            }
            CameraSessionIsOpen = false;
            LiveViewOn = false;
            ISOList.Clear();
            TvList.Clear();
            PictureStyleList.Clear();
            mPropertyValues.Clear();
            return Task.CompletedTask;
        }

        public Task SelectISO(string iso)
        {
            return SetPropertyAsync(EDSDK.PropID_ISOSpeed, ISOList, iso, v => WorkingCamera.ISO = v);
        }

        public Task SelectTv(string tv)
        {
            return SetPropertyAsync(EDSDK.PropID_Tv, TvList, tv, v => WorkingCamera.Tv = v);
        }

        /// <summary>
        /// Takes <paramref name="snapCount"/> pictures the way the EDSDK hands them to the PC: saved to the host (the camera
        /// told the host's room), each one announced by kEdsObjectEvent_DirItemRequestTransfer and downloaded into
        /// <paramref name="imageSaveDirectory"/> (the working folder when none is given). The files saved; null when none came.
        /// </summary>
        public async Task<object> TakePhoto(string pictureStyle, int snapCount, string imageSaveDirectory)
        {
            if (!CameraSessionIsOpen)
            {
                StatusText = "No camera session is open.";
                return null;
            }

            if (!string.IsNullOrEmpty(pictureStyle))
            {
                await shootingManager.SetPictureStyle(pictureStyle).ConfigureAwait(false);
            }

            mPictureFolder = imageSaveDirectory ?? App.aWorkingFolder?.Path;
            mObjectEventHandler = mObjectEventHandler ?? new EDSDK.EdsObjectEventHandler(OnObjectEvent);
            uint err = EDSDK.EdsSetPropertyData(WorkingCamera.Ref, EDSDK.PropID_SaveTo, 0, sizeof(uint), (uint)EDSDK.EdsSaveTo.Host);
            if (err == EDSDK.EDS_ERR_OK)
            {
                // the room left on the host, in clusters: as much as the camera can count
                err = EDSDK.EdsSetCapacity(WorkingCamera.Ref, new EDSDK.EdsCapacity { NumberOfFreeClusters = 0x7FFFFFFF, BytesPerSector = 0x1000, Reset = 1 });
            }
            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsSetObjectEventHandler(WorkingCamera.Ref, EDSDK.ObjectEvent_All, mObjectEventHandler, IntPtr.Zero);
            }
            if (err != EDSDK.EDS_ERR_OK)
            {
                StatusText = $"The camera cannot send its pictures to the PC (EDSDK error 0x{err:X}).";
                return null;
            }

            var saved = new List<string>();
            for (int i = 0; i < Math.Max(1, snapCount); i++)
            {
                var arrival = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                mPictureArrival = arrival;
                err = EDSDK.EdsSendCommand(WorkingCamera.Ref, EDSDK.CameraCommand_TakePicture, 0);
                if (err != EDSDK.EDS_ERR_OK)
                {
                    StatusText = $"The camera did not take the picture (EDSDK error 0x{err:X}).";
                    break;
                }

                string file = await Task.WhenAny(arrival.Task, Task.Delay(PictureTransferTimeout)).ConfigureAwait(false) == arrival.Task ? arrival.Task.Result : null;
                if (file == null)
                {
                    StatusText = "The camera sent no picture to save.";
                    break;
                }
                saved.Add(file);
            }
            mPictureArrival = null;
            return saved.Count > 0 ? saved : null;
        }

        /// <summary>The camera's object events: a picture it asks to transfer is downloaded, and a snap waiting for it told where it went.</summary>
        private uint OnObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            if (inEvent == EDSDK.ObjectEvent_DirItemRequestTransfer)
            {
                string file = DownloadPicture(inRef, mPictureFolder);
                Interlocked.Exchange(ref mPictureArrival, null)?.TrySetResult(file);
            }
            if (inRef != IntPtr.Zero)
            {
                EDSDK.EdsRelease(inRef);
            }
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>Downloads the directory item into <paramref name="folder"/> under its camera name and completes the transfer; the file, or null when it failed (the transfer is then cancelled).</summary>
        private string DownloadPicture(IntPtr dirItem, string folder)
        {
            IntPtr stream = IntPtr.Zero;
            string path = null;
            uint err = EDSDK.EdsGetDirectoryItemInfo(dirItem, out EDSDK.EdsDirectoryItemInfo info);
            if (err == EDSDK.EDS_ERR_OK && folder != null)
            {
                path = Path.Combine(folder, info.szFileName);
                err = EDSDK.EdsCreateFileStream(path, EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDK.EdsAccess.ReadWrite, out stream);
                if (err == EDSDK.EDS_ERR_OK)
                {
                    err = EDSDK.EdsDownload(dirItem, info.Size, stream);
                }
            }
            if (err == EDSDK.EDS_ERR_OK && folder != null)
            {
                err = EDSDK.EdsDownloadComplete(dirItem);
            }
            else
            {
                EDSDK.EdsDownloadCancel(dirItem);
                StatusText = folder == null ? "No folder to save the picture in." : $"The picture could not be downloaded (EDSDK error 0x{err:X}).";
            }
            if (stream != IntPtr.Zero)
            {
                EDSDK.EdsRelease(stream);
            }
            return err == EDSDK.EDS_ERR_OK && folder != null ? path : null;
        }

        private Task SetPropertyAsync(uint propertyId, List<string> values, string value, Action<string> keep)
        {
            if (!CameraSessionIsOpen || string.IsNullOrEmpty(value))
            {
                return Task.CompletedTask;
            }

            int? cameraValue = PropertyValueOf(propertyId, values, value);
            if (cameraValue == null)
            {
                StatusText = $"The camera does not offer {value}.";
                return Task.CompletedTask;
            }
            uint err = EDSDK.EdsSetPropertyData(WorkingCamera.Ref, propertyId, 0, sizeof(int), cameraValue.Value);
            if (err == EDSDK.EDS_ERR_OK)
            {
                keep(value);
            }
            else
            {
                StatusText = $"The camera refused the setting (EDSDK error 0x{err:X}).";
            }
            return Task.CompletedTask;
        }

        private Task RefreshCameraListAsync()
        {
            if (!mSdkInitialized)
            {
                mSdkInitialized = EDSDK.EdsInitializeSDK() == EDSDK.EDS_ERR_OK;
            }

            if (CameraSessionIsOpen)
            {
                CloseSession();
            }
            foreach (IntPtr old in mCameraRefs)
            {
                EDSDK.EdsRelease(old);
            }
            mCameraRefs.Clear();
            Cameras.Clear();

            if (mSdkInitialized && EDSDK.EdsGetCameraList(out IntPtr list) == EDSDK.EDS_ERR_OK)
            {
                EDSDK.EdsGetChildCount(list, out int count);
                for (int i = 0; i < count; i++)
                {
                    if (EDSDK.EdsGetChildAtIndex(list, i, out IntPtr cameraRef) == EDSDK.EDS_ERR_OK
                        && EDSDK.EdsGetDeviceInfo(cameraRef, out EDSDK.EdsDeviceInfo info) == EDSDK.EDS_ERR_OK)
                    {
                        mCameraRefs.Add(cameraRef);
                        Cameras.Add(info.szDeviceDescription);
                    }
                }
                EDSDK.EdsRelease(list);
            }

            if (CamerasSelectedIndex >= Cameras.Count)
            {
                CamerasSelectedIndex = Cameras.Count - 1;
            }
            return Task.CompletedTask;
        }
    }
}
