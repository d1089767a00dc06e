/*
 * Deletes leftover connector staging files from the app's temporary folder in the background, at
 * most once per process. StartOnce guards entry and hands off to SweepAsync, which matches each
 * file name against the connector catalog, deletes matches up to a cap, and writes one support
 * diagnostic summarising the outcome. All failures are swallowed or logged so startup is never
 * interrupted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Connectors;

namespace AlbeRo.Classes
{
    internal static class ConnectorStagingStartupSweep
    {
        /// <summary>
        /// Zero until the first StartOnce call, then one for the rest of the process.
        /// </summary>
        private static int sStarted;

        /// <summary>
        /// Schedules the sweep of connector staging leftovers once per app run.
        /// </summary>
        public static void StartOnce()
        {
            // Atomic swap means only the first caller, even across threads, sees zero and
            // schedules the sweep.
            if (Interlocked.Exchange(ref sStarted, 1) != 0)
            {
                return;
            }

            try
            {
                // The task is not awaited; SweepAsync catches its own exceptions, so nothing
                // surfaces to the caller.
                Task.Run(SweepAsync);
            }
            catch
            {
            }
        }

        private static async Task SweepAsync()
        {
            try
            {
                IList<ConnectorStagingNames> connectors = ConnectorStagingCatalog.CreateAll();
                IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();

                // Ordinal sorting keeps the per-connector list in the diagnostic in a stable
                // order.
                SortedDictionary<string, int> removedByConnector =
                    new SortedDictionary<string, int>(StringComparer.Ordinal);
                int removed = 0;
                int failed = 0;
                bool capped = false;

                foreach (StorageFile file in files)
                {
                    // A null result means the file belongs to no connector and is left alone.
                    string ownerPrefix = ConnectorStagingCatalog.FindLeftoverOwner(connectors, file.Name);
                    if (ownerPrefix == null)
                    {
                        continue;
                    }

                    // 100 deletes fit comfortably inside one startup slice; the remainder
                    // go on the next start, so a pathological folder cannot stall app launch.
                    if (removed >= 100)
                    {
                        // Only successful deletes count toward the cap, so failed files never stop
                        // the loop early.
                        capped = true;
                        break;
                    }

                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                        int count;
                        // A missing key leaves count at zero, so two deletions for prefix "A"
                        // yield A=2.
                        removedByConnector.TryGetValue(ownerPrefix, out count);
                        removedByConnector[ownerPrefix] = count + 1;
                    }
                    catch
                    {
                        failed++;
                    }
                }

                // Nothing is logged when no file matched.
                if (removed > 0 || failed > 0)
                {
                    // "none" appears when every attempted delete failed.
                    string perConnector = removedByConnector.Count == 0
                        ? "none"
                        : string.Join(",", removedByConnector.Select(
                            pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)));
                    await App.AppendSupportDiagnosticAsync(
                        "ConnectorStaging",
                        "App-start sweep of connector staging leftovers (earlier runs; all connectors, enabled or not): removed="
                            + removed.ToString(CultureInfo.InvariantCulture)
                            + " (" + perConnector + ")"
                            + " failed=" + failed.ToString(CultureInfo.InvariantCulture)
                            + (capped ? " capped=true (the rest go at the next start)" : string.Empty) + ".",
                        null);
                }
            }
            catch (Exception ex)
            {
                // Logging failures are discarded so the background task never faults.
                try
                {
                    await App.AppendSupportDiagnosticAsync(
                        "ConnectorStaging",
                        "App-start sweep of connector staging leftovers failed.",
                        ex);
                }
                catch
                {
                }
            }
        }
    }
}
