/*
 * Lists a patient's reports and runs a preview of reports into a chosen folder, handing the work
 * to thread-pool tasks. Both public entry points read the current snapshot and the catch-up tick
 * count and pass them into the work. The folder preview is refused when settings are unusable or
 * no folder is given, and an interlocked flag allows only one run at a time. Helpers build refusal
 * text, open a connection with stored credentials, set printout options and turn unmade outcomes
 * into user wording.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Report;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        public Task<EyeSuitePatientReports> PatientReportsAsync(string patientKey)
        {
            // Both values are read before Task.Run, so the catalog works on the state as of this
            // call even if the fields change meanwhile.
            var snapshot = CurrentSnapshot;
            var catchUpTicks = Interlocked.Read(ref mTableCatchUpTicks);
            if (snapshot == null || string.IsNullOrEmpty(patientKey))
            {
                // A missing snapshot or empty key yields a completed null result rather than an
                // exception.
                return Task.FromResult<EyeSuitePatientReports>(null);
            }
            return Task.Run(() => EyeSuiteReportCatalog.ForPatient(PlanInputOf(snapshot, DateTime.Now, catchUpTicks),
                patientKey, null, snapshot.Notes, snapshot.NotSupportedKeys));
        }

        public bool IsPreviewFolderRunning
        {
            // A volatile read lets other threads see the latest value written through Interlocked.
            get { return Volatile.Read(ref mPreviewFolderRunning) != 0; }
        }

        public Task<EyeSuitePreviewRunResult> PreviewToFolderAsync(StorageFolder folder, IProgress<EyeSuitePreviewProgress> progress, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var settings = CurrentSettings();
                if (!settings.IsUsable)
                {
                    // The returned task is discarded, so recording does not delay the refusal.
                    _ = RecordStageAsync("eyesuite-preview-folder-refused", "reason=not-set-up");
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, "Not connected to EyeSuite. Please refresh and try again.");
                }
                if (folder == null)
                {
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, "Choose a folder first.");
                }
                // Sets the flag to 1 only if it was 0; a second caller sees 1 and returns without
                // touching the flag, so only the run that set it clears it.
                if (Interlocked.CompareExchange(ref mPreviewFolderRunning, 1, 0) != 0)
                {
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, "A preview to a folder is already running.");
                }
                try
                {
                    // The snapshot is read only after the flag is held.
                    return await PreviewFolderAsync(folder, CurrentSnapshot, Interlocked.Read(ref mTableCatchUpTicks), ct, progress).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Exchange(ref mPreviewFolderRunning, 0);
                }
            });
        }

        /// <summary>
        /// Returns null when a preview may proceed; otherwise the message to show, with settings
        /// assigned on both paths.
        /// </summary>
        private string PreviewRefusal(out EyeSuiteConnectionSettings settings)
        {
            settings = CurrentSettings();
            if (!settings.IsUsable)
            {
                if (!settings.HasHost)
                {
                    return "Choose the EyeSuite PC: This PC, or type the other PC's name or IP address. Then press Test connection.";
                }
                return settings.Problem;
            }
            if (ConnectionNeedsAttention)
            {
                return "DradeZa stopped trying EyeSuite's database on its own. " + ConnectionAttentionReason;
            }
            return null;
        }

        private MySqlWireClient ConnectForPreview(EyeSuiteConnectionSettings settings, CancellationToken ct, out string failure)
        {
            failure = null;
            string password;
            // With no stored credential the password stays null and is still passed to ToOptions.
            if (!EyeSuiteCredentials.TryGet(settings.User, out password))
            {
                password = null;
            }
            var options = settings.ToOptions(password, ConnectTimeout, SocketReadTimeout, QueryTimeout);
            password = null;
            try
            {
                return MySqlWireClient.Connect(options, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                NoteTestConnectionFailed(error);
                var problem = EyeSuiteConnectionAdvice.Classify(error, true);
                RecordStageAsync("eyesuite-preview-connect-failed",
                    "problem=" + problem + " server=" + settings.Describe() + " exceptionType=" + error.GetType().Name);
                failure = EyeSuiteConnectionAdvice.Sentence(problem, settings,
                    MySqlWireClient.FailureServerVersion(error), MySqlWireClient.FailureServerAuthPlugin(error));
                // A null client always comes with failure set, so callers test the return value.
                return null;
            }
        }

        private static EyeSuitePrintoutOptions PreviewOptions()
        {
            // The creation date is taken at each call and truncated to whole seconds.
            return new EyeSuitePrintoutOptions
            {
                BrandMode = EyeSuiteBrandMode.RecreatedNotice,
                CreationDate = TruncateToSecond(DateTime.Now),
            };
        }

        private static string NotMadeWords(EyeSuitePrintOutcome outcome)
        {
            switch (outcome)
            {
                case EyeSuitePrintOutcome.NotSupported:
                    return "EyeSuite prints this one with a page DradeZa does not draw yet.";
                case EyeSuitePrintOutcome.Undecodable:
                    return "an exam's data could not be read.";
                case EyeSuitePrintOutcome.RetryLater:
                    return "this PC ran out of memory making it; try again in a moment.";
                // Any outcome not matched above, including unnamed values, falls here.
                default:
                    return "an exam's data is not in EyeSuite's database as listed; press Refresh list and try again.";
            }
        }
    }
}
