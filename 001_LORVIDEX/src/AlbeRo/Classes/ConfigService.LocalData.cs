using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The state of the local data folder (the backup drive the sidecars and lanes go to) that the local data
    /// pieces share: the folder found last, when it was checked, the drive's sizes and its presence state
    /// ("none", "set", "fallback", "full"), guarded by one lock and renewed by generation when the user changes it.
    /// </summary>
    public static partial class ConfigService
    {
        private static readonly TimeSpan LocalDataLookupTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan LocalDataRecheck = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan LocalDataFallbackLogSpacing = TimeSpan.FromMinutes(30);
        private const int LocalDataIdentityMaxChildren = 32;
        private const int LocalDataIdentityMaxVisited = 256;

        private static readonly object sLocalDataLock = new object();
        private static readonly Stopwatch sLocalDataClock = Stopwatch.StartNew();
        private static readonly SemaphoreSlim sSidecarFilesGate = new SemaphoreSlim(1, 1);
        private static int sLocalDataGeneration;
        private static StorageFolder sLocalDataRoot;
        private static Task<StorageFolder> sLocalDataLookup;
        private static long sLocalDataCheckedMs = -1;
        private static string sLocalDataState = "none";
        private static bool sLocalDataFirstSetSeen;
        private static long sLocalDataFreeBytes = -1;
        private static long sLocalDataCapacityBytes = -1;
        private static long sLocalDataFallbackLoggedMs = -1;
        private static int sLocalDataLeftoverMoveRunning;

        /// <summary>Finds the local data folder afresh for this generation of the choice.</summary>
        private static Task<StorageFolder> LookupLocalDataRootAsync(int generation) => ResolveLocalDataFolderCoreAsync(generation);

        /// <summary>Waits for a local data step no longer than what is left of the lookup time.</summary>
        private static Task<T> WithLocalDataTimeoutAsync<T>(Task<T> task, Stopwatch deadline) => AwaitLocalDataLookupAsync(deadline, task);

        /// <summary>True when the two folders are the same physical folder or one lies inside the other (compared folder by folder, not by text).</summary>
        private static Task<bool> FoldersOverlapPhysicalAsync(StorageFolder left, StorageFolder right) => FoldersOverlapAsync(left, right);

        /// <summary>True when the two folders' paths are the same or one lies under the other.</summary>
        private static bool PathsOverlap(StorageFolder left, StorageFolder right)
        {
            string a = NormalizedFolderPath(left?.Path);
            string b = NormalizedFolderPath(right?.Path);
            if (a == null || b == null)
            {
                return false;
            }

            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                || a.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase)
                || b.StartsWith(a + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizedFolderPath(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : path.Trim().Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>The settings page chose a new local data folder: the next lookup finds it.</summary>
        public static void SetLocalDataFolder(string path, string token)
        {
            LogTrace("Local data folder set: " + (path ?? string.Empty));
            InvalidateLocalDataRootFolder();
        }

        /// <summary>The settings page turned the local data folder off: its grant goes and the next lookup falls back.</summary>
        public static void ClearLocalDataFolder() => ClearLocalDataRootFolder();

        /// <summary>The settings page chose the IMAGEnet 5 OCT archive folder: stored where the connector reads it.</summary>
        public static void SetImageNet5OctArchiveFolder(string path) => App.aImageNet5OctArchiveFolder = path ?? string.Empty;
    }
}
