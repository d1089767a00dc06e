using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;
using LORVIDEX.Core.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Runs the "Set up auto sign-in" flow from the Settings page. It opens the setup folder that
    /// holds the scripts. It also writes a small request file that the always-on agent reads, and
    /// it reads back the agent's status, its answer and the result the scripts wrote.
    /// </summary>
    static class AutoSignInSetupService
    {
        /// <summary>
        /// The folder the setup scripts are released into: unified_imaging\setup on the drive
        /// Windows is installed on.
        /// </summary>
        public static string InstallerSetupFolderPath
        {
            get
            {
                var pathRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                return Path.Combine(string.IsNullOrEmpty(pathRoot) ? "C:\\" : pathRoot, "unified_imaging", "setup");
            }
        }

        /// <summary>
        /// The setup folder that ships beside the agent itself: DradeZa\agent\support under
        /// the user's local app data, taken from the part of the package's local folder path that
        /// comes before \Packages\.
        /// </summary>
        public static string AgentSupportFolderPath
        {
            get
            {
                var localFolder = ApplicationData.Current.LocalFolder.Path;
                var packagesIndex = localFolder.IndexOf("\\Packages\\", StringComparison.OrdinalIgnoreCase);
                return Path.Combine(packagesIndex > 0 ? localFolder.Substring(0, packagesIndex) : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeZa", "agent", "support");
            }
        }

        /// <summary>
        /// True when a folder holds the setup scripts the flow is built on, the two logon
        /// scripts, so a folder that really holds them is told apart from one that merely
        /// has the right name or the right parent.
        /// </summary>
        public static async Task<bool> ScriptsPresentInAsync(string folder)
        {
            try
            {
                var scriptFolder = await StorageFolder.GetFolderFromPathAsync(folder);
                return await scriptFolder.TryGetItemAsync("ENABLE-AutoSignIn.cmd") is StorageFile
                    && await scriptFolder.TryGetItemAsync("Enable-AutoSignIn.ps1") is StorageFile;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first folder from the ordered list that really holds the scripts, or null when
        /// neither does. The one place that order lives, so the button's enabled state and the
        /// folder it opens cannot disagree.
        /// </summary>
        public static async Task<string> FolderWithScriptsAsync()
        {
            if (await ScriptsPresentInAsync(InstallerSetupFolderPath)) return InstallerSetupFolderPath;
            if (await ScriptsPresentInAsync(AgentSupportFolderPath)) return AgentSupportFolderPath;
            return null;
        }

        /// <summary>
        /// The agent's status snapshot if it is already written to disk, read without awaiting so
        /// a button state can be decided at page load before the rest of the flow runs. Null when
        /// the agent has never run on this PC or the file is not readable.
        /// </summary>
        static JObject ReadSnapshot()
        {
            try
            {
                var file = Path.Combine(AgentFolder("agent-status"), "agent-status.json");
                if (!File.Exists(file)) return null;
                // A JsonTextReader with date parsing off, so the raw ISO 8601 string with its
                // offset survives to the freshness check instead of being shifted into this
                // process's local time by the JSON parser.
                using (var textReader = new StringReader(File.ReadAllText(file)))
                using (var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None })
                {
                    return JObject.Load(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when the snapshot carries a captured-at time that is still fresh.</summary>
        static bool SnapshotIsFresh(JObject snapshot)
        {
            DateTimeOffset capturedAt;
            return snapshot != null
                && DateTimeOffset.TryParse(
                    snapshot.Value<string>("CapturedAtUtc"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out capturedAt)
                && AgentStatusFreshness.Classify(capturedAt, DateTimeOffset.UtcNow) == AgentStatusFreshnessState.Fresh;
        }

        /// <summary>
        /// True when a running, fresh agent that advertises the setup run is on this PC, which is
        /// what lets the button run the flow. Read from the same snapshot the agent publishes for
        /// the hosted page, so there is no second channel to keep in step.
        /// </summary>
        public static bool AgentCanStartSetup()
        {
            var snapshot = ReadSnapshot();
            return snapshot != null
                && SnapshotIsFresh(snapshot)
                && AutoSignInSetupAgentChannel.AgentAdvertises(snapshot.ToString(Formatting.None));
        }

        /// <summary>
        /// Why the agent cannot run the setup, for the button's LOCKED message: no agent, an
        /// agent that is not responding, one that is too old, or one that did not offer the run.
        /// </summary>
        public static string DescribeWhyAgentCannot()
        {
            var snapshot = ReadSnapshot();
            if (snapshot == null)
                return "No agent status on this PC (the always-on agent is not installed or has never run), so the agent cannot run it.";

            var version = snapshot.Value<string>("AgentVersion") ?? "unknown";
            if (!SnapshotIsFresh(snapshot))
                return "The agent on this PC is not responding (its last status is old), so it cannot run it.";
            if (snapshot["AutoSignIn"] == null && snapshot["Capabilities"] == null)
                return "The agent on this PC (v" + version + ") is older than this button needs; it updates itself from the feed on its next update check (every 6 hours).";
            return "The agent on this PC (v" + version + ") did not offer to run it (an agent before 2.0.8.3, or one running as administrator, for which Windows shows no admin prompt).";
        }

        /// <summary>The agent's answer as the sentence the page shows, with the detail the agent attached.</summary>
        public static string DescribeAgentOutcome(string outcome, string detail)
        {
            string what;
            switch (outcome ?? string.Empty)
            {
                case "scripts-missing":
                    what = "the agent could not get the setup files";
                    break;
                case "agent-elevated":
                    what = "the agent runs as administrator, so Windows shows no admin prompt for it";
                    break;
                case "failed":
                    what = "the agent could not start it";
                    break;
                case "stale":
                    what = "the agent found the request too old";
                    break;
                case "unreadable":
                    what = "the agent could not read the request";
                    break;
                case "busy":
                    what = "a setup window from an earlier press is still open on this PC";
                    break;
                default:
                    what = "the agent answered " + outcome;
                    break;
            }
            return string.IsNullOrWhiteSpace(detail) ? what : what + " (" + detail.TrimEnd('.') + ")";
        }

        /// <summary>
        /// The agent version the snapshot reports, or "none" when there is no agent status on
        /// this PC, for the LOCKED message.
        /// </summary>
        public static string AgentVersion()
        {
            var snapshot = ReadSnapshot();
            return snapshot == null ? "none" : (snapshot.Value<string>("AgentVersion") ?? "unknown");
        }

        /// <summary>
        /// The agent's lowercase auto sign-in verdict from the snapshot, or "unknown" when the
        /// agent wrote none.
        /// </summary>
        public static string SnapshotVerdict()
        {
            var snapshot = ReadSnapshot();
            var autoSignIn = snapshot == null ? null : snapshot["AutoSignIn"] as JObject;
            var verdict = autoSignIn == null ? null : autoSignIn.Value<string>("Verdict");
            return string.IsNullOrWhiteSpace(verdict) ? "unknown" : verdict.Trim().ToLowerInvariant();
        }

        /// <summary>The time the agent stored with its verdict, or null when none was written.</summary>
        public static DateTimeOffset? SnapshotReadAtUtc()
        {
            var snapshot = ReadSnapshot();
            var autoSignIn = snapshot == null ? null : snapshot["AutoSignIn"] as JObject;
            DateTimeOffset readAt;
            return autoSignIn != null
                && DateTimeOffset.TryParse(
                    autoSignIn.Value<string>("ReadAtUtc"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out readAt)
                ? readAt : null;
        }

        /// <summary>
        /// Writes the request the agent acts on: it creates the pairing folder and writes the
        /// request file, overwriting any earlier one.
        /// </summary>
        public static async Task WriteAgentRequestAsync(string requestId)
        {
            var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(App.aAppDataRootPath, CreationCollisionOption.OpenIfExists);
            var pairingFolder = await folder.CreateFolderAsync("agent-pairing", CreationCollisionOption.OpenIfExists);
            var file = await pairingFolder.CreateFileAsync("auto-signin-setup-request.json", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, LORVIDEX.Core.Hosting.AutoSignInSetupAgentChannel.BuildRequest(requestId, DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// Removes the request file after the agent has answered or after our own wait gave up,
        /// so a later agent run does not act on a stale request. True only when a file was
        /// actually removed. Never throws.
        /// </summary>
        public static bool DeleteAgentRequest()
        {
            var file = Path.Combine(AgentFolder("agent-pairing"), "auto-signin-setup-request.json");
            try
            {
                if (!File.Exists(file)) return false;
                File.Delete(file);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The answer the agent wrote for this request, or null while none is there yet. A
        /// missing or unreadable response just means the agent has not run the setup, which the
        /// caller reports as that rather than an error.
        /// </summary>
        public static AutoSignInSetupAgentResponse ReadAgentResponse(string requestId)
        {
            try
            {
                var file = Path.Combine(AgentFolder("agent-status"), "auto-signin-setup-response.json");
                return File.Exists(file) ? LORVIDEX.Core.Hosting.AutoSignInSetupAgentChannel.ParseResponse(File.ReadAllText(file), requestId) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The result the setup scripts wrote for this request, or null until they finish.</summary>
        public static AutoSignInSetupResult ReadResult(string requestId)
        {
            try
            {
                var directory = AgentFolder("auto-signin-setup");
                var file = Path.Combine(directory, LORVIDEX.Core.Hosting.AutoSignInSetupAgentChannel.ResultFileName(requestId));
                return File.Exists(file) ? LORVIDEX.Core.Hosting.AutoSignInSetupAgentChannel.ParseResult(File.ReadAllText(file)) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the folder by its full path. FolderLauncherOptions.ItemsToSelect takes storage items,
        /// so the script is looked up inside the folder and selected there (Explorer then opens the
        /// folder with ENABLE-AutoSignIn.cmd selected). A failure to open or to launch returns false, and the
        /// caller shows the path as plain selectable text instead.
        /// </summary>
        public static async Task<bool> OpenFolderAsync(string folder)
        {
            try
            {
                var folderItem = await StorageFolder.GetFolderFromPathAsync(folder);
                var launchOptions = new FolderLauncherOptions();
                try
                {
                    var enableScript = await folderItem.GetFileAsync("ENABLE-AutoSignIn.cmd");
                    launchOptions.ItemsToSelect.Add(enableScript);
                }
                catch
                {
                    // ok - just open the folder without a selection
                }

                return await Launcher.LaunchFolderAsync(folderItem, launchOptions);
            }
            catch
            {
                return false;
            }
        }

        static string AgentFolder(string name)
        {
            return Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, name);
        }
    }
}
