using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The DICOM part of the settings: this node's AE title, port and IPv6 choice, and the registries kept beside
    /// them (remote AEs, DICOMweb endpoints, automation rules and profiles, worklist presets), each stored as JSON
    /// in the app's LocalSettings under its own key, and read back by the DICOM services that use them.
    /// </summary>
    public static partial class ConfigService
    {
        public const string DICOM_AETITLE_TOKEN = "dicomaetitle";
        public const string DICOM_PORT_TOKEN = "dicomport";
        public const string DICOM_USE_IPV6 = "dicomuseipv6";
        public const string DICOM_CLOUD_QUERY_RETRIEVE_DISCOVERY_TOKEN = "dicomcloudqueryretrievediscovery";
        public const string DICOM_CLOUD_QUERY_RETRIEVE_MATERIALIZATION_TOKEN = "dicomcloudqueryretrievematerialization";
        private const string DICOM_REMOTE_AES_TOKEN = "dicomremoteapplicationentities";
        private const string DICOM_WEB_ENDPOINTS_TOKEN = "dicomwebendpoints";
        private const string DICOM_AUTOMATION_RULES_TOKEN = "dicomautomationrules";
        private const string DICOM_AUTOMATION_PROFILES_TOKEN = "dicomautomationprofiles";
        private const string DICOM_MWL_PRESETS_TOKEN = "dicommwlpresets";
        private const string DICOM_ACTIVE_MWL_PRESET_TOKEN = "dicomactivemwlpreset";
        private const string DICOM_STORAGE_CONFIRMATION_REQUESTS_TOKEN = "dicomstorageconfirmationrequests";
        private const string DEFAULT_LOCATION_ID_TOKEN = "defaultlocationid";

        public const string SOURCE_VERIFICATION_STATUS_PASSED = "verified";
        public const string SOURCE_VERIFICATION_STATUS_FAILED = "verification-failed";

        private static readonly object sDicomRegistryLock = new object();

        /// <summary>The DICOM settings as last loaded (GetDicomSettings / LoadDicomSettings) and edited by the settings page.</summary>
        public static DicomSettings dicomSettings;

        /// <summary>The app's settings container, where every value below is kept.</summary>
        public static ApplicationDataContainer mAppSettings => App.mAppSettings;

        /// <summary>Loads the DICOM settings afresh from the stored values (the start chain calls this before the receiver starts).</summary>
        public static async Task<DicomSettings> LoadDicomSettings()
        {
            dicomSettings = null;
            return await GetDicomSettings();
        }

        /// <summary>Stores the current DICOM settings (AE title, port, IPv6, registries, cloud switches).</summary>
        public static void SaveDicomSettings()
        {
            if (dicomSettings == null)
            {
                return;
            }

            SetValue(DICOM_AETITLE_TOKEN, dicomSettings.AETitle ?? string.Empty);
            SetValue(DICOM_PORT_TOKEN, dicomSettings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SetValue(DICOM_USE_IPV6, dicomSettings.UseIpv6 ? "true" : "false");
            SetValue(DICOM_CLOUD_QUERY_RETRIEVE_DISCOVERY_TOKEN, dicomSettings.EnableCloudQueryRetrieveDiscovery ? "true" : "false");
            SetValue(DICOM_CLOUD_QUERY_RETRIEVE_MATERIALIZATION_TOKEN, dicomSettings.EnableCloudQueryRetrieveMaterialization ? "true" : "false");
            lock (sDicomRegistryLock)
            {
                SaveList(DICOM_REMOTE_AES_TOKEN, dicomSettings.RemoteApplicationEntities);
                SaveList(DICOM_WEB_ENDPOINTS_TOKEN, dicomSettings.DicomWebEndpoints);
                SaveList(DICOM_AUTOMATION_RULES_TOKEN, dicomSettings.AutomationRules);
                SaveList(DICOM_AUTOMATION_PROFILES_TOKEN, dicomSettings.AutomationProfiles);
                SaveList(DICOM_MWL_PRESETS_TOKEN, dicomSettings.MwlPresets);
                SetValue(DICOM_ACTIVE_MWL_PRESET_TOKEN, dicomSettings.ActiveMwlPresetId ?? string.Empty);
            }
        }

        /// <summary>The stored text of a DICOM setting (null when none is stored); trimmed when asked.</summary>
        public static string GetPersistedDicomSettingValue(string key, bool trim)
        {
            string value = GetValue(key);
            return trim ? value?.Trim() : value;
        }

        public static bool IsCloudQueryRetrieveDiscoveryEnabled() => CurrentDicomSettings().EnableCloudQueryRetrieveDiscovery;

        public static bool IsCloudQueryRetrieveMaterializationEnabled() => CurrentDicomSettings().EnableCloudQueryRetrieveMaterialization;

        /// <summary>The location to use when none is chosen: the one stored as default, else the one given (which is then stored).</summary>
        public static string RestoreDefaultLocationId(string locationId)
        {
            string stored = GetValue(DEFAULT_LOCATION_ID_TOKEN);
            if (string.IsNullOrWhiteSpace(locationId))
            {
                return string.IsNullOrWhiteSpace(stored) ? locationId : stored;
            }

            if (!string.Equals(stored, locationId, StringComparison.Ordinal))
            {
                SetValue(DEFAULT_LOCATION_ID_TOKEN, locationId);
            }

            return locationId;
        }

        public static string LoadStorageConfirmationRequestsJson() => GetValue(DICOM_STORAGE_CONFIRMATION_REQUESTS_TOKEN) ?? string.Empty;

        public static void SaveStorageConfirmationRequestsJson(string json) => SetValue(DICOM_STORAGE_CONFIRMATION_REQUESTS_TOKEN, json ?? string.Empty);

        public static void LogTrace(string message)
        {
            System.Diagnostics.Debug.WriteLine("ConfigService: " + message);
        }

        public static void LogException(string message, Exception exc)
        {
            Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), exc?.ToString() ?? string.Empty, message);
        }

        #region remote application entities
        public static List<DicomRemoteApplicationEntity> LoadPersistedDicomRemoteApplicationEntities(bool fresh) => LoadList<DicomRemoteApplicationEntity>(DICOM_REMOTE_AES_TOKEN);

        public static IReadOnlyList<DicomRemoteApplicationEntity> GetRegisteredDicomRemoteApplicationEntities()
        {
            lock (sDicomRegistryLock)
            {
                return (CurrentDicomSettings().RemoteApplicationEntities ?? new List<DicomRemoteApplicationEntity>()).ToList();
            }
        }

        public static DicomRemoteApplicationEntity GetRegisteredDicomRemoteApplicationEntity(string aeTitle)
        {
            string wanted = aeTitle?.Trim();
            if (string.IsNullOrEmpty(wanted))
            {
                return null;
            }

            return GetRegisteredDicomRemoteApplicationEntities()
                .FirstOrDefault(e => string.Equals(e?.AETitle?.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds or replaces a remote AE (found by its previous AE title, else its own), and stores the registry.</summary>
        public static DicomRemoteApplicationEntity UpsertRegisteredDicomRemoteApplicationEntity(DicomRemoteApplicationEntity entity, string previousAeTitle)
        {
            if (entity == null || string.IsNullOrWhiteSpace(entity.AETitle))
            {
                throw new ArgumentException("A remote DICOM source needs an AE title.", nameof(entity));
            }

            entity.AETitle = entity.AETitle.Trim();
            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                var list = settings.RemoteApplicationEntities ?? (settings.RemoteApplicationEntities = new List<DicomRemoteApplicationEntity>());
                string key = string.IsNullOrWhiteSpace(previousAeTitle) ? entity.AETitle : previousAeTitle.Trim();
                list.RemoveAll(e => e != null && (string.Equals(e.AETitle?.Trim(), key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.AETitle?.Trim(), entity.AETitle, StringComparison.OrdinalIgnoreCase)));
                list.Add(entity);
                SaveList(DICOM_REMOTE_AES_TOKEN, list);
            }

            return entity;
        }

        public static bool AnswersStorageCommitmentCallback(DicomRemoteApplicationEntity entity) =>
            entity != null && HasService(entity.AllowedServices, "storage-commitment-callback");

        public static bool TryResolveEnabledDicomRemoteQuerySource(string aeTitle, out DicomRemoteApplicationEntity entity, out string resolvedAeTitle)
        {
            bool ok = TryResolveEnabledRemote(aeTitle, "remote-query", out entity, out string failure);
            resolvedAeTitle = ok ? entity.AETitle : failure;
            return ok;
        }

        /// <summary>As above, for the query model asked ("patient-root"/"study-root"); periodId tells the failure when there is one.</summary>
        public static bool TryResolveEnabledDicomRemoteQuerySource(string aeTitle, string queryModel, out DicomRemoteApplicationEntity entity, out string periodId)
        {
            bool ok = TryResolveEnabledRemote(aeTitle, "remote-query", out entity, out string failure);
            periodId = ok ? (string.IsNullOrWhiteSpace(queryModel) ? "study-root" : queryModel.Trim().ToLowerInvariant()) : failure;
            return ok;
        }

        public static bool TryResolveEnabledDicomRemoteRetrieveSource(string aeTitle, out DicomRemoteApplicationEntity entity, out string failure) =>
            TryResolveEnabledRemote(aeTitle, "remote-retrieve", out entity, out failure);

        public static bool TryResolveEnabledDicomRemoteMoveSource(string aeTitle, out DicomRemoteApplicationEntity entity, out string displayName)
        {
            bool ok = TryResolveEnabledRemote(aeTitle, "remote-retrieve", out entity, out string failure);
            displayName = ok ? (string.IsNullOrWhiteSpace(entity.FriendlyName) ? entity.AETitle : entity.FriendlyName) : failure;
            return ok;
        }

        public static bool TryResolveEnabledDicomRemoteWorklistSource(string aeTitle, out DicomRemoteApplicationEntity entity, out string resolvedAeTitle)
        {
            bool ok = TryResolveEnabledRemote(aeTitle, "remote-mwl", out entity, out string failure);
            resolvedAeTitle = ok ? entity.AETitle : failure;
            return ok;
        }

        public static bool TryResolveEnabledDicomMoveDestination(string aeTitle, out DicomRemoteApplicationEntity entity, out string failure) =>
            TryResolveEnabledRemote(aeTitle, "move-destination", out entity, out failure);

        /// <summary>
        /// The AE storage commitment reports go to; refused, <paramref name="failure"/> is the reason as the refusal records it
        /// ("destination-not-registered", "destination-disabled", "destination-offline", "destination-service-not-allowed").
        /// </summary>
        public static bool TryResolveEnabledDicomStorageCommitmentCallbackDestination(string aeTitle, out DicomRemoteApplicationEntity entity, out string failure) =>
            TryResolveEnabledRemote(aeTitle, "storage-commitment-callback", out entity, out _, out failure);

        private static bool TryResolveEnabledRemote(string aeTitle, string service, out DicomRemoteApplicationEntity entity, out string failure) =>
            TryResolveEnabledRemote(aeTitle, service, out entity, out failure, out _);

        private static bool TryResolveEnabledRemote(string aeTitle, string service, out DicomRemoteApplicationEntity entity, out string failure, out string reason)
        {
            entity = GetRegisteredDicomRemoteApplicationEntity(aeTitle);
            if (entity == null)
            {
                failure = "No remote DICOM source is registered with AE title '" + (aeTitle ?? string.Empty).Trim() + "'.";
                reason = "destination-not-registered";
                return false;
            }

            if (!entity.IsEnabled || entity.IsMarkedOffline)
            {
                failure = "The remote DICOM source '" + entity.AETitle + "' is turned off.";
                reason = !entity.IsEnabled ? "destination-disabled" : "destination-offline";
                entity = null;
                return false;
            }

            if (!HasService(entity.AllowedServices, service))
            {
                failure = "The remote DICOM source '" + entity.AETitle + "' is not allowed to do " + service + ".";
                reason = "destination-service-not-allowed";
                entity = null;
                return false;
            }

            failure = null;
            reason = null;
            return true;
        }
        #endregion

        #region DICOMweb endpoints
        public static List<DicomWebEndpoint> LoadPersistedDicomWebEndpoints(bool fresh) => LoadList<DicomWebEndpoint>(DICOM_WEB_ENDPOINTS_TOKEN);

        public static IReadOnlyList<DicomWebEndpoint> GetRegisteredDicomWebEndpoints()
        {
            lock (sDicomRegistryLock)
            {
                return (CurrentDicomSettings().DicomWebEndpoints ?? new List<DicomWebEndpoint>()).ToList();
            }
        }

        public static DicomWebEndpoint GetRegisteredDicomWebEndpoint(string endpointId)
        {
            string wanted = endpointId?.Trim();
            return string.IsNullOrEmpty(wanted) ? null : GetRegisteredDicomWebEndpoints()
                .FirstOrDefault(e => string.Equals(e?.EndpointId?.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        }

        public static DicomWebEndpoint UpsertRegisteredDicomWebEndpoint(DicomWebEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            if (string.IsNullOrWhiteSpace(endpoint.EndpointId))
            {
                endpoint.EndpointId = Guid.NewGuid().ToString("N");
            }

            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                var list = settings.DicomWebEndpoints ?? (settings.DicomWebEndpoints = new List<DicomWebEndpoint>());
                list.RemoveAll(e => e != null && string.Equals(e.EndpointId, endpoint.EndpointId, StringComparison.OrdinalIgnoreCase));
                list.Add(endpoint);
                SaveList(DICOM_WEB_ENDPOINTS_TOKEN, list);
            }

            return endpoint;
        }

        /// <summary>True when the endpoint is registered, turned on and allows the service ("qido-rs", "wado-rs" …).</summary>
        public static bool TryResolveEnabledDicomWebEndpoint(string endpointId, string serviceKind, out DicomWebEndpoint endpoint, out string failure)
        {
            endpoint = GetRegisteredDicomWebEndpoint(endpointId);
            if (endpoint == null)
            {
                failure = "No DICOMweb endpoint is registered as '" + (endpointId ?? string.Empty).Trim() + "'.";
                return false;
            }

            if (!endpoint.IsEnabled)
            {
                failure = "The DICOMweb endpoint '" + endpoint.EndpointId + "' is turned off.";
                endpoint = null;
                return false;
            }

            if (!string.IsNullOrWhiteSpace(serviceKind) && !HasService(endpoint.AllowedServices, serviceKind))
            {
                failure = "The DICOMweb endpoint '" + endpoint.EndpointId + "' does not allow " + serviceKind + ".";
                endpoint = null;
                return false;
            }

            failure = null;
            return true;
        }
        #endregion

        #region automation rules and profiles
        public static List<DicomAutomationRule> LoadPersistedDicomAutomationRules(bool fresh) => LoadList<DicomAutomationRule>(DICOM_AUTOMATION_RULES_TOKEN);

        public static List<DicomAutomationProfile> LoadPersistedDicomAutomationProfiles(bool fresh) => LoadList<DicomAutomationProfile>(DICOM_AUTOMATION_PROFILES_TOKEN);

        public static DicomAutomationRule UpsertRegisteredDicomAutomationRule(DicomAutomationRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            if (string.IsNullOrWhiteSpace(rule.RuleId))
            {
                rule.RuleId = Guid.NewGuid().ToString("N");
            }

            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                var list = settings.AutomationRules ?? (settings.AutomationRules = new List<DicomAutomationRule>());
                list.RemoveAll(r => r != null && string.Equals(r.RuleId, rule.RuleId, StringComparison.OrdinalIgnoreCase));
                list.Add(rule);
                SaveList(DICOM_AUTOMATION_RULES_TOKEN, list);
            }

            return rule;
        }

        public static bool RemoveRegisteredDicomAutomationRule(string ruleId)
        {
            lock (sDicomRegistryLock)
            {
                var list = CurrentDicomSettings().AutomationRules;
                if (list == null || list.RemoveAll(r => r != null && string.Equals(r.RuleId, ruleId, StringComparison.OrdinalIgnoreCase)) == 0)
                {
                    return false;
                }

                SaveList(DICOM_AUTOMATION_RULES_TOKEN, list);
                return true;
            }
        }

        public static DicomAutomationProfile UpsertRegisteredDicomAutomationProfile(DicomAutomationProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            if (string.IsNullOrWhiteSpace(profile.ProfileId))
            {
                profile.ProfileId = Guid.NewGuid().ToString("N");
            }

            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                var list = settings.AutomationProfiles ?? (settings.AutomationProfiles = new List<DicomAutomationProfile>());
                list.RemoveAll(p => p != null && string.Equals(p.ProfileId, profile.ProfileId, StringComparison.OrdinalIgnoreCase));
                list.Add(profile);
                SaveList(DICOM_AUTOMATION_PROFILES_TOKEN, list);
            }

            return profile;
        }
        #endregion

        #region worklist presets
        public static List<DicomMwlPreset> LoadPersistedDicomMwlPresets(bool fresh) => LoadList<DicomMwlPreset>(DICOM_MWL_PRESETS_TOKEN);

        public static string LoadPersistedActiveDicomMwlPresetId(bool fresh) => GetValue(DICOM_ACTIVE_MWL_PRESET_TOKEN);

        /// <summary>The worklist preset in use: the active one when it is stored and turned on, else null (the default worklist).</summary>
        public static DicomMwlPreset GetActiveDicomMwlPreset()
        {
            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                string id = settings.ActiveMwlPresetId;
                return string.IsNullOrWhiteSpace(id) ? null : settings.MwlPresets?
                    .FirstOrDefault(p => p != null && p.IsEnabled && string.Equals(p.PresetId, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static void SetActiveDicomMwlPreset(string presetId)
        {
            lock (sDicomRegistryLock)
            {
                CurrentDicomSettings().ActiveMwlPresetId = presetId?.Trim() ?? string.Empty;
                SetValue(DICOM_ACTIVE_MWL_PRESET_TOKEN, CurrentDicomSettings().ActiveMwlPresetId);
            }
        }

        public static DicomMwlPreset UpsertCustomDicomMwlPreset(DicomMwlPreset preset)
        {
            if (preset == null)
            {
                throw new ArgumentNullException(nameof(preset));
            }

            if (string.IsNullOrWhiteSpace(preset.PresetId))
            {
                preset.PresetId = Guid.NewGuid().ToString("N");
            }

            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                var list = settings.MwlPresets ?? (settings.MwlPresets = new List<DicomMwlPreset>());
                var old = list.FirstOrDefault(p => p != null && string.Equals(p.PresetId, preset.PresetId, StringComparison.OrdinalIgnoreCase));
                if (old != null && preset.CallingAeRules == null)
                {
                    preset.CallingAeRules = old.CallingAeRules;
                }

                list.Remove(old);
                list.Add(preset);
                SaveList(DICOM_MWL_PRESETS_TOKEN, list);
            }

            return preset;
        }

        public static bool DeleteCustomDicomMwlPreset(string presetId)
        {
            lock (sDicomRegistryLock)
            {
                var settings = CurrentDicomSettings();
                if (settings.MwlPresets == null || settings.MwlPresets.RemoveAll(p => p != null && string.Equals(p.PresetId, presetId, StringComparison.OrdinalIgnoreCase)) == 0)
                {
                    return false;
                }

                SaveList(DICOM_MWL_PRESETS_TOKEN, settings.MwlPresets);
                if (string.Equals(settings.ActiveMwlPresetId, presetId, StringComparison.OrdinalIgnoreCase))
                {
                    settings.ActiveMwlPresetId = string.Empty;
                    SetValue(DICOM_ACTIVE_MWL_PRESET_TOKEN, string.Empty);
                }

                return true;
            }
        }

        /// <summary>Adds or replaces one calling-AE rule of a stored preset (found by its RuleId, else its calling AE title).</summary>
        public static DicomMwlCallingAeRule UpsertDicomMwlCallingAeRule(string presetId, DicomMwlCallingAeRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            lock (sDicomRegistryLock)
            {
                var preset = CurrentDicomSettings().MwlPresets?
                    .FirstOrDefault(p => p != null && string.Equals(p.PresetId, presetId, StringComparison.OrdinalIgnoreCase));
                if (preset == null)
                {
                    throw new InvalidOperationException("No worklist preset '" + presetId + "' is stored.");
                }

                if (string.IsNullOrWhiteSpace(rule.RuleId))
                {
                    rule.RuleId = Guid.NewGuid().ToString("N");
                }

                var rules = preset.CallingAeRules ?? (preset.CallingAeRules = new List<DicomMwlCallingAeRule>());
                rules.RemoveAll(r => r != null && (string.Equals(r.RuleId, rule.RuleId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.CallingAETitle?.Trim(), rule.CallingAETitle?.Trim(), StringComparison.OrdinalIgnoreCase)));
                rules.Add(rule);
                SaveList(DICOM_MWL_PRESETS_TOKEN, CurrentDicomSettings().MwlPresets);
            }

            return rule;
        }
        #endregion

        #region this computer
        public static string GetComputerName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        public static string GetHostName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (SocketException)
            {
                return GetComputerName();
            }
        }

        /// <summary>This PC's own (non-loopback, up) IPv4 and IPv6 addresses, IPv4 first.</summary>
        public static List<string> GetLocalIpAddresses()
        {
            var result = new List<IPAddress>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    result.AddRange(nic.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                        .Where(a => !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal));
                }
            }
            catch (NetworkInformationException)
            {
            }

            return result.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).Select(a => a.ToString()).Distinct().ToList();
        }

        /// <summary>This node's AE title as the DICOM settings hold it.</summary>
        public static string GetLocalAETitle() => CurrentDicomSettings().AETitle ?? string.Empty;

        public static string GetAppPackageName()
        {
            try
            {
                return Windows.ApplicationModel.Package.Current.Id.FamilyName;
            }
            catch (InvalidOperationException)
            {
                return "LORVIDEX";
            }
        }
        #endregion

        #region stored values
        private static DicomSettings CurrentDicomSettings()
        {
            if (dicomSettings == null)
            {
                GetDicomSettings().GetAwaiter().GetResult();
            }

            return dicomSettings;
        }

        private static bool HasService(List<string> services, string service) =>
            services != null && services.Any(s => string.Equals(s?.Trim(), service, StringComparison.OrdinalIgnoreCase));

        private static List<T> LoadList<T>(string key)
        {
            string json = GetValue(key);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<T>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
            }
            catch (JsonException ex)
            {
                LogException("Stored " + key + " could not be read", ex);
                return new List<T>();
            }
        }

        private static void SaveList<T>(string key, List<T> list) => SetValue(key, JsonConvert.SerializeObject(list ?? new List<T>()));

        private static string GetValue(string key) => App.ReadSettingText(key);

        private static void SetValue(string key, string value) => App.WriteSettingText(key, value);
        #endregion
    }
}
