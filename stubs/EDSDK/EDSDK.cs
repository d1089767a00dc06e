// Stand-in for Canon's EOS Digital SDK (EDSDK, EDSDK.dll and its C# wrapper EDSDKLib.EDSDK), which no registry
// here serves. Only the calls the app's CameraMgr makes, with the SDK's names, codes and signatures. There is no
// camera driver behind it: the camera list is always empty, so every camera-ref call answers
// EDS_ERR_DEVICE_NOT_FOUND, and no picture ever comes for download. The SDK's init/terminate reference counting is
// kept, as the app relies on it, and so are its host-side file streams (EdsCreateFileStream ... EdsRelease).
using System;
using System.Collections.Generic;
using System.IO;

namespace EDSDKLib
{
    public static class EDSDK
    {
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_INTERNAL_ERROR = 0x00000002;
        public const uint EDS_ERR_INVALID_PARAMETER = 0x00000060;
        public const uint EDS_ERR_INVALID_HANDLE = 0x00000061;
        public const uint EDS_ERR_FILE_OPEN_ERROR = 0x00000023;
        public const uint EDS_ERR_FILE_PERMISSION_ERROR = 0x00000029;
        public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x00000080;
        public const uint EDS_ERR_SESSION_NOT_OPEN = 0x00002003;

        public const uint PropID_SaveTo = 0x0000000b;
        public const uint PropID_PictureStyle = 0x00000114;
        public const uint PropID_ISOSpeed = 0x00000402;
        public const uint PropID_Tv = 0x00000406;

        public const uint CameraCommand_TakePicture = 0x00000000;

        public const uint ObjectEvent_All = 0x00000200;
        public const uint ObjectEvent_DirItemRequestTransfer = 0x00000208;

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);

        public enum EdsSaveTo : uint { Camera = 1, Host = 2, Both = 3 }

        public enum EdsAccess : uint { Read = 0, Write, ReadWrite, Error = 0xFFFFFFFF }

        public enum EdsFileCreateDisposition : uint { CreateNew = 0, CreateAlways, OpenExisting, OpenAlways, TruncateExsisting }

        private static readonly object sLock = new object();
        private static int sInitCount;
        private static readonly Dictionary<IntPtr, FileStream> sFileStreams = new Dictionary<IntPtr, FileStream>();
        private static long sLastStreamRef;

        public struct EdsDeviceInfo
        {
            public string szPortName;
            public string szDeviceDescription;
            public uint DeviceSubType;
            public uint reserved;
        }

        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        public struct EdsDirectoryItemInfo
        {
            public UInt64 Size;
            public int isFolder;
            public uint GroupID;
            public uint Option;
            public string szFileName;
            public uint format;
            public uint dateTime;
        }

        public struct EdsPropertyDesc
        {
            public int Form;
            public uint Access;
            public int NumElements;
            public int[] PropDesc;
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

        /// <summary>The values the camera offers for a property: there is no camera to ask.</summary>
        public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
        {
            outPropertyDesc = default(EdsPropertyDesc);
            return inRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_SESSION_NOT_OPEN;
        }

        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            return inCameraRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_SESSION_NOT_OPEN;
        }

        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvnet, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            return inCameraRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        /// <summary>A directory item comes only with a camera's object event, so every item ref is unknown here.</summary>
        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            outDirItemInfo = default(EdsDirectoryItemInfo);
            return inDirItemRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        public static uint EdsDownload(IntPtr inDirItemRef, UInt64 inReadSize, IntPtr outStream)
        {
            return inDirItemRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            return inDirItemRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        public static uint EdsDownloadCancel(IntPtr inDirItemRef)
        {
            return inDirItemRef == IntPtr.Zero ? EDS_ERR_INVALID_HANDLE : EDS_ERR_DEVICE_NOT_FOUND;
        }

        /// <summary>A file on the host opened as the SDK's stream ref (released by EdsRelease).</summary>
        public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out IntPtr outStream)
        {
            outStream = IntPtr.Zero;
            FileMode mode;
            switch (inCreateDisposition)
            {
                case EdsFileCreateDisposition.CreateNew: mode = FileMode.CreateNew; break;
                case EdsFileCreateDisposition.CreateAlways: mode = FileMode.Create; break;
                case EdsFileCreateDisposition.OpenExisting: mode = FileMode.Open; break;
                case EdsFileCreateDisposition.OpenAlways: mode = FileMode.OpenOrCreate; break;
                case EdsFileCreateDisposition.TruncateExsisting: mode = FileMode.Truncate; break;
                default: return EDS_ERR_INVALID_PARAMETER;
            }
            FileAccess access = inDesiredAccess == EdsAccess.Read ? FileAccess.Read : inDesiredAccess == EdsAccess.Write ? FileAccess.Write : FileAccess.ReadWrite;
            try
            {
                FileStream stream = new FileStream(inFileName, mode, access);
                lock (sLock)
                {
                    outStream = new IntPtr(++sLastStreamRef);
                    sFileStreams[outStream] = stream;
                }
                return EDS_ERR_OK;
            }
            catch (IOException)
            {
                return EDS_ERR_FILE_OPEN_ERROR;
            }
            catch (UnauthorizedAccessException)
            {
                return EDS_ERR_FILE_PERMISSION_ERROR;
            }
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            FileStream stream;
            lock (sLock)
            {
                if (sFileStreams.TryGetValue(inRef, out stream))
                {
                    sFileStreams.Remove(inRef);
                }
            }
            stream?.Dispose();
            return EDS_ERR_OK;
        }
    }
}
