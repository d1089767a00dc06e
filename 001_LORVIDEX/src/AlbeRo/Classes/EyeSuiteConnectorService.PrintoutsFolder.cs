using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo.Classes
{
    /// <summary>What the settings page asks of a running connector, and of EyeSuite's printouts folder.</summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private const string DetachedFilesSetting = "eyesuitedetachedfiles";
        private const string OwnPrintoutsBackupFolderName = "DradeZa backup";

        /// <summary>Whether the printouts folder holds files its manifest does not name.</summary>
        public enum PrintoutsAttention
        {
            None,
            ExtraFiles
        }

        /// <summary>What the files moved out of the printouts folder are.</summary>
        public enum PrintoutLooks
        {
            Other,
            EyeSuitePrintout
        }

        /// <summary>EyeSuite's own printouts in the printouts folder, by file name, as found when the plan was made.</summary>
        public sealed class ClearOwnPrintoutsPlan
        {
            internal ClearOwnPrintoutsPlan(StorageFolder folder, IReadOnlyList<string> items)
            {
                Folder = folder;
                Items = items ?? new string[0];
            }

            internal StorageFolder Folder { get; }

            public IReadOnlyList<string> Items { get; }
        }

        /// <summary>How moving files out of (or back into) the printouts folder went.</summary>
        public sealed class DetachOutcome
        {
            public int Found { get; internal set; }
            public int Moved { get; internal set; }
            public int Missing { get; internal set; }
            public string Detail { get; internal set; }

            /// <summary>The printouts folder could not be opened, so nothing was moved.</summary>
            public bool Locked { get; internal set; }
            public PrintoutLooks Looks { get; internal set; }
        }

        /// <summary>Starts the connector when it is switched on and has a server.</summary>
        public static void EnsureStarted()
        {
            if (IsWanted)
                Instance.Start();
        }

        /// <summary>Has the next pass read EyeSuite's database and folders again instead of waiting out their ages.</summary>
        public void RequestRescan(string reason)
        {
            Interlocked.Exchange(ref mNextDatabaseAttemptUtcTicks, 0L);
            Interlocked.Exchange(ref mDbReadUtcTicks, 0L);
            Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks, 0L);
            Interlocked.Exchange(ref mImagesFolderNextLookUtcTicks, 0L);
            TouchSnapshot();
            _ = RecordStageAsync("eyesuite-rescan-requested", "reason=" + SafeText(reason, 200));
        }

        /// <summary>The printouts folder was chosen again or cleared: the next pass lists it afresh.</summary>
        public void NotePrintoutsFolderChanged()
        {
            Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks, 0L);
            if (!ConfigService.HasEyeSuitePrintoutsGrant())
                SetOwnFolderIndex(EyeSuiteOwnFolderState.NotSet, null, null, null, null);
            TouchSnapshot();
        }

        /// <summary>Waits until a pass that began after this call has ended, or the connector stops, or the time is up.</summary>
        public async Task WaitUntilSettledAsync(TimeSpan timeout)
        {
            long askedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long untilUtcTicks = askedUtcTicks + timeout.Ticks;
            while (IsRunning && DateTimeOffset.UtcNow.UtcDateTime.Ticks < untilUtcTicks)
            {
                if (Interlocked.Read(ref mLastPollUtcTicks) > askedUtcTicks && Volatile.Read(ref mPollInFlight) == 0)
                    return;
                await Task.Delay(250).ConfigureAwait(false);
            }
        }

        /// <summary>ExtraFiles while the printouts folder, as last listed, holds files its manifest does not name.</summary>
        public PrintoutsAttention Attention
        {
            get
            {
                IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> manifest = mOwnManifest;
                HashSet<string> names = mOwnFolderNames;
                return manifest != null && names != null && names.Any(name => IsExtraFile(name, manifest))
                    ? PrintoutsAttention.ExtraFiles
                    : PrintoutsAttention.None;
            }
        }

        /// <summary>Whether sending is held, and why.</summary>
        public EyeSuiteSendState SendState
        {
            get { return new EyeSuiteSendState(PauseReason); }
        }

        /// <summary>Lists EyeSuite's own printouts (the PDFs its manifest names) in the printouts folder.</summary>
        public async Task<ClearOwnPrintoutsPlan> PlanClearingOwnPrintoutsAsync()
        {
            StorageFolder folder = await ResolvePrintoutsStateFolderAsync(CancellationToken.None).ConfigureAwait(false);
            if (folder == null)
                return new ClearOwnPrintoutsPlan(null, null);
            IReadOnlyList<StorageFile> files = await GuardAsync(folder.GetFilesAsync(), FolderLookupTimeout, CancellationToken.None,
                "printouts folder listing").ConfigureAwait(false);
            IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> manifest = await ReadManifestAsync(files).ConfigureAwait(false);
            List<string> items = files
                .Where(file => manifest != null && manifest.ContainsKey(file.Name)
                               && string.Equals(file.FileType, PdfStageSuffix, StringComparison.OrdinalIgnoreCase))
                .Select(file => file.Name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new ClearOwnPrintoutsPlan(folder, items);
        }

        /// <summary>
        /// Moves the planned printouts into the backup folder beside them: each is copied there first and taken out of
        /// the printouts folder only once the copy has its size. Returns how many were moved.
        /// </summary>
        public async Task<int> ClearOwnPrintoutsAsync(ClearOwnPrintoutsPlan plan)
        {
            if (plan == null || plan.Folder == null || plan.Items.Count == 0)
                return 0;
            StorageFolder backup = await plan.Folder.CreateFolderAsync(OwnPrintoutsBackupFolderName, CreationCollisionOption.OpenIfExists);
            int moved = 0;
            foreach (string name in plan.Items)
            {
                try
                {
                    StorageFile file = await plan.Folder.TryGetItemAsync(name) as StorageFile;
                    if (file == null)
                        continue;
                    BasicProperties original = await file.GetBasicPropertiesAsync();
                    StorageFile copy = await file.CopyAsync(backup, name, NameCollisionOption.GenerateUniqueName);
                    BasicProperties copied = await copy.GetBasicPropertiesAsync();
                    if (copied.Size != original.Size)
                        continue;
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    moved++;
                }
                catch (Exception ex)
                {
                    await RecordThrottledStageAsync("eyesuite-printouts-clear-failed",
                        "An EyeSuite printout could not be moved to the backup folder; it stays. exceptionType=" + ex.GetType().Name).ConfigureAwait(false);
                }
            }
            Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks, 0L);
            await RecordStageAsync("eyesuite-printouts-cleared", "planned=" + plan.Items.Count.ToString(CultureInfo.InvariantCulture)
                + " moved=" + moved.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return moved;
        }

        /// <summary>Moves the files the printouts folder's manifest does not name into the folder a person chose.</summary>
        public async Task<DetachOutcome> MoveExtraFilesAwayAsync(string chosenPath)
        {
            var outcome = new DetachOutcome();
            StorageFolder folder = await ResolvePrintoutsStateFolderAsync(CancellationToken.None).ConfigureAwait(false);
            if (folder == null || string.IsNullOrWhiteSpace(chosenPath))
            {
                outcome.Locked = true;
                outcome.Detail = "EyeSuite's printouts folder cannot be opened just now.";
                return outcome;
            }
            StorageFolder target = await StorageFolder.GetFolderFromPathAsync(chosenPath);
            IReadOnlyList<StorageFile> files = await GuardAsync(folder.GetFilesAsync(), FolderLookupTimeout, CancellationToken.None,
                "printouts folder listing").ConfigureAwait(false);
            IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> manifest = await ReadManifestAsync(files).ConfigureAwait(false);
            List<StorageFile> extra = files.Where(file => manifest != null && IsExtraFile(file.Name, manifest)).ToList();
            outcome.Found = extra.Count;
            outcome.Looks = extra.Count > 0 && extra.All(file => string.Equals(file.FileType, PdfStageSuffix, StringComparison.OrdinalIgnoreCase))
                ? PrintoutLooks.EyeSuitePrintout
                : PrintoutLooks.Other;
            var movedNames = new List<string>();
            foreach (StorageFile file in extra)
            {
                try
                {
                    await file.MoveAsync(target, file.Name, NameCollisionOption.FailIfExists);
                    movedNames.Add(file.Name);
                }
                catch (Exception ex)
                {
                    outcome.Missing++;
                    outcome.Detail = outcome.Detail ?? ex.GetType().Name;
                }
            }
            outcome.Moved = movedNames.Count;
            if (movedNames.Count > 0)
                WriteDetached(target.Path, movedNames);
            Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks, 0L);
            await RecordStageAsync("eyesuite-printouts-extra-moved", "found=" + outcome.Found.ToString(CultureInfo.InvariantCulture)
                + " moved=" + outcome.Moved.ToString(CultureInfo.InvariantCulture)
                + " missing=" + outcome.Missing.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return outcome;
        }

        /// <summary>Moves the files moved out earlier back into the printouts folder.</summary>
        public async Task<DetachOutcome> DetachExtraFilesWithConfirmationAsync()
        {
            var outcome = new DetachOutcome();
            string chosenPath;
            List<string> names = ReadDetached(out chosenPath);
            StorageFolder folder = await ResolvePrintoutsStateFolderAsync(CancellationToken.None).ConfigureAwait(false);
            if (folder == null)
            {
                outcome.Locked = true;
                outcome.Detail = "EyeSuite's printouts folder cannot be opened just now, so nothing was moved back.";
                return outcome;
            }
            outcome.Found = names.Count;
            StorageFolder source = names.Count == 0 ? null : await StorageFolder.GetFolderFromPathAsync(chosenPath);
            var left = new List<string>();
            foreach (string name in names)
            {
                try
                {
                    StorageFile file = await source.TryGetItemAsync(name) as StorageFile;
                    if (file == null)
                    {
                        outcome.Missing++;
                        continue;
                    }
                    await file.MoveAsync(folder, name, NameCollisionOption.FailIfExists);
                    outcome.Moved++;
                }
                catch (Exception ex)
                {
                    outcome.Missing++;
                    outcome.Detail = outcome.Detail ?? ex.GetType().Name;
                    left.Add(name);
                }
            }
            WriteDetached(chosenPath, left);
            Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks, 0L);
            await RecordStageAsync("eyesuite-printouts-extra-returned", "found=" + outcome.Found.ToString(CultureInfo.InvariantCulture)
                + " moved=" + outcome.Moved.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return outcome;
        }

        private static bool IsExtraFile(string name, IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> manifest)
        {
            return !string.Equals(name, ManifestFilename, StringComparison.OrdinalIgnoreCase) && !manifest.ContainsKey(name);
        }

        /// <summary>The folder's manifest.csv as it reads now; null when there is none or it cannot be read.</summary>
        private static async Task<IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow>> ReadManifestAsync(IReadOnlyList<StorageFile> files)
        {
            StorageFile manifestFile = files.FirstOrDefault(file => string.Equals(file.Name, ManifestFilename, StringComparison.OrdinalIgnoreCase));
            if (manifestFile == null)
                return null;
            try
            {
                var buffer = await GuardAsync(FileIO.ReadBufferAsync(manifestFile), FolderLookupTimeout, CancellationToken.None,
                    "printouts manifest read").ConfigureAwait(false);
                CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
                return EyeSuiteOwnPrintouts.ParseManifest(Encoding.UTF8.GetString(bytes ?? new byte[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteDetached(string folderPath, IReadOnlyCollection<string> names)
        {
            try
            {
                var values = ApplicationData.Current.LocalSettings.Values;
                if (names == null || names.Count == 0)
                    values.Remove(DetachedFilesSetting);
                else
                    values[DetachedFilesSetting] = folderPath + "|" + string.Join("|", names);
            }
            catch
            {
            }
        }

        private static List<string> ReadDetached(out string folderPath)
        {
            folderPath = null;
            try
            {
                object value;
                string text = ApplicationData.Current.LocalSettings.Values.TryGetValue(DetachedFilesSetting, out value) ? value as string : null;
                if (string.IsNullOrEmpty(text))
                    return new List<string>();
                string[] parts = text.Split('|');
                folderPath = parts[0];
                return parts.Skip(1).Where(name => name.Length > 0).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }

    /// <summary>Whether the connector sends now, or holds its output, and why.</summary>
    public sealed class EyeSuiteSendState
    {
        internal EyeSuiteSendState(EyeSuitePauseReason reason)
        {
            Reason = reason;
        }

        public EyeSuitePauseReason Reason { get; }

        /// <summary>True while the pause holds today's printouts and photos as well as history.</summary>
        public bool OutputLocked => EyeSuiteSendLock.PausesToday(Reason);
    }
}
