using System;
using FellowOakDicom;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// Writes the OPT->OP frame geometry: each OCT frame's scan segment start and end, given in
    /// degrees from the IR-camera centre, projected onto the OP pixels as
    /// <c>row = height/2 + yDeg * W / FOV</c>, <c>col = width/2 + xDeg * W / FOV</c>.
    /// </summary>
    public static class HeyexFrameLocationLinker
    {
        /// <summary>
        /// Adds one <c>OphthalmicFrameLocationSequence</c> per OCT frame. Frames without a matching
        /// scan carry the reference and omit the coordinates.
        /// </summary>
        public static void Link(DicomFile opt, DicomFile op, HeyexSeries series, HeyexExportOptions options)
        {
            if (opt == null) throw new ArgumentNullException("opt");
            if (op == null) throw new ArgumentNullException("op");
            if (series == null) throw new ArgumentNullException("series");
            if (options == null) options = HeyexExportOptions.Default;
            options.Validate();

            var optDataset = opt.Dataset;
            var opDataset = op.Dataset;

            string referencedSopClassUid, referencedSopInstanceUid;
            FrameLocationLinker.LinkReferences(optDataset, opDataset, out referencedSopClassUid, out referencedSopInstanceUid);

            var width = (int)opDataset.GetSingleValueOrDefault(DicomTag.Columns, (ushort)0);
            var height = (int)opDataset.GetSingleValueOrDefault(DicomTag.Rows, (ushort)0);
            if (width <= 0 || height <= 0) return;

            DicomSequence frames;
            if (!optDataset.TryGetSequence(DicomTag.PerFrameFunctionalGroupsSequence, out frames)
                || frames.Items.Count == 0) return;

            var pixelsPerDegree = width / options.IrFovDegrees;
            var frameCount = frames.Items.Count;
            var scans = HeyexFrameOrder.Frames(series);

            for (var index = 0; index < frameCount; index++)
            {
                var location = new DicomDataset();
                location.AddOrUpdate(DicomTag.ReferencedSOPClassUID, referencedSopClassUid);
                location.AddOrUpdate(DicomTag.ReferencedSOPInstanceUID, referencedSopInstanceUid);
                if (index < scans.Count)
                {
                    var meta = scans[index].Meta;
                    float startRow, startColumn, endRow, endColumn;
                    ToPixel(meta.StartX, meta.StartY, width, height, pixelsPerDegree, out startRow, out startColumn);
                    ToPixel(meta.EndX, meta.EndY, width, height, pixelsPerDegree, out endRow, out endColumn);
                    location.AddOrUpdate(DicomTag.ReferenceCoordinates, startRow, startColumn, endRow, endColumn);
                }
                location.AddOrUpdate(DicomTag.OphthalmicImageOrientation, "LINEAR");
                frames.Items[index].AddOrUpdate(new DicomSequence(DicomTag.OphthalmicFrameLocationSequence, location));
            }
        }

        /// <summary>
        /// Scan-grid degrees into OP pixels as (row, column), origin top-left.
        /// </summary>
        public static void ToPixel(double xDeg, double yDeg, int width, int height, double pixelsPerDegree,
            out float row, out float col)
        {
            row = (float)(height / 2.0 + yDeg * pixelsPerDegree);
            col = (float)(width / 2.0 + xDeg * pixelsPerDegree);
        }
    }
}
