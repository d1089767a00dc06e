/*
 * Helpers for an EyeSuite connector: opening folders with a time limit for image counting,
 * reducing a plan of alternative folder paths to opened roots, holding printouts that cannot be
 * sent, finding the printouts folder, and saving the handoff journal. Folder opening for the count
 * returns null on timeout or error instead of throwing, and ResolveUncrossedPlanAsync relies on
 * that to try the next alternative path. The hold path updates shared counters and failure state,
 * and only folder-level reasons change mOwnFolderProblem. The journal is written to a temporary
 * file, read back and checked before it replaces the saved copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Waits for the folder open up to SizeCountFolderTimeout and returns null on timeout or on
        /// any exception, so callers only need a null check.
        /// </summary>
        private static async Task<StorageFolder> OpenFolderForCountAsync(string path)
        {
            try
            {
                // Bounded: a slow network share must not hang the count.
                Task<StorageFolder> open = StorageFolder.GetFolderFromPathAsync(path).AsTask();
                Task finished = await Task.WhenAny(
                    open,
                    Task.Delay(SizeCountFolderTimeout)).ConfigureAwait(false);
                if (finished != open)
                {
                    // The abandoned open keeps running; reading its Exception on fault marks it
                    // observed, so a late failure does not surface as an unobserved task
                    // exception.
                    _ = open.ContinueWith(
                        t =>
                        {
                            _ = t.Exception;
                        },
                        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                    return null;
                }

                return await open.ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For each plan entry, it opens the first alternative path that works and shares opened
        /// and failed paths across entries. If every alternative in any entry fails, it throws, so
        /// the count is either complete or abandoned. Example: with plan [[A,B],[A]], A fails and B
        /// opens for the first entry; in the second entry A is already in the failed set and
        /// skipped, nothing opens, and the method throws.
        /// </summary>
        private static async Task<IReadOnlyList<StorageFolder>> ResolveUncrossedPlanAsync(
            StorageFolder chosen,
            IReadOnlyList<IReadOnlyList<string>> plan)
        {
            var opened = new Dictionary<string, StorageFolder>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string chosenPath = chosen == null
                ? null
                : EyeSuiteImageCountRoots.Normalize(chosen.Path);

            foreach (IReadOnlyList<string> detachedPath in plan)
            {
                // Each entry lists alternative paths for one folder; the first that opens is used.
                bool anyStale = false;
                foreach (string path in detachedPath)
                {
                    // A path opened for an earlier entry already satisfies this entry, so it is
                    // not opened a second time.
                    if (opened.ContainsKey(path))
                    {
                        anyStale = true;
                        break;
                    }

                    // A path that failed earlier is not retried, so a slow share costs at most one
                    // timeout per count.
                    if (failed.Contains(path))
                    {
                        continue;
                    }

                    // The chosen folder is reused when its normalised path matches, instead of
                    // being opened again through StorageFolder.
                    StorageFolder folder = chosenPath != null && string.Equals(path, chosenPath, StringComparison.OrdinalIgnoreCase) ? chosen : await OpenFolderForCountAsync(path).ConfigureAwait(false);
                    if (folder != null)
                    {
                        opened[path] = folder;
                        anyStale = true;
                        break;
                    }
                    else
                    {
                        _ = failed.Add(path);
                    }
                }

                if (!anyStale)
                {
                    throw new DirectoryNotFoundException("An EyeSuite photo folder could not be opened; the photo lane is not counted this time.");
                }
            }

            // The opened paths pass through EyeSuiteImageCountRoots.Outermost, and each path it
            // returns is mapped back to the folder opened for it.
            return EyeSuiteImageCountRoots.Outermost(opened.Keys)
                .Select(path => opened[path])
                .ToList();
        }

        /// <summary>
        /// Manifest mismatch and read failure hold only this printout and return Skipped. Any other
        /// reason is recorded as a folder problem and returns FolderHeld.
        /// </summary>
        private async Task<SendOutcome> HoldOwnUnsafeAsync(
            string key,
            EyeSuiteOwnHoldReason reason,
            EyeSuitePrintoutUnit unit,
            OwnLookupResult lookup)
        {
            HoldAfterFailure(key, EyeSuiteUnitNoteKind.OwnPrintoutHeld, reason);
            // Interlocked keeps the counters exact when several printouts are held at the same
            // time.
            long heldSoFar = Interlocked.Increment(ref mOwnHeldCount);

            if (reason == EyeSuiteOwnHoldReason.ManifestDisagrees)
            {
                long mismatches = Interlocked.Increment(ref mOwnMismatchCount);
                await RecordThrottledStageAsync(
                    "eyesuite-own-printout-mismatch",
                    "EyeSuite printout's manifest row does not describe this printout (or it has none) - held, never sent. "
                        + unit.LogText
                        + " soFar=" + mismatches.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }

            if (reason == EyeSuiteOwnHoldReason.ReadFailed)
            {
                long unreadable = Interlocked.Increment(ref mOwnUnreadableCount);
                await RecordThrottledStageAsync(
                    "eyesuite-own-printout-unreadable",
                    "EyeSuite printout could not be read - held, not recreated. "
                        + unit.LogText
                        + " detail=" + SafeText(lookup?.Detail, MaxManualStates)
                        + " soFar=" + unreadable.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }

            // Stored before the failure is reported, so the folder problem is visible while
            // SetFailureAsync is running.
            mOwnFolderProblem = reason;
            await SetFailureAsync(
                PrintoutsFolderState,
                "eyesuite-printouts-folder-not-usable",
                "reason=" + reason.ToString()
                    + " folderState=" + mOwnFolderState.ToString()
                    + " detail=" + SafeText(lookup?.Detail, MaxManualStates)
                    + " heldSoFar=" + heldSoFar.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return SendOutcome.FolderHeld;
        }

        /// <summary>
        /// Returns null when there is no grant or the lookup fails, so printouts wait instead of
        /// the pass failing.
        /// </summary>
        private async Task<StorageFolder> ResolvePrintoutsStateFolderAsync(CancellationToken ct)
        {
            if (!ConfigService.HasEyeSuitePrintoutsGrant())
            {
                return null;
            }

            try
            {
                return await GuardAsync(ConfigService.GetEyeSuitePrintoutsFolder(), FolderLookupTimeout, ct, "printouts folder lookup").ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                await RecordThrottledStageAsync(
                    "eyesuite-printouts-folder-unavailable",
                    "EyeSuite's printouts folder could not be opened; printouts wait (looked at again in 10 minutes). exceptionType="
                        + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return null;
            }
        }

        private async Task PersistHandoffJournalAsync()
        {
            // The scope is captured once, so the .tmp and .tsv names still match if mStateScope
            // changes during the awaits.
            string scope = mStateScope;
            string text = EyeSuiteHandoffJournal.Serialize(mHandoffReservations.Values);

            StorageFile candidate = await ApplicationData.Current.LocalFolder.CreateFileAsync(
                HandoffFilePrefix + scope + ".tmp",
                CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(candidate, text);

            Dictionary<string, EyeSuiteHandoffReservation> readBack;
            // The saved .tsv is replaced only by text that deserializes. If validation fails, the
            // throw leaves the previous journal in place.
            if (!EyeSuiteHandoffJournal.TryDeserialize(await FileIO.ReadTextAsync(candidate), out readBack))
            {
                throw new InvalidDataException("The candidate EyeSuite handoff journal failed validation.");
            }

            await candidate.RenameAsync(HandoffFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);
        }
    }
}
