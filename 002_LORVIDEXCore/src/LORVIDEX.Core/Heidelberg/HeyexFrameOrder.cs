using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Display order of a series' B-scans: ascending by the midpoint of the
    /// start and end y. The sort is stable, so equal keys keep the order of
    /// <see cref="HeyexSeries.Bscans"/>.
    /// </summary>
    public static class HeyexFrameOrder
    {
        public static IReadOnlyList<HeyexBscan> Frames(HeyexSeries series)
        {
            if (series == null) throw new ArgumentNullException(nameof(series));

            var frames = new List<HeyexBscan>(series.Bscans);
            for (int i = 1; i < frames.Count; i++)
            {
                HeyexBscan current = frames[i];
                double key = MidY(current);
                int j = i - 1;
                while (j >= 0 && MidY(frames[j]) > key)
                {
                    frames[j + 1] = frames[j];
                    j--;
                }
                frames[j + 1] = current;
            }
            return frames.AsReadOnly();
        }

        /// <summary>For each frame in display order, its index in <see cref="HeyexSeries.Bscans"/>.</summary>
        public static int[] SourceIndexByFrame(HeyexSeries series)
        {
            IReadOnlyList<HeyexBscan> frames = Frames(series);
            var indices = new int[frames.Count];
            for (int i = 0; i < frames.Count; i++)
            {
                indices[i] = IndexOf(series.Bscans, frames[i]);
            }
            return indices;
        }

        private static double MidY(HeyexBscan bscan)
        {
            HeyexBscanMeta meta = bscan.Meta;
            return (meta.StartY + meta.EndY) / 2d;
        }

        private static int IndexOf(IReadOnlyList<HeyexBscan> list, HeyexBscan item)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item)) return i;
            }
            return -1;
        }
    }
}
