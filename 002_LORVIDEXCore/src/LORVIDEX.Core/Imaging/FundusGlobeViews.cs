/*
 * Turns free-text eye labels into a ±1 sign and turns a view choice plus that sign into camera
 * framing. EyeSign produces the ±1 value that Framing multiplies into the disc and periphery yaws,
 * mirroring them for a left eye. Framing also converts each view's zoom scale into a clamped
 * camera distance and passes the sign through unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Produces deterministic eye-relative fundus framing.
    /// </summary>
    public static class FundusGlobeViews
    {
        /// <summary>
        /// Whole-word match, so "OS" or "left eye" count but "LATERAL" or "OSD" do not; the input
        /// is upper-cased first, so the pattern needs no case-insensitive option.
        /// </summary>
        private static readonly Regex LeftEyePattern = new Regex(
            @"\b(OS|LEFT|L)\b", RegexOptions.CultureInvariant);

        /// <summary>+1 for all right/renderer-default eyes; -1 for an explicitly addressed left eye.</summary>
        public static int EyeSign(string? eyeText)
        {
            if (string.IsNullOrEmpty(eyeText))
            {
                return 1;
            }

            var normalized = eyeText!.ToUpperInvariant();
            return LeftEyePattern.IsMatch(normalized) ? -1 : 1;
        }

        public static FundusGlobeViewFraming Framing(FundusGlobeView view, int eyeSign)
        {
            double yaw;
            double pitch;
            double scale;
            bool peripheryOrbit;

            switch (view)
            {
                case FundusGlobeView.Full:
                    yaw = 0.0;
                    pitch = 0.0;
                    scale = 1.0;
                    peripheryOrbit = false;
                    break;
                case FundusGlobeView.Central:
                    yaw = 0.0;
                    pitch = 5.0;
                    scale = 1.14;
                    peripheryOrbit = false;
                    break;
                case FundusGlobeView.Disc:
                    yaw = 25.0 * eyeSign;
                    pitch = 3.0;
                    scale = 1.22;
                    peripheryOrbit = false;
                    break;
                case FundusGlobeView.Periphery:
                    // Equals 42 × eyeSign: +42 for a right eye and −42 for a left, the same
                    // direction as the disc yaw.
                    yaw = -42.0 * -eyeSign;
                    pitch = -10.0;
                    scale = 1.05 ;
                    peripheryOrbit = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(view));
            }

            // A larger scale gives a closer camera: Full 3.05, Central 3.05 / 1.14 ≈ 2.68, Disc
            // 2.5, Periphery ≈ 2.90; none of the four preset scales reaches either clamp.
            var fieldCompensation = Clamp(scale, 0.7, 1.7);
            var compensatedScale = Clamp(3.05 / fieldCompensation, 1.9, 3.9);
            return new FundusGlobeViewFraming(
                yaw, pitch, compensatedScale, peripheryOrbit, eyeSign);
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }
            return value > maximum ? maximum : value;
        }
    }
}
