/*
 * Builds the front-page history status for each image source from that source's raw counts and
 * flags, ending in one state: Unknown, Counting, Done, Paused, Bringing or finished before
 * restart. Most per-source methods check reachability first, then whether counting is finished,
 * and then pass the remaining count to WithLeft. WithLeft reports Done at zero and Paused or
 * Bringing otherwise. A not-brought-in total travels with the result. Sum adds up held,
 * unresolvable or waiting items and counts any negative input as zero. WithPauseNote can later
 * replace the generic paused note with a disk or update detail from PauseNote.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>Where one source's old-image history stands, as the front page needs to show it.</summary>
    public static class HistorySourceRules
    {
        /// <summary>
        /// WithPauseNote replaces only a note equal to this text, so a source's own pause note is
        /// left as it is.
        /// </summary>
        public const string LanesPausedNote = "low on space or an update waiting";

        /// <summary>
        /// Disk-full retry takes priority over low space, and both take priority over an update;
        /// null means there is no note. With a low drive, known free bytes and a resume target, the
        /// note gives both sizes in GB. A negative free count or no resume target falls back to
        /// "low on space".
        /// </summary>
        public static string PauseNote(bool diskLow, bool diskFullWait, bool updateWaiting, string drive, long freeBytes, long resumeBytes)
        {
            string place = string.IsNullOrWhiteSpace(drive) ? "the drive" : drive.Trim();
            if (diskFullWait) return place + " full, retrying";
            if (diskLow)
                return freeBytes < 0 || resumeBytes <= 0
                    ? place + " low on space"
                    : place + " " + Gb(freeBytes) + " GB free, needs " + Gb(resumeBytes) + " GB";
            return updateWaiting ? "update waiting" : null;
        }

        public static HistorySourceStatus WithPauseNote(HistorySourceStatus status, string note)
        {
            // Returns the same object unless it is Paused with the generic note and the new note
            // is not blank.
            if (status == null || status.State != HistorySourceState.Paused || string.IsNullOrWhiteSpace(note)) return status;
            return string.Equals(status.Note, LanesPausedNote, StringComparison.Ordinal)
                ? new HistorySourceStatus(status.Name, status.State, status.Left, status.Unit, note, status.NotBroughtIn)
                : status;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the PC's locale.
        /// </summary>
        private static string Gb(long bytes) => DiskSpaceFloor.ToGiB(bytes).ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Owed scans move from left to held. When only recent history counts, owed history scans
        /// are held outright and the rest of the owed count comes out of scanLeft. Example: live
        /// 10, owed 4, owed history 1, no IR photos gives heldScans 1 and scansNow 3, so 7 left and
        /// 4 held. IR photos from history count only when wholeHistory is set.
        /// </summary>
        public static HistorySourceStatus Heyex(bool watching, bool counted, bool historyListed,
            int liveLeft, int historyLeft, int irPhotosLeft, int irPhotosHistoryLeft,
            int owed, int owedHistory, bool wholeHistory, bool historyPaused)
        {
            if (!watching) return Unknown("HEYEX", "scans", "not watching or HEYEX not reachable");
            if (!counted) return Counting("HEYEX", "scans", "reading HEYEX's list", -1, 0);
            long scanLeft = Math.Max(0, liveLeft) + (wholeHistory ? Math.Max(0, historyLeft) : 0);
            long heldScans = wholeHistory ? 0 : Math.Max(0, Math.Min(owed, owedHistory));
            long scansNow = Math.Min(scanLeft, Math.Max(0, owed) - heldScans);
            long framesLeft = Math.Max(0, irPhotosLeft - (wholeHistory ? 0 : Math.Max(0, irPhotosHistoryLeft)));
            long left = scanLeft - scansNow + framesLeft;
            long held = scansNow + heldScans;
            // While older folders are still being listed, the current left figure is shown as a
            // partial Counting count.
            if (!historyListed) return Counting("HEYEX", "scans", "older folders still being listed", left, held);
            return WithLeft("HEYEX", "scans", left, held, historyPaused, null);
        }

        /// <summary>
        /// With the window off, items not on disk, unresolvable or waiting to retry are still
        /// reported as not brought in.
        /// </summary>
        public static HistorySourceStatus OptosLocal(bool windowOff, bool watching, bool hasDatabase,
            bool planned, int pending, int notOnDisk, int unresolvable, int retryWaiting, bool historyPaused)
        {
            if (windowOff) return Done("Optos", "photos", Sum(notOnDisk, unresolvable, retryWaiting));
            if (!watching || !hasDatabase) return Unknown("Optos", "photos", hasDatabase ? "not watching" : "can't read Optos's database");
            if (!planned) return Counting("Optos", "photos", "checking the folder", -1, 0);
            return WithLeft("Optos", "photos", pending, Sum(notOnDisk, unresolvable, retryWaiting), historyPaused, null);
        }

        /// <summary>
        /// Once the list is read, left is the rows not yet checked, or 0 when done. Before that, a
        /// folder count of 0 or more is used, and a negative folder count means there is no figure
        /// yet.
        /// </summary>
        public static HistorySourceStatus OptosAdvance(bool windowOff, bool watching, bool listed, bool done,
            long total, long checkedRows, int folderPending, int owed, long notOnThisPc, bool historyPaused)
        {
            if (windowOff) return Done("Optos Advance", "photos", Math.Max(0, owed));
            if (!watching) return Unknown("Optos Advance", "photos", "not watching or Optos Advance not reachable");
            long notBroughtIn = Sum(owed, notOnThisPc);
            if (listed) return WithLeft("Optos Advance", "photos", done ? 0 : Math.Max(0, total - checkedRows), notBroughtIn, historyPaused, null);
            if (folderPending >= 0) return WithLeft("Optos Advance", "photos", folderPending, notBroughtIn, historyPaused, null);
            return Counting("Optos Advance", "photos", "reading Optos Advance's list", -1, notBroughtIn);
        }

        public static HistorySourceStatus ImageNet(bool windowOff, bool watching,
            bool photoOn, bool photoDone, int photoTotal, int photoPosition,
            bool octOn, bool octDone, int octTotal, int octPosition, int owedPhotos, int owedOct,
            bool heldForUploads, bool historyPaused)
        {
            // Owed counts include only the kinds that are switched on.
            long notBroughtIn = Sum(photoOn ? owedPhotos : 0, octOn ? owedOct : 0);
            bool photosLeft = photoOn && !photoDone && !windowOff;
            bool octLeft = octOn && !octDone && !windowOff;
            // Not watching reads as Unknown only when something is left or owed; otherwise the
            // status falls through to Done.
            if (!watching && (photosLeft || octLeft || notBroughtIn > 0)) return Unknown("IMAGEnet", "images", "not watching or IMAGEnet not reachable");
            if (!photosLeft && !octLeft) return Done("IMAGEnet", "images", notBroughtIn);
            // A kind still being walked with no total yet means its list hasn't been read.
            if ((photosLeft && photoTotal <= 0) || (octLeft && octTotal <= 0))
                return Counting("IMAGEnet", "images", "reading IMAGEnet's list", -1, notBroughtIn);

            long left = (photosLeft ? Math.Max(0, photoTotal - photoPosition) : 0)
                + (octLeft ? Math.Max(0, octTotal - octPosition) : 0);
            // When positions show nothing left but a kind is not yet marked done, the status is
            // "finishing" rather than Done.
            if (left <= 0) return Counting("IMAGEnet", "images", "finishing the list", -1, notBroughtIn);
            // The upload hold comes before the general history pause and replaces the position
            // note.
            if (heldForUploads) return new HistorySourceStatus("IMAGEnet", HistorySourceState.Paused, left, "images", "waiting for uploads to catch up", notBroughtIn);
            // The position note is dropped while paused so that WithLeft uses the generic paused
            // note instead.
            return WithLeft("IMAGEnet", "images", left, notBroughtIn, historyPaused, historyPaused ? null : ImageNetPlaces(photosLeft, photoPosition, photoTotal, octLeft, octPosition, octTotal));
        }

        /// <summary>
        /// True while the health state is "starting", or while it is "stopped" with no timer armed.
        /// </summary>
        public static bool ImageNetBeforeFirstPass(string healthState, bool timerArmed) =>
            string.Equals(healthState, "starting", StringComparison.Ordinal) || NotStartedYet(timerArmed, healthState);

        /// <summary>
        /// Before the first pass, saved walk places give the count. The window being off, or any
        /// enabled kind with an unknown place, shows plain "starting". With nothing left, the
        /// result is FinishedBeforeRestart if every enabled kind finished; otherwise it still reads
        /// as starting.
        /// </summary>
        public static HistorySourceStatus ImageNetStarting(bool windowOff, bool photoOn, HistoryWalkPlace photos, bool octOn, HistoryWalkPlace scans, bool historyPaused)
        {
            if (windowOff || (!photoOn && !octOn) || (photoOn && !photos.Known) || (octOn && !scans.Known)) return Starting("IMAGEnet", "images");
            long notBroughtIn = octOn ? scans.NeedsArchiveFolder : 0;
            long left = (photoOn ? photos.Left : 0) + (octOn ? scans.Left : 0);
            if (left <= 0)
            {
                bool finished = (!photoOn || photos.Finished) && (!octOn || scans.Finished);
                return finished
                    ? new HistorySourceStatus("IMAGEnet", HistorySourceState.FinishedBeforeRestart, 0, "images", null, notBroughtIn)
                    : Starting("IMAGEnet", "images");
            }
            bool photoLeft = photoOn && !photos.Finished;
            bool octLeft = octOn && !scans.Finished;
            return WithLeft("IMAGEnet", "images", left, notBroughtIn, historyPaused, historyPaused ? null : ImageNetPlaces(photoLeft, photos.Checked, photos.Total, octLeft, scans.Checked, scans.Total));
        }

        private static string ImageNetPlaces(bool photoOwes, int photoPosition, int photoTotal, bool octOwes, int octPosition, int octTotal)
        {
            string photoWords = photoOwes ? new HistoryWalkPlace(photoPosition, photoTotal, false, 0).Words("photos") : string.Empty;
            string octWords = octOwes ? new HistoryWalkPlace(octPosition, octTotal, false, 0).Words("OCT scans") : string.Empty;
            // The two parts are joined with a comma only when both are non-empty, so photos alone
            // give just the photo words.
            return photoWords.Length <= 0 || octWords.Length <= 0 ? photoWords + octWords : photoWords + ", " + octWords;
        }

        /// <summary>
        /// An unfinished catalog, headers still pending or retrying, or a stale count keeps the
        /// status Counting, showing the waiting count so far.
        /// </summary>
        public static HistorySourceStatus Cirrus(bool watching, bool historyOn, bool catalogComplete,
            int headersPending, int headersRetrying, bool countFresh,
            int historyWaiting, int parked, int held, int retryWaiting, bool historyPaused)
        {
            if (!watching) return Unknown("CIRRUS", "scans", "not watching or the archive not reachable");
            long notBroughtIn = Sum(parked, held, retryWaiting);
            if (!historyOn) return Done("CIRRUS", "scans", notBroughtIn);
            if (!catalogComplete || headersPending > 0 || headersRetrying > 0 || !countFresh)
                return Counting("CIRRUS", "scans", "still reading the archive", Math.Max(0, historyWaiting), notBroughtIn);
            return WithLeft("CIRRUS", "scans", historyWaiting, notBroughtIn, historyPaused, null);
        }

        /// <summary>
        /// True when autosave is disabled, or on a failure unless the health state is "cannot
        /// save".
        /// </summary>
        public static bool CirrusCannotRead(string healthState, bool failure) =>
            string.Equals(healthState, "autosave disabled", StringComparison.Ordinal)
            || (failure && !string.Equals(healthState, "cannot save", StringComparison.Ordinal));

        /// <summary>
        /// Left includes paused printouts, and photos when they are on. A non-empty office pause
        /// note turns any nonzero left into Paused with that note, ahead of the general history
        /// pause.
        /// </summary>
        public static HistorySourceStatus EyeSuite(bool watching, bool planned,
            int printoutsLeft, int printoutsPaused, int heldOwed, int fellowEyeWaiting, int trendsWaiting,
            bool photosOn, bool photosPlanned, int photosLeft, int photosHeld,
            string officePause, bool historyPaused)
        {
            if (!watching) return Unknown("EyeSuite", "printouts", "not connected");
            long notBroughtIn = Sum(heldOwed, fellowEyeWaiting, trendsWaiting, photosOn ? photosHeld : 0);
            if (!planned || (photosOn && !photosPlanned)) return Counting("EyeSuite", "printouts", "reading EyeSuite's exams", -1, notBroughtIn);
            long left = Math.Max(0, printoutsLeft) + Math.Max(0, printoutsPaused) + (photosOn ? Math.Max(0, photosLeft) : 0);
            if (!string.IsNullOrEmpty(officePause) && left > 0)
                return new HistorySourceStatus("EyeSuite", HistorySourceState.Paused, left, "printouts", officePause, notBroughtIn);
            return WithLeft("EyeSuite", "printouts", left, notBroughtIn, historyPaused, null);
        }

        public static HistorySourceStatus CellChek(bool watching, bool planned, int picturesLeft, int heldOwed, bool historyPaused)
        {
            if (!watching) return Unknown("CellChek", "pictures", "not watching or CellChek not reachable");
            if (!planned) return Counting("CellChek", "pictures", "reading CellChek's database", -1, Math.Max(0, heldOwed));
            return WithLeft("CellChek", "pictures", picturesLeft, Math.Max(0, heldOwed), historyPaused, null);
        }

        public static HistorySourceStatus Keratograph(bool watching, bool planned, int examsLeft, int heldOwed, bool historyPaused)
        {
            if (!watching) return Unknown("Keratograph", "exams", "not watching or the Keratograph folder not reachable");
            if (!planned) return Counting("Keratograph", "exams", "reading the Keratograph's database", -1, Math.Max(0, heldOwed));
            return WithLeft("Keratograph", "exams", examsLeft, Math.Max(0, heldOwed), historyPaused, null);
        }

        public static HistorySourceStatus Starting(string name, string unit)
            => Counting(name, unit, "starting", -1, 0);

        public static readonly TimeSpan StartWait = TimeSpan.FromMinutes(10);

        public static bool NotStartedYet(bool timerArmed, string healthState)
            => !timerArmed && string.Equals(healthState, "stopped", StringComparison.Ordinal);

        /// <summary>
        /// A source that hasn't started shows "starting" for its first 10 minutes and then Unknown
        /// with "not started".
        /// </summary>
        public static HistorySourceStatus NotStarted(string name, string unit, TimeSpan notStartedFor)
            => notStartedFor < StartWait ? Starting(name, unit) : Unknown(name, unit, "not started");

        public static HistorySourceStatus NotConnected(string name, string unit)
            => Unknown(name, unit, "not connected");

        /// <summary>
        /// Returns null when neither case applies.
        /// </summary>
        public static HistorySourceStatus EyeSuiteBeforePlan(bool notConnected, bool starting)
        {
            if (notConnected) return NotConnected("EyeSuite", "printouts");
            return starting ? Starting("EyeSuite", "printouts") : null;
        }

        public static HistorySourceStatus WindowJustChanged(string name, string unit)
            => Counting(name, unit, "the window was just changed", -1, 0);

        public static HistorySourceStatus NotWatching(string name, string unit)
            => Unknown(name, unit, "not watching");

        /// <summary>
        /// Unknown carries -1 as its left count, meaning there is no figure.
        /// </summary>
        private static HistorySourceStatus Unknown(string name, string unit, string note)
            => new HistorySourceStatus(name, HistorySourceState.Unknown, -1, unit, note);

        /// <summary>
        /// soFar of -1 means there is no count yet.
        /// </summary>
        private static HistorySourceStatus Counting(string name, string unit, string note, long soFar, long notBroughtIn)
            => new HistorySourceStatus(name, HistorySourceState.Counting, soFar, unit, note, notBroughtIn);

        private static HistorySourceStatus Done(string name, string unit, long notBroughtIn)
            => new HistorySourceStatus(name, HistorySourceState.Done, 0, unit, null, notBroughtIn);

        /// <summary>
        /// A left count of zero or less gives Done. Paused uses the given note, or the generic one
        /// that WithPauseNote can later refine. Bringing keeps the note as given, which may be
        /// null.
        /// </summary>
        private static HistorySourceStatus WithLeft(string name, string unit, long left, long notBroughtIn, bool paused, string note)
        {
            if (left <= 0) return Done(name, unit, notBroughtIn);
            return paused
                ? new HistorySourceStatus(name, HistorySourceState.Paused, left, unit, note ?? LanesPausedNote, notBroughtIn)
                : new HistorySourceStatus(name, HistorySourceState.Bringing, left, unit, note, notBroughtIn);
        }

        /// <summary>
        /// Negative counts add nothing, so a -1 input can't lower the total. For example, Sum(3,
        /// -1, 2) is 5.
        /// </summary>
        private static long Sum(params long[] counts)
        {
            long total = 0;
            foreach (long count in counts) total += Math.Max(0, count);
            return total;
        }
    }
}
