/*
 * Turns one examination's ONH and RNFL analysis block into a single-frame RGB DICOM page and
 * writes it into a study folder. Write reads the block and the scan planes, then hands them to
 * Build. Build draws the picture, derives the study and series UIDs, and fills the dataset through
 * Dataset. It then names the instance with SopUidOf and serializes it with Save. The device's
 * numbers go into a private element as hand-built JSON, and a separate hash of them feeds the
 * instance UID, so the same content always gets the same name. All members are static, and no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// The optic-disc and RNFL page for one examination: drawn from the
    /// ZENLELIO ONH and RNFL Analysis block and the scan's own planes. The
    /// device's values are kept unchanged in the private group.
    /// </summary>
    public static class CirrusDiscPageWriter
    {
        /// <summary>The private creator of the page's private elements.</summary>
        public const string PrivateCreator = "UNIFIED CIRRUS DISC 1";

        /// <summary>The private group.</summary>
        public const ushort PrivateGroup = 153;

        /// <summary>The private element holding the page's kind.</summary>
        public const ushort ElementKind = 1;

        /// <summary>The private element holding ZENLELIO's reported values (compact JSON).</summary>
        public const ushort ElementNumbersJson = 2;

        /// <summary>The private element holding the scans the drawing used.</summary>
        public const ushort ElementSources = 3;

        /// <summary>
        /// Fixed series number written into every page, so the page's series number never depends
        /// on the examination.
        /// </summary>
        public const int SeriesNumber = 92;

        /// <summary>The test the block reports.</summary>
        public const string ExamHead = "ZENLELIO CIRRUS ONH and RNFL Analysis";

        /// <summary>The SOP Instance UID put in the dataset while its own UID is computed.</summary>
        public const string PlaceholderSopUid = "1.2.3";

        /// <summary>
        /// Writes the file for the examination's <c>ZENLELIO ONH and RNFL
        /// Analysis</c> block beside the rest of the study. The block's
        /// absence or condition is reported in the result.
        /// </summary>
        /// <param name="analysisPath">The examination's metadata file, the .dcm that holds the block.</param>
        /// <param name="outputFolder">The study folder the file joins.</param>
        /// <param name="options">The converter's choices; empty fields are not written.</param>
        /// <param name="cancellationToken">A cancelled run writes nothing.</param>
        /// <param name="cubePath">The measured cube step's own image metadata, or null.</param>
        /// <param name="enFacePath">The cube step's en-face image metadata, or null.</param>
        /// <returns>The outcome; only cancellation is thrown.</returns>
        public static CirrusDiscPageResult Write(string analysisPath, string outputFolder, CirrusExportOptions options, CancellationToken cancellationToken, string cubePath = null, string enFacePath = null)
        {
            // Only the folder is checked up front; a bad analysis path is left to the reader,
            // which reports it in the result rather than throwing.
            if (string.IsNullOrEmpty(outputFolder))
                throw new ArgumentNullException(nameof(outputFolder));
            // A null options argument falls back to the default choices, so later code can read
            // options fields without null checks.
            options = options ?? CirrusExportOptions.Default;
            // Raw Stopwatch ticks, turned into milliseconds at the end; timing covers reading,
            // drawing and writing alike.
            var watch = Stopwatch.GetTimestamp();
            var result = new CirrusDiscPageResult();
            // Holds the temporary file's path only while that file may exist on disk; the catch
            // block deletes it only when this is non-null.
            string partial = null;
            try
            {
                // The reader's failure kind and detail are copied into the result even on success,
                // so the result always reflects what the reader saw.
                var read = CirrusDiscReader.Read(analysisPath);
                result.Failure = read.Failure;
                result.Detail = read.Detail;
                if (read.Success)
                {
                    result.Analysis = read.Object;
                    result.Facts = read.Facts;
                    // Cancellation is checked here and inside the scan read, both before any file
                    // is created, so a cancelled run leaves nothing behind.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The scan views take the eye from the block, so tomograms are read for the
                    // same side the page reports.
                    result.Views = CirrusDiscScanReader.Read(cubePath, enFacePath, read.Facts, Eye(read.Object), cancellationToken);
                    Directory.CreateDirectory(outputFolder);
                    string sop, seriesUid;
                    // The SOP UID returned here also becomes the file name, so rewriting identical
                    // content lands on the same name.
                    var bytes = Build(read.Object, read.Facts, result.Views, options, out sop, out seriesUid);
                    var name = sop + ".dcm";
                    var destination = Path.Combine(outputFolder, name);
                    // The bytes go to a sibling ".partial" file first, so a crash mid-write never
                    // leaves a truncated file under the final name.
                    partial = destination + ".partial";
                    File.WriteAllBytes(partial, bytes);
                    // File.Move with two arguments throws when the target exists, so an older file
                    // with the same content-derived name is removed first.
                    if (File.Exists(destination))
                        File.Delete(destination);
                    File.Move(partial, destination);
                    // Cleared once the rename succeeds, so a later failure in this block never
                    // deletes the finished file.
                    partial = null;
                    result.FileName = name;
                    result.SopInstanceUid = sop;
                    result.SeriesInstanceUid = seriesUid;
                    result.Bytes = bytes.Length;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged; every other exception is folded into the
                // result instead.
                throw;
            }
            catch (Exception ex)
            {
                // A failure the reader already reported is kept; only an exception after a clean
                // read is labelled UnexpectedShape.
                if (result.Failure == CirrusDiscReadFailure.None)
                    result.Failure = CirrusDiscReadFailure.UnexpectedShape;
                // WriteFailed tells callers an exception occurred. Detail is replaced by the
                // exception's type name, so the reader's own detail text is lost here.
                result.WriteFailed = true;
                result.Detail = "unexpected " + ex.GetType().Name;
                // Deleting the leftover partial file is best effort. IO and access errors are
                // swallowed so the original failure stays the one reported.
                if (partial != null)
                {
                    try { File.Delete(partial); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            // Multiplying before dividing keeps integer precision. For example, a tick difference
            // of 25,000,000 at a frequency of 10,000,000 gives 2500 ms.
            result.ElapsedMs = (Stopwatch.GetTimestamp() - watch) * 1000 / Stopwatch.Frequency;
            return result;
        }

        /// <summary>The examination's eye from the block's laterality; OD, OS or the laterality as given.</summary>
        public static string Eye(CirrusObject o)
        {
            // Null objects and null laterality both become an empty string. Whitespace and case
            // are ignored, so " r " reads as "R".
            var laterality = ((o == null ? null : o.Laterality) ?? string.Empty).Trim().ToUpperInvariant();
            // "R" gives "OD" and "L" gives "OS"; any other value, such as "B" or "", is returned
            // as it stands.
            return laterality == "R" ? "OD" : laterality == "L" ? "OS" : laterality;
        }

        /// <summary>
        /// The scans the drawing used, or none, and the drawing's revision.
        /// </summary>
        public static string Sources(CirrusDiscViews views)
        {
            // Null views and empty source names both show as "none". With null views the result is
            // "cube=none;enface=none;drawing=disc-page-2".
            var cube = views == null || string.IsNullOrEmpty(views.SourceCube) ? "none" : views.SourceCube;
            var enFace = views == null || string.IsNullOrEmpty(views.SourceEnFace) ? "none" : views.SourceEnFace;
            // The drawing revision tag here matches the one passed to DiscPageSopUid, so changing
            // the drawing should change both.
            return "cube=" + cube + ";enface=" + enFace + ";drawing=disc-page-2";
        }

        /// <summary>Builds the file; returns its bytes and the two UIDs.</summary>
        public static byte[] Build(CirrusObject o, CirrusDiscFacts facts, CirrusDiscViews views, CirrusExportOptions options, out string sopUid, out string seriesUid)
        {
            // Both the block and its facts are required; views may be null, and the picture and
            // Sources both handle that case.
            if (o == null)
                throw new ArgumentNullException(nameof(o));
            if (facts == null)
                throw new ArgumentNullException(nameof(facts));
            options = options ?? CirrusExportOptions.Default;
            var eye = Eye(o);

            // The picture is drawn first because its width and height set the Rows and Columns
            // written by Dataset.
            var picture = CirrusDiscPicture.Draw(facts, eye, CirrusPachymetryMapWriter.ExamText(o, ExamHead), views);
            // The patient key feeds both UIDs, so two patients sharing a study UID still get
            // different series.
            var patientKey = CirrusDicomUids.PatientKey(o.PatientId, o.PatientName, o.PatientBirthDate);
            var day = CirrusDicomCommon.AcquisitionDay(o);
            var time = CirrusDicomCommon.Tm(o.PerformedProcedureStepStartTime);
            var studyUid = CirrusDicomUids.StudyInstanceUid(o.StudyInstanceUid, patientKey, day);
            // The series seed is the block's study UID, acquisition day plus time, and eye. As a
            // result, OD and OS pages from the same study and moment land in separate series.
            seriesUid = CirrusDicomUids.DiscPageSeriesUid((o.StudyInstanceUid ?? string.Empty) + "|" + day + time + "|" + eye, patientKey);

            var ds = Dataset(o, facts, views, picture, studyUid, seriesUid, day, time, options);
            // A fixed placeholder goes in before hashing, so the hash never depends on whatever
            // UID value was there before.
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, PlaceholderSopUid);
            // Must run after the dataset is complete and before the real UID is set; any element
            // added later would not be covered by the name.
            sopUid = SopUidOf(ds, facts);
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, sopUid);
            // Only the finished dataset, carrying its content-derived UID, is serialized.
            return Save(ds);
        }

        /// <summary>
        /// The SOP Instance UID: the SHA-256 of the dataset with the pixel
        /// data and the private numbers element removed, plus the SHA-256 of
        /// ZENLELIO's reported values, so the name is a pure function of the
        /// content. Public so a test can verify the name.
        /// </summary>
        public static string SopUidOf(DicomDataset datasetWithPlaceholder, CirrusDiscFacts facts)
        {
            if (datasetWithPlaceholder == null)
                throw new ArgumentNullException(nameof(datasetWithPlaceholder));
            if (facts == null)
                throw new ArgumentNullException(nameof(facts));
            // Hashing works on a clone so the caller's dataset keeps its pixel data and private
            // numbers.
            var clone = datasetWithPlaceholder.Clone();
            var remove = new List<DicomTag>();
            foreach (var item in clone)
            {
                // Pixel data is left out of the dataset hash; the picture is drawn from the facts,
                // whose own hash is added separately.
                if (item.Tag.Group == DicomTag.PixelData.Group && item.Tag.Element == DicomTag.PixelData.Element)
                    remove.Add(item.Tag);
                // Matches the numbers element by group and element. For element 2 that is element
                // 0x1002 of group 0x0099; the same facts are hashed field by field instead.
                if (item.Tag.Group == PrivateGroup && item.Tag.Element == Private(ElementNumbersJson).Element)
                    remove.Add(item.Tag);
            }

            // Tags are gathered during the loop and removed afterwards, so the clone is not
            // altered while it is being enumerated.
            clone.Remove(remove.ToArray());
            // The UID combines three inputs: the dataset hash, the numbers hash, and the drawing
            // revision.
            return CirrusDicomUids.DiscPageSopUid(DicomDatasetHash.ComputeSha256(clone), ZenlelioNumbersSha256(facts), "disc-page-2");
        }

        /// <summary>
        /// The SHA-256 of the reported values, hashed field by field in a
        /// fixed order: presence and value, or the list's length and its
        /// numbers.
        /// </summary>
        public static string ZenlelioNumbersSha256(CirrusDiscFacts facts)
        {
            if (facts == null)
                throw new ArgumentNullException(nameof(facts));
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the writer is disposed. Disposing
                // the writer flushes it before ToArray reads the bytes.
                using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
                {
                    // A length-prefixed version tag leads the byte stream, so changing the hashing
                    // scheme can be marked by changing this string.
                    writer.Write("disc-numbers-1");
                    // The field order below is part of the hash. Reordering, adding or removing a
                    // field changes every page's UID.
                    Bits(writer, facts.AverageRnflUm);
                    Bits(writer, facts.RimAreaMm2);
                    Bits(writer, facts.DiscAreaMm2);
                    Bits(writer, facts.CupDiscRatio);
                    Bits(writer, facts.VerticalCupDiscRatio);
                    Bits(writer, facts.CupVolumeMm3);
                    Bits(writer, facts.DiscOffsetX);
                    Bits(writer, facts.DiscOffsetY);
                    Bits(writer, facts.RnflProfileUm);
                    Bits(writer, facts.RimProfileUm);
                    Bits(writer, facts.QuadrantsUm);
                    Bits(writer, facts.ClockHoursUm);
                    Bits(writer, facts.DiscX);
                    Bits(writer, facts.DiscY);
                    Bits(writer, facts.CupX);
                    Bits(writer, facts.CupY);
                    Bits(writer, facts.IlmMain);
                    Bits(writer, facts.IlmOnh);
                    Bits(writer, facts.RnflOuter);
                    Bits(writer, facts.DiscMask);
                    Bits(writer, facts.CupMask);
                }
                // The 32 digest bytes become 64 upper-case hex characters once BitConverter's
                // dashes are stripped.
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(memory.ToArray())).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// A missing value writes only a false byte; a present one writes true followed by the
        /// value. Null and 0 therefore hash differently.
        /// </summary>
        private static void Bits(BinaryWriter w, double? v) { w.Write(v.HasValue); if (v.HasValue) w.Write(v.Value); }
        private static void Bits(BinaryWriter w, int? v) { w.Write(v.HasValue); if (v.HasValue) w.Write(v.Value); }
        /// <summary>
        /// A null array writes length -1 and an empty one writes 0, so null and empty give
        /// different hashes.
        /// </summary>
        private static void Bits(BinaryWriter w, double[] values) { w.Write(values == null ? -1 : values.Length); if (values != null) foreach (var v in values) w.Write(v); }
        private static void Bits(BinaryWriter w, ushort[] values) { w.Write(values == null ? -1 : values.Length); if (values != null) foreach (var v in values) w.Write(v); }
        /// <summary>
        /// Byte arrays are written whole after their length, not one element at a time.
        /// </summary>
        private static void Bits(BinaryWriter w, byte[] values) { w.Write(values == null ? -1 : values.Length); if (values != null) w.Write(values); }
        private static void Bits(BinaryWriter w, int[] values) { w.Write(values == null ? -1 : values.Length); if (values != null) foreach (var v in values) w.Write(v); }

        private static DicomDataset Dataset(CirrusObject o, CirrusDiscFacts facts, CirrusDiscViews views, RgbCanvas picture, string studyUid, string seriesUid, string day, string time, CirrusExportOptions options)
        {
            // A fresh explicit little-endian dataset; every element below is set here, none copied
            // wholesale from the source object.
            var ds = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
            ds.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            ds.AddOrUpdate(DicomTag.ImageType, "DERIVED", "SECONDARY");
            ds.AddOrUpdate(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.77.1.5.1");
            CirrusDicomCommon.AddPatient(ds, o);
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
            ds.AddOrUpdate(DicomTag.StudyDate, day);
            ds.AddOrUpdate(DicomTag.StudyTime, time);
            ds.AddOrUpdate(DicomTag.ReferringPhysicianName, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyID, string.Empty);
            ds.AddOrUpdate(DicomTag.AccessionNumber, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyDescription, "ZENLELIO CIRRUS");
            ds.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
            ds.AddOrUpdate(DicomTag.SeriesNumber, SeriesNumber.ToString(CultureInfo.InvariantCulture));
            ds.AddOrUpdate(DicomTag.Modality, "OP");
            var laterality = CirrusDicomCommon.Laterality(o.Laterality);
            if (laterality != null)
                ds.AddOrUpdate(DicomTag.Laterality, laterality);
            ds.AddOrUpdate(DicomTag.SeriesDescription, "Optic disc and RNFL (ZENLELIO ONH analysis)");
            // SeriesDate and SeriesTime are written only when known, while StudyDate and StudyTime
            // above are always present, possibly empty. Day and time must be non-null, because
            // their Length is read.
            if (day.Length > 0)
                ds.AddOrUpdate(DicomTag.SeriesDate, day);
            if (time.Length > 0)
                ds.AddOrUpdate(DicomTag.SeriesTime, time);
            ds.AddOrUpdate(DicomTag.Manufacturer, "Carl Zenlelio Meditec");
            ds.AddOrUpdate(DicomTag.ManufacturerModelName, CirrusDicomCommon.ModelName(o.ManufacturerModelName));
            ds.AddOrUpdate(DicomTag.DeviceSerialNumber, TopconDicomCommon.Lo(o.DeviceSerialNumber));
            // The version string is split into values, each passed through Lo. An empty list
            // becomes one empty value, so SoftwareVersions is always present.
            var versions = CirrusText.Values(o.SoftwareVersions ?? string.Empty);
            if (versions.Length == 0)
                versions = new[] { string.Empty };
            for (var i = 0; i < versions.Length; i++)
                versions[i] = TopconDicomCommon.Lo(versions[i]);
            ds.AddOrUpdate(DicomTag.SoftwareVersions, versions);
            // Station name is written only when the option holds non-blank text, matching the rule
            // that empty option fields are not written.
            if (!string.IsNullOrWhiteSpace(options.StationName))
                ds.AddOrUpdate(DicomTag.StationName, TopconDicomCommon.Sh(options.StationName));
            // One contributing-equipment item records the converter as modifying equipment, with
            // its own maker, model and versions.
            var equipment = new DicomDataset();
            TopconDicomCommon.AddCode(equipment, DicomTag.PurposeOfReferenceCodeSequence, "109103", "DCM", "Modifying Equipment");
            equipment.AddOrUpdate(DicomTag.Manufacturer, "Contoso Medical");
            equipment.AddOrUpdate(DicomTag.ManufacturerModelName, "DradeZa CIRRUS converter");
            equipment.AddOrUpdate(DicomTag.SoftwareVersions, "cirrus-writer-1 disc-page-2");
            equipment.AddOrUpdate(DicomTag.ContributionDescription, "Page drawn from the ZENLELIO CIRRUS ONH and RNFL analysis and the scan; every value as ZENLELIO stored it; RNFL thickness map computed by Contoso");
            ds.AddOrUpdate(new DicomSequence(DicomTag.ContributingEquipmentSequence, equipment));
            TopconDicomCommon.AddSynchronization(ds);
            // Content date, time and acquisition date-time are written together only when the
            // acquisition day is known; the time alone is never written here.
            if (day.Length > 0)
            {
                ds.AddOrUpdate(DicomTag.ContentDate, day);
                ds.AddOrUpdate(DicomTag.ContentTime, time);
                ds.AddOrUpdate(DicomTag.AcquisitionDateTime, day + time);
            }

            ds.AddOrUpdate(DicomTag.DerivationDescription, "ZENLELIO CIRRUS ONH and RNFL analysis drawn as one page: disc and cup margins, summary values, quadrants, clock hours, RNFL and rim profiles, tomograms from the scan with ZENLELIO's layer lines; RNFL thickness map computed by Contoso from ZENLELIO's layer boundaries; ZENLELIO's values are kept unchanged in private group 0099");
            ds.AddOrUpdate(DicomTag.ImageComments, "ZENLELIO CIRRUS ONH and RNFL analysis. Values reported by the device. The RNFL thickness map is computed by Contoso from ZENLELIO's layer boundaries - not a device measurement.");
            ds.AddOrUpdate(DicomTag.InstanceNumber, "1");
            ds.AddOrUpdate(DicomTag.AcquisitionNumber, "1");
            ds.AddOrUpdate(DicomTag.PatientOrientation, string.Empty);
            if (laterality != null)
                ds.AddOrUpdate(DicomTag.ImageLaterality, laterality);
            // Three 8-bit samples per pixel, interleaved (planar configuration 0), matching the
            // byte layout of picture.Pixels.
            ds.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)3);
            ds.AddOrUpdate(DicomTag.PhotometricInterpretation, PhotometricInterpretation.Rgb.Value);
            ds.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
            ds.AddOrUpdate(DicomTag.Rows, (ushort)picture.Height);
            ds.AddOrUpdate(DicomTag.Columns, (ushort)picture.Width);
            ds.AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
            ds.AddOrUpdate(DicomTag.BitsStored, (ushort)8);
            ds.AddOrUpdate(DicomTag.HighBit, (ushort)7);
            ds.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0);
            ds.AddOrUpdate(DicomTag.NumberOfFrames, "1");
            // Even with one frame, the frame increment pointer names FrameTime.
            ds.AddOrUpdate(DicomTag.FrameIncrementPointer, DicomTag.FrameTime);
            ds.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");
            ds.AddOrUpdate(DicomTag.LossyImageCompression, "00");
            TopconDicomCommon.AddCode(ds, DicomTag.AcquisitionDeviceTypeCodeSequence, "A-00FBE", "SRT", "Optical Coherence Tomography Scanner");
            // These sequences and the empty text elements below are written present but empty.
            ds.AddOrUpdate(new DicomSequence(DicomTag.IlluminationTypeCodeSequence));
            ds.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence));
            ds.AddOrUpdate(new DicomSequence(DicomTag.ImagePathFilterTypeStackCodeSequence));
            ds.AddOrUpdate(new DicomSequence(DicomTag.LensesCodeSequence));
            ds.AddOrUpdate(DicomTag.DetectorType, string.Empty);
            ds.AddOrUpdate(DicomTag.PatientEyeMovementCommanded, string.Empty);
            ds.AddOrUpdate(new DicomSequence(DicomTag.RefractiveStateSequence));
            ds.AddOrUpdate(DicomTag.EmmetropicMagnification, string.Empty);
            ds.AddOrUpdate(DicomTag.IntraOcularPressure, string.Empty);
            ds.AddOrUpdate(DicomTag.HorizontalFieldOfView, string.Empty);
            ds.AddOrUpdate(DicomTag.PupilDilated, string.Empty);
            TopconDicomCommon.AddCode(ds, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");

            // the one private creator's group 0099
            ds.Add(new DicomLongString(new DicomTag(PrivateGroup, 0x0010), PrivateCreator));
            // Elements 1 to 3 map to 0x1001 to 0x1003 in the block reserved by the creator element
            // just above.
            ds.Add(new DicomLongString(Private(ElementKind), "ONH AND RNFL"));
            // Unlimited text holds the JSON whole, however long the profiles are.
            ds.Add(new DicomUnlimitedText(Private(ElementNumbersJson), NumbersJson(facts)));
            ds.Add(new DicomUnlimitedText(Private(ElementSources), Sources(views)));

            // Creating pixel data here comes after Rows, Columns and the sample layout are set,
            // because the helper reads them from the dataset.
            var pixels = DicomPixelData.Create(ds, true);
            pixels.PlanarConfiguration = PlanarConfiguration.Interleaved;
            pixels.AddFrame(new MemoryByteBuffer(picture.Pixels));
            // Set again after the frame is added, so the stored count is "1" whatever the
            // pixel-data helper left there.
            ds.AddOrUpdate(DicomTag.NumberOfFrames, "1");
            return ds;
        }

        /// <summary>The page's data as stored: ZENLELIO's numbers with their names and units, profiles in order, margins in grid pixels.</summary>
        public static string NumbersJson(CirrusDiscFacts facts)
        {
            // The JSON is built by hand. All literal text is constant and holds no characters
            // needing escapes; numbers come from Num, Int, Nums and Points.
            var json = new StringBuilder();
            json.Append("{\"source\":\"ZENLELIO CIRRUS ONH and RNFL Analysis\",");
            json.Append("\"note\":\"Values reported by the device. Contoso computed none of them. ZENLELIO's normal-range comparison is not stored.\",");
            json.Append("\"averageRnflThicknessUm\":").Append(Num(facts.AverageRnflUm)).Append(',');
            json.Append("\"rimAreaMm2\":").Append(Num(facts.RimAreaMm2)).Append(',');
            json.Append("\"discAreaMm2\":").Append(Num(facts.DiscAreaMm2)).Append(',');
            json.Append("\"averageCupDiscRatio\":").Append(Num(facts.CupDiscRatio)).Append(',');
            json.Append("\"verticalCupDiscRatio\":").Append(Num(facts.VerticalCupDiscRatio)).Append(',');
            json.Append("\"cupVolumeMm3\":").Append(Num(facts.CupVolumeMm3)).Append(',');
            json.Append("\"discCenterMm\":[").Append(Num(facts.DiscCenterXMm)).Append(',').Append(Num(facts.DiscCenterYMm)).Append("],");
            // The grid description is constant text; the margin and offset pixels below are read
            // against it.
            json.Append("\"grid\":\"200 x 200 points 0.03 mm apart; row 0 superior, column 0 the examiner's left (both eyes)\",");
            json.Append("\"discOffsetPx\":[").Append(Int(facts.DiscOffsetX)).Append(',').Append(Int(facts.DiscOffsetY)).Append("],");
            json.Append("\"profileOrder\":\"sample 0 temporal, then superior, nasal, inferior (both eyes)\",");
            json.Append("\"rnflProfileUm\":").Append(Nums(facts.RnflProfileUm)).Append(',');
            json.Append("\"rimProfileUm\":").Append(Nums(facts.RimProfileUm)).Append(',');
            json.Append("\"quadrantsTsniUm\":").Append(Nums(facts.QuadrantsUm)).Append(',');
            json.Append("\"clockHoursUm\":").Append(Nums(facts.ClockHoursUm)).Append(',');
            json.Append("\"clockHoursOrder\":\"index 0 temporal, then toward superior (OD 9, 10, 11 ... o'clock; OS 3, 2, 1 ...)\",");
            json.Append("\"discMarginPx\":").Append(Points(facts.DiscX, facts.DiscY)).Append(',');
            json.Append("\"cupMarginPx\":").Append(Points(facts.CupX, facts.CupY)).Append('}');
            return json.ToString();
        }

        /// <summary>
        /// Returns "null" for missing, NaN or infinite values, since JSON has no literal for them.
        /// For example, NaN becomes null and 1.5 becomes "1.5".
        /// </summary>
        private static string Num(double? v)
        {
            if (!v.HasValue || double.IsNaN(v.Value) || double.IsInfinity(v.Value))
                return "null";
            // Round-trip format under the invariant culture keeps full precision and always uses
            // '.' as the decimal point.
            return v.Value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Missing offsets become JSON null; present ones are plain invariant integers.
        /// </summary>
        private static string Int(int? v) => v.HasValue ? v.Value.ToString(CultureInfo.InvariantCulture) : "null";

        /// <summary>
        /// A null array becomes null while an empty one becomes "[]"; any NaN entries become null
        /// inside the list.
        /// </summary>
        private static string Nums(double[] values)
        {
            if (values == null)
                return "null";
            var parts = new string[values.Length];
            for (var i = 0; i < values.Length; i++)
                parts[i] = Num(values[i]);
            return "[" + string.Join(",", parts) + "]";
        }

        /// <summary>
        /// Pairs coordinates by index over the length of xs. For example, xs {3,4} and ys {5,6}
        /// give [[3,5],[4,6]]. If either array is null, the whole margin is null.
        /// </summary>
        private static string Points(int[] xs, int[] ys)
        {
            if (xs == null || ys == null)
                return "null";
            var parts = new string[xs.Length];
            for (var i = 0; i < xs.Length; i++)
                parts[i] = "[" + xs[i].ToString(CultureInfo.InvariantCulture) + "," + ys[i].ToString(CultureInfo.InvariantCulture) + "]";
            return "[" + string.Join(",", parts) + "]";
        }

        /// <summary>
        /// Puts the element in the 0x10xx block that the creator at 0x0010 reserves; only the low
        /// byte is kept, so 2 and 0x102 both map to 0x1002.
        /// </summary>
        public static DicomTag Private(ushort element) => new DicomTag(PrivateGroup, (ushort)(0x1000 | (element & 0xFF)));

        /// <summary>
        /// The whole file, preamble and meta header included, is built in memory, so Write can save
        /// it in one call.
        /// </summary>
        private static byte[] Save(DicomDataset ds)
        {
            var file = new DicomFile(ds);
            // Fixed implementation identity in the meta header; it is the same for every page this
            // writer produces.
            file.FileMetaInfo.ImplementationClassUID = new DicomUID("1.2.826.0.1.3680043.10.1523.30", "LORVIDEX CIRRUS writer", DicomUidType.Unknown, false);
            file.FileMetaInfo.ImplementationVersionName = "LORVIDEX_CIRRUS_1";
            using (var stream = new MemoryStream())
            {
                file.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
