/*
 * Holds data types for the connection queue view, made up of public fields with defaults and no
 * behaviour of their own. QueueEntry is the shape that QueueEventWords fills for each event group.
 * The other types describe queue kinds, a query's filters and limits, the display lines, and a
 * result with its counts and device list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Connections
{
    public sealed class QueueEntry
    {
        public long WhenUtcTicks;

        /// <summary>
        /// The builders set this for failures, refusals, quarantine, partial confirmations, and
        /// warnings on non-background entries.
        /// </summary>
        public bool Look;

        public object Tag;

        public string Kind = "";

        public string Who = "";

        public string What = "";

        public string Extra = "";

        public string Beside = "";

        public string Device = "";

        public string State = "";

        /// <summary>
        /// The builders form this from a kind prefix plus device and wording; non-background plain
        /// entries leave it empty.
        /// </summary>
        public string FoldKey = "";

        public string ChildWho = "";

        public string ChildWhat = "";

        /// <summary>
        /// The image, confirmation and check builders set this to 1, and PlainEntry keeps the
        /// default of 1.
        /// </summary>
        public int Weight = 1;

        public string Raw = "";
    }

    public sealed class QueueKind
    {
        public string Key = "";

        public string Title = "";

        /// <summary>
        /// A composite format string whose single placeholder takes a number.
        /// </summary>
        public string FoldWords = "{0} times";

        public Func<int, int, string> Note;

        public bool CountMembers;

        public string EmptyWords = "";

        public bool ByName;
    }

    public sealed class QueueQuery
    {
        public bool TodayOnly;

        public string Text = "";

        public string Kind = "";

        public string Device = "";

        /// <summary>
        /// Defaults to 50 unless the caller sets another value.
        /// </summary>
        public int Limit = 50;

        /// <summary>
        /// Uses ordinal comparison, so the keys are case-sensitive.
        /// </summary>
        public HashSet<string> Open = new HashSet<string>(StringComparer.Ordinal);
    }

    public sealed class QueueLine
    {
        /// <summary>
        /// These five values are the ones LineKind can hold; a new line defaults to Entry.
        /// </summary>
        public const string Group = "group";
        public const string Entry = "entry";
        public const string Fold = "fold";
        public const string Child = "child";
        public const string Note = "note";

        public long WhenUtcTicks;

        public bool Look;

        public bool IsOpen;

        public QueueEntry Source;

        public string LineKind = Entry;

        public string Kind = "";

        public string Who = "";

        public string What = "";

        public string Extra = "";

        public string Beside = "";

        public string State = "";

        public string OpenKey = "";
    }

    public sealed class QueueResult
    {
        public int AllCount;

        public int Matched;

        public int Shown;

        public List<QueueLine> Lines = new List<QueueLine>();

        /// <summary>
        /// Keys are compared ordinally, so kind keys that differ only in case are counted
        /// separately.
        /// </summary>
        public Dictionary<string, int> KindCounts =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public List<string> Devices = new List<string>();
    }
}
