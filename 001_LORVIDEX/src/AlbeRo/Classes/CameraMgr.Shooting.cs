using System;
using System.Threading.Tasks;
using EDSDK_ = EDSDKLib.EDSDK;

namespace AlbeRo.Classes
{
    /// <summary>Whether the camera streams its live view to the PC.</summary>
    public enum LiveViewStatus
    {
        Stopped,
        Running
    }

    /// <summary>
    /// The shooting settings the gallery's camera panel sends to the open session: picture style, autofocus,
    /// ISO and Tv again after a change, live view, and the crop and bit-depth choices kept for the snaps.
    /// </summary>
    public partial class CameraMgr
    {
        // EDSDK property ids the SDK headers define beyond the stand-in's (kEdsPropID_Evf_OutputDevice, kEdsPropID_Evf_AFMode).
        private const uint PropID_Evf_OutputDevice = 0x00000500;
        private const uint PropID_Evf_AFMode = 0x0000050E;

        /// <summary>The settings of the open session; replaced when a session is opened with another one.</summary>
        public ShootingManager shootingManager
        {
            get { return mShootingManager ?? (mShootingManager = new ShootingManager(this)); }
        }

        private ShootingManager mShootingManager;

        /// <summary>A shooting manager for a session over Bluetooth (photos go to remote storage) or over the cable.</summary>
        public ShootingManager CreateShootingManager(bool viaBluetooth)
        {
            return new ShootingManager(this) { shootingViaBluetooth = viaBluetooth };
        }

        /// <summary>Opens a session on <paramref name="camDescription"/> with <paramref name="shootingVia"/> as its shooting manager (the cable's when null).</summary>
        public async Task OpenSession(string camDescription, ShootingManager shootingVia)
        {
            mShootingManager = shootingVia ?? (mShootingManager != null && !mShootingManager.shootingViaBluetooth ? mShootingManager : CreateShootingManager(false));
            await OpenSession(camDescription).ConfigureAwait(false);
        }

        public sealed class LiveViewService
        {
            private readonly CameraMgr mOwner;

            internal LiveViewService(CameraMgr owner)
            {
                mOwner = owner;
            }

            public LiveViewStatus LiveViewStatus { get; internal set; } = LiveViewStatus.Stopped;

            /// <summary>Turns the camera's live view output to the PC off.</summary>
            public Task StopLiveViewAsync()
            {
                if (mOwner.CameraSessionIsOpen && LiveViewStatus != LiveViewStatus.Stopped)
                {
                    EDSDK_.EdsSetPropertyData(mOwner.WorkingCamera.Ref, PropID_Evf_OutputDevice, 0, sizeof(int), 0);
                }
                LiveViewStatus = LiveViewStatus.Stopped;
                mOwner.LiveViewOn = false;
                return Task.CompletedTask;
            }
        }

        public sealed class ShootingManager
        {
            private readonly CameraMgr mOwner;

            internal ShootingManager(CameraMgr owner)
            {
                mOwner = owner;
                liveViewService = new LiveViewService(owner);
            }

            public bool shootingViaBluetooth;

            public LiveViewService liveViewService { get; }

            /// <summary>Autofocus method of the live view (0 quick, 1 live, 2 face detection).</summary>
            public int AFMethod { get; private set; } = 1;

            /// <summary>Snaps keep the top 10 bits per pixel (else 8).</summary>
            public bool Top10Bit { get; private set; }

            /// <summary>Simple (single point) autofocus.</summary>
            public bool SimpleAFMode { get; private set; }

            /// <summary>Pixels cropped from the left and top of each snap (the settings "pixelstocropx" / "pixelstocropy").</summary>
            public int CropX { get; private set; }
            public int CropY { get; private set; }

            public Task SetPictureStyle(string pictureStyle)
            {
                mOwner.WorkingCamera.PictureStyle = pictureStyle;
                int? value = mOwner.PropertyValueOf(EDSDK_.PropID_PictureStyle, mOwner.PictureStyleList, pictureStyle);
                if (mOwner.CameraSessionIsOpen && value != null)
                {
                    Check(EDSDK_.EdsSetPropertyData(mOwner.WorkingCamera.Ref, EDSDK_.PropID_PictureStyle, 0, sizeof(int), value.Value), "picture style");
                }
                return Task.CompletedTask;
            }

            /// <summary>Takes the crop of the snaps from the settings the camera panel writes.</summary>
            public Task SetZfSettings()
            {
                var values = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                CropX = values.TryGetValue("pixelstocropx", out object x) && int.TryParse(x?.ToString(), out int cropX) ? Math.Max(0, cropX) : 0;
                CropY = values.TryGetValue("pixelstocropy", out object y) && int.TryParse(y?.ToString(), out int cropY) ? Math.Max(0, cropY) : 0;
                return Task.CompletedTask;
            }

            public Task SetAFMethod(int method)
            {
                AFMethod = method;
                if (mOwner.CameraSessionIsOpen)
                {
                    Check(EDSDK_.EdsSetPropertyData(mOwner.WorkingCamera.Ref, PropID_Evf_AFMode, 0, sizeof(int), method), "autofocus method");
                }
                return Task.CompletedTask;
            }

            public Task SetTop10bit(int on)
            {
                Top10Bit = on != 0;
                return Task.CompletedTask;
            }

            public Task SetSimpleAFMode(string on)
            {
                SimpleAFMode = string.Equals(on, "true", StringComparison.OrdinalIgnoreCase);
                int method = AFMethod;
                Task task = SetAFMethod(SimpleAFMode ? 0 : method);
                AFMethod = method;
                return task;
            }

            /// <summary>Sends the working camera's Tv again (after the camera may have changed it).</summary>
            public Task SyncTv()
            {
                return string.IsNullOrEmpty(mOwner.WorkingCamera.Tv) ? Task.CompletedTask : mOwner.SelectTv(mOwner.WorkingCamera.Tv);
            }

            /// <summary>Sends the working camera's ISO again.</summary>
            public Task SyncISO()
            {
                return string.IsNullOrEmpty(mOwner.WorkingCamera.ISO) ? Task.CompletedTask : mOwner.SelectISO(mOwner.WorkingCamera.ISO);
            }

            private void Check(uint err, string what)
            {
                if (err != EDSDK_.EDS_ERR_OK)
                {
                    mOwner.StatusText = $"The camera refused the {what} (EDSDK error 0x{err:X}).";
                }
            }
        }
    }
}
