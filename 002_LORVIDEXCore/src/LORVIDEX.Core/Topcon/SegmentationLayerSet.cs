using System.Collections.Generic;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// A volume's segmentation layers in the platform's shared shape, whichever device they
    /// came from: one surface per layer, a depth per frame and A-scan, NaN where there is none.
    /// </summary>
    public sealed class SegmentationLayerSet
    {
        public int FrameCount { get; set; }

        /// <summary>A-scans per frame.</summary>
        public int Width { get; set; }

        /// <summary>Samples per A-scan.</summary>
        public int VolumeHeight { get; set; }

        /// <summary>Millimetres per axial sample.</summary>
        public double AxialMm { get; set; }

        /// <summary>Millimetres per A-scan.</summary>
        public double LateralMm { get; set; }

        public string Laterality { get; set; }

        public string SourceFileName { get; set; }

        public string OctGuid { get; set; }

        public string FundusGuid { get; set; }

        /// <summary>True when every depth is a whole sample index.</summary>
        public bool IntegerSamples { get; set; }

        public List<SegmentationLayer> Layers { get; } = new List<SegmentationLayer>();

        /// <summary>How many layers the set holds.</summary>
        public int LayerCount => Layers.Count;

        /// <summary>Free key/value notes: the source, then one description per layer name.</summary>
        public List<KeyValuePair<string, string>> Description { get; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>One boundary surface: <see cref="Values"/>[frame * Width + column], NaN where missing.</summary>
    public sealed class SegmentationLayer
    {
        public SegmentationLayer(string name, int frames, int width, float[] values)
        {
            Name = name;
            Frames = frames;
            Width = width;
            Values = values;
        }

        public string Name { get; }

        public int Frames { get; }

        public int Width { get; }

        public float[] Values { get; }
    }
}
