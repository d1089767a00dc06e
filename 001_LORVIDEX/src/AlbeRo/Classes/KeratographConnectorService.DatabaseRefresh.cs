using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
namespace AlbeRo.Classes
{
	public sealed partial class KeratographConnectorService
	{
		private async Task RefreshDatabaseAsync(KeratographLayout layout, PollTelemetrySample telemetry, int generation, CancellationToken ct)
		{
			byte[] bytes = null;
			long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
			if (nowUtcTicks < mNextDatabaseAttemptUtcTicks)
			{
				return;
			}
			BasicProperties properties;
			try
			{
				properties = await GuardAsync<BasicProperties>(layout.Database.GetBasicPropertiesAsync(), FolderLookupTimeout, ct, "database stat").ConfigureAwait(false);
			}
			catch (KeratographFolderTimeoutException timeout)
			{
				mNextDatabaseAttemptUtcTicks = nowUtcTicks + DatabaseRetryAfterFailure.Ticks;
				await SetFailureAsync("folder not answering", "keratograph-folder-not-answering", "what=" + timeout.What).ConfigureAwait(false);
				return;
			}
			long sizeBytes = CheckedSize(properties.Size);
			long lastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks;
			bool changed = sizeBytes != mDbSizeBytes || lastWriteUtcTicks != mDbLastWriteUtcTicks;
			bool stale = nowUtcTicks - mDbReadUtcTicks >= DatabaseMaxAge.Ticks;
			if (!changed && !stale)
			{
				return;
			}
			if (sizeBytes <= 0L || sizeBytes > MaxDatabaseBytes)
			{
				mNextDatabaseAttemptUtcTicks = nowUtcTicks + DatabaseRetryAfterFailure.Ticks;
				await SetFailureAsync("database unreadable", "keratograph-database-unreadable", "phase=size bytes=" + sizeBytes.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
				return;
			}
			Stopwatch stopwatch = Stopwatch.StartNew();
			try
			{
				IBuffer buffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(layout.Database), DatabaseReadTimeout, ct, "database read").ConfigureAwait(false);
				CryptographicBuffer.CopyToByteArray(buffer, out bytes);
				BasicProperties after = await GuardAsync<BasicProperties>(layout.Database.GetBasicPropertiesAsync(), FolderLookupTimeout, ct, "database stat").ConfigureAwait(false);
				if (bytes == null || bytes.Length != sizeBytes || CheckedSize(after.Size) != sizeBytes || after.DateModified.UtcDateTime.Ticks != lastWriteUtcTicks)
				{
					await RecordThrottledStageAsync("keratograph-database-busy", "The Keratograph's database changed while it was being read; the previous exam list is kept.").ConfigureAwait(false);
					return;
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (KeratographFolderTimeoutException timeout)
			{
				mNextDatabaseAttemptUtcTicks = nowUtcTicks + DatabaseRetryAfterFailure.Ticks;
				await SetFailureAsync("folder not answering", "keratograph-folder-not-answering", "what=" + timeout.What).ConfigureAwait(false);
				return;
			}
			catch (Exception ex)
			{
				mNextDatabaseAttemptUtcTicks = nowUtcTicks + DatabaseRetryAfterFailure.Ticks;
				await SetFailureAsync("database unreadable", "keratograph-database-unreadable", "phase=read exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
				return;
			}
			telemetry.DbReadMs = stopwatch.ElapsedMilliseconds;
			ct.ThrowIfCancellationRequested();
			DatabaseRead read;
			try
			{
				read = await GuardAsync<DatabaseRead>(Task.Run<DatabaseRead>(() => ParseDatabase(bytes), ct), DatabaseParseTimeout, ct, "database parse").ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				mNextDatabaseAttemptUtcTicks = nowUtcTicks + DatabaseRetryAfterFailure.Ticks;
				bool notRecognized = ex is KeratographFormatException;
				await SetFailureAsync(notRecognized ? "database not recognized" : "database unreadable", notRecognized ? "keratograph-database-not-recognized" : "keratograph-database-unreadable", "phase=parse exceptionType=" + ex.GetType().Name + " message=" + SafeText(ex.Message, 160)).ConfigureAwait(false);
				return;
			}
			if (!IsRunActive(generation) || !string.Equals(layout.Database.Path, mLayoutDatabasePath, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			bool examsChanged = changed || mExamsDatabasePath == null || read.Exams.Count != mExams.Count;
			mExams = read.Exams;
			mSkippedRows = read.SkippedRows;
			mExamsDatabasePath = layout.Database.Path;
			if (examsChanged)
			{
				mExamsVersion = mExamsVersion + 1;
			}
			DateTime? lastExam = null;
			foreach (KeratographExam exam in read.Exams)
			{
				if (exam.IsKeratograph && (!lastExam.HasValue || exam.ExamDate > lastExam.Value))
				{
					lastExam = exam.ExamDate;
				}
			}
			lock (mStateLock)
			{
				mLastExamLocal = lastExam;
			}
			await PersistKnownKeysAsync(layout.Database.Path, read.Exams).ConfigureAwait(false);
			mDbSizeBytes = sizeBytes;
			mDbLastWriteUtcTicks = lastWriteUtcTicks;
			mDbReadUtcTicks = nowUtcTicks;
			mDatabaseFingerprint = Sha256Hex(Encoding.UTF8.GetBytes(layout.Database.Path + "|" + sizeBytes.ToString(CultureInfo.InvariantCulture)));
			telemetry.Exams = read.Exams.Count;
			telemetry.DbParseMs = stopwatch.ElapsedMilliseconds - telemetry.DbReadMs;
			if (changed)
			{
				await RecordThrottledStageAsync("keratograph-database-read", "exams=" + read.Exams.Count.ToString(CultureInfo.InvariantCulture) + " skippedRows=" + read.SkippedRows.ToString(CultureInfo.InvariantCulture) + " bytes=" + sizeBytes.ToString(CultureInfo.InvariantCulture) + " ms=" + stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
			}
		}
		private async Task ReleaseHandoffReservationAsync(string displayName)
		{
			if (mHandoffReservations.Remove(displayName))
			{
				await PersistHandoffReservationsAsync().ConfigureAwait(false);
			}
		}
		private async Task ResetExportsAsync()
		{
			mExports.Clear();
			mMaps.Clear();
			mExportsListedOnce = false;
			mExportNamesListed = null;
			mExportFirstNames = null;
			mExportFirstPointLocal = null;
			mExportFolderState = null;
			Interlocked.Exchange(ref mNextExportListUtcTicks, 0L);
			long lastSentUtcTicks = 0L;
			if (mLedger != null)
			{
				foreach (OptosLocalSeenLedgerRow row in mLedger.Rows)
				{
					if (row.FileName.StartsWith("keratograph-map|", StringComparison.Ordinal) && row.IngestedUtcTicks > lastSentUtcTicks)
					{
						lastSentUtcTicks = row.IngestedUtcTicks;
					}
				}
			}
			Interlocked.Exchange(ref mLastExportSentUtcTicks, lastSentUtcTicks);
			try
			{
				await HarvestSetAsideAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				await RecordThrottledStageAsync("keratograph-export-store-failed", "load " + ex.GetType().Name).ConfigureAwait(false);
			}
		}
	}
}
