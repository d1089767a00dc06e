/*
 * Plain choice lists: report file kinds, which are public, plus internal horizontal alignments and
 * a regular-or-bold font choice.
 */
namespace LORVIDEX.Core.Garvilia.Report
{
    public enum CellChekReportFileKind
    {
        CellPicture,
        EyePicture,
        TraceDrawing,
        CenterPoints,
        Histogram,
        AnalysisFrame
    }

    internal enum PdfAlign
    {
        Left,
        Center,
        Right
    }

    internal enum PdfFont
    {
        Regular,
        Bold
    }
}
