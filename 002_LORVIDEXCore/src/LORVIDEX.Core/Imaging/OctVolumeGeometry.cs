using System;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Axial, lateral and inter-B-scan pitch of an OCT cube. Values are
    /// millimetres; missing or invalid values are kept as null.
    /// </summary>
    public sealed class OctVolumeGeometry
    {
        public OctVolumeGeometry(
            double? axialMillimetersPerSample,
            double? lateralMillimetersPerSample,
            double? interBscanMillimeters,
            OctVolumeGeometrySource source)
        {
            Source = source;
            if (source == OctVolumeGeometrySource.Unavailable)
            {
                return;
            }

            AxialMillimetersPerSample =
                Sanitize(axialMillimetersPerSample);
            LateralMillimetersPerSample =
                Sanitize(lateralMillimetersPerSample);
            InterBscanMillimeters = Sanitize(interBscanMillimeters);
        }

        public double? AxialMillimetersPerSample { get; }
        public double? LateralMillimetersPerSample { get; }
        public double? InterBscanMillimeters { get; }
        public OctVolumeGeometrySource Source { get; }

        /// <summary>
        /// True only when the axial, lateral and inter-B-scan pitches are all
        /// available.
        /// </summary>
        public bool IsComplete =>
            AxialMillimetersPerSample.HasValue &&
            LateralMillimetersPerSample.HasValue &&
            InterBscanMillimeters.HasValue;

        /// <summary>
        /// Full B-scan width in millimetres: count times the lateral pitch
        /// where available, otherwise null.
        /// </summary>
        public double? LateralExtentMillimeters(int width) =>
            ExtentFromCount(width, LateralMillimetersPerSample);

        /// <summary>
        /// Full B-scan height in millimetres under the same condition.
        /// </summary>
        public double? AxialExtentMillimeters(int height) =>
            ExtentFromCount(height, AxialMillimetersPerSample);

        /// <summary>
        /// Extent across frames from the inter-B-scan pitch, otherwise null.
        /// </summary>
        public double? FrameExtentMillimeters(int frames) =>
            ExtentFromCount(frames, InterBscanMillimeters);

        private static double? Sanitize(double? spacing)
        {
            if (!spacing.HasValue || double.IsNaN(spacing.Value) ||
                double.IsInfinity(spacing.Value) || spacing.Value <= 0.0)
            {
                return null;
            }
            return spacing;
        }

        private static double? ExtentFromCount(int count, double? spacing)
        {
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (!spacing.HasValue)
            {
                return null;
            }

            return count * spacing.Value;
        }

        public static OctVolumeGeometry Unavailable { get; } = new OctVolumeGeometry(
            null, null, null, OctVolumeGeometrySource.Unavailable);
    }
}
