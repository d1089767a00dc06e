using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Publishes this app's health where the agent's ClientHealthReader reads it:
    /// LocalState\unified-imaging\client-status\client-status.json, one ClientHealthSnapshot
    /// (schema "1", all fourteen keys, enum words as text), replaced whole on every change and on every
    /// tick of the runtime coordinator's heartbeat, so the agent sees it fresh (stale after 90 s).
    /// </summary>
    internal sealed class ClientHealthService
    {
        public const string StatusFolderName = "client-status";
        public const string StatusFileName = "client-status.json";

        /// <summary>LocalSettings key of the "keep the app open" (supervision) choice.</summary>
        public const string SupervisionOverrideKey = "keepappopen";

        private static readonly TimeSpan LeftoverLifetime = TimeSpan.FromDays(1);
        private static readonly JsonSerializerSettings sJson = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Include
        };

        private static readonly Lazy<ClientHealthService> sInstance = new Lazy<ClientHealthService>(() => new ClientHealthService());

        private readonly SemaphoreSlim mWriteGate = new SemaphoreSlim(1, 1);
        private readonly object mSync = new object();
        private readonly ClientHealthSnapshot mSnapshot = new ClientHealthSnapshot();
        private string mFolderPath;

        public static ClientHealthService Instance
        {
            get { return sInstance.Value; }
        }

        /// <summary>Where the status file goes; the LocalState folder unless set (tests).</summary>
        internal string FolderPath
        {
            get { return mFolderPath ?? (mFolderPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, StatusFolderName)); }
            set { mFolderPath = value; }
        }

        public Task StartAsync(string activationSource)
        {
            return Update(s =>
            {
                s.ActivationSource = activationSource != null && activationSource.IndexOf("StartupTask", StringComparison.OrdinalIgnoreCase) >= 0
                    ? ClientActivationSource.StartupTask
                    : ClientActivationSource.Launch;
                s.LifecycleState = ClientLifecycleState.Starting;
                s.RuntimeState = ClientRuntimeState.Starting;
                s.StatusCode = ClientStatusCode.Starting;
            });
        }

        public Task PublishRunningAsync()
        {
            return Update(s =>
            {
                s.LifecycleState = ClientLifecycleState.Running;
                s.RuntimeState = ClientRuntimeState.Ready;
                if (s.StatusCode == ClientStatusCode.Starting || s.StatusCode == ClientStatusCode.Resuming)
                {
                    s.StatusCode = s.AuthState == ClientAuthState.Authenticated ? ClientStatusCode.RuntimeReady : ClientStatusCode.Starting;
                }
            });
        }

        public Task PublishAuthStateAsync(ClientAuthState authState, ClientStatusCode statusCode)
        {
            return Update(s =>
            {
                s.AuthState = authState;
                s.StatusCode = statusCode;
            });
        }

        /// <summary>Writes the current state again (fresh capture time, network and queue facts).</summary>
        public Task PublishCurrentAsync()
        {
            return Update(s => { });
        }

        public Task SuspendAsync()
        {
            return Update(s =>
            {
                s.LifecycleState = ClientLifecycleState.Suspended;
                s.StatusCode = ClientStatusCode.Suspending;
            });
        }

        public Task ResumeAsync()
        {
            return Update(s =>
            {
                s.ActivationSource = ClientActivationSource.Resume;
                s.LifecycleState = ClientLifecycleState.Running;
                s.StatusCode = ClientStatusCode.Resuming;
            });
        }

        /// <summary>Removes half-written status files a crash left behind.</summary>
        public Task PurgeExpiredStateAsync()
        {
            try
            {
                var folder = new DirectoryInfo(FolderPath);
                if (folder.Exists)
                {
                    foreach (FileInfo leftover in folder.GetFiles("*.tmp"))
                    {
                        if (DateTime.UtcNow - leftover.LastWriteTimeUtc > LeftoverLifetime)
                        {
                            leftover.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _ = App.AppendSupportDiagnosticAsync("ClientHealth", "Expired client-status leftovers not purged.", ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>The "keep the app open" choice: null when never made.</summary>
        public static bool? TryReadSupervisionOverride()
        {
            try
            {
                return App.mAppSettings.Values.TryGetValue(SupervisionOverrideKey, out object stored) && stored is bool value ? value : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>When each record of a queue folder (unsaved, uploading) was created.</summary>
        public static async Task<List<DateTimeOffset>> ListQueueRecordCreatedAsync(StorageFolder folder, string path)
        {
            var created = new List<DateTimeOffset>();
            if (folder == null)
            {
                folder = await ApplicationData.Current.LocalFolder.GetFolderAsync(Path.Combine(App.aAppDataRootPath, path));
            }
            foreach (StorageFile file in await folder.GetFilesAsync())
            {
                created.Add(file.DateCreated);
            }
            return created;
        }

        /// <summary>A copy of what was last published.</summary>
        internal ClientHealthSnapshot Current()
        {
            lock (mSync)
            {
                return JsonConvert.DeserializeObject<ClientHealthSnapshot>(JsonConvert.SerializeObject(mSnapshot, sJson), sJson);
            }
        }

        private async Task Update(Action<ClientHealthSnapshot> change)
        {
            lock (mSync)
            {
                change(mSnapshot);
            }

            // The whole state is serialized inside the write gate, so the last write is the newest state.
            await mWriteGate.WaitAsync().ConfigureAwait(false);
            try
            {
                string json;
                lock (mSync)
                {
                    mSnapshot.SchemaVersion = ClientHealthSnapshot.CurrentSchemaVersion;
                    mSnapshot.CapturedAtUtc = DateTimeOffset.UtcNow;
                    mSnapshot.ProcessId = Process.GetCurrentProcess().Id;
                    mSnapshot.PackageVersion = Version.TryParse(App.version, out _) ? App.version : null;
                    mSnapshot.NetworkState = App.IsConnectedToInternet() ? ClientNetworkState.InternetAvailable : ClientNetworkState.Offline;
                    PendingTrialQueueHealth queue = StorageMgr.GetExistingPendingTrialQueueHealth();
                    mSnapshot.PendingTrialSubjectCount = queue.SubjectCount;
                    mSnapshot.PendingTrialImageCount = queue.ImageCount;
                    json = JsonConvert.SerializeObject(mSnapshot, Formatting.Indented, sJson);
                }

                Directory.CreateDirectory(FolderPath);
                string path = Path.Combine(FolderPath, StatusFileName);
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, path, true);
            }
            catch (Exception ex)
            {
                _ = App.AppendSupportDiagnosticAsync("ClientHealth", "client-status.json not written.", ex);
            }
            finally
            {
                mWriteGate.Release();
            }
        }
    }
}
