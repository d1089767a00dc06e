using System;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// How an image should be proportioned on screen, read from its DICOM header.
    /// </summary>
    public static class DisplayProportions
    {
        /// <summary>Ophthalmic Tomography Image Storage (OPT).</summary>
        public const string OphthalmicTomographySopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.4";

        /// <summary>Ophthalmic Optical Coherence Tomography B-scan Volume Analysis Storage.</summary>
        public const string OctBscanVolumeAnalysisSopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.8";

        /// <summary>True when the SOP class stores OCT B-scans (tomograms).</summary>
        public static bool IsTomogram(string sopClassUid)
        {
            var sopClass = (sopClassUid ?? string.Empty).Trim().TrimEnd('\0');
            return string.Equals(sopClass, OphthalmicTomographySopClassUid, StringComparison.Ordinal)
                || string.Equals(sopClass, OctBscanVolumeAnalysisSopClassUid, StringComparison.Ordinal);
        }

        /// <summary>Pixels this close to square are drawn as stored.</summary>
        public const double SquareTolerance = 0.01;

        /// <summary>
        /// How much wider than stored an image must be drawn to show its physical shape, from
        /// its pixel spacing (mm between rows, mm between columns): a tomogram always takes its
        /// spacing's proportions; any other image only when its pixels are clearly not square.
        /// 1.0 when the spacing is missing or unusable.
        /// </summary>
        public static double WidthStretch(double rowSpacingMm, double columnSpacingMm, bool isTomogram)
        {
            if (!(rowSpacingMm > 0) || !(columnSpacingMm > 0)
                || double.IsInfinity(rowSpacingMm) || double.IsInfinity(columnSpacingMm))
            {
                return 1.0;
            }
            double stretch = columnSpacingMm / rowSpacingMm;
            if (!isTomogram && Math.Abs(stretch - 1.0) < SquareTolerance)
            {
                return 1.0;
            }
            return stretch;
        }

        /// <summary>
        /// The largest box of the given aspect (width / height) inside a width x height space,
        /// centred: its left, top, width and height.
        /// </summary>
        public static void Fit(double width, double height, double aspect,
            out double x, out double y, out double boxWidth, out double boxHeight)
        {
            if (!(aspect > 0) || double.IsInfinity(aspect) || !(width > 0) || !(height > 0))
            {
                x = 0;
                y = 0;
                boxWidth = Math.Max(0, width);
                boxHeight = Math.Max(0, height);
                return;
            }
            if (width / height > aspect)
            {
                boxHeight = height;
                boxWidth = height * aspect;
            }
            else
            {
                boxWidth = width;
                boxHeight = width / aspect;
            }
            x = (width - boxWidth) / 2.0;
            y = (height - boxHeight) / 2.0;
        }
    }
}
