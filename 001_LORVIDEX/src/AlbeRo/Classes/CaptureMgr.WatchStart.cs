/*
 * Handles received DICOM files that turn out to be duplicates, starts the working-folder watch,
 * and reacts to changes in that folder. TryStopReceivedDicomDuplicateAsync asks the local
 * repository service whether a received working file should go on; when it should not, it logs the
 * outcome, deletes the file, drops its working record and updates the live tower. StartWatch holds
 * the working-pass gate for its whole run. Between its awaited steps it checks, against the stop
 * count read at entry, whether a stop has overtaken it. WorkingFolderContentsChanged runs a folder
 * pass per change notification and resets the gate if that pass throws.
 */
using LORVIDEX.Core;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
	public static partial class CaptureMgr
	{
	    private struct ExamDayRead { public DateTime? Day; public bool Cacheable; }

		/// <summary>
		/// Returns true only when the service gives a result that says to stop. A null file, a null
		/// result or a result that says to continue all return false, and the caller keeps
		/// processing the file. A null originalFileName falls back to the file's own name.
		/// </summary>
		internal static async Task<bool> TryStopReceivedDicomDuplicateAsync(StorageFile sourceDicomFile, string originalFileName)
		{
			if (sourceDicomFile == null)
			{
				return false;
			}

			LocalDicomPresenceCheckStats stats = new LocalDicomPresenceCheckStats();
			LocalDicomRepositoryReceivePreflightResult preflight = await LocalDicomRepositoryService.Instance
				.TryStopReceivedDradeZaDuplicateAsync(sourceDicomFile, originalFileName ?? sourceDicomFile.Name, stats)
				.ConfigureAwait(false);

			// This telemetry is sent for every check, matched or not. A null result is reported as
			// "no-match".
			App.LogTelemetry("DicomCloudPresenceCheck", null,
				new Dictionary<string, string>
				{
					{ "route", "working-c-store" },
					{ "outcome", preflight?.Outcome ?? "no-match" },
					{ "file", sourceDicomFile.Name ?? "(unknown)" }
				},
				new Dictionary<string, double>
				{
					{ "presenceCheckMs", stats.ElapsedMs },
					{ "candidatePatients", stats.CandidatePatients },
					{ "imagesInspected", stats.ImagesInspected },
					{ "identityApiCalls", stats.IdentityApiCalls },
					{ "identityCacheHits", stats.IdentityCacheHits },
					{ "identityLocalIndexHits", stats.IdentityLocalIndexHits },
					{ "identityNegativeCacheHits", stats.IdentityNegativeCacheHits }
				});

			if (preflight == null || preflight.ContinueProcessing)
			{
				return false;
			}

			await App.AppendSupportDiagnosticAsync("DicomReceive", BuildReceivePreflightDiagnosticMessage(sourceDicomFile, originalFileName, preflight), null);

			// Only already-saved outcomes log a duplicate-skipped event. Other stop outcomes still
			// delete the file below.
			if (LocalDicomRepositoryService.IsAlreadySavedPreflightOutcome(preflight.Outcome))
			{
				App.LogTelemetry("DicomDuplicateSkipped", null,
					new Dictionary<string, string>
					{
						{ "requestorAe", "(save-pass)" },
						{ "sopInstanceUid", preflight.SopInstanceUid ?? "(unknown)" },
						{ "studyInstanceUid", "(unknown)" },
						{ "outcome", preflight.Outcome ?? "(unknown)" },
						{ "existingAppImageId", preflight.ExistingAppImageId ?? "(none)" }
					},
					null);
			}

			// A failed delete is logged and not rethrown. The working record is still removed, the
			// tower is still updated and the method still returns true.
			try
			{
				await sourceDicomFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
			}
			catch (Exception ex)
			{
				await App.AppendSupportDiagnosticAsync("LocalDicomRepository",
					"Failed to delete working DICOM after the deferred DradeZa presence check. outcome=" + (preflight.Outcome ?? "(unknown)") + " sopInstanceUid=" + (preflight.SopInstanceUid ?? "(unknown)"),
					ex);
			}

			RemoveCStoreReceivedWorkingDicom(sourceDicomFile.Name, originalFileName);
			await App.UpdateLiveTower(false,
				LocalDicomRepositoryService.IsAlreadySavedPreflightOutcome(preflight.Outcome) ? "Already in DradeZa — no duplicate saved" : "DICOM skipped",
				true, true);
			return true;
		}

		/// <summary>
		/// The stop count is read once here, so later checks can tell whether a stop came in while
		/// this start was awaiting.
		/// </summary>
		private static async Task StartWatch(bool startWatching)
		{
			// Paired with EndWatchStart in the finally block, so the gate is released on every
			// exit, including early returns and exceptions.
			sWorkingPassGate.BeginWatchStart();
			Interlocked.Exchange(ref sLastWatchStartUtcTicks, DateTimeOffset.UtcNow.UtcTicks);
			long watchStops = Interlocked.Read(ref sWatchStops);
			try
			{
				string overtaken = WatchStartOvertaken(watchStops);
				if (overtaken != null)
				{
					await App.AppendSupportDiagnosticAsync("CapturePipeline", "Watch start skipped: " + overtaken + ".", null);
					return;
				}

				// Pending trial work is retried only on a real start with an internet connection.
				if (startWatching && App.IsConnectedToInternet())
				{
					await RunUiAffineStepAsync(() => StorageMgr.Instance.RetryPendingTrialWorkAsync());
				}

				if (App.aRetryUploads)
				{
					await StorageMgr.Instance.ResumeUploadsAfterLoginAsync();
				}

				// When a pass is already running and the inbox round is held, nothing is started
				// or armed.
				if (isWatcherWorking && InboxRoundIsHeld())
				{
					return;
				}

				// Not awaited. An exception from this pass is not observed here, unlike in the
				// change handler.
				_ = Task.Run(() => ProcessWorkingFolder());

				// Checked again after each await, since a stop can arrive during any of them.
				overtaken = WatchStartOvertaken(watchStops);
				if (overtaken != null)
				{
					await App.AppendSupportDiagnosticAsync("CapturePipeline", "Watch start ends before the inbox: " + overtaken + "; it asks nothing and arms nothing.", null);
					return;
				}

				// A null folder means nothing is configured, so the query is never armed.
				mWatchFolder = await RunOnUiThreadAsync<StorageFolder>(() => ConfigService.GetWatchFolder());
				if (mWatchFolder == null)
				{
					return;
				}

				overtaken = WatchStartOvertaken(watchStops);
				if (overtaken != null)
				{
					await App.AppendSupportDiagnosticAsync("CapturePipeline", "Watch start ends without arming the inbox: " + overtaken + ".", null);
					return;
				}

				await ArmWatchQueryAsync(startWatching);
			}
			finally
			{
				sWorkingPassGate.EndWatchStart();
			}
		}

		/// <summary>
		/// Because this handler is async void, an exception here cannot reach the caller. It is
		/// caught here instead, and the gate is reset so later passes are not blocked by a stuck
		/// worker flag.
		/// </summary>
		private static async void WorkingFolderContentsChanged(IStorageQueryResultBase sender, object args)
		{
			if (isWatcherWorking && InboxRoundIsHeld())
			{
				return;
			}

			try
			{
				await ProcessWorkingFolder();
			}
			catch (Exception ex)
			{
				sWorkingPassGate.ResetAfterFault();
				await AppendCapturePipelineDiagnosticAsync("process-working-folder-event-exception",
					string.Format("WorkingFolderContentsChanged caught an exception and reset the worker flag. exceptionType={0} hresult=0x{1:X8} message={2}", ex.GetType().Name, ex.HResult, ex.Message));
			}
		}
	}
	/// <summary>
	/// Holds the result for one database candidate: whether it qualifies, why, and its diagnostics.
	/// Values are set only through the internal constructor.
	/// </summary>
	public sealed class OptosLocalDatabaseCandidateDiagnostic
	{
		internal OptosLocalDatabaseCandidateDiagnostic(int candidateNumber, bool qualifies, string reason, VantageDatabaseDiagnostics diagnostics)
		{
			CandidateNumber = candidateNumber;
			Qualifies = qualifies;
			Reason = reason;
			Diagnostics = diagnostics;
		}

		public int CandidateNumber { get; private set; }
		public bool Qualifies { get; private set; }
		public string Reason { get; private set; }
		public VantageDatabaseDiagnostics Diagnostics { get; private set; }
	}
}
