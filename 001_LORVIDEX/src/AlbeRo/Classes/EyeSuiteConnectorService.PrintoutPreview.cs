/*
 * Turns exam records into PDF preview files without sending anything. PreviewAsync makes one PDF
 * for a single choice: a calculated series is read and drawn from its exams, and a captured unit
 * goes through the unit printer. The file is written to a preview folder under the app's temporary
 * data, where expired files are swept first. PreviewFolderAsync writes one PDF for each unit the
 * current plan would send into a folder the user picks, after checking that folder against the
 * protected folders. Both methods check the settings, open their own connection, and return
 * failures as result objects with user-facing words instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Report;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Preview of EyeSuite printouts. A calculated series is read and rendered through
    /// <see cref="EyeSuiteOwnTrendSource"/>; a captured unit is printed through
    /// <see cref="EyeSuiteUnitPrinter"/>, the same path printing takes.</summary>
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// The PDF body of <paramref name="choice"/> as it stands, and the words of anything that
        /// kept it from being made. Exactly one of the file and the refusal text is set.</summary>
        /// <remarks>Failures met while the preview is made are returned as an
        /// <see cref="EyeSuitePreviewOutcome"/>; the PDF is written into the app's temporary
        /// preview folder.</remarks>
        public async Task<EyeSuitePreviewOutcome> PreviewAsync(
            EyeSuitePatientRow patient, EyeSuiteReportChoice choice, CancellationToken ct)
        {
            // A null choice, or one that says it cannot be previewed, is turned away before any
            // settings are read or any connection is opened.
            if (choice == null || !choice.CanPreview)
                return new EyeSuitePreviewOutcome(null, "Nothing to preview.");

            EyeSuiteConnectionSettings settings;
            // A non-null refusal means the connection settings cannot be used. The settings are
            // only used once this check has passed.
            string refusal = PreviewRefusal(out settings);
            if (refusal != null) return new EyeSuitePreviewOutcome(null, refusal);

            try
            {
                byte[] pdf;
                // The connection is disposed when this block ends, so all reading and rendering
                // happen here. The file is written afterwards with only the PDF bytes in hand.
                using (var connection = ConnectForPreview(settings, ct, out string connectProblem))
                {
                    if (connection == null)
                        return new EyeSuitePreviewOutcome(null, connectProblem);
                    if (choice.IsCalculated)
                    {
                        var read = EyeSuiteOwnTrendSource.Read(
                            connection, choice.Exams, TimeZoneInfo.Local,
                            patient?.BirthDate, ct);
                        // The current time, truncated to the second, is passed to Render along
                        // with what was read and the patient. A null result means none of the
                        // series' exams could be drawn.
                        pdf = EyeSuiteOwnTrendSource.Render(
                            read, patient, TruncateToSecond(DateTime.Now));
                        // The first read problem, if any, is added in parentheses. For example, a
                        // FirstProblem of "x" gives "No exam of this series could be drawn (x)."
                        if (pdf == null)
                            return new EyeSuitePreviewOutcome(null,
                                "No exam of this series could be drawn"
                                + (string.IsNullOrEmpty(read.FirstProblem) ? "" : " (" + read.FirstProblem + ")") + ".");
                    }
                    else
                    {
                        var result = EyeSuiteUnitPrinter.Print(
                            connection, choice.Unit, TimeZoneInfo.Local, PreviewOptions(), ct);
                        // An unprinted unit is recorded with its outcome and shortened detail. The
                        // user only sees the wording that NotMadeWords gives for the outcome.
                        if (!result.IsPrinted)
                        {
                            RecordStageAsync("eyesuite-preview-not-made",
                                "outcome=" + result.Outcome + " detail=" + SafeText(result.Detail, MaxManualStates));
                            return new EyeSuitePreviewOutcome(null,
                                NotMadeWords(result.Outcome));
                        }
                        pdf = result.Pdf;
                    }
                }

                var folder = await ApplicationData.Current.TemporaryFolder
                    .CreateFolderAsync(PreviewFolderName, CreationCollisionOption.OpenIfExists);
                // Expired previews in the folder are removed before the new file is added.
                await SweepExpiredPreviewsAsync(folder).ConfigureAwait(false);
                // Index 0 is used here, while the folder preview numbers its files from 1. The
                // time comes from the captured unit when there is one, otherwise from the last
                // exam of the series.
                string name = EyeSuitePreviewFiles.FileName(
                    0,
                    choice.TypeId,
                    choice.Unit != null ? choice.Unit.CapturedAt : choice.Exams.Last().Timestamp,
                    choice.Exams.Select(exam => exam.ExamKey));

                // GenerateUniqueName keeps an earlier preview with the same name rather than
                // overwriting it.
                var file = await folder.CreateFileAsync(name, CreationCollisionOption.GenerateUniqueName);
                await FileIO.WriteBytesAsync(file, pdf);
                RecordStageAsync("eyesuite-preview-made",
                    "type=" + choice.TypeId + " exams=" + choice.Exams.Count.ToString(CultureInfo.InvariantCulture)
                    + " bytes=" + pdf.Length.ToString(CultureInfo.InvariantCulture));
                return new EyeSuitePreviewOutcome(file, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from anywhere in the try block, including file creation, ends up
                // here as a plain stop message with nothing recorded.
                return new EyeSuitePreviewOutcome(null, "Preview stopped.");
            }
            catch (NotSupportedException ex)
            {
                // A NotSupportedException is treated as a deliberate hold-back, not a failure, and
                // its message is shown to the user after "held back: ".
                RecordStageAsync("eyesuite-preview-not-made", "outcome=held detail=" + SafeText(ex.Message, MaxManualStates));
                return new EyeSuitePreviewOutcome(null, "held back: " + ex.Message);
            }
            catch (Exception ex)
            {
                RecordStageAsync("eyesuite-preview-failed", "exceptionType=" + ex.GetType().Name
                    + " message=" + SafeText(ex.Message, MaxManualStates));
                // Database, timeout and IO exceptions get a try-again message. Any other exception
                // type is named in the message and points the user to the support log.
                return new EyeSuitePreviewOutcome(null,
                    ex is MySqlException || ex is TimeoutException || ex is System.IO.IOException
                        ? "EyeSuite's database stopped answering while the preview was made. "
                          + "Try again in a moment."
                        : "The preview could not be made (" + ex.GetType().Name
                          + "). Try again; if it stays, send support log.");
            }
        }

        /// <summary>
        /// Compose every page the selected folder would receive for the units that would be sent
        /// now, writing nothing but the files it makes. A folder inside one of the protected
        /// folders is refused before anything is opened. <paramref name="progress"/>, when set, is
        /// reported to after every unit that is done (made or not).</summary>
        internal async Task<EyeSuitePreviewRunResult> PreviewFolderAsync(
            StorageFolder folder, EyeSuiteBrowseSnapshot snapshot, long catchUpTicks, CancellationToken ct,
            IProgress<EyeSuitePreviewProgress> progress = null)
        {
            // These counters and flags are declared outside the try block so the catch can still
            // report partial progress and tell whether a file write was under way.
            var rows = new List<EyeSuitePreviewRow>();
            int made = 0, notMade = 0, toSend = 0;
            string refusal = null;
            bool writing = false;

            try
            {
                // Before anything is opened: a folder inside one of the protected folders is refused.
                var protectedFolders = new List<EyeSuiteProtectedFolder>();
                // A non-null lookupProblem names a protected folder that could not be read. The
                // run is then refused, since containment cannot be checked without it.
                string lookupProblem = await CollectProtectedFoldersAsync(protectedFolders, ct).ConfigureAwait(false);
                if (lookupProblem != null)
                {
                    RecordStageAsync("eyesuite-preview-folder-refused",
                        "reason=protected-folder-unchecked folder=" + SafeText(lookupProblem, 80));
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0,
                        "DradeZa could not open " + lookupProblem + " just now, so it cannot tell whether the folder you chose is inside it. "
                        + "Try again in a moment; if it stays, clear or re-pick " + lookupProblem + " on its own card.");
                }
                string held = EyeSuitePreviewFiles.FolderRefusal(folder.Path, protectedFolders);
                if (held != null)
                {
                    RecordStageAsync("eyesuite-preview-folder-refused", "reason=protected-folder");
                    return new EyeSuitePreviewRunResult(false, 0, 0, 0, held);
                }

                // The units are those the plan would send at this moment, given the snapshot and
                // catchUpTicks.
                var unsent = EyeSuitePreviewFiles.WouldSend(PlanInputOf(
                    snapshot, DateTime.Now, catchUpTicks));
                toSend = unsent.Count;
                // An empty plan still goes through FinishPreviewFolderAsync, reported as a success
                // with an explanation, before settings or a connection are checked.
                if (toSend == 0)
                    return await FinishPreviewFolderAsync(folder, rows, made, notMade, toSend, true,
                        "Nothing would be sent now with these settings, so no preview was made.")
                        .ConfigureAwait(false);

                // This refusal comes after the plan was built, so the result still carries how
                // many units would have been sent, with none made.
                string refusedNow = PreviewRefusal(out EyeSuiteConnectionSettings settings);
                if (refusedNow != null)
                    return new EyeSuitePreviewRunResult(false, 0, 0, toSend, refusedNow);

                using (var connection = ConnectForPreview(settings, ct, out string connectProblem))
                {
                    if (connection == null)
                        return new EyeSuitePreviewRunResult(false, 0, 0, toSend, connectProblem);

                    var options = PreviewOptions();

                    for (int i = 0; i < unsent.Count; i++)
                    {
                        // Cancellation is checked between units. Files already written stay in the
                        // folder, and refusal marks the run as not complete.
                        if (ct.IsCancellationRequested) { refusal = "Stopped."; break; }

                        var unit = unsent[i];
                        // The label is only informational. When the snapshot has no own-folder
                        // names, every unit is labelled "recreated".
                        string source = snapshot.OwnFolderNames != null
                            && EyeSuiteOwnPrintouts.FindIn(snapshot.OwnFolderNames, unit) != null
                            ? "EyeSuite's own (printouts folder)" : "recreated";
                        EyeSuitePrintResult result;
                        try
                        {
                            result = EyeSuiteUnitPrinter.Print(connection, unit,
                                TimeZoneInfo.Local, options, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            refusal = "Stopped.";
                            break;
                        }
                        catch (Exception ex) when (!(ex is MySqlException) && !(ex is TimeoutException)
                            && !(ex is System.IO.IOException) && !(ex is OperationCanceledException))
                        {
                            RecordStageAsync("eyesuite-preview-not-made",
                                "outcome=exception exceptionType=" + ex.GetType().Name
                                + " message=" + SafeText(ex.Message, MaxManualStates));
                            rows.Add(EyeSuitePreviewFiles.RowOf(unit,
                                string.Empty, source, "not made: " + ex.GetType().Name));
                            notMade++;
                            // Progress is reported after a failed unit too, so made plus notMade
                            // keeps growing towards toSend.
                            if (progress != null)
                                progress.Report(new EyeSuitePreviewProgress(made, notMade, toSend));
                            continue;
                        }

                        if (result.IsPrinted)
                        {
                            // The file name is prefixed with the unit's 1-based position in the
                            // plan, so files sort in plan order.
                            string name = EyeSuitePreviewFiles.FileName(
                                i + 1, EyeSuitePreviewFiles.TypeIdOf(unit), unit.CapturedAt,
                                unit.Exams.Select(exam => exam.ExamKey));
                            // The writing flag covers both file creation and the byte write. If
                            // either throws, it stays true, and the outer catch treats the failure
                            // as a folder problem.
                            writing = true;
                            var file = await folder.CreateFileAsync(name, CreationCollisionOption.GenerateUniqueName);
                            await FileIO.WriteBytesAsync(file, result.Pdf);
                            writing = false;
                            rows.Add(EyeSuitePreviewFiles.RowOf(unit, file.Name, source, "made"));
                            made++;
                        }
                        else
                        {
                            rows.Add(EyeSuitePreviewFiles.RowOf(unit, string.Empty, source,
                                "not made: " + NotMadeWords(result.Outcome)));
                            notMade++;
                        }
                        if (progress != null)
                            progress.Report(new EyeSuitePreviewProgress(made, notMade, toSend));
                    }
                }

                // The run counts as a success only when no stop was recorded. The stop message, if
                // any, is passed along with the rows.
                return await FinishPreviewFolderAsync(folder, rows, made, notMade, toSend, refusal == null, refusal)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Files already made stay; the record says whether a file was being written.
                RecordStageAsync("eyesuite-preview-folder-stopped", "writing=" + writing
                    + " exceptionType=" + ex.GetType().Name + " message=" + SafeText(ex.Message, MaxManualStates));
                // Cancellation only gives "Stopped." when no file was being written. A failure
                // mid-write gives folder advice instead, with a separate message for access
                // denied; other failures are split into database-like errors and the rest.
                string words = ct.IsCancellationRequested && !writing
                    ? "Stopped."
                    : writing
                        ? ex is UnauthorizedAccessException
                            ? "DradeZa may not write to that folder. Choose another folder."
                            : "Writing to that folder failed. Choose another folder (on this PC, "
                              + "with room) and try again."
                        : ex is MySqlException || ex is TimeoutException || ex is System.IO.IOException
                            ? "EyeSuite's database stopped answering. Try again in a moment."
                            : "The preview stopped (" + ex.GetType().Name
                              + "). Send support log if it repeats.";
                return await FinishPreviewFolderAsync(folder, rows, made, notMade, toSend, false, words)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Sets mPreviewFolderRunning back to 0 on every exit from this method, including
                // early returns and exceptions.
                System.Threading.Interlocked.Exchange(ref mPreviewFolderRunning, 0);
            }
        }
    }
}
