/*
 * Keeps folder permissions in the Windows future-access list, one token per data lane, and offers
 * get, set (by picker or by path) and clear operations for each. ImageNet-5 roots are keyed by a
 * hash of their rewritten location, and a lookup walks up the location's ancestors to find the
 * nearest granted root. The local-data root is cached under sLocalDataLock with a recheck window,
 * one shared in-flight lookup task and a generation counter that invalidation increments. The
 * conflict check compares a picked folder with every existing lane grant: by path, by the identity
 * of its child folders (names plus creation times), and by searching its whole subtree. All of
 * these probes share one stopwatch deadline, and the outcome is logged to telemetry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using LORVIDEX.Core.Ingest;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Converters;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        public static Task<StorageFolder> GetEyeSuitePrintoutsFolder() => GetUserFolder(EyeSuitePrintoutsToken);

        /// <summary>
        /// Clearing is best-effort: any exception from the access list is swallowed, and a token
        /// that is not present is simply a no-op.
        /// </summary>
        public static void ClearEyeSuitePrintoutsFolder()
        {
            try
            {
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem(EyeSuitePrintoutsToken))
                {
                    StorageApplicationPermissions.FutureAccessList.Remove(EyeSuitePrintoutsToken);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Hands the printouts token and this lane's file extensions to SetUserFolderAsync, which
        /// performs the actual grant.
        /// </summary>
        public static Task<StorageFolder> SetEyeSuitePrintoutsFolder()
        {
            return SetUserFolderAsync(EyeSuitePrintoutsToken, new string[]
            {
                ".pdf",
                ".html"
            });
        }

        public static Task<StorageFolder> GetEyeSuiteImagesFolder() => GetUserFolder(EyeSuiteImagesToken);
        /// <summary>
        /// Returns false both when the token is absent and when the access list throws, so callers
        /// cannot tell those two cases apart.
        /// </summary>
        public static bool HasEyeSuiteImagesGrant()
        {
            try
            {
                return StorageApplicationPermissions.FutureAccessList.ContainsItem(EyeSuiteImagesToken);
            }
            catch
            {
                return false;
            }
        }

        public static void ClearEyeSuiteImagesFolder()
        {
            try
            {
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem(EyeSuiteImagesToken))
                {
                    StorageApplicationPermissions.FutureAccessList.Remove(EyeSuiteImagesToken);
                }
            }
            catch
            {
                return;
            }
        }

        public static string EyeSuiteImagesGrantToken => EyeSuiteImagesToken;

        /// <summary>
        /// Scriptable-launch variant of SetEyeSuiteImagesFolder: grant an Images folder given by
        /// path instead of the folder picker, validated like the picker.
        /// </summary>
        public static async Task<string> SetEyeSuiteImagesFolderFromPathAsync(string path)
        {
            // Failures to open the path are not caught here; they propagate to the caller as
            // exceptions.
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(path);
            if (folder == null) return null;
            // This is the same extension set SetEyeSuiteImagesFolder uses, so the path route and
            // the picker route are checked alike. The awaited result is not inspected, so the
            // grant that follows goes ahead unless validation throws.
            await ValidateFolderAsync(folder, ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp").ConfigureAwait(false);
            StorageApplicationPermissions.FutureAccessList.Add(folder, EyeSuiteImagesToken);
            return IndexGrant(EyeSuiteImagesToken);
        }

        public static string GetEyeSuiteImagesGrantPath()
        {
            return GetGrantPath(EyeSuiteImagesToken);
        }

        public static Task<StorageFolder> SetEyeSuiteImagesFolder()
        {
            return SetUserFolderAsync(EyeSuiteImagesToken, new string[]
            {
                ".jpg",
                ".jpeg",
                ".png",
                ".tif",
                ".tiff",
                ".bmp"
            });
        }

        public static Task<StorageFolder> GetHeyexExportFolder() => GetUserFolder(HeyexExportToken);

        /// <summary>
        /// Unlike the other Clear methods, exceptions from the access list are not caught here and
        /// reach the caller.
        /// </summary>
        public static void ClearHeyexExportFolder()
        {
            if (StorageApplicationPermissions.FutureAccessList.ContainsItem(HeyexExportToken))
            {
                StorageApplicationPermissions.FutureAccessList.Remove(HeyexExportToken);
            }
        }

        public static async Task<StorageFolder> SetHeyexExportFolder()
        {
            Debugger.Log(0, "HeyexExportRootPick", "[ConfigService] SetHeyexExportFolder: called (picker will open).\n");
            var picker = new FolderPicker();
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            // FolderPicker needs at least one filter entry before it can be shown; "*" satisfies
            // that without restricting what is visible.
            picker.FileTypeFilter.Add("*");

            Debugger.Log(0, "HeyexExportRootPick", "[ConfigService] SetHeyexExportFolder: awaiting picker.PickSingleFolderAsync().\n");
            StorageFolder picked = await picker.PickSingleFolderAsync();

            // A cancelled picker yields null rather than an exception, and nothing is stored in
            // that case.
            if (picked == null)
            {
                Debugger.Log(0, "HeyexExportRootPick", "[ConfigService] SetHeyexExportFolder: picker returned null (user cancelled).\n");
                return null;
            }

            // Only the last 30 characters of the path are logged; Math.Max keeps the start index
            // at 0 for shorter paths. For example, a 50-character path gives Substring(20).
            Debugger.Log(0, "HeyexExportRootPick", $"[ConfigService] SetHeyexExportFolder: picker returned folder \"...{picked.Path.Substring(Math.Max(0, picked.Path.Length - 30))}\". Validating Heyex export layout…\n");
            var checks = new StringBuilder();
            // ValidateHeyexFolderAsync appends its findings to checks, and
            // DescribeHeyexLayoutProblemAsync reuses them to build the error text. Because of
            // ConfigureAwait(false), the lines after this await may run off the UI thread.
            bool ok = await ValidateHeyexFolderAsync(picked, checks).ConfigureAwait(false);
            Debugger.Log(0, "HeyexExportRootPick", $"[ConfigService] SetHeyexExportFolder: layout validation result = {ok}.\n");

            // A layout that fails validation throws with a readable description, and no grant is
            // recorded.
            if (!ok)
                throw new InvalidOperationException(await DescribeHeyexLayoutProblemAsync(picked, checks).ConfigureAwait(false));

            StorageApplicationPermissions.FutureAccessList.Add(picked, HeyexExportToken);
            return picked;
        }

        #region ImageNet-5 hierarchy root (the user-picked FOLDER serving ".ImageNet.01 - Studies")

        /// <summary>
        /// Stable future-access token for the ImageNet-5 root serving a study's declared location.
        /// </summary>
        public static string GetImageNet5RootToken(string declaredLocation)
        {
            // A null location becomes an empty string. Lower-casing after the rewrite makes
            // locations that differ only in letter case map to the same token.
            var normalized = LORVIDEX.Core.ImageNet5.ImageNet5PathResolver.RewriteLocation(declaredLocation ?? string.Empty, null)
                .ToLowerInvariant();
            var data = CryptographicBuffer.ConvertStringToBinary(normalized, BinaryStringEncoding.Utf8);
            var hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(data);
            var hex = CryptographicBuffer.EncodeToHexString(hash).ToLowerInvariant();
            // The hash is hex-encoded and only its first 16 hex characters (8 bytes of the
            // SHA-256) follow the prefix, so every token has the same fixed length.
            return ImageNet5RootTokenPrefix + hex[..16];
        }

        /// <summary>
        /// Resolve (informational, never creating) the previously granted <see cref="LORVIDEX.Core.ImageNet5.ImageNet5GrantedRoot"/>
        /// covering a study's declared root location.
        /// </summary>
        public static async Task<ImageNet5RootGrant> FindImageNet5RootGrantAsync(string declaredLocation)
        {
            if (string.IsNullOrWhiteSpace(declaredLocation)) return null;
            var rewritten = LORVIDEX.Core.ImageNet5.ImageNet5PathResolver.RewriteLocation(declaredLocation, null);
            // A location that is blank, or that rewrites to empty, can have no covering grant.
            if (string.IsNullOrEmpty(rewritten)) return null;
            // The nearest ancestor (the location itself first) granted under its own token serves the location.
            foreach (var ancestor in LORVIDEX.Core.ImageNet5.ImageNet5PathResolver.EnumerateAncestors(rewritten))
            {
                // The token is derived exactly as when a root is granted, so a grant made on a
                // parent folder is found here for any location beneath it.
                var token = GetImageNet5RootToken(ancestor);
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
                {
                    var grant = new ImageNet5RootGrant(token, ancestor);
                    // Opening the granted folder may fail; that error is swallowed and the grant
                    // is still returned. This means an existing token counts as a grant even when
                    // its folder cannot be opened right now.
                    try
                    {
                        grant.ProcessFolder(await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token).AsTask().ConfigureAwait(false), declaredLocation);
                    }
                    catch
                    {
                    }
                    return grant;
                }
            }
            return null;
        }

        /// <summary>
        /// The folder serving <paramref name="declaredLocation"/>, or null when not granted / not ancestor-covered.
        /// </summary>
        public static async Task<StorageFolder> GetImageNet5RootFolderAsync(string declaredLocation)
        {
            // The grant search and the folder open happen separately, so the folder is fetched
            // again by token. Any failure yields null rather than an exception.
            var grant = await FindImageNet5RootGrantAsync(declaredLocation);
            if (grant == null) return null;
            StorageFolder folder;
            try
            {
                folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(grant.Token).AsTask().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
            // What the caller receives is ProcessFolder's result for the declared location, not
            // necessarily the granted root folder itself.
            return folder != null ? grant.ProcessFolder(folder, declaredLocation) : null;
        }

        #endregion ImageNet-5 hierarchy root

        public static void ClearImageNet5OctArchiveFolder()
        {
            try
            {
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem(ImageNet5OctArchiveToken))
                {
                    StorageApplicationPermissions.FutureAccessList.Remove(ImageNet5OctArchiveToken);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Like ClearLocalDataRootFolder, this uses the literal "LocalDataRoot" token, the same
        /// string the conflict check lists as the known-FILES lane.
        /// </summary>
        public static bool HasLocalDataFolderGrant()
        {
            try
            {
                return StorageApplicationPermissions.FutureAccessList.ContainsItem("LocalDataRoot");
            }
            catch
            {
                return false;
            }
        }

        public static string LocalDataFolderState
        {
            get
            {
                lock (sLocalDataLock)
                {
                    return sLocalDataState;
                }
            }
        }

        /// <summary>
        /// Among the state strings seen here, "fallback" and "full" count as falling back, while
        /// "none" does not.
        /// </summary>
        public static bool LocalDataFolderFallingBack
        {
            get
            {
                lock (sLocalDataLock)
                {
                    return sLocalDataState == "fallback" || sLocalDataState == "full";
                }
            }
        }

        /// <summary>
        /// Reads -1 after any invalidation until a new lookup fills the value in.
        /// </summary>
        public static long LocalDataFreeBytes
        {
            get
            {
                lock (sLocalDataLock)
                {
                    return sLocalDataFreeBytes;
                }
            }
        }

        public static Task<StorageFolder> GetLocalDataRootFolderAsync()
        {
            lock (sLocalDataLock)
            {
                // A check time of -1 means never checked or invalidated, and that always skips the
                // cache. Otherwise, say a check at 1000 ms: any call before 1000 ms plus the
                // recheck span gets the cached root (possibly null) without any I/O.
                if (sLocalDataCheckedMs >= 0 && sLocalDataClock.ElapsedMilliseconds - sLocalDataCheckedMs < LocalDataRecheck.TotalMilliseconds)
                    return Task.FromResult(sLocalDataRoot);
                // Concurrent callers share one lookup task instead of each starting its own. The
                // current generation is passed in so the lookup runs against the value that
                // invalidation increments.
                if (sLocalDataLookup == null)
                    sLocalDataLookup = LookupLocalDataRootAsync(sLocalDataGeneration);
                return sLocalDataLookup;
            }
        }

        public static Task<LocalDataDriveSizes> ReadLocalDataDriveSizesAsync(StorageFolder folder)
        {
            return GetLocalDataDriveSizesAsync(folder, null);
        }

        public static void InvalidateLocalDataRootFolder()
        {
            InvalidateLocalDataRootFolder(false);
        }

        /// <summary>
        /// Incrementing the generation, nulling the lookup and setting the check time to -1
        /// together force the next GetLocalDataRootFolderAsync to start a fresh lookup. Only
        /// removal of the grant resets the state to "none"; the public overload keeps the last
        /// state.
        /// </summary>
        private static void InvalidateLocalDataRootFolder(bool grantRemoved)
        {
            lock (sLocalDataLock)
            {
                sLocalDataGeneration++;
                sLocalDataRoot = null;
                sLocalDataCheckedMs = -1;
                if (grantRemoved)
                    sLocalDataState = "none";
                sLocalDataFreeBytes = -1;
                sLocalDataCapacityBytes = -1;
                sLocalDataLookup = null;
            }
        }

        /// <summary>
        /// Exact token matches win over prefix matches. Both comparisons are ordinal, so they are
        /// case-sensitive, and null is returned for an empty or unknown token.
        /// </summary>
        private static string LocalDataLaneLabel(string token)
        {
            if (string.IsNullOrEmpty(token))
                return null;
            foreach (KeyValuePair<string, string> grant in LocalDataLaneGrants)
            {
                if (string.Equals(grant.Value, token, StringComparison.Ordinal))
                    return grant.Key;
            }
            foreach (KeyValuePair<string, string> prefix in LocalDataLaneGrantPrefixes)
            {
                if (token.StartsWith(prefix.Value, StringComparison.Ordinal))
                    return prefix.Key;
            }
            return null;
        }

        private static async Task<string> FindLaneFolderConflictAsync(StorageFolder pickedFolder)
        {
            var lanes = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("fundus (Topcon)", TopconFundusToken),
                new KeyValuePair<string, string>("fundus (Optos)", OptosLocalStoreToken),
                new KeyValuePair<string, string>("Heyex OCT volumes", HeyexExportToken),
                new KeyValuePair<string, string>("known-FILES lane", "LocalDataRoot"),
            };
            foreach (var entry in StorageApplicationPermissions.FutureAccessList.Entries)
            {
                if (entry.Token != null && entry.Token.StartsWith(ImageNet5RootTokenPrefix, StringComparison.Ordinal))
                    lanes.Insert(lanes.Count - 1, new KeyValuePair<string, string>("legacy ImageNet Free2Import lane", entry.Token));
            }
            var diag = new List<string> { $"picked=<{pickedFolder.Path}>" };
            string result = null;
            // One stopwatch serves as the shared time budget for every probe across all lanes.
            var deadline = Stopwatch.StartNew();
            try
            {
                result = await FindSameMachineLaneConflictAsync(pickedFolder, lanes, deadline, diag).ConfigureAwait(false);
                return result;
            }
            finally
            {
                // Runs in finally, so the diagnostics are logged whether the check returns a
                // message or throws.
                LogLocalDataConflictCheck(diag, result, deadline);
            }
        }

        private static async Task<string> FindSameMachineLaneConflictAsync(StorageFolder pickedFolder, List<KeyValuePair<string, string>> lanes, Stopwatch deadline, List<string> diag)
        {
            string result = null;
            // Lanes are probed in list order, and the first conflict found ends the loop. A null
            // result means no conflict was found.
            foreach (var lane in lanes)
            {
                // An unverifiable grant (MTP phone, offline drive, missing folder) never blocks changing the root.
                StorageFolder grant;
                try
                {
                    // The first await resolves this single task; the second await reuses the
                    // already finished task and issues no second GetFolderAsync call.
                    var ours = StorageApplicationPermissions.FutureAccessList.GetFolderAsync(lane.Value).AsTask();
                    if (await WithLocalDataTimeoutAsync(ours, deadline).ConfigureAwait(false) == null)
                    {
                        diag.Add($"[{lane.Key}] grant missing");
                        continue;
                    }
                    grant = await WithLocalDataTimeoutAsync(ours, deadline).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    diag.Add($"[{lane.Key}] grant unavailable ({ex.GetType().Name})");
                    continue;
                }
                try
                {
                    // The cheap path comparison runs first; the child-identity checks below only
                    // run when the paths differ.
                    if (SamePath(grant.Path, pickedFolder.Path))
                    {
                        diag.Add($"[{lane.Key}] SAME FOLDER <{grant.Path}>");
                        result = $"that folder is already the {lane.Key} lane. Choose a different folder.";
                        break;
                    }
                    // The same folder may be reached under different paths; compare the identity of its children.
                    var picked = await ReadLocalDataFolderIdentityAsync(pickedFolder, deadline).ConfigureAwait(false);
                    var granted = await WithLocalDataTimeoutAsync(ReadLocalDataFolderIdentityAsync(grant, deadline), deadline).ConfigureAwait(false);
                    if (SameLocalDataIdentity(picked, granted))
                    {
                        diag.Add($"[{lane.Key}] SAME FOLDER <{grant.Path}>");
                        result = $"that folder is already the {lane.Key} lane. Choose a different folder.";
                        break;
                    }
                    // The lane is nested INSIDE the picked folder.
                    if (await WithLocalDataTimeoutAsync(SubtreeHasLocalDataIdentityAsync(pickedFolder, granted, deadline), deadline).ConfigureAwait(false))
                    {
                        diag.Add($"[{lane.Key}] NESTED IN <{grant.Path}>");
                        result = $"that folder contains the {lane.Key} lane. Choose a different folder.";
                        break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exInner)
                {
                    // A failing device must never look like a successful conflict check.
                    diag.Add($"[{lane.Key}] probe failed ({exInner.GetType().Name})");
                    // Any other probe failure stops the whole check, and the remaining lanes are
                    // not examined.
                    throw new UnverifiableLocalDataGrantException(lane.Key, "A known lane folder could not be checked", grant.Path);
                }
            }
            return result;
        }

        private static void LogLocalDataConflictCheck(List<string> diag, string result, Stopwatch deadline)
        {
            try
            {
                // Telemetry errors are swallowed so that logging can never change the outcome of
                // the check. A null result is logged as "(allowed)".
                App.LogTelemetry("LocalDataFolderConflictCheck", null, new Dictionary<string, string>
                {
                    ["result"] = result ?? "(allowed)",
                    ["elapsedMs"] = ((long)deadline.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
                    ["detail"] = string.Join(" | ", diag),
                }, null);
            }
            catch { }
        }

        private static string DescribeLocalDataIdentity(LocalDataFolderIdentity identity)
        {
            if (identity == null) return "(none)";
            var parts = new List<string>();
            // Each child is rendered as its name, then "@", then its UTC creation time to the
            // second. The "cut " prefix marks a truncated identity.
            foreach (var child in identity.Children)
                parts.Add(child.Key + "@" + new DateTime(child.Value, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            return (identity.Truncated ? "cut " : string.Empty) + "[" + string.Join(",", parts) + "]";
        }

        private static async Task<IReadOnlyList<StorageFolder>> ListChildFoldersAsync(StorageFolder folder, uint max, Stopwatch deadline)
        {
            QueryOptions queryOptions = new(CommonFolderQuery.DefaultQuery);
            queryOptions.FolderDepth = FolderDepth.Shallow;
            return await WithLocalDataTimeoutAsync(folder.CreateFolderQueryWithOptions(queryOptions).GetFoldersAsync(0, max).AsTask(), deadline).ConfigureAwait(false);
        }

        /// <summary>
        /// A caller fetches one more folder than the limit so that overflow shows up. With a limit
        /// of 3, a fourth folder finds Count == 3 and sets Truncated; exactly 3 folders leave it
        /// unset.
        /// </summary>
        private static LocalDataFolderIdentity LocalDataIdentityOf(IReadOnlyList<StorageFolder> kids, int limit)
        {
            // Enumeration order is not guaranteed to be stable, so equality below is an UNORDERED MULTISET comparison.
            var identity = new LocalDataFolderIdentity();
            foreach (StorageFolder child in kids)
            {
                if (identity.Children.Count == limit) { identity.Truncated = true; break; }
                // Each child's name and creation time, in UTC ticks, together form its
                // contribution to the identity.
                identity.Children.Add(new KeyValuePair<string, long>(child.Name, child.DateCreated.UtcTicks));
            }
            return identity;
        }

        /// <summary>This device's own names for the host (the machine name and each network-adapter
        /// name), read best-effort: a failed read contributes nothing.</summary>
        internal static List<string> ThisPcNames()
        {
            // Each of the three sources is wrapped separately, so one failing read does not lose
            // the others. The list may contain duplicates and can be empty.
            var names = new List<string>();
            try { names.Add(GetComputerName()); } catch { }
            try { names.Add(GetHostName()); } catch { }
            try { foreach (var name in Windows.Networking.Connectivity.NetworkInformation.GetHostNames()) names.Add(name.CanonicalName); } catch { }
            return names;
        }

        private static async Task<LocalDataFolderIdentity> ReadLocalDataFolderIdentityAsync(StorageFolder folder, Stopwatch deadline)
        {
            // The listing is fetched with a cap of the maximum plus one, so that
            // LocalDataIdentityOf can detect overflow.
            var identity = LocalDataIdentityOf(await ListChildFoldersAsync(folder, LocalDataIdentityMaxChildren + 1, deadline).ConfigureAwait(false), LocalDataIdentityMaxChildren);
            if (identity.Truncated)
            {
                // A truncated listing cannot prove identity.
                throw new UnverifiableLocalDataGrantException(null, "A Heyex root has more folders than IA.Windows enumerates while changing the database root", folder?.Path);
            }
            return identity;
        }

        /// <summary>
        /// An identity missing on either side never counts as a match.
        /// </summary>
        private static bool SameLocalDataIdentity(LocalDataFolderIdentity a, LocalDataFolderIdentity b) =>
            a != null && b != null && LocalDataFolder.SameFolderIdentity(a.Children, a.Truncated, b.Children, b.Truncated);

        /// <summary>
        /// Performs a depth-first walk over every descendant of root, but not root itself. Child
        /// listings at each level are uncapped. Any child whose own listing overflows throws, which
        /// aborts the search.
        /// </summary>
        private static async Task<bool> SubtreeHasLocalDataIdentityAsync(StorageFolder root, LocalDataFolderIdentity target, Stopwatch deadline)
        {
            foreach (StorageFolder child in await ListChildFoldersAsync(root, uint.MaxValue, deadline).ConfigureAwait(false))
            {
                var candidate = await ReadLocalDataFolderIdentityAsync(child, deadline).ConfigureAwait(false);
                if (SameLocalDataIdentity(candidate, target))
                    return true;
                if (await SubtreeHasLocalDataIdentityAsync(child, target, deadline).ConfigureAwait(false))
                    return true;
            }
            return false;
        }

        public static void ClearLocalDataRootFolder()
        {
            try
            {
                // Failure to remove the grant is ignored, but the invalidation below still runs
                // and resets the state to "none".
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem("LocalDataRoot"))
                {
                    StorageApplicationPermissions.FutureAccessList.Remove("LocalDataRoot");
                }
            }
            catch
            {
            }
            InvalidateLocalDataRootFolder(true);
        }

        /// <summary>
        /// Runs MeasureSidecarsCoreAsync on the thread pool with sizes enabled. The returned task
        /// completes when that inner asynchronous work finishes.
        /// </summary>
        public static Task<LORVIDEX.Core.Ingest.LocalDataMeasure> MeasureSidecarsAsync(StorageFolder parent) =>
            Task.Run(() => MeasureSidecarsCoreAsync(parent, sizes: true));
    }
}
