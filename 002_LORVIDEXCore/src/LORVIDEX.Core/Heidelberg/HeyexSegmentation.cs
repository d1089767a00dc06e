using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Heidelberg segmentation reading: decides when a series carries real per-A-scan boundaries and
    /// turns them into the platform's shared <see cref="LORVIDEX.Core.Topcon.SegmentationLayerSet"/>.
    /// </summary>
    public static class HeyexSegmentation
    {
        /// <summary>Description key naming the manufacturer.</summary>
        public const string SourceKey = "source";

        /// <summary>The <see cref="SourceKey"/> value for HEYEX series.</summary>
        public const string Source = "Heidelberg HEYEX 1";

        /// <summary>
        /// Default lateral scale, in millimetres per degree, used to convert
        /// <see cref="HeyexBscanMeta.WidthDegrees"/> into millimetres.
        /// </summary>
        public const double DefaultDegreesToMm = 0.2896;

        /// <summary>
        /// True when <paramref name="series"/> carries at least one layer row that is not all invalid.
        /// </summary>
        public static bool HasComputedLayers(HeyexSeries series)
        {
            if (series == null) throw new ArgumentNullException("series");
            foreach (HeyexLayerRow row in series.Layers)
                if (!row.IsAllInvalid) return true;
            return false;
        }

        /// <summary>
        /// Lateral (horizontal) scale for a series, in millimetres per pixel.
        ///
        /// Computed from <see cref="HeyexBscanMeta.WidthDegrees"/> and the image width through
        /// <paramref name="degreesToMm"/>. 0 when there is nothing to compute from.
        /// </summary>
        public static double LateralMmPerPixel(HeyexSeries series, double degreesToMm)
        {
            if (series == null) throw new ArgumentNullException("series");
            if (series.Bscans.Count == 0) return 0;

            HeyexBscanMeta meta = series.Bscans[0].Meta;
            double width = meta.ImageSizeWidth > 0 ? meta.ImageSizeWidth : (meta.SizeX > 0 ? meta.SizeX : 0);
            if (!(width > 0)) return 0;

            return meta.WidthDegrees * degreesToMm / width;
        }

        /// <summary>
        /// Builds the shared structure for a series using <see cref="DefaultDegreesToMm"/>. Equivalent to
        /// the full overload with Guids and file name left unstated.
        /// </summary>
        public static LORVIDEX.Core.Topcon.SegmentationLayerSet FromSeries(HeyexSeries series)
        {
            return FromSeries(series, LateralMmPerPixel(series, DefaultDegreesToMm), null, null, null);
        }

        /// <summary>
        /// Builds the shared structure for a series: one layer per layer id, frames in
        /// <see cref="HeyexFrameOrder"/> order, values missing where no row supplies them.
        ///
        /// <paramref name="lateralMm"/> is passed in rather than computed here.
        /// </summary>
        public static LORVIDEX.Core.Topcon.SegmentationLayerSet FromSeries(HeyexSeries series, double lateralMm,
            string octGuid, string fundusGuid, string sourceFileName)
        {
            if (series == null) throw new ArgumentNullException("series");

            IReadOnlyList<HeyexBscan> frames = HeyexFrameOrder.Frames(series);
            int frameCount = frames.Count;

            // Slice id per frame — the join key into every layer row — and frame shape.
            var sliceToFrame = new Dictionary<int, int>(frameCount);
            int height = 0, width = 0;
            for (int i = 0; i < frameCount; i++)
            {
                HeyexBscanMeta m = frames[i].Meta;
                if (m.SliceId >= 0 && !sliceToFrame.ContainsKey(m.SliceId)) sliceToFrame[m.SliceId] = i;
                if (height == 0 && m.SizeY > 0) height = (int)m.SizeY;
                if (width == 0 && m.SizeX > 0) width = (int)m.SizeX;
            }

            // Layer ids in ascending order, each with its rows.
            var byLayer = new SortedDictionary<int, List<HeyexLayerRow>>();
            foreach (HeyexLayerRow row in series.Layers)
            {
                List<HeyexLayerRow> rows;
                if (!byLayer.TryGetValue(row.LayerId, out rows))
                {
                    rows = new List<HeyexLayerRow>();
                    byLayer[row.LayerId] = rows;
                }
                rows.Add(row);
            }

            int rowWidth = 0;
            foreach (var kvp in byLayer)
                foreach (HeyexLayerRow row in kvp.Value)
                    if (row.Width > rowWidth) rowWidth = row.Width;

            var result = new LORVIDEX.Core.Topcon.SegmentationLayerSet
            {
                FrameCount = frameCount,
                Width = width > 0 ? width : rowWidth,
                VolumeHeight = height,
                AxialMm = frameCount > 0 ? series.Bscans[0].Meta.ScaleY : 0f,
                LateralMm = lateralMm,
                Laterality = series.Eye,
                SourceFileName = sourceFileName,
                OctGuid = octGuid,
                FundusGuid = fundusGuid,
                IntegerSamples = false
            };
            result.Description.Add(new KeyValuePair<string, string>(SourceKey, Source));

            if (frameCount == 0 || rowWidth == 0) return result;

            // One surface per layer id, in ascending order.
            foreach (var kvp in byLayer)
            {
                var values = new float[frameCount * rowWidth];
                for (int i = 0; i < values.Length; i++) values[i] = float.NaN;

                bool any = false;
                foreach (HeyexLayerRow row in kvp.Value)
                {
                    int frame;
                    if (!sliceToFrame.TryGetValue(row.SliceId, out frame)) continue;

                    int n = Math.Min(row.Width, rowWidth);
                    int o = frame * rowWidth;
                    for (int x = 0; x < n && x < row.Depth.Length; x++)
                    {
                        float d = row.Depth[x];
                        if (float.IsNaN(d)) continue;

                        values[o + x] = d;
                        any = true;
                    }
                }

                // A layer with no value anywhere has nothing to say.
                if (!any) continue;

                string name = HeyexLayerNames.Resolve(kvp.Key);
                result.Layers.Add(new LORVIDEX.Core.Topcon.SegmentationLayer(name, frameCount, rowWidth, values));
                result.Description.Add(new KeyValuePair<string, string>(name, Describe(name)));
            }
            return result;
        }

        /// <summary>Readable description of a layer name; an unknown name falls back to "HEYEX layer" plus the name.</summary>
        public static string Describe(string layerName)
        {
            for (int i = 0; i < LayerDescriptions.Length; i++)
                if (string.Equals(LayerDescriptions[i].Key, layerName, StringComparison.Ordinal))
                    return LayerDescriptions[i].Value;
            return "HEYEX layer " + layerName;
        }

        /// <summary>
        /// Layer name to description, matched exactly by <see cref="Describe"/>.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] LayerDescriptions = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("ILM", "Internal Limiting Membrane"),
            new KeyValuePair<string, string>("BM", "Bruch's Membrane"),
            new KeyValuePair<string, string>("RNFL", "Retinal Nerve Fiber Layer (outer boundary)"),
            new KeyValuePair<string, string>("GCL", "Ganglion Cell Layer (outer boundary)"),
            new KeyValuePair<string, string>("IPL", "Inner Plexiform Layer (outer boundary)"),
            new KeyValuePair<string, string>("INL", "Inner Nuclear Layer (outer boundary)"),
            new KeyValuePair<string, string>("OPL", "Outer Plexiform Layer (outer boundary)"),
            new KeyValuePair<string, string>("ONL", "Outer Nuclear Layer (outer boundary)"),
            new KeyValuePair<string, string>("ELM", "External Limiting Membrane"),
            new KeyValuePair<string, string>("IOS", "Inner / Outer photoreceptor Segment boundary"),
            new KeyValuePair<string, string>("OPT", "Outer Photoreceptor Tips"),
            new KeyValuePair<string, string>("CHO", "Choroid (outer boundary)"),
            new KeyValuePair<string, string>("VIT", "Vitreous boundary"),
            new KeyValuePair<string, string>("ANT", "Anterior boundary"),
            new KeyValuePair<string, string>("PR1", "Photoreceptor layer 1"),
            new KeyValuePair<string, string>("PR2", "Photoreceptor layer 2"),
            new KeyValuePair<string, string>("RPE", "Retinal Pigment Epithelium")
        };
    }
}
