using FellowOakDicom;
using LORVIDEX.Core.Imaging;

namespace LORVIDEX.Dicom
{
    /// <summary>
    /// Bridges a DICOM header to <see cref="DisplayProportions"/>, reading the pixel spacing
    /// and SOP class from the dataset.
    /// </summary>
    public static class DicomDisplayShape
    {
        /// <summary>
        /// How much wider than its physical shape an image should be drawn -- 1.0 when the
        /// image is fine as it is or the header cannot be read.
        /// </summary>
        public static double WidthStretch(DicomDataset dataset)
        {
            if (dataset == null)
            {
                return 1.0;
            }
            try
            {
                if (!TryReadSpacing(dataset, out double row, out double column))
                {
                    return 1.0;
                }
                string sopClass = dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, string.Empty);
                return DisplayProportions.WidthStretch(row, column, DisplayProportions.IsTomogram(sopClass));
            }
            catch (System.Exception)
            {
                // A header that cannot be read leaves the image drawn as it always was.
                return 1.0;
            }
        }

        /// <summary>
        /// The thumbnail variant of <see cref="WidthStretch"/>: the stretch is kept only when
        /// <see cref="ShapedThumbnail"/> applies, otherwise 1.0.
        /// </summary>
        public static double ThumbnailWidthStretch(DicomDataset dataset)
        {
            if (dataset == null)
            {
                return 1.0;
            }
            double base_ = WidthStretch(dataset);
            string sopClass = dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, string.Empty);
            string sopInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);
            return ShapedThumbnail.Applies(sopClass, sopInstanceUid, base_) ? base_ : 1.0;
        }

        /// <summary>
        /// Reads the top-level pixel spacing, falling back to the functional groups:
        /// <c>(5200,9229)/(5200,9230) -> (0028,9110) -> (0028,0030)</c>.
        /// </summary>
        private static bool TryReadSpacing(DicomDataset dataset, out double row, out double column)
        {
            if (TryReadPixelSpacing(dataset, out row, out column))
            {
                return true;
            }
            return TryReadFunctionalGroup(dataset, DicomTag.SharedFunctionalGroupsSequence, out row, out column)
                || TryReadFunctionalGroup(dataset, DicomTag.PerFrameFunctionalGroupsSequence, out row, out column);
        }

        private static bool TryReadFunctionalGroup(DicomDataset dataset, DicomTag groupTag, out double row, out double column)
        {
            row = 0;
            column = 0;
            if (!dataset.TryGetSequence(groupTag, out DicomSequence plane)
                || plane.Items.Count == 0)
            {
                return false;
            }
            if (!plane.Items[0].TryGetSequence(DicomTag.PixelMeasuresSequence, out DicomSequence measures)
                || measures.Items.Count == 0)
            {
                return false;
            }
            return TryReadPixelSpacing(measures.Items[0], out row, out column);
        }

        private static bool TryReadPixelSpacing(DicomDataset dataset, out double row, out double column)
        {
            row = 0;
            column = 0;
            if (!dataset.TryGetValues(DicomTag.PixelSpacing, out string[] values) || values == null)
            {
                return false;
            }
            // A single value holding a comma ("1.5,1.5") is split into its two parts.
            if (values.Length == 1 && values[0] != null && values[0].IndexOf(',') >= 0)
            {
                values = values[0].Split(',');
            }
            return values.Length >= 2
                && TryParse(values[0], out row)
                && TryParse(values[1], out column);
        }

        private static bool TryParse(string text, out double value)
        {
            return double.TryParse(
                (text ?? string.Empty).Trim().TrimEnd('\0'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }
    }
}
