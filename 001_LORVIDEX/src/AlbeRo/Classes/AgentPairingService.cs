using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The app's side of the agent pairing: hand-off files in LocalState\unified-imaging\agent-pairing\
    /// that the agent (003, PairingSignalImporter) imports and removes:
    /// session-request.json {"RefreshToken","Account"}, logout-request.json and update-check-request.json.
    /// Each file is written whole (temp file, then moved into place) so the agent never reads half of one.
    /// </summary>
    internal static class AgentPairingService
    {
        public const string PairingFolderName = "agent-pairing";
        public const string SessionRequestFileName = "session-request.json";
        public const string LogoutRequestFileName = "logout-request.json";
        public const string UpdateCheckRequestFileName = "update-check-request.json";

        private static string PairingFolderPath()
        {
            return Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, PairingFolderName);
        }

        /// <summary>True while a session hand-off waits for the agent to import it.</summary>
        public static bool IsPairingHandoffPending()
        {
            try
            {
                return File.Exists(Path.Combine(PairingFolderPath(), SessionRequestFileName));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hands the signed-in session (the stored refresh token) to the agent. False when there is no
        /// stored session or the file could not be written.
        /// </summary>
        public static async Task<bool> WritePairingHandoffAsync(string reason)
        {
            string refreshToken = AuthenticationService.TryReadRefreshTokenForAgentPairing();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                App.LogTelemetry("AgentPairing handoff skipped", null, new Dictionary<string, string>
                {
                    { "reason", reason ?? string.Empty },
                    { "detail", "no-stored-session" }
                }, null);
                return false;
            }

            JObject body = new JObject
            {
                ["RefreshToken"] = refreshToken,
                ["Account"] = AccountName(),
                ["WrittenUtc"] = DateTime.UtcNow.ToString("o"),
                ["Reason"] = reason ?? string.Empty
            };
            bool written = await WriteHandoffAsync(SessionRequestFileName, body, reason);
            App.LogTelemetry("AgentPairing handoff written", null, new Dictionary<string, string>
            {
                { "reason", reason ?? string.Empty },
                { "written", written ? "true" : "false" }
            }, null);
            return written;
        }

        /// <summary>
        /// After a sign-in: re-pairs the agent when one reports on this machine but holds no usable session.
        /// </summary>
        public static async Task TryAutoPairAfterSignInAsync(string reason)
        {
            try
            {
                string statusPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath,
                    AgentStatusService.StatusFolderName, AgentStatusService.StatusFileName);
                if (!File.Exists(statusPath) || IsPairingHandoffPending())
                    return;
                JObject snapshot = AgentStatusService.ParseSnapshot(File.ReadAllText(statusPath));
                string authStatus = snapshot.Value<string>("AuthStatus") ?? string.Empty;
                bool paired = authStatus.IndexOf("auth=paired", StringComparison.OrdinalIgnoreCase) >= 0;
                bool tokenReady = authStatus.IndexOf("access token expires", StringComparison.OrdinalIgnoreCase) >= 0;
                if (paired && tokenReady)
                    return;
                await WritePairingHandoffAsync(reason);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("AgentPairing auto-pair failed", ex, new Dictionary<string, string> { { "reason", reason ?? string.Empty } }, null);
            }
        }

        /// <summary>Tells the agent the app signed out, so it clears its stored session.</summary>
        public static async Task WriteLogoutMarkerAsync(string reason)
        {
            await WriteHandoffAsync(LogoutRequestFileName, new JObject
            {
                ["WrittenUtc"] = DateTime.UtcNow.ToString("o"),
                ["Reason"] = reason ?? string.Empty
            }, reason);
        }

        /// <summary>Asks the agent to check for its own update now.</summary>
        public static async Task WriteUpdateCheckRequestAsync(string reason)
        {
            await WriteHandoffAsync(UpdateCheckRequestFileName, new JObject
            {
                ["WrittenUtc"] = DateTime.UtcNow.ToString("o"),
                ["Reason"] = reason ?? string.Empty
            }, reason);
        }

        private static string AccountName()
        {
            try
            {
                var profile = App.aAuth0User == null ? null : App.aAuth0User.Profile;
                if (profile == null)
                    return null;
                string email = profile["email"] == null ? null : profile["email"].ToString();
                return !string.IsNullOrWhiteSpace(email) ? email : (profile["name"] == null ? null : profile["name"].ToString());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Task<bool> WriteHandoffAsync(string fileName, JObject body, string reason)
        {
            return Task.Run(() =>
            {
                try
                {
                    string folder = PairingFolderPath();
                    Directory.CreateDirectory(folder);
                    string target = Path.Combine(folder, fileName);
                    string temp = target + ".tmp";
                    File.WriteAllText(temp, body.ToString(Formatting.None));
                    File.Move(temp, target, true);
                    return true;
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("AgentPairing handoff write failed", ex, new Dictionary<string, string>
                    {
                        { "file", fileName },
                        { "reason", reason ?? string.Empty }
                    }, null);
                    return false;
                }
            });
        }
    }
}
