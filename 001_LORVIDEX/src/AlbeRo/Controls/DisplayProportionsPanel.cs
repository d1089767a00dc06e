using LORVIDEX.Core.Imaging;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Controls
{
    /// <summary>A panel that fits each child to the proportions the viewer displays it at:
    /// an Image's stored width is stretched by <see cref="WidthStretch"/>
    /// (LORVIDEX.Core.Imaging.DisplayProportions), and the child is given the box with that
    /// display aspect; a child with no proportions to offer fills the panel.
    /// </summary>
    public sealed class DisplayProportionsPanel : Panel
    {
        /// <summary>The horizontal stretch of the hosted image; 1 where it is not
        /// stretched.
        /// </summary>
        public double WidthStretch
        {
            get { return (double)this.GetValue(WidthStretchProperty); }
            set { this.SetValue(WidthStretchProperty, value); }
        }

        public static readonly DependencyProperty WidthStretchProperty =
            DependencyProperty.Register(nameof(WidthStretch), typeof(double), typeof(DisplayProportionsPanel),
                                        new PropertyMetadata(1d,
                                                             (d, e) => ((UIElement)d).InvalidateMeasure()));

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;
            foreach (UIElement child in this.Children)
            {
                Rect box = ChildBox(child, width, height);
                child.Measure((box.Width > 0 && box.Height > 0)
                                    ? new Size(box.Width, box.Height)
                                    : availableSize);
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in this.Children)
                child.Arrange(ChildBox(child, finalSize.Width, finalSize.Height));
            return finalSize;
        }

        /// <summary>The child's box inside a width × height space, as
        /// <see cref="DisplayProportions.Fit"/> places it for the child's display aspect; the
        /// whole space where the child has no aspect.
        /// </summary>
        private Rect ChildBox(UIElement child, double width, double height)
        {
            double aspect = this.DisplayAspect(child);
            if (aspect <= 0)
                return new Rect(0, 0, width, height);
            DisplayProportions.Fit(width, height, aspect,
                                   out double x, out double y,
                                   out double boxWidth, out double boxHeight);
            return new Rect(x, y, boxWidth, boxHeight);
        }

        /// <summary>The child's display aspect — its stored pixels per row, stretched;
        /// 0 where it has no proportions to offer (no stretch, or nothing to measure).
        /// </summary>
        private double DisplayAspect(UIElement child)
        {
            double stretch = this.WidthStretch;
            if (stretch == 1 || !(stretch > 0) || double.IsInfinity(stretch))
                return 0;
            BitmapSource strip = (child as Image)?.Source as BitmapSource;
            if (strip == null || strip.PixelWidth <= 0 || strip.PixelHeight <= 0)
                return 0;
            return strip.PixelWidth * stretch / strip.PixelHeight;
        }
    }
}
