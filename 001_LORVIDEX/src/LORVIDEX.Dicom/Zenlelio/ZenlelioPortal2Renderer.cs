/*
 * Gathers from a Cirrus source object the dataset values a rendered copy carries over, and decides
 * and writes its lossy-compression elements. CirrusSourceFacts.From starts from the object's pixel
 * spacing. When the object has a dataset, From replaces that spacing and reads the lossy,
 * date/time, tracking and scan-code values. CirrusLossyState.Evaluate takes the transfer syntax, a
 * lossy flag, the codestream's reversibility and the source ratio and method text. Apply then
 * writes that result into an fo-dicom dataset, so Evaluate must run first.
 */
using FellowOakDicom;
using FellowOakDicom.IO.Writer;
using LORVIDEX.Dicom.Topcon;
using LORVIDEX.Core.Zenlelio;
using System;
using System.Collections.Generic;
using System.Text;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Source state a <see cref="CirrusObject"/> alone does not carry: the lossy-compression
    /// state, study/series/content/acquisition dates and times, tracking, scan code and
    /// pixel spacing read from the source dataset.
    /// </summary>
    public sealed class CirrusSourceFacts
    {
        /// <summary>
        /// Each tag packs group and element into one uint, so 0x0028_2110 is (0028,2110).
        /// </summary>
        private const uint TagLossyImageCompression = 0x0028_2110;
        private const uint TagLossyImageCompressionRatio = 0x0028_2112;
        private const uint TagLossyImageCompressionMethod = 0x0028_2114;
        private const uint TagStudyTime = 0x0008_0030;
        private const uint TagSeriesDate = 0x0008_0021;
        private const uint TagSeriesTime = 0x0008_0031;
        private const uint TagContentDate = 0x0008_0023;
        private const uint TagContentTime = 0x0008_0033;
        private const uint TagAcquisitionDate = 0x0008_0022;
        private const uint TagAcquisitionTime = 0x0008_0032;
        /// <summary>(0075,1020) Tracking.</summary>
        private const uint TagTracking = 0x0075_1020;
        /// <summary>
        /// (0057,0001) Scan Code; only its final '.' segment is kept.
        /// </summary>
        private const uint TagScanCode = 0x0057_0001;

        public CirrusObject Object { get; set; }
        public CirrusRole Role { get; set; }
        /// <summary>
        /// SHA-256 of the source file; empty when none was given.
        /// </summary>
        public string FileSha256 { get; set; }
        // Source lossy state, preserved verbatim.
        public string LossyFlag { get; set; }
        public string LossyRatio { get; set; }
        public string LossyMethod { get; set; }
        public string StudyTime { get; set; }
        public string SeriesDate { get; set; }
        public string SeriesTime { get; set; }
        public string ContentDate { get; set; }
        public string ContentTime { get; set; }
        public string AcquisitionDate { get; set; }
        public string AcquisitionTime { get; set; }
        /// <summary>(0075,1020) Tracking as a number.</summary>
        public double? Tracking { get; set; }
        public string ScanCode { get; set; }
        /// <summary>PixelSpacing (0028,0030) value-1 (row spacing, mm); null when absent.</summary>
        public double? PixelSpacingRowMm { get; set; }
        /// <summary>PixelSpacing (0028,0030) value-2 (column spacing, mm); null when absent.</summary>
        public double? PixelSpacingColumnMm { get; set; }

        /// <summary>
        /// Parses PixelSpacing "row\col"; row and column are both set only when both values
        /// are positive finite numbers.
        /// </summary>
        public static void ParsePixelSpacing(string text, out double? row, out double? column)
        {
            row = null;
            column = null;
            // Backslash or comma separates values and empty entries are dropped. Only the first
            // two are used, so "0.01\0.02\0.03" gives 0.01 and 0.02, while a lone "0.01" leaves
            // both null.
            string[] pair = (text ?? string.Empty).Split(new[] { '\\', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length < 2)
            {
                return;
            }
            // A zero, negative, infinite or NaN value fails these checks, and any failure leaves
            // both outputs null rather than setting just one.
            if (CirrusText.TryParseNumber(pair[0].Trim(), out double v1)
                && CirrusText.TryParseNumber(pair[1].Trim(), out double v2)
                && v1 > 0 && v2 > 0
                && !double.IsInfinity(v1) && !double.IsInfinity(v2))
            {
                row = v1;
                column = v2;
            }
        }

        public static CirrusSourceFacts From(CirrusObject obj, CirrusRole role, string fileSha256)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            var facts = new CirrusSourceFacts
            {
                Object = obj,
                Role = role,
                FileSha256 = fileSha256 ?? string.Empty
            };
            // Spacing starts from the object and survives only when the object has no dataset.
            facts.PixelSpacingRowMm = obj.PixelSpacingRowMm;
            facts.PixelSpacingColumnMm = obj.PixelSpacingColumnMm;
            CirrusDicomDataset ds = obj.Dataset;
            // Without a dataset every string fact becomes empty rather than null, and Tracking
            // stays null.
            if (ds == null)
            {
                facts.StudyTime = facts.SeriesDate = facts.SeriesTime = facts.ContentDate =
                    facts.ContentTime = facts.AcquisitionDate = facts.AcquisitionTime =
                    facts.LossyFlag = facts.LossyRatio = facts.LossyMethod = facts.ScanCode = string.Empty;
                return facts;
            }
            // The pixel spacing read from the source dataset replaces the object's values.
            ParsePixelSpacing(ds.GetString(0x0028_0030), out double? row, out double? column);
            facts.PixelSpacingRowMm = row;
            facts.PixelSpacingColumnMm = column;
            // Only the first flag value is kept, while ratio and method keep their whole
            // multi-valued text for Evaluate to split.
            facts.LossyFlag = ds.GetFirstValue(TagLossyImageCompression);
            facts.LossyRatio = ds.GetString(TagLossyImageCompressionRatio);
            facts.LossyMethod = ds.GetString(TagLossyImageCompressionMethod);
            facts.StudyTime = ds.GetFirstValue(TagStudyTime);
            facts.SeriesDate = ds.GetFirstValue(TagSeriesDate);
            facts.SeriesTime = ds.GetFirstValue(TagSeriesTime);
            facts.ContentDate = ds.GetFirstValue(TagContentDate);
            facts.ContentTime = ds.GetFirstValue(TagContentTime);
            facts.AcquisitionDate = ds.GetFirstValue(TagAcquisitionDate);
            facts.AcquisitionTime = ds.GetFirstValue(TagAcquisitionTime);
            facts.Tracking = ds.GetNumber(TagTracking);
            string rawScanCode = ds.GetFirstValue(TagScanCode);
            // Keeps the text after the last dot: "A.B.7" gives "7", text without a dot stays
            // whole, and a trailing dot gives an empty code.
            int lastDot = rawScanCode.LastIndexOf('.');
            facts.ScanCode = lastDot >= 0 ? rawScanCode.Substring(lastDot + 1) : rawScanCode;
            return facts;
        }
    }

    /// <summary>
    /// The lossy-compression state of the encapsulated codestream:
    /// (0028,2110) flag, (0028,2112) N ratios, (0028,2114) N methods.
    /// </summary>
    public sealed class CirrusLossyState
    {
        public const string Jpeg2000LosslessUid = "1.2.840.10008.1.2.4.90";
        public const string Jpeg2000Uid = "1.2.840.10008.1.2.4.91";
        public const string Jpeg2000Method = "ISO_15444_1";

        /// <summary>
        /// These are set only by Evaluate, and IsLossy is true when any of the three By flags is.
        /// </summary>
        public bool IsLossy { get; private set; }
        public bool ByTransferSyntax { get; private set; }
        public bool ByFlag { get; private set; }
        public bool ByCodestream { get; private set; }
        public string[] Ratios { get; private set; }
        public string[] Methods { get; private set; }

        public static CirrusLossyState Evaluate(string transferSyntaxUid, string lossyFlag, bool? reversible,
            string sourceRatio, string sourceMethod, double computedRatio)
        {
            var state = new CirrusLossyState();
            // Only Jpeg2000Uid counts as lossy by syntax. Comparisons are ordinal after trimming,
            // so the flag must read exactly "01".
            state.ByTransferSyntax = string.Equals(
                (transferSyntaxUid ?? string.Empty).Trim(), Jpeg2000Uid, StringComparison.Ordinal);
            state.ByFlag = string.Equals((lossyFlag ?? string.Empty).Trim(), "01", StringComparison.Ordinal);
            // A null reversibility does not mark the state lossy; only an explicit false does.
            state.ByCodestream = reversible.HasValue && !reversible.Value;
            state.IsLossy = state.ByTransferSyntax || state.ByFlag || state.ByCodestream;
            // A non-lossy state gets empty arrays rather than null.
            if (!state.IsLossy)
            {
                state.Ratios = new string[0];
                state.Methods = new string[0];
                return state;
            }
            string[] ratios = ParseNumbers(sourceRatio);
            // With no usable source ratio, the computed one is rounded to two places, so 12.3456
            // gives 12.35. A zero, negative or NaN ratio falls back to 1.0.
            if (ratios.Length == 0)
            {
                ratios = new[] { TopconDicomCommon.Ds(computedRatio > 0 ? Math.Round(computedRatio, 2) : 1.0) };
            }
            string[] source = CirrusText.Values(CirrusText.Clean(sourceMethod ?? string.Empty));
            // One method per ratio keeps both multiplicities equal. With ratios 10 and 20 and
            // source method "X", the methods become X and ISO_15444_1, and any extra source
            // methods are dropped.
            string[] methods = new string[ratios.Length];
            for (int i = 0; i < methods.Length; i++)
            {
                methods[i] = i < source.Length && source[i].Trim().Length > 0
                    ? TopconDicomCommon.Sh(source[i].Trim())
                    : Jpeg2000Method;
            }
            state.Ratios = ratios;
            state.Methods = methods;
            return state;
        }

        public void Apply(DicomDataset ds)
        {
            // A non-lossy state writes only "00" and leaves any ratio or method elements already
            // in the dataset as they are.
            if (!IsLossy)
            {
                ds.AddOrUpdate(DicomTag.LossyImageCompression, new[] { "00" });
                return;
            }
            ds.AddOrUpdate(DicomTag.LossyImageCompression, new[] { "01" });
            ds.AddOrUpdate(DicomTag.LossyImageCompressionRatio, Ratios);
            ds.AddOrUpdate(DicomTag.LossyImageCompressionMethod, Methods);
        }

        private static string[] ParseNumbers(string text)
        {
            string[] parts = CirrusText.Values(CirrusText.Clean(text ?? string.Empty));
            var out_ = new List<string>();
            foreach (string part in parts)
            {
                // Non-numeric, non-positive or infinite entries are skipped, so "10\abc\0" keeps
                // only the 10, reformatted as DS.
                if (CirrusText.TryParseNumber(part, out double value) && value > 0 && !double.IsInfinity(value))
                {
                    out_.Add(TopconDicomCommon.Ds(value));
                }
            }
            return out_.ToArray();
        }
    }
}
