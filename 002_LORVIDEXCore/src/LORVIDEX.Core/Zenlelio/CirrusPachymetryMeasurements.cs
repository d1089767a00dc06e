/*
 * Turns a stored CIRRUS pachymetry analysis and its read thickness numbers into a canonical
 * device-measurements block, and decides which blocks and cloud images belong to an exam.
 * TryBuildBlock drives the build: it fills source, exam and sender, then walks the corneal and
 * epithelial maps through AddMap, AddSector, AddScalar and AddPosition, which append values and
 * share one capped list of blank names that becomes the success reason. EyeOf feeds the eye into
 * SectorName and SectorLabel, so octant codes follow the eye's anatomy. IsOurBlock and
 * PickMapCandidates run on their own, matching stored blocks and candidate images by eye and by
 * ScanTime's parsed scan start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LORVIDEX.Core.DeviceMeasurements;
using LORVIDEX.Core.ImageNet5;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The pure half of the pachymetry path: turning what ZENLELIO stored into a canonical block,
    /// and judging a cloud photo against the exam that should carry it. No socket, no file, no
    /// clock read of our own — the caller passes the clock and the loaded objects.
    /// </summary>
    public static class CirrusPachymetryMeasurements
    {
        /// <summary>The canonical <c>source.manufacturer</c> when the scan stores none.</summary>
        public const string DefaultManufacturer = "Carl Zenlelio Meditec";

        public const string AppName = "DradeZa";
        public const string ConnectorName = "ZENLELIO CIRRUS pachymetry";
        public const string ExamTimeBasis = "CIRRUS instrument clock, as stored in the scan (procedure step start)";
        public const string MicronUnit = "µm";
        public const string PixelUnit = "px";

        /// <summary>
        /// The two failure reasons TryBuildBlock can return; on success the reason is null or lists
        /// the blank zones.
        /// </summary>
        public const string ReasonNoFacts = "no pachymetry numbers were read";
        public const string ReasonNoValues = "ZENLELIO stored no pachymetry value";

        /// <summary>"OD"/"OS" for the patient's eyes, null for no or more than one eye.</summary>
        public static string EyeOf(string laterality)
        {
            // Case and surrounding spaces are ignored, so " r " gives "OD"; "B", "OU" or empty
            // give null.
            string s = (laterality ?? string.Empty).Trim().ToUpperInvariant();
            if (s == "R" || s == "OD") return "OD";
            if (s == "L" || s == "OS") return "OS";
            return null;
        }

        /// <summary>Octant names by eye: octant 0 is the map's right edge, so a right eye and a
        /// left eye share nothing but the geometry.</summary>
        public static string SectorName(string eye, int octant)
        {
            // Only eight octants exist, so any other index is a caller error rather than a blank.
            if (octant < 0 || octant > 7) throw new ArgumentOutOfRangeException("octant");
            if (eye == "OD") return OdOctants[octant];
            if (eye == "OS") return OsOctants[octant];
            // Without a known eye the nasal/temporal side cannot be named, so octant 2 becomes
            // "o3".
            return "o" + (octant + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"N (nasal)" for the viewer's sector line.</summary>
        public static string SectorLabel(string eye, int octant)
        {
            string name = SectorName(eye, octant);
            string word;
            // Names from the eye tables get their anatomical word; the "o" names are not in
            // SectorWords, so octant 2 with no eye reads "octant 3 (90 degrees counter-clockwise
            // from the map's right edge)".
            if (SectorWords.TryGetValue(name, out word)) return name + " (" + word + ")";
            return "octant " + (octant + 1).ToString(CultureInfo.InvariantCulture) +
                   " (" + (octant * 45).ToString(CultureInfo.InvariantCulture) +
                   " degrees counter-clockwise from the map's right edge)";
        }

        /// <summary>Builds the blob. Returns false with a one-line reason when there is nothing
        /// truthful to say; a half-measured map still produces a block (the zones it has).</summary>
        public static bool TryBuildBlock(CirrusObject analysis, CirrusPachymetryFacts facts, string analysisFileName,
                                         string appVersion, DateTime sentUtc,
                                         out DeviceMeasurementsBlock block, out string reason)
        {
            block = null; reason = null;
            // Both maps must be present even if one is empty, because AddMap reads them without
            // null checks.
            if (analysis == null || facts == null || facts.Corneal == null || facts.Epithelial == null)
            {
                reason = ReasonNoFacts; return false;
            }

            string eye = EyeOf(analysis.Laterality);
            List<string> blanks = new List<string>();

            DeviceMeasurementsBlock b = new DeviceMeasurementsBlock
            {
                Source = new DeviceMeasurementSource(Stored(analysis.Manufacturer) ?? DefaultManufacturer,
                                                     Stored(analysis.ManufacturerModelName))
                {
                    Software = Stored(analysis.SoftwareVersions),
                    Serial = Stored(analysis.DeviceSerialNumber)
                },
                Exam = new DeviceMeasurementExam
                {
                    Eye = eye,
                    ExamTime = ScanTime(analysis),
                    ExamTimeBasis = ExamTimeBasis
                },
                Sender = new DeviceMeasurementSender(AppName, string.IsNullOrWhiteSpace(appVersion) ? "unknown" : appVersion.Trim(),
                                                     ConnectorName, sentUtc)
            };
            // The basis text describes a time, so it is dropped when ScanTime found no usable
            // date.
            if (!b.Exam.ExamTime.HasValue) b.Exam.ExamTimeBasis = null;

            // Zero or negative counts mean the setting was not read and are left out rather than
            // reported as zero.
            if (facts.Meridians > 0)
                b.Settings.Add(DeviceMeasurementSetting.FromInteger("meridians", "Meridians (B-scans)", facts.Meridians));
            if (facts.MapSize > 0)
            {
                string s = facts.MapSize.ToString(CultureInfo.InvariantCulture);
                // Keeps the integer as the value and a display text, e.g. 512 gives "512 x 512
                // px".
                b.Settings.Add(new DeviceMeasurementSetting("mapSize", "Thickness map size", s + " x " + s + " px", facts.MapSize));
            }

            AddMap(b.Values, facts.Corneal, eye, "cornea", "Pachymetry",
                   "Minimum Thickness", "Central Corneal Thickness", blanks);
            AddMap(b.Values, facts.Epithelial, eye, "epithelium", "Epithelial Thickness",
                   "Epithelial Minimum Thickness", "Epithelial Central Thickness", blanks);

            // Positions use pixels, so a block holding only coordinates and no micron value counts
            // as empty and is refused.
            if (!HasThickness(b.Values)) { reason = ReasonNoValues; return false; }

            string name = (analysisFileName ?? string.Empty).Trim();
            // Only a bare name of at most 100 safe characters is recorded; anything with a path
            // separator or space is dropped silently.
            if (PlainFileName.IsMatch(name))
                b.Files.Add(new DeviceMeasurementFile("analysis", name, null, null));

            block = b;
            // A successful build can still carry a reason, such as "left blank by ZENLELIO: cornea
            // 0.0-2.0 mm", with at most 12 names.
            reason = blanks.Count == 0 ? null : "left blank by ZENLELIO: " + string.Join(", ", blanks.ToArray());
            return true;
        }

        /// <summary>True when the data is a block this connector wrote for this eye.</summary>
        public static bool IsOurBlock(JToken data, string eye)
        {
            // Property names are matched case-insensitively, but schema and connector values must
            // match exactly.
            JObject b = data as JObject;
            if (b == null) return false;
            JToken schema = Property(b, "schema");
            JObject sender = Property(b, "sender") as JObject;
            JObject exam = Property(b, "exam") as JObject;
            JToken connector = sender == null ? null : Property(sender, "connector");
            JToken blockEye = exam == null ? null : Property(exam, "eye");
            if (schema == null || connector == null) return false;
            if (!string.Equals(schema.ToString(), "unified.device-measurements/1", StringComparison.Ordinal)) return false;
            if (!string.Equals(connector.ToString(), ConnectorName, StringComparison.Ordinal)) return false;
            // A missing or JSON-null eye reads as null, so such a block matches only when the
            // caller also passes a null eye.
            return string.Equals(blockEye == null || blockEye.Type == JTokenType.Null ? null : blockEye.ToString(),
                                 eye, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Images that could be the exam's own thickness map: same eye (or none, or both),
        /// a DCM or untyped file, within <see cref="CandidateWindow"/> of the scan's time. CIRRUS
        /// images come first, then the nearest in time.</summary>
        public static List<CloudImageFact> PickMapCandidates(IEnumerable<CloudImageFact> images, string eye,
                                                             DateTime? scanLocal, int max)
        {
            List<CloudImageFact> list = new List<CloudImageFact>();
            HashSet<Guid> seen = new HashSet<Guid>();
            foreach (CloudImageFact f in images ?? new CloudImageFact[0])
            {
                // Duplicate ids keep only the first occurrence, and images without an id are
                // skipped.
                if (f == null || f.ImageId == Guid.Empty || !seen.Add(f.ImageId)) continue;
                if (!string.IsNullOrEmpty(f.FileType) &&
                    !string.Equals(f.FileType, "DCM", StringComparison.OrdinalIgnoreCase)) continue;
                string fe = (f.Eye ?? string.Empty).Trim().ToUpperInvariant();
                // With a known eye, an image passes if it names no eye, both eyes ("OU"), or the
                // same eye; with no known eye every image passes.
                if (eye != null && fe.Length > 0 && fe != "OU" && fe != eye) continue;
                if (scanLocal.HasValue)
                {
                    // Duration makes the window symmetric, so an image up to 36 hours before or
                    // after the scan counts.
                    TimeSpan apart = (f.CapturedLocal - scanLocal.Value).Duration();
                    if (apart > CandidateWindow) continue;
                }
                list.Add(f);
            }
            // Sort keys: images for which IsCirrusDevice is true first, then closest in time, then
            // id so ties are stable; a negative max yields an empty list.
            return list.OrderByDescending(f => CirrusCloudMatch.IsCirrusDevice(f.DeviceName))
                .ThenBy(f => scanLocal.HasValue ? (f.CapturedLocal - scanLocal.Value).Duration() : TimeSpan.Zero)
                .ThenBy(f => f.ImageId)
                .Take(Math.Max(0, max)).ToList();
        }

        /// <summary>The scan's own start, as the CIRRUS clock wrote it: the procedure step start
        /// date (else the study date) with the procedure step start time; the date alone when the
        /// time is missing or malformed.</summary>
        public static DateTime? ScanTime(CirrusObject o)
        {
            if (o == null) return null;
            string d = (o.PerformedProcedureStepStartDate ?? string.Empty).Trim();
            // The procedure step date is used only when it has exactly eight characters; otherwise
            // the study date is tried.
            if (d.Length != 8) d = (o.StudyDate ?? string.Empty).Trim();
            DateTime day;
            if (d.Length != 8 || !DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture,
                                                         DateTimeStyles.None, out day)) return null;
            // Colons are removed so "14:30:05.25" and "143005.25" parse the same way.
            string t = (o.PerformedProcedureStepStartTime ?? string.Empty).Trim().Replace(":", string.Empty);
            int dot = t.IndexOf('.');
            string whole = dot >= 0 ? t.Substring(0, dot) : t;
            int hh = 0, mm = 0, ss = 0;
            // Four digits mean hhmm with zero seconds; five digits are ambiguous and fall back to
            // the date alone.
            if (whole.Length < 4 || whole.Length > 6 || whole.Length == 5) return day;
            // NumberStyles.None rejects signs and spaces, so "1-30" or "14 3" fail and only the
            // date is returned.
            if (!int.TryParse(whole.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hh) ||
                !int.TryParse(whole.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out mm) ||
                (whole.Length == 6 && !int.TryParse(whole.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out ss)) ||
                hh > 23 || mm > 59 || ss > 59) return day;
            DateTime local = day.AddHours(hh).AddMinutes(mm).AddSeconds(ss);
            // A trailing dot with no digits adds nothing.
            if (dot >= 0 && dot + 1 < t.Length)
            {
                string frac = t.Substring(dot + 1);
                if (frac.Length > 7) frac = frac.Substring(0, 7); // ticks are seven digits
                int ticks;
                if (int.TryParse(frac, NumberStyles.None, CultureInfo.InvariantCulture, out ticks))
                {
                    long extra = ticks;
                    // Scales the fraction up to seven digits: ".25" is 25 ticks times 100000,
                    // which is 2,500,000 ticks or 0.25 s.
                    for (int i = frac.Length; i < 7; i++) extra *= 10;
                    local = local.AddTicks(extra);
                }
            }
            return local;
        }

        public static string FloatText(float value)
        {
            string s = value.ToString("R", CultureInfo.InvariantCulture); // shortest form that parses back to this float
            // Round-trip format switches to exponent form for very small or large numbers; the
            // decimal conversion writes them as plain digits instead, e.g. 1E-05 becomes
            // "0.00001".
            if (s.IndexOf('E') >= 0 || s.IndexOf('e') >= 0) s = ((decimal)value).ToString("0.############################", CultureInfo.InvariantCulture);
            return s;
        }

        private static void AddMap(IList<DeviceMeasurementValue> values, CirrusPachymetryMap map, string eye,
                                   string code, string title, string minimumLabel, string centralLabel,
                                   List<string> blanks)
        {
            // The sector arrays are laid out as index 0 for the central disk, then eight octants
            // per ring, so rings {2, 5} give index 0 for 0-2 mm and indices 1 to 8 for 2-5 mm.
            double[] ring = map.RingDiametersMm ?? new double[0];
            // Number of sector slots the ring list implies: one central disk plus eight per ring
            // after the first.
            int facts = 1 + 8 * Math.Max(0, ring.Length - 1);
            // With no ring diameters the central disk is labelled as 2.0 mm wide.
            string firstName = "0.0-" + Mm(ring.Length == 0 ? 2.0 : ring[0]) + " mm";
            AddSector(values, map, 0, code + "_" + ZoneCode(0, ring.Length == 0 ? 2.0 : ring[0]),
                      title + " " + firstName, blanks, code + " " + firstName);
            for (int z = 1; z < ring.Length; z++)
            {
                string zone = Mm(ring[z - 1]) + "-" + Mm(ring[z]) + " mm";
                // Codes use the short form ("2-5mm") while labels keep one decimal ("2.0-5.0 mm").
                string zoneCode = ZoneCode(ring[z - 1], ring[z]);
                for (int o = 0; o < 8; o++)
                {
                    int index = 1 + (z - 1) * 8 + o;
                    if (index >= facts) break;
                    AddSector(values, map, index, code + "_" + zoneCode + "_" + SectorName(eye, o),
                              title + " " + zone + " " + SectorLabel(eye, o), blanks, code + " " + zone + " " + SectorName(eye, o));
                }
            }
            // The minimum and central thickness are reported blank by name; their positions follow
            // without blank reports.
            AddScalar(values, code + "_min", minimumLabel, map.Thinnest, MicronUnit, true, blanks, code + " minimum");
            AddPosition(values, code + "_min", minimumLabel, map.ThinnestX, map.ThinnestY);
            AddScalar(values, code + "_central", centralLabel, map.Central, MicronUnit, true, blanks, code + " central");
            // The vertex position is written with no thickness value, so a map with only a vertex
            // adds pixel values but no micron value.
            AddPosition(values, code + "_vertex", title + " map center (corneal vertex)", map.VertexX, map.VertexY);
        }

        private static void AddPosition(IList<DeviceMeasurementValue> values, string code, string label,
                                        double? column, double? row)
        {
            // No blank report: a position belongs to a measurement whose blank is already reported.
            // Both coordinates or none.
            List<DeviceMeasurementValue> pair = new List<DeviceMeasurementValue>(2);
            // A throwaway list, so missing coordinates never reach the caller's blank report.
            List<string> blanks = new List<string>();
            AddScalar(pair, code + "_x", label + ", map column", column, PixelUnit, false, blanks, null);
            AddScalar(pair, code + "_y", label + ", map row (0 = superior)", row, PixelUnit, false, blanks, null);
            // One coordinate alone is discarded, since a column without a row locates nothing.
            if (pair.Count == 2) { values.Add(pair[0]); values.Add(pair[1]); }
        }

        private static void AddSector(IList<DeviceMeasurementValue> values, CirrusPachymetryMap map, int index,
                                      string code, string label, List<string> blanks, string blankName)
        {
            // One blank per sector, not one per number: the sector is reported only when none of
            // its minimum, mean and maximum was stored.
            bool any = false;
            // The call is placed before the "|| any" so it always runs; written the other way, the
            // avg and max would be skipped once min was found.
            any = AddStored(values, map.SectorMin, index, code + "_min", label + " Min") || any;
            any = AddStored(values, map.SectorMean, index, code + "_avg", label + " Avg") || any;
            any = AddStored(values, map.SectorMax, index, code + "_max", label + " Max") || any;
            // The blank list is capped at 12 names to keep the reason on one short line.
            if (!any && blanks.Count < 12) blanks.Add(blankName);
        }

        private static bool AddStored(IList<DeviceMeasurementValue> values, float[] stored, int index,
                                      string code, string label)
        {
            // Short or missing arrays and zero, negative or non-finite entries count as not
            // stored.
            if (stored == null || index >= stored.Length || !IsThickness(stored[index])) return false;
            values.Add(Value(code, label, stored[index], MicronUnit));
            return true;
        }

        private static void AddScalar(IList<DeviceMeasurementValue> values, string code, string label,
                                      double? stored, string unit, bool thickness, List<string> blanks, string blankName)
        {
            // Values outside float range are refused before the cast so it can never turn them
            // into infinity.
            if (!stored.HasValue || double.IsNaN(stored.Value) || double.IsInfinity(stored.Value) ||
                stored.Value > float.MaxValue || stored.Value < -float.MaxValue)
            {
                if (blankName != null && blanks.Count < 12) blanks.Add(blankName);
                return;
            }
            // The vendor's stored numbers are floats; the block keeps the float's own decimal
            // expansion (FloatText) — serializing the double itself would print noise digits.
            float f = (float)stored.Value;
            // Thickness must be above zero; a pixel coordinate may be zero but not negative.
            if (thickness ? !IsThickness(f) : (f < 0f))
            {
                if (blankName != null && blanks.Count < 12) blanks.Add(blankName);
                return;
            }
            values.Add(Value(code, label, f, unit));
        }

        private static DeviceMeasurementValue Value(string code, string label, float stored, string unit)
        {
            string canonical = FloatText(stored);
            decimal dec;
            // The text is always kept; the numeric value becomes null only if the canonical text
            // fails to parse as a decimal.
            return new DeviceMeasurementValue(code, label,
                decimal.TryParse(canonical, NumberStyles.Float, CultureInfo.InvariantCulture, out dec) ? dec : null,
                canonical, unit);
        }

        private static bool IsThickness(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f; }

        private static bool HasThickness(IList<DeviceMeasurementValue> values)
        {
            // Any micron value is enough, whether from a sector, the minimum or the central
            // thickness.
            foreach (DeviceMeasurementValue v in values) if (v.Unit == MicronUnit) return true;
            return false;
        }

        /// <summary>
        /// Always one decimal, for labels: 2 gives "2.0".
        /// </summary>
        private static string Mm(double diameter) { return diameter.ToString("0.0", CultureInfo.InvariantCulture); }

        private static string ZoneCode(double from, double to)
        {
            // Drops a trailing zero, so 2.0 gives "2" and 2.5 gives "2.5", keeping value codes
            // short.
            return from.ToString("0.#", CultureInfo.InvariantCulture) + "-" + to.ToString("0.#", CultureInfo.InvariantCulture) + "mm";
        }

        private static string Stored(string value)
        {
            // Removes whitespace and NUL padding in either order, so " ABC\0 " gives "ABC" and an
            // all-padding field gives null.
            string t = (value ?? string.Empty).Trim().Trim('\0').Trim();
            return t.Length == 0 ? null : t;
        }

        private static JToken Property(JObject o, string name)
        {
            // Case-insensitive lookup, so "Schema" and "schema" are both found.
            JToken t; return o != null && o.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out t) ? t : null;
        }

        /// <summary>
        /// Octants run counter-clockwise from the map's right edge; for a right eye that edge is
        /// nasal, for a left eye temporal, so the tables mirror each other.
        /// </summary>
        private static readonly string[] OdOctants = { "N", "SN", "S", "ST", "T", "IT", "I", "IN" };
        private static readonly string[] OsOctants = { "T", "ST", "S", "SN", "N", "IN", "I", "IT" };

        /// <summary>
        /// Keyed by the short names in the octant tables; the "o" names used when the eye is
        /// unknown are deliberately absent.
        /// </summary>
        private static readonly Dictionary<string, string> SectorWords = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "S", "superior" }, { "SN", "superonasal" }, { "N", "nasal" }, { "IN", "inferonasal" },
            { "I", "inferior" }, { "IT", "inferotemporal" }, { "T", "temporal" }, { "ST", "superotemporal" }
        };

        /// <summary>
        /// The first character must be a letter or digit and the rest letters, digits, "_", ".",
        /// "$" or "-"; \z rather than $ also refuses a trailing newline.
        /// </summary>
        private static readonly Regex PlainFileName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9_.$-]{0,99}\z", RegexOptions.CultureInvariant);

        /// <summary>How far from the scan's time a cloud image may have been captured to count as a candidate.</summary>
        public static readonly TimeSpan CandidateWindow = TimeSpan.FromHours(36);
    }
}
