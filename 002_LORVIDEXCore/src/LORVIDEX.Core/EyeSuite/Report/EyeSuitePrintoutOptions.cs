using System;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// Settings for the recreated EyeSuite printouts.
    /// </summary>
    public sealed class EyeSuitePrintoutOptions
    {
        /// <summary>
        /// The note printed on the exam printouts: the page is not an original
        /// printout and the computed values come from the recreation.
        /// </summary>
        public const string RecreatedNoticeText =
            "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. "
            + "MS, MD, PSD, CPSD, SF, DDc, LDc, normal values, comparison values, probability maps, greyscale, defect curve "
            + "and quadrant values are calculated by DradeZa from the saved thresholds, not measured by the device.";

        /// <summary>The note printed on the Global trend printout.</summary>
        public const string RecreatedTrendNoticeText =
            "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. "
            + "MD, PSD, DDc, LDc, slopes, fluctuations and trend icons are calculated by DradeZa from "
            + "the saved thresholds, not measured by the device.";

        /// <summary>The note printed on the Cluster trend printout.</summary>
        public const string RecreatedClusterTrendNoticeText =
            "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. "
            + "Cluster slopes and trend icons are calculated by DradeZa from the saved thresholds, "
            + "not measured by the device.";

        /// <summary>The note printed on the Polar trend printout.</summary>
        public const string RecreatedPolarTrendNoticeText =
            "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. "
            + "The nerve-fibre trend lines are calculated by DradeZa from the saved thresholds, "
            + "not measured by the device.";

        /// <summary>The note printed on the Series printout.</summary>
        public const string RecreatedSeriesNoticeText =
            "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. "
            + "Greyscale, comparison values, defect curves, MD and sLV are calculated by DradeZa from the "
            + "saved thresholds, not measured by the device.";

        /// <summary>Page format.</summary>
        public EyeSuitePaper Paper { get; set; }

        /// <summary>The display mode the printouts follow (HFA or Octopus / PeriData).</summary>
        public EyeSuiteRepresentationMode RepresentationMode { get; set; } = EyeSuiteRepresentationMode.Hfa;

        /// <summary>The colour mode of the printer the printout is made for.</summary>
        public EyeSuitePrintColourMode PrintColourMode { get; set; } = EyeSuitePrintColourMode.Monochrome;

        /// <summary>
        /// The representation the Both-eyes printout shows; only the default,
        /// 40 (Greyscale CO), is replicated.
        /// </summary>
        public int DefaultRepresentation { get; set; } = 40;

        /// <summary>The eye code that identifies the left eye.</summary>
        public int LeftEyeCode { get; set; } = 1;

        /// <summary>Page margins in millimetres.</summary>
        public float MarginLeftMm { get; set; } = 20f;
        public float MarginTopMm { get; set; } = 19f;
        public float MarginRightMm { get; set; } = 13f;
        public float MarginBottomMm { get; set; } = 16f;

        public EyeSuiteBrandMode BrandMode { get; set; } = EyeSuiteBrandMode.RecreatedNotice;

        /// <summary>The date written into the generated PDF documents.</summary>
        public DateTime CreationDate { get; set; }
            = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// The patient details printed in the page header.
    /// </summary>
    public sealed class EyeSuitePrintoutPatient
    {
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string? PatientId { get; set; }
    }
}
