using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// What the live lane's save writes: a JPG copy of today's capture in its case folder of the local capture store
    /// (LocalState\store), labelled with the received study's patient; and the receive-stage count the history pause
    /// waits on (DICOMs the receiver put in the working folder that are not taken in yet).
    /// </summary>
    public static partial class CaptureMgr
    {
        private sealed partial class QuietHistoryScope
        {
            /// <summary>When the quiet history pause ends at the latest.</summary>
            public DateTimeOffset Deadline;
        }

        /// <summary>The received study the live lane labels its copies with (the last DICOM receive's patient and comments).</summary>
        private sealed class DicomStudyData
        {
            public string DicomPatName = string.Empty;
            public string DicomPatMrn = string.Empty;
            public string DicomStudyComments = string.Empty;
        }

        /// <summary>The receiver's staged DICOMs: draining while a working pass runs with some of them still waiting.</summary>
        private sealed class ReceiveStageQueue
        {
            public bool IsDraining => sWorkingPassGate.IsWorkerWorking && Volatile.Read(ref sRcvStageQueued) > 0;
        }

        private static readonly DicomStudyData mDicomStudyData = new DicomStudyData();
        private static readonly ReceiveStageQueue sRcvStageQueue = new ReceiveStageQueue();

        /// <summary>Received DICOMs in the working folder not yet taken in (kept by the CStore book).</summary>
        private static int sRcvStageQueued;

        /// <summary>The local capture store's root: the app's LocalState.</summary>
        private static StorageFolder aStoreFolder => ApplicationData.Current.LocalFolder;

        /// <summary>
        /// Writes the capture at <paramref name="sourceFilePath"/> as a JPG named after <paramref name="fileKey"/> in
        /// <paramref name="caseFolder"/>, with the patient and comments as its title and comment. A type no bitmap
        /// decoder reads (PDF, DICOM) is left to the working pass.
        /// </summary>
        private static async Task outputCaptureFileToJpg(
            StorageFolder caseFolder,
            string sourceFilePath,
            string fileType,
            string claimKey,
            string patientName,
            string patientMrn,
            string studyComments,
            string fileKey,
            string laneLabel,
            int itemsCount)
        {
            if (caseFolder == null || string.IsNullOrEmpty(sourceFilePath) || !sBitmapTypes.Contains((fileType ?? string.Empty).TrimStart('.').ToUpperInvariant()) && !IsTifType(fileType))
            {
                return;
            }

            StorageFile source = await StorageFile.GetFileFromPathAsync(sourceFilePath);
            string name = WatchFolderWorkingNames.StagingKeyWithoutType(string.IsNullOrEmpty(fileKey) ? claimKey : fileKey);
            StorageFile target = await caseFolder.CreateFileAsync((string.IsNullOrEmpty(name) ? source.DisplayName : name) + ".jpg", CreationCollisionOption.ReplaceExisting);

            using (IRandomAccessStream input = await source.OpenAsync(FileAccessMode.Read))
            using (IRandomAccessStream output = await target.OpenAsync(FileAccessMode.ReadWrite))
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);
                SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output);
                encoder.SetSoftwareBitmap(bitmap);
                string title = string.Join(" ", new[] { patientName, patientMrn }.Where(s => !string.IsNullOrWhiteSpace(s)));
                var properties = new BitmapPropertySet();
                if (title.Length > 0)
                {
                    properties.Add("System.Title", new BitmapTypedValue(title, Windows.Foundation.PropertyType.String));
                }
                string comment = string.Join(" ", new[] { laneLabel, studyComments, itemsCount > 1 ? itemsCount + " items" : null }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (comment.Length > 0)
                {
                    properties.Add("System.Comment", new BitmapTypedValue(comment, Windows.Foundation.PropertyType.String));
                }
                if (properties.Count > 0)
                {
                    try
                    {
                        await encoder.BitmapProperties.SetPropertiesAsync(properties);
                    }
                    catch (Exception)
                    {
                        // Not every JPEG encoder takes these properties; the copy is written without them.
                    }
                }
                await encoder.FlushAsync();
            }
            lock (DicomReceiveStagingRegistry.JpgMarkerFlag)
            {
                DicomReceiveStagingRegistry.JpgMarkerFlag.Mark(WatchFolderWorkingNames.StagingKeyWithoutType(claimKey));
            }
            Interlocked.Increment(ref sLiveLaneSaved);
        }

        /// <summary>Recounts the received DICOMs still waiting (each receive is noted under several keys of one file).</summary>
        private static void RecountReceiveStage()
        {
            int files;
            lock (sCStoreReceivedWorkingDicomLock)
            {
                files = sCStoreReceivedWorkingDicomKeys.Count(k => string.Equals(Path.GetExtension(k), ".dcm", StringComparison.OrdinalIgnoreCase));
            }
            Volatile.Write(ref sRcvStageQueued, files);
        }
    }

    /// <summary>Where the live lane files a capture: its case folder, relative to the folder it came in under.</summary>
    internal static class WatchFolderRouting
    {
        /// <summary>The part of <paramref name="filePath"/>'s folder below <paramref name="workingRoot"/>; empty when it is the root itself or outside it.</summary>
        public static string RelativeRootFor(string filePath, string workingRoot)
        {
            string folder = (Path.GetDirectoryName(filePath ?? string.Empty) ?? string.Empty).TrimEnd('\\', '/');
            string root = (workingRoot ?? string.Empty).TrimEnd('\\', '/');
            if (root.Length == 0 || !folder.StartsWith(root, StringComparison.OrdinalIgnoreCase) || folder.Length == root.Length)
            {
                return string.Empty;
            }
            return folder.Substring(root.Length).Trim('\\', '/');
        }

        /// <summary>
        /// "store\{relative root}\{yyyy-MM-dd}\{case}" (the day folder only when <paramref name="byDay"/>); the case is the
        /// capture's key without its folder tag, with characters a folder name cannot hold replaced.
        /// </summary>
        public static string CaseFolderPath(string relativeRoot, string caseKey, bool byDay)
        {
            string caseName = caseKey ?? string.Empty;
            int tag = caseName.IndexOf("_-", StringComparison.Ordinal);
            if (tag > 0)
            {
                caseName = caseName.Substring(0, tag);
            }
            caseName = new string(caseName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
            var parts = new List<string> { "store" };
            if (!string.IsNullOrEmpty(relativeRoot))
            {
                parts.Add(relativeRoot);
            }
            if (byDay)
            {
                parts.Add(DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
            parts.Add(caseName.Length == 0 ? "capture" : caseName);
            return Path.Combine(parts.ToArray());
        }
    }

    /// <summary>A folder several levels below another, made when missing.</summary>
    internal static class NestedWatchFolder
    {
        public static async Task<StorageFolder> OpenOrCreateAsync(StorageFolder root, string relativePath)
        {
            StorageFolder folder = root;
            foreach (string part in (relativePath ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = await folder.CreateFolderAsync(part, CreationCollisionOption.OpenIfExists);
            }
            return folder;
        }
    }

    /// <summary>The receiver's staging marks: which staged captures already have their JPG copy.</summary>
    internal static class DicomReceiveStagingRegistry
    {
        public sealed class MarkerSet
        {
            private readonly HashSet<string> mKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public bool Mark(string key)
            {
                return !string.IsNullOrEmpty(key) && mKeys.Add(key);
            }

            public void Clear(string key)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    mKeys.Remove(key);
                }
            }
        }

        /// <summary>Lock it while reading or changing it.</summary>
        public static readonly MarkerSet JpgMarkerFlag = new MarkerSet();
    }
}
