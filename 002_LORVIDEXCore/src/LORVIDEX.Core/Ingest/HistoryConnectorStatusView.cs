using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.Ingest
{
    public sealed class HistorySourceStatus
    {
        public HistorySourceStatus(string name, HistorySourceState state, long left, string unit, string note) : this(name, state, left, unit, note, 0)
        {
        }

        /// <summary>
        /// <paramref name="notBroughtIn"/> counts device images that are neither bringing in nor
        /// done — retried, waiting, or unreadable — in the same unit <paramref name="left"/>
        /// is in. It is what "all caught up" means for a connector whose only images left are
        /// ones it cannot read yet: those are somewhere short of the point, and saying there
        /// is nothing left would be misleading.
        /// </summary>
        public HistorySourceStatus(string name, HistorySourceState state, long left, string unit, string note, long notBroughtIn)
        {
            Name = name ?? string.Empty;
            State = state;
            Left = left;
            Unit = unit ?? "images";
            Note = note ?? string.Empty;
            NotBroughtIn = notBroughtIn < 0 ? 0 : notBroughtIn;
        }

        public long NotBroughtIn { get; }

        public string Name { get; }

        public HistorySourceState State { get; }

        public long Left { get; }

        public string Unit { get; }

        public string Note { get; }

        public string Sentence
        {
            get
            {
                string main = MainSentence;
                if (NotBroughtIn <= 0)
                {
                    return main;
                }

                // Drop the main sentence's full stop and join with a semicolon: one sentence
                // saying what was brought in and what still is not.
                return main.Substring(0, main.Length - 1) + "; " + N(NotBroughtIn) + " " + UnitFor(NotBroughtIn) + " not imported (retried, waiting for someone or something, or can't be read).";
            }
        }

        private string MainSentence
        {
            get
            {
                switch (State)
                {
                    case HistorySourceState.Done:
                        // When the device still holds images the connector could not read, "all
                        // imported" beside them would read as a contradiction.
                        return NotBroughtIn > 0 ? Name + ": nothing more to import." : Name + ": all imported.";
                    case HistorySourceState.Bringing:
                        return Name + ": " + N(Left) + " " + UnitFor(Left) + " still to import" + (Note.Length > 0 ? " (" + Note + ")" : string.Empty) + ".";
                    case HistorySourceState.FinishedBeforeRestart:
                        return Name + ": finished before the app restarted; checking that once more.";
                    case HistorySourceState.Paused:
                        return Name + ": " + (Left >= 0 ? N(Left) + " " + UnitFor(Left) + " still to import, " : string.Empty) + "paused" + (Note.Length > 0 ? " (" + Note + ")" : string.Empty) + ".";
                    case HistorySourceState.Counting:
                        return Name + ": still counting" + (Note.Length > 0 ? " (" + Note + ")" : string.Empty) + (Left > 0 ? "; " + N(Left) + " " + UnitFor(Left) + " so far" : string.Empty) + ".";
                    default:
                        return Name + ": can't tell" + (Note.Length > 0 ? " (" + Note + ")" : string.Empty) + ".";
                }
            }
        }

        public string UnitFor(long count)
        {
            if (count == 1 && Unit.EndsWith("s", StringComparison.Ordinal))
            {
                return Unit.Substring(0, Unit.Length - 1);
            }

            return Unit;
        }

        internal static string N(long value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The one-line account of the catch-up, for the top of Options.
    /// The card behind it carries the detail; this class only chooses the words.
    /// </summary>
    public sealed class HistoryStatusView
    {
        private const string Queue = "Older images in this PC's queue: ";

        private const string DoneNote = " Done means it left this PC's queue: saved to a patient, sent to Unassigned, or kept in DradeZa for staff to match.";

        /// <summary>How long after <c>last_done_at</c> the queue still counts as moving. Published so the page's polling matches it.</summary>
        public static readonly TimeSpan MovingWindow = TimeSpan.FromMinutes(2);

        public static readonly HistoryStatusView Quiet = new HistoryStatusView(HistoryStatusKind.Quiet, string.Empty, string.Empty, string.Empty, string.Empty);

        private static readonly HistorySourceStatus[] NoSources = new HistorySourceStatus[0];

        private HistoryStatusView(HistoryStatusKind kind, string headline, string detail, string sentence, string tooltip) : this(kind, headline, detail, sentence, tooltip, sentence)
        {
        }

        private HistoryStatusView(HistoryStatusKind kind, string headline, string detail, string sentence, string tooltip, string cardSentence)
        {
            Kind = kind;
            Headline = headline;
            Detail = detail;
            Sentence = sentence;
            Tooltip = tooltip;
            CardSentence = cardSentence;
        }

        /// <summary>
        /// The sentence the page's queue *card* speaks: only the history queue's own account,
        /// never the joined source sentences. <see cref="Sentence"/> and <see cref="Tooltip"/>
        /// carry the combined "history queue · every source" line, which reads as a contradiction
        /// on the card — a source that IS bringing images in would still be reported behind the
        /// card's "Nothing waiting" headline, because nothing in the combined line connects them.
        /// The queue cards speak their own words only.
        /// </summary>
        public string CardSentence { get; }

        public HistoryStatusKind Kind { get; }

        public string Headline { get; }

        public string Detail { get; }

        /// <summary>The sentence a screen reader speaks, and what becomes the status admission text.</summary>
        public string Sentence { get; }

        public string Tooltip { get; }

        /// <summary>Whether the small indicator should turn: only while the queue is moving.</summary>
        public bool Orbit => Kind == HistoryStatusKind.Moving;

        public static HistoryStatusView Build(HistoryFilesSnapshot files, HistoryPauseReason reason, DateTimeOffset utcNow, TimeZoneInfo zone)
        {
            return Build(files, reason, utcNow, zone, null);
        }

        /// <summary>
        /// The account of the catch-up: this PC's own queue first, then every other connector's report
        /// appended, because the worst thing on the page is "All caught up: the queue is empty" while
        /// another connector is still reading its own device.
        /// The queue card says how many older images are still waiting to be saved to patients; the
        /// sources card says where older images are still coming from.
        /// </summary>
        public static HistoryStatusView Build(HistoryFilesSnapshot files, HistoryPauseReason reason, DateTimeOffset utcNow, TimeZoneInfo zone, IReadOnlyList<HistorySourceStatus> sources, long unifiedToday = 0)
        {
            HistoryStatusView local = BuildWords(files, reason, utcNow, zone, sources, unifiedToday);
            // Every account but the quiet one says, in its tooltip, what reached Unified today.
            if (local.Kind == HistoryStatusKind.Quiet || unifiedToday <= 0)
            {
                return local;
            }
            return new HistoryStatusView(local.Kind, local.Headline, local.Detail, local.Sentence, local.Tooltip + " Unified today: " + N(unifiedToday) + (unifiedToday == 1 ? " image" : " images") + " from this PC reached Unified since midnight.", local.CardSentence);
        }

        /// <summary>The local queue's account, with the sources folded in.</summary>
        private static HistoryStatusView BuildWords(HistoryFilesSnapshot files, HistoryPauseReason reason, DateTimeOffset utcNow, TimeZoneInfo zone, IReadOnlyList<HistorySourceStatus> sources, long unifiedToday)
        {
            IReadOnlyList<HistorySourceStatus> present = sources ?? NoSources;
            HistoryStatusView local = BuildQueue(files, reason, utcNow, zone, unifiedToday);

            if (present.Count == 0)
            {
                return local;
            }

            var present2 = present.Where(x => x != null).ToList();
            var open = present2.Where(x => x.State != HistorySourceState.Done).ToList();
            string sources2 = SourcesShort(open);
            string sourceSentences = string.Join(" ", present2.Select(x => x.Sentence));
            int waiting = files == null ? -1 : files.Waiting;
            int stuck = files == null ? 0 : files.Stuck;
            long setAside = files == null ? 0 : files.SetAside;
            bool moving = IsMoving(files, utcNow);

            // A local problem can still outrank unread sources: a paused or stuck queue is the
            // thing an operator must see first. Otherwise sources may turn a local "caught up" into
            // an ordinary waiting import state.
            string localSentence = local.Sentence;

            if (local.Kind == HistoryStatusKind.Paused || local.Kind == HistoryStatusKind.Stuck)
            {
                return WithSources(local, local.Detail, sourceSentences);
            }

            if ((local.Kind == HistoryStatusKind.Moving || local.Kind == HistoryStatusKind.Waiting) && waiting > 0)
            {
                bool liveFirst = reason == HistoryPauseReason.LiveFirst;
                string queueShort = N(waiting) + " waiting" + (stuck > 0 ? " · " + N(stuck) + " not saving" : string.Empty);
                return WithSources(local, liveFirst || sources2.Length == 0 ? local.Detail : queueShort + " · " + sources2, sourceSentences);
            }

            if (present2.Any(x => x.State == HistorySourceState.Bringing))
            {
                return moving
                    ? Sourced(HistoryStatusKind.Moving, "Importing images", sources2, localSentence, sourceSentences)
                    : Sourced(HistoryStatusKind.Waiting, "Images to import", sources2, localSentence, sourceSentences);
            }

            if (present2.Any(x => x.State == HistorySourceState.Paused))
            {
                return Sourced(HistoryStatusKind.Paused, "Importing paused", sources2, localSentence, sourceSentences);
            }

            if (present2.Any(x => x.State == HistorySourceState.Counting))
            {
                return Sourced(HistoryStatusKind.Waiting, "Counting images", sources2, localSentence, sourceSentences);
            }

            if (open.Count > 0)
            {
                return Sourced(HistoryStatusKind.Clear, "Nothing waiting", sources2, localSentence, sourceSentences);
            }

            long notBroughtIn = present2.Sum(x => x.NotBroughtIn);
            if (waiting == 0 && stuck == 0 && (notBroughtIn > 0 || setAside > 0))
            {
                string detail = notBroughtIn > 0 ? NotBroughtInShort(present2) : N(setAside) + (setAside == 1 ? " file" : " files") + " set aside";
                return Sourced(HistoryStatusKind.Clear, "Not all imported", detail, localSentence, sourceSentences);
            }

            if (waiting == 0 && stuck == 0 && reason == HistoryPauseReason.Offline)
            {
                return Sourced(HistoryStatusKind.Clear, "Nothing waiting", "Offline", Join2(localSentence, "No internet connection: uploads wait until it is back."), sourceSentences);
            }

            if (waiting == 0 && stuck == 0)
            {
                string sentence = "All caught up: every connector has imported its older images for its window." + (localSentence.Length > 0 ? " " + localSentence : "");
                return new HistoryStatusView(HistoryStatusKind.AllCaughtUp, "All caught up", unifiedToday > 0 ? UnifiedWords(unifiedToday) : "Nothing left to import", sentence, sentence + " " + sourceSentences + DoneNote, localSentence);
            }

            return local;
        }

        private static HistoryStatusView WithSources(HistoryStatusView queue, string detail, string sourceSentences)
        {
            return new HistoryStatusView(queue.Kind, queue.Headline, detail, Join2(queue.Sentence, sourceSentences), Join2(queue.Tooltip, sourceSentences), queue.Sentence);
        }

        private static HistoryStatusView Sourced(HistoryStatusKind kind, string headline, string detail, string queueSentence, string sourceSentences)
        {
            string sentence = Join2(queueSentence, sourceSentences);
            return new HistoryStatusView(kind, headline, detail, sentence, sentence, queueSentence);
        }

        private static bool IsMoving(HistoryFilesSnapshot files, DateTimeOffset utcNow)
        {
            if (files == null || files.LastDoneUtcTicks <= 0)
            {
                return false;
            }

            long age = utcNow.UtcTicks - files.LastDoneUtcTicks;
            return age >= 0 && age <= MovingWindow.Ticks;
        }

        /// <summary>
        /// What the card says when device images are still not imported: with one such device,
        /// its count and name; otherwise how many devices have some left.
        /// </summary>
        private static string NotBroughtInShort(IList<HistorySourceStatus> present)
        {
            var open = present.Where(x => x.NotBroughtIn > 0).ToList();
            if (open.Count != 1)
            {
                return N(open.Count) + " devices: some not imported";
            }

            return N(open[0].NotBroughtIn) + " " + open[0].Name + " " + open[0].UnitFor(open[0].NotBroughtIn) + " not imported";
        }

        /// <summary>
        /// The short line the card's detail shows: the headline already names the worst of the
        /// open sources, so this only carries the count and, for one or two sources, their names.
        /// </summary>
        private static string SourcesShort(IList<HistorySourceStatus> open)
        {
            if (open.Count == 0)
            {
                return string.Empty;
            }

            if (open.Count > 1 && open.All(x => x.State == HistorySourceState.Unknown))
            {
                return N(open.Count) + " devices: can't tell";
            }

            if (open.Count > 1 && open.All(x => x.State == HistorySourceState.Counting))
            {
                return N(open.Count) + " devices still counting";
            }

            bool allCounted = open.All(x => (x.State == HistorySourceState.Bringing || x.State == HistorySourceState.Paused) && x.Left >= 0);
            if (open.Count == 1)
            {
                HistorySourceStatus source = open[0];
                switch (source.State)
                {
                    case HistorySourceState.Bringing:
                        return source.Name + " " + N(source.Left) + " left";
                    case HistorySourceState.Paused:
                        return source.Name + " " + N(Math.Max(0, source.Left)) + " left" + (source.Note.Length > 0 ? " · " + source.Note : "");
                    case HistorySourceState.Counting:
                        return source.Name + " still counting";
                    case HistorySourceState.FinishedBeforeRestart:
                        return source.Name + " finished";
                    default:
                        return source.Name + ": can't tell";
                }
            }

            if (open.Count == 2 && allCounted)
            {
                return open[0].Name + " " + N(open[0].Left) + " · " + open[1].Name + " " + N(open[1].Left) + " left";
            }

            return N(open.Count) + " devices not done yet";
        }

        private static string OlderImages(long count)
        {
            return count == 1 ? "1 older image" : N(count) + " older images";
        }

        /// <summary>
        /// "N images unified today". Empty when nothing has been unified since midnight; the
        /// screen shows it as the card's detail line rather than repeating the headline.
        /// </summary>
        private static string UnifiedWords(long unifiedToday)
        {
            return unifiedToday > 0 ? N(unifiedToday) + (unifiedToday == 1 ? " image" : " images") + " unified today" : string.Empty;
        }

        private static string Join(string first, string second)
        {
            return string.IsNullOrEmpty(second) ? first : string.IsNullOrEmpty(first) ? second : first + " · " + second;
        }

        private static string Join2(string first, string second)
        {
            return string.IsNullOrEmpty(second) ? first : string.IsNullOrEmpty(first) ? second : first + " " + second;
        }

        private static HistoryStatusView BuildQueue(HistoryFilesSnapshot files, HistoryPauseReason reason, DateTimeOffset utcNow, TimeZoneInfo zone, long unifiedToday)
        {
            if (files == null)
            {
                return Quiet;
            }

            long done = files.Done;
            long setAside = files.SetAside;
            int waiting = files.Waiting;
            int stuck = files.Stuck;
            bool moving = IsMoving(files, utcNow);
            string stuckPhrase = stuck == 1 ? "1 file hasn't saved" : N(stuck) + " files haven't saved";
            string stuckShort = stuck == 1 ? "1 file not saving" : N(stuck) + (stuck >= 10000 ? " not saving" : " files not saving");
            string stuckSince = Since(files.StuckSinceUtc, utcNow, zone);
            string set = (stuck > 0 ? " " + stuckPhrase + " after several tries" + (stuckSince.Length == 0 ? "." : " (waiting " + stuckSince + ").") : "") + (setAside > 0 ? " " + N(setAside) + " set aside (files DradeZa can't read)." : "");
            string stuckFoot = stuck > 0 ? " DradeZa keeps trying; support can see which files they are." : "";
            string doneNote = DoneNote;

            // A long pause is not "waiting" and not "done": the supervisor only defers, and
            // nothing moves until the reason clears. "Nothing waiting" here would read as
            // though the queue were caught up. The one counter that still moves during an
            // update — setting an undecodable file aside — is reported, because it did move.
            if ((reason == HistoryPauseReason.Update || ((reason == HistoryPauseReason.Disk || reason == HistoryPauseReason.Offline) && !moving)) && (waiting > 0 || stuck > 0))
            {
                string phrase = waiting > 0 ? N(done) + " done this session, " + N(waiting) + " waiting." : N(done) + " done this session.";
                string fullSentence = Queue + phrase + " " + HistoryLaneStatus.PauseSentence(reason) + set;
                return new HistoryStatusView(HistoryStatusKind.Paused, "Older images paused", waiting > 0 ? StopShort(reason) + " · " + N(waiting) + " waiting" : StopShort(reason), fullSentence, fullSentence + stuckFoot);
            }

            if (waiting > 0)
            {
                string note = reason == HistoryPauseReason.Offline
                    ? " No internet connection: uploads wait until it is back."
                    : reason == HistoryPauseReason.LiveFirst ? " " + HistoryLaneStatus.PauseSentence(reason) : reason == HistoryPauseReason.Uploads ? " A connector's catch-up waits for uploads to catch up." : reason == HistoryPauseReason.Disk ? " This PC's drive is nearly full: connectors import no more older images until there is room." : string.Empty;
                string catchupSentence = Queue + N(done) + " done this session, " + N(waiting) + " waiting." + set + note;
                string fullSentence = catchupSentence + stuckFoot + doneNote;
                if (reason == HistoryPauseReason.LiveFirst)
                {
                    return new HistoryStatusView(HistoryStatusKind.Waiting, "Today's images first", OlderImages(waiting) + " waiting", catchupSentence, fullSentence);
                }

                string detail = N(waiting) + " waiting" + (unifiedToday > 0 ? " · " + N(unifiedToday) + " unified" : "") + (stuck > 0 ? " · " + N(stuck) + " not saving" : "") + (setAside > 0 ? " · " + N(setAside) + " set aside" : "") + (reason == HistoryPauseReason.Offline ? " · offline" : "") + (reason == HistoryPauseReason.Disk ? " · drive nearly full" : "");
                return moving
                    ? new HistoryStatusView(HistoryStatusKind.Moving, "Saving older images", detail, catchupSentence, fullSentence)
                    : new HistoryStatusView(HistoryStatusKind.Waiting, "Older images waiting", detail, catchupSentence, fullSentence);
            }

            if (stuck > 0)
            {
                string totals = Queue.TrimEnd(Array.Empty<char>()) + (done > 0 ? " " + N(done) + " done this session." : "") + set;
                return new HistoryStatusView(HistoryStatusKind.Stuck, stuckShort, stuckSince.Length == 0 ? "Still in the queue" : "Waiting " + stuckSince, totals, totals + stuckFoot);
            }

            if (done > 0 || setAside > 0)
            {
                if (waiting == 0)
                {
                    string sentence = Queue + N(done) + " done this session, none waiting." + set;
                    return new HistoryStatusView(HistoryStatusKind.Clear, "Nothing waiting", setAside == 0 ? UnifiedWords(unifiedToday) : unifiedToday > 0 ? UnifiedWords(unifiedToday) + " · " + N(setAside) + " set aside" : OlderImages(setAside) + " set aside", sentence, sentence + doneNote + " A connector may still be reading older images from its device; its card in Options shows what is left.");
                }
            }

            // A batch has finished but the tail is single-file writes that outlast its cooldown:
            // the file counter stays still between two of them, and the screen must not go quiet.
            if (done > 0 && moving)
            {
                string sentence = Queue + N(done) + " done this session.";
                return new HistoryStatusView(HistoryStatusKind.Moving, "Saving older images", UnifiedWords(unifiedToday), sentence, sentence + doneNote);
            }

            return Quiet;
        }

        private static string StopShort(HistoryPauseReason reason)
        {
            switch (reason)
            {
                case HistoryPauseReason.Disk:
                    return "This PC's drive is nearly full";
                case HistoryPauseReason.Update:
                    return "An update is installing";
                default:
                    return "No internet connection";
            }
        }

        private static string Since(DateTime? sinceUtc, DateTimeOffset utcNow, TimeZoneInfo zone)
        {
            if (!sinceUtc.HasValue)
            {
                return string.Empty;
            }

            TimeZoneInfo tz = zone ?? TimeZoneInfo.Utc;
            DateTime t = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(sinceUtc.Value, DateTimeKind.Utc), tz);
            DateTime today = TimeZoneInfo.ConvertTimeFromUtc(utcNow.UtcDateTime, tz).Date;
            return t.Date == today
                ? "since " + t.ToString("h:mm tt", CultureInfo.InvariantCulture)
                : "since " + t.ToString(t.Year == today.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.InvariantCulture);
        }

        private static string N(long value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
