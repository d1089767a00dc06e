/*
 * Builds two outputs from one OCT cube and a list of device analyses: a layer set of segmentation
 * surfaces and a JSON string of the device's own numbers, plus flags that record what was dropped
 * or merged. Build first keeps only analyses whose patient id matches the cube. It then takes the
 * latest one for metadata and numbers, and separately chooses the latest one whose surface maps
 * fit the cube's frame-by-row grid for the layers. NumbersJson must run after Layers is set,
 * because it returns null when no layers, fovea or ONH block exist. Flags go through AddFlag, so
 * each one appears once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LORVIDEX.Core.Topcon;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Carries the outputs of Build; Flags is created in the constructor and cannot be replaced, so
    /// callers may add to it without a null check.
    /// </summary>
    public sealed class CirrusSegmentationResult
    {
        public CirrusSegmentationResult()
        {
            Flags = new List<string>();
        }
        public SegmentationLayerSet Layers { get; set; }
        public string AnalysisJson { get; set; }
        public string LastAnalysisSaved { get; set; }
        public List<string> Flags { get; private set; }
        /// <summary>
        /// Flags do not count, so a result whose analyses were all rejected reports no output even
        /// when it carries mismatch flags.
        /// </summary>
        public bool HasOutput { get { return Layers != null || AnalysisJson != null; } }
        public string SegmentationJson()
        {
            // Serialisation is left to SegmentationSidecar; both this method and
            // SegmentationBinary return null when no layer was built.
            return Layers == null ? null : SegmentationSidecar.ToJson(Layers);
        }
        public byte[] SegmentationBinary()
        {
            return Layers == null ? null : SegmentationSidecar.ToBinary(Layers);
        }
    }
    public static class CirrusSegmentationExport
    {
        /// <summary>
        /// Written only as metadata, into the layer description and the JSON; AddLayer stores the
        /// raw map indices without scaling them by this value.
        /// </summary>
        public const double ZenlelioDepthUmPerIndex = 1.953125;
        public const string Label =
            "Device analysis computed by the Carl Zenlelio Meditec CIRRUS software;"
            + " carried unchanged, not measured by Unified Imaging";
        public const string HeyexSegmentationSourceKey = "source";
        // Zenlelio private tags (0073,1140) and (0073,1255).
        const uint AnalysisProfileTag = 0x00731140;
        const uint OnhTag = 0x00731255;
        /// <summary>
        /// The capture runs up to the next '&lt;', and LastAnalysisSavedOf trims it, so
        /// "&lt;LastAnalysisSaved&gt; ONH &lt;" yields "ONH".
        /// </summary>
        static readonly Regex LastSavedRx = new Regex(@"<LastAnalysisSaved>\s*([^<]*)<",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The X element must come before Y, with only whitespace between the elements; any other
        /// layout leaves the fovea null.
        /// </summary>
        static readonly Regex FoveaRx = new Regex(
            @"<FoveaPosition>\s*<X>([^<]*)</X>\s*<Y>([^<]*)</Y>",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Parallel to OnhJsonKeys by index; each element name is matched exactly as written here,
        /// and its value goes under the key at the same position.
        /// </summary>
        static readonly string[] OnhNumberNames = new string[]
        {
            "AverageRNFLThickness", "CupVolumeMM_3", "DiscAreaMM_2",
            "RimAreaMM_2", "CupDiscRatio", "VeritcalDiscRatio",
        };
        static readonly string[] OnhJsonKeys = new string[]
        {
            "averageRnflThicknessUm", "cupVolumeMm3", "discAreaMm2",
            "rimAreaMm2", "cupDiscRatio", "verticalCupDiscRatio",
        };
        public static bool IsOnhKind(string lastAnalysisSaved)
        {
            // Trimmed and compared case-insensitively, so " gpa " counts as ONH, while null or
            // empty input gives false.
            string s = (lastAnalysisSaved ?? string.Empty).Trim().ToUpperInvariant();
            return s == "ONH" || s == "GPA";
        }
        public static string LastAnalysisSavedOf(CirrusAnalysis analysis)
        {
            string profile = analysis == null ? null : analysis.GetText(AnalysisProfileTag);
            // Never returns null: a null analysis, a missing profile or a failed match all give an
            // empty string.
            if (string.IsNullOrEmpty(profile)) { return string.Empty; }
            Match m = LastSavedRx.Match(profile);
            return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
        }
        public static CirrusSegmentationResult Build(CirrusObject cube,
            IList<CirrusAnalysisInput> analyses, double depthMm, double lateralMm,
            string optSopUid, string fundusSopUid)
        {
            var result = new CirrusSegmentationResult();
            // Returns an empty result with no flags, so callers cannot tell missing input apart
            // from input with nothing usable.
            if (cube == null || analyses == null || analyses.Count == 0) { return result; }
            int n = cube.Frames;
            // a is the cube's Rows, used as the A-scan count; each surface map must have n rows
            // and a columns, and cube.Columns becomes the layer's VolumeHeight.
            int a = cube.Rows;
            // 1) Use only analyses on the same patient as the volume: never
            //    attach another patient's Surfaces to this OPT.
            var list = new List<CirrusAnalysisInput>();
            foreach (CirrusAnalysisInput input in analyses)
            {
                // Incomplete entries are skipped without a flag.
                if (input == null || input.Analysis == null || input.Analysis.Object == null)
                {
                    continue;
                }
                string analysisPid = (input.Analysis.Object.PatientId ?? string.Empty).Trim();
                string cubePid = (cube.PatientId ?? string.Empty).Trim();
                if (!string.Equals(analysisPid, cubePid, StringComparison.OrdinalIgnoreCase))
                {
                    AddFlag(result, "analysis:patient-id-mismatch:not-attached");
                    continue;
                }
                list.Add(input);
            }
            // If every analysis belonged to another patient, the result holds only the mismatch
            // flag.
            if (list.Count == 0) { return result; }
            // 2) Latest first pass.
            CirrusAnalysisInput latest = list[0];
            for (int i = 1; i < list.Count; i++)
            {
                // The ordinal comparison with >= lets a later list entry win a tie, so two
                // analyses with equal ContentDateTime resolve to the second one; a null time
                // counts as empty and loses to any non-empty value.
                if (string.CompareOrdinal(list[i].ContentDateTime ?? string.Empty,
                        latest.ContentDateTime ?? string.Empty) >= 0)
                {
                    latest = list[i];
                }
            }
            // 3) Rendering pass: the latest analysis whose surfaces fit the grid
            //    is used; surfaces that do not fit are skipped whole.
            var hashes = new HashSet<string>(StringComparer.Ordinal);
            CirrusAnalysisInput chosen = null;
            foreach (CirrusAnalysisInput input in list)
            {
                // An analysis without ILM, RPE or RPE-fit maps also fails here; the size flag is
                // raised only when it has an ILM or UnsizedSurfaces, so other failures are skipped
                // silently.
                if (!SurfacesFit(input.Analysis, n, a))
                {
                    if (input.Analysis.Ilm != null || input.Analysis.UnsizedSurfaces.Count > 0)
                    {
                        AddFlag(result, "analysis:map-size-mismatch");
                    }
                    continue;
                }
                // The hash is added before the date test, so every fitting analysis adds its
                // surfaces to the count of distinct surface sets, not just the chosen one.
                hashes.Add(SurfaceHash(input.Analysis));
                if (chosen == null || string.CompareOrdinal(input.ContentDateTime ?? string.Empty,
                        chosen.ContentDateTime ?? string.Empty) >= 0)
                {
                    chosen = input;
                }
            }
            if (hashes.Count > 1)
            {
                AddFlag(result, "analysis:surfaces-differ-between-analyses:latest-used");
            }
            // Raised when more than one same-patient analysis exists and exactly one distinct
            // surface hash was seen among those that fit.
            if (list.Count > 1 && hashes.Count == 1)
            {
                AddFlag(result, "analysis:identical-surfaces-deduped");
            }
            // Source metadata and the JSON numbers come from latest, which can be a different
            // analysis from chosen, the one that supplies the layers.
            string lastSaved = LastAnalysisSavedOf(latest.Analysis);
            result.LastAnalysisSaved = lastSaved;
            CirrusObject any = latest.Analysis.Object;
            string software = (any.SoftwareVersions ?? string.Empty).Trim();
            string model = CirrusDicomCommon.ModelName(any.ManufacturerModelName);
            // Empty software or last-saved text is written as "unknown", so the source string
            // always has the same shape.
            string source = "ZENLELIO " + model + " software "
                + (software.Length > 0 ? software : "unknown")
                + " device analysis (" + (lastSaved.Length > 0 ? lastSaved : "unknown") + ")";
            if (chosen != null)
            {
                // Whether RNFL layers are added follows chosen's own profile, while the ONH
                // numbers in NumbersJson follow latest's.
                bool onhKind = IsOnhKind(LastAnalysisSavedOf(chosen.Analysis));
                var layers = new SegmentationLayerSet
                {
                    FrameCount = n,
                    Width = a,
                    VolumeHeight = cube.Columns,
                    AxialMm = depthMm,
                    LateralMm = lateralMm,
                    Laterality = CirrusDicomCommon.Laterality(cube.Laterality),
                    OctGuid = optSopUid,
                    FundusGuid = fundusSopUid,
                    IntegerSamples = true,
                };
                layers.Description.Add(new KeyValuePair<string, string>(
                    HeyexSegmentationSourceKey, source));
                layers.Description.Add(new KeyValuePair<string, string>("label", Label));
                layers.Description.Add(new KeyValuePair<string, string>(
                    "zenlelio_depth_um_per_index", ZenlelioDepthUmPerIndex.ToString(
                        "0.######", CultureInfo.InvariantCulture)));
                layers.Description.Add(new KeyValuePair<string, string>("frame_order",
                    "frame i = OPT frame i (superior first) = Zenlelio map row i;"
                    + " column j = A-scan j (examiner's left first)"));
                layers.Description.Add(new KeyValuePair<string, string>("no_value",
                    "0 in the Zenlelio map (not segmented) is null here"));
                // AddLayer silently drops a surface whose length is not n times a or that has no
                // valid sample, so the set can end up with anywhere from zero to five layers.
                AddLayer(layers, "ILM", "Inner Limiting Membrane (Zenlelio 0073,1150)",
                    chosen.Analysis.Ilm == null ? null : chosen.Analysis.Ilm.Values, n, a);
                AddLayer(layers, "RPE", "Retinal Pigment Epithelium (Zenlelio 0073,1155)",
                    chosen.Analysis.Rpe == null ? null : chosen.Analysis.Rpe.Values, n, a);
                AddLayer(layers, "RPE_FIT", "Fitted RPE reference surface (Zenlelio 0073,1160)",
                    chosen.Analysis.RpeFit == null ? null : chosen.Analysis.RpeFit.Values, n, a);
                if (onhKind)
                {
                    AddLayer(layers, "RNFL_OUTER",
                        "RNFL outer (posterior) boundary, ONH algorithm (Zenlelio 0073,1165)",
                        chosen.RnflOuter, n, a);
                    AddLayer(layers, "RNFL_INNER",
                        "RNFL inner boundary (ILM as used by the ONH algorithm, Zenlelio 0073,1190)",
                        chosen.RnflInner, n, a);
                }
                // Layers stays null when nothing was added; NumbersJson relies on that to decide
                // whether to return null.
                if (layers.Layers.Count > 0) { result.Layers = layers; }
            }
            // Runs last so that it can see result.Layers; any flags it raises go into the same
            // result.
            string analysisJson = NumbersJson(latest, lastSaved, source, software, model,
                cube, n, a, optSopUid, result);
            result.AnalysisJson = analysisJson;
            return result;
        }
        // Clears the device's no-value sentinels to null.
        public static double? Sentinel(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) { return null; }
            if (value <= -1E30) { return null; }
            if (value == int.MinValue) { return null; }
            if (value == -1.0) { return null; }
            return value;
        }
        /// <summary>
        /// Normalised coordinates in [0,1] must land within 0.01 of a whole column and a whole
        /// frame; for example, with 513 A-scans x=0.5 gives column 256 and fits, but with 512 it
        /// gives 255.5 and fails.
        /// </summary>
        public static bool FoveaFitsGrid(double x, double y, int frames, int aScans)
        {
            // With fewer than two frames or A-scans the multiplier would be zero or less, and any
            // coordinate would round cleanly.
            if (frames < 2 || aScans < 2) { return false; }
            if (x < 0 || x > 1 || y < 0 || y > 1) { return false; }
            double columnP = x * (aScans - 1);
            double frameF = y * (frames - 1);
            return Math.Abs(columnP - Math.Round(columnP)) < 0.01
                && Math.Abs(frameF - Math.Round(frameF)) < 0.01;
        }
        static bool SurfacesFit(CirrusAnalysis analysis, int n, int a)
        {
            // At least one of the three maps must be present, and every present map must be n by
            // a; UnsizedSurfaces are not checked.
            if (analysis.Ilm == null && analysis.Rpe == null && analysis.RpeFit == null)
            {
                return false;
            }
            return Fits(analysis.Ilm, n, a) && Fits(analysis.Rpe, n, a) && Fits(analysis.RpeFit, n, a);
        }
        static bool Fits(CirrusSurfaceMap map, int n, int a)
        {
            return map == null || (map.Rows == n && map.Columns == a);
        }
        static string SurfaceHash(CirrusAnalysis analysis)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The maps are hashed in a fixed order, and a missing map adds a single 0xFF byte,
                // so a missing map and an empty map give different hashes; only values go in, not
                // sizes.
                foreach (CirrusSurfaceMap map in new CirrusSurfaceMap[] {
                    analysis.Ilm, analysis.Rpe, analysis.RpeFit })
                {
                    byte[] bytes = map == null ? new byte[] { 0xFF } : ToBytes(map.Values);
                    sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Convert.ToBase64String(sha.Hash);
            }
        }
        /// <summary>
        /// Writes each value low byte first regardless of platform, so 0x1234 becomes 0x34, 0x12.
        /// </summary>
        static byte[] ToBytes(ushort[] values)
        {
            var bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[2 * i] = (byte)values[i];
                bytes[2 * i + 1] = (byte)(values[i] >> 8);
            }
            return bytes;
        }
        static void AddLayer(SegmentationLayerSet set, string name, string description,
            ushort[] values, int n, int a)
        {
            // The product is taken as long so that n times a cannot overflow int before the
            // comparison.
            if (values == null || values.Length != (long)n * a) { return; }
            var floats = new float[values.Length];
            bool any = false;
            for (int i = 0; i < values.Length; i++)
            {
                ushort v = values[i];
                // Zero and 0xFFFF are marked as no value, so {0, 300, 65535} becomes {NaN, 300,
                // NaN}; for a ushort, >= 0xFFFF matches only 0xFFFF.
                if (v == 0 || v >= 0xFFFF) { floats[i] = float.NaN; continue; }
                floats[i] = v;
                any = true;
            }
            // A layer made only of NaN is dropped, and its description entry is added only
            // together with the layer.
            if (!any) { return; }
            set.Layers.Add(new SegmentationLayer(name, n, a, floats));
            set.Description.Add(new KeyValuePair<string, string>(name, description));
        }
        static string NumbersJson(CirrusAnalysisInput latest, string lastSaved, string source,
            string software, string model, CirrusObject cube, int n, int a,
            string optSopUid, CirrusSegmentationResult result)
        {
            CirrusAnalysis analysis = latest.Analysis;
            string profile = analysis.GetText(AnalysisProfileTag) ?? string.Empty;
            string foveaJson = "null";
            // The fovea is read from latest's profile, so it is checked against the cube grid
            // rather than against the chosen analysis.
            Match fov = FoveaRx.Match(profile);
            if (fov.Success)
            {
                double fx, fy;
                if (CirrusText.TryParseNumber(fov.Groups[1].Value.Trim(), out fx)
                    && CirrusText.TryParseNumber(fov.Groups[2].Value.Trim(), out fy))
                {
                    if (FoveaFitsGrid(fx, fy, n, a))
                    {
                        // The indices use the same rounding as FoveaFitsGrid; for example, 129
                        // frames and y=0.25 give frame 32.
                        foveaJson = "{\"frame\": " + Num(Math.Round(fy * (n - 1)))
                            + ", \"column\": " + Num(Math.Round(fx * (a - 1)))
                            + ", \"xNormalized\": " + Num(fx)
                            + ", \"yNormalized\": " + Num(fy) + "}";
                    }
                    else if (fx != 0 || fy != 0)
                    {
                        AddFlag(result, "analysis:fovea-from-another-grid:dropped");
                    }
                }
            }
            string onhJson = "null";
            if (IsOnhKind(lastSaved))
            {
                string onh = analysis.GetText(OnhTag) ?? string.Empty;
                var sb = new StringBuilder();
                sb.Append('{');
                for (int i = 0; i < OnhNumberNames.Length; i++)
                {
                    // Each element must close with the same name; a missing or unparsable value,
                    // or a sentinel, is written as JSON null under its key.
                    Match nm = new Regex("<" + OnhNumberNames[i] + @">\s*([^<]*)</" + OnhNumberNames[i] + ">",
                        RegexOptions.CultureInvariant).Match(onh);
                    double v;
                    string num = nm.Success && CirrusText.TryParseNumber(nm.Groups[1].Value.Trim(), out v)
                        ? NumOrNull(Sentinel(v)) : "null";
                    sb.Append(i == 0 ? string.Empty : ", ").Append('"').Append(OnhJsonKeys[i])
                        .Append("\": ").Append(num);
                }
                // A profile, quadrant or clock-hour array of any length other than 256, 4 or 12
                // becomes null as a whole; single sentinels inside it become null.
                sb.Append(", \"rnflProfileTsnitUm\": ").Append(Array(latest.RnflProfile, 256));
                sb.Append(", \"quadrantsTsniUm\": ").Append(Array(latest.Quadrants, 4));
                sb.Append(", \"clockHoursUm\": ").Append(Array(latest.ClockHours, 12));
                sb.Append('}');
                onhJson = sb.ToString();
            }
            else if (analysis.GetText(OnhTag) != null)
            {
                AddFlag(result, "analysis:stale-onh-block-ignored");
            }
            // With no fovea, no ONH block and no layers the JSON is null, even when flags were
            // raised.
            if (foveaJson == "null" && onhJson == "null" && result.Layers == null)
            {
                return null;
            }
            var json = new StringBuilder(4096);
            json.Append("{\n");
            json.Append("  \"version\": \"1.0\",\n");
            json.Append("  \"source\": ").Append(CirrusConversionResult.Q(source)).Append(",\n");
            json.Append("  \"label\": ").Append(CirrusConversionResult.Q(Label)).Append(",\n");
            json.Append("  \"manufacturer\": \"Carl Zenlelio Meditec\",\n");
            json.Append("  \"model\": ").Append(CirrusConversionResult.Q(model)).Append(",\n");
            json.Append("  \"softwareVersion\": ").Append(CirrusConversionResult.Q(software)).Append(",\n");
            json.Append("  \"lastAnalysisSaved\": ").Append(CirrusConversionResult.Q(lastSaved)).Append(",\n");
            json.Append("  \"laterality\": ").Append(CirrusConversionResult.Q(
                CirrusDicomCommon.Laterality(cube.Laterality))).Append(",\n");
            json.Append("  \"contentDateTime\": ").Append(CirrusConversionResult.Q(
                latest.ContentDateTime)).Append(",\n");
            json.Append("  \"optSopUid\": ").Append(CirrusConversionResult.Q(optSopUid)).Append(",\n");
            json.Append("  \"grid\": {\"frames\": ").Append(n.ToString(CultureInfo.InvariantCulture))
                .Append(", \"aScans\": ").Append(a.ToString(CultureInfo.InvariantCulture))
                .Append("},\n");
            json.Append("  \"zenlelioDepthUmPerIndex\": ").Append(Num(ZenlelioDepthUmPerIndex)).Append(",\n");
            json.Append("  \"fovea\": ").Append(foveaJson).Append(",\n");
            json.Append("  \"onh\": ").Append(onhJson).Append(",\n");
            // Always null: no macular thickness numbers are read or computed.
            json.Append("  \"macularThicknessNumbers\": null,\n");
            json.Append("  \"notes\": \"Zenlelio macular analyses store no thickness numbers;"
                + " none are computed here.\"\n");
            json.Append('}');
            return json.ToString();
        }
        static string Array(double[] values, int expected)
        {
            if (values == null || values.Length != expected) { return "null"; }
            var sb = new StringBuilder(values.Length * 8);
            sb.Append('[');
            for (int i = 0; i < values.Length; i++)
            {
                sb.Append(i == 0 ? string.Empty : ", ").Append(NumOrNull(Sentinel(values[i])));
            }
            return sb.Append(']').ToString();
        }
        static string NumOrNull(double? value)
        {
            return value == null ? "null" : Num(value.Value);
        }
        static string Num(double value)
        {
            // The round-trip format with the invariant culture keeps a '.' decimal separator and
            // full precision whatever the machine's locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
        static void AddFlag(CirrusSegmentationResult result, string flag)
        {
            // Duplicate flags are ignored, and the list keeps the first-seen order.
            if (!result.Flags.Contains(flag)) { result.Flags.Add(flag); }
        }
    }
}
