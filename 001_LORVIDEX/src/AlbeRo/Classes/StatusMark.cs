using System;
using LORVIDEX.Core.Ingest;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The small history mark on the live tower of the current page: a dot and a word saying whether
    /// older images are moving, paused (and why) or done. <see cref="HistoryIndicator"/> feeds it
    /// the view; each page attaches it to its tower canvas. A live tower message hides it until the
    /// next view, so the two never overlap.
    /// </summary>
    public static class StatusMark
    {
        private static readonly object sLock = new object();
        private static WeakReference<Canvas> sCanvas;
        private static Border sMark;
        private static TextBlock sText;
        private static Ellipse sDot;
        private static HistoryStatusView sView = HistoryStatusView.Quiet;

        /// <summary>Moves the mark to this page's tower canvas and shows the last view there.</summary>
        public static void AttachTo(Canvas canvas)
        {
            if (canvas == null)
                return;
            Border mark = EnsureMark();
            Panel oldParent = mark.Parent as Panel;
            if (oldParent != null && !ReferenceEquals(oldParent, canvas))
                oldParent.Children.Remove(mark);
            if (!canvas.Children.Contains(mark))
                canvas.Children.Add(mark);
            lock (sLock)
            {
                sCanvas = new WeakReference<Canvas>(canvas);
            }
            Apply(sView);
        }

        /// <summary>Shows the history view on the attached mark (from any thread).</summary>
        public static void Show(HistoryStatusView view)
        {
            lock (sLock)
            {
                sView = view ?? HistoryStatusView.Quiet;
            }
            Canvas canvas = AttachedCanvas();
            if (canvas == null)
                return;
            if (canvas.Dispatcher.HasThreadAccess)
                Apply(sView);
            else
                _ = canvas.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => Apply(sView));
        }

        /// <summary>A live message took the tower: the mark steps aside until the next view.</summary>
        public static void NoteLiveMessage()
        {
            if (sMark != null && AttachedCanvas() != null && AttachedCanvas().Dispatcher.HasThreadAccess)
                sMark.Visibility = Visibility.Collapsed;
        }

        private static Canvas AttachedCanvas()
        {
            lock (sLock)
            {
                Canvas canvas;
                return sCanvas != null && sCanvas.TryGetTarget(out canvas) ? canvas : null;
            }
        }

        private static Border EnsureMark()
        {
            if (sMark != null)
                return sMark;
            sDot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            sText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(sDot);
            row.Children.Add(sText);
            sMark = new Border { Child = row, Padding = new Thickness(4, 2, 4, 2), Visibility = Visibility.Collapsed };
            return sMark;
        }

        private static void Apply(HistoryStatusView view)
        {
            if (sMark == null)
                return;
            bool quiet = view == null || view.Kind == HistoryStatusKind.Quiet || string.IsNullOrEmpty(view.Headline);
            sMark.Visibility = quiet ? Visibility.Collapsed : Visibility.Visible;
            if (quiet)
                return;
            sText.Text = view.Headline;
            sDot.Fill = new SolidColorBrush(view.Orbit ? Windows.UI.Colors.SeaGreen : Windows.UI.Colors.Goldenrod);
            ToolTipService.SetToolTip(sMark, string.IsNullOrEmpty(view.Tooltip) ? view.Sentence : view.Tooltip);
        }
    }
}
