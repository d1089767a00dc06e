using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite.Connector;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Writes the list of the rows beside the PDFs of a preview run and builds the run's result,
        /// with a summary that says how many PDFs were made and whether the list could be written.
        /// </summary>
        private static async Task<EyeSuitePreviewRunResult> FinishPreviewFolderAsync(
            StorageFolder folder,
            List<EyeSuitePreviewRow> rows,
            int made,
            int notMade,
            int total,
            bool finished,
            string ending)
        {
            string manifestName = null;

            try
            {
                StorageFile manifest = await folder.CreateFileAsync("dradeza-preview-manifest.csv", CreationCollisionOption.GenerateUniqueName);
                await FileIO.WriteTextAsync(manifest, EyeSuitePreviewFiles.Manifest(rows));
                manifestName = manifest.Name;
            }
            catch (Exception)
            {
                // A list that cannot be written is reported in the summary below.
            }

            _ = RecordStageAsync(
                "eyesuite-preview-folder",
                "made=" + made.ToString(CultureInfo.InvariantCulture)
                + " notMade=" + notMade.ToString(CultureInfo.InvariantCulture)
                + " total=" + total.ToString(CultureInfo.InvariantCulture)
                + " finished=" + finished.ToString()
                + " manifest=" + (manifestName != null).ToString());

            CultureInfo culture = CultureInfo.CurrentCulture;

            string summary = ending
                ?? "Made " + made.ToString("N0", culture) + " PDFs"
                   + (notMade > 0 ? " (" + notMade.ToString("N0", culture) + " could not be made)" : string.Empty)
                   + " in " + folder.Path + ". Nothing was sent.";

            if (ending != null && total > 0)
            {
                summary = summary + " " + made.ToString("N0", culture) + " of " + total.ToString("N0", culture) + " were made; nothing was sent.";
            }

            if (rows.Count > 0 || total == 0)
            {
                summary += manifestName != null
                    ? " " + manifestName + " lists each PDF with the patient's name and birth date."
                    : " The list (dradeza-preview-manifest.csv) could not be written.";
            }

            return new EyeSuitePreviewRunResult(finished, made, notMade, total, summary);
        }

        /// <summary>
        /// Writes the seen ledger at the end of a pass when it has changed. A write that fails
        /// leaves the ledger marked as changed, so it is written again next pass.
        /// </summary>
        private async Task FlushLedgerAsync()
        {
            if (!mLedgerDirty || mLedger is null || mStateScope == null)
            {
                return;
            }

            try
            {
                mLedgerDirty = false;
                await PersistLedgerAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                mLedgerDirty = true;
                await RecordThrottledStageAsync(
                    "eyesuite-ledger-write-failed",
                    "The EyeSuite seen ledger could not be written at the end of a pass; it is written again next pass. exceptionType="
                    + ex.GetType().Name
                    + " hresult=0x"
                    + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Waits for a folder operation for at most the given time. An operation that runs over
        /// is cancelled and throws <see cref="EyeSuiteFolderTimeoutException"/>.
        /// </summary>
        private static async Task<T> WithTimeoutAsync<T>(IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            Task<T> task = operation.AsTask();

            if (await Task.WhenAny(task, Task.Delay(timeout, ct)).ConfigureAwait(false) == task)
            {
                return await task.ConfigureAwait(false);
            }

            try
            {
                operation.Cancel();
            }
            catch
            {
                // The operation may already have finished or cannot be cancelled.
            }

            task.ContinueWith(
                t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            ct.ThrowIfCancellationRequested();
            throw new EyeSuiteFolderTimeoutException(what, timeout);
        }

        /// <summary>
        /// Waits for a task for at most the given time. A task that runs over throws
        /// <see cref="EyeSuiteFolderTimeoutException"/>; its later failure is observed.
        /// </summary>
        private static async Task<T> WithTimeoutAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout, ct)).ConfigureAwait(false) == task)
            {
                return await task.ConfigureAwait(false);
            }

            task.ContinueWith(
                t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            ct.ThrowIfCancellationRequested();
            throw new EyeSuiteFolderTimeoutException(what, timeout);
        }
    }
}
