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
            var snapshot = CurrentSnapshot;
            var catchUpTicks = Interlocked.Read(ref mTableCatchUpTicks);
            if (snapshot == null || string.IsNullOrEmpty(patientKey))
            {
                return Task.FromResult<EyeSuitePatientReports>(null);
            }
            return Task.Run(() => EyeSuiteReportCatalog.ForPatient(PlanInputOf(snapshot, DateTime.Now, catchUpTicks),
                patientKey, null, snapshot.Notes, snapshot.NotSupportedKeys));
        }

        public bool IsPreviewFolderRunning
        {
            get { return Volatile.Read(ref mPreviewFolderRunning) != 0; }
        }

        /// <summary>Preview an exam's PDF, read from EyeSuite's own database.</summary>
        public Task<EyeSuitePreviewOutcome> PreviewAsync(EyeSuiteReportChoice choice, EyeSuitePatientRow patient, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var settings = CurrentSettings();
                if (!settings.IsUsable)
                {
                    Diag.Log("Unset");
                    return new EyeSuitePreviewOutcome(false, "Not connected to EyeSuite. Please refresh and try again.");
                }
                if (ConnectionNeedsAttention)
                {
                    return new EyeSuitePreviewOutcome(false, "Lost connection to EyeSuite's database.");
                }
                if (patient == null)
                {
                    return new EyeSuitePreviewOutcome(false, "There is no patient selected.");
                }
                try
                {
                    var plan = EyeSuitePrintoutPlan.Build(PlanInputOf(CurrentSnapshot, DateTime.Now).ForPatient(patient.PatientKey));
                    var exam = plan.Exams.FirstOrDefault(c => c.Choice == choice);
                    if (exam == null)
                    {
                        return new EyeSuitePreviewOutcome(false, "That report is not available for this patient.");
                    }
                    if (exam.Output == PrintoutOutput.Image || exam.Output == PrintoutOutput.Video)
                    {
                        return new EyeSuitePreviewOutcome(false, "This exam has no report preview.");
                    }

                    string failure;
                    var client = ConnectForPreview(settings, ct, out failure);
                    if (failure != null)
                    {
                        return new EyeSuitePreviewOutcome(false, failure);
                    }
                    EyeSuiteReportChoice? alsoFirst = null;
                    EyeSuiteReportChoice? alsoLast = null;
                    if (exam.Choice == EyeSuiteReportChoice.Series)
                    {
                        alsoFirst = EyeSuiteReportChoice.SingleField;
                        alsoLast = EyeSuiteReportChoice.Progression;
                    }
                    else if (exam.Choice == EyeSuiteReportChoice.SingleField)
                    {
                        alsoFirst = EyeSuiteReportChoice.SingleField;
                        alsoLast = EyeSuiteReportChoice.Progression;
                    }
                    var list = EyeSuiteExamList.FromDatabase(client, ct);
                    var records = list.All;
                    var units = ExamPreviewUnits(plan.ReadyUnits, list, exam.Choice, alsoFirst, alsoLast).ToList();
                    var pause = await WhyNothingSendsRightNowAsync(settings, units, ct).ConfigureAwait(false);
                    var result = await running.ProducePageAsync(client, settings, records, units, pause,
                        DeviceName(settings), ct, burstCap: int.MaxValue).ConfigureAwait(false);
                    if (result.Runs.Count == 0)
                    {
                        var why = Describe(pause, units);
                        return new EyeSuitePreviewOutcome(false,
                            (string.IsNullOrEmpty(why) ? "EyeSuite has no page of this exam for this patient." : why)
                            + " DradeZa kept nothing.");
                    }

                    SweepOldPreviews(DateTimeOffset.UtcNow - PreviewKeptFor);
                    var folder = await AppFolders.Strings.CreateFolderAsync(StagingFolder,
                        AppFolders.StagingPath + "/" + Guid.NewGuid().ToString("N"),
                        CreationCollisionOption.GenerateUniqueName);
                    var name = PreviewFileName(patient, choice);
                    var file = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
                    using (var stream = await file.OpenStreamForWriteAsync())
                    {
                        await stream.WriteAsync(result.Pdf, 0, result.Pdf.Length, ct).ConfigureAwait(false);
                    }
                    return new EyeSuitePreviewOutcome(true, null)
                    {
                        Pdf = result.Pdf,
                        FileName = name,
                        FolderPath = folder.Path,
                        Pages = result.Pdf.Length == 0 ? 0 : CountPages(result.Pdf),
                        Exam = choice.ToString(),
                        Detail = EyeSuitePrintoutOptions.Describe(exam.Page),
                    };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception error)
                {
                    RecordStageAsync("eyesuite-preview-failed", "choice=" + choice + " exceptionType=" + error.GetType().Name + " message=" + SafeText(error.Message, 300));
                    return new EyeSuitePreviewOutcome(false,
                        "The preview could not be read because of a " + error.GetType().Name + "; DradeZa kept nothing. Please try again.");
                }
            });
        }

        public Task<EyeSuitePreviewRunResult> PreviewToFolderAsync(StorageFolder folder, IProgress<EyeSuitePreviewProgress> progress, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var settings = CurrentSettings();
                if (!settings.IsUsable)
                {
                    Diag.Log("Unset");
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, "Not connected to EyeSuite. Please refresh and try again.");
                }
                if (folder == null)
                {
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, "Choose a folder first.");
                }
                if (Interlocked.CompareExchange(ref mPreviewFolderRunning, 1, 0) != 0)
                {
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, "A preview to a folder is already running.");
                }
                try
                {
                    return await PreviewFolderPassAsync(settings, folder, progress, ct).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Exchange(ref mPreviewFolderRunning, 0);
                }
            });
        }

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
                NotePreviewConnectionFailed(error);
                var problem = EyeSuiteConnectionAdvice.Classify(error, true);
                RecordStageAsync("eyesuite-preview-connect-failed",
                    "problem=" + problem + " server=" + settings.Describe() + " exceptionType=" + error.GetType().Name);
                failure = EyeSuiteConnectionAdvice.Sentence(problem, settings,
                    MySqlWireClient.FailureServerVersion(error), MySqlWireClient.FailureServerAuthPlugin(error));
                return null;
            }
        }

        private static EyeSuitePrintoutOptions PreviewOptions()
        {
            return new EyeSuitePrintoutOptions
            {
                BrandMode = EyeSuiteBrandMode.Preview,
                CreationDate = TruncateToSecond(DateTime.Now),
            };
        }

        private static string NotMadeWords(EyeSuitePrintOutcome outcome)
        {
            switch (outcome)
            {
                case EyeSuitePrintOutcome.NotSupported:
                    return "EyeSuite prints this one with a page DradeZa does not draw yet.";
                case EyeSuitePrintOutcome.ReadFailed:
                    return "an exam's data could not be read.";
                case EyeSuitePrintOutcome.OutOfMemory:
                    return "this PC ran out of memory making it; try again in a moment.";
                default:
                    return "an exam's data is not in EyeSuite's database as listed; press Refresh list and try again.";
            }
        }
    }
}
