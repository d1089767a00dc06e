/*
 * Wraps a flat byte array as a three-dimensional OCT stack and reads single voxels from it. The
 * constructors require positive dimensions and an array length equal to frames × height × width.
 * Sample bounds-checks each coordinate and indexes with frame outermost and lateral innermost,
 * with Height as the depth extent and Width as the lateral extent. The array is stored as given,
 * not copied, so later writes by the caller show through.
 */
using System;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// A single-byte uncompressed greyscale OCT cube. Voxels are contiguous:
    /// frame, depth, then lateral. Optional physical geometry is carried
    /// separately; missing values stay null.
    /// </summary>
    public sealed class OctVolume
    {
        /// <summary>
        /// Convenience overload that pairs the voxels with OctVolumeGeometry.Unavailable.
        /// </summary>
        public OctVolume(int frames, int width, int height, byte[] voxels)
            : this(frames, width, height, voxels, OctVolumeGeometry.Unavailable)
        {
        }

        public OctVolume(
            int frames, int width, int height, byte[] voxels,
            OctVolumeGeometry geometry)
        {
            if (frames <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frames));
            }
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width));
            }
            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height));
            }
            if (voxels == null)
            {
                throw new ArgumentNullException(nameof(voxels));
            }
            if (geometry == null)
            {
                throw new ArgumentNullException(nameof(geometry));
            }

            long expectedLength;
            try
            {
                // The product is formed as a long in checked arithmetic so large dimensions cannot
                // wrap; overflow and a product above int.MaxValue are both reported against
                // voxels.
                expectedLength = checked((long)frames * height * width);
            }
            catch (OverflowException)
            {
                throw new ArgumentOutOfRangeException(nameof(voxels));
            }
            if (expectedLength > int.MaxValue || voxels.Length != expectedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(voxels));
            }

            Frames = frames;
            Width = width;
            Height = height;
            Voxels = voxels;
            Geometry = geometry;
        }

        public int Frames { get; }
        public int Width { get; }
        public int Height { get; }
        public byte[] Voxels { get; }
        public OctVolumeGeometry Geometry { get; }

        public byte Sample(int frame, int depth, int lateral)
        {
            if (frame < 0 || frame >= Frames)
            {
                throw new ArgumentOutOfRangeException(nameof(frame));
            }
            if (depth < 0 || depth >= Height)
            {
                throw new ArgumentOutOfRangeException(nameof(depth));
            }
            if (lateral < 0 || lateral >= Width)
            {
                throw new ArgumentOutOfRangeException(nameof(lateral));
            }

            // Example: with Height 3 and Width 4, Sample(1, 2, 3) reads index (1 × 3 + 2) × 4 + 3
            // = 23; the constructor's length cap keeps this int arithmetic from overflowing for
            // in-range coordinates.
            return Voxels[((frame * Height + depth) * Width) + lateral];
        }
    }
}
