/*
 * Works out which per-eye files an exam's report should draw on, stores their contents, and parses
 * the text and bitmap formats into report values. CellChekReportFiles.For turns each eye that has
 * a cell image into CellChekReportFile entries, each with a kind, folder, checked file name and
 * size cap; an entry is added only when its name passes IsExamFileName. Accept stores the bytes
 * for an entry on a CellChekReportEyeInput, keyed by its kind, and FilesFor picks that eye input
 * by its "OS" or other code. The .dat texts are decoded byte by byte by CellChekDatText, then
 * parsed by the histogram, analysis-frame and cell-centre parsers, while the BMP goes to
 * CellChekTraceDrawing. CellChekReportRowFacts reads age and pachymetry per exam number from
 * database rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// One eye's report material: the two JPEGs and the BMP kept as raw bytes, and the three .dat
    /// files kept as text decoded one byte per character.
    /// </summary>
    public sealed class CellChekReportEyeInput
    {
        public byte[] CellPictureJpeg { get; set; }
        public byte[] EyePictureJpeg { get; set; }
        public byte[] TraceBmp { get; set; }
        public string CenterPointsText { get; set; }
        public string HistogramText { get; set; }
        public string AnalysisFrameText { get; set; }

        /// <summary>
        /// Stores one file's bytes in the property matching its kind, so a second file of the same
        /// kind replaces the first; a kind with no case here leaves every property unchanged.
        /// </summary>
        public void Accept(CellChekReportFile file, byte[] bytes)
        {
            // A missing entry or missing bytes is ignored rather than clearing what is already
            // stored.
            if (file == null || bytes == null)
            {
                return;
            }
            switch (file.Kind)
            {
                case CellChekReportFileKind.CellPicture:
                    CellPictureJpeg = bytes;
                    break;
                case CellChekReportFileKind.EyePicture:
                    EyePictureJpeg = bytes;
                    break;
                case CellChekReportFileKind.TraceDrawing:
                    TraceBmp = bytes;
                    break;
                case CellChekReportFileKind.CenterPoints:
                    // The text kinds are decoded here, so the parsers later receive strings and
                    // never raw bytes.
                    CenterPointsText = CellChekDatText.FromBytes(bytes);
                    break;
                case CellChekReportFileKind.Histogram:
                    HistogramText = CellChekDatText.FromBytes(bytes);
                    break;
                case CellChekReportFileKind.AnalysisFrame:
                    AnalysisFrameText = CellChekDatText.FromBytes(bytes);
                    break;
            }
        }
    }

    /// <summary>
    /// Everything a report needs for one exam: the exam, its optional database row facts, and one
    /// eye input per side.
    /// </summary>
    public sealed class CellChekReportInput
    {
        public CellChekExam Exam { get; set; }
        public CellChekReportRowFacts RowFacts { get; set; }
        public CellChekReportEyeInput RightEye { get; set; }
        public CellChekReportEyeInput LeftEye { get; set; }

        /// <summary>
        /// Only "OS", in any letter case, picks the left eye; "OD", null, or any other code falls
        /// through to the right eye.
        /// </summary>
        public CellChekReportEyeInput FilesFor(string eye)
        {
            return string.Equals(eye, "OS", StringComparison.OrdinalIgnoreCase)
                ? LeftEye
                : RightEye;
        }

        /// <summary>
        /// Both eye inputs start empty rather than null, so Accept can be called through FilesFor
        /// straight away; rowFacts may stay null.
        /// </summary>
        public static CellChekReportInput For(
            CellChekExam exam,
            CellChekReportRowFacts rowFacts = null)
        {
            return new CellChekReportInput
            {
                Exam = exam,
                RowFacts = rowFacts,
                RightEye = new CellChekReportEyeInput(),
                LeftEye = new CellChekReportEyeInput()
            };
        }
    }

    /// <summary>
    /// An immutable description of one expected file; it can be created only inside this assembly,
    /// which in this code happens after the name check in Add.
    /// </summary>
    public sealed class CellChekReportFile
    {
        internal CellChekReportFile(
            string eye,
            CellChekReportFileKind kind,
            string folder,
            string fileName,
            long maxBytes)
        {
            Eye = eye;
            Kind = kind;
            Folder = folder;
            FileName = fileName;
            MaxBytes = maxBytes;
        }

        public string Eye { get; }
        public CellChekReportFileKind Kind { get; }
        public string Folder { get; }
        public string FileName { get; }
        public long MaxBytes { get; }
    }

    public static class CellChekReportFiles
    {
        /// <summary>
        /// Size caps carried by each entry as MaxBytes: pictures get the largest, the trace BMP a
        /// smaller one, and each .dat text the smallest.
        /// </summary>
        public const long MaxPictureBytes = 4194304;
        public const long MaxTraceBytes = 1048576;
        public const long MaxTextBytes = 65536;

        public const string ImageFolder = "Image";
        public const string OverlayFolder = "Overlay";
        public const string ResultFolder = "Result";
        public const string AreaFolder = "AREA";

        /// <summary>
        /// Returns an empty list, never null, for a missing exam or eye list. Each eye with a cell
        /// image asks for its cell picture, eye picture and analysis frame. Analysed eyes also ask
        /// for an overlay and a histogram. Any name failing the checks in Add is silently left out,
        /// so the list can be shorter than this plan.
        /// </summary>
        public static IReadOnlyList<CellChekReportFile> For(CellChekExam exam)
        {
            var files = new List<CellChekReportFile>();
            if (exam == null || exam.Eyes == null)
            {
                return files;
            }
            // Null eyes and eyes without a cell image contribute no files at all, not even an
            // analysis frame.
            foreach (var eye in exam.Eyes.Where(e => e != null && e.HasCellImage))
            {
                Add(files, exam, eye.Eye, CellChekReportFileKind.CellPicture,
                    ImageFolder, eye.CellImageFile, MaxPictureBytes);
                Add(files, exam, eye.Eye, CellChekReportFileKind.EyePicture,
                    ImageFolder, eye.EyeImageFile, MaxPictureBytes);
                Add(files, exam, eye.Eye, CellChekReportFileKind.AnalysisFrame,
                    AreaFolder, eye.AreaFile, MaxTextBytes);
                // The overlay's extension decides what kind of file it is: ".bmp" is read as a
                // trace drawing and ".dat" as cell-centre text. Any other extension adds no
                // overlay entry, but the histogram is still asked for.
                if (eye.IsAnalyzed)
                {
                    var overlay = eye.OverlayFile;
                    if (overlay != null &&
                        overlay.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                    {
                        Add(files, exam, eye.Eye, CellChekReportFileKind.TraceDrawing,
                            OverlayFolder, overlay, MaxTraceBytes);
                    }
                    else if (overlay != null &&
                        overlay.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                    {
                        Add(files, exam, eye.Eye, CellChekReportFileKind.CenterPoints,
                            OverlayFolder, overlay, MaxTextBytes);
                    }
                    Add(files, exam, eye.Eye, CellChekReportFileKind.Histogram,
                        ResultFolder, eye.GraphFile, MaxTextBytes);
                }
            }
            return files;
        }

        /// <summary>
        /// Accepts one letter, then the exam number as eight digits, then "_", the trimmed
        /// upper-cased eye code and ".", then an extension of one to five letters or digits. For
        /// example, number 1234 and eye "od" give the prefix "00001234_OD.", so "C00001234_OD.jpg"
        /// passes. The prefix is compared ignoring case.
        /// </summary>
        public static bool IsExamFileName(string name, CellChekExam exam, string eye)
        {
            if (exam == null ||
                string.IsNullOrWhiteSpace(eye) ||
                !IsSafeFileName(name))
            {
                return false;
            }
            // "D8" pads to at least eight digits; a number of nine digits or more, or a negative
            // one, makes a string whose length is not 8 and is rejected on the next check.
            var number = exam.Number.ToString("D8", CultureInfo.InvariantCulture);
            var code = eye.Trim().ToUpperInvariant();
            var prefix = number + "_" + code + ".";
            // The minimum length is one letter plus the prefix plus one extension character. The
            // letter must also be at or below 'z'; IsSafeFileName has already limited it to ASCII.
            if (exam.Number < 0 || number.Length != 8 || name.Length < 1 + prefix.Length + 1 ||
                !char.IsLetter(name[0]) || name[0] > 'z' ||
                !string.Equals(name.Substring(1, prefix.Length), prefix,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Everything after the prefix is the extension, so a second dot, as in
            // "C00001234_OD.a.b", fails the letters-or-digits test.
            var extension = name.Substring(1 + prefix.Length);
            return extension.Length >= 1 && extension.Length <= 5 &&
                   extension.All(c => (c >= 'A' && c <= 'Z') ||
                                      (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'));
        }

        /// <summary>
        /// Allows names of at most 64 characters built only from ASCII letters, digits, '_', '-'
        /// and '.', with no leading dot and no "..". Any slash, backslash, colon or space therefore
        /// fails.
        /// </summary>
        public static bool IsSafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 64 ||
                name.Contains("..") || name.StartsWith(".", StringComparison.Ordinal))
            {
                return false;
            }
            return name.All(c =>
                (c >= 'A' && c <= 'Z') ||
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                c == '_' || c == '-' || c == '.');
        }

        /// <summary>
        /// Trims the name before checking it and stores the trimmed form, so surrounding spaces in
        /// the exam data do not reject an otherwise valid name.
        /// </summary>
        private static void Add(
            List<CellChekReportFile> files,
            CellChekExam exam,
            string eye,
            CellChekReportFileKind kind,
            string folder,
            string name,
            long maxBytes)
        {
            var safe = name?.Trim();
            if (IsExamFileName(safe, exam, eye))
            {
                files.Add(new CellChekReportFile(eye, kind, folder, safe, maxBytes));
            }
        }
    }

    /// <summary>
    /// The .dat files are plain text, read one byte per character.
    /// </summary>
    internal static class CellChekDatText
    {
        /// <summary>
        /// The parsers reject longer texts before splitting them. FromBytes itself applies no cap.
        /// </summary>
        internal const int MaxTextLength = 262144;

        /// <summary>
        /// Each byte becomes the character with the same code from 0 to 255, so no text encoding is
        /// applied and every byte array decodes, for example 0xB5 becoming 'µ'.
        /// </summary>
        internal static string FromBytes(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            var chars = new char[bytes.Length];
            for (var i = 0; i < bytes.Length; i++)
            {
                chars[i] = (char)bytes[i];
            }
            return new string(chars);
        }

        /// <summary>
        /// "\r\n" is listed first so a Windows line break counts as one break, not two. Lines are
        /// trimmed, and blank lines are dropped, so blank lines anywhere do not change the count.
        /// </summary>
        internal static List<string> Lines(string text)
        {
            return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Line breaks, commas, spaces, tabs and semicolons all separate values, so "12, 34;56"
        /// gives three tokens; runs of separators produce no empty tokens.
        /// </summary>
        internal static List<string> Tokens(string text)
        {
            return text.Split(new[] { '\r', '\n', ',', ' ', '\t', ';' },
                    StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Where(token => token.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Allows only digits with an optional sign: "12.0", "1,000" and " 12" all fail, so an
        /// integer token is taken exactly as written.
        /// </summary>
        internal static bool TryInt(string token, out int value)
        {
            return int.TryParse(token, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Float styles allow a decimal point, an exponent and surrounding whitespace, always read
        /// with '.' as the decimal point. NaN and infinities are refused so later rounding and
        /// range checks see finite values.
        /// </summary>
        internal static bool TryNumber(string token, out double value)
        {
            return double.TryParse(token, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) &&
                   !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// A histogram file: ten cell-area bins running from &lt;200 µm² up
    /// to 1000 and over, then ten side-count bins.
    /// </summary>
    public sealed class CellChekHistogram
    {
        /// <summary>
        /// The file holds BinCount area counts followed by BinCount side counts, matching the ten
        /// labels in each list below.
        /// </summary>
        public const int BinCount = 10;

        public static readonly IReadOnlyList<string> AreaBinLabels = new[]
        {
            "<200", "200", "300", "400", "500",
            "600", "700", "800", "900", ">=1000"
        };

        public static readonly IReadOnlyList<string> SideBinLabels = new[]
        {
            "3", "4", "5", "6", "7", "8", "9", "10", "11", ">=12"
        };

        private CellChekHistogram(int[] areaCounts, int[] sideCounts)
        {
            AreaCounts = areaCounts;
            SideCounts = sideCounts;
        }

        /// <summary>
        /// The file is simply 20 lines of counts – one per bin, in bin
        /// order, areas first.
        /// </summary>
        public IReadOnlyList<int> AreaCounts { get; }
        public IReadOnlyList<int> SideCounts { get; }

        public int AreaTotal
        {
            // Each count is capped at 1,000,000 during parsing, so a total of ten bins stays far
            // inside int range.
            get { return AreaCounts.Sum(); }
        }

        public int SideTotal
        {
            get { return SideCounts.Sum(); }
        }

        /// <summary>
        /// Returns null with a reason in problem for empty or oversized text, for a count of
        /// non-blank lines other than 20, or for a bad line; on success problem stays null.
        /// </summary>
        public static CellChekHistogram Parse(string text, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                problem = "the histogram file is empty";
                return null;
            }
            if (text.Length > CellChekDatText.MaxTextLength)
            {
                problem = "the histogram file is too large";
                return null;
            }
            var lines = CellChekDatText.Lines(text);
            // For example, a file with 19 non-blank lines reports "the histogram file has 19
            // lines, not 20".
            if (lines.Count != BinCount * 2)
            {
                problem = "the histogram file has " + lines.Count +
                          " lines, not " + (BinCount * 2);
                return null;
            }
            var values = new int[BinCount * 2];
            for (var i = 0; i < values.Length; i++)
            {
                // A line must be a whole non-negative integer no larger than 1,000,000; a decimal
                // such as "3.0" is refused by TryInt.
                if (!CellChekDatText.TryInt(lines[i], out var value) ||
                    value < 0 || value > 1000000)
                {
                    problem = "histogram line " + (i + 1) + " is not a count";
                    return null;
                }
                values[i] = value;
            }
            return new CellChekHistogram(
                values.Take(BinCount).ToArray(),
                values.Skip(BinCount).ToArray());
        }
    }

    /// <summary>
    /// The analysis frame: the corner count N, then N X/Y pairs; only
    /// the bounding box of the corners is kept.
    /// </summary>
    public sealed class CellChekAnalysisFrame
    {
        /// <summary>
        /// A fixed box of width 260 and height 400 built from the values here; nothing in this
        /// file's parser produces it.
        /// </summary>
        public static readonly CellChekAnalysisFrame Default =
            new CellChekAnalysisFrame(22, 23, 282, 423);

        private CellChekAnalysisFrame(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
        /// <summary>
        /// Right and Bottom are exclusive edges measured as differences, and Parse guarantees both
        /// are positive.
        /// </summary>
        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }

        /// <summary>
        /// Reads the corner count, checks the number of values against it, and keeps only the
        /// rounded bounding box. Problems are reported through problem with a null result.
        /// </summary>
        public static CellChekAnalysisFrame Parse(string text, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                problem = "the analysis-frame file is empty";
                return null;
            }
            if (text.Length > CellChekDatText.MaxTextLength)
            {
                problem = "the analysis-frame file is too large";
                return null;
            }
            var tokens = CellChekDatText.Tokens(text);
            // The count must be a plain integer from 3 to 64, so a file starting "2" or "4.0" is
            // refused.
            if (tokens.Count < 1 ||
                !CellChekDatText.TryInt(tokens[0], out var corners) ||
                corners < 3 || corners > 64)
            {
                problem = "the analysis-frame file does not start with a corner count";
                return null;
            }
            // The file must have exactly 1 + 2N tokens: four corners need nine values, and extra
            // trailing values are an error, not ignored.
            if (tokens.Count != 1 + 2 * corners)
            {
                problem = "the analysis-frame file has the wrong number of values";
                return null;
            }
            // Starting at the extreme ints means the first corner always sets all four edges.
            var left = int.MaxValue;
            var top = int.MaxValue;
            var right = int.MinValue;
            var bottom = int.MinValue;
            for (var i = 0; i < corners; i++)
            {
                if (!CellChekDatText.TryNumber(tokens[1 + 2 * i], out var x) ||
                    !CellChekDatText.TryNumber(tokens[2 + 2 * i], out var y) ||
                    x < -10000 || x > 10000 || y < -10000 || y > 10000)
                {
                    problem = "an analysis-frame corner is not a number";
                    return null;
                }
                // Coordinates are limited to ±10000 above, so rounding cannot overflow an int.
                // Math.Round uses banker's rounding, so 10.5 becomes 10 and 11.5 becomes 12.
                // Corners (10.4,5), (100.6,5), (100.6,80) and (10.4,80) give Left 10, Right 101,
                // Top 5, Bottom 80.
                left = Math.Min(left, (int)Math.Round(x));
                right = Math.Max(right, (int)Math.Round(x));
                top = Math.Min(top, (int)Math.Round(y));
                bottom = Math.Max(bottom, (int)Math.Round(y));
            }
            // Corners that all share one rounded X or Y collapse to a line or point and are
            // refused here.
            if (right <= left || bottom <= top)
            {
                problem = "the analysis frame has no area";
                return null;
            }
            return new CellChekAnalysisFrame(left, top, right, bottom);
        }
    }

    /// <summary>
    /// A cell-centre point. The cell-centre file holds one block per
    /// object whose first value is its point count, followed by one
    /// "x, y" pair per point.
    /// </summary>
    public struct CellChekPoint
    {
        public CellChekPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// Cell centres grouped into the blocks of the file, in file order.
    /// </summary>
    public sealed class CellChekCenterPoints
    {
        private const int MaxPoints = 20000;

        private CellChekCenterPoints(IReadOnlyList<IReadOnlyList<CellChekPoint>> blocks)
        {
            Blocks = blocks;
        }

        public IReadOnlyList<IReadOnlyList<CellChekPoint>> Blocks { get; }

        /// <summary>
        /// Flattens the blocks lazily in block order, re-walking them on each enumeration.
        /// </summary>
        public IEnumerable<CellChekPoint> AllPoints
        {
            get { return Blocks.SelectMany(block => block); }
        }

        /// <summary>
        /// Reads repeated blocks of a count followed by that many x,y pairs until the tokens run
        /// out. For example, "2 1,2 3,4 1 5 6" gives blocks [(1,2),(3,4)] and [(5,6)]. Any failure
        /// returns null with problem set.
        /// </summary>
        public static CellChekCenterPoints Parse(string text, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                problem = "the cell-centre file is empty";
                return null;
            }
            if (text.Length > CellChekDatText.MaxTextLength)
            {
                problem = "the cell-centre file is too large";
                return null;
            }
            var tokens = CellChekDatText.Tokens(text);
            var blocks = new List<IReadOnlyList<CellChekPoint>>();
            var i = 0;
            var total = 0;
            while (i < tokens.Count)
            {
                // A count of zero is accepted and adds an empty block that still counts toward the
                // block limit.
                if (!CellChekDatText.TryInt(tokens[i], out var count) ||
                    count < 0 || count > MaxPoints)
                {
                    problem = "a cell-centre block does not start with a count";
                    return null;
                }
                i++;
                // Checks that all 2·count coordinate tokens exist before reading, so the pair loop
                // never indexes past the end.
                if (i + 2 * count > tokens.Count)
                {
                    problem = "the cell-centre file ends inside a block";
                    return null;
                }
                total += count;
                // The running total is checked after adding this block, and the block limit before
                // adding it. Together they allow at most 20000 points in at most eight blocks; a
                // ninth block, even an empty one, is refused.
                if (total > MaxPoints || blocks.Count >= 8)
                {
                    problem = "the cell-centre file has too many points";
                    return null;
                }
                var points = new List<CellChekPoint>(count);
                for (var p = 0; p < count; p++)
                {
                    if (!CellChekDatText.TryNumber(tokens[i], out var x) ||
                        !CellChekDatText.TryNumber(tokens[i + 1], out var y))
                    {
                        problem = "a cell centre is not a number";
                        return null;
                    }
                    points.Add(new CellChekPoint(x, y));
                    i += 2;
                }
                blocks.Add(points);
            }
            // Reached when the text held only separators, such as ";,", which yields no tokens and
            // so no blocks.
            if (blocks.Count == 0)
            {
                problem = "the cell-centre file has no points";
                return null;
            }
            return new CellChekCenterPoints(blocks);
        }
    }

    /// <summary>
    /// The trace drawing, read well enough to say whether a pixel is one
    /// of its lines: an 8-bit BMP, plain or RLE8, whose palette colours
    /// are split into dark and light at mid-grey.
    /// </summary>
    public sealed class CellChekTraceDrawing
    {
        /// <summary>
        /// Both sides are capped at 1024 pixels, which bounds the index and mask arrays at about a
        /// million entries.
        /// </summary>
        private const int MaxSide = 1024;

        private CellChekTraceDrawing(int width, int height, bool[] lines)
        {
            Width = width;
            Height = height;
            Lines = lines;
        }

        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// One entry per pixel, row by row from the top (index y·Width + x), whatever the BMP row
        /// order. True marks a pixel whose palette colour was classed light.
        /// </summary>
        public IReadOnlyList<bool> Lines { get; }
        /// <summary>
        /// Counts by walking every pixel on each call.
        /// </summary>
        public int LinePixelCount { get { return Lines.Count(line => line); } }
        /// <summary>The classified pixels, for callers that scan every
        /// pixel and must not pay a call per pixel.</summary>
        internal bool[] LinesArray { get { return (bool[])Lines; } }

        /// <summary>
        /// Coordinates outside the drawing read as false rather than throwing.
        /// </summary>
        public bool IsLine(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Width && y < Height &&
                   Lines[y * Width + x];
        }

        /// <summary>
        /// Malformed BMPs that make Read index past the array or pass bad ranges to a copy turn
        /// into a "damaged" problem; other exceptions still propagate.
        /// </summary>
        public static CellChekTraceDrawing FromBmp(byte[] bytes, out string problem)
        {
            problem = null;
            try
            {
                return Read(bytes, out problem);
            }
            catch (Exception error) when (error is IndexOutOfRangeException ||
                                          error is ArgumentException ||
                                          error is OverflowException)
            {
                problem = "the trace drawing is damaged";
                return null;
            }
        }

        /// <summary>
        /// Validates the header, builds a light/dark table for all 256 palette indices, decodes the
        /// pixels to indices, and maps each index through the table.
        /// </summary>
        private static CellChekTraceDrawing Read(byte[] bytes, out string problem)
        {
            problem = null;
            if (bytes == null || bytes.Length == 0)
            {
                problem = "the trace drawing is empty";
                return null;
            }
            // 54 bytes is the 14-byte file header plus the 40-byte info header whose fields are
            // read below, all little-endian.
            if (bytes.Length < 54 || bytes[0] != (byte)'B' || bytes[1] != (byte)'M')
            {
                problem = "the trace drawing is not a BMP";
                return null;
            }
            // The pixel-data offset sits in the file header; the info-header size tells where the
            // palette starts.
            var dataOffset = I32(bytes, 10);
            var headerSize = I32(bytes, 14);
            if (headerSize < 40 || 14 + headerSize > bytes.Length)
            {
                problem = "the trace drawing has an unknown BMP header";
                return null;
            }
            var width = I32(bytes, 18);
            var height = I32(bytes, 22);
            var bits = U16(bytes, 28);
            var compression = I32(bytes, 30);
            var colorsUsed = I32(bytes, 46);
            // A negative height marks rows stored top-down; its magnitude is the row count.
            var topDown = height < 0;
            var rows = topDown ? -height : height;
            if (width <= 0 || rows <= 0 || width > MaxSide || rows > MaxSide)
            {
                problem = "the trace drawing has an odd size";
                return null;
            }
            if (bits != 8)
            {
                problem = "the trace drawing is not an 8-bit BMP";
                return null;
            }
            if (compression != 0 && compression != 1)
            {
                problem = "the trace drawing uses a BMP compression other than RLE8";
                return null;
            }
            // RLE8 is decoded bottom-up only, so a top-down RLE8 file is refused rather than drawn
            // upside down.
            if (compression == 1 && topDown)
            {
                problem = "an RLE8 trace drawing must be stored bottom-up";
                return null;
            }
            // A colours-used value of 0, or one out of range, means a full 256-entry palette.
            var colors = colorsUsed <= 0 || colorsUsed > 256 ? 256 : colorsUsed;
            var paletteOffset = 14 + headerSize;
            // A short file keeps as many whole 4-byte palette entries as it holds instead of
            // failing.
            if (paletteOffset + 4 * colors > bytes.Length)
            {
                colors = Math.Max(0, (bytes.Length - paletteOffset) / 4);
            }
            // The four-byte palette entries are stored blue, green, red. The weights add up to
            // 1000, so the test is luma ≥ 128: a grey of 200,200,200 gives 200000, which is light,
            // and black gives 0, which is dark.
            var line = new bool[256];
            for (var i = 0; i < 256; i++)
            {
                if (i < colors)
                {
                    var blue = bytes[paletteOffset + 4 * i];
                    var green = bytes[paletteOffset + 4 * i + 1];
                    var red = bytes[paletteOffset + 4 * i + 2];
                    // ITU-R 601 luma against a mid-grey threshold of 128.
                    line[i] = 299 * red + 587 * green + 114 * blue >= 128000;
                }
                else
                {
                    // Indices with no palette entry fall back to their own value: 128 and above
                    // count as light.
                    line[i] = i >= 128;
                }
            }
            // Pixel data must start after the palette and inside the file.
            if (dataOffset < paletteOffset || dataOffset >= bytes.Length)
            {
                problem = "the trace drawing has no pixel data";
                return null;
            }
            var indices = new byte[width * rows];
            if (compression == 0)
            {
                // Rows are padded to a multiple of four bytes, so a width of 10 has a stride of
                // 12, of which only the first 10 bytes are copied.
                var stride = (width + 3) / 4 * 4;
                // The long multiplication keeps the bound check from wrapping.
                if (dataOffset + (long)stride * rows > bytes.Length)
                {
                    problem = "the trace drawing is cut short";
                    return null;
                }
                for (var row = 0; row < rows; row++)
                {
                    // In a bottom-up file the first stored row is the bottom one, so it goes to
                    // the last row of the array.
                    var target = topDown ? row : rows - 1 - row;
                    Buffer.BlockCopy(bytes, dataOffset + row * stride, indices, target * width, width);
                }
            }
            else if (!DecodeRle8(bytes, dataOffset, width, rows, indices, out problem))
            {
                return null;
            }
            // Pixels RLE8 never wrote keep index 0 and are classified like palette entry 0.
            var lines = new bool[width * rows];
            for (var i = 0; i < lines.Length; i++)
            {
                lines[i] = line[indices[i]];
            }
            return new CellChekTraceDrawing(width, rows, lines);
        }

        /// <summary>
        /// Decodes RLE8 into indices, counting y from the bottom row; Put flips each row into
        /// top-down order. It succeeds on an end-of-bitmap marker, or if the data runs out once the
        /// last row has been reached.
        /// </summary>
        private static bool DecodeRle8(
            byte[] bytes, int start, int width, int height, byte[] indices,
            out string problem)
        {
            problem = null;
            var position = start;
            var x = 0;
            var y = 0; // bottom-up, counted from the bottom like real RLE8
            var finished = false;
            while (position + 1 < bytes.Length)
            {
                var count = bytes[position];
                var value = bytes[position + 1];
                position += 2;
                // An encoded run repeats one index: the pair 03 05 writes three pixels of index 5.
                if (count > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        Put(indices, width, height, x + i, y, value);
                    }
                    x += count;
                    continue;
                }
                // A zero count is an escape: 0 ends the line, 1 ends the bitmap, 2 is a jump, and
                // 3 to 255 start an absolute run of that many literal indices.
                if (value == 0)
                {
                    x = 0;
                    y++;
                }
                else if (value == 1)
                {
                    finished = true;
                    break;
                }
                else if (value == 2)
                {
                    if (position + 1 >= bytes.Length)
                    {
                        problem = "the trace drawing is cut short";
                        return false;
                    }
                    // A jump moves right by the next byte and up by the byte after, both unsigned.
                    x += bytes[position];
                    y += bytes[position + 1];
                    position += 2;
                }
                else
                {
                    // An absolute run must lie wholly inside the data before any of its bytes are
                    // copied.
                    if (position + value > bytes.Length)
                    {
                        problem = "the trace drawing is cut short";
                        return false;
                    }
                    for (var i = 0; i < value; i++)
                    {
                        Put(indices, width, height, x + i, y, bytes[position + i]);
                    }
                    x += value;
                    // Absolute runs are padded to an even byte count: a run of 3 advances the
                    // position by 4.
                    position += value + (value & 1);
                }
            }
            // Without an end-of-bitmap marker the data must at least reach the last row: a 4-row
            // image needs three end-of-line escapes.
            if (!finished && y < height - 1)
            {
                problem = "the trace drawing is cut short";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pixels outside the image are dropped rather than reported; a row counted from the bottom
        /// becomes a row counted from the top.
        /// </summary>
        private static void Put(byte[] indices, int width, int height, int x, int rowFromBottom, byte value)
        {
            if (x < 0 || x >= width || rowFromBottom < 0 || rowFromBottom >= height)
            {
                return;
            }
            indices[(height - 1 - rowFromBottom) * width + x] = value;
        }

        /// <summary>
        /// Little-endian signed 32-bit read, so a stored height of 0xFFFFFF80 comes out as −128 for
        /// top-down detection.
        /// </summary>
        private static int I32(byte[] bytes, int offset)
        {
            return bytes[offset] | (bytes[offset + 1] << 8) |
                   (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
        }

        private static int U16(byte[] bytes, int offset)
        {
            return bytes[offset] | (bytes[offset + 1] << 8);
        }
    }

    /// <summary>One pachymetry region: its average in microns and the
    /// number of readings behind it.</summary>
    public sealed class CellChekPachyReading
    {
        public CellChekPachyReading(string region, int averageMicrons, int readings)
        {
            Region = region;
            AverageMicrons = averageMicrons;
            Readings = readings;
        }

        public string Region { get; }
        public int AverageMicrons { get; }
        public int Readings { get; }
    }

    /// <summary>
    /// The row fields a report needs — age and the five pachy regions.
    /// </summary>
    public sealed class CellChekReportRowFacts
    {
        /// <summary>
        /// The key under which ReadAll files these facts.
        /// </summary>
        public int Number { get; private set; }
        public int? Age { get; private set; }

        /// <summary>Measured regions only, in fixed order (Center,
        /// Superior, Nasal, Inferior, Temporal), zero averages dropped.</summary>
        public IReadOnlyList<CellChekPachyReading> RightEyePachy { get; private set; }
            = new CellChekPachyReading[0];
        public IReadOnlyList<CellChekPachyReading> LeftEyePachy { get; private set; }
            = new CellChekPachyReading[0];

        /// <summary>
        /// Follows FilesFor: only "OS" picks the left eye, and any other code picks the right.
        /// </summary>
        public IReadOnlyList<CellChekPachyReading> PachyFor(string eye)
        {
            return string.Equals(eye, "OS", StringComparison.OrdinalIgnoreCase)
                ? LeftEyePachy
                : RightEyePachy;
        }

        private static readonly string[] Regions =
        {
            "Center", "Superior", "Nasal", "Inferior", "Temporal"
        };

        /// <summary>
        /// Uses the rows of the "tblKSS" table; a missing snapshot or table yields an empty
        /// dictionary instead of null.
        /// </summary>
        public static IReadOnlyDictionary<int, CellChekReportRowFacts> ReadAll(
            JetMdbSnapshot snapshot)
        {
            return snapshot != null && snapshot.TryGetTable("tblKSS", out var table) && table != null
                ? ReadAll(table.Rows)
                : new Dictionary<int, CellChekReportRowFacts>();
        }

        /// <summary>
        /// Builds one entry per exam number; rows whose Number is missing or not convertible are
        /// skipped.
        /// </summary>
        public static IReadOnlyDictionary<int, CellChekReportRowFacts> ReadAll(
            IEnumerable<IReadOnlyDictionary<string, object>> rows)
        {
            var facts = new Dictionary<int, CellChekReportRowFacts>();
            if (rows == null)
            {
                return facts;
            }
            foreach (var row in rows)
            {
                var number = Int(row, "Number");
                // When several rows share a number, the first one read wins and later ones are
                // ignored.
                if (number != null && !facts.ContainsKey(number.Value))
                {
                    facts[number.Value] = new CellChekReportRowFacts
                    {
                        Number = number.Value,
                        Age = Int(row, "Age"),
                        RightEyePachy = Pachy(row, "OD"),
                        LeftEyePachy = Pachy(row, "OS")
                    };
                }
            }
            return facts;
        }

        /// <summary>
        /// Reads columns such as "Center(AVE)_OD" and "Center(NUM)_OD" in the fixed region order. A
        /// region whose average is missing, zero or negative is left out, and a missing reading
        /// count becomes 0.
        /// </summary>
        private static IReadOnlyList<CellChekPachyReading> Pachy(
            IReadOnlyDictionary<string, object> row, string eye)
        {
            var list = new List<CellChekPachyReading>();
            foreach (var region in Regions)
            {
                var value = Int(row, region + "(AVE)_" + eye) ?? 0;
                if (value > 0)
                {
                    list.Add(new CellChekPachyReading(
                        region, value, Int(row, region + "(NUM)_" + eye) ?? 0));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null for a null row, a missing column, a null or DBNull value, or anything
        /// Convert.ToInt32 cannot turn into an int.
        /// </summary>
        private static int? Int(IReadOnlyDictionary<string, object> row, string column)
        {
            if (row == null || !row.TryGetValue(column, out var value) ||
                value == null || value is DBNull)
            {
                return null;
            }
            try
            {
                // Strings are parsed with invariant culture and floating values are rounded to the
                // nearest even integer, so 2.5 becomes 2; values beyond int range become null
                // through the overflow catch.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }
    }
}
