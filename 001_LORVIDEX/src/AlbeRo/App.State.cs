using System;
using System.Threading;
using Auth0.OidcClient;
using Auth0.SDK;
using Microsoft.WindowsAzure.MobileServices;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.UI.Xaml;

namespace AlbeRo
{
    /// <summary>
    /// The app's run-time state: the signed-in session, the LocalState folders and where the
    /// user is. None of it is persisted (the settings are, in App.Settings.cs).
    /// </summary>
    public sealed partial class App : Application
    {
        #region Session
        /// <summary>The API access token of the signed-in user (a JWT); null or empty when signed out.</summary>
        public static string aApiToken;

        /// <summary>The running app object.</summary>
        public static App Instance => Current as App;

        /// <summary>The token the app's integrations (worklist source, cloud API) are called with: the signed-in user's API token.</summary>
        public string GetIntegrationAppToken() => aApiToken;

        /// <summary>The signed-in user: identity token and claims ("name", "tenantid", "locationid", "tenantstatus").</summary>
        public static Auth0User aAuth0User;

        public static Auth0Client aAuth0Client;

        /// <summary>The tenant of the signed-in user; null when signed out.</summary>
        public static int? aTenantId;

        /// <summary>The tenant's status claim: 1 production, 2 pre-production.</summary>
        public static int aTenantStatus;

        public static MobileServiceUser aMobileServiceUser;

        private static MobileServiceClient sMobileService;

        /// <summary>The mobile-service client of the cloud API (at <see cref="aApiUrl"/>).</summary>
        public static MobileServiceClient aMobileService
        {
            get
            {
                MobileServiceClient client = Volatile.Read(ref sMobileService);
                if (client == null)
                {
                    Interlocked.CompareExchange(ref sMobileService, new MobileServiceClient(aApiUrl), null);
                    client = Volatile.Read(ref sMobileService);
                }
                return client;
            }
        }

        /// <summary>The app's version (major.minor.build.revision), set at launch from the package.</summary>
        public static string version = string.Empty;

        /// <summary>The page the main frame shows.</summary>
        public static Type aCurrentView;

        /// <summary>A session ran out mid-work: the sign-in page restores it silently before asking.</summary>
        public static bool aSessionRecoveryPending;

        /// <summary>When the user last pressed a key or touched the window.</summary>
        public static DateTimeOffset aLastUserInteractionUtc = DateTimeOffset.UtcNow;

        /// <summary>The cloud the app talks to, as the About box names it.</summary>
        public sealed class EnvironmentInfo
        {
            public string Name { get; set; }
            public string ApiUrl { get; set; }
            public bool IsProduction { get; set; }
        }

        /// <summary>The environment of <see cref="aApiUrl"/>: the production API, a local stand-in, or another host.</summary>
        public static EnvironmentInfo CurrentEnvironment
        {
            get
            {
                string apiUrl = aApiUrl ?? string.Empty;
                string host = Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri uri) ? uri.Host : apiUrl;
                bool production = host.EndsWith("vendor.example", StringComparison.OrdinalIgnoreCase)
                    && (host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) || host.StartsWith("api-", StringComparison.OrdinalIgnoreCase));
                string name = production
                    ? "Production"
                    : (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" ? "Local" : host);
                return new EnvironmentInfo { Name = name, ApiUrl = apiUrl, IsProduction = production };
            }
        }

        /// <summary>True when the app is not on the production cloud, so the About box names the environment.</summary>
        public static bool IsEnvDisplayed()
        {
            return !CurrentEnvironment.IsProduction;
        }

        /// <summary>True when the network reports internet access.</summary>
        public static bool IsConnectedToInternet()
        {
            try
            {
                ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
                return profile != null && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
            }
            catch
            {
                return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            }
        }

        /// <summary>True when the network is known to have no internet access.</summary>
        public static bool IsKnownOffline
        {
            get { return !IsConnectedToInternet(); }
        }
        #endregion

        #region LocalState folders
        /// <summary>
        /// The app's root inside its LocalState folder; the agent reads and writes the same tree
        /// (unified-imaging\agent-status, agent-pairing, client-status …).
        /// </summary>
        public const string aAppDataRootPath = "unified-imaging";

        public const string aImgInboxPath = "imginbox";
        public const string aUnsavedPath = "unsaved";
        public const string aWorkingPath = "working";
        public const string aUploadingPath = "uploading";
        public const string aDiagnosticsPath = "diagnostics";
        public const string aDicomStorePath = "dicom-store";

        /// <summary>Subfolders of the DICOM store folder.</summary>
        public const string aDicomStoreInstancesPath = "instances";
        public const string aDicomStoreIndexPath = "index";
        public const string aDicomStoreQuarantinePath = "quarantine";
        public const string aDicomStoreTempPath = "temp";

        /// <summary>The folders above, opened at launch.</summary>
        public static StorageFolder aImgInboxFolder;
        public static StorageFolder aUnsavedFolder;
        public static StorageFolder aWorkingFolder;
        public static StorageFolder aUploadingFolder;
        public static StorageFolder aDiagnosticsFolder;
        public static StorageFolder aDicomStoreFolder;
        public static StorageFolder aDicomStoreInstancesFolder;
        public static StorageFolder aDicomStoreIndexFolder;
        public static StorageFolder aDicomStoreQuarantineFolder;
        public static StorageFolder aDicomStoreTempFolder;

        /// <summary>The package's install folder.</summary>
        public static StorageFolder aAppFolder;

        /// <summary>The app's LocalCache folder (kept across updates, not roamed or backed up).</summary>
        public static StorageFolder mLocalCacheFolder
        {
            get { return ApplicationData.Current.LocalCacheFolder; }
        }

        /// <summary>The dispatcher queue of the main view's UI thread.</summary>
        public static Windows.System.DispatcherQueue MainDispatcher
        {
            get { return Windows.ApplicationModel.Core.CoreApplication.MainView.DispatcherQueue; }
        }

        /// <summary>The working folder's path, empty before the folders are opened.</summary>
        public static string TenantWorkingFolderPath
        {
            get { return aWorkingFolder?.Path ?? string.Empty; }
        }

        /// <summary>Serialises changes to the local configuration files.</summary>
        public static readonly SemaphoreSlim aUpdateConfigFileLock = new SemaphoreSlim(1, 1);

        /// <summary>Serialises work that must see the local queue frozen (not changing under it).</summary>
        public static readonly SemaphoreSlim aFrozenCoordinationLock = new SemaphoreSlim(1, 1);
        #endregion
    }
}
