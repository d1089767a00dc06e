/*
 * Holds the export settings: the display map, the IR field in degrees with its
 * degrees-to-millimetre factor, station, software text and clinic time zone. Writers check them
 * with Validate before use.
 */
using System;

namespace LORVIDEX.Dicom.Heidelberg
{
    public sealed class HeyexExportOptions
    {
        public const double DefaultDegreesToMm = 0.2896;

        /// <summary>Full IR-camera field in degrees.</summary>
        public const double DefaultIrFovDegrees = 30.0;

        /// <summary>
        /// Only StationName is left null here.
        /// </summary>
        public HeyexExportOptions()
        {
            DisplayMap = HeyexDisplayMapKind.Log;
            IrFovDegrees = DefaultIrFovDegrees;
            DegreesToMm = HeyexExportOptions.DefaultDegreesToMm;
            SoftwareVersion = "HEYEX 1";
            ClinicTimeZone = TimeZoneInfo.Local;
        }

        /// <summary>
        /// Each read builds a fresh instance, so changing the returned object never changes the
        /// defaults other callers get.
        /// </summary>
        public static HeyexExportOptions Default { get { return new HeyexExportOptions(); } }

        public HeyexDisplayMapKind DisplayMap { get; set; }
        public double IrFovDegrees { get; set; }
        public double DegreesToMm { get; set; }
        public string StationName { get; set; }
        public string SoftwareVersion { get; set; }
        public TimeZoneInfo ClinicTimeZone { get; set; }

        public void Validate()
        {
            if (DisplayMap != HeyexDisplayMapKind.Log && DisplayMap != HeyexDisplayMapKind.Linear)
                throw new ArgumentOutOfRangeException("DisplayMap", DisplayMap, "Unknown display map.");
            // The negated greater-than also rejects NaN, along with zero and negatives; infinity
            // is rejected separately.
            if (!(IrFovDegrees > 0) || double.IsInfinity(IrFovDegrees))
                throw new ArgumentOutOfRangeException("IrFovDegrees", IrFovDegrees, "IrFovDegrees must be positive.");
            if (!(DegreesToMm > 0) || double.IsInfinity(DegreesToMm))
                throw new ArgumentOutOfRangeException("DegreesToMm", DegreesToMm, "DegreesToMm must be positive.");
        }
    }
}
