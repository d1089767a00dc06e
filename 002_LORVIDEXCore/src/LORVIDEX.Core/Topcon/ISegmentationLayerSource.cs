/*
 * Read-only contract for segmentation data: volume geometry and identifiers, then per-layer sizes
 * and samples fetched by layer, frame and column.
 */
using System.Collections.Generic;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>A volume's segmentation layers, as read from the device's file.</summary>
    public interface ISegmentationLayerSource
    {
        int FrameCount { get; }

        int Width { get; }

        int VolumeHeight { get; }

        double AxialMm { get; }

        double LateralMm { get; }

        string Laterality { get; }

        string SourceFileName { get; }

        string OctGuid { get; }

        string FundusGuid { get; }

        int LayerCount { get; }

        string LayerName(int layer);

        /// <summary>
        /// A layer reports its own frame and column counts apart from FrameCount and Width, so
        /// these may differ from the volume's.
        /// </summary>
        int LayerFrames(int layer);

        int LayerWidth(int layer);

        float Sample(int layer, int frame, int column);

        bool IntegerSamples { get; }

        bool BinaryFramesReversed { get; }

        IReadOnlyList<KeyValuePair<string, string>> Description { get; }
    }
}
