/*
 * Immutable holder for the yaw, pitch, camera distance, periphery-orbit flag and eye sign of one
 * globe view; the internal constructor stores its arguments unchecked and is called by
 * FundusGlobeViews.Framing.
 */
namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Camera orientation and distance for one fundus globe view.
    /// </summary>
    public sealed class FundusGlobeViewFraming
    {
        internal FundusGlobeViewFraming(
            double yawDegrees, double pitchDegrees, double distance,
            bool isPeripheryOrbit, int orbitSign)
        {
            YawDegrees = yawDegrees;
            PitchDegrees = pitchDegrees;
            Distance = distance;
            IsPeripheryOrbit = isPeripheryOrbit;
            OrbitSign = orbitSign;
        }

        public double YawDegrees { get; }
        public double PitchDegrees { get; }
        public double Distance { get; }
        public bool IsPeripheryOrbit { get; }
        public int OrbitSign { get; }
    }
}
