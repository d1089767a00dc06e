using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// The JSON spelling shared by the segmentation sidecar and its manifests.
    /// </summary>
    public static class SegmentationSidecar
    {
        /// <summary>A JSON number, culture-free and round-trippable; null for NaN and infinities.</summary>
        public static string Num(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return "null";
            }
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>A JSON string literal, quotes included.</summary>
        public static string Quote(string value)
        {
            if (value == null)
            {
                return "null";
            }
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>The sidecar's format version.</summary>
        public const int Version = 1;

        /// <summary>
        /// The sidecar's JSON: the volume's geometry and, per layer, where its surface sits in
        /// <see cref="ToBinary(SegmentationLayerSet)"/> (little-endian float32, frame-major,
        /// NaN where there is no depth).
        /// </summary>
        public static string ToJson(SegmentationLayerSet layers)
        {
            if (layers == null) throw new ArgumentNullException(nameof(layers));
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"version\": ").Append(Version.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"source\": ").Append(Quote(layers.SourceFileName)).Append(",\n");
            sb.Append("  \"laterality\": ").Append(Quote(layers.Laterality)).Append(",\n");
            sb.Append("  \"octGuid\": ").Append(Quote(layers.OctGuid)).Append(",\n");
            sb.Append("  \"fundusGuid\": ").Append(Quote(layers.FundusGuid)).Append(",\n");
            sb.Append("  \"frames\": ").Append(layers.FrameCount.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"width\": ").Append(layers.Width.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"height\": ").Append(layers.VolumeHeight.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"axialMm\": ").Append(Num(layers.AxialMm)).Append(",\n");
            sb.Append("  \"lateralMm\": ").Append(Num(layers.LateralMm)).Append(",\n");
            sb.Append("  \"integerSamples\": ").Append(layers.IntegerSamples ? "true" : "false").Append(",\n");
            sb.Append("  \"binary\": { \"type\": \"float32le\", \"order\": \"layer,frame,column\", \"missing\": \"NaN\" },\n");
            sb.Append("  \"layers\": [");
            long offset = 0;
            for (int i = 0; i < layers.Layers.Count; i++)
            {
                SegmentationLayer layer = layers.Layers[i];
                int count = layer.Values == null ? 0 : layer.Values.Length;
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("    { \"name\": ").Append(Quote(layer.Name))
                    .Append(", \"frames\": ").Append(layer.Frames.ToString(CultureInfo.InvariantCulture))
                    .Append(", \"width\": ").Append(layer.Width.ToString(CultureInfo.InvariantCulture))
                    .Append(", \"offset\": ").Append(offset.ToString(CultureInfo.InvariantCulture))
                    .Append(", \"count\": ").Append(count.ToString(CultureInfo.InvariantCulture)).Append(" }");
                offset += 4L * count;
            }
            sb.Append(layers.Layers.Count == 0 ? "],\n" : "\n  ],\n");
            sb.Append("  \"description\": {");
            for (int i = 0; i < layers.Description.Count; i++)
            {
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("    ").Append(Quote(layers.Description[i].Key)).Append(": ").Append(Quote(layers.Description[i].Value));
            }
            sb.Append(layers.Description.Count == 0 ? "}\n" : "\n  }\n");
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Every layer's surface, in order, as little-endian float32 values.</summary>
        public static byte[] ToBinary(SegmentationLayerSet layers)
        {
            if (layers == null) throw new ArgumentNullException(nameof(layers));
            long total = 0;
            foreach (SegmentationLayer layer in layers.Layers)
                total += layer.Values == null ? 0 : layer.Values.Length;
            var bytes = new byte[4 * total];
            int at = 0;
            foreach (SegmentationLayer layer in layers.Layers)
            {
                if (layer.Values == null) continue;
                foreach (float value in layer.Values)
                {
                    System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(at, 4), value);
                    at += 4;
                }
            }
            return bytes;
        }

        /// <summary>The sidecar JSON of a Topcon file's contours (see <see cref="FromFda"/>).</summary>
        public static string ToJson(FdaFile fda, string sourceName)
        {
            return ToJson(FromFda(fda, sourceName));
        }

        /// <summary>The sidecar binary of a Topcon file's contours (see <see cref="FromFda"/>).</summary>
        public static byte[] ToBinary(FdaFile fda)
        {
            return ToBinary(FromFda(fda, null));
        }

        /// <summary>
        /// A Topcon file's contours in the shared shape: one layer per contour, named by
        /// <see cref="FdaLayerNames"/>, depths measured from the top, NaN where the file has none.
        /// </summary>
        public static SegmentationLayerSet FromFda(FdaFile fda, string sourceName)
        {
            if (fda == null) throw new ArgumentNullException(nameof(fda));
            int volumeHeight = fda.Volume != null ? fda.Volume.Height : 0;
            double[] spacing = fda.PixelSpacingMm;
            var set = new SegmentationLayerSet
            {
                VolumeHeight = volumeHeight,
                AxialMm = spacing[0],
                LateralMm = spacing[1],
                Laterality = fda.Capture != null ? fda.Capture.Laterality : null,
                SourceFileName = sourceName,
                IntegerSamples = true
            };
            set.Description.Add(new KeyValuePair<string, string>("source", "topcon-fda"));
            foreach (FdaContour contour in fda.Contours ?? new FdaContour[0])
            {
                if (contour == null || contour.BottomReferenced == null) continue;
                ushort[] bottom = contour.BottomReferenced;
                ushort[] top = contour.TopReferenced(volumeHeight);
                var values = new float[bottom.Length];
                for (int i = 0; i < values.Length; i++)
                    values[i] = bottom[i] == FdaContour.NoValueSentinel ? float.NaN : top[i];
                string name = FdaLayerNames.Resolve(contour.Id);
                set.Layers.Add(new SegmentationLayer(name, contour.Height, contour.Width, values));
                set.Description.Add(new KeyValuePair<string, string>(name, contour.LayerName ?? contour.Id ?? string.Empty));
                if (set.FrameCount == 0) set.FrameCount = contour.Height;
                if (set.Width == 0) set.Width = contour.Width;
            }
            return set;
        }
    }
}
