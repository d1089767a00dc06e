/*
 * Finds a Keratograph install under a root folder, runs a limited round of export reading and map
 * sending on each pass, and records failures in shared health state. DetectLayoutAsync reads
 * GO.XML, parses it and resolves the database and exam folders. Any reason the folder cannot be
 * used goes into the layout's Failure and Detail strings instead of being thrown.
 * ProcessExportsAsync refreshes the export list when a folder is configured or already known. It
 * then looks at up to three due exports and sends up to three due maps, newest first in each case.
 * SetFailureAsync marks the pass failed and sets a hold deadline, but it only counts, reports and
 * records a failure when the health state or stage changes; the copy and folder helpers build its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Exceptions are caught rather than propagated. A layout on which this method sets no
        /// Failure has both catalog.mdb and the exam folder resolved.
        /// </summary>
        private static async Task<KeratographLayout> DetectLayoutAsync(StorageFolder root)
        {
            KeratographLayout layout = new KeratographLayout();
            try
            {
                string settingsText = await ReadFileTextLimitedAsync(root, "GO.XML").ConfigureAwait(continueOnCapturedContext: false);
                KeratographInstall install = KeratographInstall.Parse(root.Path, settingsText);
                layout.Install = install;
                // A SQL Server install ends detection before the device check. Only the connection
                // string's length goes into Detail, not its text.
                if (install.UsesSqlServer)
                {
                    layout.Failure = "pdms on sql server";
                    layout.Detail = "connectionStringLength=" + install.ConnectionString.Length.ToString(CultureInfo.InvariantCulture);
                    return layout;
                }
                // When GO.XML is not recognized, this check is skipped and detection carries on to
                // folder resolution.
                if (install.Recognized && !install.KeratographDeviceEnabled)
                {
                    layout.Failure = "keratograph not turned on";
                    layout.Detail = "deviceFound=" + install.KeratographDeviceFound.ToString();
                    return layout;
                }
                StorageFolder databaseFolder = await ResolveFolderAsync(install.DatabaseFolder, root).ConfigureAwait(continueOnCapturedContext: false);
                // The database counts only if catalog.mdb is a file in the resolved folder.
                // Because of the `as` cast, a folder with that name yields null.
                layout.Database = (databaseFolder == null) ? null : ((await databaseFolder.TryGetItemAsync("catalog.mdb")) as StorageFile);
                layout.ExamFolder = await ResolveFolderAsync(install.BitmapFolder, root).ConfigureAwait(continueOnCapturedContext: false);
                if (layout.Database == null || layout.ExamFolder == null)
                {
                    layout.Failure = "not a keratograph folder";
                    // Detail lists each missing piece as a boolean, along with whether the
                    // configured paths fall under the root.
                    layout.Detail = "settings=" + install.Recognized.ToString()
                        + " database=" + (layout.Database != null).ToString()
                        + " examFolder=" + (layout.ExamFolder != null).ToString()
                        + " databaseFolderUnderRoot=" + (KeratographInstall.RelativeToRoot(install.DatabaseFolder, root.Path) != null).ToString()
                        + " examFolderUnderRoot=" + (KeratographInstall.RelativeToRoot(install.BitmapFolder, root.Path) != null).ToString();
                }
            }
            catch (Exception ex)
            {
                // 0x80070005 is the Win32 access-denied HRESULT. Checking it also catches access
                // errors that do not arrive as UnauthorizedAccessException.
                bool accessDenied = ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
                layout.Failure = accessDenied ? "access denied" : "folder missing";
                // "X8" writes eight uppercase hex digits, for example hresult=0x80070005.
                layout.Detail = "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
            }
            return layout;
        }

        /// <summary>
        /// Returns true only when a map send reports Failed. Every other failure is rescheduled and
        /// the method returns false.
        /// </summary>
        private async Task<bool> ProcessExportsAsync(KeratographPassContext pass, IReadOnlyList<KeratographExam> exams, DateTime nowLocal, OptosLocalBackfillWindow window, DateTime? catchUpSinceLocal)
        {
            CancellationToken ct = pass.Ct;
            if (ExportFolderConfigured() || mExportFolderState != null)
            {
                await ListExportsAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            int iterations = 0;
            // The loop runs over a ToList copy, so mExports can change during the awaited calls
            // without breaking the enumeration.
            foreach (KeyValuePair<string, ExportLook> export in mExports.OrderByDescending((KeyValuePair<string, ExportLook> p) => p.Value.FirstSeenUtcTicks).ToList())
            {
                DateTimeOffset utcNow = DateTimeOffset.UtcNow;
                long nowUtcTicks = utcNow.UtcDateTime.Ticks;
                // The clock is read again on each iteration because the awaits take time. The loop
                // stops after three attempts, once the run generation is no longer active, or
                // while the folder backoff deadline has not passed.
                if (iterations >= 3 || !IsRunActive(pass.Generation) || nowUtcTicks < Interlocked.Read(ref mExportFolderBackoffUntilUtcTicks))
                {
                    break;
                }
                // Exports that are not due are skipped and do not count toward the limit of three.
                if (!IsExportFileDue(export.Value, nowUtcTicks))
                {
                    continue;
                }
                iterations++;
                try
                {
                    await LookAtExportAsync(export.Value, export.Key, nowUtcTicks, ct).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation from this pass's token escapes. Any other
                    // OperationCanceledException is handled like an ordinary failure and
                    // rescheduled.
                    throw;
                }
                catch (Exception ex)
                {
                    // The export waits ExportRecheck before it is tried again, which the message
                    // describes as a minute.
                    export.Value.NextTryUtcTicks = nowUtcTicks + ExportRecheck.Ticks;
                    await RecordThrottledStageAsync("keratograph-export-failed", "A Keratograph export could not be read; it is tried again in a minute. exceptionType=" + ex.GetType().Name).ConfigureAwait(continueOnCapturedContext: false);
                    // A folder timeout marks the folder not answering, starts the backoff and ends
                    // the export loop. Maps are still processed below.
                    if (ex is KeratographFolderTimeoutException)
                    {
                        mExportFolderState = "not-answering";
                        BackOffExportFolder();
                        break;
                    }
                }
            }
            // Maps get their own limit of three, separate from exports.
            iterations = 0;
            foreach (PendingMap map in mMaps.Values.OrderByDescending((PendingMap m) => m.FirstSeenUtcTicks).ToList())
            {
                DateTimeOffset utcNow = DateTimeOffset.UtcNow;
                long nowUtcTicks = utcNow.UtcDateTime.Ticks;
                // Unlike the export loop, this loop does not check the folder backoff.
                if (iterations >= 3 || !IsRunActive(pass.Generation))
                {
                    break;
                }
                if (!IsMapDue(map, nowUtcTicks))
                {
                    continue;
                }
                iterations++;
                try
                {
                    if (await SendMapAsync(map, exams, pass, nowLocal, window, catchUpSinceLocal).ConfigureAwait(continueOnCapturedContext: false) == SendOutcome.Failed)
                    {
                        // A failed send ends the pass at once. Any maps not yet reached wait for a
                        // later pass.
                        return true;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    map.NextTryUtcTicks = nowUtcTicks + ExportRecheck.Ticks;
                    await RecordThrottledStageAsync("keratograph-export-failed", "A Keratograph map could not be sent; it is tried again in a minute. exceptionType=" + ex.GetType().Name).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            return false;
        }

        private async Task SetFailureAsync(string healthState, string stage, string detail)
        {
            int generation = mActivePollGeneration;
            // A failure from a poll generation that is no longer active is dropped. Generation 0
            // always passes this check.
            if (generation != 0 && !IsRunActive(generation))
            {
                return;
            }
            // The failed flag and hold deadline are set even when the state is unchanged, so
            // repeated failures keep moving the hold forward.
            Interlocked.Exchange(ref mPassFailed, 1);
            Interlocked.Exchange(ref mFailureHoldUntilUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks + FailureHold.Ticks);
            bool changed;
            lock (mStateLock)
            {
                // State and stage are compared and stored together under the lock, so readers
                // never see one updated without the other.
                changed = !string.Equals(mCurrentHealthState, healthState, StringComparison.Ordinal) || !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);
                mCurrentHealthState = healthState;
                mLastFailureStage = stage;
            }
            // For example, two folder-missing failures in a row cause only one error count, one
            // telemetry report and one stage record.
            if (!changed)
            {
                return;
            }
            Interlocked.Increment(ref mErrorCount);
            ConnectorHealthTelemetry.Report("keratograph", healthState, stage, detail);
            await RecordStageAsync(stage, detail).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task RecordCopyFailureAsync(string phase, Exception ex)
        {
            // A full disk is reported under a phase-tagged name before the generic copy failure is
            // recorded.
            DiskSpaceGuard.ReportIfDiskFull("keratograph-" + phase, ex);
            await SetFailureAsync("copy failed", "keratograph-copy-failed", "phase=" + phase + " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task RecordFolderFailureAsync(Exception ex)
        {
            // Uses the same access-denied test as DetectLayoutAsync. Each outcome maps to both a
            // health state and a matching stage name.
            bool accessDenied = ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
            await SetFailureAsync(accessDenied ? "access denied" : "folder missing", accessDenied ? "keratograph-access-denied" : "keratograph-folder-missing", "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
