/*
 * Holds the attribute builders the Topcon writers call to fill a DicomDataset, plus the formatting
 * helpers they rely on. Each Add method writes a group of related attributes with AddOrUpdate, so
 * calling it again overwrites earlier values rather than duplicating them. Identifiers come from
 * the caller's TopconStudyContext, and details come from the FdaFile, so instances built from one
 * context share the same study, series and frame of reference. Dates pass through Da, Tm and Dt,
 * decimals through Ds, and free text through Lo and Sh, which strip characters a DICOM string
 * cannot hold and truncate to a length limit. FundusBoundingBox picks the four-entry box that the
 * geometry code works from.
 */
using System;
using System.Globalization;
using System.Text;
using FellowOakDicom;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>Attribute builders shared by the OPT and OP writers.</summary>
    internal static class TopconDicomCommon
    {
        /// <summary>SRT "Retina" — the AnatomicRegion every Topcon instance carries.</summary>
        public const string RetinaCodeValue   = "T-AA610";
        public const string RetinaCodeMeaning = "Retina";

        /// <summary>The manufacturer string used everywhere.</summary>
        public const string Manufacturer = "TOPCON";

        public static void AddPatient(DicomDataset ds, TopconPatientIdentity identity)
        {
            // Name and ID are written as given, without clipping; an unknown birth date and a null
            // sex still produce the attributes, with empty values.
            ds.AddOrUpdate(DicomTag.PatientName,      identity.PatientName);
            ds.AddOrUpdate(DicomTag.PatientID,        identity.PatientId);
            ds.AddOrUpdate(DicomTag.PatientBirthDate, identity.BirthDate.HasValue ? Da(identity.BirthDate.Value) : "");
            ds.AddOrUpdate(DicomTag.PatientSex,       identity.Sex ?? "");
        }

        public static void AddStudy(DicomDataset ds, TopconStudyContext ctx, DateTime? studyTime,
                                    string description)
        {
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, ctx.StudyInstanceUid);
            // Without a study time, date and time are written empty; physician, study ID and
            // accession number are always empty.
            ds.AddOrUpdate(DicomTag.StudyDate,        studyTime.HasValue ? Da(studyTime.Value) : "");
            ds.AddOrUpdate(DicomTag.StudyTime,        studyTime.HasValue ? Tm(studyTime.Value) : "");
            ds.AddOrUpdate(DicomTag.ReferringPhysicianName, "");
            ds.AddOrUpdate(DicomTag.StudyID,          "");
            ds.AddOrUpdate(DicomTag.AccessionNumber,  "");
            // A null or empty description leaves the attribute out; otherwise it is cleaned and
            // cut to 64 characters by Lo.
            if (!string.IsNullOrEmpty(description)) ds.AddOrUpdate(DicomTag.StudyDescription, Lo(description));
        }

        public static void AddSeries(DicomDataset ds, TopconStudyContext ctx, string modality,
                                     int seriesNumber, string laterality, string description, DateTime? seriesTime)
        {
            // Both OPT and OP share the parent study's one Series UID.
            ds.AddOrUpdate(DicomTag.SeriesInstanceUID, ctx.SeriesInstanceUid);
            // Invariant culture keeps the number in plain digits whatever the machine's locale.
            ds.AddOrUpdate(DicomTag.SeriesNumber, seriesNumber.ToString(CultureInfo.InvariantCulture));
            ds.AddOrUpdate(DicomTag.Modality, modality);
            // Unlike AddStudy, this method omits Laterality, SeriesDescription, SeriesDate and
            // SeriesTime when their input is missing, instead of writing them empty.
            if (laterality != null) ds.AddOrUpdate(DicomTag.Laterality, laterality);
            if (!string.IsNullOrEmpty(description)) ds.AddOrUpdate(DicomTag.SeriesDescription, Lo(description));

            if (seriesTime.HasValue)
            {
                ds.AddOrUpdate(DicomTag.SeriesDate, Da(seriesTime.Value));
                ds.AddOrUpdate(DicomTag.SeriesTime, Tm(seriesTime.Value));
            }
        }

        /// <summary>
        /// Describe the acquiring device: model, serial number, software version and station name.
        /// </summary>
        public static void AddEquipment(DicomDataset ds, FdaFile fda, TopconStudyContext ctx)
        {
            ds.AddOrUpdate(DicomTag.Manufacturer, Manufacturer);

            var hw = fda.Hardware;
            // A null Hardware record gives empty model and serial strings, not an exception.
            ds.AddOrUpdate(DicomTag.ManufacturerModelName, Lo(hw?.ModelName ?? ""));
            ds.AddOrUpdate(DicomTag.DeviceSerialNumber,    Lo(hw?.SerialNumber ?? ""));

            // The device's own ROM version, falling back to the file's version.
            string version = hw != null && !string.IsNullOrWhiteSpace(hw.RomVersion)
                ? hw.RomVersion
                : fda.FileInfo?.Version;
            // When both the ROM version and the file version are missing, version is null and Lo
            // turns it into an empty string.
            ds.AddOrUpdate(DicomTag.SoftwareVersions, Lo(version));

            // StationName is written only when it is not blank, and it is cut to the 16 characters
            // of Sh.
            if (!string.IsNullOrWhiteSpace(ctx.StationName))
                ds.AddOrUpdate(DicomTag.StationName, Sh(ctx.StationName));
        }

        /// <summary>
        /// The single Frame of Reference that both OPT and its fundus share.
        /// </summary>
        public static void AddFrameOfReference(DicomDataset ds, TopconStudyContext ctx)
        {
            ds.AddOrUpdate(DicomTag.FrameOfReferenceUID, ctx.FrameOfReferenceUid);
            // PositionReferenceIndicator is present with an empty value.
            ds.AddOrUpdate(DicomTag.PositionReferenceIndicator, "");
        }

        /// <summary>The device captures against an internal clock; it is not locked to UTC.</summary>
        public static void AddSynchronization(DicomDataset ds)
        {
            // All three values are constants, so every instance these builders touch carries the
            // same synchronization attributes whatever the export.
            ds.AddOrUpdate(DicomTag.SynchronizationFrameOfReferenceUID, "1.2.840.10008.15.1.1");
            ds.AddOrUpdate(DicomTag.SynchronizationTrigger, "NO TRIGGER");
            ds.AddOrUpdate(DicomTag.AcquisitionTimeSynchronized, "N");
        }

        public static void AddContentTiming(DicomDataset ds, DateTime? when)
        {
            // AcquisitionDateTime is written only when a time is known; with no time, the content
            // date and time are still present but empty.
            if (when.HasValue)
            {
                ds.AddOrUpdate(DicomTag.ContentDate,     Da(when.Value));
                ds.AddOrUpdate(DicomTag.ContentTime,     Tm(when.Value));
                ds.AddOrUpdate(DicomTag.AcquisitionDateTime, Dt(when.Value));
            }
            else
            {
                ds.AddOrUpdate(DicomTag.ContentDate, "");
                ds.AddOrUpdate(DicomTag.ContentTime, "");
            }
        }

        /// <summary>A one-item code sequence — used for AnatomicRegion, DeviceType and friends.</summary>
        public static void AddCode(DicomDataset parent, DicomTag sequenceTag,
                                   string value, string scheme, string meaning)
        {
            // A new item is built on each call, and any sequence already held at sequenceTag is
            // replaced by this one-item sequence.
            var code = new DicomDataset();
            code.AddOrUpdate(DicomTag.CodeValue,               value);
            code.AddOrUpdate(DicomTag.CodingSchemeDesignator,  scheme);
            code.AddOrUpdate(DicomTag.CodeMeaning,             meaning);
            parent.AddOrUpdate(new DicomSequence(sequenceTag, code));
        }

        /// <summary>
        /// Hoist the pixel spacing to the top level, so a viewer does not have to dig through
        /// SharedFunctionalGroups → PixelMeasures to learn the scale.
        /// </summary>
        public static void AddTopLevelPixelSpacing(DicomDataset ds, DicomDataset pixelMeasures)
        {
            string[] spacing;
            // The value is copied only when PixelMeasures holds exactly two spacing values;
            // otherwise any existing top-level PixelSpacing is left untouched.
            if (pixelMeasures != null &&
                pixelMeasures.TryGetValues(DicomTag.PixelSpacing, out spacing) && spacing != null && spacing.Length == 2)
                ds.AddOrUpdate(DicomTag.PixelSpacing, spacing);
        }

        /// <summary>
        /// The eye-level context every conforming image must carry, left empty where nothing real
        /// is known.
        /// </summary>
        public static void AddOptRequiredModules(DicomDataset ds)
        {
            // An existing AcquisitionContextSequence is kept as it is; every other attribute below
            // is overwritten on each call.
            if (!ds.Contains(DicomTag.AcquisitionContextSequence))
                ds.AddOrUpdate(new DicomSequence(DicomTag.AcquisitionContextSequence));

            // These values declare a single concatenation: frame offset 0, part 1 of 1.
            ds.AddOrUpdate(DicomTag.ConcatenationFrameOffsetNumber, new uint[] { 0 });
            ds.AddOrUpdate(DicomTag.InConcatenationNumber,      new ushort[] { 1 });
            ds.AddOrUpdate(DicomTag.InConcatenationTotalNumber, new ushort[] { 1 });

            // Eye measurements that are not available are written as present but empty.
            ds.AddOrUpdate(DicomTag.AxialLengthOfTheEye,   "");
            ds.AddOrUpdate(DicomTag.HorizontalFieldOfView, "");
            ds.AddOrUpdate(new DicomSequence(DicomTag.RefractiveStateSequence));
            ds.AddOrUpdate(DicomTag.EmmetropicMagnification, "");
            ds.AddOrUpdate(DicomTag.IntraOcularPressure,     "");
            ds.AddOrUpdate(DicomTag.PupilDilated,            "");

            // This replaces any AnatomicRegionSequence already in the dataset with the single
            // Retina code.
            AddCode(ds, DicomTag.AnatomicRegionSequence, RetinaCodeValue, "SRT", RetinaCodeMeaning);
        }

        /// <summary>
        /// "Topcon" + the device's model name, or "Topcon OCT" when the model is unknown.
        /// </summary>
        public static string StudyDescription(FdaFile fda)
        {
            var model = fda.Hardware?.ModelName;
            // The model is trimmed before use; e.g. "  ABC  " gives "Topcon ABC", and a null or
            // blank model gives "Topcon OCT".
            if (!string.IsNullOrWhiteSpace(model))
                return "Topcon " + model.Trim();
            return "Topcon OCT";
        }

        public static string SeriesDescription(FdaFile fda, string fallback)
        {
            // A null capture, a null label or a label of only whitespace all trim to nothing and
            // return the fallback.
            var label = fda.Capture?.Label?.Trim();
            return string.IsNullOrEmpty(label) ? fallback : label;
        }

        /// <summary>
        /// Prefer the registration's fundus box; fall back to the effective scan range's.
        /// </summary>
        public static int[] FundusBoundingBox(FdaFile fda)
        {
            // The registration's box wins whenever it passes IsBox; the scan range's box is used
            // only after that, and null means neither was usable.
            if (fda.Registration != null && IsBox(fda.Registration.FundusBoundingBox)) return fda.Registration.FundusBoundingBox;
            if (fda.EffectiveScanRange != null && IsBox(fda.EffectiveScanRange.FundusBoundingBox)) return fda.EffectiveScanRange.FundusBoundingBox;
            return null;
        }

        private static bool IsBox(int[] box)
        {
            // A box needs exactly four entries, with entry 0 differing from entry 2 and entry 1
            // differing from entry 3, so a box with zero span on either pair is rejected; negative
            // spans still pass.
            return box != null && box.Length == 4 && box[2] != box[0] && box[3] != box[1];
        }

        /// <summary>
        /// DICOM decimal string — 16 chars max, so never scientific notation. NaN and infinity are
        /// written as 0.
        /// </summary>
        public static string Ds(double value)
        {
            // Non-finite input is replaced by 0, so the result is "0".
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            // Fixed-point with up to ten decimals; e.g. 0.007 gives "0.007", while
            // 1234567.123456789 gives 17 characters, so G10 turns it into "1234567.123".
            var s = value.ToString("0.##########", CultureInfo.InvariantCulture);
            if (s.Length > 16) s = value.ToString("G10", CultureInfo.InvariantCulture);
            // If even the G10 form is longer than 16 characters, it is cut to the first 16.
            if (s.Length > 16) s = s.Substring(0, 16);
            return s;
        }

        /// <summary>
        /// Da gives an eight-digit date, Tm gives hours, minutes and seconds without a fraction,
        /// and Dt joins them with no UTC offset.
        /// </summary>
        public static string Da(DateTime d) { return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
        public static string Tm(DateTime d) { return d.ToString("HHmmss", CultureInfo.InvariantCulture); }
        public static string Dt(DateTime d) { return d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Lo and Sh apply the 64- and 16-character limits used for LO and SH values.
        /// </summary>
        public static string Lo(string value) { return Clip(value, 64); }
        public static string Sh(string value) { return Clip(value, 16); }

        private static string Clip(string value, int max)
        {
            if (value == null) return "";
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
                if (ch != '\\' && ch >= ' ' && ch != 0x7f) sb.Append(ch);
            var s = sb.ToString().Trim();
            // Trimming happens before the length check, so only the cleaned text counts toward the
            // limit.
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
