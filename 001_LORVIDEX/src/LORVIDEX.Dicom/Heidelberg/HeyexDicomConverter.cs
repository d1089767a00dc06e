/*
 * Converts one HeyexSeries into an OPT DICOM file and, when HeyexOpWriter returns one, an OP DICOM
 * file, and the two share a study and a frame of reference. The study and frame-of-reference UIDs
 * are derived from the patient and exam ids, and the two series UIDs also use the series id. The
 * OPT writer runs first and returns its geometry through an out stats value. The frame-location
 * linker runs only when both files exist, and the result copies the UIDs and the stats.
 */
using System;
using FellowOakDicom;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>Both DICOM objects of one converted exam.</summary>
    public sealed class HeyexConversionResult
    {
        /// <summary>
        /// The internal constructor and internal setters mean that only this assembly, through
        /// Convert, fills a result, and callers can only read it.
        /// </summary>
        internal HeyexConversionResult() { }
        public DicomFile Opt { get; internal set; }
        public DicomFile Op { get; internal set; }
        public string StudyInstanceUid { get; internal set; }
        public string FrameOfReferenceUid { get; internal set; }
        public string OptSeriesInstanceUid { get; internal set; }
        /// <summary>
        /// Null whenever Op is null, even though Convert always computes an OP series UID.
        /// </summary>
        public string OpSeriesInstanceUid { get; internal set; }
        // OPT geometry facts.
        public int FrameCount { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public double ScaleXMm { get; internal set; }
        public double ScaleYMm { get; internal set; }
        public double SliceSpacingMm { get; internal set; }
        public int WindowLow { get; internal set; }
        public int WindowHigh { get; internal set; }
    }

    /// <summary>
    /// Converts one Heidelberg series into an OPT DICOM object and, where the
    /// series yields one, an OP DICOM object in the same study.
    /// </summary>
    public static class HeyexDicomConverter
    {
        public static HeyexConversionResult Convert(HeyexSeries series, HeyexExportOptions options)
        {
            if (series == null) { throw new ArgumentNullException("series"); }
            // A null options argument falls back to HeyexExportOptions.Default, and Validate runs
            // on whichever instance is used, before any UID or writer call.
            if (options == null) { options = HeyexExportOptions.Default; }
            options.Validate();
            string studyUid = HeyexDicomUids.StudyInstanceUid(series.Pid, series.Eid);
            string frameOfReferenceUid = HeyexDicomUids.FrameOfReferenceUid(series.Pid, series.Eid);
            string optSeriesUid = HeyexDicomUids.OptSeriesInstanceUid(series.Pid, series.Eid, series.Sid);
            string opSeriesUid = HeyexDicomUids.OpSeriesInstanceUid(series.Pid, series.Eid, series.Sid);
            HeyexOptWriter.WriteStats optStats;
            DicomFile opt = HeyexOptWriter.Write(series, options, new HeyexStudyContext
            {
                StudyInstanceUid = studyUid,
                FrameOfReferenceUid = frameOfReferenceUid,
                SeriesInstanceUid = optSeriesUid,
            }, out optStats);
            DicomFile op = HeyexOpWriter.Write(series, options, new HeyexStudyContext
            {
                StudyInstanceUid = studyUid,
                FrameOfReferenceUid = frameOfReferenceUid,
                SeriesInstanceUid = opSeriesUid,
            });
            if (op != null)
            {
                // The linker needs both objects, so a series for which the OP writer returns null
                // keeps an OPT file without this link.
                HeyexFrameLocationLinker.Link(opt, op, series, options);
            }
            return new HeyexConversionResult
            {
                Opt = opt,
                Op = op,
                StudyInstanceUid = studyUid,
                FrameOfReferenceUid = frameOfReferenceUid,
                OptSeriesInstanceUid = optSeriesUid,
                OpSeriesInstanceUid = op == null ? null : opSeriesUid,
                FrameCount = optStats.FrameCount,
                Width = optStats.Width,
                Height = optStats.Height,
                ScaleXMm = optStats.ScaleXMm,
                ScaleYMm = optStats.ScaleYMm,
                SliceSpacingMm = optStats.SliceSpacingMm,
                WindowLow = optStats.WindowLow,
                WindowHigh = optStats.WindowHigh,
            };
        }
    }
}
