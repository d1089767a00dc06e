using System;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The both-eyes page (landscape): each eye's exam information, Greyscale (CO), index box and
    /// comparison legend side by side, the left eye's exam on the left; and the patient block the
    /// landscape pages print above the header rule.
    /// </summary>
    internal static class EyeSuiteBothEyesPage
    {
        internal static byte[] Render(EyeSuitePrintoutExam left, EyeSuitePrintoutExam right,
            EyeSuitePrintoutPatient patient, EyeSuitePrintoutOptions options)
        {
            EsPageFormat pf = EsPageFormat.Create(options, true);
            EsPdfDocument document = new EsPdfDocument();
            EsPdfGraphics g = new EsPdfGraphics(document, pf.PageWidth, pf.PageHeight);
            double headerY = EsPageFrame.HeaderLineY();
            EsPageFrame.HeaderLine(g, pf, headerY);
            EsPageFrame.Footer(g, pf, options, EyeSuiteText.Device(left.Input.DeviceId));
            PatientBlock(g, pf, patient);

            double top = headerY + EsPageFormat.MmToPoints(6.5f);
            int footer = 24 + JavaFont.Plain(9).Descent;
            int height = (int)(pf.IH - footer - EsPageFormat.MmToPoints(3f) - top);
            EsExamView[] views = { new EsExamView(left, patient), new EsExamView(right, patient) };
            for (int i = 0; i < views.Length; i++)
            {
                g.PushTransform();
                g.Translate(pf.IX + i * (pf.Wi / 2), pf.IY + top);
                Side(g, views[i], options.RepresentationMode, pf.Wi / 2, height);
                g.PopTransform();
            }
            return document.Build(g, options.CreationDate, EyeSuitePrintout.Producer);
        }

        /// <summary>The patient line (bold 8, cut to two thirds of the width) and the ID line above the header rule.</summary>
        internal static void PatientBlock(EsPdfGraphics g, EsPageFormat pf, EyeSuitePrintoutPatient patient)
        {
            JavaFont bold = JavaFont.Bold(8);
            g.PushTransform();
            g.Translate(pf.IX, pf.IY);
            g.SetColor(0, 0, 0);
            g.Font = bold;
            g.DrawString(EsPageFrame.CutToWidth(bold, pf.IW * 2.0 / 3.0, EsPageFrame.PatientLine(patient)), 0f, bold.Ascent);
            g.Font = JavaFont.Plain(8);
            g.DrawString(EsPageFrame.IdLine(patient), 0f, bold.Ascent + bold.Height);
            g.PopTransform();
        }

        private static void Side(EsPdfGraphics g, EsExamView v, EyeSuiteRepresentationMode mode, int width, int height)
        {
            if (!v.Indices.Comparison)
            {
                throw new NotSupportedException(
                    "A both-eyes side of an exam without a comparison (EyeSuite prints \"Representation not possible\") is not replicated.");
            }
            int line = EsParts.ExamInformation(g, v, mode, EyeSuiteText.Representation(40));
            int size = Math.Min(width - 120, height - line - 20);
            g.PushTransform();
            g.Translate(0, line + 10);
            EsParts.GreyscaleCo(g, v, mode, size, v.Indices.ZoomMax, JavaFont.Plain(6));
            g.PopTransform();
            g.PushTransform();
            g.Translate(size + 15, line + 10);
            EsParts.IndexBox(g, v, mode);
            g.Translate(0, 110);
            if (mode == EyeSuiteRepresentationMode.Hfa)
            {
                EsParts.LegendHfaComparison(g);
            }
            else
            {
                EsParts.LegendOctopusComparison(g);
            }
            g.PopTransform();
        }
    }
}
