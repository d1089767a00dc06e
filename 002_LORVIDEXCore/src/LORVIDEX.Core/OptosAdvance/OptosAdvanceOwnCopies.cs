using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// What THIS PC has copied for OptosAdvance, remembered beside the plan so the catch-up
    /// can tell "the cloud's list lags" from "another PC copied this visit".
    /// At most <see cref="MaxEntries"/> visits are kept; the least recently touched goes first.
    /// </summary>
    public sealed partial class OptosAdvanceOwnCopies
    {
        public const int MaxEntries = 32;
        private const string Header = "optosadvance-own-copies v1";
        private readonly object mLock = new object();
        private readonly Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private long mTouch;

        public int Count { get { lock (mLock) return mEntries.Count; } }

        /// <summary>
        /// A copy of one selected visit went through plan + paste to completion.
        /// personKey / visitKey are the AU's own keys for the two.
        /// </summary>
        public void Note(string personKey, string visitKey, DateTime capturedLocal, long copiedUtcTicks)
        {
            if (string.IsNullOrEmpty(personKey)) return;

            string p = Token(personKey), v = Token(visitKey ?? string.Empty);
            string key = p + "/" + v;
            lock (mLock)
            {
                Entry e;
                if (!mEntries.TryGetValue(key, out e))
                {
                    // First copy of this visit on this PC: its entry is dated by `capturedLocal`'s
                    // day and `copiedUtcTicks`. Later copies raise the count and freshen the
                    // visit's place in the bound.
                    e = new Entry { Person = p, Visit = v, Day = DayOf(capturedLocal), FirstUtcTicks = copiedUtcTicks };
                    mEntries[key] = e;
                }
                e.Count++;
                e.FirstUtcTicks = Math.Min(e.FirstUtcTicks, copiedUtcTicks);
                e.Touched = ++mTouch;
                Trim();
            }
        }

        /// <summary>Did THIS PC copy this visit through to completion.</summary>
        public bool HasCopiedVisit(string personKey, string visitKey)
        {
            if (string.IsNullOrEmpty(personKey)) return false;
            string key = Token(personKey) + "/" + Token(visitKey ?? string.Empty);
            lock (mLock)
                return mEntries.ContainsKey(key);
        }

        /// <summary>
        /// How many copies of this person's visits on this calendar day THIS PC noted before the
        /// cloud list was read at <paramref name="factsReadUtcTicks"/>.
        /// The number is what gets ADDED to the cloud's own count for such a day.
        /// </summary>
        public int CopiedOnDayBefore(string personKey, DateTime capturedLocal, long factsReadUtcTicks)
        {
            if (string.IsNullOrEmpty(personKey)) return 0;
            string p = Token(personKey);
            int day = DayOf(capturedLocal);
            int n = 0;
            lock (mLock)
                foreach (Entry e in mEntries.Values)
                    if (e.Day == day && e.FirstUtcTicks < factsReadUtcTicks && string.Equals(e.Person, p, StringComparison.Ordinal))
                        n += e.Count;
            return n;
        }

        public string Serialize()
        {
            var sb = new StringBuilder(Header);
            lock (mLock)
                foreach (Entry e in mEntries.Values.OrderBy(e => e.Touched))
                    sb.Append('\n').Append(e.Person).Append('\t').Append(e.Visit)
                      .Append('\t').Append(e.Day.ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(e.Count.ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(e.FirstUtcTicks.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>An unparseable file means no memory, never no answer.</summary>
        public static OptosAdvanceOwnCopies Parse(string text)
        {
            var set = new OptosAdvanceOwnCopies();
            if (string.IsNullOrEmpty(text)) return set;

            string[] lines = text.Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].Trim(), Header, StringComparison.Ordinal))
                return set;

            lock (set.mLock)
            {
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] f = lines[i].Trim().Split('\t');
                    int day, count;
                    long ticks;
                    if (f.Length == 5
                        && f[0].Length > 0 && f[1].Length > 0
                        && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)
                        && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                        && long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                        && count > 0)
                    {
                        set.mEntries[f[0] + "/" + f[1]] = new Entry { Person = f[0], Visit = f[1], Day = day, Count = count, FirstUtcTicks = ticks, Touched = ++set.mTouch };
                    }
                }
                set.Trim();
            }
            return set;
        }

        private void Trim()
        {
            while (mEntries.Count > MaxEntries)
            {
                string drop = null;
                long oldest = long.MaxValue;
                foreach (KeyValuePair<string, Entry> kv in mEntries)
                    if (kv.Value.Touched < oldest) { oldest = kv.Value.Touched; drop = kv.Key; }
                mEntries.Remove(drop);
            }
        }

        private static int DayOf(DateTime capturedLocal)
        {
            return capturedLocal.Year * 10000 + capturedLocal.Month * 100 + capturedLocal.Day;
        }

        private static string Token(string value)
        {
            using (var hash = SHA256.Create())
            {
                byte[] d = hash.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    sb.Append(d[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private sealed class Entry
        {
            internal string Person;   // first 16 hex digits of the SHA-256 of the key
            internal string Visit;
            internal int Day;
            internal int Count;
            internal long FirstUtcTicks;
            internal long Touched;
        }
    }
}
