using System;
using System.Collections.Generic;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Reads each historical source's own store into a per-source status for the
    /// Status drawer and the support handoff, so the office sees its backlog as a
    /// handful of sources with real numbers instead of three unexplained file
    /// counts or a string of bare 0s. Only when the source is on. Settings and
    /// store reads stay here, never in the core, so the Core reference audit's
    /// host-reference and offline-constructor rules are never crossed.
    ///
    /// Before this, a just-enabled source that had not taken its first pass yet
    /// either vanished from the note or read as all zero, so a slow walk looked
    /// the same as a working connector. A new source now says what it is doing
    /// before its first store read, and while the store is still empty.
    /// </summary>
    static class HistorySourceReader
    {
        // A window change reads to nobody's watch as an instant rescope. It
        // rebuilds from zero, so the numbers reported to the office fell
        // straight toward nothing. Holding the per-lane sentence through the
        // window it naturally takes lets a selected set of files keep rising.
        static readonly TimeSpan WindowSettle = TimeSpan.FromMinutes(2);

        // How long the CIRRUS catalog state must sit still before the count
        // is shown as settled.
        static readonly TimeSpan CirrusCountSettle = TimeSpan.FromSeconds(45);

        static readonly Dictionary<string, KeyValuePair<string, long>> sSeen =
            new Dictionary<string, KeyValuePair<string, long>>();

        // Keeps a lane that has not finished its first pass reading
        // "getting ready" instead of snapping to a window sentence.
        static readonly NotStartedClock sNotStarted =
            new NotStartedClock(TimeSpan.FromSeconds(30));

        public static IReadOnlyList<HistorySourceStatus> Read()
        {
            List<HistorySourceStatus> sources = new List<HistorySourceStatus>();
            bool paused = CaptureMgr.HistoryLanesPaused;
            long now = DateTime.UtcNow.Ticks;
            sNotStarted.BeginRead(MonotonicClock.NowTicks);

            if (App.aHeyexConnectorEnabled)
            {
                sources.Add(Read("HEYEX", "scans", App.aHeyexBackfillMode, now, () => Heyex(paused)));
            }

            if (App.aOptosLocalConnectorEnabled)
            {
                sources.Add(Read("Optos", "photos", App.aOptosLocalBackfillWindow, now, () => OptosLocal(paused)));
            }

            if (App.aOptosAdvanceConnectorEnabled)
            {
                sources.Add(Read("Optos Advance", "photos", App.aOptosAdvanceBackfillWindow, now, () => OptosAdvance(paused)));
            }

            if (App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled)
            {
                sources.Add(Read("IMAGEnet", "images", App.aImageNet5BackfillWindow, now, () => ImageNet(paused)));
            }

            if (App.aCirrusConnectorEnabled)
            {
                sources.Add(Read("CIRRUS", "scans", App.aCirrusBackfillWindow, now, () => Cirrus(paused, now)));
            }

            if (EyeSuiteConnectorService.IsWanted)
            {
                sources.Add(Read("EyeSuite", "printouts", App.aEyeSuiteBackfillWindow, now, () => EyeSuite(paused)));
            }

            if (App.aCellChekConnectorEnabled)
            {
                sources.Add(Read("CellChek", "pictures", App.aCellChekBackfillWindow, now, () => CellChek(paused)));
            }

            if (App.aKeratographConnectorEnabled)
            {
                sources.Add(Read("Keratograph", "exams", App.aKeratographBackfillWindow, now, () => Keratograph(paused)));
            }

            if (paused)
            {
                string note = null;
                try
                {
                    note = DiskSpaceGuard.HistoryPauseNote;
                }
                catch
                {
                    // A miss is a tidy line, never a crash warning.
                }

                for (int i = 0; i < sources.Count; i++)
                    sources[i] = HistorySourceRules.WithPauseNote(sources[i], note);
            }

            sNotStarted.EndRead();
            return sources;
        }

        static HistorySourceStatus NotStarted(string name, string unit)
        {
            return HistorySourceRules.NotStarted(name, unit, sNotStarted.NotStartedFor(name));
        }

        /// <summary>
        /// One source's reading, but inside a changed catch-up window it
        /// says so instead of the numbers, and it skips the store read as
        /// well, since that read is what turned "[last 7 days]" on a watch
        /// into "Preparing your last 7 days...", a second message the
        /// office had never agreed to see.
        /// </summary>
        static HistorySourceStatus Read(
            string name,
            string unit,
            string window,
            long now,
            Func<HistorySourceStatus> read)
        {
            try
            {
                if (ChangedLately(name + ".window", (window ?? string.Empty).Trim().ToLowerInvariant(), now, WindowSettle))
                {
                    sNotStarted.Keep(name);
                    return HistorySourceRules.WindowJustChanged(name, unit);
                }

                return read() ?? HistorySourceRules.NotWatching(name, unit);
            }
            catch
            {
                return HistorySourceRules.NotWatching(name, unit);
            }
        }

        static bool ChangedLately(string key, string value, long now, TimeSpan settle)
        {
            KeyValuePair<string, long> seen;
            if (!sSeen.TryGetValue(key, out seen))
            {
                sSeen[key] = new KeyValuePair<string, long>(value, 0);
                return false;
            }

            if (!string.Equals(seen.Key, value, StringComparison.Ordinal))
            {
                sSeen[key] = new KeyValuePair<string, long>(value, now);
                return true;
            }

            return seen.Value > 0 && now - seen.Value < settle.Ticks;
        }

        static bool WindowOff(string window)
        {
            return string.Equals((window ?? string.Empty).Trim(), "off", StringComparison.OrdinalIgnoreCase);
        }

        static bool Watching(string healthState)
        {
            return string.Equals(healthState, "watching", StringComparison.Ordinal);
        }

        static bool Starting(string healthState)
        {
            return string.Equals(healthState, "starting", StringComparison.Ordinal);
        }

        static HistorySourceStatus Heyex(bool paused)
        {
            HeyexConnectorService service = HeyexConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.CurrentHealthState;

            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("HEYEX", "scans");

            HeyexCardCounts counts = service.LastCardCounts;
            HeyexWalkProgress progress = counts == null ? null : counts.Walk;
            bool indexed = progress != null && counts.IndexedSeries > 0;
            if (Starting(health))
                return HistorySourceRules.Starting("HEYEX", "scans");

            return HistorySourceRules.Heyex(
                Watching(health) || string.Equals(health, "decode failed", StringComparison.Ordinal),
                indexed,
                counts != null && counts.HistoryListed,
                progress == null ? 0 : progress.LiveLeft,
                progress == null ? 0 : progress.HistoryLeft,
                progress == null ? 0 : progress.IrPhotosLeft,
                progress == null ? 0 : progress.IrPhotosHistoryLeft,
                progress == null ? 0 : progress.Owed,
                progress == null ? 0 : progress.OwedHistory,
                HeyexConnectorService.ParseBackfillMode(App.aHeyexBackfillMode) == HeyexBackfillMode.All,
                paused);
        }

        static HistorySourceStatus OptosLocal(bool paused)
        {
            OptosLocalConnectorService service = OptosLocalConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.CurrentHealthState;

            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("Optos", "photos");

            if (Starting(health))
                return HistorySourceRules.Starting("Optos", "photos");

            OptosLocalReconcileStatus status = service.CurrentBackfillStatus;
            return HistorySourceRules.OptosLocal(
                WindowOff(App.aOptosLocalBackfillWindow),
                Watching(health),
                service.HasDatabase,
                status != null,
                status == null ? 0 : status.PendingCount,
                status == null ? 0 : status.NotOnDisk,
                status == null ? 0 : status.SkippedUnresolvable,
                service.RetryWaitingCount,
                paused);
        }

        static HistorySourceStatus OptosAdvance(bool paused)
        {
            OptosAdvanceConnectorService service = OptosAdvanceConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.CurrentHealthState;

            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("Optos Advance", "photos");

            if (Starting(health))
                return HistorySourceRules.Starting("Optos Advance", "photos");

            OptosAdvanceCatchUpProgress progress = service.CurrentCatchUpProgress;

            // An old catch-up's progress is not this window's: a mismatch is
            // nothing finished yet, however "done" it sounds.
            string wanted = (App.aOptosAdvanceBackfillWindow ?? "today").Trim().ToLowerInvariant();
            if (progress != null && !string.Equals(progress.WindowKey, wanted, StringComparison.Ordinal))
                return HistorySourceRules.WindowJustChanged("Optos Advance", "photos");

            MonacoScanResult scan = progress == null ? service.CurrentCatchUpStatus : null;
            return HistorySourceRules.OptosAdvance(
                WindowOff(App.aOptosAdvanceBackfillWindow),
                Watching(health),
                progress != null,
                progress != null && progress.Done,
                progress == null ? 0 : progress.Total,
                progress == null ? 0 : progress.Checked,
                scan == null ? -1 : scan.PendingCount,
                service.OwedCount,
                progress == null ? 0 : progress.NotOnThisPc,
                paused);
        }

        // IMAGEnet is two lanes. The photo lane follows this connector; the
        // optional macula OCT lane follows its enrolment toggle.
        static HistorySourceStatus ImageNet(bool paused)
        {
            ImageNet5ConnectorService service = ImageNet5ConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.CurrentHealthState;

            HistoryWalkPlace photoWalk;
            HistoryWalkPlace octWalk;
            if (HistorySourceRules.NotStartedYet(armed, health))
            {
                HistorySourceStatus early = NotStarted("IMAGEnet", "images");
                if (early.State == HistorySourceState.Unknown)
                    return early;
            }

            photoWalk = service.PhotoWalkPlace;
            octWalk = service.OctWalkPlace;
            if (HistorySourceRules.ImageNetBeforeFirstPass(health, armed))
            {
                return HistorySourceRules.ImageNetStarting(
                    WindowOff(App.aImageNet5BackfillWindow),
                    App.aImageNet5ConnectorEnabled,
                    photoWalk,
                    App.aImageNet5OctEnabled,
                    octWalk,
                    paused);
            }

            return HistorySourceRules.ImageNet(
                WindowOff(App.aImageNet5BackfillWindow),
                Watching(health),
                App.aImageNet5ConnectorEnabled,
                service.PhotoHistoryDone,
                photoWalk.Total,
                photoWalk.Checked,
                App.aImageNet5OctEnabled,
                service.OctHistoryDone,
                octWalk.Total,
                octWalk.Checked,
                service.OwedPhotoCount,
                // Study folders with no OCT yet count as owed, not as a reason
                // to call the catch-up finished.
                service.OwedOctCount + octWalk.NeedsArchiveFolder,
                service.HistoryHeldForUploadsState,
                paused);
        }

        // CIRRUS reads from the connector's own status snapshot: its health,
        // whether it is running, and how far the catalog walk has read. The
        // sentence refuses "complete" until the catalog has really finished,
        // and the count is only called settled once the catalog state has
        // held still for CirrusCountSettle.
        static HistorySourceStatus Cirrus(bool paused, long now)
        {
            if (CirrusConnectorService.LastWanted == false)
                return HistorySourceRules.NotWatching("CIRRUS", "scans");

            // Never build the connector just to ask whether it is wanted.
            if (!CirrusConnectorService.IsCreated)
                return NotStarted("CIRRUS", "scans");

            CirrusConnectorService service = CirrusConnectorService.Instance;
            bool armed = service.IsArmed;
            CirrusConnectorStatus status = service.Status;
            string health = status.HealthState;
            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("CIRRUS", "scans");

            if (string.Equals(health, "starting", StringComparison.Ordinal))
                return HistorySourceRules.Starting("CIRRUS", "scans");

            bool read = !HistorySourceRules.CirrusCannotRead(health, status.IsFailure);
            CirrusProgress progress = status.Progress;
            if (!status.Running)
                return HistorySourceRules.NotWatching("CIRRUS", "scans");

            if (progress == null)
                return HistorySourceRules.Cirrus(read, true, false, 0, 0, false, 0, 0, 0, 0, paused);

            // A catch-up that has not taken its first pass reads WaitingForFirstPass
            // with zero frames and zero headers: say so, don't let the sentence drop
            // to empty.
            if (progress.State == CirrusHealthState.Starting)
                return HistorySourceRules.Starting("CIRRUS", "scans");

            bool trusted = read && progress.State != CirrusHealthState.FolderUnreachable
                && progress.State != CirrusHealthState.NotAllowed
                && progress.State != CirrusHealthState.ShareNotAnswering;

            // Hold the count the office read until it stops moving for
            // CirrusCountSettle, so the headers-pass tail is not flung
            // straight away when a few frames are released.
            bool countSettled = !ChangedLately(
                "CIRRUS.catalog",
                progress.CatalogComplete ? "complete" : "reading",
                now,
                CirrusCountSettle);

            return HistorySourceRules.Cirrus(
                trusted,
                progress.HistoryEnabled,
                progress.CatalogComplete,
                progress.HeadersPending,
                progress.HeadersRetrying,
                countSettled,
                progress.HistoryWaiting,
                progress.Parked,
                progress.Held,
                progress.RetryWaiting,
                paused);
        }

        // EyeSuite reads its printout plan first and, when images are sent
        // too, the image plan alongside it.
        static HistorySourceStatus EyeSuite(bool paused)
        {
            if (!EyeSuiteConnectorService.IsCreated)
                return NotStarted("EyeSuite", "printouts");

            EyeSuiteConnectorService service = EyeSuiteConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.HealthState;
            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("EyeSuite", "printouts");

            HistorySourceStatus early = HistorySourceRules.EyeSuiteBeforePlan(
                service.NotConnected, Starting(health));
            if (early != null)
                return early;

            EyeSuitePlanCounts plan = service.LastPlan;
            bool planSeen = plan != null && plan.Exams > 0;

            bool withImages = EyeSuiteConnectorService.AlsoSendImages;
            EyeSuiteImagePlanCounts images = withImages ? service.LastImagePlan : null;
            bool imagesSeen = images != null && !ReferenceEquals(images, EyeSuiteImagePlanCounts.Empty);
            int imagesStillToSend = imagesSeen ? images.HistoryPending + images.Paused
                + images.WaitingForPrintoutHistory : 0;
            int imagesStuck = imagesSeen ? images.HeldBack + images.SaveFailed : 0;

            return HistorySourceRules.EyeSuite(
                Watching(health),
                planSeen,
                planSeen ? plan.HistoryPending : 0,
                planSeen ? plan.HistoryPaused : 0,
                planSeen ? plan.HeldOwed : 0,
                planSeen ? plan.WaitingForFellowEye : 0,
                planSeen ? plan.TrendsWaitingForVisit : 0,
                withImages,
                imagesSeen,
                imagesStillToSend,
                imagesStuck,
                OfficePause(service.PauseReason),
                paused);
        }

        // Plain words only: this is their machine talking to them, and a
        // stack name belongs in the log, not in the sentence.
        static string OfficePause(EyeSuitePauseReason reason)
        {
            switch (reason)
            {
                case EyeSuitePauseReason.None:
                    return null;
                case EyeSuitePauseReason.AnotherOffice:
                    return "another office sent from this database";
                case EyeSuitePauseReason.DatabaseChanged:
                    return "the EyeSuite database changed";
                case EyeSuitePauseReason.LedgerMissing:
                    return "this office's sent-list is missing";
                default:
                    return "waiting for someone to confirm the office";
            }
        }

        // CellChek is one history lane, so it reports as one source.
        // Reads its switch first, like Cirrus's path: NEVER building the
        // connector just to ask whether it is wanted.
        static HistorySourceStatus CellChek(bool paused)
        {
            if (CellChekConnectorService.LastWanted == false)
                return HistorySourceRules.NotWatching("CellChek", "pictures");

            if (!CellChekConnectorService.IsCreated)
                return NotStarted("CellChek", "pictures");

            CellChekConnectorService service = CellChekConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.HealthState;
            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("CellChek", "pictures");

            if (Starting(health))
                return HistorySourceRules.Starting("CellChek", "pictures");

            CellChekPlanCounts plan = service.LastPlan;
            bool planSeen = plan != null && plan.Exams > 0;
            return HistorySourceRules.CellChek(
                Watching(health),
                planSeen,
                planSeen ? plan.HistoryPending : 0,
                planSeen ? plan.HeldOwed : 0,
                paused);
        }

        static HistorySourceStatus Keratograph(bool paused)
        {
            if (KeratographConnectorService.LastWanted == false)
                return HistorySourceRules.NotWatching("Keratograph", "exams");

            // Never build the connector just to ask whether it is wanted.
            if (!KeratographConnectorService.IsCreated)
                return NotStarted("Keratograph", "exams");

            KeratographConnectorService service = KeratographConnectorService.Instance;
            bool armed = service.IsArmed;
            string health = service.HealthState;
            if (HistorySourceRules.NotStartedYet(armed, health))
                return NotStarted("Keratograph", "exams");

            if (Starting(health))
                return HistorySourceRules.Starting("Keratograph", "exams");

            KeratographPlanCounts plan = service.LastPlan;
            bool planSeen = plan != null && plan.Exams > 0;
            return HistorySourceRules.Keratograph(
                Watching(health),
                planSeen,
                planSeen ? plan.HistoryPending : 0,
                planSeen ? plan.HeldOwed : 0,
                paused);
        }
    }
}
