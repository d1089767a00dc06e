/*
 * Runs a connector that polls a CIRRUS archive folder on a thread-pool timer. Each tick is checked
 * against the current timer and against any tick still running. It then runs one unit of work and
 * starts a follow-up lane, and it always reports a heartbeat at the end. A separate probe path
 * checks the folder grant, resolves the archive layout, warns about drive-letter paths and looks
 * at the newest file, and a clock helper flags a scan time more than a day away from this PC's
 * clock. A sidecar helper copies accepted files and adds the count to a shared counter with an
 * atomic add.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        /// <summary>
        /// Copies each existing source file into the sidecar folder, replacing an older copy.
        /// A failure is recorded as a flag; the count of copied files is added to the
        /// sidecar counter and returned.
        /// </summary>
        private async Task<int> KeepAcceptedSidecarsAsync(List<string> pSources, List<string> pFlags)
        {
            // An empty list returns 0 before the sidecar folder is opened or the counter is
            // touched.
            if (pSources.Count == 0)
            {
                return 0;
            }
            int tKept = 0;
            // The try wraps the whole loop, so a failure stops the remaining files but still keeps
            // the copies made so far. For example, with three sources and a throw on the second,
            // the method returns 1 and adds one flag.
            try
            {
                StorageFolder tSidecarFolder = await ConfigService.GetSidecarFolderAsync(SidecarFolderName);
                foreach (string tSource in pSources)
                {
                    // A missing path is skipped silently: it is not counted and adds no flag.
                    if (!File.Exists(tSource))
                    {
                        continue;
                    }
                    StorageFile tFile = await StorageFile.GetFileFromPathAsync(tSource);
                    // Only the file name is kept, so two sources with the same name in different
                    // folders overwrite each other, yet both are counted.
                    await tFile.CopyAsync(tSidecarFolder, Path.GetFileName(tSource), NameCollisionOption.ReplaceExisting);
                    tKept++;
                }
            }
            catch (Exception tException)
            {
                pFlags.Add("host:sidecar-keep-failed:" + tException.GetType().Name);
            }
            // The atomic add keeps the shared total correct if another caller updates it at the
            // same time.
            Interlocked.Add(ref mSidecarsKept, tKept);
            return tKept;
        }

        /// <summary>
        /// Timer tick. Ignores ticks from a replaced timer or while a tick is in flight;
        /// stops the connector when it is disabled or signed out, otherwise runs one tick
        /// and then starts the pachymetry lane. Failures become a status line; the
        /// heartbeat is always reported.
        /// </summary>
        private async void OnTimer(ThreadPoolTimer pTimer)
        {
            ThreadPoolTimer tTimer = pTimer;
            int tRunGeneration;
            CancellationToken tCt;
            // The timer, the generation and the token are read under one lock so that all three
            // belong to the same run. A tick from a replaced timer leaves before it touches the
            // in-flight flag.
            lock (mTimerLock)
            {
                if (!object.ReferenceEquals(tTimer, mTimer))
                {
                    return;
                }
                tRunGeneration = mRunGeneration;
                // With no cancellation source, the tick runs with CancellationToken.None and
                // cannot be cancelled.
                tCt = (mRunCts is null) ? CancellationToken.None : mRunCts.Token;
            }
            // The flag is set from 0 to 1 atomically, and an overlapping tick is dropped, not
            // queued. The return happens before the try, so this finally never clears the flag of
            // the tick that is still running.
            if (Interlocked.CompareExchange(ref mTickInFlight, 1, 0) != 0)
            {
                return;
            }
            Stopwatch tTickWatch = Stopwatch.StartNew();
            bool tEngineFailed = false;
            // The engine counter is reset and a host-work snapshot is taken, so the finally can
            // tell whether this tick did any work.
            Volatile.Write(ref mTickEngineWork, 0);
            long tTickHostWorkBefore = this.HostWorkCount();
            try
            {
                try
                {
                    if (!App.aCirrusConnectorEnabled || !StorageMgr.CheckIfAuthenticated())
                    {
                        // A disabled connector stops with StateDisabled. An enabled connector
                        // whose user is not authenticated stops with StateStopped.
                        this.StopCore(App.aCirrusConnectorEnabled ? StateStopped : StateDisabled);
                    }
                    else
                    {
                        await this.RunTickAsync(tRunGeneration, tCt).ConfigureAwait(false);
                        // Launched only after the tick above has returned.
                        this.StartPachymetryNumbersLane(tRunGeneration, tCt);
                    }
                }
                catch (OperationCanceledException) when (tCt.IsCancellationRequested)
                {
                    // The run was stopped.
                }
                catch (Exception tException)
                {
                    tEngineFailed = true;
                    try
                    {
                        // The failure state is set only while this generation is still active, so
                        // a late failure from a stopped run cannot overwrite the state of a newer
                        // run.
                        if (this.IsRunActive(tRunGeneration))
                        {
                            this.SetFailure(StateTickFailed, "cirrus-tick-failed", "phase=tick-unhandled " + CirrusIoFailure.Describe(tException), "DradeZa hit a problem reading the CIRRUS archive and tries again in a few seconds. Send support log if this stays.");
                        }
                    }
                    catch
                    {
                        // Best effort; a failure here must not affect the run.
                    }
                }
            }
            finally
            {
                // Runs for thrown or cancelled ticks too; the work field always clears.
                App.WorkSection = string.Empty;
                // The tick counts as worked if the engine counter is above zero or the host work
                // count changed since the snapshot.
                bool tWorked = (Volatile.Read(ref mTickEngineWork) > 0) || (this.HostWorkCount() != tTickHostWorkBefore);
                this.ReportHeartbeat(tRunGeneration, tTickWatch.ElapsedMilliseconds, tEngineFailed, tWorked);
                // The flag is cleared last, after the heartbeat, so the next tick cannot start
                // before this report is made.
                Interlocked.Exchange(ref mTickInFlight, 0);
            }
        }

        /// <summary>
        /// Compares the scan time of one archive file (its header, else its write time)
        /// with this PC's clock and adds a warning when they differ by more than a day.
        /// </summary>
        private static async Task ProbeArchiveClockAsync(CirrusFileSystemAdapter pProbeFs, string pBucket, string pName, CirrusProbeResult pResult, long pWriteUtcTicks, List<string> pWarnings)
        {
            DateTime? tHeaderLocal = null;
            try
            {
                // Each step runs under LookupTimeout with no outer cancellation. A null stream
                // skips the header read and falls back to the write time.
                Stream tStream = await CirrusGuard.RunAsync<Stream>((tGuardCt) => pProbeFs.OpenReadAsync(pBucket, pName, tGuardCt), LookupTimeout, "probe open", CancellationToken.None).ConfigureAwait(false);
                if (tStream is not null)
                {
                    using (tStream)
                    {
                        CirrusReadResult tRead = await CirrusGuard.RunAsync<CirrusReadResult>((tGuardCt) => pProbeFs.ReadHeaderAsync(tStream, pName, tGuardCt), LookupTimeout, "probe header read", CancellationToken.None).ConfigureAwait(false);
                        if (tRead is not null && tRead.Object is not null)
                        {
                            tHeaderLocal = CirrusFileFacts.From(tRead.Object).CapturedLocal;
                        }
                    }
                }
            }
            catch (Exception tException)
            {
                // The failure is added to the existing detail instead of ending the probe, and the
                // check goes on with the file's write time.
                pResult.Detail = (pResult.Detail ?? string.Empty) + " clockHeader=failed " + CirrusIoFailure.Describe(tException);
            }
            DateTime tNow = DateTime.Now;
            DateTime tScanTime;
            if (tHeaderLocal.HasValue)
            {
                tScanTime = tHeaderLocal.Value;
                pResult.ClockSource = "header";
            }
            else
            {
                // The write time is read as UTC ticks and converted to local time, so it can be
                // compared with DateTime.Now.
                tScanTime = new DateTime(pWriteUtcTicks, DateTimeKind.Utc).ToLocalTime();
                pResult.ClockSource = "writetime";
            }
            // A negative skew means the scan is older than this PC's clock. For example, a scan
            // two days before now gives -2.0, which adds the warning plus the test-scan hint.
            double tSkewDays = (tScanTime - tNow).TotalDays;
            // The rounded value is only for display. The threshold test uses the unrounded skew,
            // so 1.04 is shown as 1.0 but still warns.
            pResult.ClockSkewDays = Math.Round(tSkewDays, 1);
            if (Math.Abs(tSkewDays) > 1d)
            {
                string tWarning = "The CIRRUS clock looks wrong (scan time " + tScanTime.ToString("g", CultureInfo.CurrentCulture) + ", this PC " + tNow.ToString("g", CultureInfo.CurrentCulture) + "); scans will not come in as new until it is fixed.";
                if (tSkewDays < 0d)
                {
                    tWarning += " If nobody has scanned on the CIRRUS since then, this is fine: take a test scan and press 'Test CIRRUS folder' again.";
                }
                pWarnings.Add(tWarning);
            }
        }

        private static async Task<CirrusProbeResult> ProbeTask()
        {
            Stopwatch tWatch = Stopwatch.StartNew();
            CirrusProbeResult tResult = new CirrusProbeResult();
            try
            {
                // Every early return still passes through the finally, so a missing grant is
                // logged with ok=False.
                if (!ConfigService.HasCirrusArchiveGrant())
                {
                    tResult.Sentence = "Choose the CIRRUS archive folder first: press 'Choose CIRRUS folder' on the CIRRUS tab.";
                    tResult.Detail = "reason=no-grant";
                    return tResult;
                }
                StorageFolder tDataFiles;
                try
                {
                    tDataFiles = await CirrusGuard.RunAsync<StorageFolder>((tGuardCt) => ConfigService.GetCirrusArchiveFolder(), LookupTimeout, "folder grant", CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception tGrantException)
                {
                    // The exception is sorted into a kind that chooses the user sentence, while
                    // the full description goes to Detail for the log.
                    CirrusIoFailureKind tGrantKind = CirrusIoFailure.Classify(tGrantException);
                    tResult.Sentence = CirrusArchiveLayout.SentenceFor(tGrantKind);
                    tResult.Detail = "phase=grant " + CirrusIoFailure.Describe(tGrantException);
                    return tResult;
                }
                CirrusArchiveLayout.Resolution tResolution = await CirrusArchiveLayout.ResolveAsync(tDataFiles, CancellationToken.None).ConfigureAwait(false);
                tResult.Shape = tResolution.Shape;
                tResult.Buckets = tResolution.Buckets;
                tResult.Detail = tResolution.Detail;
                if (!tResolution.Ok)
                {
                    tResult.Sentence = tResolution.ProblemSentence;
                    return tResult;
                }
                // Ok is set before the drive-letter and newest-file checks, so their warnings
                // leave it true. An exception in those checks reaches the catch, which sets it
                // back to false.
                tResult.Ok = true;
                tResult.ArchivePath = tResolution.DataFiles.Path;
                // N0 groups thousands in the current culture, so 1234 buckets show as "1,234" on
                // en-US.
                tResult.Sentence = (tResolution.Buckets == 0) ? "DradeZa can read the CIRRUS archive. It has no scans yet." : string.Format(CultureInfo.CurrentCulture, "DradeZa can read the CIRRUS archive ({0:N0} folders of scans).", tResolution.Buckets);
                List<string> tClockWarnings = new List<string>();
                tResult.IsDriveLetterPath = IsDriveLetterPath(tResult.ArchivePath);
                if (tResult.IsDriveLetterPath)
                {
                    // Substring(0, 2) keeps the drive letter and colon, for example "Z:".
                    tClockWarnings.Add("The archive is reached through drive " + tResult.ArchivePath.Substring(0, 2) + ". A mapped drive can disconnect after a reboot; a \\\\server\\share path with a saved Windows credential is safer (Choose CIRRUS folder, or type the \\\\server\\share path below).");
                }
                // With no buckets there are no scans, so the newest-file probe is skipped.
                if (tResolution.Buckets > 0)
                {
                    await ProbeNewestFileAsync(tResolution.DataFiles, tResult, tClockWarnings).ConfigureAwait(false);
                }
                // Warnings are only set on this path. After an early return they keep whatever
                // value the new result started with, and the log counts a null list as 0.
                tResult.Warnings = tClockWarnings;
            }
            catch (Exception tException)
            {
                tResult.Ok = false;
                tResult.Sentence = "Test CIRRUS folder failed (" + tException.GetType().Name + "). Send support log if it repeats.";
                tResult.Detail = "phase=probe " + CirrusIoFailure.Describe(tException);
            }
            finally
            {
                tResult.ElapsedMs = tWatch.ElapsedMilliseconds;
                // The record task is started and not awaited, so logging never delays or fails the
                // probe. Timestamps and numbers use the invariant culture, and the path and detail
                // go through SafeText with a limit of 300.
                _ = RecordStageAsync("cirrus-probe", "ok=" + tResult.Ok + " shape=" + (tResult.Shape ?? "") + " buckets=" + tResult.Buckets.ToString(CultureInfo.InvariantCulture) + " ms=" + tResult.ElapsedMs.ToString(CultureInfo.InvariantCulture) + " bucketsListed=" + tResult.BucketsListed.ToString(CultureInfo.InvariantCulture) + " filesListed=" + tResult.FilesListed.ToString(CultureInfo.InvariantCulture) + " listMs=" + tResult.ListingMs.ToString(CultureInfo.InvariantCulture) + " newestUtc=" + ((tResult.NewestFileUtc is null) ? "(none)" : tResult.NewestFileUtc.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)) + " driveLetter=" + tResult.IsDriveLetterPath + " clockSkewDays=" + ((tResult.ClockSkewDays is null) ? "(unknown)" : tResult.ClockSkewDays.Value.ToString("0.0", CultureInfo.InvariantCulture)) + " clockSource=" + (tResult.ClockSource ?? "(none)") + " warnings=" + ((tResult.Warnings is null) ? 0 : tResult.Warnings.Count).ToString(CultureInfo.InvariantCulture) + " path=" + SafeText(tResult.ArchivePath, 300) + " detail=" + SafeText(tResult.Detail, 300));
            }
            // The value is returned after the finally has run, so ElapsedMs is always filled in.
            return tResult;
        }
    }
}
