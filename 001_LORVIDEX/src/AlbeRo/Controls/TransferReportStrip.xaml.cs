using System;
using LORVIDEX.Core.Transfers;
using AlbeRo.Classes;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo.Controls
{
    /// <summary>The unification report as a home-page banner: the report's headline and
    /// proportion bar, with a button that opens <see cref="TransferReportPage"/>.
    /// </summary>
    public sealed partial class TransferReportStrip : UserControl
    {
        public TransferReportStrip()
        {
            this.InitializeComponent();
        }

        /// <summary>Sets the headline column's width and the minimum width of the column
        /// holding the button.
        /// </summary>
        internal void SetColumns(double nameWidth, double answerMinWidth)
        {
            this.NameColumn.Width = new GridLength(nameWidth);
            this.AnswerColumn.MinWidth = answerMinWidth;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                UnificationReport report = TransferReportHost.Current();
                this.HeadlineText.Text = report.Headline ?? string.Empty;
                this.BarHost.Child = report.OnDevices > 0
                    ? Bar(this.Resources, report.InUnified, report.Waiting, report.OnDevices, 6)
                    : null;
            }
            catch (Exception ex)
            {
                // The banner failing must cost the home page nothing else.
                App.LogTelemetry("Transfer report strip failed", ex);
                this.HeadlineText.Text = string.Empty;
            }
        }

        /// <summary>The proportion bar: the unified and waiting counts are parts of a shared
        /// track, the rest of the total is left empty, and a part with a count keeps a minimum
        /// width however small its share. Zero or negative counts are no parts at all; the
        /// outer corners of the parts that are shown are rounded.
        /// </summary>
        internal static FrameworkElement Bar(ResourceDictionary styles, int inUnified, int waiting, int total, double height)
        {
            inUnified = Math.Max(0, inUnified);
            waiting = Math.Max(0, waiting);
            int elsewhere = Math.Max(0, total - inUnified - waiting);
            double radius = height / 2;

            Grid parts = new Grid();
            int column = 0;
            Border first = null, last = null;
            if (inUnified > 0)
            {
                last = first = Part(parts, column++, inUnified, (Style)styles["BarIn"]);
            }
            if (waiting > 0)
            {
                last = Part(parts, column++, waiting, (Style)styles["BarWaiting"]);
                first = first ?? last;
            }
            if (elsewhere > 0)
            {
                parts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(elsewhere, GridUnitType.Star) });
            }

            if (first != null && first == last)
            {
                first.CornerRadius = new CornerRadius(radius);
            }
            else if (first != null)
            {
                first.CornerRadius = new CornerRadius(radius, 0, 0, radius);
                last.CornerRadius = new CornerRadius(0, radius, radius, 0);
            }

            return new Border
            {
                Style = (Style)styles["BarTrack"],
                Height = height,
                CornerRadius = new CornerRadius(radius),
                Child = parts
            };
        }

        private static Border Part(Grid parts, int column, int count, Style style)
        {
            parts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(count, GridUnitType.Star), MinWidth = 4 });
            Border bar = new Border { Style = style };
            Grid.SetColumn(bar, column);
            parts.Children.Add(bar);
            return bar;
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject ancestor = this;
            while (ancestor != null && !(ancestor is Page))
            {
                ancestor = VisualTreeHelper.GetParent(ancestor);
            }
            Frame frame = (ancestor as Page)?.Frame;
            frame?.Navigate(typeof(TransferReportPage));
        }
    }
}
