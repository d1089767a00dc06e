/*
 * Builds, as text only, the file names and the JSON manifest for exporting one Heidelberg series,
 * keyed by its patient, exam and series ids. FileNames derives every export name from Stem and
 * leaves the IR and segmentation names null when the caller reports they are absent. ManifestJson
 * then takes those names, the geometry and the series, and writes a fixed set of keys in a fixed
 * order with two-space indentation. It assembles the JSON by hand through Line, Str, StrOrNull and
 * Int, and those helpers decide how null and empty values appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>Geometry and DICOM identifiers recorded in the export manifest.</summary>
    public sealed class HeyexExportGeometry
    {
        public int FrameCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double ScaleXMm { get; set; }
        public double ScaleYMm { get; set; }
        public double SliceSpacingMm { get; set; }
        public string StudyInstanceUid { get; set; }
        public string OptSeriesInstanceUid { get; set; }
        public string OpSeriesInstanceUid { get; set; }
        public string OptSopInstanceUid { get; set; }
        public string OpSopInstanceUid { get; set; }
    }

    /// <summary>The file names of one export. Null where the export has no such file.</summary>
    public sealed class HeyexExportFileNames
    {
        public const string Manifest = "manifest.json";

        public string Opt { get; set; }
        public string Ir { get; set; }
        public string SegmentationJson { get; set; }
        public string SegmentationBin { get; set; }
    }

    /// <summary>
    /// Naming and manifest text for an export of one Heidelberg series: files named by Heidelberg IDs,
    /// plus a manifest carrying what those files do not.
    ///
    /// Everything here is text. No file is opened or written by this class.
    /// </summary>
    public static class HeyexSegmentationExport
    {
        /// <summary>Manifest schema version.</summary>
        public const string ManifestVersion = "1.0";

        /// <summary>The local sidecar folder name.</summary>
        public const string LocalSidecarFolderName = "heyex-oct-seg";

        /// <summary>`{sid}.json`.</summary>
        public static string LocalSidecarJsonName(int sid)
        {
            // Invariant culture keeps the number's text independent of the machine's locale, so
            // sid 42 gives "42.json".
            return sid.ToString(CultureInfo.InvariantCulture) + ".json";
        }

        /// <summary>`{sid}.seg.bin`.</summary>
        public static string LocalSidecarBinName(int sid)
        {
            return sid.ToString(CultureInfo.InvariantCulture) + ".seg.bin";
        }

        /// <summary>
        /// `heyex-{pid}-{eid}-{sid}` — the stem of every file the export produces.
        /// </summary>
        public static string Stem(int pid, int eid, int sid)
        {
            // For example, Stem(12, 345, 6789) yields "heyex-12-345-6789", and every export name
            // in FileNames appends a suffix to this.
            return "heyex-" + pid.ToString(CultureInfo.InvariantCulture) + "-" +
                eid.ToString(CultureInfo.InvariantCulture) + "-" + sid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The three path segments under the destination root.</summary>
        public static string[] RelativeFolderSegments(int pid, int eid, int sid)
        {
            // The order is patient, exam, series, so (12, 345, 6789) gives {"12", "345", "6789"}.
            return new[] { pid.ToString(CultureInfo.InvariantCulture), eid.ToString(CultureInfo.InvariantCulture), sid.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>Every name the manifest and the destination agree on. Null where the input has none to give.</summary>
        public static HeyexExportFileNames FileNames(int pid, int eid, int sid, bool hasIr, bool hasLayers)
        {
            // The OPT name is always produced. For example, (12, 345, 6789, false, true) gives Ir
            // null and SegmentationJson "heyex-12-345-6789_segmentation.json".
            string stem = Stem(pid, eid, sid);
            return new HeyexExportFileNames
            {
                Opt = stem + "_opt.dcm",
                Ir = hasIr ? stem + "_ir.dcm" : null,
                SegmentationJson = hasLayers ? stem + "_segmentation.json" : null,
                SegmentationBin = hasLayers ? stem + "_segmentation.seg.bin" : null
            };
        }

        /// <summary>
        /// Throws ArgumentNullException for a null series, geometry or files argument, but accepts
        /// null layerNames and writes an empty array for it. Each section passes comma false on its
        /// last key so that no trailing comma precedes a closing brace.
        /// </summary>
        public static string ManifestJson(HeyexSeries series, HeyexExportGeometry geometry, HeyexExportFileNames files, IReadOnlyList<string> layerNames)
        {
            if (series == null) throw new ArgumentNullException("series");
            if (geometry == null) throw new ArgumentNullException("geometry");
            if (files == null) throw new ArgumentNullException("files");

            HeyexPatient patient = series.Patient;
            // 2048 is only a starting capacity, and the builder grows if the manifest is longer.
            var sb = new StringBuilder(2048);
            sb.Append("{\n");

            Line(sb, 1, "version", Str(ManifestVersion), true);
            Line(sb, 1, "source", Str(HeyexSegmentation.Source), true);

            sb.Append("  \"patient\": {\n");
            // A missing patient, or one without an id, writes a JSON null rather than an empty
            // string.
            Line(sb, 2, "heyexId", patient != null && patient.HasPatientId ? Str(patient.PatientId) : "null", true);
            Line(sb, 2, "heyexPid", Int(series.Pid), true);
            // When a patient exists this always writes a string, so null surname and given name
            // produce ", ".
            Line(sb, 2, "name", patient != null ? Str(patient.Surname + ", " + patient.GivenName) : "null", true);
            Line(sb, 2, "dob", patient != null && patient.BirthDate.HasValue ? Str(patient.BirthDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) : "null", true);
            Line(sb, 2, "sex", patient != null && patient.DicomSex != null ? Str(patient.DicomSex) : "null", false);
            sb.Append("  },\n");

            sb.Append("  \"exam\": {\n");
            Line(sb, 2, "eid", Int(series.Eid), true);
            // ToUniversalTime converts a Local or Unspecified DateTime from local time and leaves
            // a Utc value unchanged before it is formatted with a literal Z.
            Line(sb, 2, "utc", series.ExamUtc.HasValue ? Str(series.ExamUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)) : "null", true);
            // Unconditional, so "no recoverable clock existed" is told apart from "not recorded".
            Line(sb, 2, "timeSource", Str(series.Meta.ExamTimeSource.ToString()), false);
            sb.Append("  },\n");

            sb.Append("  \"series\": {\n");
            Line(sb, 2, "sid", Int(series.Sid), true);
            Line(sb, 2, "eye", series.Eye == null ? "null" : Str(series.Eye), true);
            Line(sb, 2, "device", series.DeviceName == null ? "null" : Str(series.DeviceName), true);
            Line(sb, 2, "nBscans", Int(geometry.FrameCount), true);
            Line(sb, 2, "width", Int(geometry.Width), true);
            Line(sb, 2, "height", Int(geometry.Height), true);
            // Doubles go through the sidecar's number formatter, so the manifest and the sidecar
            // write numbers the same way.
            Line(sb, 2, "scaleX", SegmentationSidecar.Num(geometry.ScaleXMm), true);
            Line(sb, 2, "scaleY", SegmentationSidecar.Num(geometry.ScaleYMm), true);
            Line(sb, 2, "spacing", SegmentationSidecar.Num(geometry.SliceSpacingMm), true);
            // StrOrNull turns both null and empty UIDs into JSON null, so a blank UID never
            // appears as "".
            Line(sb, 2, "studyUid", StrOrNull(geometry.StudyInstanceUid), true);
            Line(sb, 2, "optSeriesUid", StrOrNull(geometry.OptSeriesInstanceUid), true);
            Line(sb, 2, "opSeriesUid", StrOrNull(geometry.OpSeriesInstanceUid), true);
            Line(sb, 2, "optSopUid", StrOrNull(geometry.OptSopInstanceUid), true);
            Line(sb, 2, "opSopUid", StrOrNull(geometry.OpSopInstanceUid), false);
            sb.Append("  },\n");

            sb.Append("  \"layers\": [");
            // The array stays on one line, and null or empty input yields "[]".
            if (layerNames != null && layerNames.Count > 0)
            {
                for (int i = 0; i < layerNames.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(Str(layerNames[i]));
                }
            }
            sb.Append("],\n");

            sb.Append("  \"files\": {\n");
            Line(sb, 2, "opt", StrOrNull(files.Opt), true);
            Line(sb, 2, "ir", StrOrNull(files.Ir), true);
            Line(sb, 2, "segmentationJson", StrOrNull(files.SegmentationJson), true);
            Line(sb, 2, "segmentationBin", StrOrNull(files.SegmentationBin), false);
            sb.Append("  }\n");
            // The closing brace has no trailing newline, so the returned text ends exactly at the
            // object.
            sb.Append('}');
            return sb.ToString();
        }

        // --- JSON assembly ---

        private static void Line(StringBuilder sb, int level, string key, string rawValue, bool comma)
        {
            // Each level adds two spaces, so level 1 keys sit under the root and level 2 keys sit
            // inside a nested object.
            for (int i = 0; i < level; i++) sb.Append("  ");
            // rawValue is appended as is, so callers must pass an already formatted JSON value
            // through Str, StrOrNull, Int or Num.
            sb.Append(SegmentationSidecar.Quote(key)).Append(": ").Append(rawValue).Append(comma ? ",\n" : "\n");
        }

        private static string Str(string value)
        {
            // Unlike StrOrNull, a null value here becomes the quoted empty string, so the key is
            // always a JSON string.
            return SegmentationSidecar.Quote(value ?? string.Empty);
        }

        private static string StrOrNull(string value)
        {
            return string.IsNullOrEmpty(value) ? "null" : SegmentationSidecar.Quote(value);
        }

        private static string Int(int value)
        {
            // Invariant culture keeps the integer text free of locale-specific formatting.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
