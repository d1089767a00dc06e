/*
 * Moves sidecar files out of lane folders in the app's local folder into same-named subfolders
 * under a chosen root, tallying each file as moved, skipped, vanished or failed in one shared
 * result object. Up to three scan-and-move passes run, and progress goes to an optional callback.
 * The leftover routine reuses the move only when measurement finds files. Fallback diagnostics are
 * rate-limited through a shared clock and timestamp guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
	public static partial class ConfigService
	{
		public static async Task<LocalDataMoveResult> MoveExistingSidecarsAsync(StorageFolder root, Action<LocalDataMoveResult> progress)
		{
			LocalDataMoveResult result = new LocalDataMoveResult();
			Stopwatch clock = Stopwatch.StartNew();
			StorageFolder localFolder = ApplicationData.Current.LocalFolder;
			// Caches each lane's target folder by lane name, ignoring case, so it is created or
			// opened once across all passes.
			Dictionary<string, StorageFolder> targetFolders = new Dictionary<string, StorageFolder>(StringComparer.OrdinalIgnoreCase);
			int sinceProgress = 0;
			// Each pass rescans the lanes, catching files that failed or appeared meanwhile; a
			// scan that finds nothing ends the loop.
			for (int pass = 1; pass <= 3; pass++)
			{
				List<KeyValuePair<string, StorageFile>> pending = new List<KeyValuePair<string, StorageFile>>();
				foreach (string laneName in LocalDataFolder.LaneFolderNames)
				{
					try
					{
						StorageFolder laneFolder = await localFolder.TryGetItemAsync(laneName).AsTask().ConfigureAwait(false) as StorageFolder;
						if (laneFolder == null)
						{
							continue;
						}
						IReadOnlyList<StorageFile> files = await laneFolder.GetFilesAsync().AsTask().ConfigureAwait(false);
						foreach (StorageFile file in files)
						{
							if (LocalDataFolder.IsSidecarFile(file.Name))
							{
								pending.Add(new KeyValuePair<string, StorageFile>(laneName, file));
							}
						}
					}
					catch
					{
					}
				}
				result.Passes = pass;
				if (pending.Count == 0)
				{
					break;
				}
				// Total is cumulative, so a file retried in a later pass is counted again.
				result.Total += pending.Count;
				foreach (KeyValuePair<string, StorageFile> entry in pending)
				{
					Exception failure = null;
					try
					{
						StorageFolder targetFolder;
						if (!targetFolders.TryGetValue(entry.Key, out targetFolder))
						{
							targetFolder = await root.CreateFolderAsync(entry.Key, CreationCollisionOption.OpenIfExists).AsTask().ConfigureAwait(false);
							targetFolders[entry.Key] = targetFolder;
						}
						// The sentinels -1 and -2 differ, so two unreadable sizes never compare
						// equal and never count as a match.
						long sourceSize = -1L;
						try
						{
							BasicProperties sourceProperties = await entry.Value.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
							sourceSize = (long)sourceProperties.Size;
						}
						catch
						{
						}
						StorageFile existing = await targetFolder.TryGetItemAsync(entry.Value.Name).AsTask().ConfigureAwait(false) as StorageFile;
						long existingSize = -2L;
						if (existing != null)
						{
							try
							{
								BasicProperties existingProperties = await existing.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
								existingSize = (long)existingProperties.Size;
							}
							catch
							{
							}
						}
						// A same-named target file of the same size counts as already moved: the
						// source is deleted and counted as skipped.
						if (existing != null && sourceSize >= 0L && existingSize == sourceSize)
						{
							await entry.Value.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false);
							result.Skipped++;
						}
						else
						{
							await entry.Value.MoveAsync(targetFolder, entry.Value.Name, NameCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
							result.Moved++;
							// An unknown size (-1) adds nothing to Bytes.
							result.Bytes += sourceSize > 0L ? sourceSize : 0L;
						}
					}
					catch (Exception ex)
					{
						failure = ex;
					}
					if (failure != null)
					{
						// A failure whose source no longer exists counts as vanished, not failed;
						// only the first three real failures reach the support diagnostics.
						if (!File.Exists(entry.Value.Path))
						{
							result.Vanished++;
						}
						else
						{
							result.Failed++;
							if (result.Failed <= 3)
							{
								try
								{
									await App.AppendSupportDiagnosticAsync("LocalDataFolder", "Could not move " + entry.Key + "\\" + entry.Value.Name, failure);
								}
								catch
								{
								}
							}
						}
					}
					// The counter carries across passes, so the callback fires after every 100th
					// file processed, receiving the same live result object; its exceptions are
					// swallowed.
					sinceProgress++;
					if (sinceProgress >= 100 && progress != null)
					{
						sinceProgress = 0;
						result.Milliseconds = clock.ElapsedMilliseconds;
						try
						{
							progress(result);
						}
						catch
						{
						}
					}
				}
				// The counters are cumulative, so this stops only when every file so far has
				// failed and none moved or skipped.
				if (result.Failed > 0 && result.Moved == 0 && result.Skipped == 0)
				{
					break;
				}
			}
			result.Milliseconds = clock.ElapsedMilliseconds;
			try
			{
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				dictionary.Add("localDataDrive", LocalDataFolder.DriveLabel(root.Path));
				dictionary.Add("localDataFolder", root.Path);
				Dictionary<string, double> metrics = new Dictionary<string, double>();
				metrics.Add("moved", result.Moved);
				metrics.Add("failed", result.Failed);
				metrics.Add("skipped", result.Skipped);
				metrics.Add("vanished", result.Vanished);
				// Dividing by 1073741824 (2^30) reports bytes in gigabytes; 2147483648 bytes gives
				// 2.0.
				metrics.Add("movedGb", result.Bytes / 1073741824.0);
				metrics.Add("elapsedMs", result.Milliseconds);
				metrics.Add("total", result.Total);
				metrics.Add("passes", result.Passes);
				App.LogTelemetry("LocalDataFolderMove", null, dictionary, metrics);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Best-effort move of sidecars still left in the local folder, swallowing all errors.
		/// </summary>
		private static async Task MoveLeftoverSidecarsAsync()
		{
			try
			{
				// A nonzero flag means another move is running, so this call returns without work.
				if (Volatile.Read(ref sLocalDataLeftoverMoveRunning) != 0)
				{
					return;
				}
				StorageFolder root = await GetLocalDataRootFolderAsync().ConfigureAwait(false);
				if (root == null)
				{
					return;
				}
				// Measuring first avoids scanning and logging a move when no sidecars exist.
				LocalDataMeasure measure = await MeasureSidecarsCoreAsync(null, false).ConfigureAwait(false);
				if (measure.Files == 0)
				{
					return;
				}
				await MoveExistingSidecarsAsync(root, null).ConfigureAwait(false);
			}
			catch
			{
			}
		}

		private static async Task LogLocalDataFallbackAsync(Exception ex, string path, string reason)
		{
			bool flag;
			lock (sLocalDataLock)
			{
				// A negative stamp means nothing has been logged yet; otherwise logging waits
				// until the spacing has elapsed. Taking the stamp inside the lock lets only one of
				// several concurrent callers through.
				flag = sLocalDataFallbackLoggedMs < 0 || sLocalDataClock.ElapsedMilliseconds - sLocalDataFallbackLoggedMs >= LocalDataFallbackLogSpacing.TotalMilliseconds;
				if (flag)
				{
					sLocalDataFallbackLoggedMs = sLocalDataClock.ElapsedMilliseconds;
				}
			}
			if (!flag)
			{
				return;
			}
			try
			{
				string eventName = "LocalDataFolderFallback";
				Exception exceptionToCapture = ex;
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				dictionary.Add("localDataDrive", LocalDataFolder.DriveLabel(path));
				dictionary.Add("localDataFolder", path ?? string.Empty);
				dictionary.Add("reason", reason);
				App.LogTelemetry(eventName, exceptionToCapture, dictionary, null);
				// The reason "full" selects the low-space message; any other reason reports that
				// the folder does not open.
				await App.AppendSupportDiagnosticAsync("LocalDataFolder", ((reason == "full") ? ("The local data folder's drive is under its floor (" + (path ?? "(unknown)") + ")") : ("The local data folder does not open (" + (path ?? "(unknown)") + ")")) + "; OCT layer data goes to this PC's system drive until it is back.", ex);
			}
			catch
			{
			}
		}
	}
}
