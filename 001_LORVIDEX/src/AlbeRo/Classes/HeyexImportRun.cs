using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What went wrong with a settings-page HEYEX import as a whole.</summary>
    public enum HeyexImportFailure
    {
        None,
        /// <summary>The import could not run (no folder, not signed in, the watcher busy…); its sentence says why.</summary>
        CouldNotRun,
        /// <summary>DradeZa already has this HEYEX ID under another patient.</summary>
        HeyexIdAlreadyInUse
    }

    /// <summary>Why a scan was not complete when it was imported, as the patient-facing sentence says it.</summary>
    public sealed class HeyexIncompleteReason
    {
        public string PatientSentence { get; internal set; }
    }

    /// <summary>A scan whose declared colour coding the import cannot produce.</summary>
    public sealed class HeyexColourMismatch
    {
        public string FolderPath { get; internal set; }
        public string DeclaredColourCoding { get; internal set; }
    }

    /// <summary>What became of one scan of a settings-page import.</summary>
    public sealed class HeyexScanImportResult
    {
        public long Sid { get; internal set; }
        public bool Success { get; internal set; }
        /// <summary>True when HEYEX was still writing the scan.</summary>
        public bool IncompleteCapture { get; internal set; }
        public HeyexIncompleteReason Incomplete { get; internal set; }
        public string Message { get; internal set; }
    }

    /// <summary>One settings-page import of HEYEX scans: each scan's result, the scans, and what the batch as a whole says.</summary>
    public sealed class HeyexImportRun
    {
        public List<HeyexScanImportResult> Results { get; set; }
        public List<HeyexSeriesIndexEntry> Entries { get; set; }
        /// <summary>Where the scans went (<see cref="Media.Wsi"/>).</summary>
        public string Wsi { get; set; }
        /// <summary>The scans HEYEX was still writing, held for a later look.</summary>
        public List<HeyexSeriesIndexEntry> HeldEntries { get; set; } = new List<HeyexSeriesIndexEntry>();
        /// <summary>The sentence for the batch.</summary>
        public string Message { get; set; }
        /// <summary>Why some scans are only in the clinic's sharing database; null when none are.</summary>
        public string OnlyInBackendReason { get; set; }
        public List<HeyexColourMismatch> ColourMismatch { get; set; } = new List<HeyexColourMismatch>();
        /// <summary>True when the import could not reach HEYEX at all.</summary>
        public bool CouldNotConnect { get; set; }
    }

    /// <summary>Where an import sends scans.</summary>
    public static class Media
    {
        /// <summary>DradeZa's image store in the cloud, reached through the normal save.</summary>
        public const string Wsi = "wsi";
    }

    /// <summary>
    /// Imports a batch of HEYEX scans for the settings page through the connector's own import (converted, handed to the
    /// Working folder, saved by DradeZa's normal save), and reports each scan's result and the batch's progress.
    /// </summary>
    public static class HeyexImporter
    {
        /// <param name="upload">Hands one converted file over for upload. The connector's import saves through the
        /// Working folder itself, so it is not needed for HEYEX scans.</param>
        /// <param name="cleanupScratchDirectories">The scratch folders the import made, for the caller to remove.</param>
        public static HeyexImportRun Import(List<HeyexSeriesIndexEntry> entries, string wsi, Func<string, string, Task<bool>> upload,
            Action<string> status, out List<string> cleanupScratchDirectories)
        {
            cleanupScratchDirectories = new List<string>();
            entries = entries ?? new List<HeyexSeriesIndexEntry>();
            var run = new HeyexImportRun { Results = new List<HeyexScanImportResult>(), Entries = entries.ToList(), Wsi = wsi };
            if (entries.Count == 0)
            {
                return run;
            }
            var outcomes = new OutcomeCollector(entries.Count, status);
            HeyexConnectorService connector = HeyexConnectorService.Instance;
            HeyexImportSummary summary = connector.ImportSelectedAsync(entries.Select(e => e.Sid).ToList(), false, outcomes).GetAwaiter().GetResult();
            connector.LastImportFailure = summary.Ok ? HeyexImportFailure.None : HeyexImportFailure.CouldNotRun;
            foreach (HeyexImportOutcome outcome in outcomes.Outcomes)
            {
                var result = new HeyexScanImportResult
                {
                    Sid = outcome.Sid,
                    Success = outcome.Result == HeyexImportResult.Imported || outcome.Result == HeyexImportResult.AlreadyImported,
                    Message = outcome.Detail
                };
                if (outcome.Result == HeyexImportResult.Held)
                {
                    result.IncompleteCapture = true;
                    result.Incomplete = new HeyexIncompleteReason { PatientSentence = outcome.Detail };
                    HeyexSeriesIndexEntry held = entries.FirstOrDefault(e => e.Sid == outcome.Sid);
                    if (held != null)
                    {
                        run.HeldEntries.Add(held);
                    }
                }
                run.Results.Add(result);
            }
            if (!summary.Ok)
            {
                run.CouldNotConnect = true;
                run.Message = summary.FailureSentence;
                foreach (HeyexSeriesIndexEntry entry in entries.Where(e => !run.Results.Any(r => r.Sid == e.Sid)))
                {
                    run.Results.Add(new HeyexScanImportResult { Sid = entry.Sid, Message = summary.FailureSentence ?? "the import did not run" });
                }
            }
            return run;
        }

        /// <summary>Collects each scan's outcome as it is reported (on the reporting thread) and says the progress.</summary>
        private sealed class OutcomeCollector : IProgress<HeyexImportOutcome>
        {
            private readonly int mTotal;
            private readonly Action<string> mStatus;
            private readonly List<HeyexImportOutcome> mOutcomes = new List<HeyexImportOutcome>();

            public OutcomeCollector(int total, Action<string> status)
            {
                mTotal = total;
                mStatus = status;
            }

            public List<HeyexImportOutcome> Outcomes
            {
                get { lock (mOutcomes) { return mOutcomes.ToList(); } }
            }

            public void Report(HeyexImportOutcome value)
            {
                int done;
                lock (mOutcomes)
                {
                    mOutcomes.Add(value);
                    done = mOutcomes.Count;
                }
                mStatus?.Invoke("Importing " + done.ToString(CultureInfo.CurrentCulture) + " of " + mTotal.ToString(CultureInfo.CurrentCulture) + "…");
            }
        }
    }

    /// <summary>The scratch folders an import leaves behind.</summary>
    public static class ImportScratch
    {
        /// <summary>Removes the folders (with what is in them); one that cannot be removed now is left.</summary>
        public static void Cleanup(List<string> directories)
        {
            if (directories == null)
            {
                return;
            }
            foreach (string directory in directories)
            {
                try
                {
                    if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Still in use; the next cleanup takes it.
                }
            }
        }
    }

    /// <summary>What a look at a held scan proved.</summary>
    public static class HeyexScheduledPoll
    {
        /// <summary>How long a scan's data must have stood still before an unchanged look counts as proof it is finished.</summary>
        public static readonly TimeSpan ObservationWindow = TimeSpan.FromSeconds(120);

        public enum Proof
        {
            /// <summary>The scan changed between the two looks, or its data was written too recently.</summary>
            Changed,
            /// <summary>Nothing changed between the looks and its data has stood still for the observation window.</summary>
            Unchanged
        }

        /// <summary>The proof that a scan is finished.</summary>
        public const Proof TerminalProof = Proof.Unchanged;

        /// <summary>What a finished held scan was found to be at its last look.</summary>
        public sealed class Observation
        {
            public HeyexSeriesIndexEntry Entry { get; internal set; }
            public int FinalBufImg { get; internal set; }
            public int FinalBufRef { get; internal set; }
            /// <summary>The last write of its data (UTC ticks).</summary>
            public long FinalEndTick { get; internal set; }
        }

        /// <summary>Compares two looks at a scan (the snapshot and now).</summary>
        public static Proof Observe(HeyexSeriesIndexEntry snapshot, HeyexSeriesIndexEntry current, long nowUnixSeconds)
        {
            if (snapshot == null || current == null
                || snapshot.BufImg != current.BufImg
                || snapshot.SdbSizeBytes != current.SdbSizeBytes
                || snapshot.SdbLastWriteUtcTicks != current.SdbLastWriteUtcTicks)
            {
                return Proof.Changed;
            }
            long nowTicks = DateTimeOffset.FromUnixTimeSeconds(nowUnixSeconds).UtcDateTime.Ticks;
            return current.SdbLastWriteUtcTicks > 0 && nowTicks - current.SdbLastWriteUtcTicks >= ObservationWindow.Ticks
                ? Proof.Unchanged
                : Proof.Changed;
        }

        /// <summary>The observation of a finished scan: when the connector no longer finds it being written; null while it is.</summary>
        public static Observation NextObservation(HeyexSeriesIndexEntry snapshot, HeyexSeriesIndexEntry current, long nowUnixSeconds, HeyexSettleState state)
        {
            if (current == null || HeyexSettlePolicy.IsReportedDynamic(state))
            {
                return null;
            }
            return new Observation
            {
                Entry = current,
                FinalBufImg = current.BufImg,
                FinalBufRef = current.BufRef,
                FinalEndTick = current.SdbLastWriteUtcTicks
            };
        }
    }

    /// <summary>How the settings page reads HEYEX's codings and times.</summary>
    public static class HeyexHelper
    {
        /// <summary>A declared colour coding ("CS_sRGB_none_Bits24") in words ("sRGB, 24-bit"); null when it is not one.</summary>
        public static string DescribeCodingString(string coding)
        {
            if (string.IsNullOrWhiteSpace(coding))
            {
                return null;
            }
            string[] parts = coding.Trim().Split('_');
            if (parts.Length < 2 || !string.Equals(parts[0], "CS", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string bits = parts.FirstOrDefault(p => p.StartsWith("Bits", StringComparison.OrdinalIgnoreCase));
            return parts[1] + (bits != null && bits.Length > 4 ? ", " + bits.Substring(4) + "-bit" : string.Empty);
        }

        /// <summary>True when a time (UTC ticks) cannot be a scan's: unknown, before 1990, or in the future.</summary>
        public static bool NonPlausibleDatetime(long utcTicks)
        {
            return utcTicks < new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks
                || utcTicks > DateTime.UtcNow.AddDays(1).Ticks;
        }

        /// <summary>The local time of day of a time (UTC ticks); zero when the time is not plausible.</summary>
        public static TimeSpan TimeOnlyFromLong(long utcTicks)
        {
            return NonPlausibleDatetime(utcTicks) ? TimeSpan.Zero : new DateTime(utcTicks, DateTimeKind.Utc).ToLocalTime().TimeOfDay;
        }
    }

    /// <summary>A step of the search for the HEYEX server, as it is said.</summary>
    public sealed class HeyexServerFindStep
    {
        public string Sentence { get; internal set; }
    }

    /// <summary>The settings page's small helpers: the clock, and HEYEX's maintenance window.</summary>
    public static class Util
    {
        public delegate void HeyexServerFindProgress(HeyexServerFindStep progress);

        /// <summary>The setting that names HEYEX's daily maintenance window, "HH:mm-HH:mm" in local time; none when empty.</summary>
        public const string HeyexMaintenanceWindowSetting = "heyexmaintenancewindow";

        public static long GetUnixTime()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>HEYEX's maintenance window as the page says it.</summary>
        public static string HeyexMaintenanceWindowLabel
        {
            get
            {
                string window = App.ReadSettingText(HeyexMaintenanceWindowSetting);
                return string.IsNullOrWhiteSpace(window) ? "during HEYEX's maintenance" : "during HEYEX's maintenance, " + window.Trim();
            }
        }

        /// <summary>True while the clock is inside HEYEX's daily maintenance window (as set for this clinic).</summary>
        public static bool IsHeyexMaintenanceWindowNow()
        {
            string window = App.ReadSettingText(HeyexMaintenanceWindowSetting);
            if (string.IsNullOrWhiteSpace(window))
            {
                return false;
            }
            string[] ends = window.Split('-');
            TimeSpan from;
            TimeSpan to;
            if (ends.Length != 2
                || !TimeSpan.TryParseExact(ends[0].Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out from)
                || !TimeSpan.TryParseExact(ends[1].Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out to))
            {
                return false;
            }
            TimeSpan now = DateTime.Now.TimeOfDay;
            return from <= to ? now >= from && now < to : now >= from || now < to;
        }
    }

    /// <summary>Writes to the support log and the telemetry.</summary>
    public static class LogUtil
    {
        public static void Info(string category, string message)
        {
            _ = App.AppendSupportDiagnosticAsync(category, message);
        }

        public static void Exception(Exception ex)
        {
            App.LogTelemetry(App.TelemetryGenericExceptionName, ex);
        }
    }

    public static class TextExtensions
    {
        /// <summary>True when the text has something other than white space.</summary>
        public static bool HasNonWhiteSpace(this string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }
    }

    /// <summary>What an upload handed over came to.</summary>
    public sealed class ImageUploadResult
    {
        public bool Success { get; internal set; }
    }

    /// <summary>Hands a file over for upload: it goes to the Working folder, and DradeZa's normal save uploads it.</summary>
    public static class ImageUploadService
    {
        public static async Task<ImageUploadResult> UploadFileAsync(string localId, string path)
        {
            if (App.aWorkingFolder == null || string.IsNullOrWhiteSpace(path))
            {
                return new ImageUploadResult();
            }
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                string name = string.IsNullOrWhiteSpace(localId) ? file.Name : localId.Trim() + Path.GetExtension(file.Name);
                StorageFile copied = await file.CopyAsync(App.aWorkingFolder, name, NameCollisionOption.FailIfExists);
                await CaptureMgr.NoteWorkingArrivalAsync(copied);
                return new ImageUploadResult { Success = true };
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Upload hand-over failed", ex, null, null);
                return new ImageUploadResult();
            }
        }
    }
}
