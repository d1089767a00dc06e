using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Heidelberg;
using Windows.UI.Popups;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    /// <summary>
    /// What the HEYEX import and server search of the settings page need around them: the support records they keep,
    /// the sentences they say, and the list refresh after an import.
    /// </summary>
    public sealed partial class ConfigPage : Page
    {
        /// <summary>The sources the settings page imports from.</summary>
        private sealed class IngestSources
        {
            public HeyexConnectorService HeyexConnector
            {
                get { return HeyexConnectorService.Instance; }
            }
        }

        private readonly IngestSources mIngestSources = new IngestSources();

        /// <summary>The events already recorded for a scan on this page (each is recorded once).</summary>
        private readonly HashSet<string> mHeyexLoggedEvents = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The row to show after the list is read again following an import.</summary>
        private HeyexRowVm mHeyexPendingRowAfterScan;

        public sealed partial class HeyexRowVm
        {
            /// <summary>The sid a row is held under: its own, or for a row without one a negative number made from its folder.</summary>
            public static int SyntheticSidFor(long sid, string folderName)
            {
                if (sid > 0 && sid <= int.MaxValue)
                {
                    return (int)sid;
                }
                int hash = 17;
                foreach (char c in (folderName ?? string.Empty).ToUpperInvariant())
                {
                    hash = unchecked(hash * 31 + c);
                }
                return -Math.Abs(hash == int.MinValue ? 1 : hash);
            }
        }

        /// <summary>True the first time an event is recorded for a scan on this page.</summary>
        private bool slog(HeyexSeriesIndexEntry entry, string eventName)
        {
            lock (mHeyexLoggedEvents)
            {
                return mHeyexLoggedEvents.Add((entry == null ? "-" : entry.Sid.ToString(CultureInfo.InvariantCulture)) + "|" + eventName);
            }
        }

        /// <summary>Records an event of the page with its message and figures.</summary>
        private static void ls(string area, string eventName, string message, Exception exception, IDictionary<string, string> properties, IDictionary<string, double> measurements)
        {
            var all = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
            all["area"] = area ?? string.Empty;
            all["message"] = message ?? string.Empty;
            App.LogTelemetry(eventName, exception, all, measurements);
        }

        /// <summary>A buffer count for the records: the count, "present" when only its presence is known, or "none".</summary>
        private static string BufferCountText(int count, int present)
        {
            return count >= 0 ? count.ToString(CultureInfo.InvariantCulture) : (present > 0 ? "present" : "none");
        }

        /// <summary>A time stamp (UTC ticks) for the records; "none" when there is none.</summary>
        private static string TimestampSentinelText(long utcTicks, int fallback)
        {
            return utcTicks > 0
                ? new DateTime(utcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)
                : (fallback > 0 ? fallback.ToString(CultureInfo.InvariantCulture) : "none");
        }

        /// <summary>
        /// Tells the operator that DradeZa already has this HEYEX ID under another patient, and where that is put right
        /// (the patient's details in DradeZa); the sharing-database sentence is left out when there is none.
        /// </summary>
        private async Task OfferHeyexIdConflictRemedyAsync(string patientName, bool HideSharingDatabaseSentence)
        {
            string who = string.IsNullOrWhiteSpace(patientName) ? "This patient's" : patientName.Trim() + "'s";
            string text = who + " HEYEX ID is already used by another patient in DradeZa, so the scan was not brought in and nothing was written."
                + " Open the patient in DradeZa and correct the ID (or the other patient's), then import again."
                + (HideSharingDatabaseSentence ? string.Empty : " The scan stays on the clinic's sharing database in the meantime.");
            await ShowMessageDialogUnlessClosingAsync(new MessageDialog(text, "HEYEX ID already in use"));
        }

        /// <summary>True when the HEYEX folder DradeZa reads is on another PC (the clinic's sharing database).</summary>
        private static bool HeyexHasSharingDatabase()
        {
            string root = ConfigService.GetHeyexRootGrantPath();
            return !string.IsNullOrWhiteSpace(root) && root.Trim().StartsWith("\\\\", StringComparison.Ordinal);
        }

        /// <summary>The reason some scans are only in the clinic's sharing database, when there is one worth saying.</summary>
        private static string HeyexWsiOnlyReason(string reason)
        {
            return string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        }

        /// <summary>" (started 10:32)" for a scan's start time (its date when only the date is known); empty when unknown.</summary>
        private static string HeyexScanStartClause(long startUtcTicks, bool dateOnly)
        {
            if (HeyexHelper.NonPlausibleDatetime(startUtcTicks))
            {
                return string.Empty;
            }
            DateTime local = new DateTime(startUtcTicks, DateTimeKind.Utc).ToLocalTime();
            return " (started " + local.ToString(dateOnly ? "d" : "t", CultureInfo.CurrentCulture) + ")";
        }

        /// <summary>Has the scans an import brought in saved promptly: a pass over the Working folder starts now.</summary>
        private static Task LiveDataRefreshSignalSet()
        {
            return Task.Run(() => CaptureMgr.StartWorkingFolderPass());
        }

        /// <summary>Reads the HEYEX list again; <paramref name="prewarmSelection"/> is given the rows read, and the row it picks is shown.</summary>
        private async Task ScanHeyexAsync(Action<IReadOnlyList<HeyexRowVm>> prewarmSelection)
        {
            await RunHeyexListAsync(mHeyexPageIndex, true);
            prewarmSelection?.Invoke(mHeyexRows.ToList());
            if (mHeyexPendingRowAfterScan != null && listHeyexSeries != null && mHeyexRows.Contains(mHeyexPendingRowAfterScan))
            {
                listHeyexSeries.ScrollIntoView(mHeyexPendingRowAfterScan);
            }
            mHeyexPendingRowAfterScan = null;
        }

        /// <summary>Says on the HEYEX card whether its reader and server answer and hold scans DradeZa can read.</summary>
        private void SetHeyexReader(bool reader_running, bool server_running, bool real_data, bool selected_ok)
        {
            if (!server_running)
            {
                ShowHeyexTestProblem("DradeZa could not reach " + (selected_ok ? "the HEYEX folder it uses" : "a HEYEX folder")
                    + ". Check that the HEYEX server is on, then press Test folder.");
            }
            else if (!real_data)
            {
                ShowHeyexTestProblem("The HEYEX folder answers, but DradeZa found no scans in it it can read.");
            }
            else
            {
                ShowHeyexTestOk(reader_running ? "DradeZa reads HEYEX's scans." : "DradeZa can read HEYEX's scans; the connector is off.", DateTime.UtcNow);
            }
        }

        /// <summary>Says that something went wrong, briefly, on the page.</summary>
        private void ShowError(Exception ex)
        {
            ShowToast("Something went wrong (" + (ex == null ? "unknown" : ex.GetType().Name) + "). Send support log if it repeats.");
        }

        /// <summary>Shows a message unless the settings page is being left.</summary>
        private async Task ShowMessageDialogUnlessClosingAsync(MessageDialog dialog)
        {
            if (dialog == null || mConnectorsNavigatedAway)
            {
                return;
            }
            await dialog.ShowAsync();
        }

        /// <summary>The HEYEX settings in use, one line each, for the support log of a server search.</summary>
        private static IEnumerable<string> HeyexDetailLinesFromConfig()
        {
            yield return "root=" + (ConfigService.GetHeyexRootGrantPath() ?? "(none)");
            yield return "connector=" + (App.aHeyexConnectorEnabled ? "on" : "off");
            yield return "backfill=" + (App.aHeyexBackfillMode ?? string.Empty);
        }
    }
}
