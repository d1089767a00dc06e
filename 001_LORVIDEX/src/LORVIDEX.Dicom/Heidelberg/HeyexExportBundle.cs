using System;
using System.Collections.Generic;
using FellowOakDicom;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// Everything a Heidelberg export owns: the parsed <see cref="HeyexSeries"/>, the converted
    /// OPT/OP pair, the extracted segmentation, and the geometry shared by both.
    /// </summary>
    public sealed class HeyexExportBundle
    {
        HeyexExportBundle() { }

        public HeyexSeries Series { get; private set; }

        public HeyexConversionResult Conversion { get; private set; }

        /// <summary>The extracted segmentation layers.</summary>
        public SegmentationLayerSet Layers { get; private set; }

        /// <summary>Whether any segmentation layer was extracted.</summary>
        public bool HasLayers { get { return Layers.LayerCount > 0; } }

        /// <summary>The layers as JSON.</summary>
        public string SegmentationJson { get; private set; }

        /// <summary>The same layers in binary form.</summary>
        public byte[] SegmentationBinary { get; private set; }

        public HeyexExportGeometry Geometry { get; private set; }

        public HeyexExportFileNames FileNames { get; private set; }

        /// <summary>The export manifest as JSON.</summary>
        public string ManifestJson { get; private set; }

        /// <summary>
        /// Path segments identifying this record's folder, built from patient, exam and series ids.
        /// </summary>
        public string[] RelativeFolderSegments { get; private set; }

        /// <summary>Name of the JSON sidecar written beside the OPT.</summary>
        public string LocalSidecarJsonName { get { return HeyexSegmentationExport.LocalSidecarJsonName(Series.Sid); } }

        /// <summary>Name of the binary sidecar written beside the OPT.</summary>
        public string LocalSidecarBinName { get { return HeyexSegmentationExport.LocalSidecarBinName(Series.Sid); } }

        public static HeyexExportBundle Build(HeyexSeries series, HeyexConversionResult conversion)
        {
            if (series == null) throw new ArgumentNullException("series");
            if (conversion == null) throw new ArgumentNullException("conversion");
            if (conversion.Opt == null) throw new ArgumentException("The conversion holds no OPT.", "conversion");

            var optSop = conversion.Opt.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);
            var opSop = conversion.Op == null ? null : conversion.Op.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty);
            if (string.IsNullOrEmpty(opSop)) opSop = null;

            var geometry = new HeyexExportGeometry
            {
                FrameCount = conversion.FrameCount,
                Width = conversion.Width,
                Height = conversion.Height,
                ScaleXMm = conversion.ScaleXMm,
                ScaleYMm = conversion.ScaleYMm,
                SliceSpacingMm = conversion.SliceSpacingMm,
                StudyInstanceUid = conversion.StudyInstanceUid,
                OptSeriesInstanceUid = conversion.OptSeriesInstanceUid,
                OpSeriesInstanceUid = conversion.OpSeriesInstanceUid,
                OptSopInstanceUid = optSop,
                OpSopInstanceUid = opSop
            };

            var layers = HeyexSegmentation.FromSeries(series, conversion.ScaleXMm,
                optSop, opSop, series.SdbFileName);
            var layerNames = new List<string>(layers.LayerCount);
            foreach (var layer in layers.Layers) layerNames.Add(layer.Name);
            var fileNames = HeyexSegmentationExport.FileNames(series.Pid, series.Eid, series.Sid,
                conversion.Op != null, layers.LayerCount > 0);

            return new HeyexExportBundle
            {
                Series = series,
                Conversion = conversion,
                Layers = layers,
                SegmentationJson = SegmentationSidecar.ToJson(layers),
                SegmentationBinary = SegmentationSidecar.ToBinary(layers),
                Geometry = geometry,
                FileNames = fileNames,
                ManifestJson = HeyexSegmentationExport.ManifestJson(series, geometry, fileNames, layerNames),
                RelativeFolderSegments = HeyexSegmentationExport.RelativeFolderSegments(
                    series.Pid, series.Eid, series.Sid)
            };
        }
    }
}
