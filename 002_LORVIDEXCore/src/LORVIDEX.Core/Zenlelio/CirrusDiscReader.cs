using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The optic nerve head numbers, read from the file ZENLELIO itself wrote.
    /// </summary>
    public static class CirrusDiscReader
    {

        // The blobs, by tag.
        /// <summary>The 200 by 200 outer RNFL surface, as 16-bit values.</summary>
        public const uint RnflOuterSurface = 0x731165u;

        /// <summary>The 200 by 200 internal-limiting membrane surface of the ONH analysis, as 16-bit values.</summary>
        public const uint IlmOnhSurface = 0x731190u;

        /// <summary>The 200 by 200 cup mask, one byte per pixel.</summary>
        public const uint CupMaskTag = 0x731225u;

        /// <summary>The 200 by 200 disc mask, one byte per pixel.</summary>
        public const uint DiscMaskTag = 0x731230u;

        /// <summary>The detected cup polygon's x coordinates.</summary>
        public const uint CupPolygonX = 0x731205u;

        /// <summary>The detected cup polygon's y coordinates.</summary>
        public const uint CupPolygonY = 0x731210u;

        /// <summary>The detected disc polygon's x coordinates.</summary>
        public const uint DiscPolygonX = 0x731215u;

        /// <summary>The detected disc polygon's y coordinates.</summary>
        public const uint DiscPolygonY = 0x731220u;

        /// <summary>The RNFL profile, <see cref="RnflSamples"/> doubles.</summary>
        public const uint RnflProfile = 0x731235u;

        /// <summary>The rim profile, <see cref="RimSamples"/> doubles.</summary>
        public const uint RimProfile = 0x731240u;

        /// <summary>Twelve doubles, one per clock hour.</summary>
        public const uint ClockHours = 0x731250u;

        /// <summary>Four doubles, one per quadrant.</summary>
        public const uint Quadrants = 0x731265u;

        /// <summary>The profile's sample count.</summary>
        public const int RnflSamples = 256;

        /// <summary>The rim profile's sample count.</summary>
        public const int RimSamples = 180;

        /// <summary>
        /// What the file says was last analysed, or empty when the file says
        /// nothing at all.
        /// </summary>
        /// <remarks>
        /// Taken from the file's own <c>LastAnalysisSaved</c> string, and from
        /// nothing else.
        /// </remarks>
        public static string LastAnalysisSaved(CirrusAnalysis analysis)
        {
            string text = analysis == null ? null : analysis.GetText(0x731140u);
            if (string.IsNullOrEmpty(text)) { return string.Empty; }
            Match match = LastSavedRx.Match(text);
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        private static readonly Regex LastSavedRx = new Regex("<LastAnalysisSaved>\\s*([^<]*)<", RegexOptions.CultureInvariant);

        private static readonly Regex DiscOffsetRx = new Regex("<DiscOffset>\\s*<X>([^<]*)</X>\\s*<Y>([^<]*)</Y>", RegexOptions.CultureInvariant);

        /// <summary>
        /// True when the file says it is a saved ONH analysis.
        /// </summary>
        public static bool IsOnh(CirrusAnalysis analysis)
        {
            return string.Equals(LastAnalysisSaved(analysis), "ONH", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads and decodes, closing the file.</summary>
        public static CirrusDiscReadResult Read(string path)
        {
            Stream open;
            try
            {
                open = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is System.Security.SecurityException)
            {
                return new CirrusDiscReadResult { Failure = CirrusDiscReadFailure.IoError, Detail = "open: " + ex.GetType().Name };
            }

            using (open)
            {
                return Read(open, path);
            }
        }

        /// <summary>
        /// Reads and decodes from a stream. The stream is read only while this runs:
        /// the values it keeps are copies, and the caller owns and closes the stream.
        /// </summary>
        public static CirrusDiscReadResult Read(Stream stream, string pathLabel = null)
        {
            var result = new CirrusDiscReadResult();
            try
            {
                CirrusAnalysis analysis = CirrusAnalysisReader.Read(stream, pathLabel, 0, 0);
                result.Object = analysis.Object;
                if (analysis.Object == null || analysis.Object.Dataset == null)
                {
                    result.Failure = CirrusDiscReadFailure.IoError;
                    result.Detail = "header: " + analysis.Failure + (string.IsNullOrEmpty(analysis.Detail) ? string.Empty : " " + analysis.Detail);
                    return result;
                }

                // The kind is ZENLELIO's own statement.
                if (!IsOnh(analysis))
                {
                    result.Failure = CirrusDiscReadFailure.NotOnh;
                    string said = LastAnalysisSaved(analysis);
                    result.Detail = "analysis kind " + (said.Length == 0 ? "not stated" : Safe(said));
                    return result;
                }

                string xml = analysis.GetText(0x731255u) ?? string.Empty;
                if (!string.Equals(XmlValue(xml, "IsDataValid"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    result.Failure = CirrusDiscReadFailure.NotValid;
                    result.Detail = "ZENLELIO marked the ONH result not valid";
                    return result;
                }

                var facts = new CirrusDiscFacts
                {
                    AverageRnflUm = Number(xml, "AverageRNFLThickness"),
                    RimAreaMm2 = Number(xml, "RimAreaMM_2"),
                    DiscAreaMm2 = Number(xml, "DiscAreaMM_2"),
                    CupDiscRatio = Number(xml, "CupDiscRatio"),
                    VerticalCupDiscRatio = Number(xml, "VeritcalDiscRatio"),
                    CupVolumeMm3 = Number(xml, "CupVolumeMM_3"),
                };
                Match offset = DiscOffsetRx.Match(xml);
                if (offset.Success
                    && CirrusText.TryParseNumber(offset.Groups[1].Value.Trim(), out double dx)
                    && CirrusText.TryParseNumber(offset.Groups[2].Value.Trim(), out double dy)
                    && dx >= 0 && dy >= 0 && dx < 200 && dy < 200
                    && dx == Math.Floor(dx) && dy == Math.Floor(dy))
                {
                    // The pair is carried whole or not at all, as the two whole
                    // numbers the file wrote.
                    facts.DiscOffsetX = (int)dx;
                    facts.DiscOffsetY = (int)dy;
                }

                facts.RnflProfileUm = Doubles(stream, analysis, RnflProfile, RnflSamples);
                facts.QuadrantsUm = Doubles(stream, analysis, Quadrants, 4);
                facts.ClockHoursUm = Doubles(stream, analysis, ClockHours, 12);
                if (facts.RnflProfileUm == null || facts.QuadrantsUm == null || facts.ClockHoursUm == null)
                {
                    result.Failure = CirrusDiscReadFailure.UnexpectedShape;
                    result.Detail = "profile " + Count(facts.RnflProfileUm) + " quadrants " + Count(facts.QuadrantsUm) + " clock hours " + Count(facts.ClockHoursUm);
                    return result;
                }

                facts.RimProfileUm = Doubles(stream, analysis, RimProfile, RimSamples);

                int[] discX = Ints(stream, analysis, DiscPolygonX), discY = Ints(stream, analysis, DiscPolygonY);
                if (Polygon(discX, discY))
                {
                    facts.DiscX = discX;
                    facts.DiscY = discY;
                }
                int[] cupX = Ints(stream, analysis, CupPolygonX), cupY = Ints(stream, analysis, CupPolygonY);
                if (Polygon(cupX, cupY))
                {
                    facts.CupX = cupX;
                    facts.CupY = cupY;
                }

                // The surfaces and masks, each on the 200 by 200 grid.
                const int points = 200 * 200;
                if (analysis.Ilm != null && analysis.Ilm.Rows == 200 && analysis.Ilm.Columns == 200)
                {
                    facts.IlmMain = analysis.Ilm.Values;
                }
                facts.IlmOnh = Surface(stream, analysis, IlmOnhSurface, points);
                facts.RnflOuter = Surface(stream, analysis, RnflOuterSurface, points);
                facts.DiscMask = Bytes(stream, analysis, DiscMaskTag, points);
                facts.CupMask = Bytes(stream, analysis, CupMaskTag, points);

                result.Facts = facts;
                return result;
            }
#pragma warning disable CA1031
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ObjectDisposedException)
#pragma warning restore CA1031
            {
                result.Failure = CirrusDiscReadFailure.IoError;
                result.Detail = ex.GetType().Name;
                result.Facts = null;
                return result;
            }
        }

        // --- The file's own strings -------------------------------------------------

        /// <summary>
        /// One <c>&lt;Name&gt;value&lt;/Name&gt;</c> element of the result XML, as a
        /// number - and empty where the file does not say a finite, non-negative number.
        /// </summary>
        public static double? Number(string xml, string name)
        {
            string text = XmlValue(xml, name);
            return text != null && CirrusText.TryParseNumber(text, out double value) && !double.IsInfinity(value) && value >= 0 ? value : null;
        }

        private static string XmlValue(string xml, string name)
        {
            if (string.IsNullOrEmpty(xml)) { return null; }
            Match match = Regex.Match(xml, "<" + name + ">\\s*([^<]*)</" + name + ">", RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        // --- Blobs, by tag ----------------------------------------------------------

        private static CirrusAnalysisBlob Blob(CirrusAnalysis analysis, uint tag)
        {
            if (analysis.Blobs == null) { return null; }
            foreach (CirrusAnalysisBlob blob in analysis.Blobs)
            {
                if (blob.Tag == tag && blob.Depth == 0) { return blob; }
            }
            return null;
        }

        /// <summary>A blob of doubles, little-endian whatever machine reads it.</summary>
        private static double[] Doubles(Stream stream, CirrusAnalysis analysis, uint tag, int count)
        {
            CirrusAnalysisBlob blob = Blob(analysis, tag);
            if (blob == null || blob.Length != count * 8L) { return null; }
            byte[] data = CirrusAnalysisReader.ReadBlob(stream, blob);
            if (data == null || data.Length != count * 8) { return null; }
            var values = new double[count];
            var word = new byte[8];
            for (int i = 0; i < count; i++)
            {
                Buffer.BlockCopy(data, i * 8, word, 0, 8);
                if (!BitConverter.IsLittleEndian) { Array.Reverse(word); }
                values[i] = BitConverter.ToDouble(word, 0);
            }
            return values;
        }

        /// <summary>A blob of little-endian int32 values, 12 to 2,048 bytes long.</summary>
        private static int[] Ints(Stream stream, CirrusAnalysis analysis, uint tag)
        {
            CirrusAnalysisBlob blob = Blob(analysis, tag);
            if (blob == null || blob.Length < 12 || blob.Length > 2048 || blob.Length % 4 != 0) { return null; }
            byte[] data = CirrusAnalysisReader.ReadBlob(stream, blob);
            if (data == null || data.Length != blob.Length) { return null; }
            var values = new int[data.Length / 4];
            var word = new byte[4];
            for (int i = 0; i < values.Length; i++)
            {
                Buffer.BlockCopy(data, i * 4, word, 0, 4);
                if (!BitConverter.IsLittleEndian) { Array.Reverse(word); }
                values[i] = BitConverter.ToInt32(word, 0);
            }
            return values;
        }

        private static ushort[] Surface(Stream stream, CirrusAnalysis analysis, uint tag, int points)
        {
            CirrusAnalysisBlob blob = Blob(analysis, tag);
            if (blob == null || blob.Length != points * 2L) { return null; }
            byte[] data = CirrusAnalysisReader.ReadBlob(stream, blob);
            return data != null && data.Length == points * 2 ? CirrusAnalysisReader.DecodeUInt16(data) : null;
        }

        private static byte[] Bytes(Stream stream, CirrusAnalysis analysis, uint tag, int points)
        {
            CirrusAnalysisBlob blob = Blob(analysis, tag);
            if (blob == null || blob.Length != points) { return null; }
            byte[] data = CirrusAnalysisReader.ReadBlob(stream, blob);
            return data != null && data.Length == points ? data : null;
        }

        /// <summary>Two equal xy arrays of at least three points that lie on the 200 by 200 grid.</summary>
        private static bool Polygon(int[] x, int[] y)
        {
            if (x == null || y == null || x.Length != y.Length || x.Length < 3) { return false; }
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] < 0 || y[i] < 0 || x[i] >= 200 || y[i] >= 200) { return false; }
            }
            return true;
        }

        private static string Count(double[] values) { return values == null ? "missing" : values.Length.ToString(CultureInfo.InvariantCulture); }

        /// <summary>The file's own word, with any character other than a letter, digit, space, dash or underscore replaced, cut to 40 characters.</summary>
        private static string Safe(string text)
        {
            text = text ?? string.Empty;
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != ' ' && chars[i] != '-' && chars[i] != '_') { chars[i] = '?'; }
            }
            string clean = new string(chars);
            return clean.Length > 40 ? clean.Substring(0, 40) : clean;
        }
    }
}
