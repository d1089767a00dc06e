// Stand-in for Canon's EOS Digital SDK (EDSDK, EDSDK.dll and its C# wrapper EDSDKLib.EDSDK), which no registry
// here serves. Only the calls the app's CameraMgr makes, with the SDK's names, codes and signatures. There is no
// camera driver behind it: the camera list is always empty, so every camera-ref call answers
// EDS_ERR_DEVICE_NOT_FOUND. The SDK's init/terminate reference counting is kept, as the app relies on it.
using System;

namespace EDSDKLib
{
    public static class EDSDK
    {
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_INTERNAL_ERROR = 0x00000002;
        public const uint EDS_ERR_INVALID_HANDLE = 0x00000061;
        public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x00000080;
        public const uint EDS_ERR_SESSION_NOT_OPEN = 0x00002003;

        public const uint PropID_PictureStyle = 0x00000114;
        public const uint PropID_ISOSpeed = 0x00000402;
        public const uint PropID_Tv = 0x00000406;

        public const uint CameraCommand_TakePicture = 0x00000000;

        private static readonly object sLock = new object();
        private static int sInitCount;

        public struct EdsDeviceInfo
        {
            public string szPortName;
            public string szDeviceDescription;
            public uint DeviceSubType;
            public uint reserved;
        }

        public static uint EdsInitializeSDK()
        {
            lock (sLock)
            {
                sInitCount++;
                return EDS_ERR_OK;
            }
        }

        public static uint EdsTerminateSDK()
        {
            lock (sLock)
            {
                if (sInitCount == 0) return EDS_ERR_INTERNAL_ERROR;
                sInitCount--;
                return EDS_ERR_OK;
            }
        }

        /// <summary>The list of connected cameras: a list ref whose child count is 0 (no camera driver here).</summary>
        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            lock (sLock)
            {
                outCameraListRef = IntPtr.Zero;
                return sInitCount == 0 ? EDS_ERR_INTERNAL_ERROR : EDS_ERR_OK;
            }
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            outCount = 0;
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            outRef = IntPtr.Zero;
            return EDS_ERR_DEVICE_NOT_FOUND;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            outDeviceInfo = default(EdsDeviceInfo);
            return inCameraRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            return inCameraRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            return inCameraRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_SESSION_NOT_OPEN;
        }

        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            return inCameraRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_SESSION_NOT_OPEN;
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            return inRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_SESSION_NOT_OPEN;
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            return EDS_ERR_OK;
        }
    }
}
