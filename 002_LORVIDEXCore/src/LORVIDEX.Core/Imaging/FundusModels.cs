/*
 * Fundus globe segment and view choices, plus the source of OCT volume geometry.
 */
namespace LORVIDEX.Core.Imaging
{
    public enum FundusGlobeSegment
    {
        Posterior,
        Anterior
    }

    public enum FundusGlobeView
    {
        Full,
        Central,
        Disc,
        Periphery
    }

    /// <summary>Where an OCT volume's geometry was read from.</summary>
    public enum OctVolumeGeometrySource
    {
        /// <summary>
        /// Unavailable is first, so it is the default value.
        /// </summary>
        Unavailable,
        DicomSharedPixelMeasures,
        DicomFirstPerFramePixelMeasures
    }
}
