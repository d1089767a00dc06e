#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

#endregion

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// One line of the in-flight upload journal, decoded and ready to mirror, carrying
    /// the moment the connector recorded it rather than the moment the mirror got
    /// around to reading it. <see cref="EdcJournalMirrorCadence"/> relies on that gap:
    /// deciding "a day has not passed" against the wall clock would print the same
    /// repeat check once per batch while a backlog drains.
    /// </summary>
    public sealed class EdcJournalMirrorLine
    {
        /// <summary>
        /// The line exactly as <see cref="EdcUploadJournal.DecodeLine(string)"/> decoded it.
        /// </summary>
        public EdcUploadIntent Intent { get; set; }

        /// <summary>
        /// <see cref="EdcUploadIntent.TransitionUtc"/> when the line carries one,
        /// otherwise <see cref="EdcUploadIntent.CreatedUtc"/>.
        /// </summary>
        public DateTime TransitionUtc { get; set; }
    }

    /// <summary>
    /// What <see cref="EdcJournalMirror.ReadNextBatch"/> returned: the decoded lines
    /// plus the bookkeeping that <see cref="EdcJournalMirror.Advance"/> applies once the
    /// caller has printed them.
    /// </summary>
    public sealed class EdcJournalMirrorBatch
    {
        public int StartLine { get; set; }

        public List<EdcJournalMirrorLine> Lines { get; } = new List<EdcJournalMirrorLine>();

        /// <summary>
        /// Lines the batch moved past — decoded ones and comments alike, repeat-check
        /// waits the cadence folds included. <see cref="EdcJournalMirror.Advance"/>
        /// credits this many to the cursor.
        /// </summary>
        public int ConsumedLineCount { get; set; }

        /// <summary>
        /// The subset of <see cref="ConsumedLineCount"/> that was a repeat liveness
        /// check the cadence folded away.
        /// </summary>
        public int RepeatCheckLineCount { get; set; }

        public bool IsEmpty { get { return ConsumedLineCount == 0; } }
    }

    /// <summary>
    /// Cursor-driven reader of the connector's in-flight upload journal: returns only
    /// the lines recorded since the last <see cref="Advance"/>, resuming across runs.
    /// <para>
    /// The cursor file sits beside the journal and holds the zero-based line where the
    /// next batch starts.
    /// </para>
    /// <para>
    /// Each read primes the cadence from the lines before the cursor, so the first
    /// batch's heartbeat is measured from an earlier print rather than treating a
    /// repeat check as a first sighting.
    /// </para>
    /// </summary>
    public sealed class EdcJournalMirror
    {
        private const string CursorVersion = "v1";
        private const char CursorDelimiter = '|';

        private readonly string mJournalPath;
        private readonly string mCursorPath;

        public EdcJournalMirror(string journalPath)
        {
            if (string.IsNullOrWhiteSpace(journalPath)) throw new ArgumentException("Journal path is required.", nameof(journalPath));
            mJournalPath = journalPath;
            mCursorPath = journalPath + ".mirror-cursor";
        }

        /// <summary>The sidecar file holding this mirror's read position.</summary>
        public string CursorPath { get { return mCursorPath; } }

        /// <summary>
        /// The zero-based journal line where the next batch will start.
        /// </summary>
        public int CursorLine { get { return ReadCursor(); } }

        /// <summary>
        /// Decodes up to <paramref name="maxLines"/> admitted lines after the cursor.
        /// Reads the whole journal, priming the cadence from the lines before the cursor.
        /// <see cref="EdcUploadJournal.DecodeLine(string)"/> returns <c>null</c> for a
        /// comment or torn line, which is consumed without being printed. When the
        /// cursor sits at or past the end of the journal the batch is empty.
        /// </summary>
        public EdcJournalMirrorBatch ReadNextBatch(int maxLines)
        {
            if (maxLines <= 0) throw new ArgumentOutOfRangeException(nameof(maxLines));

            EdcJournalMirrorBatch batch = new EdcJournalMirrorBatch { StartLine = ReadCursor() };

            if (!File.Exists(mJournalPath)) return batch;

            string[] lines = File.ReadAllLines(mJournalPath);
            if (batch.StartLine >= lines.Length) return batch;

            EdcJournalMirrorCadence cadence = new EdcJournalMirrorCadence();

            // Prime from what has been consumed before the cursor: lines decoded here are
            // discarded, but the cadence's last-mirrored table survives.
            for (int priming = 0; priming < batch.StartLine; priming++)
            {
                EdcUploadIntent consumed = EdcUploadJournal.DecodeLine(lines[priming]);
                if (consumed != null) cadence.Admit(consumed, consumed.TransitionUtc ?? consumed.CreatedUtc);
            }

            for (int line = batch.StartLine; line < lines.Length; line++)
            {
                EdcUploadIntent intent = EdcUploadJournal.DecodeLine(lines[line]);
                if (intent == null)
                {
                    // A comment or a torn line: nothing to print, but the cursor should
                    // not come back to it.
                    batch.ConsumedLineCount++;
                    continue;
                }

                if (batch.Lines.Count >= maxLines) break;

                DateTime transitionUtc = intent.TransitionUtc ?? intent.CreatedUtc;
                if (!cadence.Admit(intent, transitionUtc))
                {
                    batch.ConsumedLineCount++;
                    batch.RepeatCheckLineCount++;
                    continue;
                }

                batch.Lines.Add(new EdcJournalMirrorLine { Intent = intent, TransitionUtc = transitionUtc });
                batch.ConsumedLineCount++;
            }

            return batch;
        }

        /// <summary>
        /// Persists the position past <paramref name="batch"/>, once the caller is done
        /// printing it. Kept separate from <see cref="ReadNextBatch"/> so a read does not
        /// consume lines the operator has not seen.
        /// </summary>
        public void Advance(EdcJournalMirrorBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            if (batch.IsEmpty) return;

            int next = batch.StartLine + batch.ConsumedLineCount;
            string cursorDir = Path.GetDirectoryName(mCursorPath);
            if (!string.IsNullOrEmpty(cursorDir)) Directory.CreateDirectory(cursorDir);

            File.WriteAllText(mCursorPath, CursorVersion + CursorDelimiter + next.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Missing, unreadable, or foreign → 0, because the worst a reset costs is a
        /// re-print.
        /// </summary>
        private int ReadCursor()
        {
            try
            {
                if (!File.Exists(mCursorPath)) return 0;

                string[] fields = File.ReadAllText(mCursorPath).Trim().Split(CursorDelimiter);
                int line;
                if (fields.Length == 2
                    && fields[0] == CursorVersion
                    && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out line)
                    && line >= 0)
                {
                    return line;
                }
            }
            catch (IOException)
            {
                // A transient share violation must not abort the run before it begins.
            }

            return 0;
        }
    }

    /// <summary>
    /// Admits only state changes and periodic wait heartbeats.
    /// <para>
    /// An intent mid-retry journals once per attempt, so unfiltered the mirror would
    /// scroll away the lines it exists to show. Remembering the last line mirrored per
    /// intent is what lets a wait repeat once a day rather than once per poll.
    /// </para>
    /// </summary>
    public sealed class EdcJournalMirrorCadence
    {
        /// <summary>
        /// How long a wait goes unrepeated without a state change — measured against
        /// the line's own <see cref="EdcUploadIntent.TransitionUtc"/>, so a backlog
        /// drained in one burst still heartbeats by the recorded times.
        /// </summary>
        public static readonly TimeSpan WaitHeartbeat = TimeSpan.FromHours(24);

        private sealed class Mirrored
        {
            public EdcUploadIntent Intent;
            public DateTime TransitionUtc;
        }

        private readonly Dictionary<string, Mirrored> mLastMirrored =
            new Dictionary<string, Mirrored>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True when <paramref name="line"/> should be printed; the decision is folded
        /// into the deduper state, so a caller that gets <c>false</c> has nothing to do.
        /// </summary>
        public bool Admit(EdcUploadIntent line, DateTime transitionUtc)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));

            string intentId = line.IntentId ?? string.Empty;
            Mirrored prior;
            if (mLastMirrored.TryGetValue(intentId, out prior)
                && EdcJournalMirrorCadence.IsRepeatWaitCheck(prior.Intent, prior.TransitionUtc, line, transitionUtc))
            {
                return false;
            }

            mLastMirrored[intentId] = new Mirrored { Intent = line, TransitionUtc = transitionUtc };
            return true;
        }

        /// <summary>
        /// True only when the two observations are the <i>same</i> waiting failure seen
        /// again within <see cref="WaitHeartbeat"/>: a changed attempt count, a different
        /// wait message, a moved <c>waitUntilUtc</c>, or a changed fix/tried field all
        /// read as state and print.
        /// </summary>
        public static bool IsRepeatWaitCheck(EdcUploadIntent mirrored, DateTime mirroredUtc, EdcUploadIntent line, DateTime lineUtc)
        {
            if (mirrored == null || line == null) return false;
            if (!IsWaitLine(mirrored) || !IsWaitLine(line)) return false;
            if (mirrored.Attempts != line.Attempts) return false;
            if (!SameWait(mirrored.LastError, line.LastError)) return false;
            if (lineUtc < mirroredUtc) return false;

            return (lineUtc - mirroredUtc) < WaitHeartbeat;
        }

        /// <summary>
        /// A waiting failure: a failed intent whose last error is an enrollment wait.
        /// </summary>
        public static bool IsWaitLine(EdcUploadIntent intent)
        {
            return intent != null
                && intent.Status == EdcUploadStatus.Failed
                && TrialKitLastError.IsEnrollmentWait(intent.LastError);
        }

        // The dedupe compares the message lead and the wait-clause fields.
        public static bool SameWait(string mirroredLastError, string lineLastError)
        {
            return string.Equals(Lead(TrialKitLastError.Message(mirroredLastError)), Lead(TrialKitLastError.Message(lineLastError)), StringComparison.Ordinal)
                && string.Equals(TrialKitLastError.Field(mirroredLastError, "waitUntilUtc"), TrialKitLastError.Field(lineLastError, "waitUntilUtc"), StringComparison.Ordinal)
                && string.Equals(TrialKitLastError.Field(mirroredLastError, "fix"), TrialKitLastError.Field(lineLastError, "fix"), StringComparison.Ordinal)
                && string.Equals(TrialKitLastError.Field(mirroredLastError, "tried"), TrialKitLastError.Field(lineLastError, "tried"), StringComparison.Ordinal);
        }

        // The message up to its first clause break.
        private const string ClauseBreak = " — ";

        private static string Lead(string message)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;

            int clause = message.IndexOf(ClauseBreak, StringComparison.Ordinal);
            return clause < 0 ? message : message.Substring(0, clause);
        }
    }
}
