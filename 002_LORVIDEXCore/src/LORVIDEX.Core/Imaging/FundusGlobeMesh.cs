namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// A triangle mesh of the fundus globe: three floats a vertex for positions and normals, two
    /// for texture coordinates, and three indices a triangle.
    /// </summary>
    public sealed class FundusGlobeMesh
    {
        public float[] Positions { get; set; }

        public float[] Normals { get; set; }

        public float[] TexCoords { get; set; }

        public int[] Indices { get; set; }

        /// <summary>The vertical field of view the shell spans, in degrees.</summary>
        public double VerticalFovDeg { get; set; }
    }
}
