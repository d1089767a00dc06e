using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>Reads the sign-in handshake files device computers wrote into an import folder, and reports each new one once.</summary>
    public static class DeviceSetupCheckReporter
    {
        /// <summary>Handshakes larger than this are listed without their text.</summary>
        private const ulong MaxContentBytes = 4096;

        private static readonly HashSet<string> sReported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The handshake files in <paramref name="folderPath"/> (none when the folder cannot be opened).</summary>
        public static async Task<List<DeviceCheckFile>> ReadAndReportAsync(string folderPath, string deviceNames)
        {
            var found = new List<DeviceCheckFile>();
            StorageFolder folder;
            try
            {
                folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is IOException)
            {
                return found;
            }

            foreach (StorageFile file in await folder.GetFilesAsync())
            {
                string computer;
                if (!DeviceSharing.TryParseHandshakeFileName(file.Name, out computer))
                    continue;
                try
                {
                    BasicProperties properties = await file.GetBasicPropertiesAsync();
                    string content = null;
                    if (properties.Size <= MaxContentBytes)
                    {
                        IBuffer buffer = await FileIO.ReadBufferAsync(file);
                        content = DeviceSetupCheckFiles.ContentFromBytes(buffer.ToArray());
                    }
                    found.Add(new DeviceCheckFile
                    {
                        FolderPath = folderPath,
                        Computer = computer,
                        WrittenUtc = properties.DateModified.ToUniversalTime(),
                        Content = content
                    });
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is UnauthorizedAccessException || ex is IOException)
                {
                    // Removed or locked while being read: not listed this time.
                }
            }

            foreach (DeviceCheckFile check in found)
            {
                bool first;
                lock (sReported)
                    first = sReported.Add(folderPath + "|" + check.Computer + "|" + check.WrittenUtc.UtcTicks.ToString(CultureInfo.InvariantCulture));
                if (first)
                    App.LogTelemetry("DeviceSetupCheckFound", null, new Dictionary<string, string>
                    {
                        { "devices", deviceNames ?? string.Empty },
                        { "computer", check.Computer },
                        { "written", check.WrittenUtc.ToString("o", CultureInfo.InvariantCulture) }
                    }, null);
            }
            return found;
        }
    }
}
