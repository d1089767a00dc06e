using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// One page's place on a document's canvas. Coordinates count image pixels from the
    /// canvas' top-left corner.
    /// </summary>
    public sealed class DocumentPagePlacement
    {
        public DocumentPagePlacement(int pageIndex, int x, int y, int width, int height)
        {
            PageIndex = pageIndex;
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int PageIndex { get; }

        public int X { get; }

        public int Y { get; }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>
    /// How a multi-page report's pages are arranged into one document: side by side for two pages;
    /// stacked for three or more. Pure values.
    /// </summary>
    public sealed class DocumentPagePlan
    {
        public DocumentPagePlan(string arrangement, int canvasWidth, int canvasHeight,
            IReadOnlyList<DocumentPagePlacement> pages, int totalPageCount)
        {
            Arrangement = arrangement;
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            Pages = pages;
            TotalPageCount = totalPageCount;
        }

        public string Arrangement { get; }

        public int CanvasWidth { get; }

        public int CanvasHeight { get; }

        public IReadOnlyList<DocumentPagePlacement> Pages { get; }

        // The report's page count; Pages holds at most DocumentPageLayout.MaxPages of them.
        public int TotalPageCount { get; }

        // Some pages were dropped for the cap.
        public bool Truncated => Pages.Count < TotalPageCount;

        // A log-safe note: pages used of the report's, layout, canvas size.
        public string Describe()
        {
            return Pages.Count + " of " + TotalPageCount + " pages " + Arrangement + ", "
                + CanvasWidth + "x" + CanvasHeight;
        }
    }

    /// <summary>
    /// The bounded canvas policy: up to eight pages per document, each long side
    /// capped at 2200 px; the finished canvas capped at 16000 px and about 20 megapixels. Pure
    /// geometry so both sides and the tests agree.
    /// </summary>
    public static class DocumentPageLayout
    {
        public const int MaxPages = 8;
        public const int MaxPageLongSide = 2200;
        public const int MaxCanvasLongSide = 16000;
        public const long MaxCanvasPixels = 20000000;

        public const string SideBySide = "side-by-side";
        public const string Stacked = "stacked";

        // Pure: the canvas for these pages (image pixel sizes in page order), or null when the test is
        // not a multi-page report. Each page scales down (never up) so its long side fits the cap; the
        // canvas then bounds the same way. Pages past MaxPages are not placed; the plan says how many
        // came in and how many the report had.
        public static DocumentPagePlan Arrange(IReadOnlyList<double> widths, IReadOnlyList<double> heights,
            int totalPageCount)
        {
            if (widths == null || heights == null || totalPageCount < 2) return null;
            int n = Math.Min(Math.Min(widths.Count, heights.Count), Math.Min(totalPageCount, MaxPages));
            if (n < 2) return null;
            var w = new int[n];
            var h = new int[n];
            for (int i = 0; i < n; i++)
            {
                double width = widths[i];
                double height = heights[i];
                if (!IsUsable(width) || !IsUsable(height)) return null;
                double scale = Math.Min(1.0, MaxPageLongSide / Math.Max(width, height));
                w[i] = Math.Max(1, (int)Math.Round(width * scale));
                h[i] = Math.Max(1, (int)Math.Round(height * scale));
            }
            string arrangement = n == 2 ? SideBySide : Stacked;
            DocumentPagePlan plan = Place(arrangement, w, h, totalPageCount);
            long longSide = Math.Max(plan.CanvasWidth, plan.CanvasHeight);
            long pixels = (long)plan.CanvasWidth * plan.CanvasHeight;
            if (longSide <= MaxCanvasLongSide && pixels <= MaxCanvasPixels) return plan;

            double shrink = Math.Min(
                (double)MaxCanvasLongSide / longSide,
                Math.Sqrt((double)MaxCanvasPixels / pixels));
            for (int i = 0; i < n; i++)
            {
                w[i] = Math.Max(1, (int)Math.Floor(w[i] * shrink));
                h[i] = Math.Max(1, (int)Math.Floor(h[i] * shrink));
            }
            return Place(arrangement, w, h, totalPageCount);
        }

        static bool IsUsable(double value)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        static DocumentPagePlan Place(string arrangement, int[] widths, int[] heights, int totalPageCount)
        {
            int n = widths.Length;
            var pages = new List<DocumentPagePlacement>(n);
            int canvasWidth = 0;
            int canvasHeight = 0;
            if (arrangement == SideBySide)
            {
                int x = 0;
                for (int i = 0; i < n; i++)
                {
                    pages.Add(new DocumentPagePlacement(i, x, 0, widths[i], heights[i]));
                    x += widths[i];
                    canvasHeight = Math.Max(canvasHeight, heights[i]);
                }
                canvasWidth = x;
            }
            else
            {
                for (int i = 0; i < n; i++) canvasWidth = Math.Max(canvasWidth, widths[i]);
                int y = 0;
                for (int i = 0; i < n; i++)
                {
                    pages.Add(new DocumentPagePlacement(i, (canvasWidth - widths[i]) / 2, y, widths[i], heights[i]));
                    y += heights[i];
                }
                canvasHeight = y;
            }
            return new DocumentPagePlan(arrangement, canvasWidth, canvasHeight, pages, totalPageCount);
        }
    }
}
