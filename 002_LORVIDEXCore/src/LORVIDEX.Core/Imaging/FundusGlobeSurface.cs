/*
 * Generates a fixed-resolution sphere patch for the fundus globe as flat arrays of positions,
 * normals, texture coordinates and triangle indices. Build checks its inputs and derives a
 * vertical angle from the horizontal angle and the image's height-to-width ratio. It then walks a
 * 105 by 73 vertex grid, mapping each point to a longitude and latitude on a unit sphere.
 * Posterior flips depth around ShellOffset and points normals toward that shell's centre; any
 * other segment shifts the sphere back by ShellOffset and points normals outward. A second pass
 * joins the grid into two triangles per cell, and the mesh also carries the clamped vertical
 * angle.
 */
using System;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Builds the eye-relative spherical shell used by the fundus globe. The
    /// horizontal extent follows the given field of view, while the vertical
    /// extent follows the image aspect, clamped to a bounded range.
    /// </summary>
    public static class FundusGlobeSurface
    {
        /// <summary>
        /// Grid resolution in quads; each vertex axis has one more entry because edge vertices are
        /// shared, giving 105 × 73 = 7,665 vertices and 104 × 72 × 6 = 44,928 indices.
        /// </summary>
        private const int CellColumns = 104;
        private const int CellRows = 72;
        private const int VertexColumns = CellColumns + 1;
        private const int VertexRows = CellRows + 1;
        private const double ShellOffset = 0.42;
        private const double VerticalAspectScale = 0.92;
        private const double MinVerticalFovDeg = 28.0;
        private const double MaxVerticalFovDeg = 168.0;

        public static FundusGlobeMesh Build(
            double hFovDeg, int imageWidth, int imageHeight,
            FundusGlobeSegment segment)
        {
            if (hFovDeg <= 0.0 || hFovDeg > 360.0)
            {
                throw new ArgumentOutOfRangeException(nameof(hFovDeg));
            }
            if (imageWidth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(imageWidth));
            }
            if (imageHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(imageHeight));
            }

            const int vertexCount = VertexColumns * VertexRows;
            var positions = new float[vertexCount * 3];
            var normals = new float[vertexCount * 3];
            var texCoords = new float[vertexCount * 2];
            const int indexCount = CellColumns * CellRows * 6;
            var indices = new int[indexCount];

            var horizontalRadians = ToRadians(hFovDeg);
            // Height over width, so taller images widen the vertical angle: hFov 200 on a 1000 ×
            // 800 image gives 200 × 0.8 × 0.92 = 147.2°, inside the range, whereas a square image
            // gives 184°, clamped to 168°.
            var imageAspect = imageHeight / (double)imageWidth;
            var portraitScale =
                hFovDeg * imageAspect * VerticalAspectScale;
            var verticalFovDeg = Clamp(
                portraitScale,
                MinVerticalFovDeg, MaxVerticalFovDeg);
            var verticalRadians = ToRadians(verticalFovDeg);

            for (var row = 0; row < VertexRows; row++)
            {
                // v is 0 on the top row and 1 on the bottom, so latitude runs from +half the
                // vertical angle down to −half; the same v becomes the second texture coordinate.
                var v = row / (double)CellRows;
                var latitude = (0.5 - v) * verticalRadians;
                var sinLatitude = Math.Sin(latitude);
                var cosLatitude = Math.Cos(latitude);

                for (var column = 0; column < VertexColumns; column++)
                {
                    var u = column / (double)CellColumns;
                    // Longitude is centred on zero, so the grid spans −hFov/2 to +hFov/2; at the
                    // permitted 360° the first and last columns fall on the same point, while u
                    // stays 0 and 1 for the texture seam.
                    var longitude = (u - 0.5) * horizontalRadians;
                    var sinLongitude = Math.Sin(longitude);
                    var cosLongitude = Math.Cos(longitude);

                    var x = sinLongitude * cosLatitude;
                    var y = sinLatitude;
                    var z = cosLongitude * cosLatitude;
                    var vertex = row * VertexColumns + column;
                    var position = vertex * 3;
                    var texCoord = vertex * 2;

                    positions[position] = (float)x;
                    positions[position + 1] = (float)y;

                    if (segment == FundusGlobeSegment.Posterior)
                    {
                        positions[position + 2] = (float)(ShellOffset - z);
                        normals[position] = (float)-x;
                        normals[position + 1] = (float)-y;
                        normals[position + 2] = (float)z;
                    }
                    else
                    {
                        positions[position + 2] = (float)(z - ShellOffset);
                        normals[position] = (float)x;
                        normals[position + 1] = (float)y;
                        normals[position + 2] = (float)z;
                    }

                    texCoords[texCoord] = (float)u;
                    texCoords[texCoord + 1] = (float)v;
                }
            }

            // Each cell emits topLeft, bottomLeft, topRight, then topRight, bottomLeft,
            // bottomRight, so both triangles share one winding; cursor ends exactly at indexCount.
            var cursor = 0;
            for (var row = 0; row < CellRows; row++)
            {
                for (var column = 0; column < CellColumns; column++)
                {
                    var topLeft = row * VertexColumns + column;
                    var topRight = topLeft + 1;
                    var bottomLeft = topLeft + VertexColumns;
                    var bottomRight = bottomLeft + 1;

                    indices[cursor++] = topLeft;
                    indices[cursor++] = bottomLeft;
                    indices[cursor++] = topRight;
                    indices[cursor++] = topRight;
                    indices[cursor++] = bottomLeft;
                    indices[cursor++] = bottomRight;
                }
            }

            return new FundusGlobeMesh
            {
                Positions = positions,
                Normals = normals,
                TexCoords = texCoords,
                Indices = indices,
                VerticalFovDeg = verticalFovDeg
            };
        }

        private static double ToRadians(double degrees) =>
            degrees * Math.PI / 180.0;

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }
    }
}
