using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlbeRo.Classes
{
    /// <summary>
    /// One batch of a connector's history lines (its stages and the files it holds back), written to the
    /// connector's own log in the diagnostics folder when committed. Used from a worker thread; never throws.
    /// </summary>
    internal sealed class HistorySend
    {
        private readonly List<string> mQueued = new List<string>();

        /// <summary>Whether the diagnostics log can take lines.</summary>
        public bool Configured
        {
            get
            {
                try
                {
                    return App.DiagnosticLog != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>Queues one stage line.</summary>
        public void RecordConnectorStage(string stage, string detail)
        {
            mQueued.Add("stage=" + (stage ?? string.Empty) + " detail=" + Flat(detail));
        }

        /// <summary>Queues the line that says a file is held back, and why.</summary>
        public void EnqueueOnHold(string fileName, string why)
        {
            mQueued.Add("stage=held file=" + Flat(fileName) + " why=" + Flat(why));
        }

        /// <summary>
        /// Writes the queued lines to <paramref name="logName"/>.log, each cut at
        /// <paramref name="maxLineChars"/> characters, and empties the batch. False when the log refused one.
        /// </summary>
        public bool CommitQueuedWrites(string logName, string stage, int maxLineChars)
        {
            bool written = true;
            try
            {
                string stamp = "[" + DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture) + "] ";
                foreach (string queued in mQueued)
                {
                    string line = stamp + queued;
                    if (maxLineChars > 0 && line.Length > maxLineChars)
                        line = line.Substring(0, maxLineChars);
                    written &= App.DiagnosticLog.Enqueue((logName ?? stage ?? "connector") + ".log", line + Environment.NewLine);
                }
            }
            catch
            {
                written = false;
            }
            mQueued.Clear();
            return written;
        }

        private static string Flat(string text)
        {
            return (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
