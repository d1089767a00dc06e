using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using LORVIDEX.Core.Trial;
using LORVIDEX.Core.Zenlelio;
using Newtonsoft.Json;
using Windows.Storage;
using Windows.UI.Xaml;

namespace AlbeRo
{
    /// <summary>
    /// The app's persisted settings. Each is a property over the app's LocalSettings
    /// (ApplicationData.Current.LocalSettings), under the key the settings pages write
    /// (mAppSettings.Values["key"]): the first read loads the stored value (or the default when
    /// none is stored), and every assignment stores the new value. Where LocalSettings cannot be
    /// reached (no package identity, as in tests) the values live in memory only.
    /// </summary>
    public sealed partial class App : Application
    {
        private static readonly ConcurrentDictionary<string, object> sSettingValues = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        private static int sLocalSettingsUnavailable;

        /// <summary>The app's LocalSettings container, where every setting below is kept.</summary>
        public static ApplicationDataContainer mAppSettings
        {
            get { return ApplicationData.Current.LocalSettings; }
        }

        #region Connectors
        public static bool aImageNet5ConnectorEnabled { get { return GetBool("imagenet5connectorenabled", false); } set { SetSwitch("imagenet5connectorenabled", value); } }
        public static bool aImageNet5OctEnabled { get { return GetBool("imagenet5octenabled", false); } set { SetSwitch("imagenet5octenabled", value); } }
        public static string aImageNet5Server { get { return GetString("imagenet5server", string.Empty); } set { SetSetting("imagenet5server", value); } }
        public static string aImageNet5Database { get { return GetString("imagenet5database", string.Empty); } set { SetSetting("imagenet5database", value); } }
        public static string aImageNet5Login { get { return GetString("imagenet5login", string.Empty); } set { SetSetting("imagenet5login", value); } }
        /// <summary>"sql" or "windows".</summary>
        public static string aImageNet5AuthMode { get { return GetString("imagenet5authmode", "sql"); } set { SetSetting("imagenet5authmode", value); } }
        public static string aImageNet5BackfillWindow { get { return GetString("imagenet5backfillwindow", "today"); } set { SetSetting("imagenet5backfillwindow", value); } }
        /// <summary>The IMAGEnet 5 history window (the setting above, as the poll reads it).</summary>
        public static string ImageNet5BackfillWindow { get { return aImageNet5BackfillWindow; } }
        public static string aImageNet5OctArchiveFolder { get { return GetString("imagenet5octarchivefolder", string.Empty); } set { SetSetting("imagenet5octarchivefolder", value); } }
        /// <summary>"lossless", "baseline" or "raw".</summary>
        public static string aImageNet5OctEncoding { get { return GetString("imagenet5octencoding", "lossless"); } set { SetSetting("imagenet5octencoding", value); } }
        /// <summary>Frames averaged into each OCT frame: 0 (none), 2 or 3.</summary>
        public static int aImageNet5OctAveraging { get { return GetInt("imagenet5octaveraging", 0); } set { SetSetting("imagenet5octaveraging", value); } }
        public static int aImageNet5OctJpegQuality { get { return GetInt("imagenet5octjpegquality", 90); } set { SetSetting("imagenet5octjpegquality", value); } }

        public static bool aOptosLocalConnectorEnabled { get { return GetBool("optoslocalconnectorenabled", false); } set { SetSwitch("optoslocalconnectorenabled", value); } }
        public static string aOptosLocalBackfillWindow { get { return GetString("optoslocalbackfillwindow", "today"); } set { SetSetting("optoslocalbackfillwindow", value); } }
        public static bool aOptosLocalBackfillEnabled { get { return GetBool("optoslocalbackfillenabled", true); } set { SetSetting("optoslocalbackfillenabled", value); } }
        public static string aOptosLocalDiscoveryMode { get { return GetString("optoslocaldiscoverymode", string.Empty); } set { SetSetting("optoslocaldiscoverymode", value); } }

        /// <summary>How often a long Optos pass reports that it is still alive: well inside the watchdog's stall threshold.</summary>
        public static readonly TimeSpan aOptosLocalMidPassHeartbeatInterval = TimeSpan.FromMinutes(1);

        public static bool aOptosAdvanceConnectorEnabled { get { return GetBool("optosadvanceconnectorenabled", false); } set { SetSwitch("optosadvanceconnectorenabled", value); } }
        public static string aOptosAdvanceBackfillWindow { get { return GetString("optosadvancebackfillwindow", "today"); } set { SetSetting("optosadvancebackfillwindow", value); } }
        public static bool aOptosAdvanceBackfillEnabled { get { return GetBool("optosadvancebackfillenabled", true); } set { SetSetting("optosadvancebackfillenabled", value); } }
        public static string aOptosAdvanceIndexServer { get { return GetString("optosadvanceindexserver", string.Empty); } set { SetSetting("optosadvanceindexserver", value); } }
        public static string aOptosAdvanceIndexDatabase { get { return GetString("optosadvanceindexdatabase", string.Empty); } set { SetSetting("optosadvanceindexdatabase", value); } }
        public static string aOptosAdvanceIndexLogin { get { return GetString("optosadvanceindexlogin", string.Empty); } set { SetSetting("optosadvanceindexlogin", value); } }
        /// <summary>"sql" or "windows".</summary>
        public static string aOptosAdvanceIndexAuthMode { get { return GetString("optosadvanceindexauth", "sql"); } set { SetSetting("optosadvanceindexauth", value); } }
        /// <summary>How many history copies the Optos Advance walk may keep waiting in the working folder at once.</summary>
        public static int aOptosAdvanceMaxHistoryInWorking { get { return GetInt("optosadvancemaxhistoryinworking", 20); } set { SetSetting("optosadvancemaxhistoryinworking", value); } }

        public static bool aCellChekConnectorEnabled { get { return GetBool("cellchekconnectorenabled", false); } set { SetSwitch("cellchekconnectorenabled", value); } }
        public static string aCellChekBackfillWindow { get { return GetString("cellchekbackfillwindow", "today"); } set { SetSetting("cellchekbackfillwindow", value); } }
        public static bool aOctronConnectorEnabled { get { return GetBool("octronconnectorenabled", false); } set { SetSetting("octronconnectorenabled", value); } }

        public static bool aEyeSuiteConnectorEnabled { get { return GetBool("eyesuiteconnectorenabled", false); } set { SetSwitch("eyesuiteconnectorenabled", value); } }
        public static string aEyeSuiteBackfillWindow { get { return GetString("eyesuitebackfillwindow", "today"); } set { SetSetting("eyesuitebackfillwindow", value); } }
        public static string aEyeSuiteHost { get { return GetString("eyesuitehost", string.Empty); } set { SetSetting("eyesuitehost", value); } }
        public static string aEyeSuitePort { get { return GetString("eyesuiteport", string.Empty); } set { SetSetting("eyesuiteport", value); } }
        public static string aEyeSuiteDatabase { get { return GetString("eyesuitedatabase", string.Empty); } set { SetSetting("eyesuitedatabase", value); } }
        public static string aEyeSuiteUser { get { return GetString("eyesuiteuser", string.Empty); } set { SetSetting("eyesuiteuser", value); } }

        public static bool aCirrusConnectorEnabled { get { return GetBool("cirrusconnectorenabled", false); } set { SetSwitch("cirrusconnectorenabled", value); } }
        public static string aCirrusBackfillWindow { get { return GetString("cirrusbackfillwindow", "today"); } set { SetSetting("cirrusbackfillwindow", value); } }
        /// <summary>Whether CIRRUS report pages are sent at all; the two below choose which.</summary>
        public static bool aCirrusReportPages { get { return GetBool("cirrusreportpages", false); } set { SetSetting("cirrusreportpages", value); } }
        public static bool aCirrusReportOpticDisc { get { return GetBool("cirrusreportopticdisc", true); } set { SetSetting("cirrusreportopticdisc", value); } }
        public static bool aCirrusReportPachymetry { get { return GetBool("cirrusreportpachymetry", true); } set { SetSetting("cirrusreportpachymetry", value); } }

        public static bool aHeyexConnectorEnabled { get { return GetBool("heyexconnectorenabled", false); } set { SetSwitch("heyexconnectorenabled", value); } }
        /// <summary>"new" or "all".</summary>
        public static string aHeyexBackfillMode { get { return GetString("heyexbackfillmode", "new"); } set { SetSetting("heyexbackfillmode", value); } }
        public static bool aHeyexPatientGatewayEnabled { get { return GetBool("heyexpatientgatewayenabled", false); } set { SetSetting("heyexpatientgatewayenabled", value); } }
        public static bool aHeyexHideImported { get { return GetBool("heyexhideimported", false); } set { SetSetting("heyexhideimported", value); } }

        public static bool aKeratographConnectorEnabled { get { return GetBool("keratographconnectorenabled", false); } set { SetSwitch("keratographconnectorenabled", value); } }
        public static string aKeratographBackfillWindow { get { return GetString("keratographbackfillwindow", "today"); } set { SetSetting("keratographbackfillwindow", value); } }
        public static string aKeratographExportFolder { get { return GetString("keratographexportfolder", string.Empty); } set { SetSetting("keratographexportfolder", value); } }
        public static string aKeratographPrintoutFolder { get { return GetString("keratographprintoutfolder", string.Empty); } set { SetSetting("keratographprintoutfolder", value); } }

        /// <summary>Backfill order of every connector: most recently seen patients first.</summary>
        public static bool aProcessNewestFirst { get { return GetBool("processnewestfirst", true); } set { SetSetting("processnewestfirst", value); } }

        /// <summary>Whether the display copies a connector prepares ("optos-advance", "cirrus" …) are lossless; off unless set for it.</summary>
        public static bool LosslessDisplayCopyFor(string connector)
        {
            return GetBool("losslessdisplaycopy_" + (connector ?? string.Empty).ToLowerInvariant(), false);
        }
        #endregion

        #region Capture, upload and export
        public static bool aAutoSave { get { return GetBool("autosave", true); } set { SetSetting("autosave", value); } }
        public static bool aRetryUploads { get { return GetBool("retryuploads", true); } set { SetSetting("retryuploads", value); } }
        public static bool aLimitConcurrentUploads { get { return GetBool("limitconcurrentuploads", false); } set { SetSetting("limitconcurrentuploads", value); } }
        public static bool aSaveUnassigned { get { return GetBool("saveunassigned", false); } set { SetSetting("saveunassigned", value); } }
        public static bool aCreateLocalThumbnails { get { return GetBool("createlocalthumbnails", true); } set { SetSetting("createlocalthumbnails", value); } }
        public static bool aDetectDuplicatePatients { get { return GetBool("detectduplicatepatients", true); } set { SetSetting("detectduplicatepatients", value); } }
        public static bool aAutoExport { get { return GetBool("autoexport", false); } set { SetSetting("autoexport", value); } }
        public static bool aManualExport { get { return GetBool("manualexport", false); } set { SetSetting("manualexport", value); } }
        public static bool aExportXML { get { return GetBool("exportxml", false); } set { SetSetting("exportxml", value); } }
        public static bool aExportPassThrough { get { return GetBool("exportpass", false); } set { SetSetting("exportpass", value); } }
        public static string aExportFileNameTemplate { get { return GetString("exportfilenametemplate", string.Empty); } set { SetSetting("exportfilenametemplate", value); } }
        public static bool aVirtualDvdExportRequireCompatibilityCopies { get { return GetBool("virtualdvdexportrequirecompatibilitycopies", false); } set { SetSetting("virtualdvdexportrequirecompatibilitycopies", value); } }
        public static bool aLimitDicomTraffic { get { return GetBool("limitdicom", false); } set { SetSetting("limitdicom", value); } }
        /// <summary>Whether a retained DICOM study whose patient agrees is matched without review (PatientReconciliationService); the settings page's DICOM tab.</summary>
        public static bool aDicomReconciliationAutoMatch { get { return GetBool("dicomReconciliationAutoMatch", true); } set { SetSwitch("dicomReconciliationAutoMatch", value); } }
        /// <summary>Whether leading zeros are ignored when a device's EMR number is compared with the patient's.</summary>
        public static bool aDicomReconciliationEmrIgnoreLeadingZeros { get { return GetBool("dicomReconciliationEmrIgnoreLeadingZeros", false); } set { SetSwitch("dicomReconciliationEmrIgnoreLeadingZeros", value); } }
        public static string aLocalDataFolder { get { return GetString("localdatafolder", string.Empty); } set { SetSetting("localdatafolder", value); } }
        public static bool aAutosavePipelineSlackAlertsEnabled { get { return GetBool("autosavepipelineslackalerts", false); } set { SetSetting("autosavepipelineslackalerts", value); } }
        #endregion

        #region Gallery and patients
        public static bool aShowShotOverlay { get { return GetBool("showshotoverlay", false); } set { SetSetting("showshotoverlay", value); } }
        public static bool aRotatePhotos { get { return GetBool("rotatephotos", false); } set { SetSetting("rotatephotos", value); } }
        public static bool aSmartGridOn { get { return GetBool("smartgrid", false); } set { SetSetting("smartgrid", value); } }
        public static bool aSearchAllLocations { get { return GetBool("searchalllocations", false); } set { SetSetting("searchalllocations", value); } }
        public static bool aCacheEnabled { get { return GetBool("cacheenabled", false); } set { SetSetting("cacheenabled", value); } }
        /// <summary>"Keep the app open" (supervision) choice of the connections dashboard; read by ClientHealthService.TryReadSupervisionOverride.</summary>
        public static bool aKeepAppOpen { get { return GetBool("keepappopen", false); } set { SetSetting("keepappopen", value); } }
        public static bool HideProtectedHealthInformation { get { return GetBool("hidephi", false); } set { SetSetting("hidephi", value); } }

        /// <summary>Photos per printed page.</summary>
        public static BasePage.ImgsPerPage aImgsPerPage
        {
            get { return (BasePage.ImgsPerPage)GetInt("imgsperpage", (int)BasePage.ImgsPerPage.x4); }
            set { SetSetting("imgsperpage", (int)value); }
        }
        #endregion

        #region Account, cloud and diagnostics
        /// <summary>Base URL of the cloud API (ApiService.ApiClient resolves its paths under it).</summary>
        public static string aApiUrl { get { return GetString("apiurl", "https://api-east.vendor.example/"); } set { SetSetting("apiurl", value); } }
        /// <summary>The web app, opened from notices that have no patient to show.</summary>
        public static string WebAppUrl { get { return GetString("webappurl", "https://app.vendor.example/"); } set { SetSetting("webappurl", value); } }
        /// <summary>The telemetry endpoint (App Insights v2/track), as the agent's "TelemetryUrl"; for the local cloud stand-in "http://127.0.0.1:PORT/v2/track".</summary>
        public static string TelemetryUrl { get { return GetString("telemetryurl", "https://eastus-8.in.applicationinsights.azure.com/v2/track"); } set { SetSetting("telemetryurl", value); } }
        /// <summary>The Auth0 application the Windows client signs in as.</summary>
        public static string auth0WindowsClientId { get { return GetString("auth0clientid", "YOUR_AUTH0_CLIENT_ID"); } set { SetSetting("auth0clientid", value); } }
        /// <summary>The sign-in (Auth0) tenant: its host, or for the local cloud stand-in "http://127.0.0.1:PORT".</summary>
        public static string aAuth0Domain { get { return GetString("auth0domain", "login.example"); } set { SetSetting("auth0domain", value); } }
        public static bool aOptOutSSO { get { return GetBool("optoutsso", false); } set { SetSetting("optoutsso", value); } }
        /// <summary>"Keep me signed in": a launch restores the remembered sign-in without asking.</summary>
        public static bool aAutoLogin { get { return GetBool("autologin", false); } set { SetSetting("autologin", value); } }
        public static string aConnectKitId { get { return GetString("connectkitid", string.Empty); } set { SetSetting("connectkitid", value); } }
        public static bool aIsConnectKit { get { return GetBool("isconnectkit", false); } set { SetSetting("isconnectkit", value); } }
        public static bool aBilling { get { return GetBool("billing", false); } set { SetSetting("billing", value); } }
        public static bool aDebug { get { return GetBool("debug", false); } set { SetSetting("debug", value); } }
        /// <summary>Not a setting: the subscription check of the unsaved-patient retry (IA-UWP.cs) stays closed to every setting.</summary>
        public static bool aDebugUpload = false;
        #endregion

        #region TrialKit
        public static bool aTrialKitEnabled { get { return GetBool("trialkitenabled", false); } set { SetSetting("trialkitenabled", value); } }
        public static string aTrialKitEmail { get { return GetString("trialkitemail", string.Empty); } set { SetSetting("trialkitemail", value); } }
        public static string aTrialKitHostId { get { return GetString("trialkithostid", string.Empty); } set { SetSetting("trialkithostid", value); } }
        public static string aTrialKitStudyId { get { return GetString("trialkitstudyid", string.Empty); } set { SetSetting("trialkitstudyid", value); } }
        public static string aTrialKitSiteId { get { return GetString("trialkitsiteid", string.Empty); } set { SetSetting("trialkitsiteid", value); } }
        public static string aTrialKitSiteDirectory { get { return GetString("trialkitsitedirectory", string.Empty); } set { SetSetting("trialkitsitedirectory", value); } }
        public static string aTrialKitFormId { get { return GetString("trialkitformid", string.Empty); } set { SetSetting("trialkitformid", value); } }
        public static string aTrialKitFieldId { get { return GetString("trialkitfieldid", string.Empty); } set { SetSetting("trialkitfieldid", value); } }
        public static string aTrialKitIntervalId { get { return GetString("trialkitintervalid", string.Empty); } set { SetSetting("trialkitintervalid", value); } }
        public static string aTrialKitDeviceRoutes { get { return GetString("trialkitdeviceroutes", string.Empty); } set { SetSetting("trialkitdeviceroutes", value); } }
        public static string aTrialKitIdExampleScanned { get { return GetString("trialkitidexamplescanned", string.Empty); } set { SetSetting("trialkitidexamplescanned", value); } }
        public static string aTrialKitIdExampleTrialKit { get { return GetString("trialkitidexampletrialkit", string.Empty); } set { SetSetting("trialkitidexampletrialkit", value); } }
        public static bool aTrialKitCreateRecords { get { return GetBool("trialkitcreaterecords", false); } set { SetSetting("trialkitcreaterecords", value); } }
        public static bool aTrialKitCompleteForms { get { return GetBool("trialkitcompleteforms", false); } set { SetSetting("trialkitcompleteforms", value); } }
        public static bool aTrialKitOutOfWindowUnscheduled { get { return GetBool("trialkitoutofwindowunscheduled", false); } set { SetSetting("trialkitoutofwindowunscheduled", value); } }
        public static string aTrialKitWaitWindowDays { get { return GetString("trialkitwaitwindowdays", string.Empty); } set { SetSetting("trialkitwaitwindowdays", value); } }
        public static string aTrialKitWaitCheckSpacingMinutes { get { return GetString("trialkitwaitcheckspacingminutes", string.Empty); } set { SetSetting("trialkitwaitcheckspacingminutes", value); } }
        public static string aTrialKitWaitFirstCheckMinutes { get { return GetString("trialkitwaitfirstcheckminutes", string.Empty); } set { SetSetting("trialkitwaitfirstcheckminutes", value); } }
        public static string aTrialKitWaitFastWindowHours { get { return GetString("trialkitwaitfastwindowhours", string.Empty); } set { SetSetting("trialkitwaitfastwindowhours", value); } }

        private const string TrialSubjectPresetKey = "trialsubjectpreset";

        /// <summary>The trial-subject mapping, kept as JSON; null until one is saved.</summary>
        public static TrialSubjectMappingPreset aTrialSubjectPreset
        {
            get
            {
                if (sSettingValues.TryGetValue(TrialSubjectPresetKey, out object cached))
                {
                    return cached as TrialSubjectMappingPreset;
                }

                TrialSubjectMappingPreset preset = null;
                string json = ReadLocalSetting(TrialSubjectPresetKey) as string;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        preset = JsonConvert.DeserializeObject<TrialSubjectMappingPreset>(json);
                    }
                    catch (JsonException)
                    {
                        preset = null;
                    }
                }
                return sSettingValues.GetOrAdd(TrialSubjectPresetKey, preset) as TrialSubjectMappingPreset;
            }
            set
            {
                sSettingValues[TrialSubjectPresetKey] = value;
                WriteLocalSetting(TrialSubjectPresetKey, value == null ? null : JsonConvert.SerializeObject(value));
            }
        }

        /// <summary>Stores the trial-subject mapping as it stands now (after changes made on the object).</summary>
        public static void SaveTrialSubjectPreset()
        {
            aTrialSubjectPreset = aTrialSubjectPreset;
        }

        /// <summary>Stores every TrialKit setting as it stands now, the trial-subject mapping included.</summary>
        public static void SaveTrialKitSettings()
        {
            aTrialKitEnabled = aTrialKitEnabled;
            aTrialKitEmail = aTrialKitEmail;
            aTrialKitHostId = aTrialKitHostId;
            aTrialKitStudyId = aTrialKitStudyId;
            aTrialKitSiteId = aTrialKitSiteId;
            aTrialKitSiteDirectory = aTrialKitSiteDirectory;
            aTrialKitFormId = aTrialKitFormId;
            aTrialKitFieldId = aTrialKitFieldId;
            aTrialKitIntervalId = aTrialKitIntervalId;
            aTrialKitDeviceRoutes = aTrialKitDeviceRoutes;
            aTrialKitIdExampleScanned = aTrialKitIdExampleScanned;
            aTrialKitIdExampleTrialKit = aTrialKitIdExampleTrialKit;
            aTrialKitCreateRecords = aTrialKitCreateRecords;
            aTrialKitCompleteForms = aTrialKitCompleteForms;
            aTrialKitOutOfWindowUnscheduled = aTrialKitOutOfWindowUnscheduled;
            aTrialKitWaitWindowDays = aTrialKitWaitWindowDays;
            aTrialKitWaitCheckSpacingMinutes = aTrialKitWaitCheckSpacingMinutes;
            aTrialKitWaitFirstCheckMinutes = aTrialKitWaitFirstCheckMinutes;
            aTrialKitWaitFastWindowHours = aTrialKitWaitFastWindowHours;
            SaveTrialSubjectPreset();
        }
        #endregion

        #region Derived settings
        /// <summary>Whether the CIRRUS connector sends the report page of that kind.</summary>
        public static bool CirrusWantsReport(CirrusReport report)
        {
            if (!aCirrusReportPages)
            {
                return false;
            }
            return report == CirrusReport.OpticDisc ? aCirrusReportOpticDisc : aCirrusReportPachymetry;
        }

        /// <summary>The CIRRUS report pages chosen, in words ("off", "none", "optic disc, pachymetry" ...).</summary>
        public static string CirrusReportsDescription
        {
            get
            {
                if (!aCirrusReportPages)
                {
                    return "off";
                }
                var chosen = new List<string>();
                if (aCirrusReportOpticDisc)
                {
                    chosen.Add("optic disc");
                }
                if (aCirrusReportPachymetry)
                {
                    chosen.Add("pachymetry");
                }
                return chosen.Count == 0 ? "none" : string.Join(", ", chosen);
            }
        }

        /// <summary>
        /// How far back the Keratograph's backfill window reaches: nothing ("off"), today since
        /// local midnight, 7 or 30 days, or ten years for the whole history.
        /// </summary>
        public static TimeSpan KeratographBackfillWindowDuration()
        {
            switch ((aKeratographBackfillWindow ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "off":
                    return TimeSpan.Zero;
                case "7d":
                    return TimeSpan.FromDays(7);
                case "30d":
                    return TimeSpan.FromDays(30);
                case "all":
                    return TimeSpan.FromDays(3650);
                default:
                    return DateTimeOffset.Now - new DateTimeOffset(DateTime.Today);
            }
        }
        #endregion

        #region LocalSettings access
        /// <summary>
        /// Drops the values read so far, so each setting is read again from LocalSettings (at launch
        /// and on resume, where another page or the agent may have changed them), and applies the ones
        /// held in memory elsewhere: the telemetry endpoint and TrialKit's enrollment wait.
        /// </summary>
        public static void LoadCachedSettings()
        {
            Volatile.Write(ref sLocalSettingsUnavailable, 0);
            sSettingValues.Clear();
            ApplyTelemetryEndpoint();
            string waitProblem = AlbeRo.Classes.TrialKitService.ApplyEnrollmentWaitSettings();
            if (waitProblem != null)
            {
                AppendStartupTrace("TrialKit enrollment wait keeps its schedule: " + waitProblem);
            }
        }

        /// <summary>The stored text of a setting kept under its own key by a service (ConfigService, SettingsService); null when none is stored.</summary>
        internal static string ReadSettingText(string key)
        {
            return GetString(key, null);
        }

        internal static void WriteSettingText(string key, string value)
        {
            SetSetting(key, value);
        }

        private static bool GetBool(string key, bool fallback)
        {
            return (bool)GetSetting(key, fallback, stored =>
            {
                if (stored is bool b)
                {
                    return b;
                }
                string text = Convert.ToString(stored, CultureInfo.InvariantCulture)?.Trim();
                if (bool.TryParse(text, out bool parsed))
                {
                    return parsed;
                }
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                {
                    return number != 0;
                }
                return fallback;
            });
        }

        private static int GetInt(string key, int fallback)
        {
            return (int)GetSetting(key, fallback, stored =>
            {
                if (stored is int i)
                {
                    return i;
                }
                string text = Convert.ToString(stored, CultureInfo.InvariantCulture)?.Trim();
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;
            });
        }

        private static string GetString(string key, string fallback)
        {
            return (string)GetSetting(key, fallback, stored => Convert.ToString(stored, CultureInfo.InvariantCulture));
        }

        private static object GetSetting(string key, object fallback, Func<object, object> convert)
        {
            if (sSettingValues.TryGetValue(key, out object cached))
            {
                return cached;
            }

            object stored = ReadLocalSetting(key);
            object value = stored == null ? fallback : convert(stored);
            return sSettingValues.GetOrAdd(key, value);
        }

        private static void SetSetting(string key, object value)
        {
            sSettingValues[key] = value;
            WriteLocalSetting(key, value);
        }

        /// <summary>
        /// Stores an on/off switch as the text "true" or "false": the shape the settings page writes and
        /// ConnectorCatalog.IsOnFromSettings reads (GetBool reads it back).
        /// </summary>
        private static void SetSwitch(string key, bool value)
        {
            sSettingValues[key] = value;
            WriteLocalSetting(key, value ? "true" : "false");
        }

        private static object ReadLocalSetting(string key)
        {
            if (Volatile.Read(ref sLocalSettingsUnavailable) != 0)
            {
                return null;
            }

            try
            {
                return mAppSettings.Values.TryGetValue(key, out object stored) ? stored : null;
            }
            catch (Exception)
            {
                Volatile.Write(ref sLocalSettingsUnavailable, 1);
                return null;
            }
        }

        private static void WriteLocalSetting(string key, object value)
        {
            if (Volatile.Read(ref sLocalSettingsUnavailable) != 0)
            {
                return;
            }

            try
            {
                if (value == null)
                {
                    mAppSettings.Values.Remove(key);
                }
                else
                {
                    mAppSettings.Values[key] = value;
                }
            }
            catch (Exception)
            {
                Volatile.Write(ref sLocalSettingsUnavailable, 1);
            }
        }
        #endregion
    }
}
