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
    }
}
