/*
 * Builds the queue screen's bound state from a list of queue entries and one mutable QueueQuery.
 * Each setter and command changes the query and then calls Refresh. Refresh runs QueueLens.Apply,
 * rebuilds the device list when its contents change, maps each returned line through RowOf, adds
 * one chip per kind after the "All" chip, and builds a footer. It then compares a text signature
 * of the result with the last drawn one and returns early when they match. Collections are
 * replaced rather than edited, so bindings follow only the PropertyChanged events that Refresh
 * raises.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using LORVIDEX.Core.Connections;
using AlbeRo.Models;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// One chip of the kind strip. Every chip goes through the same selection path; there is no
    /// distinguished "all" filter.
    /// </summary>
    public sealed class QueueKindChip
    {
        /// <summary>
        /// Passed back to SelectKind; Refresh gives the leading "All" chip the empty key.
        /// </summary>
        public string Key { get; set; }
        public string Label { get; set; }
        public string CountText { get; set; }
        /// <summary>
        /// Set by Chip: 1.0 for the active kind, 0.62 for the rest.
        /// </summary>
        public double Opacity { get; set; }
        public FontWeight Weight { get; set; }
        public Visibility UnderlineVisibility { get; set; }
    }

    /// <summary>
    /// One rendered line. Tag carries the review-queue row (or null).
    /// </summary>
    public sealed class QueueDisplayRow
    {
        /// <summary>
        /// "fold", "entry" or "child" as given by the lens, or "note" for the single placeholder
        /// row Refresh adds when no lines come back.
        /// </summary>
        public string LineKind { get; set; }
        public string Who { get; set; }
        public string What { get; set; }
        public string Extra { get; set; }
        public string Beside { get; set; }
        public string When { get; set; }
        public string IconGlyph { get; set; }
        public Visibility IconVisibility { get; set; }
        public Visibility IconLookVisibility { get; set; }
        /// <summary>
        /// Review when the line is marked Look, otherwise Unknown.
        /// </summary>
        public StatusKind StateKind { get; set; }
        public string StateLabel { get; set; }
        public Visibility StateVisibility { get; set; }
        public Visibility ActionsVisibility { get; set; }
        /// <summary>
        /// True only for navigable rows whose review-queue row has a candidate.
        /// </summary>
        public bool CanUseMatch { get; set; }
        public bool HasDecisions { get; set; }
        public string ChevronGlyph { get; set; }
        public Visibility ChevronVisibility { get; set; }
        /// <summary>
        /// Non-empty only on fold rows; this value is what ToggleFold expects.
        /// </summary>
        public string OpenKey { get; set; }
        /// <summary>
        /// Source text for entry and child lines; empty for folds, notes and lines without a
        /// source.
        /// </summary>
        public string Raw { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Built in RowOf by joining the non-blank visible parts with ". ".
        /// </summary>
        public string SpokenName { get; set; }

        /// <summary>
        /// Drives the accessible name when a bare row is focused.
        /// </summary>
        public override string ToString()
        {
            return SpokenName ?? string.Empty;
        }
    }

    /// <summary>
    /// The queue screen's model over one queue. Filtering and sorting live in
    /// LORVIDEX.Core.Connections.QueueLens; this class turns the lens's answer into bound rows.
    /// </summary>
    public sealed class QueueListModel : INotifyPropertyChanged
    {
        public const string AllDevices = "All devices";
        public const string AnyDay = "Any day";
        public const string Today = "Today";

        /// <summary>
        /// One page of lines; Show more grows the limit by this.
        /// </summary>
        private const int PageSize = 50;

        private readonly IList<QueueKind> mKinds;
        private readonly IDictionary<string, string> mGlyphs;
        /// <summary>
        /// The single question handed to QueueLens.Apply. Every filter change resets Limit to one
        /// page, so a new question starts from page one.
        /// </summary>
        private readonly QueueQuery mQuery = new() { Limit = PageSize };
        private IList<QueueEntry> mEntries = new List<QueueEntry>();
        private string mSearchText = string.Empty;
        private string mSelectedDevice = AllDevices;
        private string mSelectedDay = AnyDay;
        /// <summary>What is drawn, so a refresh that answers the same question changes nothing.</summary>
        private string mDrawn = string.Empty;
        /// <summary>
        /// Devices joined with "|", used to skip rebuilding the device list when the lens reports
        /// the same devices.
        /// </summary>
        private string mDevicesDrawn = string.Empty;

        /// <summary>
        /// Null arguments become empty collections. Refresh runs at the end, so Rows holds at least
        /// the placeholder row before anything binds.
        /// </summary>
        public QueueListModel(IList<QueueKind> kinds, IDictionary<string, string> glyphs)
        {
            mKinds = kinds ?? new List<QueueKind>();
            mGlyphs = glyphs ?? new Dictionary<string, string>();
            Rows = new ObservableCollection<QueueDisplayRow>();
            Chips = new ObservableCollection<QueueKindChip>();
            // Holds only the sentinel until the first Refresh replaces it with the lens's devices.
            Devices = new ObservableCollection<string> { AllDevices };
            Days = new ObservableCollection<string> { AnyDay, Today };
            Refresh();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<QueueDisplayRow> Rows { get; private set; }
        public ObservableCollection<QueueKindChip> Chips { get; private set; }
        public ObservableCollection<string> Devices { get; private set; }
        public ObservableCollection<string> Days { get; private set; }
        public string FooterText { get; private set; }
        public string ShowMoreLabel { get; private set; }
        public Visibility ShowMoreVisibility { get; private set; }
        public Visibility FooterVisibility { get; private set; }

        public string SearchText
        {
            get { return mSearchText; }
            set
            {
                // Null is treated as empty, so clearing the box compares equal to the starting
                // value and does not refresh.
                value = value ?? string.Empty;
                if (string.Equals(mSearchText, value, StringComparison.Ordinal)) { return; }
                mSearchText = value;
                mQuery.Text = value;
                mQuery.Limit = PageSize;
                Raise("SearchText");
                Refresh();
            }
        }

        public string SelectedDevice
        {
            get { return mSelectedDevice; }
            set
            {
                if (value == null || string.Equals(mSelectedDevice, value, StringComparison.Ordinal)) { return; }
                mSelectedDevice = value;
                // The AllDevices sentinel becomes an empty Device, which Refresh's filtered check
                // counts as no device filter.
                mQuery.Device = string.Equals(value, AllDevices, StringComparison.Ordinal)
                    ? string.Empty : value;
                mQuery.Limit = PageSize;
                Raise("SelectedDevice");
                Refresh();
            }
        }

        public string SelectedDay
        {
            get { return mSelectedDay; }
            set
            {
                if (value == null || string.Equals(mSelectedDay, value, StringComparison.Ordinal)) { return; }
                mSelectedDay = value;
                // Only the exact Today string sets TodayOnly; AnyDay, or any other non-null
                // choice, clears it.
                mQuery.TodayOnly = string.Equals(value, Today, StringComparison.Ordinal);
                mQuery.Limit = PageSize;
                Raise("SelectedDay");
                Refresh();
            }
        }

        /// <summary>Replaces the queue's entries and redraws to the current question.</summary>
        public void SetEntries(IList<QueueEntry> entries)
        {
            mEntries = entries ?? new List<QueueEntry>();
            Refresh();
        }

        /// <summary>Selects a lens by key; the empty key is "everything"; re-selecting changes nothing.</summary>
        public void SelectKind(string key)
        {
            key = key ?? string.Empty;
            // An unchanged kind returns here, so the current page limit survives a repeated click.
            if (string.Equals(mQuery.Kind, key, StringComparison.Ordinal)) { return; }
            mQuery.Kind = key;
            mQuery.Limit = PageSize;
            Refresh();
        }

        public void ToggleFold(string openKey)
        {
            if (string.IsNullOrEmpty(openKey)) { return; }
            // Open acts as a toggle set: Remove fails when the key is absent, and then the key is
            // added. Limit is left alone, so folding keeps the pages already shown.
            if (!mQuery.Open.Remove(openKey)) { mQuery.Open.Add(openKey); }
            Refresh();
        }

        public void ShowMore()
        {
            // Grows 50, 100, 150 and so on, and only drops back to 50 when a filter setter or
            // SelectKind runs.
            mQuery.Limit += PageSize;
            Refresh();
        }

        private void Refresh()
        {
            // Captured once, so both Apply calls and every WhenWords call in RowOf use the same
            // instant and offset.
            DateTimeOffset now = DateTimeOffset.Now;
            QueueResult result = QueueLens.Apply(mEntries, mKinds, mQuery, now.UtcTicks, now.Offset);

            string devices = string.Join("|", result.Devices);
            if (!string.Equals(devices, mDevicesDrawn, StringComparison.Ordinal))
            {
                mDevicesDrawn = devices;
                // A fresh collection always starts with the sentinel, then lists the lens's
                // devices in the order given.
                var list = new ObservableCollection<string> { AllDevices };
                foreach (string device in result.Devices) { list.Add(device); }
                Devices = list;
                Raise("Devices");
                if (!list.Contains(mSelectedDevice)) // The selected device left the queue: fall back to all.
                {
                    mSelectedDevice = AllDevices;
                    mQuery.Device = string.Empty;
                    // The first result was filtered by a device that no longer exists, so the
                    // query is asked again without it.
                    result = QueueLens.Apply(mEntries, mKinds, mQuery, now.UtcTicks, now.Offset);
                }
                // Raised whenever the list is replaced, even if the choice is kept, so the bound
                // selector re-reads it against the new items.
                Raise("SelectedDevice");
            }

            var rows = new List<QueueDisplayRow>();
            foreach (QueueLine line in result.Lines) { rows.Add(RowOf(line, now)); }

            // Decides only the placeholder wording. Whitespace-only search text does not count as
            // a filter.
            bool filtered = !string.IsNullOrWhiteSpace(mQuery.Text) || !string.IsNullOrEmpty(mQuery.Device)
                || mQuery.TodayOnly || !string.IsNullOrEmpty(mQuery.Kind);
            if (rows.Count == 0)
            {
                rows.Add(new QueueDisplayRow
                {
                    LineKind = "note",
                    What = filtered ? "Nothing matches" : "Nothing here",
                    SpokenName = filtered ? "Nothing matches" : "Nothing here"
                });
            }

            // The leading chip has the empty key and the lens's total. A kind missing from
            // KindCounts shows 0, because TryGetValue leaves count at its default.
            var chips = new List<QueueKindChip> { Chip(string.Empty, "All", result.AllCount) };
            foreach (QueueKind kind in mKinds)
            {
                int count;
                result.KindCounts.TryGetValue(kind.Key, out count);
                chips.Add(Chip(kind.Key, kind.Title, count));
            }

            // The signature covers each chip's key, count and weight, each row's text fields,
            // chevron, open key and match flag, and the footer. Fields outside it, such as
            // IconGlyph, Raw, Tag or StateKind, cannot trigger a redraw on their own.
            var signature = new StringBuilder();
            foreach (QueueKindChip chip in chips) { signature.Append(chip.Key).Append('=').Append(chip.CountText).Append(chip.Weight.Weight).Append('|'); }
            foreach (QueueDisplayRow row in rows)
            {
                signature.Append(row.LineKind).Append('\t').Append(row.Who).Append('\t')
                    .Append(row.What).Append('\t').Append(row.Extra).Append('\t').Append(row.Beside).Append('\t')
                    .Append(row.When).Append('\t').Append(row.StateLabel).Append('\t')
                    .Append(row.ChevronGlyph).Append('\t').Append(row.OpenKey).Append('\t').Append(row.CanUseMatch).Append('\n');
            }
            // Example: Matched 120 and Shown 50 give "Showing 50 of 120 lines"; Matched 120 and
            // Shown 120 give "Showing all 120 lines"; Matched 30 and Shown 30 give an empty
            // footer.
            string footerText = result.Matched > result.Shown
                ? "Showing " + result.Shown + " of " + result.Matched + " lines"
                : result.Matched > PageSize ? "Showing all " + result.Matched + " lines" : string.Empty;
            signature.Append(footerText);
            string drawn = signature.ToString();
            // An identical answer returns before any collection is replaced or any event is
            // raised.
            if (string.Equals(drawn, mDrawn, StringComparison.Ordinal)) { return; }
            mDrawn = drawn;

            Rows = new ObservableCollection<QueueDisplayRow>(rows);
            Chips = new ObservableCollection<QueueKindChip>(chips);
            FooterText = footerText;
            // Offers at most one page. Example: 120 matched and 50 shown gives 70, capped to 50;
            // 120 matched and 100 shown gives "Show 20 more".
            int more = Math.Min(PageSize, Math.Max(0, result.Matched - result.Shown));
            ShowMoreVisibility = more > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowMoreLabel = "Show " + more + " more";
            // The footer area stays visible if either the button or the footer text has content.
            FooterVisibility = more > 0 || footerText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Events fire only after every property has been assigned, so handlers see a
            // consistent state.
            Raise("FooterVisibility");
            Raise("Rows");
            Raise("Chips");
            Raise("FooterText");
            Raise("ShowMoreVisibility");
            Raise("ShowMoreLabel");
        }

        private QueueKindChip Chip(string key, string label, int count)
        {
            // A null Kind counts as empty, so the "All" chip is active before any kind is
            // selected.
            bool active = string.Equals(mQuery.Kind ?? string.Empty, key, StringComparison.Ordinal);
            return new QueueKindChip
            {
                Key = key,
                Label = label,
                CountText = count.ToString(CultureInfo.CurrentCulture),
                Opacity = active ? 1.0 : 0.62,
                Weight = active ? FontWeights.SemiBold : FontWeights.Normal,
                UnderlineVisibility = active ? Visibility.Visible : Visibility.Collapsed
            };
        }

        /// <summary>
        /// Turns one lens line into a display row, using the line kind to decide which parts
        /// appear.
        /// </summary>
        private QueueDisplayRow RowOf(QueueLine line, DateTimeOffset now)
        {
            bool fold = string.Equals(line.LineKind, "fold", StringComparison.Ordinal);
            bool entry = string.Equals(line.LineKind, "entry", StringComparison.Ordinal);
            bool child = string.Equals(line.LineKind, "child", StringComparison.Ordinal);
            var review = line.Source != null ? line.Source.Tag as PatientReviewQueueRow : null;
            // Navigable rows come from a review-queue row and are entry or child lines. They show
            // actions instead of a state label.
            bool navigable = review != null && (entry || child);
            bool facts = fold || entry;
            // State is shown on fold, entry and child lines that have a state and are not
            // navigable. A fold is also hidden when its source carries a review row.
            bool stateShown = (fold || entry || child) && !navigable
                && !string.IsNullOrEmpty(line.State) && !(fold && review != null);
            string glyph;
            // A kind with no glyph leaves glyph null, which becomes an empty IconGlyph below.
            mGlyphs.TryGetValue(line.Kind ?? string.Empty, out glyph);
            // Child lines carry no time text.
            string when = child ? string.Empty : QueueLens.WhenWords(line.WhenUtcTicks, now.UtcTicks, now.Offset);
            var spoken = new StringBuilder();
            // The state only joins the spoken name when it is drawn. Example: Who "A", What "B",
            // and nothing else gives "A. B".
            foreach (string part in new[] { line.Who, line.What, line.Extra, line.Beside, when, stateShown ? line.State : null })
            {
                if (!string.IsNullOrWhiteSpace(part)) { spoken.Append(spoken.Length > 0 ? ". " : string.Empty).Append(part.Trim()); }
            }
            return new QueueDisplayRow
            {
                LineKind = line.LineKind,
                Who = line.Who,
                What = line.What,
                Extra = line.Extra,
                Beside = line.Beside,
                When = when,
                IconGlyph = glyph ?? string.Empty,
                IconVisibility = facts && !line.Look ? Visibility.Visible : Visibility.Collapsed,
                IconLookVisibility = facts && line.Look ? Visibility.Visible : Visibility.Collapsed,
                StateKind = line.Look ? StatusKind.Review : StatusKind.Unknown,
                StateLabel = line.State,
                StateVisibility = stateShown ? Visibility.Visible : Visibility.Collapsed,
                ActionsVisibility = navigable ? Visibility.Visible : Visibility.Collapsed,
                CanUseMatch = navigable && review.HasCandidate,
                HasDecisions = review != null,
                ChevronGlyph = fold ? (line.IsOpen ? "\uE70E" : "\uE70D") : string.Empty,
                ChevronVisibility = fold ? Visibility.Visible : Visibility.Collapsed,
                OpenKey = fold ? line.OpenKey : string.Empty,
                Raw = line.Source != null && (entry || child) ? line.Source.Raw ?? string.Empty : string.Empty,
                Tag = review,
                SpokenName = spoken.ToString()
            };
        }

        private void Raise(string name)
        {
            // Uses the null-conditional operator, so raising with no subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
