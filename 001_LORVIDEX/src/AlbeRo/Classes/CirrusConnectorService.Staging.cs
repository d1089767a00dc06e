using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The staging of a converted CIRRUS file into the Working folder: where it goes, and how the copy is proved.</summary>
    public sealed partial class CirrusConnectorService
    {
        private sealed partial class WrittenOutput
        {
            /// <summary>The hand-over of the staged file to the upload pipeline.</summary>
            public CommittedLease GrantedLease;
        }

        /// <summary>The Working folder staged files go to; null while the app has not opened it.</summary>
        private static Task<StorageFolder> ResolveWorkingFolderAsync()
        {
            return Task.FromResult(App.aWorkingFolder);
        }

        /// <summary>
        /// The proof of a stream's content from its position to its end: its length and SHA-256. A seekable stream is put
        /// back where it was, so it can be read again.
        /// </summary>
        private static string ProofsOf(Stream stream)
        {
            long start = stream.CanSeek ? stream.Position : 0;
            long length = 0;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    length += read;
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (stream.CanSeek)
                {
                    stream.Position = start;
                }
                return length.ToString(CultureInfo.InvariantCulture) + ":" + BitConverter.ToString(sha.Hash).Replace("-", string.Empty);
            }
        }

        /// <summary>Removes a staging temp file; one that cannot be removed now is left for the temp sweep.</summary>
        private static Task DeleteTempAsync(StorageFile file)
        {
            return CsjExport.DeleteIfExistsQuietlyAsync(file);
        }
    }

    /// <summary>Names the device connectors give the files they are still writing.</summary>
    internal static class IaDeviceDiscovery
    {
        /// <summary>The prefix of a CIRRUS file while it is being staged in the Working folder.</summary>
        public const string CirrusStagingTempPrefix = "~cirrus-staging-";
    }

    /// <summary>Paths inside the app's own data folder.</summary>
    internal static class SettingsUtilities
    {
        /// <summary>The full path of a file or folder relative to the app's data root (LocalState\unified-imaging).</summary>
        public static string GetLocalPath(string relative)
        {
            return Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, relative ?? string.Empty);
        }
    }

    /// <summary>Whether a staged copy is a whole DICOM file before it is given its working name.</summary>
    internal static class CloudFolderFixity
    {
        /// <summary>
        /// True when the stream (from its position) holds a whole DICOM Part 10 file: a 128-byte preamble, "DICM", and
        /// something after it. A seekable stream is put back where it was.
        /// </summary>
        public static async Task<bool> ProveAsync(Stream stream)
        {
            if (stream == null)
            {
                return false;
            }
            long start = stream.CanSeek ? stream.Position : 0;
            try
            {
                byte[] head = new byte[133];
                int total = 0;
                while (total < head.Length)
                {
                    int read = await stream.ReadAsync(head, total, head.Length - total).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    total += read;
                }
                return total == head.Length && head[128] == 'D' && head[129] == 'I' && head[130] == 'C' && head[131] == 'M';
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = start;
                }
            }
        }
    }

    /// <summary>Records a staged file's origin (the CIRRUS archive folder in use when it was staged).</summary>
    internal static class RevocationGeneration
    {
        /// <summary>
        /// Notes the archive folder the staged file came from, so the save and a later change of folder can tell which
        /// staged files came from which folder.
        /// </summary>
        public static void Capture(StorageFile staged)
        {
            if (staged == null)
            {
                return;
            }
            CaptureMgr.TrackWorkingFileOrigin(staged, staged.Name, ConfigService.GetCirrusArchiveGrantPath(), null);
        }
    }

    /// <summary>The hand-over of a staged file to the upload pipeline: the file and when it was handed over.</summary>
    internal sealed class CommittedLease
    {
        public StorageFile File { get; private set; }
        public DateTimeOffset CommittedUtc { get; private set; }

        /// <summary>Tells the capture pipeline the file has arrived in the Working folder (a pass runs for it).</summary>
        public static async Task<CommittedLease> ForCloudAsync(StorageFile staged)
        {
            await CaptureMgr.NoteWorkingArrivalAsync(staged).ConfigureAwait(false);
            return new CommittedLease { File = staged, CommittedUtc = DateTimeOffset.UtcNow };
        }
    }
}
