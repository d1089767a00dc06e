using LORVIDEX.Core.Ingest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
	public static partial class CaptureMgr
	{
		static async Task RunMoveDicomFilesToWatchFolderScheduledInboxSweep(TimeSpan coalesce)
		{
			try
			{
				try
				{
					await Task.Delay(coalesce).ConfigureAwait(false);
				}
				finally
				{
					Volatile.Write(ref sInboxRoundScheduled, 0);
				}

				var folder = mWatchFolder;

				if (folder != null && !InboxRoundIsHeld() && App.aTenantStatus is 1 or 2 && DateTimeOffset.UtcNow.UtcTicks >= InboxRoundsBlockedUntilUtcTicks())
				{
					var scheduledFiles = await ListInboxBatchAsync(folder, 1, null).ConfigureAwait(false);
					if (scheduledFiles.Count > 0)
						PreProcessWatchFolder();
				}
			}
			catch (Exception)
			{
			}
		}

		static async Task<List<StorageFile>> ListFilesRecursiveAsync(StorageFolder root, CancellationTokenSource pCancelTokenSource = null)
		{
			var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (LORVIDEX.Core.Ingest.ExamSchedulerCoalesce.IsInitialized &&
				!string.IsNullOrWhiteSpace(mExamSchedulerCoalesceFolder) &&
				PathsEqual(root.Path, mExamSchedulerCoalesceFolder))
			{
				var dir = new DirectoryInfo(mExamSchedulerCoalesceFolder);
				var exam = LORVIDEX.Core.Ingest.ExamSchedulerCoalesce.TryResolveExamXmlFile(dir);
				foreach (var other in dir.EnumerateFiles("*.xml"))
				{
					if (exam.Path != other.FullName)
					{
						skip.Add(other.FullName);
					}
				}
			}

			var query = root.CreateFileQuery(CommonFileQuery.OrderByName);

			async Task<IReadOnlyList<StorageFile>> Batch(uint start, uint count)
			{
				return await query.GetFilesAsync(start, count);
			}

			bool IsExcluded(string path)
			{
				return skip.Contains(path);
			}

			return await Dialogs.WIAHelper.ListFilesAsync(Batch, null, IsExcluded, pCancelTokenSource).ConfigureAwait(false);
		}
	}
}
