using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Connections
{
    /// <summary>
    /// One kind of queue entry the panel lists under its own heading. Each entry appears once, grouped by its kind
    /// and ordered by name or recency.
    /// </summary>
    public sealed class QueueKind
    {
        /// <summary>The key entries of this kind carry.</summary>
        public string Key;
        /// <summary>The heading shown for this kind.</summary>
        public string Title;
        /// <summary>Whether repeats of one person fold into one line.</summary>
        public bool Fold;
        /// <summary>True: the kind's count is its entries; false: its folded lines.</summary>
        public bool CountMembers;
        /// <summary>True: sorted by name; false: newest first.</summary>
        public bool ByName;
        /// <summary>The heading's own words, given the entry count and the total weight.</summary>
        public Func<int, int, string> Note;
        /// <summary>Shown when nothing is listed and no filter is set: "Nobody in ER."</summary>
        public string EmptyWords = string.Empty;
        /// <summary>The folded line's own words, "{0}" filled with how many the person carries: "Walk-In ({0})".</summary>
        public string FoldWords = string.Empty;
        /// <summary>The device key that picks which note mode works this kind; several kinds can share one.</summary>
        public string NoteDevice = string.Empty;
    }

    /// <summary>One aggregated entry handed to the lens, already parsed.</summary>
    public sealed class QueueEntry
    {
        public string Device = string.Empty;
        public string Kind = string.Empty;
        public string Who = string.Empty;
        public string State = string.Empty;
        public string What = string.Empty;
        public string Extra = string.Empty;
        public string Beside = string.Empty;
        public string FoldKey = string.Empty;
        public string Raw = string.Empty;
        public long WhenUtcTicks;
        public long RecordId;
        /// <summary>The person's newest record.</summary>
        public long PersonRecordId;
        public int Weight;
        public bool Look;
        public object Tag;

        /// <summary>The sub-line label and value shown when a folded line is open.</summary>
        public string ChildWho = string.Empty;
        public string ChildWhat = string.Empty;

        public QueueEntry()
        {
        }

        public QueueEntry(string device, string kind, string who, string what, string extra, string beside,
                          string foldKey, long whenUtcTicks, int weight, bool look)
        {
            Device = device; Kind = kind; Who = who; What = what; Extra = extra; Beside = beside;
            FoldKey = foldKey; WhenUtcTicks = whenUtcTicks; Weight = weight; Look = look;
        }
    }

    /// <summary>What the filter dialog hands the lens: one combined text, a kind, a device and two switches.</summary>
    public sealed class QueueQuery
    {
        public string Text = string.Empty;
        /// <summary>A kind KEY to show; empty = every kind.</summary>
        public string Kind = string.Empty;
        /// <summary>Show only entries that arrived on the local today.</summary>
        public bool TodayOnly;
        /// <summary>Show only this one computer/department (case-insensitive); empty = all computers.</summary>
        public string Device = string.Empty;
        /// <summary>How many lines, across every kind, may appear at all.</summary>
        public int Limit = 200;
        /// <summary>Fold keys whose expanded view the caller keeps open; every other folded line is collapsed.</summary>
        public System.Collections.Generic.IList<string> Open;
    }

    /// <summary>One rendered row.</summary>
    public sealed class QueueLine
    {
        /// <summary>"group" (a kind's heading row), "fold", "entry", "child" (a sub-line of the expanded fold), "note".</summary>
        public string LineKind = string.Empty;
        public string Kind = string.Empty;
        public string Who = string.Empty;
        public string What = string.Empty;
        public string Extra = string.Empty;
        public string Beside = string.Empty;
        public string OpenKey = string.Empty;
        public string State = string.Empty;
        public long WhenUtcTicks;
        public long Watch;
        public bool Look;
        public bool IsOpen;
        /// <summary>The entry the row stands for (null on a group/note row).</summary>
        public QueueEntry Source;
    }

    /// <summary>The result the lens hands back: the rendered rows, the devices and the counts.</summary>
    public sealed class QueueResult
    {
        public System.Collections.Generic.List<QueueLine> Lines = new System.Collections.Generic.List<QueueLine>();
        public System.Collections.Generic.List<string> Devices = new System.Collections.Generic.List<string>();
        /// <summary>Count per kind after the filter.</summary>
        public System.Collections.Generic.Dictionary<string, int> KindCounts =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
        public int AllCount;
        public int Matched;
        public int Shown;
    }

    /// <summary>
    /// The pure lens the queue list is drawn through. Takes the aggregated entries, the kind definitions and a
    /// query; yields the rendered rows. The local UTC offset is passed in, so no clock is read here.
    /// </summary>
    public static class QueueLens
    {
        public static QueueResult Apply(IList<QueueEntry> entries, IList<QueueKind> kinds, QueueQuery query,
                                        long nowUtcTicks, TimeSpan localOffset)
        {
            QueueResult result = new QueueResult();
            entries = entries ?? new QueueEntry[0];
            kinds = kinds ?? new QueueKind[0];
            query = query ?? new QueueQuery();

            // The distinct devices, case-insensitive, ascending.
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (QueueEntry entry in entries)
            {
                if (entry != null && !string.IsNullOrWhiteSpace(entry.Device)) names.Add(entry.Device.Trim());
            }
            result.Devices.AddRange(names);

            string[] words = (query.Text ?? string.Empty).Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<QueueLine> notes = new List<QueueLine>();
            long today = LocalDay(nowUtcTicks, localOffset);
            int capacity = Math.Max(1, query.Limit);

            foreach (QueueKind kind in kinds)
            {
                if (kind == null) continue;

                // The filter first: it changes THIS kind's own count and therefore its own heading.
                List<QueueEntry> kept = new List<QueueEntry>();
                foreach (QueueEntry entry in entries)
                {
                    if (entry == null || !string.Equals(entry.Kind, kind.Key, StringComparison.Ordinal)) continue;
                    if (!string.IsNullOrEmpty(query.Device) &&
                        !string.Equals((entry.Device ?? string.Empty).Trim(), query.Device, StringComparison.OrdinalIgnoreCase)) continue;
                    if (query.TodayOnly && !(entry.WhenUtcTicks > 0 && LocalDay(entry.WhenUtcTicks, localOffset) == today)) continue;
                    if (HasWords(entry, words)) kept.Add(entry);
                }

                List<List<QueueEntry>> folds = FoldAndSort(kept, kind);
                int count = kind.CountMembers ? kept.Count : folds.Count;
                result.KindCounts[kind.Key] = count;
                result.AllCount += count;

                bool pick = string.IsNullOrEmpty(query.Kind) || string.Equals(query.Kind, kind.Key, StringComparison.Ordinal);
                if (!pick) continue;
                result.Matched += folds.Count;
                if (folds.Count == 0)
                {
                    if (!string.IsNullOrEmpty(kind.EmptyWords) && words.Length == 0 && string.IsNullOrEmpty(query.Device) && !query.TodayOnly)
                    {
                        notes.Add(new QueueLine { LineKind = "group", Kind = kind.Key, Who = kind.Title });
                        notes.Add(new QueueLine { LineKind = "note", Kind = kind.Key, What = kind.EmptyWords });
                    }
                    continue;
                }
                if (capacity <= 0) continue;

                int weight = 0;
                foreach (QueueEntry entry in kept) weight += Math.Max(1, entry.Weight);
                result.Lines.Add(new QueueLine { LineKind = "group", Kind = kind.Key, Who = kind.Title,
                                                 What = kind.Note != null ? (kind.Note(kept.Count, weight) ?? string.Empty) : string.Empty });
                foreach (List<QueueEntry> members in folds)
                {
                    if (capacity <= 0) break;
                    capacity--;
                    result.Shown++;
                    if (members.Count == 1)
                    {
                        result.Lines.Add(LineOf(members[0], "entry", kind.Key));
                        continue;
                    }
                    QueueLine fold = FoldLine(members, kind);
                    fold.IsOpen = query.Open != null && query.Open.Contains(fold.OpenKey);
                    result.Lines.Add(fold);
                    if (!fold.IsOpen) continue;
                    foreach (QueueEntry member in members)
                    {
                        QueueLine child = LineOf(member, "child", kind.Key);
                        child.Who = string.IsNullOrEmpty(member.ChildWho) ? member.Who : member.ChildWho;
                        child.What = string.IsNullOrEmpty(member.ChildWhat) ? member.What : member.ChildWhat;
                        child.Extra = string.Empty;
                        child.Beside = string.Empty;
                        result.Lines.Add(child);
                    }
                }
            }
            result.Lines.AddRange(notes);
            return result;
        }

        /// <summary>Groups entries sharing a fold key, sorts each group, then sorts the groups.</summary>
        private static List<List<QueueEntry>> FoldAndSort(List<QueueEntry> kept, QueueKind kind)
        {
            List<List<QueueEntry>> folds = new List<List<QueueEntry>>();
            Dictionary<string, List<QueueEntry>> byKey = new Dictionary<string, List<QueueEntry>>(StringComparer.Ordinal);
            foreach (QueueEntry entry in kept)
            {
                string key = kind.Fold ? (entry.FoldKey ?? string.Empty) : string.Empty;
                List<QueueEntry> members;
                if (key.Length > 0 && byKey.TryGetValue(key, out members)) { members.Add(entry); continue; }
                members = new List<QueueEntry> { entry };
                folds.Add(members);
                if (key.Length > 0) byKey[key] = members;
            }
            foreach (List<QueueEntry> members in folds)
                members.Sort(delegate (QueueEntry a, QueueEntry b) { return Compare(a, b, kind.ByName); });
            folds.Sort(delegate (List<QueueEntry> a, List<QueueEntry> b)
            {
                return kind.ByName ? Compare(a[0], b[0], true) : CompareNewest(Newest(a), Newest(b), a[0], b[0]);
            });
            return folds;
        }

        /// <summary>Name ascending (case-insensitive), then the child label or text; or newest first with name as the tie-break.</summary>
        private static int Compare(QueueEntry a, QueueEntry b, bool byName)
        {
            if (!byName) return CompareNewest(a.WhenUtcTicks, b.WhenUtcTicks, a, b);
            int byWho = string.Compare(a.Who, b.Who, StringComparison.OrdinalIgnoreCase);
            if (byWho != 0) return byWho;
            return string.Compare(string.IsNullOrEmpty(a.ChildWho) ? a.What : a.ChildWho,
                                  string.IsNullOrEmpty(b.ChildWho) ? b.What : b.ChildWho, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Newest first, then name.</summary>
        private static int CompareNewest(long whenA, long whenB, QueueEntry a, QueueEntry b)
        {
            int byWhen = whenB.CompareTo(whenA);
            if (byWhen != 0) return byWhen;
            int byWho = string.Compare(a.Who, b.Who, StringComparison.OrdinalIgnoreCase);
            return byWho != 0 ? byWho : string.Compare(a.What, b.What, StringComparison.OrdinalIgnoreCase);
        }

        private static long Newest(List<QueueEntry> members)
        {
            long newest = 0;
            foreach (QueueEntry member in members) newest = Math.Max(newest, member.WhenUtcTicks);
            return newest;
        }

        private static QueueLine LineOf(QueueEntry entry, string lineKind, string kind)
        {
            return new QueueLine
            {
                LineKind = lineKind, Kind = kind,
                Who = entry.Who ?? string.Empty, What = entry.What ?? string.Empty,
                Extra = entry.Extra ?? string.Empty, Beside = entry.Beside ?? string.Empty,
                WhenUtcTicks = entry.WhenUtcTicks, State = entry.State ?? string.Empty, Look = entry.Look,
                Source = entry
            };
        }

        /// <summary>One line for a group: the count is appended to Extra, and a field every member shares is kept, otherwise left empty.</summary>
        private static QueueLine FoldLine(List<QueueEntry> members, QueueKind kind)
        {
            QueueEntry first = members[0];
            bool allSameWhat = true, allSameExtra = true, allSameBeside = true, allSameState = true;
            bool look = false;
            foreach (QueueEntry member in members)
            {
                allSameWhat &= string.Equals(member.What, first.What, StringComparison.Ordinal);
                allSameExtra &= string.Equals(member.Extra, first.Extra, StringComparison.Ordinal);
                allSameBeside &= string.Equals(member.Beside, first.Beside, StringComparison.Ordinal);
                allSameState &= string.Equals(member.State, first.State, StringComparison.Ordinal);
                look |= member.Look;
            }
            return new QueueLine
            {
                LineKind = "fold", Kind = kind.Key,
                Who = first.Who ?? string.Empty,
                What = allSameWhat ? (first.What ?? string.Empty) : string.Empty,
                Extra = (allSameExtra && !string.IsNullOrEmpty(first.Extra) ? first.Extra + ", " : string.Empty)
                      + string.Format(string.IsNullOrEmpty(kind.FoldWords) ? "{0}" : kind.FoldWords, members.Count),
                Beside = allSameBeside ? (first.Beside ?? string.Empty) : string.Empty,
                WhenUtcTicks = Newest(members),
                State = allSameState ? (first.State ?? string.Empty) : string.Empty,
                Look = look,
                OpenKey = kind.Key + "|" + first.FoldKey,
                Source = first
            };
        }

        /// <summary>Every word appears somewhere in the entry's text, case-insensitive.</summary>
        private static bool HasWords(QueueEntry entry, string[] words)
        {
            if (words.Length == 0) return true;
            string haystack = string.Join("\n", entry.Who, entry.What, entry.Extra, entry.Beside,
                                          entry.Device, entry.ChildWho, entry.ChildWhat, entry.State, entry.Raw);
            foreach (string word in words)
                if (haystack.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private static long LocalDay(long utcTicks, TimeSpan localOffset)
        {
            long local = utcTicks + localOffset.Ticks;
            return local <= 0 ? 0 : local / TimeSpan.TicksPerDay;
        }

        /// <summary>"Today 11:20 AM" / "Jun 8, 11:20 AM".</summary>
        public static string WhenWords(long whenUtcTicks, long nowUtcTicks, TimeSpan localOffset)
        {
            if (whenUtcTicks <= 0) return string.Empty;
            long local = whenUtcTicks + localOffset.Ticks;
            DateTime when;
            if (local <= 0 || local > DateTime.MaxValue.Ticks) return string.Empty;
            when = new DateTime(local, DateTimeKind.Unspecified);
            string time = when.ToString("h:mm tt", CultureInfo.InvariantCulture);
            if (LocalDay(whenUtcTicks, localOffset) == LocalDay(nowUtcTicks, localOffset)) return "Today " + time;
            return when.ToString("MMM d", CultureInfo.InvariantCulture) + ", " + time;
        }
    }
}
