using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>
    /// The CIRRUS section's folder choice, and the device folders adopted from a share code (CIRRUS, Optos, EyeSuite):
    /// what is refused, what is remembered, and what the card says afterwards.
    /// </summary>
    public sealed partial class ConfigPage : Page
    {
        /// <summary>The device kinds a chosen folder is for, as the folder checks and their records name them.</summary>
        private const string AcquisitionSourceEyeSuite = "eyesuite";
        private const string AcquisitionSourceOptos = "optos";

        private static readonly TimeSpan ShareReachableTimeout = TimeSpan.FromSeconds(10);

        /// <summary>What writing the CIRRUS folder and testing it came to.</summary>
        private sealed class CirrusFolderCheck
        {
            public bool Ok;
            /// <summary>The sentence the card shows.</summary>
            public string Headline;
            /// <summary>Scans set aside earlier, tried again now the folder is there.</summary>
            public int Parked;
        }

        /// <summary>Whether a device folder given on this page can be used.</summary>
        private sealed class LocalFolderSelectionResult
        {
            public bool Success;
            public string ErrorMessage;
        }

        /// <summary>Records an unexpected failure of a settings action (the page says what it means to the user itself).</summary>
        private void HandleUnexpectedFailure(Exception ex, string what)
        {
            App.LogTelemetry(what, ex, null, null);
        }

        /// <summary>
        /// Refuses a folder that is one of DradeZa's own (its inbox, working or data folder): it cannot also be a device's
        /// folder. Null when the folder may be used; the refusal is recorded under <paramref name="errorCode"/>.
        /// </summary>
        private string ValidateRemoteShareSelection(string path, string errorCode, params string[] sources)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "No folder was chosen.";
            }
            foreach (string own in OwnFolderPaths())
            {
                if (IsSameOrInsideFolder(path, own))
                {
                    App.LogTelemetry("Device folder refused", null, new Dictionary<string, string>
                    {
                        { "code", errorCode ?? string.Empty },
                        { "sources", string.Join(",", sources ?? new string[0]) },
                        { "reason", "own-folder" }
                    }, null);
                    return "That folder is one of DradeZa's own folders, so it cannot also be the device's folder. Pick the folder on the device PC.";
                }
            }
            return null;
        }

        /// <summary>
        /// Checks a device folder given on this page: not one of DradeZa's own, and holding what the device keeps there
        /// (an Optos store holds its .mdb database). <paramref name="invalidMessage"/> is said when it does not.
        /// </summary>
        private LocalFolderSelectionResult SelectLocalFolderCore(string path, string errorCode, string invalidMessage, params string[] sources)
        {
            string refused = ValidateRemoteShareSelection(path, errorCode, sources);
            if (refused != null)
            {
                return new LocalFolderSelectionResult { ErrorMessage = refused };
            }
            bool fits;
            try
            {
                fits = Directory.Exists(path)
                    && (sources == null || !sources.Contains(AcquisitionSourceOptos)
                        || Directory.EnumerateFiles(path, "*.mdb", SearchOption.TopDirectoryOnly).Any());
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                fits = false;
            }
            if (!fits)
            {
                App.LogTelemetry("Device folder refused", null, new Dictionary<string, string>
                {
                    { "code", errorCode ?? string.Empty },
                    { "sources", string.Join(",", sources ?? new string[0]) },
                    { "reason", "not-the-device-folder" }
                }, null);
                return new LocalFolderSelectionResult { ErrorMessage = invalidMessage };
            }
            return new LocalFolderSelectionResult { Success = true };
        }

        /// <summary>DradeZa's own folders on this PC, as far as they are known.</summary>
        private static IEnumerable<string> OwnFolderPaths()
        {
            List<string> paths = new List<string>();
            try
            {
                paths.Add(ApplicationData.Current.LocalFolder.Path);
            }
            catch (Exception)
            {
                // No package identity: no app data folder to compare with.
            }
            paths.Add(ConfigService.WatchFolder?.Path);
            paths.Add(App.aWorkingFolder?.Path);
            paths.Add(App.aLocalDataFolder);
            return paths.Where(p => !string.IsNullOrWhiteSpace(p));
        }

        private static bool IsSameOrInsideFolder(string path, string folder)
        {
            string a = path.Trim().TrimEnd('\\', '/');
            string b = folder.Trim().TrimEnd('\\', '/');
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                || a.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Remembers the CIRRUS archive folder chosen on this page (the card and the typed path show it).</summary>
        private void SaveCirrusArchiveFolder(string path)
        {
            mCirrusChosenPath = path;
            mCirrusFolderKnown = true;
            txtCirrusStorePath.Text = path ?? string.Empty;
            View.SaveRememberedStore(App.appStoreIdentifier, CirrusUploadKeys.StoreFolder, path);
        }

        /// <summary>The name of the share a device folder was adopted from, kept so the card can say where it reads.</summary>
        private static void SaveCirrusShareName(string name)
        {
            App.WriteSettingText("cirrussharename", name ?? string.Empty);
        }

        private static void SaveOptosShareName(string name)
        {
            App.WriteSettingText("optossharename", name ?? string.Empty);
        }

        private static void SaveEyeSuiteShareName(string name)
        {
            App.WriteSettingText("eyesuitesharename", name ?? string.Empty);
        }

        /// <summary>
        /// Grants the CIRRUS archive folder at the path (it must be the archive) and tests it. On a failure the headline
        /// says why, with what was found about the access; the parked scans are counted on success.
        /// </summary>
        private async Task<CirrusFolderCheck> WriteMapCheckCirrusArchiveAsync(string path, bool picked = false, string accessReason = null, string openPathForDiagnosis = null)
        {
            string problem = await ConfigService.SetCirrusArchiveFolderFromPathAsync(path);
            if (problem != null)
            {
                App.LogTelemetry("CIRRUS folder not written", null, new Dictionary<string, string>
                {
                    { "picked", picked ? "true" : "false" },
                    { "path", path ?? string.Empty },
                    { "typed", openPathForDiagnosis ?? string.Empty },
                    { "access", accessReason ?? string.Empty },
                    { "reason", problem }
                }, null);
                return new CirrusFolderCheck { Headline = string.IsNullOrEmpty(accessReason) ? problem : problem + " (" + accessReason + ")" };
            }
            // The folder was accepted as the archive; the test says what it holds.
            CirrusProbeResult probe = await CirrusConnectorService.Instance.TryProbeAsync();
            sCirrusLastProbe = probe;
            ShowCirrusProbe(probe);
            return new CirrusFolderCheck
            {
                Ok = true,
                Headline = probe?.Sentence,
                Parked = CirrusConnectorService.Instance.ParkedItems.Count
            };
        }

        /// <summary>Says on the card that the CIRRUS folder is ready, and that scans set aside earlier are tried again.</summary>
        private void ShowCirrusReadyHint(int parked)
        {
            UpdateCirrusHealthLine(parked > 0
                ? "The CIRRUS folder is ready. " + parked.ToString(System.Globalization.CultureInfo.CurrentCulture) + " scans set aside earlier are tried again."
                : "The CIRRUS folder is ready. New scans come in from it.");
        }

        /// <summary>Shows what a look at the Optos store found on the Optos card.</summary>
        private void RenderOptosCheck(OptosLocalStoreCheckResult check, string detail)
        {
            if (txtOptosLocalHealth == null || check == null)
            {
                return;
            }
            txtOptosLocalHealth.Text = string.IsNullOrEmpty(detail) ? check.Headline : check.Headline + " " + detail;
        }

        /// <summary>Says on the EyeSuite card that its photos folder is now watched too.</summary>
        private void ShowTopconWatchersHint()
        {
            SetEyeSuiteCardNote("Photos are looked for in that folder too. Press Test photos to check it.");
        }

        /// <summary>Why the CIRRUS folder may not open as it is now: no folder chosen before, or none. Null when nothing is known.</summary>
        private static string CaptureCirrusAccessReason()
        {
            return ConfigService.HasCirrusArchiveGrant() ? null : "no CIRRUS folder was chosen on this PC before";
        }

        /// <summary>
        /// Whether the share a typed path is on answers (within ten seconds); a drive-letter path exists only while its
        /// share is connected. Null when nothing stands in the way.
        /// </summary>
        private static async Task<string> ConfirmShareReachableAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            string trimmed = path.Trim();
            if (CirrusConnectorService.IsDriveLetterPath(trimmed))
            {
                return "drive " + trimmed.Substring(0, 2) + " exists only while its network share is connected";
            }
            string host;
            string share;
            if (!DeviceShareCode.TryParseUnc(trimmed, out host, out share))
            {
                return null;
            }
            string root = "\\\\" + host + "\\" + share;
            try
            {
                await CirrusGuard.RunAsync<StorageFolder>(ct => StorageFolder.GetFolderFromPathAsync(root).AsTask(ct),
                    ShareReachableTimeout, "share reachable", CancellationToken.None);
                return null;
            }
            catch (Exception ex)
            {
                return "the share " + root + " did not open (" + CirrusIoFailure.Classify(ex).ToString() + ")";
            }
        }

        /// <summary>Joins two access reasons; either may be missing.</summary>
        private static string AppendCirrusAccessReason(string reason, string more)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return string.IsNullOrEmpty(more) ? null : more;
            }
            return string.IsNullOrEmpty(more) ? reason : reason + "; " + more;
        }

        /// <summary>Adds to the reason whether the CIRRUS folder chosen before still opens.</summary>
        private static async Task<string> AppendCirrusAccessReasonAsync(string reason)
        {
            if (!ConfigService.HasCirrusArchiveGrant())
            {
                return reason;
            }
            StorageFolder chosen;
            try
            {
                chosen = await ConfigService.GetCirrusArchiveFolder();
            }
            catch (Exception)
            {
                chosen = null;
            }
            return chosen == null ? AppendCirrusAccessReason(reason, "the CIRRUS folder chosen before no longer opens") : reason;
        }
    }
}
