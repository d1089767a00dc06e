/*
 * Prepares and tracks a device-sharing setup by exchanging small files under the app's local data
 * folder with an outside helper and a per-user agent, and keeps sign-in passwords in the Windows
 * PasswordVault. WriteSetupFilesAsync stages the script, launcher and handover in the share-setup
 * folder. The helper's answers there (result.json, secret.txt, run-refused.json) are read back,
 * and the two Take methods delete their file once it matches the current run id. A separate
 * request/response pair, in the agent-pairing and agent-status folders, asks the agent to start
 * setup once its status file shows it as fresh. Most readers swallow exceptions and return null,
 * false or an empty list, so callers must treat those as "nothing yet".
 */
using System;
using LORVIDEX.Core.Hosting;
using LORVIDEX.Core.Ingest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
    internal static class DeviceSharingService
    {
        /// <summary>
        /// Vault user name that holds a password for an account that does not exist yet, kept apart
        /// from real account names.
        /// </summary>
        private const string PendingUserName = "pending-new-account";

        public static string SetupFolderPath => Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath,
            "share-setup");

        public static string ResultPath => Path.Combine(SetupFolderPath, "result.json");

        private static string AgentFolder(string name) => Path.Combine(ApplicationData.Current.LocalFolder.Path,
            App.aAppDataRootPath, name);

        /// <summary>
        /// Each call overwrites the three files from any earlier run, because every create uses
        /// ReplaceExisting. The launcher is returned so the caller can start it; the script and
        /// handover are only reached through the folder.
        /// </summary>
        public static async Task<StorageFile> WriteSetupFilesAsync(string inboxRoot,
            IReadOnlyList<string> folders, bool forNewAccount, string password, string account, string runId)
        {
            StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(App.aAppDataRootPath,
                CreationCollisionOption.OpenIfExists);
            folder = await folder.CreateFolderAsync("share-setup", CreationCollisionOption.OpenIfExists);
            // The settings worker and its launcher: ASCII, no BOM.
            StorageFile script = await folder.CreateFileAsync("Share-Inbox.ps1", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(script, System.Text.Encoding.ASCII.GetBytes(DeviceSharing.ScriptText));
            StorageFile launcher = await folder.CreateFileAsync("Set-Up-Sharing.cmd", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(launcher,
                System.Text.Encoding.ASCII.GetBytes(DeviceSharing.BuildLauncher(inboxRoot, folders, runId)));
            StorageFile handover = await folder.CreateFileAsync("handover.txt", CreationCollisionOption.ReplaceExisting);
            // GetBytes never emits the preamble even when the encoding is built with true, so the
            // BOM is prepended by hand on the next line. The handover is therefore UTF-8 with BOM,
            // unlike the two ASCII files above.
            byte[] body = new System.Text.UTF8Encoding(true)
                .GetBytes(DeviceSharing.BuildHandover(forNewAccount, password, account));
            byte[] file = new System.Text.UTF8Encoding(true).GetPreamble().Concat(body).ToArray();
            await FileIO.WriteBytesAsync(handover, file);
            return launcher;
        }

        /// <summary>
        /// The IPv4 addresses this PC currently has. Null when none is found or the host names cannot be read.
        /// </summary>
        public static List<string> CurrentIPv4Addresses()
        {
            // Callers get null, never an empty list: an empty result and a failure to enumerate
            // host names both end up as null.
            List<string> addresses = new List<string>();
            try
            {
                foreach (HostName name in NetworkInformation.GetHostNames())
                {
                    if (name.Type == HostNameType.Ipv4 && !string.IsNullOrEmpty(name.CanonicalName))
                    {
                        addresses.Add(name.CanonicalName);
                    }
                }
            }
            catch
            {
                return null;
            }
            return addresses.Count > 0 ? addresses : null;
        }

        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens, so each device has exactly one settings
        /// key.
        /// </summary>
        private static string HandedOutKey(System.Guid deviceId) => "DeviceShareHandedOut_" + deviceId.ToString("N");

        /// <summary>The share this PC has handed out to a device already, or null.</summary>
        public static string GetHandedOutPath(System.Guid deviceId)
        {
            object value;
            // A stored value that is not a string reads as null, the same as no entry.
            return ApplicationData.Current.LocalSettings.Values.TryGetValue(HandedOutKey(deviceId), out value)
                ? value as string : null;
        }

        /// <summary>
        /// An empty Guid is ignored rather than stored under a shared all-zero key. A null path is
        /// stored as an empty string, so the device then reads back "" instead of null.
        /// </summary>
        public static void SetHandedOutPath(System.Guid deviceId, string sharePath)
        {
            if (deviceId == System.Guid.Empty)
            {
                return;
            }
            ApplicationData.Current.LocalSettings.Values[HandedOutKey(deviceId)] = sharePath ?? string.Empty;
        }

        /// <summary>
        /// The setup folder, or its parent, when it is a reparse point; otherwise null.
        /// </summary>
        public static string LinkedSetupFolder()
        {
            try
            {
                // The setup folder is checked before its parent, so when both are reparse points
                // the setup folder itself is returned.
                foreach (string candidate in new[] { SetupFolderPath, Path.GetDirectoryName(SetupFolderPath) })
                {
                    if (Directory.Exists(candidate) &&
                        (File.GetAttributes(candidate) & System.IO.FileAttributes.ReparsePoint) != 0)
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The handover file holds the password text, so callers can remove it as soon as the
        /// helper no longer needs it.
        /// </summary>
        public static void DeleteHandover() => TryDelete(Path.Combine(SetupFolderPath, "handover.txt"));

        /// <summary>When the helper returned its result. Null when there is no result.</summary>
        public static System.DateTimeOffset? ResultWrittenAt()
        {
            try
            {
                // GetLastWriteTimeUtc already returns UTC, so pairing it with a zero offset keeps
                // the same instant.
                return File.Exists(ResultPath)
                    ? new System.DateTimeOffset(File.GetLastWriteTimeUtc(ResultPath),
                        System.TimeSpan.Zero)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public static ShareSetupResult ReadResult()
        {
            try
            {
                // A missing file, an unreadable file and an exception thrown while parsing all
                // give null.
                return File.Exists(ResultPath) ? DeviceSharing.ParseResult(File.ReadAllText(ResultPath)) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The helper's typed password for this run, or null until the helper has written it. Consumed once.
        /// </summary>
        public static string TakeTypedSecret(string runId)
        {
            // Expected layout: the first line is the run id and the second is the password;
            // anything after that is ignored.
            string path = Path.Combine(SetupFolderPath, "secret.txt");
            try
            {
                if (string.IsNullOrEmpty(runId) || !File.Exists(path))
                {
                    return null;
                }
                string[] lines = File.ReadAllLines(path);
                // A file left by another run stays in place, so it cannot be consumed under the
                // wrong id; DeleteStaleFiles removes it later. Example: with runId "abc" and a
                // file whose first line is "xyz", this returns null and keeps the file.
                if (lines.Length < 2 || !string.Equals(lines[0].Trim(), runId, System.StringComparison.Ordinal))
                {
                    return null;
                }
                // The file is deleted before the value is returned, so a second call for the same
                // run gets null. An empty second line still deletes the file but yields null.
                TryDelete(path);
                return lines[1].Length == 0 ? null : lines[1];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The helper's explanation that it did not start for this run, or null when there is none. Consumed once.
        /// </summary>
        public static string TakeRunRefused(string runId)
        {
            string path = Path.Combine(SetupFolderPath, "run-refused.json");
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                // A leading byte-order mark character is stripped first so the JSON parser sees
                // the opening brace.
                JObject body = JObject.Parse(File.ReadAllText(path).TrimStart('\uFEFF'));
                if (!string.Equals(body.Value<string>("RunId"), runId, System.StringComparison.Ordinal))
                {
                    return null;
                }
                TryDelete(path);
                // When the file matches but has no Reason, a generic explanation is returned, so a
                // match is never reported as null.
                return body.Value<string>("Reason") ?? "the setup did not start";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Remove files a previous run left behind: only those older than twenty minutes.
        /// </summary>
        public static void DeleteStaleFiles()
        {
            // Example: a file last written at 12:00 survives a cleanup at 12:19 and is removed at
            // 12:21. result.json, the script and the launcher are not touched here.
            System.DateTime cutoff = System.DateTime.UtcNow.AddMinutes(-20);
            foreach (string name in new[] { "handover.txt", "secret.txt", "run-refused.json" })
            {
                string path = Path.Combine(SetupFolderPath, name);
                try
                {
                    if (File.Exists(path) && File.GetLastWriteTimeUtc(path) < cutoff)
                    {
                        TryDelete(path);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Put the one-off password on the clipboard, kept out of clipboard history and not roamed to other devices
        /// where Windows supports it.
        /// </summary>
        public static void CopySecretText(string text)
        {
            DataPackage package = new DataPackage();
            package.SetText(text);
            // On an older Windows the method does not exist, so the plain call is used.
            if (Windows.Foundation.Metadata.ApiInformation.IsMethodPresent(
                "Windows.ApplicationModel.DataTransfer.Clipboard", "SetContentWithOptions"))
            {
                // Excluding the content from history and roaming keeps the password only in the
                // current clipboard, not in the history list or on other devices.
                Windows.ApplicationModel.DataTransfer.ClipboardContentOptions options =
                    new Windows.ApplicationModel.DataTransfer.ClipboardContentOptions { IsAllowedInHistory = false, IsRoamable = false };
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContentWithOptions(package, options);
            }
            else
            {
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            }
        }

        public static string GetPassword(string account)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return null;
            }
            try
            {
                // Retrieve throws when no credential exists for the resource and user, which the
                // catch turns into null. The account is trimmed, so " bob " and "bob" address the
                // same entry.
                PasswordCredential credential = new PasswordVault().Retrieve("DradeZa device share sign-in",
                    account.Trim());
                // A credential returned by Retrieve does not carry its password until
                // RetrievePassword is called.
                credential.RetrievePassword();
                return credential.Password;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any existing entry is removed first so the vault holds at most one password per account.
        /// A null or empty password only removes it, which is how ClearPendingNewPassword works.
        /// Exceptions from Add are not caught.
        /// </summary>
        public static void SetPassword(string account, string password)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return;
            }
            PasswordVault vault = new PasswordVault();
            RemoveIfPresent(vault, account.Trim());
            if (!string.IsNullOrEmpty(password))
            {
                vault.Add(new PasswordCredential("DradeZa device share sign-in", account.Trim(), password));
            }
        }

        /// <summary>
        /// Keep a password the user typed for a brand-new account until that account exists, under its own name.
        /// </summary>
        public static void SetPendingNewPassword(string password)
        {
            // Stored under the fixed placeholder user name, so only one pending new-account
            // password can exist at a time.
            SetPassword(PendingUserName, password);
        }

        public static string PeekPendingNewPassword()
        {
            return GetPassword(PendingUserName);
        }

        public static void ClearPendingNewPassword()
        {
            SetPassword(PendingUserName, null);
        }

        private static void RemoveIfPresent(PasswordVault vault, string user)
        {
            try
            {
                // Retrieve throws when the entry is absent; the empty catch makes removal a no-op
                // in that case.
                vault.Remove(vault.Retrieve("DradeZa device share sign-in", user));
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when the agent's status file advertises share setup and its recording time counts as connected.
        /// </summary>
        public static bool AgentCanStartSetup()
        {
            try
            {
                string path = Path.Combine(AgentFolder("agent-status"), "agent-status.json");
                if (!File.Exists(path))
                {
                    return false;
                }
                string body = File.ReadAllText(path);
                // The advertisement check comes first, so a status file from an agent that does
                // not offer share setup is rejected without parsing its time.
                if (!ShareSetupAgentChannel.AgentAdvertises(body))
                {
                    return false;
                }
                // Recency from the recording time, read as written rather than from the file's clock.
                System.DateTimeOffset captured;
                JObject document;
                // DateParseHandling.None keeps CapturedAtUtc as the exact string in the file.
                // Otherwise the reader would turn it into a DateTime and Value<string> would
                // reformat it, which could lose the offset before TryParse sees it.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None })
                {
                    document = JObject.Load(reader);
                }
                // A missing or unparseable CapturedAtUtc makes TryParse fail, so the result is
                // false rather than an exception.
                return System.DateTimeOffset.TryParse(document.Value<string>("CapturedAtUtc"),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out captured)
                    && AgentStatusFreshness.Classify(captured, System.DateTimeOffset.UtcNow)
                    == AgentStatusFreshnessState.Fresh;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Register a share-setup request for the per-user agent.
        /// </summary>
        public static async Task WriteAgentRequestAsync(string requestId)
        {
            // Only one request file exists at a time; a new request replaces the previous one. Its
            // timestamp is the current UTC time.
            StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(App.aAppDataRootPath,
                CreationCollisionOption.OpenIfExists);
            folder = await folder.CreateFolderAsync("agent-pairing", CreationCollisionOption.OpenIfExists);
            StorageFile request = await folder.CreateFileAsync("share-setup-request.json",
                CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(request,
                ShareSetupAgentChannel.BuildRequest(requestId, System.DateTimeOffset.UtcNow));
        }

        public static void DeleteAgentRequest() => TryDelete(Path.Combine(AgentFolder("agent-pairing"),
            "share-setup-request.json"));

        /// <summary>The agent's answer to this request, or null while it has not been given.</summary>
        public static ShareSetupAgentResponse ReadAgentResponse(string requestId)
        {
            try
            {
                string path = Path.Combine(AgentFolder("agent-status"), "share-setup-response.json");
                // The response lives in the agent's status folder, not next to the request, and
                // the request id is passed so the parser can match the answer to it.
                return File.Exists(path) ? ShareSetupAgentChannel.ParseResponse(File.ReadAllText(path), requestId)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every handshake file in a folder, each with its content when it is small enough to read. A folder the app
        /// cannot list yields an empty list.
        /// </summary>
        public static async Task<List<DeviceCheckFile>> ListHandshakesAsync(string folderPath)
        {
            List<DeviceCheckFile> files = new List<DeviceCheckFile>();
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return files;
            }
            try
            {
                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                // Only .txt files directly in the folder are listed. Bypassing the indexer lists
                // what is on disk even in folders that Windows Search does not index.
                QueryOptions options = new QueryOptions(CommonFileQuery.DefaultQuery, new[] { ".txt" })
                {
                    FolderDepth = FolderDepth.Shallow,
                    IndexerOption = IndexerOption.DoNotUseIndexer
                };
                foreach (StorageFile file in await folder.CreateFileQueryWithOptions(options).GetFilesAsync())
                {
                    string computer;
                    // Files whose names do not parse as handshake names are skipped entirely, so
                    // Computer is always set on every entry.
                    if (!DeviceSharing.TryParseHandshakeFileName(file.Name, out computer))
                    {
                        continue;
                    }
                    BasicProperties properties = await file.GetBasicPropertiesAsync();
                    files.Add(new DeviceCheckFile
                    {
                        FolderPath = folderPath,
                        Computer = computer,
                        WrittenUtc = properties.DateModified.ToUniversalTime(),
                        Content = await ReadCheckFileTextAsync(file, properties.Size)
                    });
                }
            }
            catch
            {
            }
            // If listing fails partway, the entries gathered before the failure are still
            // returned.
            return files;
        }

        private static async Task<string> ReadCheckFileTextAsync(StorageFile file, ulong size)
        {
            // Files over 4096 bytes are not read and get null content. Example: a 4096-byte file
            // is read, a 4097-byte file is not.
            if (size > 4096)
            {
                return null;
            }
            try
            {
                Windows.Storage.Streams.IBuffer buffer = await FileIO.ReadBufferAsync(file);
                byte[] bytes;
                Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(buffer, out bytes);
                // Conversion of the raw bytes to text, including any encoding handling, is left to
                // ContentFromBytes.
                return DeviceSetupCheckFiles.ContentFromBytes(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes quietly: a missing file, a locked file or a denied delete all leave the caller
        /// unaffected.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
