using System;
using AlbeRo.ViewModels;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;

namespace AlbeRo.Controls
{
    /// <summary>
    /// Selects the row template from LineKind: groups, entry rows, child rows,
    /// note/context rows.
    /// </summary>
    public sealed class QueueLineTemplateSelector : DataTemplateSelector
    {
        public DataTemplate GroupTemplate { get; set; }
        public DataTemplate EntryTemplate { get; set; }
        public DataTemplate ChildTemplate { get; set; }
        public DataTemplate EventTemplate { get; set; }
        public DataTemplate EventChildTemplate { get; set; }
        public DataTemplate NoteTemplate { get; set; }

        protected override DataTemplate SelectTemplateCore(object item)
        {
            QueueDisplayRow row = item as QueueDisplayRow;
            string kind = row != null ? row.LineKind : null;
            if (string.Equals(kind, "group", StringComparison.Ordinal))
            {
                return GroupTemplate;
            }

            // Rows without decisions use the event templates when those are set.
            bool hasDecisions = row != null && row.HasDecisions;
            if (string.Equals(kind, "child", StringComparison.Ordinal))
            {
                return !hasDecisions && EventChildTemplate != null ? EventChildTemplate : ChildTemplate;
            }

            if (string.Equals(kind, "note", StringComparison.Ordinal))
            {
                return NoteTemplate;
            }

            return !hasDecisions && EventTemplate != null ? EventTemplate : EntryTemplate;
        }

        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
        {
            return SelectTemplateCore(item);
        }
    }

    /// <summary>
    /// A reconciliation decision attempted from a queue row. Tag is the
    /// row's underlying item; Action is the request action: match, create,
    /// or dismiss.
    /// </summary>
    public sealed class QueueDecisionEventArgs : EventArgs
    {
        public QueueDecisionEventArgs(object tag, string action)
        {
            Tag = tag;
            Action = action;
        }

        public object Tag { get; }

        public string Action { get; }
    }

    /// <summary>
    /// The queue stream: a search/filter toolbar over a list of rows in
    /// distinguishable categories, with foldable groups.
    /// </summary>
    public sealed partial class QueueList : UserControl
    {
        private bool mStacked;

        public QueueList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when the operator attempts a reconciliation decision on a row.
        /// The app subscribes and acts on it; this control writes nothing itself.
        /// </summary>
        public event EventHandler<QueueDecisionEventArgs> Decision;

        /// <summary>
        /// Prefix for automation ids of this control's UIA surface (list,
        /// search box, filters, show-more, footer), so more than one hosting
        /// tab or rail in a window never duplicates an id.
        /// </summary>
        private string mIdPrefix = string.Empty;

        public string IdPrefix
        {
            get { return mIdPrefix; }
            set
            {
                mIdPrefix = value ?? string.Empty;
                AutomationProperties.SetAutomationId(Lines, mIdPrefix + "RowsList");
                AutomationProperties.SetAutomationId(SearchBox, mIdPrefix + "SearchBox");
                AutomationProperties.SetAutomationId(DevicePick, mIdPrefix + "DeviceFilter");
                AutomationProperties.SetAutomationId(DayPick, mIdPrefix + "DayFilter");
                AutomationProperties.SetAutomationId(ShowMoreButton, mIdPrefix + "ShowMoreButton");
                AutomationProperties.SetAutomationId(FooterText, mIdPrefix + "ShownCount");
            }
        }

        private QueueListModel Model
        {
            get { return DataContext as QueueListModel; }
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement el = sender as FrameworkElement;
            QueueListModel model = Model;
            if (el != null && model != null)
            {
                model.SelectKind(el.Tag as string);
            }
        }

        private void Lines_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Rows with an open key toggle open/closed.
            QueueDisplayRow row = e.ClickedItem as QueueDisplayRow;
            QueueListModel model = Model;
            if (row != null && model != null && !string.IsNullOrEmpty(row.OpenKey))
            {
                model.ToggleFold(row.OpenKey);
            }
        }

        private void ShowMore_Click(object sender, RoutedEventArgs e)
        {
            QueueListModel model = Model;
            if (model != null)
            {
                model.ShowMore();
            }
        }

        private void UseMatch_Click(object sender, RoutedEventArgs e)
        {
            RaiseDecision(sender, "match");
        }

        private void NewPatient_Click(object sender, RoutedEventArgs e)
        {
            RaiseDecision(sender, "create");
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            RaiseDecision(sender, "dismiss");
        }

        private void RaiseDecision(object sender, string action)
        {
            FrameworkElement el = sender as FrameworkElement;
            QueueDisplayRow row = el != null ? el.DataContext as QueueDisplayRow : null;
            if (row == null || row.Tag == null)
            {
                return;
            }

            EventHandler<QueueDecisionEventArgs> handler = Decision;
            if (handler != null)
            {
                handler(this, new QueueDecisionEventArgs(row.Tag, action));
            }
        }

        /// <summary>
        /// Narrow views stack the toolbar vertically, search first, then the
        /// chips, then the filters, instead of letting the filter row overflow
        /// horizontally. The budget is the desired widths of the chip row and
        /// filter row plus the fixed columns.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            PlaceTools(e.NewSize.Width);
        }

        private void ChipsHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Chips can arrive after the first arrange: re-measure against the
            // current control width rather than waiting for the next resize.
            PlaceTools(ActualWidth);
        }

        private void PlaceTools(double width)
        {
            try
            {
                // Unconstrained measure gives each row's natural width.
                Size inf = new Size(double.PositiveInfinity, double.PositiveInfinity);
                ChipsHost.Measure(inf);
                Picks.Measure(inf);
                const double FixedColumns = 360 + 56 + 58 + 24;
                double budget = FixedColumns + ChipsHost.DesiredSize.Width + Picks.DesiredSize.Width;
                bool stack = width > 0 && width < budget;
                if (stack == mStacked)
                {
                    return;
                }

                mStacked = stack;
                Grid.SetRow(ChipsHost, stack ? 1 : 0);
                Grid.SetColumn(ChipsHost, stack ? 0 : 1);
                Grid.SetColumnSpan(ChipsHost, stack ? 3 : 1);
                Grid.SetRow(Picks, stack ? 2 : 0);
                Grid.SetColumn(Picks, stack ? 0 : 2);
                Grid.SetColumnSpan(Picks, stack ? 3 : 1);
                SearchBox.Width = stack ? double.NaN : 360;
                SearchBox.HorizontalAlignment = stack
                    ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
                Grid.SetColumnSpan(SearchBox, stack ? 3 : 1);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A status word styled by its kind. The word is the host's Label, or
    /// the kind's default word when the label is blank.
    /// </summary>
    public sealed partial class StatusWord : UserControl
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register("Kind", typeof(Models.StatusKind), typeof(StatusWord),
                new PropertyMetadata(Models.StatusKind.Idle, OnChanged));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(StatusWord),
                new PropertyMetadata(null, OnChanged));

        public StatusWord()
        {
            InitializeComponent();
            Update();
        }

        public Models.StatusKind Kind
        {
            get { return (Models.StatusKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        /// <summary>
        /// The displayed word; when blank the kind's neutral word is used.
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StatusWord sw = (StatusWord)d;
            sw.Update();
        }

        private void Update()
        {
            if (Word == null)
            {
                return;
            }

            try
            {
                Models.StatusKind kind = Kind;
                Style style = (Style)Resources[
                    kind == Models.StatusKind.Warn || kind == Models.StatusKind.Err ? "WordLook"
                    : kind == Models.StatusKind.Idle ? "WordOff" : "WordQuiet"];
                Word.Style = style;
                Word.Text = string.IsNullOrWhiteSpace(Label) ? DefaultLabel(kind) : Label.Trim();
            }
            catch
            {
                Word.Text = string.IsNullOrWhiteSpace(Label) ? "Status" : Label.Trim();
            }
        }

        private static string DefaultLabel(Models.StatusKind kind)
        {
            switch (kind)
            {
                case Models.StatusKind.Ok: return "Healthy";
                case Models.StatusKind.Warn: return "Stale";
                case Models.StatusKind.Err: return "Failed";
                case Models.StatusKind.Pending: return "Pending";
                default: return "Disabled";
            }
        }
    }
}
