/*
 * Keeps an in-memory map of Keratograph export files (zip exports and PatientExport.xml) in step
 * with the configured export folder, and marks screen printouts as held. ListExportsAsync is
 * throttled by a backoff deadline and a listing interval, but a change in the exams version makes
 * it list early. It resolves the folder, checks it for conflicts whenever its path changes, lists
 * and trims the candidates, then reconciles mExports. During reconciliation it drops names no
 * longer chosen, adds new ones with baseline data and resets entries whose size or modification
 * time moved. Failures set a folder state and a read problem under mStateLock, while cancellation
 * propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Oculus;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Telemetry is sent only when the held reason changes, and HeldTold is cleared so the new
        /// reason can be reported. A non-null parkVerdict parks the printout; otherwise it is held
        /// with PrintoutGaveUpRecheck, both under ExamHeld.
        /// </summary>
        private async Task<SendOutcome> HoldScreenPrintoutAsync(PrintoutLook look, string fileName, KeratographScreenName screen, string reason, string parkVerdict, string why)
        {
            if (!string.Equals(look.ScreenHeldReason, reason, StringComparison.Ordinal))
            {
                look.ScreenHeldReason = reason;
                look.HeldTold = false;
                // A null screen, or any source other than ImageNet, is reported as "jpg".
                App.LogTelemetry("KeratographScreenHeld", null, new Dictionary<string, string>
                {
                    { "reason", reason },
                    { "file", fileName },
                    { "source", screen != null && screen.Source == KeratographScreenSource.ImageNet ? "imagenet" : "jpg" },
                }, null);
            }

            if (parkVerdict != null)
            {
                return await ParkHeldPrintoutAsync(look, fileName, KeratographPrintoutState.ExamHeld, parkVerdict, why).ConfigureAwait(false);
            }

            return await HoldPrintoutAsync(fileName, look, KeratographPrintoutState.ExamHeld, PrintoutGaveUpRecheck, why).ConfigureAwait(false);
        }

        private async Task ListExportsAsync(CancellationToken ct)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Listing is skipped during a folder backoff, or before the next scheduled time while
            // the exams version is unchanged. A bumped exams version forces a relist even inside
            // the interval, but never inside a backoff.
            if (nowTicks < Interlocked.Read(ref mExportFolderBackoffUntilUtcTicks)
                || (nowTicks < Interlocked.Read(ref mNextExportListUtcTicks) && mExportListExamsVersion == mExamsVersion))
            {
                return;
            }

            // The next time is set before any work, so a failed listing also waits a full
            // ExportListEvery unless the exams version changes.
            Interlocked.Exchange(ref mNextExportListUtcTicks, nowTicks + ExportListEvery.Ticks);
            mExportListExamsVersion = mExamsVersion;

            try
            {
                StorageFolder folder = await GuardAsync<StorageFolder>(ConfigService.GetKeratographExportFolderAsync(App.aKeratographExportFolder), FolderLookupTimeout, ct, "export folder").ConfigureAwait(false);
                // With no folder configured, all listing state is dropped and the path is nulled,
                // so any folder found later is treated as new.
                if (folder == null)
                {
                    mExports.Clear();
                    mExportFolder = null;
                    mExportFolderPath = null;
                    mExportFolderState = "none";
                    lock (mStateLock)
                    {
                        mExportRefusal = null;
                        mExportReadProblem = null;
                    }
                    return;
                }

                // The comparison ignores case. On a new path the conflict check runs once and all
                // listing memory is reset, so the new folder gets a fresh baseline.
                if (!string.Equals(mExportFolderPath, folder.Path, StringComparison.OrdinalIgnoreCase))
                {
                    string refusal = await GuardAsync<string>(ConfigService.DescribeKeratographExportConflictAsync(folder), FolderLookupTimeout, ct, "export folder check").ConfigureAwait(false);
                    mExports.Clear();
                    mExportsListedOnce = false;
                    mExportNamesListed = null;
                    mExportFirstNames = null;
                    mExportFirstPointLocal = null;
                    mExportListing.Reset();
                    mExportFolderPath = folder.Path;
                    // The refusal is kept per path and is rechecked only when the path changes.
                    mExportRefusedPath = refusal == null ? null : folder.Path;
                    lock (mStateLock)
                    {
                        mExportRefusal = refusal;
                    }
                    if (refusal != null)
                    {
                        await RecordStageAsync("keratograph-export-folder-refused", refusal + " folder=" + folder.Path).ConfigureAwait(false);
                    }
                }

                if (mExportRefusedPath != null)
                {
                    mExportFolder = null;
                    mExportFolderState = "refused";
                    return;
                }

                mExportFolder = folder;
                // Previous names are offered to the chooser only after a first successful listing
                // of this folder.
                HashSet<string> previousNames = mExportsListedOnce ? mExportNamesListed : null;
                List<StorageFile> listed = await ListFolderAsync(folder,
                    file => KeratographExports.IsExportZipName(file.Name) || string.Equals(file.Name, "PatientExport.xml", StringComparison.OrdinalIgnoreCase),
                    mExportListing, new[] { ".zip", ".xml" }, ct, "export folder").ConfigureAwait(false);

                // ChooseListed returns indexes into listed, at most 200 of them. Creation ticks
                // are passed only when the listing is not already sorted.
                List<StorageFile> chosen = KeratographPrintouts.ChooseListed(
                        listed.Select(file => file.Name).ToList(),
                        mExportListing.LastSorted ? null : listed.Select(file => file.DateCreated.UtcTicks).ToList(),
                        previousNames,
                        name => IsExportPending(name),
                        200)
                    .Select(index => listed[index])
                    .ToList();

                HashSet<string> listedNames = new HashSet<string>(listed.Select(file => file.Name), StringComparer.OrdinalIgnoreCase);
                // mExportNamesListed grows as the union of every name seen in this folder.
                // mExportFirstNames is captured once, at the first listing, together with
                // mPassCatchUpLocal.
                if (!mExportsListedOnce || mExportNamesListed == null)
                {
                    mExportNamesListed = listedNames;
                }
                else
                {
                    mExportNamesListed.UnionWith(listedNames);
                }
                if (!mExportsListedOnce || mExportFirstNames == null)
                {
                    mExportFirstNames = new HashSet<string>(listedNames, StringComparer.OrdinalIgnoreCase);
                    mExportFirstPointLocal = mPassCatchUpLocal;
                }

                HashSet<string> present = new HashSet<string>(chosen.Select(file => file.Name), StringComparer.OrdinalIgnoreCase);
                // Keys are copied with ToList because removing from the dictionary while
                // enumerating it would throw.
                foreach (string name in mExports.Keys.Where(name => !present.Contains(name)).ToList())
                {
                    mExports.Remove(name);
                }

                foreach (StorageFile file in chosen)
                {
                    if (!mExports.TryGetValue(file.Name, out ExportLook look))
                    {
                        // Files already present at the first listing count as baseline and carry
                        // that listing's catch-up point.
                        bool inBaseline = mExportFirstNames.Contains(file.Name);
                        look = new ExportLook { FirstSeenUtcTicks = nowTicks, InBaseline = inBaseline };
                        look.BaselineSinceLocal = inBaseline ? mExportFirstPointLocal : null;
                        look.Flat = string.Equals(file.Name, "PatientExport.xml", StringComparison.OrdinalIgnoreCase);
                        mExports.Add(file.Name, look);
                    }
                    look.File = file;

                    // Entries that are waiting or have no recorded size are not statted here.
                    if (look.State == ExportFileState.Waiting || look.Size < 0L)
                    {
                        continue;
                    }

                    BasicProperties properties = await GuardAsync<BasicProperties>(file.GetBasicPropertiesAsync(), FolderLookupTimeout, ct, "export stat").ConfigureAwait(false);
                    // A different size or write time means the file is still changing. The entry
                    // goes back to Waiting with its baseline cleared and its first-seen time
                    // restarted at now.
                    if (CheckedSize(properties.Size) != look.Size || properties.DateModified.UtcDateTime.Ticks != look.LastWriteUtcTicks)
                    {
                        look.State = ExportFileState.Waiting;
                        look.Reason = null;
                        look.NextTryUtcTicks = 0L;
                        look.Size = -1L;
                        look.LastWriteUtcTicks = -1L;
                        look.HeldTold = false;
                        look.InBaseline = false;
                        look.FirstSeenUtcTicks = nowTicks;
                    }
                }

                mExportsListedOnce = true;
                mExportFolderState = "listed";
                // A successful listing clears the backoff, so the next timeout starts from the
                // shortest delay BackOffExportFolder applies.
                Interlocked.Exchange(ref mExportFolderBackoffTicks, 0L);
                lock (mStateLock)
                {
                    mExportReadProblem = null;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not recorded as a folder failure.
                throw;
            }
            catch (Exception ex)
            {
                // Access denial is recognised either by exception type or by the access-denied
                // HRESULT.
                bool denied = ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
                mExportFolderState = denied ? "denied" : ex is KeratographFolderTimeoutException ? "not-answering" : "unreadable";
                if (ex is KeratographFolderTimeoutException)
                {
                    // Only timeouts back off; denied or unreadable folders are retried on the
                    // normal interval.
                    BackOffExportFolder();
                }
                lock (mStateLock)
                {
                    mExportReadProblem = KeratographCard.ExportsUnreadable(denied);
                }
                // The throttled record gives only the exception type and HRESULT, formatted as
                // eight hex digits.
                await RecordThrottledStageAsync("keratograph-export-folder-failed",
                    "The Keratograph's export folder could not be listed; pictures go on. exceptionType=" + ex.GetType().Name
                    + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            }
        }
    }
}
