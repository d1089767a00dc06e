/*
 * Lists HEYEX 2 ImagePool folders and moves folders that are changing or recently stamped to the
 * front of the listing work. Direct listing passes through several gates in a fixed order: route
 * availability, a rest deadline, attach and product checks, and whether a sweep is in flight.
 * Adopted stamps are merged into the shared folder queues under mStateLock. Changes reported by a
 * watcher agent's status file are read by TakePoolWatchChanges and then applied through
 * ApplyPoolWatchChangesLocked, which promotes folders to the live queue. Telemetry for the direct
 * listing and for the watcher is sent only when the reported state changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Imports Heidelberg/Heyex OCT from HEYEX 2's ImagePool
    /// (<c>ImagePool\&lt;pool&gt;\&lt;patient&gt;\&lt;study&gt;\</c>) and polls it so
    /// new scans appear as they are acquired.
    /// </summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// HEYEX 2's own trailing <c>_&lt;id&gt;</c> on a patient/study folder name, or
        /// -1 when it has none.
        /// </summary>
        static long TrailingId(string relativeFolder)
        {
            // Only the last path segment is parsed: for "a\\b" that is "b", and with no backslash
            // it is the whole string.
            int cut = relativeFolder.LastIndexOf('\\');
            int id;
            // The parsed int widens to long, and a failed parse gives -1.
            return HeyexImagePoolLayout.TryParseId(cut >= 0 ? relativeFolder.Substring(cut + 1) : relativeFolder, out id) ? id : -1;
        }

        /// <summary>
        /// Records one failed head read and returns true when this was the fourth
        /// attempt, after which the reference is dropped for good.
        /// </summary>
        bool NoteHeadAttemptLocked(PoolImageRef r)
        {
            // Monitor locks are re-entrant, so a caller on the same thread that already holds
            // mStateLock does not deadlock here.
            lock (mStateLock)
            {
                int n;
                // TryGetValue leaves n at 0 for an unseen image, so the first failure stores 1.
                mPoolHeadAttempts.TryGetValue(r.Image, out n);
                n++;
                mPoolHeadAttempts[r.Image] = n;
                // The fourth failure removes the reference from the queue and from the queued set
                // and clears its counter, so the attempt map does not keep given-up images.
                if (n >= 4)
                {
                    mPoolHeadQueue.Remove(r);
                    mPoolHeadQueued.Remove(r.Image);
                    mPoolHeadAttempts.Remove(r.Image);
                    mPoolHeadsGivenUp.Add(r.Image);
                    return true;
                }
                return false;
            }
        }

        /// <param name="relativeFolder">
        /// Null is the pool root.
        /// </param>
        async Task<List<PoolChild>> TryListPoolChildrenDirectAsync(HeyexRootLayout layout, string relativeFolder, CancellationToken ct, PoolListTiming timing, Stopwatch lap)
        {
            // A null folder means the pool root. Only subfolders are noted as confirmed, and
            // timing records how many are confirmed so far.
            if (relativeFolder != null)
            {
                HeyexPoolConfirmedList.Note(mPoolDirectListConfirmed, relativeFolder);
                if (timing != null) timing.ConfirmedRestingCount = mPoolDirectListConfirmed.Count;
            }
            // Each early exit records its reason in timing and returns null without listing
            // anything.
            if (!DirectRouteOn(DateTimeOffset.UtcNow.UtcDateTime.Ticks, layout))
            {
                if (timing != null) { timing.DirectListStopped = "gated"; timing.StopMs = lap.ElapsedMilliseconds; }
                return null;
            }
            if (DateTimeOffset.UtcNow.UtcDateTime.Ticks < mPoolDirectListRetryUtcTicks)
            {
                if (timing != null) { timing.DirectListStopped = "resting"; timing.StopMs = lap.ElapsedMilliseconds; }
                return null;
            }
            // A local layout, where RemoteMachine is null, also needs the Attached state; a remote
            // one skips that check. The product claim is required in both cases.
            if ((layout.RemoteMachine == null && Currently.State != Currently.Attached) || !HeyexProductClaim.Holds(Settings.HeyexProductClaim))
            {
                if (timing != null) { timing.DirectListEligible = "gated"; timing.StopMs = lap.ElapsedMilliseconds; }
                return null;
            }
            if (timing != null) timing.DirectListEligible = "1";
            // A sweep in flight owns the direct route; try again shortly.
            if (mPoolDirectSweepInFlight != null)
            {
                // A 5-second rest is set so that calls in the next 5 seconds stop at the cheaper
                // resting check above, not here.
                mPoolDirectListRetryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + TimeSpan.FromSeconds(5).Ticks;
                if (timing != null) { timing.DirectListStopped = "busy"; timing.StopMs = lap.ElapsedMilliseconds; }
                return null;
            }
            DirectFolderStamp.StampResult r;
            try
            {
                // The listing runs on the thread pool. The cancellation token is not passed to it.
                r = await Task.Run(() => DirectFolderStamp.ListLive(layout.Granted.Path, relativeFolder, Settings.HeyexListTotalBudget));
            }
            catch
            {
                // A thrown listing is handled as an answer with no stamps and goes through the
                // same reporting below.
                r = default(DirectFolderStamp.StampResult);
            }
            if (timing != null)
            {
                timing.DirectListMs = lap.ElapsedMilliseconds;
                timing.DirectListWin32 = r.Error;
                // A count of -1 separates a missing stamp list from an empty one.
                timing.DirectListCount = r.Stamps == null ? -1 : r.Stamps.Count;
            }
            // Elapsed time is only measured when timing is supplied; otherwise 0 is reported.
            NoteDirectListOutcome(r.Error, "list", timing != null ? lap.ElapsedMilliseconds : 0L, r.Stamps == null ? -1 : r.Stamps.Count);
            // This route's own refusal also drops the sweep, so the next sweep starts fresh.
            if (HeyexPoolDirectListPolicy.IsOwnRefusal(r.Error, "list"))
            {
                DropPoolDirectSweep();
            }
            // A missing list returns without a rest here; NoteDirectListOutcome has already set
            // one for a real error. An empty root listing also sets no rest.
            if (r.Stamps == null || r.Stamps.Count == 0)
            {
                // An empty answer is not a refusal: retry after a while without
                // recording an error.
                if (r.Stamps != null)
                {
                    if (relativeFolder != null)
                    {
                        mPoolDirectListRetryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + TimeSpan.FromMinutes(5).Ticks;
                        if (timing != null) { timing.DirectListStopped = "answeredEmpty"; timing.StopMs = lap.ElapsedMilliseconds; }
                    }
                }
                return null;
            }
            List<DirectFolderStamp.Stamp> stamps = r.Stamps;
            // Merge receives the current time in Unix seconds.
            int serviceNow = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (mStateLock)
            {
                // While a sweep runs, only folders in buckets it has already passed
                // are adopted here.
                if (mPoolDirectSweepRunning != null)
                {
                    // Example: with passed buckets {3, 7}, stamps whose names parse to 3, 5 and 7
                    // keep only 3 and 7. A name that does not parse is dropped.
                    HashSet<int> passed = mPoolDirectSweepRunning.PassedBuckets;
                    if (passed.Count == 0)
                    {
                        if (timing != null) { timing.DirectListStopped = "sweepRunning"; timing.StopMs = lap.ElapsedMilliseconds; }
                        return null;
                    }
                    List<DirectFolderStamp.Stamp> kept = new List<DirectFolderStamp.Stamp>(stamps.Count);
                    foreach (DirectFolderStamp.Stamp s in stamps)
                    {
                        int id;
                        if (HeyexImagePoolLayout.TryParseId(s.Name, out id) && passed.Contains(id)) kept.Add(s);
                    }
                    if (kept.Count == 0)
                    {
                        if (timing != null) { timing.DirectListStopped = "sweepRunning"; timing.StopMs = lap.ElapsedMilliseconds; }
                        return null;
                    }
                    stamps = kept;
                }
                // Anything already queued gets re-checked first.
                foreach (string f in mPoolQueuedFolders) mPoolLiveFirst.Add(f);
                int added = HeyexPoolDirectListPolicy.Merge(mPoolFolderStamps, mPoolRecentStudies, mPoolListQueueLive, mPoolListQueueHistory, mPoolQueuedFolders, stamps, relativeFolder, serviceNow, mPoolLiveFirst);
            }
            if (timing != null) { timing.Children = stamps.Count; timing.DirectListStopped = "adopted"; timing.StopMs = lap.ElapsedMilliseconds; }
            // Telemetry failures are swallowed so that the adopted stamps are still returned.
            try
            {
                long listMs = timing != null ? timing.DirectListMs : 0L;
                var sweepProperties = new Dictionary<string, string>();
                sweepProperties.Add("win32", "0");
                sweepProperties.Add("at", relativeFolder != null ? relativeFolder : "pool-root");
                sweepProperties.Add("viaStamp", "list");
                // For a subfolder, the scope depends on whether the stamp route cuts scans
                // branches.
                sweepProperties.Add("scope", relativeFolder == null ? "pool-root" : (DirectFolderStamp.CutsScansBranches ? "scans-branch" : "whole"));
                var sweepMetrics = new Dictionary<string, double>();
                sweepMetrics.Add("children", stamps.Count);
                sweepMetrics.Add("listMs", listMs);
                sweepMetrics.Add("uptimeMin", Math.Round(sPoolServiceClock.Elapsed.TotalMinutes, 1));
                App.LogTelemetry("HeyexPoolDirectSweepFinished", null, sweepProperties, sweepMetrics);
            }
            catch { }
            // Ranks the stamps that were adopted, which may be fewer than were listed if a sweep
            // was running.
            return RankDirectChildren(stamps);
        }

        /// <summary>
        /// Records the direct listing's outcome, sets the rest period after an error,
        /// and reports the state when it changes.
        /// </summary>
        void NoteDirectListOutcome(int error, string where, long elapsedMs, int children)
        {
            // Gone and own-refusal errors leave both the rest deadline and the reported state
            // untouched.
            if (HeyexPoolDirectListPolicy.IsGone(error) || HeyexPoolDirectListPolicy.IsOwnRefusal(error, where)) return;
            // Success is stored as 1 so that one int can hold either success or an error code.
            int state = error == 0 ? 1 : error;
            if (error != 0)
            {
                // The rest is renewed on every error, even when the state has not changed and
                // nothing is reported.
                mPoolDirectListRetryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + HeyexPoolDirectListPolicy.RestAfter(error).Ticks;
            }
            // Example: three calls in a row with error 5 send one "refused" event but restart the
            // rest period three times.
            if (state == mPoolDirectListState)
            {
                return;
            }
            mPoolDirectListState = state;
            try
            {
                string w = "HeyexPoolDirectList";
                Exception ex = null;
                Dictionary<string, string> props = new Dictionary<string, string>();
                // Maps -1, -5 and 5 to labels. Any other non-zero code is reported as "failing".
                props.Add("state", error == 0 ? "working" : error == -1 ? "missing" : error == -5 ? "no-answer" : error == 5 ? "refused" : "failing");
                props.Add("win32", error.ToString(CultureInfo.InvariantCulture));
                props.Add("at", where ?? string.Empty);
                Dictionary<string, double> meas = new Dictionary<string, double>();
                meas.Add("listMs", elapsedMs);
                meas.Add("children", children);
                meas.Add("restMin", Math.Round(HeyexPoolDirectListPolicy.RestAfter(error).TotalMinutes, 1));
                meas.Add("uptimeMin", Math.Round(sPoolServiceClock.Elapsed.TotalMinutes, 1));
                App.LogTelemetry(w, ex, props, meas);
            }
            catch { }
        }

        /// <summary>
        /// Whether the direct folder stamp route may be used: the route exists, the
        /// layout is an ImagePool with a granted path, and no refusal is still resting.
        /// </summary>
        bool DirectRouteOn(long nowUtcTicks, HeyexRootLayout layout)
        {
            // The check has a side effect: once a refusal's rest deadline has passed, the refused
            // flag is cleared, so later calls pass without the time check.
            if (DirectFolderStamp.RouteMissing) return false;
            if (layout == null || layout.Kind != HeyexStoreKind.ImagePool || layout.Granted == null || string.IsNullOrEmpty(layout.Granted.Path)) return false;
            if (mPoolDirectRefused)
            {
                // This deadline is separate from mPoolDirectListRetryUtcTicks, which the listing
                // path checks afterwards.
                if (nowUtcTicks < mPoolDirectRetryUtcTicks) return false;
                mPoolDirectRefused = false;
            }
            return true;
        }

        /// <summary>
        /// Drops the sweep's task, result and stop, cancelling the sweep, so the next
        /// call starts a fresh one. A fault of the dropped task is observed.
        /// </summary>
        void DropPoolDirectSweep()
        {
            // The fields are copied and cleared before cancelling, so the caller sees no sweep
            // even if Cancel or Dispose throws.
            Task<PoolDirectSweep> inFlight = mPoolDirectSweepInFlight;
            mPoolDirectSweepInFlight = null;
            mPoolDirectSweepRunning = null;
            CancellationTokenSource stop = mPoolDirectSweepStop;
            mPoolDirectSweepStop = null;
            if (stop != null)
            {
                try { stop.Cancel(); } catch { }
                try { stop.Dispose(); } catch { }
            }
            // Reading Exception marks a faulted dropped task as observed, so its fault is not
            // raised as an unobserved task exception.
            if (inFlight != null) inFlight.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Returns the sweep's result only if it ran to completion. A faulted task has its
        /// exception observed, and a cancelled or still-running task gives null.
        /// </summary>
        static PoolDirectSweep TakeSweepResult(Task<PoolDirectSweep> sweep)
        {
            try
            {
                if (sweep.Status == TaskStatus.RanToCompletion) return sweep.Result;
                if (sweep.IsFaulted)
                {
                    var ignored = sweep.Exception;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Moves a folder to the live listing queue (queuing it if needed), and for a
        /// patient folder also its recently stamped studies; marks the matching queued
        /// heads live. Returns whether anything changed.
        /// </summary>
        bool PromoteToLiveLocked(string folder, long nowUtcTicks, bool first)
        {
            // A folder already in the live list counts as no change. A history entry moves to
            // live, and an unqueued folder is enqueued.
            bool changed = false;
            if (mPoolQueuedFolders.Contains(folder))
            {
                if (mPoolListQueueHistory.Remove(folder))
                {
                    mPoolListQueueLive.Add(folder);
                    changed = true;
                }
            }
            else
            {
                EnqueueListingLocked(folder, true);
                changed = true;
            }
            if (first) mPoolLiveFirst.Add(folder);
            // Segments are read as pool, patient and optionally study. A single-segment folder
            // gets only the queue step.
            string[] parts = folder.Split('\\');
            if (parts.Length < 2) return changed;
            int patient;
            int study = -1;
            // If a patient or study segment does not parse, the promotion stops after the queue
            // step, and heads are not marked live.
            if (!HeyexImagePoolLayout.TryParseId(parts[1], out patient)) return changed;
            if (parts.Length >= 3 && !HeyexImagePoolLayout.TryParseId(parts[2], out study)) return changed;
            if (parts.Length == 2)
            {
                string prefix = folder + "\\";
                // The loop runs backwards so that RemoveAt does not skip entries.
                for (int i = mPoolListQueueHistory.Count - 1; i >= 0; i--)
                {
                    string queued = mPoolListQueueHistory[i];
                    long stamp;
                    // The trailing backslash in the prefix keeps "P\\12" from matching
                    // "P\\120\\5". Only depth-3 study folders with a recent stamp are moved.
                    if (queued.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && HeyexPoolWalkState.DepthOf(queued) == 3 && mPoolFolderStamps.TryGetValue(queued, out stamp) && HeyexPoolDirectStatPolicy.IsRecent(stamp, nowUtcTicks, PoolLiveWindow))
                    {
                        mPoolListQueueHistory.RemoveAt(i);
                        mPoolListQueueLive.Add(queued);
                        if (first) mPoolLiveFirst.Add(queued);
                        changed = true;
                    }
                }
            }
            // Heads that are already live, or that belong to another patient or pool, are skipped.
            foreach (PoolImageRef r in mPoolHeadQueue)
            {
                if (r.Live || r.Patient != patient || !string.Equals(r.Pool, parts[0], StringComparison.OrdinalIgnoreCase)) continue;
                bool match;
                if (parts.Length >= 3)
                {
                    match = r.Study == study;
                }
                else
                {
                    long stamp;
                    // For a patient folder, a head matches when its own study folder has a recent
                    // stamp.
                    match = mPoolFolderStamps.TryGetValue(HeyexImagePoolLayout.StudyFolderName(r.Pool, r.Patient, r.Study), out stamp) && HeyexPoolDirectStatPolicy.IsRecent(stamp, nowUtcTicks, PoolLiveWindow);
                }
                if (match)
                {
                    r.Live = true;
                    changed = true;
                }
            }
            return changed;
        }

        static Task<StorageFolder> TryGetImagePoolFolderAsync(HeyexRootLayout layout, HeyexSeriesIndexEntry entry, CancellationToken ct)
        {
            // A missing entry, an entry without a folder name, or a non-ImagePool layout gives a
            // completed null task instead of a lookup.
            if (entry == null || string.IsNullOrEmpty(entry.FolderName) || layout == null || layout.Kind != HeyexStoreKind.ImagePool)
            {
                return Task.FromResult<StorageFolder>(null);
            }
            return ResolvePoolFolderAsync(layout, entry.FolderName, ct);
        }

        public static string BuildImagePoolProbeSentence(HeyexProbeResult probe)
        {
            if (probe == null) throw new ArgumentNullException(nameof(probe));
            // Numbers use the current culture. For example, 1234 patients show as "1,234" under
            // en-US, and "pool" becomes "pools" for any count other than 1.
            CultureInfo culture = CultureInfo.CurrentCulture;
            string newest = probe.NewestExamUtc.HasValue
                ? "newest " + probe.NewestExamUtc.Value.ToLocalTime().ToString("g", culture)
                : "nothing read yet";
            string history = probe.HistoryListed
                ? "whole history listed"
                : "still listing older history (" + probe.FoldersQueued.ToString("N0", culture) + " folders to go; newest scans are here already)";
            return "Found " + probe.Patients.ToString("N0", culture) + " patients and " + probe.Series.ToString("N0", culture)
                + " objects (" + probe.OctSeries.ToString("N0", culture) + " OCT cubes, " + probe.Reports.ToString("N0", culture)
                + " reports) in HEYEX 2's ImagePool (" + probe.Pools.ToString(culture) + (probe.Pools == 1 ? " pool); " : " pools); ")
                + newest + "; " + history + ".";
        }

        static string PoolWatchAgentFolder(string name)
        {
            // Resolves a named folder under the app's local data root, where the watcher agent
            // writes its status.
            return Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, name);
        }

        /// <summary>
        /// Reads the watcher agent's status file and returns the changes it reported
        /// for this layout's root since the last call.
        /// </summary>
        List<HeyexPoolWatchChange> TakePoolWatchChanges(HeyexRootLayout layout, DateTimeOffset nowUtc)
        {
            // The root is null when either the layout or its granted location is missing.
            string root = layout != null ? layout.Granted?.Path : null;
            HeyexPoolWatchStatus status = null;
            try
            {
                string statusPath = Path.Combine(PoolWatchAgentFolder("agent-status"), "heyex-pool-watch.json");
                if (File.Exists(statusPath))
                {
                    status = HeyexPoolWatchChannel.TryParseStatus(File.ReadAllText(statusPath));
                }
            }
            catch
            {
                // A read or parse failure returns no changes and skips state reporting. A missing
                // file leaves status null, which is reported as "no-status".
                return new List<HeyexPoolWatchChange>();
            }
            bool live = HeyexPoolWatchChannel.IsLiveWatchOf(status, root, nowUtc);
            ReportPoolWatchState(live, status, root, nowUtc);
            // The watcher state is reported even without a root, but changes are only taken for a
            // known root.
            if (string.IsNullOrEmpty(root))
            {
                return new List<HeyexPoolWatchChange>();
            }
            // The cursor keeps its position between calls, which is what limits the result to
            // changes since the last call.
            return mPoolWatchCursor.Take(status, root, nowUtc);
        }

        void ReportPoolWatchState(bool live, HeyexPoolWatchStatus status, string root, DateTimeOffset nowUtc)
        {
            // Reasons are chosen in precedence order: no status, another root, a stale status, and
            // otherwise the agent's own state.
            string why = status == null ? "no-status"
                : !HeyexPoolWatchPath.SameRoot(status.Root, root) ? "other-root"
                : nowUtc - status.WrittenAtUtc > HeyexPoolWatchChannel.StatusFreshFor ? "stale"
                : status.State;
            string signature = (live ? "live" : "off") + "|" + why;
            // A null mPoolWatchLive makes the first call always report. After that, an event is
            // sent only when the pair changes, for example from "off|stale" to "live|running".
            if (mPoolWatchLive.HasValue && string.Equals(signature, mPoolWatchStateSignature, StringComparison.Ordinal))
            {
                return;
            }
            mPoolWatchLive = live;
            mPoolWatchStateSignature = signature;
            try
            {
                Dictionary<string, string> props = new Dictionary<string, string>();
                props.Add("live", live ? "true" : "false");
                props.Add("why", why ?? string.Empty);
                props.Add("agentState", status?.State ?? string.Empty);
                props.Add("agentDetail", SafeDiagnosticText(status?.Detail ?? string.Empty, 160));
                props.Add("agentVersion", status?.AgentVersion ?? string.Empty);
                props.Add("agentRoot", SafeDiagnosticText(status?.Root ?? string.Empty, 160));
                props.Add("root", SafeDiagnosticText(root ?? string.Empty, 160));
                props.Add("overflows", (status?.Overflows ?? 0L).ToString(CultureInfo.InvariantCulture));
                props.Add("statusAgeSeconds", status == null ? string.Empty : ((long)(nowUtc - status.WrittenAtUtc).TotalSeconds).ToString(CultureInfo.InvariantCulture));
                App.LogTelemetry("HeyexPoolWatchState", null, props, null);
            }
            catch { }
        }

        /// <summary>
        /// Promotes each listable changed folder (and a study's patient folder) to the
        /// live queue; returns how many changes were applied.
        /// </summary>
        int ApplyPoolWatchChangesLocked(List<HeyexPoolWatchChange> changes, long nowUtcTicks)
        {
            int applied = 0;
            foreach (HeyexPoolWatchChange change in changes)
            {
                string folder = change.Folder;
                // Changes that are not listable are skipped and do not count toward the returned
                // number.
                if (!HeyexPoolWatchPath.IsListableFolder(folder)) continue;
                string[] parts = folder.Split('\\');
                // A three-segment change is a study. Its patient folder is promoted first, and the
                // study is stamped as recent with the current ticks before the study itself is
                // promoted.
                if (parts.Length == 3)
                {
                    string patientFolder = parts[0] + "\\" + parts[1];
                    PromoteToLiveLocked(patientFolder, nowUtcTicks, true);
                    mPoolRecentStudies[folder] = nowUtcTicks;
                }
                PromoteToLiveLocked(folder, nowUtcTicks, true);
                // Each listable change is counted, even when the promotion itself reports nothing
                // changed.
                applied++;
            }
            return applied;
        }

        void ReportPoolWatchFound(List<HeyexPoolWatchChange> changes, int queued, DateTimeOffset nowUtc)
        {
            try
            {
                double oldestMs = 0d;
                double newestMs = double.MaxValue;
                List<string> folders = new List<string>();
                foreach (HeyexPoolWatchChange change in changes)
                {
                    // An age is clamped to 0 when a change's timestamp is later than now.
                    double ageMs = Math.Max(0d, (nowUtc - change.AtUtc).TotalMilliseconds);
                    if (ageMs > oldestMs) oldestMs = ageMs;
                    if (ageMs < newestMs) newestMs = ageMs;
                    // At most the first six folder names are sent.
                    if (folders.Count < 6) folders.Add(change.Folder);
                }
                Dictionary<string, string> props = new Dictionary<string, string>();
                props.Add("folders", string.Join(",", folders));
                props.Add("count", changes.Count.ToString(CultureInfo.InvariantCulture));
                props.Add("queued", queued.ToString(CultureInfo.InvariantCulture));
                props.Add("agentInstance", mPoolWatchCursor.Instance ?? string.Empty);
                props.Add("lastSeq", mPoolWatchCursor.LastSeq.ToString(CultureInfo.InvariantCulture));
                Dictionary<string, double> meas = new Dictionary<string, double>();
                meas.Add("oldestAgeMs", oldestMs);
                // With no changes, newest stays at MaxValue and is reported as 0; oldest stays 0.
                meas.Add("newestAgeMs", newestMs == double.MaxValue ? 0d : newestMs);
                App.LogTelemetry("HeyexPoolWatchFound", null, props, meas);
            }
            catch { }
        }
    }
}
