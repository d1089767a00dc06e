using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FellowOakDicom;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Shared rules for the ZENLELIO CIRRUS profiles: laterality, the model banner,
    /// date and time cleanup, and the patient, study, series, equipment and timing modules.
    /// </summary>
    public static class CirrusDicomCommon
    {
        public const string Manufacturer = "Carl Zenlelio Meditec";

        public const string StudyDescription = "ZENLELIO CIRRUS";

        public const string ImplementationClassUid = "1.2.826.0.1.3680043.10.1523.30";
        public const string ImplementationVersionName = "LORVIDEX_CIRRUS_1";

        /// <summary>DCM code for "Modifying Equipment".</summary>
        public const string ModifyingEquipmentCode = "109103";

        /// <summary>
        /// Maps OD / OS / OU and R / L / B to the DICOM values R / L / B. Anything else is
        /// dropped rather than guessed.
        /// </summary>
        public static string Laterality(string source)
        {
            switch ((source ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "OD": case "R": return "R";
                case "OS": case "L": return "L";
                case "OU": case "B": return "B";
                default: return null;
            }
        }

        /// <summary>
        /// "CIRRUS HD-OCT 5000". A bare number is prefixed with "CIRRUS HD-OCT"; anything
        /// that is not a bare number is kept as the vendor wrote it.
        /// </summary>
        public static string ModelName(string bare)
        {
            string b = (bare ?? string.Empty).Trim();
            if (b.Length == 0) return "CIRRUS HD-OCT";

            bool bareNumber = true;
            foreach (char c in b) if (c < '0' || c > '9') { bareNumber = false; break; }

            return bareNumber ? "CIRRUS HD-OCT " + b : TopconDicomCommon.Lo(b);
        }

        private static readonly Regex DateRx = new Regex("^[0-9]{8}$", RegexOptions.CultureInvariant);
        private static readonly Regex TimeRx = new Regex(@"^[0-9]{2}([0-9]{2}([0-9]{2}(\.[0-9]{1,6})?)?)?$", RegexOptions.CultureInvariant);

        /// <summary>The value when it is a conformant DA, else string.Empty.</summary>
        public static string Da(string value)
        {
            string v = (value ?? string.Empty).Trim();
            return DateRx.IsMatch(v) ? v : string.Empty;
        }

        public static string Tm(string value)
        {
            string v = (value ?? string.Empty).Trim().Replace(":", string.Empty);
            return TimeRx.IsMatch(v) ? v : string.Empty;
        }

        /// <summary>
        /// The value when it is a conformant DT, else string.Empty, so callers can fall
        /// back to other dates and times.
        /// </summary>
        public static string Dt(string value)
        {
            string v = (value ?? string.Empty).Trim();
            return DateTimeRx.IsMatch(v) ? v : string.Empty;
        }
        private static readonly Regex DateTimeRx = new Regex(@"^[0-9]{4,14}(\.[0-9]{1,6})?([+-][0-9]{4})?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The first value that is non-empty, else "".
        /// </summary>
        public static string FirstNonEmpty(params string[] values)
        {
            foreach (string v in values) if (!string.IsNullOrEmpty(v)) return v;
            return string.Empty;
        }

        /// <summary>The performed procedure step start date, else the study date.</summary>
        public static string AcquisitionDay(CirrusObject o)
        {
            return FirstNonEmpty(
                Da(o.PerformedProcedureStepStartDate),
                Da(o.StudyDate));
        }

        /// <summary>
        /// Patient module. Only M, F and O are kept as patient sex.
        /// </summary>
        public static void AddPatient(DicomDataset ds, CirrusObject o)
        {
            ds.AddOrUpdate(DicomTag.PatientName, Pn(o.PatientName));
            ds.AddOrUpdate(DicomTag.PatientID, TopconDicomCommon.Lo(o.PatientId));
            ds.AddOrUpdate(DicomTag.PatientBirthDate, Da(o.PatientBirthDate));
            string sex = (o.PatientSex ?? string.Empty).Trim().ToUpperInvariant();
            ds.AddOrUpdate(DicomTag.PatientSex, (sex == "M" || sex == "F" || sex == "O") ? sex : string.Empty);
        }

        /// <summary>
        /// General Study module. Referring physician, study ID and accession number are
        /// filed empty.
        /// </summary>
        public static void AddStudy(DicomDataset ds, CirrusObject o, CirrusSourceFacts facts, string studyUid)
        {
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);

            string study = AcquisitionDay(o);
            string studyTime = FirstNonEmpty(Tm(o.PerformedProcedureStepStartTime), Tm(facts.StudyTime));

            ds.AddOrUpdate(DicomTag.StudyDate, study);
            ds.AddOrUpdate(DicomTag.StudyTime, studyTime);
            ds.AddOrUpdate(DicomTag.ReferringPhysicianName, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyID, string.Empty);
            ds.AddOrUpdate(DicomTag.AccessionNumber, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyDescription, StudyDescription);
        }

        /// <summary>
        /// General Series module. Series Date and Time come from the source facts, falling
        /// back to the acquisition day and the procedure step start time, and are written
        /// only when known.
        /// </summary>
        public static void AddSeries(DicomDataset ds, CirrusObject o, CirrusSourceFacts facts,
            string seriesUid, string modality, int seriesNumber, string description)
        {
            ds.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
            ds.AddOrUpdate(DicomTag.SeriesNumber, seriesNumber.ToString(CultureInfo.InvariantCulture));
            ds.AddOrUpdate(DicomTag.Modality, modality);
            // Type 2C: omitted when unknown, never fabricated.
            string laterality = Laterality(o.Laterality);
            if (laterality != null) ds.AddOrUpdate(DicomTag.Laterality, laterality);
            ds.AddOrUpdate(DicomTag.SeriesDescription, TopconDicomCommon.Lo(description));

            string day = FirstNonEmpty(Da(facts.SeriesDate), AcquisitionDay(o));
            string time = FirstNonEmpty(Tm(facts.SeriesTime), Tm(o.PerformedProcedureStepStartTime));
            if (day.Length > 0) ds.AddOrUpdate(DicomTag.SeriesDate, day);
            if (time.Length > 0) ds.AddOrUpdate(DicomTag.SeriesTime, time);
        }

        /// <summary>
        /// General Equipment module, plus the contributing equipment entry for the converter.
        /// The serial number is kept as a character string.
        /// </summary>
        public static void AddEquipment(DicomDataset ds, CirrusObject o, CirrusExportOptions options)
        {
            ds.AddOrUpdate(DicomTag.Manufacturer, Manufacturer);
            ds.AddOrUpdate(DicomTag.ManufacturerModelName, ModelName(o.ManufacturerModelName));
            ds.AddOrUpdate(DicomTag.DeviceSerialNumber, TopconDicomCommon.Lo(o.DeviceSerialNumber));

            string[] versions = CirrusText.Values(o.SoftwareVersions ?? string.Empty);
            if (versions.Length == 0) versions = new[] { string.Empty };
            for (int i = 0; i < versions.Length; i++) versions[i] = TopconDicomCommon.Lo(versions[i]);
            ds.AddOrUpdate(DicomTag.SoftwareVersions, versions);
            if (options != null && !string.IsNullOrWhiteSpace(options.StationName))
                ds.AddOrUpdate(DicomTag.StationName, TopconDicomCommon.Sh(options.StationName));

            var contribution = new DicomDataset();
            TopconDicomCommon.AddCode(contribution, DicomTag.PurposeOfReferenceCodeSequence, ModifyingEquipmentCode, "DCM", "Modifying Equipment");
            contribution.AddOrUpdate(DicomTag.Manufacturer, "Contoso Medical Software");
            contribution.AddOrUpdate(DicomTag.ManufacturerModelName, "DradeZa CIRRUS converter");
            contribution.AddOrUpdate(DicomTag.SoftwareVersions, "cirrus-writer-1");
            contribution.AddOrUpdate(DicomTag.ContributionDescription, "Converted from the ZENLELIO CIRRUS archive object; pixel values unchanged");
            ds.AddOrUpdate(new DicomSequence(DicomTag.ContributingEquipmentSequence, contribution));
        }

        /// <summary>
        /// SOP Common content timing: Content Date and Time from the source facts, falling
        /// back to the acquisition day and the procedure step start time, and Acquisition
        /// DateTime when one is known.
        /// </summary>
        public static void AddContentTiming(DicomDataset ds, CirrusObject o, CirrusSourceFacts facts)
        {
            string day = AcquisitionDay(o);
            string time = FirstNonEmpty(Tm(facts.ContentTime), Tm(o.PerformedProcedureStepStartTime));
            ds.AddOrUpdate(DicomTag.ContentDate, FirstNonEmpty(Da(facts.ContentDate), day));
            ds.AddOrUpdate(DicomTag.ContentTime, time);

            string combined = AcquisitionDateTime(o, facts);
            if (combined.Length > 0) ds.AddOrUpdate(DicomTag.AcquisitionDateTime, combined);
        }

        /// <summary>
        /// Prefers the object's AcquisitionDateTime (a full DateTime, possibly with a UTC
        /// offset, e.g. "20250801172718.5149986+0100"). Falls back to the source facts'
        /// acquisition date and time, then to the acquisition day and the procedure step
        /// start time.
        /// </summary>
        public static string AcquisitionDateTime(CirrusObject o, CirrusSourceFacts facts)
        {
            string combined = Dt(Regex.Replace(o.AcquisitionDateTime ?? string.Empty, @"^(\s*[0-9]{4,14}\.[0-9]{6})[0-9]+", "$1"));
            if (combined.Length > 0) return combined;

            string day = FirstNonEmpty(Da(facts.AcquisitionDate), AcquisitionDay(o));
            string time = FirstNonEmpty(Tm(facts.AcquisitionTime), Tm(o.PerformedProcedureStepStartTime));
            return day.Length > 0 ? day + time : string.Empty;
        }

        /// <summary>
        /// Format-level cleanup for a Person Name: drops backslashes and control characters,
        /// trims, and caps the value at 64 characters.
        /// </summary>
        public static string Pn(string value)
        {
            if (value == null) return string.Empty;
            // Part 5: backslash may never appear in a Person Name value.
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
                if (c != '\\' && c >= ' ' && c != 0x7F) sb.Append(c);
            string s = sb.ToString().Trim();
            return s.Length > 64 ? s.Substring(0, 64) : s;
        }

        /// <summary>
        /// The stream's SHA-256, lowercase hex. The stream is rewound before and after.
        /// </summary>
        public static string Sha256Hex(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(stream);
            stream.Seek(0, SeekOrigin.Begin);

            var sb = new StringBuilder(64);
            foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// The protocol exactly as the device wrote it, or the fallback when the object
        /// carries none.
        /// </summary>
        public static string Protocol(CirrusObject o, string fallback)
        {
            string named = (o.ProtocolCodeMeaning ?? string.Empty).Trim();
            return named.Length > 0 ? named : fallback;
        }

        /// <summary>
        /// Derivation Description naming the source SOP instance and model, capped at
        /// 1024 characters.
        /// </summary>
        public static void AddSourceDerivation(DicomDataset ds, CirrusObject o, string what)
        {
            string text = "Converted from ZENLELIO CIRRUS archive object; " + what +
                "; source SOP " + Pn(o.SopInstanceUid) +
                "; source model " + Pn(o.ManufacturerModelName);
            ds.AddOrUpdate(DicomTag.DerivationDescription, text.Length > 1024 ? text.Substring(0, 1024) : text);
        }
    }
}
