using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using LORVIDEX.Core.Heidelberg;

#nullable disable

namespace AlbeRo.Classes {

    /// <summary>
    /// Reads folder last-write stamps and child-folder listings straight from the file system
    /// (FindFirstFileExFromApp / GetFileAttributesExFromApp, which a packaged app may call), without
    /// the StorageFolder broker. Decoding and error meanings are Core's HeyexPoolDirectListPolicy and
    /// HeyexPoolDirectStatPolicy. Errors are Win32 codes; -1 means the route itself is missing on this
    /// Windows, -5 that the listing ran out of its time budget.
    /// </summary>
    internal static class DirectFolderStamp
    {
        /// <summary>One child folder: its name and its last-write stamp (UTC ticks).</summary>
        public struct Stamp : IHeyexListedFolder
        {
            public Stamp(string name, long stampUtcTicks)
            {
                Name = name;
                StampUtcTicks = stampUtcTicks;
            }

            public string Name { get; }
            public long StampUtcTicks { get; }
        }

        /// <summary>A listing: the child folders (null when the listing failed) and the error (0 when it did not).</summary>
        public struct StampResult
        {
            public List<Stamp> Stamps;
            public int Error;
        }

        /// <summary>A listing of a relative folder lists the whole folder, not only its scan branches.</summary>
        public static bool CutsScansBranches
        {
            get { return false; }
        }

        private static volatile bool sRouteMissing;

        /// <summary>True once the native functions turned out not to exist on this Windows.</summary>
        public static bool RouteMissing
        {
            get { return sRouteMissing; }
        }

        private const int FindExInfoBasic = 1;
        private const int FindExSearchLimitToDirectories = 1;
        private const int FindFirstExLargeFetch = 2;
        private const int GetFileExInfoStandard = 0;
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        [DllImport("api-ms-win-core-file-fromapp-l1-1-0.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileExFromAppW(string fileName, int infoLevel, byte[] findData, int searchOp, IntPtr searchFilter, int additionalFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFileW(IntPtr findFile, byte[] findData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr findFile);

        [DllImport("api-ms-win-core-file-fromapp-l1-1-0.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetFileAttributesExFromAppW(string fileName, int infoLevel, byte[] fileInformation);

        /// <summary>The folder's own last-write stamp (UTC ticks), or 0 with the Win32 error.</summary>
        public static long TryRead(string folderPath, out int error)
        {
            error = 0;
            if (string.IsNullOrEmpty(folderPath))
            {
                error = HeyexPoolDirectStatPolicy.ErrorNoPath;
                return 0L;
            }
            if (sRouteMissing)
            {
                error = HeyexPoolDirectStatPolicy.ErrorRouteUnavailable;
                return 0L;
            }
            // WIN32_FILE_ATTRIBUTE_DATA: attributes, creation, last access, last write (offset 20), size.
            var data = new byte[36];
            try
            {
                if (!GetFileAttributesExFromAppW(folderPath, GetFileExInfoStandard, data))
                {
                    error = Marshal.GetLastWin32Error();
                    if (error == 0) error = HeyexPoolDirectStatPolicy.ErrorUnknown;
                    return 0L;
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                sRouteMissing = true;
                error = HeyexPoolDirectStatPolicy.ErrorRouteUnavailable;
                return 0L;
            }
            long stamp = HeyexPoolDirectListPolicy.StampOf(BitConverter.ToInt64(data, 20));
            if (stamp <= 0) error = HeyexPoolDirectStatPolicy.ErrorNoStamp;
            return stamp;
        }

        /// <summary>
        /// The visible child folders of root\relativeFolder (the root itself when relativeFolder is null),
        /// each with its last-write stamp; stops with -5 when the budget runs out.
        /// </summary>
        public static StampResult ListLive(string rootPath, string relativeFolder, TimeSpan budget)
        {
            var result = new StampResult();
            if (string.IsNullOrEmpty(rootPath))
            {
                result.Error = HeyexPoolDirectStatPolicy.ErrorNoPath;
                return result;
            }
            if (sRouteMissing)
            {
                result.Error = HeyexPoolDirectStatPolicy.ErrorRouteUnavailable;
                return result;
            }
            string folder = string.IsNullOrEmpty(relativeFolder) ? rootPath : Path.Combine(rootPath, relativeFolder);
            string pattern = folder.TrimEnd('\\') + "\\*";
            var findData = new byte[HeyexPoolDirectListPolicy.FindDataSize];
            IntPtr handle;
            try
            {
                handle = FindFirstFileExFromAppW(pattern, FindExInfoBasic, findData, FindExSearchLimitToDirectories, IntPtr.Zero, FindFirstExLargeFetch);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                sRouteMissing = true;
                result.Error = HeyexPoolDirectStatPolicy.ErrorRouteUnavailable;
                return result;
            }
            if (handle == InvalidHandle || handle == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                result.Error = error == 0 ? HeyexPoolDirectStatPolicy.ErrorUnknown : error;
                return result;
            }
            Stopwatch clock = Stopwatch.StartNew();
            var stamps = new List<Stamp>();
            try
            {
                while (true)
                {
                    string name;
                    bool directory;
                    long stamp;
                    if (HeyexPoolDirectListPolicy.TryDecode(findData, out name, out directory, out stamp)
                        && HeyexPoolDirectListPolicy.IsChildFolder(name, directory)
                        && !HeyexPoolDirectListPolicy.IsHidden(findData))
                    {
                        stamps.Add(new Stamp(name, stamp));
                    }
                    if (budget > TimeSpan.Zero && clock.Elapsed > budget)
                    {
                        result.Error = HeyexPoolDirectListPolicy.ErrorAbandoned;
                        return result;
                    }
                    Array.Clear(findData, 0, findData.Length);
                    if (!FindNextFileW(handle, findData))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != HeyexPoolDirectListPolicy.ErrorNoMoreFiles)
                        {
                            result.Error = error == 0 ? HeyexPoolDirectStatPolicy.ErrorUnknown : error;
                            return result;
                        }
                        break;
                    }
                }
            }
            finally
            {
                FindClose(handle);
            }
            result.Stamps = stamps;
            return result;
        }
    }
}
