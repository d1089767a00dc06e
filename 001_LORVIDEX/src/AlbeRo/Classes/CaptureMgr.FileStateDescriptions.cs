/*
 * Builds space-separated key=value diagnostic strings for logging: whether an expected sidecar
 * item exists in the working folder, whether a file can be opened for reading, and a folder's
 * path, file count and oldest sampled file. Each describer catches exceptions and folds the
 * exception type, HRESULT and message into its returned string instead of throwing, so callers can
 * log the result unconditionally. It also derives lookup keys for a working DICOM file from a file
 * name and an alternate key, and creates empty Img instances.
 */
namespace AlbeRo.Classes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;
    using Windows.ApplicationModel.Core;
    using Windows.Devices.Enumeration;
    using Windows.Foundation.Metadata;
    using Windows.Graphics.Imaging;
    using Windows.Media.Capture;
    using Windows.Media.MediaProperties;
    using Windows.Storage;
    using Windows.Storage.FileProperties;
    using Windows.Storage.Streams;
    using Windows.UI.Core;
    using Windows.UI.Xaml.Media.Imaging;
    using AlbeRo.Entities;

    public static partial class CaptureMgr
    {
        /// <summary>
        /// A missing item makes TryGetItemAsync return null, which is reported as
        /// expectedSidecarPresent=False; only errors from the lookup itself reach the catch branch.
        /// </summary>
        private static async Task<string> DescribeSidecarStateAsync(string sidecarName, string sidecarType)
        {
            try
            {
                IStorageItem sidecar = await aWorkingFolder.TryGetItemAsync(sidecarName);
                return string.Format(
                    "expectedSidecar={0} expectedSidecarName={1} expectedSidecarPresent={2}",
                    sidecarType,
                    sidecarName,
                    sidecar != null);
            }
            catch (Exception ex)
            {
                // The HRESULT is printed as eight hex digits, so a value of -2147024891 appears as
                // 0x80070005.
                return string.Format(
                    "expectedSidecar={0} expectedSidecarName={1} expectedSidecarErrorType={2} expectedSidecarHResult=0x{3:X8} expectedSidecarError={4}",
                    sidecarType,
                    sidecarName,
                    ex.GetType().Name,
                    ex.HResult,
                    ex.Message);
            }
        }

        /// <summary>
        /// Opens the file purely as a probe. Nothing is read, and the finally block disposes the
        /// stream whether or not the open succeeded.
        /// </summary>
        private static async Task<string> DescribeOpenFileStateAsync(StorageFile file)
        {
            IRandomAccessStream stream = null;

            try
            {
                stream = await file.OpenAsync(FileAccessMode.Read);
                // Returning inside try still runs the finally block, so the stream is closed
                // before the caller receives "available".
                return "fileOpenCheck=available";
            }
            catch (Exception ex)
            {
                return string.Format(
                    "fileOpenCheck=failed fileOpenErrorType={0} fileOpenHResult=0x{1:X8} fileOpenError={2}",
                    ex.GetType().Name,
                    ex.HResult,
                    ex.Message);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// The label prefixes every key; for example, the label "working" yields
        /// workingFolderPath=... and workingFileCount=.... A null folder returns early, before Path
        /// is touched.
        /// </summary>
        private static async Task<string> DescribeFolderStateAsync(StorageFolder folder, string label)
        {
            if (folder == null)
            {
                return string.Format("{0}Folder=(null)", label);
            }

            try
            {
                var query = folder.CreateFileQuery();
                uint itemCount = await query.GetItemCountAsync();
                // Only the first 10 files in query order are fetched, so the oldest file is picked
                // from that sample, while itemCount covers the whole folder.
                var previewFiles = await query.GetFilesAsync(0, 10);

                var diagnostics = new List<string>
                {
                    string.Format("{0}FolderPath={1}", label, folder.Path),
                    string.Format("{0}FileCount={1}", label, itemCount)
                };

                var oldestFile = previewFiles
                    .OrderBy(x => x.DateCreated)
                    .FirstOrDefault();

                if (oldestFile != null)
                {
                    // The nested diagnostic is tagged with label plus "OldestSample" so that its
                    // keys stay distinct from the folder's own keys.
                    diagnostics.Add(await BuildStorageFileDiagnosticAsync(label + "OldestSample", oldestFile));
                }

                return string.Join(" ", diagnostics);
            }
            catch (Exception ex)
            {
                // The folder is known to be non-null here, so the catch branch can still report
                // its path next to the error.
                return string.Format(
                    "{0}FolderPath={1} {0}FolderErrorType={2} {0}FolderHResult=0x{3:X8} {0}FolderError={4}",
                    label,
                    folder.Path,
                    ex.GetType().Name,
                    ex.HResult,
                    ex.Message);
            }
        }

        /// <summary>
        /// Lazily yields the keys from the working file name first, then those from the alternate
        /// key. Duplicates are not removed, so passing "a.dcm" as both values yields a.dcm, a,
        /// a.dcm, a.
        /// </summary>
        private static IEnumerable<string> BuildWorkingDicomKeys(string workingFileName, string alternateKey)
        {
            foreach (var key in BuildWorkingDicomKeysForValue(workingFileName))
            {
                yield return key;
            }

            foreach (var key in BuildWorkingDicomKeysForValue(alternateKey))
            {
                yield return key;
            }
        }

        private static IEnumerable<string> BuildWorkingDicomKeysForValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                yield break;
            }

            string trimmed = value.Trim();
            // Directory parts are stripped, so " C:\x\scan.DCM " becomes "scan.DCM". If the value
            // ends in a separator, the file name is empty and the whole trimmed value is used
            // instead.
            string fileName = Path.GetFileName(trimmed);
            string normalized = string.IsNullOrWhiteSpace(fileName) ? trimmed : fileName.Trim();

            if (string.IsNullOrWhiteSpace(normalized))
            {
                yield break;
            }

            yield return normalized;

            // The extension check ignores case, so "scan.DCM" also yields the bare key "scan".
            if (string.Equals(Path.GetExtension(normalized), ".dcm", StringComparison.OrdinalIgnoreCase))
            {
                string withoutExtension = Path.GetFileNameWithoutExtension(normalized);
                if (!string.IsNullOrWhiteSpace(withoutExtension))
                {
                    yield return withoutExtension.Trim();
                }
            }
        }

        /// <summary>
        /// The method contains no await, so the task completes synchronously with a new Img on
        /// every call.
        /// </summary>
        private static async Task<Img> CreateImgAsync()
        {
            return new Img();
        }
    }
}
