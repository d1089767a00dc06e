/*
 * Reads exam files from CellChek report folders and writes pipeline diagnostics. Each storage
 * lookup, stat and read is wrapped in GuardAsync with PictureReadTimeout and the caller's token.
 * The histogram read turns bytes into a string, while the report file read enforces a size limit
 * and compares file stats before and after reading. All diagnostics go through RecordStageAsync;
 * the throttled variant shares a per-stage timestamp map, and identical-exam skips share a running
 * counter.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
	public sealed partial class CellChekConnectorService
	{
		/// <summary>
		/// Returns null unless the name passes the exam and eye check, the file exists, and its
		/// size is between 1 and 65536 bytes.
		/// </summary>
		private static async Task<string> ReadHistogramAsync(CellChekEyeResult eye, CellChekExam exam, CellChekReportFolders folders, CancellationToken ct)
		{
			string fileName = eye.GraphFile?.Trim();
			if (!CellChekReportFiles.IsExamFileName(fileName, exam, eye.Eye))
			{
				return null;
			}
			StorageFolder folder = await FindReportFolderAsync(folders, "Result", ct).ConfigureAwait(continueOnCapturedContext: false);
			if (folder == null)
			{
				return null;
			}
			// The "as" cast turns a folder with that name into null, so only real files are read.
			StorageFile file = await GuardAsync<IStorageItem>(folder.TryGetItemAsync(fileName), PictureReadTimeout, ct, "histogram lookup").ConfigureAwait(continueOnCapturedContext: false) as StorageFile;
			if (file == null)
			{
				return null;
			}
			BasicProperties properties = await GuardAsync<BasicProperties>(file.GetBasicPropertiesAsync(), PictureReadTimeout, ct, "histogram stat").ConfigureAwait(continueOnCapturedContext: false);
			if (properties.Size == 0L || properties.Size > 65536)
			{
				return null;
			}
			IBuffer buffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(file), PictureReadTimeout, ct, "histogram read").ConfigureAwait(continueOnCapturedContext: false);
			CryptographicBuffer.CopyToByteArray(buffer, out byte[] value);
			StringBuilder stringBuilder = new StringBuilder((value != null) ? value.Length : 0);
			// Each byte becomes the char with the same code (0xE9 becomes 'é'), so no text
			// decoding can fail; a null array yields an empty string.
			foreach (byte c in value ?? new byte[0])
			{
				stringBuilder.Append((char)c);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns default (no Bytes, both flags false) when the folder, file or content is
		/// missing. It sets TooLarge above file.MaxBytes and Changed when the file shifted during
		/// the read; only a stable read sets Bytes.
		/// </summary>
		private static async Task<ReportFileRead> ReadReportFileAsync(CellChekReportFolders folders, CellChekReportFile file, CancellationToken ct)
		{
			ReportFileRead read = default(ReportFileRead);
			StorageFolder folder = await FindReportFolderAsync(folders, file.Folder, ct).ConfigureAwait(continueOnCapturedContext: false);
			if (folder == null)
			{
				return read;
			}
			StorageFile storageFile = await GuardAsync<IStorageItem>(folder.TryGetItemAsync(file.FileName), PictureReadTimeout, ct, "report file lookup").ConfigureAwait(continueOnCapturedContext: false) as StorageFile;
			if (storageFile == null)
			{
				return read;
			}
			BasicProperties before = await GuardAsync<BasicProperties>(storageFile.GetBasicPropertiesAsync(), PictureReadTimeout, ct, "report file stat").ConfigureAwait(continueOnCapturedContext: false);
			long size = CheckedSize(before.Size);
			if (size == 0L)
			{
				return read;
			}
			if (size > file.MaxBytes)
			{
				read.TooLarge = true;
				return read;
			}
			IBuffer buffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(storageFile), PictureReadTimeout, ct, "report file read").ConfigureAwait(continueOnCapturedContext: false);
			CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
			// A second stat catches writes during the read: 4096 bytes before and 4100 after, or a
			// new modified time, marks the read Changed.
			BasicProperties after = await GuardAsync<BasicProperties>(storageFile.GetBasicPropertiesAsync(), PictureReadTimeout, ct, "report file stat").ConfigureAwait(continueOnCapturedContext: false);
			if (bytes == null || bytes.Length != size || CheckedSize(after.Size) != size || after.DateModified != before.DateModified)
			{
				read.Changed = true;
				return read;
			}
			read.Bytes = bytes;
			return read;
		}

		private async Task RecordIdenticalSkippedAsync(string what, CellChekExam exam, string eye, int keeper)
		{
			// Interlocked keeps the shared count exact across concurrent calls, and the message
			// reports the running total.
			long value = Interlocked.Increment(ref mIdenticalSkippedCount);
			await RecordStageAsync("cellchek-identical-" + what, "CellChek holds this exam twice (same person, same second, byte-identical picture); not sent again. exam " + exam.Number.ToString(CultureInfo.InvariantCulture) + ((eye == null) ? string.Empty : (" " + eye)) + " is a copy of exam " + keeper.ToString(CultureInfo.InvariantCulture) + " skippedSoFar=" + value.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
		}

		private static async Task RecordStageAsync(string stage, string detail)
		{
			await CaptureMgr.AppendCapturePipelineDiagnosticAsync(stage, detail).ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task RecordStageThrottledAsync(string stage, string detail)
		{
			long ticks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
			// Locking the dictionary makes check-and-set atomic, so two callers on one stage
			// cannot both pass.
			lock (mLastStageUtcTicks)
			{
				// A dropped call does not update the timestamp, so the window runs from the last
				// recorded entry.
				if (mLastStageUtcTicks.TryGetValue(stage, out long last) && ticks - last < StageThrottle.Ticks)
				{
					return;
				}
				mLastStageUtcTicks[stage] = ticks;
			}
			// Recording happens after the lock is released, because await is not allowed inside a
			// lock.
			await RecordStageAsync(stage, detail).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
