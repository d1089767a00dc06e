/*
 * Lays out the fixed parts of a report page: a header rule, a footer band with a centred title and
 * device line, a small-type notice wrapped to fit left of those lines, two image rectangles at the
 * footer, and text helpers for patient lines and width-limited strings. Footer and NoticeRoom work
 * out the same centred x positions from the 9 pt plain font, so the notice room follows where the
 * title and device line are drawn. The drawing methods push a transform, translate to the page's
 * inner origin and pop it again before returning.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Report
{
    internal static class EsPageFrame
    {
        /// <summary>
        /// Width of the right-hand rectangle in BrandAreas, measured in from the inner right edge.
        /// </summary>
        internal const double CompanyLogoWidth = 126.443;
        /// <summary>
        /// Width of the left-hand image rectangle, and also the left offset from which Footer and
        /// NoticeRoom centre the title and device lines.
        /// </summary>
        internal const int ModuleImageWidth = 140;
        /// <summary>
        /// Space kept between the right end of the notice and the nearer of the two centred lines.
        /// </summary>
        internal const int NoticeGap = 8;
        internal const string FooterTitle = "EyeSuite\u2122 Static perimetry";
        internal const int MaxNoticeLines = 4;

        // The header rule sits at max(ascent - 2, 2 * height + ascent - 2)
        // of the 8 pt plain font.
        internal static double HeaderLineY()
        {
            // The second candidate is the first moved down by two line heights, and the larger one
            // wins: with ascent 6 and height 9 the candidates are 4 and 22, giving 22.
            JavaFont font = JavaFont.Plain(8);
            double y = font.Ascent - 2;
            if (y < 2 * font.Height + font.Ascent - 2)
                y = 2 * font.Height + font.Ascent - 2;
            return y;
        }

        internal static void HeaderLine(EsPdfGraphics g, EsPageFormat pf, double hy)
        {
            // The pushed transform is popped at the end, so the translation to the inner area
            // stays local to this rule.
            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.SetColor(0, 0, 0);
            g.StrokeWidth = 1f;
            // hy is measured from the inner top and truncated to int, so 22.6 draws at 22.
            g.DrawLine(0, (int)hy, pf.Wi, (int)hy);
            g.PopTransform();
        }

        // Footer with the default notice about the recreated printout.
        internal static void Footer(EsPdfGraphics g, EsPageFormat pf,
                                    EyeSuitePrintoutOptions options,
                                    string deviceLine)
        {
            // The default notice contains one " — ", so NoticeLines can end its first line there
            // when that part fits.
            Footer(g, pf, options, deviceLine,
                   "Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. " +
                   "MS, MD, PSD, CPSD, SF, DDc, LDc, normal values, comparison values, probability maps, greyscale, defect curve and quadrant values are calculated by DradeZa from the saved thresholds, not measured by the device.");
        }

        // The footer band: a rule, the centred title and device lines, and
        // the notice in small type at the left.
        internal static void Footer(EsPdfGraphics g, EsPageFormat pf,
                                    EyeSuitePrintoutOptions options,
                                    string deviceLine, string noticeText)
        {
            JavaFont font = JavaFont.Plain(9);
            // The band is 24 units plus the 9 pt descent tall; translating by IH minus that puts
            // its top rule at y 0, the same band top that BrandAreas works out in page
            // coordinates.
            int framewide = 24 + font.Descent;
            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.Translate(0, pf.IH - framewide);
            g.SetColor(0, 0, 0);
            g.StrokeWidth = 1f;
            g.DrawLine(0, 0, pf.Wi, 0);

            // NoticeRoom subtracts the same 126; the two must stay equal or the notice may run
            // into the centred lines.
            int yoffset = 126;

            string title = FooterTitle;
            string device = deviceLine;
            g.Font = font;
            int xtitle = (int)font.BoundsWidth(title);
            // Centres the title between ModuleImageWidth and IW - 126: with IW 500 and a title 100
            // wide, 140 + (500 - 126 - 140 - 100) * 0.5 gives x 207.
            int bmax = (int)(ModuleImageWidth + (pf.IW - yoffset - ModuleImageWidth - xtitle) * 0.5);
            // The title baseline is 4 plus half a line; the device line goes one full line height
            // lower.
            int yy = (int)(4 + font.Height * 0.5);
            g.SetColor(0, 0, 0);
            g.DrawString(title, bmax, yy);

            int xdevice = (int)font.BoundsWidth(device);
            int bmaxdevice = (int)(ModuleImageWidth + (pf.IW - yoffset - ModuleImageWidth - xdevice) * 0.5);
            g.DrawString(device, bmaxdevice, yy + font.Height);

            JavaFont small = JavaFont.Plain(5);
            g.Font = small;
            // The room comes from NoticeRoom, which repeats the x computations above for the same
            // device line.
            IReadOnlyList<string> notice = NoticeLines(noticeText, small, NoticeRoom(pf, device));
            for (int i = 0; i < notice.Count; i++)
            {
                // Every notice line starts at the band's left edge; its baseline depends only on
                // its index and the line count.
                g.DrawString(notice[i], 0f, NoticeBaseline(i, notice.Count));
            }
            g.PopTransform();
        }

        internal static double NoticeRoom(EsPageFormat pf, string deviceLine)
        {
            JavaFont font = JavaFont.Plain(9);
            int yoffset = 126;
            int xtitle = (int)font.BoundsWidth(FooterTitle);
            int bmax = (int)(ModuleImageWidth + (pf.IW - yoffset - ModuleImageWidth - xtitle) * 0.5);
            // A null device line counts as zero width, which puts its x at the middle of the
            // centring span.
            int xdevice = (int)font.BoundsWidth(deviceLine ?? string.Empty);
            int bmaxdevice = (int)(ModuleImageWidth + (pf.IW - yoffset - ModuleImageWidth - xdevice) * 0.5);
            // Takes the left edge of whichever centred line starts further left, minus the gap: x
            // 207 for the title and 180 for the device line leave 172.
            return Math.Min(bmax, bmaxdevice) - NoticeGap;
        }

        // Breaks after " — " when the first part fits the room left of the
        // centred lines; the rest breaks on whole words.
        internal static IReadOnlyList<string> NoticeLines(string text, JavaFont font, double room)
        {
            var lines = new List<string>();
            // Null or empty text gives an empty list, so Footer draws no notice.
            if (string.IsNullOrEmpty(text))
                return lines;
            string rest = text;
            int sep = text.IndexOf(" — ", StringComparison.Ordinal);
            // sep + 2 keeps the space and dash, so "ab — cd" gives a first line "ab —" and a rest
            // of "cd"; a separator at index 0, or a first part wider than room, leaves the whole
            // text to word wrapping.
            if (sep > 0 && font.BoundsWidth(text.Substring(0, sep + 2)) <= room)
            {
                lines.Add(text.Substring(0, sep + 2));
                rest = text.Substring(sep + 3);
            }
            string current = string.Empty;
            // Splitting drops runs of spaces, so text made only of spaces yields no line.
            foreach (string word in rest.Split(new[] { ' ' },
                                               StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                // A line is closed only once it already holds a word, so a single word wider than
                // room still gets a line of its own and is never cut.
                if (current.Length > 0 && font.BoundsWidth(candidate) > room)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            if (current.Length > 0)
                lines.Add(current);
            return lines;
        }

        // The last line takes baseline 24, earlier lines 6 units above each other.
        internal static int NoticeBaseline(int index, int count)
        {
            // One line sits at 16 and two at 12 and 19; from three lines on, the last sits at 24
            // with 6 between lines, so four lines sit at 6, 12, 18 and 24 below the band's top
            // rule.
            if (count <= 1)
                return 16;
            if (count == 2)
                return index == 0 ? 12 : 19;
            return 24 - 6 * (count - 1 - index);
        }

        /// <summary>
        /// Returns two rectangles in page coordinates as {left, top, right, bottom}, both running
        /// from 2 to 26 units below the footer band's top: the left one is ModuleImageWidth plus
        /// 160 wide from the inner left edge, the right one is the logo width widened by 2 on each
        /// side.
        /// </summary>
        internal static double[][] BrandAreas(EsPageFormat pf)
        {
            JavaFont font = JavaFont.Plain(9);
            // This is the same band top Footer uses, computed without its translation because
            // these areas are in page units.
            double bottom = pf.IY + pf.IH - (24 + font.Descent);
            const int moduleW = ModuleImageWidth;
            const int maxWidth = 160;
            double companyW = CompanyLogoWidth;
            double moduleLeft = pf.IX;
            double companyLeft = pf.IX + pf.IW - companyW;
            double imageY = bottom + 2;
            return new[]
            {
                new[] { moduleLeft, imageY,
                        moduleLeft + moduleW + maxWidth, bottom + 26 },
                new[] { companyLeft - 2, imageY,
                        pf.IX + pf.IW + 2, bottom + 26 },
            };
        }

        // "Last First, birth date", trimmed around the name.
        internal static string PatientLine(EyeSuitePrintoutPatient patient)
        {
            // A null patient gives a fixed text in place of the name line.
            if (patient == null)
                return "Patient is not defined";
            string birth = patient.BirthDate.HasValue
                ? EyeSuiteText.BirthDate(patient.BirthDate.Value) : string.Empty;
            // Missing names become empty before trimming, so a last name "X" with no first name
            // gives "X, " plus the birth date, and a patient with no birth date keeps the trailing
            // ", ".
            return EyeSuitePrintoutExam.JavaTrim((patient.LastName ?? string.Empty) + " "
                 + (patient.FirstName ?? string.Empty)) + ", " + birth;
        }

        internal static string IdLine(EyeSuitePrintoutPatient patient)
        {
            // Both a missing patient and an empty ID give an empty string rather than a bare "ID
            // ".
            if (patient == null || string.IsNullOrEmpty(patient.PatientId))
                return string.Empty;
            return "ID " + patient.PatientId;
        }

        // Shortens a string, marked with "..", until it fits the width.
        internal static string CutToWidth(JavaFont font, double maxWidth, string s)
        {
            if (s == null)
                return string.Empty;
            int len = s.Length;
            while (true)
            {
                // Drops one character per pass and adds ".." once anything is dropped; an "abcdef"
                // that is too wide is next tried as "abcde..", which can be wider than the full
                // string.
                string part = s.Substring(0, len) + (len < s.Length ? ".." : "");
                // At length zero the result is returned even if it is wider than maxWidth, so a
                // very small width yields ".." for any non-empty s and "" for an empty one.
                if (font.BoundsWidth(part) <= maxWidth || len == 0)
                    return part;
                len--;
            }
        }
    }
}
