/*
 * Holds an immutable open range of ImageNet5Cursor values, between Low and Top with both ends
 * excluded, that is still to be filled up to a fixed End. Fresh and Restore create the range.
 * RaiseLow and LowerTop narrow it from either side, and Complete collapses it; each returns a new
 * instance and leaves the old one unchanged. ParseOrder turns a text setting into an
 * ImageNet5BackfillOrder.
 */
using System;

namespace LORVIDEX.Core.ImageNet5
{
    public sealed class ImageNet5BackfillSpan
    {
        private ImageNet5BackfillSpan(
            ImageNet5Cursor low,
            ImageNet5Cursor top,
            ImageNet5Cursor end)
        {
            Low = low;
            Top = top;
            End = end;
        }

        public ImageNet5Cursor Low { get; }
        public ImageNet5Cursor Top { get; }
        public ImageNet5Cursor End { get; }
        /// <summary>
        /// The range is done when Low has reached End, or when no cursor lies strictly between Low
        /// and Top. For example, Low 5 and Top 6 gives 6 &lt;= 6, which is done.
        /// </summary>
        public bool Done => Low.CompareTo(End) >= 0 || Top.ToUInt64() <= Low.ToUInt64() + 1UL;

        public static ImageNet5BackfillSpan Fresh(ImageNet5Cursor end)
        {
            if (end == null) throw new ArgumentNullException(nameof(end));
            // Top starts one past End so that End itself is still pending.
            return new ImageNet5BackfillSpan(ImageNet5Cursor.Zero, After(end), end);
        }

        public static ImageNet5BackfillSpan Restore(
            ImageNet5Cursor low,
            ImageNet5Cursor? top,
            ImageNet5Cursor end)
        {
            if (end == null) throw new ArgumentNullException(nameof(end));
            // A stored top that is null or above End + 1 is capped at End + 1. A null low restarts
            // from Zero.
            var absoluteTop = After(end);
            return new ImageNet5BackfillSpan(
                low ?? ImageNet5Cursor.Zero,
                top == null || top.CompareTo(absoluteTop) > 0 ? absoluteTop : top,
                end);
        }

        public bool IsPending(ImageNet5Cursor row)
        {
            // Both bounds are exclusive, so the rows at Low and Top are not pending. A null row is
            // never pending.
            return row != null && row.CompareTo(Low) > 0 && row.CompareTo(Top) < 0;
        }

        public ImageNet5BackfillSpan RaiseLow(ImageNet5Cursor cursor)
        {
            // Max keeps the higher cursor, so Low never moves down.
            return new ImageNet5BackfillSpan(ImageNet5Cursor.Max(Low, cursor), Top, End);
        }

        public ImageNet5BackfillSpan LowerTop(ImageNet5Cursor cursor)
        {
            // A null cursor, or one at or above the current Top, returns this instance unchanged,
            // so Top can only move down.
            return cursor == null || cursor.CompareTo(Top) >= 0
                ? this
                : new ImageNet5BackfillSpan(Low, cursor, End);
        }

        public ImageNet5BackfillSpan Complete()
        {
            // Low = End and Top = End + 1 make Done true.
            return new ImageNet5BackfillSpan(End, After(End), End);
        }

        public static ImageNet5BackfillOrder ParseOrder(string? value)
        {
            // Only "oldest", trimmed and in any case, gives OldestFirst. Null, blank and any other
            // text give NewestFirst.
            return string.Equals((value ?? string.Empty).Trim(), "oldest", StringComparison.OrdinalIgnoreCase)
                ? ImageNet5BackfillOrder.OldestFirst
                : ImageNet5BackfillOrder.NewestFirst;
        }

        public static ImageNet5Cursor After(ImageNet5Cursor cursor)
        {
            if (cursor == null) throw new ArgumentNullException(nameof(cursor));
            var value = cursor.ToUInt64();
            // At ulong.MaxValue the same cursor is returned instead of wrapping to zero. Otherwise
            // the value goes up by one, so 41 becomes 42.
            return value == ulong.MaxValue
                ? cursor
                : ImageNet5Cursor.FromInt64(unchecked((long)value + 1L));
        }
    }
}
