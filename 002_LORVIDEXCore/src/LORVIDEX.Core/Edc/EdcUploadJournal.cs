using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// The connector's in-flight upload journal: one <see cref="EdcUploadIntent"/> per line as JSON, lines starting with '#' are comments.
    /// </summary>
    public sealed class EdcUploadJournal
    {
        private static readonly object sWriteLock = new object();

        public EdcUploadJournal(string journalPath)
        {
            if (string.IsNullOrWhiteSpace(journalPath)) throw new ArgumentException("Journal path is required.", nameof(journalPath));
            JournalPath = journalPath;
        }

        /// <summary>The journal file: one intent per line, appended, never rewritten.</summary>
        public string JournalPath { get; }

        /// <summary>
        /// Records the intent's new state as one more line; the newest line of an intent is its current state.
        /// </summary>
        public void Append(EdcUploadIntent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (string.IsNullOrEmpty(intent.IntentId)) throw new ArgumentException("The intent has no id.", nameof(intent));
            if (!intent.TransitionUtc.HasValue || intent.JournaledTransitionUtc == intent.TransitionUtc) intent.TransitionUtc = DateTime.UtcNow;
            intent.JournaledTransitionUtc = intent.TransitionUtc;
            string line = JsonConvert.SerializeObject(intent, Formatting.None);
            lock (sWriteLock)
            {
                string folder = Path.GetDirectoryName(JournalPath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.AppendAllText(JournalPath, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// The current state of every intent: the last line recorded for each id, in the order the ids first appeared.
        /// </summary>
        public List<EdcUploadIntent> ReadCurrent()
        {
            List<EdcUploadIntent> current = new List<EdcUploadIntent>();
            string[] lines;
            lock (sWriteLock)
            {
                if (!File.Exists(JournalPath)) return current;
                lines = File.ReadAllLines(JournalPath);
            }
            Dictionary<string, int> slot = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                EdcUploadIntent intent = DecodeLine(line);
                if (intent == null) continue;
                intent.JournaledTransitionUtc = intent.TransitionUtc;
                if (slot.TryGetValue(intent.IntentId, out int index)) current[index] = intent;
                else
                {
                    slot[intent.IntentId] = current.Count;
                    current.Add(intent);
                }
            }
            return current;
        }

        /// <summary>
        /// The intent one journal line holds, or null for a blank, comment or torn line.
        /// </summary>
        public static EdcUploadIntent DecodeLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            string text = line.Trim();
            if (!text.StartsWith("{", StringComparison.Ordinal)) return null;
            try
            {
                EdcUploadIntent intent = JsonConvert.DeserializeObject<EdcUploadIntent>(text);
                if (intent == null || string.IsNullOrEmpty(intent.IntentId)) return null;
                return intent;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
