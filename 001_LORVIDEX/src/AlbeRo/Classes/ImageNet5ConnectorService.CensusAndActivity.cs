/*
 * Partial members of the ImageNet5 connector that time database reads, build a lane's transfer
 * census, keep the recent-activity journal and handle .fda decode failures. TimeDbReadAsync adds
 * row counts and elapsed time to a shared telemetry sample. BuildTransferCensusAsync reads a walk
 * list, keeps rows inside the backfill window and orders them through HistoryWalk. It publishes
 * the census to the lane only while its run generation is current, and it ends the lane gate
 * whether it succeeds or fails. Journal and decode-failure problems are reported as stages instead
 * of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Newtonsoft.Json;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The ImageNet5 SQL capture connector.
    /// </summary>
    public sealed partial class ImageNet5ConnectorService
    {
		// Runs one database read and adds its row count and elapsed time to the
		// poll telemetry.
		private static async Task<List<T>> TimeDbReadAsync<T>(Func<Task<List<T>>> read, PollTelemetrySample telemetry)
		{
			Stopwatch watch = Stopwatch.StartNew();
			try
			{
				List<T> rows = await read();
				// A null result adds nothing to Rows and is still returned to the caller.
				if (rows != null)
				{
					// A negative prior value counts as zero, so Rows of -1 followed by 12 rows
					// gives 12.
					telemetry.Rows = Math.Max(0L, telemetry.Rows) + rows.Count;
				}
				return rows;
			}
			finally
			{
				// Because this runs in finally, the time spent on a read that throws is still
				// counted.
				telemetry.DbReadMs = Math.Max(0L, telemetry.DbReadMs) + watch.ElapsedMilliseconds;
			}
		}

		// Lists the lane's walk, keeps the rows in scope, and hands the resulting
		// census to the lane while the run is still current.
		private async Task BuildTransferCensusAsync(
			ImageNet5ConnectionSettings settings,
			LaneTransfer lane,
			ImageNet5Cursor end,
			bool walkEnded,
			OptosLocalBackfillWindow windowChoice,
			string walkName,
			bool newestFirst,
			string scope,
			string window,
			int generation)
		{
			try
			{
				try
				{
					List<ImageNet5WalkRow> rows;
					// The reader is disposed before filtering, so the connection stays open only
					// for the read.
					using (ImageNet5SqlReader reader = await ImageNet5SqlReader.OpenAsync(settings).ConfigureAwait(false))
					{
						if (lane.Oct)
						{
							rows = await reader.ReadOctWalkListAsync(end).ConfigureAwait(false);
						}
						else
						{
							rows = await reader.ReadPhotoWalkListAsync(end).ConfigureAwait(false);
						}
					}

					long nowLocalTicks = DateTime.Now.Ticks;
					Dictionary<long, Guid> uids = new Dictionary<long, Guid>();
					List<HistoryWalkEntry> entries = new List<HistoryWalkEntry>(rows.Count);
					int notListable = 0;
					foreach (ImageNet5WalkRow row in rows)
					{
						// Rows outside the window are dropped. Only those with no capture time are
						// counted as not listable.
						if (!InScope(true, row.CapturedLocal, windowChoice, nowLocalTicks))
						{
							if (!row.CapturedLocal.HasValue)
							{
								notListable++;
							}
						}
						else
						{
							HistoryWalkEntry entry = row.ToEntry();
							// This maps entry ids back to their Guids for the visit callback. If
							// an id repeats, the last Guid wins.
							uids[entry.Id] = row.Uid;
							entries.Add(entry);
						}
					}

					string walkSetting = lane.Oct ? OctWalkSetting : PhotoWalkSetting;
					string walkKeySetting = lane.Oct ? OctWalkKeySetting : PhotoWalkKeySetting;
					bool sameWalk = string.Equals(ReadSetting(walkSetting), walkName, StringComparison.Ordinal);
					// The saved resume key is used only when the stored walk name matches exactly.
					// Otherwise the walk starts from its beginning.
					HistoryWalkKey? resumeKey = sameWalk ? ReadWalkKey(walkKeySetting) : null;
					HistoryWalk walk = HistoryWalk.Create(entries, newestFirst, resumeKey);

					TransferCensus census = new TransferCensus
					{
						Scope = scope,
						Window = window,
						Source = settings.Database,
						WalkEnded = walkEnded,
						SourceRows = rows.Count,
						NotListable = notListable,
						Keys = new List<string>(entries.Count),
						Passed = new List<bool>(entries.Count)
					};
					// Keys and Passed are filled together, so the same index in each describes the
					// same entry.
					walk.VisitInOrder((id, passed) =>
					{
						census.Keys.Add(uids[id].ToString());
						census.Passed.Add(passed);
					});
					// A census from a superseded run is discarded, so it cannot replace a newer
					// run's result.
					if (IsRunActive(generation))
					{
						lane.Ready = census;
					}
				}
				catch (Exception ex)
				{
					// On failure the lane's Ready value is left unchanged.
					lane.Gate.NoteFailed();
					await RecordThrottledStageAsync("imagenet5-transfer-census-failed",
						"lane=" + lane.Lane + " " + ex.GetType().Name).ConfigureAwait(false);
				}
			}
			finally
			{
				// End runs on both success and failure, so the gate is always released.
				lane.Gate.End();
			}
		}

		// Adds one entry to the recent-activity journal (newest first, at most 50)
		// and rewrites the journal file through a temporary file.
		private async Task RecordActivityAsync(
			ImageNet5BrowseItemKind kind,
			string result,
			string source,
			string mrn,
			string eye,
			Guid uid,
			DateTime? captureDate)
		{
			try
			{
				await EnsureActivityLoadedAsync();
				string json;
				// Insert, trim and serialize run under one lock so the JSON matches one consistent
				// list. The file I/O happens outside the lock.
				lock (mActivity)
				{
					mActivity.Insert(0, new ImageNet5ActivityEntry(DateTimeOffset.UtcNow, kind, result, source, mrn, eye, uid, captureDate));
					// The oldest entries sit at the end, so trimming from there keeps the newest
					// 50.
					while (mActivity.Count > 50)
					{
						mActivity.RemoveAt(mActivity.Count - 1);
					}
					json = SerializeActivity(mActivity);
				}
				StorageFile temp = await ApplicationData.Current.LocalFolder.CreateFileAsync(
					ActivityTempFileName, CreationCollisionOption.ReplaceExisting);
				await FileIO.WriteTextAsync(temp, json);
				// The journal file is replaced only after the temporary file has been fully
				// written.
				await temp.RenameAsync(ActivityFileName, NameCollisionOption.ReplaceExisting);
			}
			catch (Exception ex)
			{
				await RecordThrottledStageAsync("imagenet5-activity-journal-failed",
					"The recent-activity journal could not be written. exceptionType=" + ex.GetType().Name);
			}
		}

		// Counts an .fda that could not be decoded and owes it for a later retry
		// unless the same content was already saved.
		private async Task<OctResult> OctDecodeFailedAsync(OctCandidate candidate, string contentSha256, string phase, Exception ex)
		{
			Interlocked.Increment(ref mOctDecodeFailed);
			string fileName = candidate.Observation.FileName;
			OptosLocalSeenLedgerRow seen;
			// The file counts as saved before only when a ledger row exists and its hash matches
			// this content exactly.
			bool savedBefore = mOctLedger.TryGet(fileName, out seen)
				&& string.Equals(seen.ContentSha256, contentSha256, StringComparison.Ordinal);
			if (!savedBefore)
			{
				await OweAsync(OwedOctLane, fileName, "oct-decode-failed", true,
					candidate.Row.MeasurementDateTime ?? candidate.Row.SessionDate);
			}
			SetOctLaneState("oct decode failed");
			await RecordStageAsync("imagenet5-oct-decode-failed",
				"An .fda could not be decoded; "
				+ (savedBefore ? "this content was saved before" : "owed and retried on the slow back-off")
				+ ". phase=" + phase
				+ " exceptionType=" + ex.GetType().Name
				+ " total=" + OctDecodeFailed.ToString(CultureInfo.InvariantCulture));
			return OctResult.DecodeFailed;
		}
	}
}
