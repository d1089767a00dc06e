/*
 * Turns one pachymetry analysis card into two DICOM Ophthalmic Photography files, one for each
 * thickness map. Write hands the card to CirrusPachymetryReader and copies its verdict into the
 * result. On success it builds the corneal map first, then the epithelial one, entirely in memory:
 * Build draws the picture, fills the dataset through Dataset, and stores the device's raw map and
 * a JSON copy of its numbers in private group 0099. The SOP Instance UID is then derived from that
 * dataset's content and the device's numbers through SopUidOf, and becomes the file name. Each
 * file is written under a temporary name and then renamed, and any failure other than cancellation
 * is recorded in the result object rather than thrown.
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
    /// Writes a converted ZENLELIO CIRRUS Pachymetry Analysis out as two color <b>pictures</b>,
    /// one per thickness map, drawn by <see cref="CirrusPachymetryPicture"/>.
    ///
    /// Two objects per converted card, because a card always stores both maps.
    /// Corneal is series 90, epithelial is series 91; both are Ophthalmic Photography 8 Bit images.
    ///
    /// ZENLELIO's own map and numbers ride unchanged in private group 0099.
    /// </summary>
    public static class CirrusPachymetryMapWriter
    {
        /// <summary>Private creator of group 0099.</summary>
        public const string PrivateCreator = "UNIFIED CIRRUS PACHYMETRY 1";

        /// <summary>The private group holding ZENLELIO's map and numbers.</summary>
        public const ushort PrivateGroup = 0x0099;
        /// <summary>
        /// Only the low byte of each element number is used: Private(ElementMap) gives (0099,1005),
        /// which falls in the block reserved by the creator string at (0099,0010).
        /// </summary>
        public const ushort ElementMapKind = 0x0001;
        public const ushort ElementMapSize = 0x0002;
        public const ushort ElementMapWidthMm = 0x0003;
        public const ushort ElementVertex = 0x0004;
        public const ushort ElementMap = 0x0005;
        public const ushort ElementNumbersJson = 0x0006;

        /// <summary>
        /// Dataset picks one of these as SeriesNumber, so the two maps of one card sort into two
        /// separate series.
        /// </summary>
        public const int CornealSeriesNumber = 90;
        public const int EpithelialSeriesNumber = 91;

        /// <summary>SRT "Cornea", the anatomic region both maps are of.</summary>
        public const string CorneaCodeValue = "T-AA200";
        public const string CorneaCodeMeaning = "Cornea";

        /// <summary>Placeholder until the real SOP UID exists.</summary>
        public const string PlaceholderSopUid = "1.2.3";

        /// <summary>
        /// Converts the card — or, failing that, says why it cannot. Never throws for a
        /// card it cannot read. A cancelled run is the exception's own business and propagates.
        /// </summary>
        public static CirrusPachymetryMapResult Write(string analysisPath, string outputFolder, CirrusExportOptions options, CancellationToken cancellationToken)
        {
            // This check runs before the try block, so a missing or empty folder throws to the
            // caller instead of being recorded in the result.
            if (string.IsNullOrEmpty(outputFolder)) throw new ArgumentNullException("outputFolder");
            options = options ?? CirrusExportOptions.Default;
            // This is a raw tick count, which Ms converts to milliseconds when the run ends.
            var sw = Stopwatch.GetTimestamp();
            var result = new CirrusPachymetryMapResult();
            try
            {
                WriteBoth(analysisPath, outputFolder, options, cancellationToken, result);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // A failure code the reader already recorded is kept; only a result that has no
                // code yet is marked UnexpectedShape.
                if (result.Failure == CirrusPachymetryReadFailure.None) result.Failure = CirrusPachymetryReadFailure.UnexpectedShape;
                result.WriteFailed = true;
                result.Detail = "unexpected " + ex.GetType().Name;
            }
            result.ElapsedMs = Ms(sw);
            return result;
        }

        /// <summary>
        /// An unreadable card returns here with the reader's failure and detail, having created no
        /// folder and written no file.
        /// </summary>
        private static void WriteBoth(string analysisPath, string outputFolder, CirrusExportOptions options, CancellationToken cancellationToken, CirrusPachymetryMapResult result)
        {
            var read = CirrusPachymetryReader.Read(analysisPath);
            result.Failure = read.Failure;
            result.Detail = read.Detail;
            if (!read.Success) return;
            result.Analysis = read.Object;
            result.Facts = read.Facts;

            // Checked before the folder is created, so a run cancelled after reading leaves
            // nothing behind on disk.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(outputFolder);
            foreach (var kind in new[] { CirrusPachymetryMapKind.Corneal, CirrusPachymetryMapKind.Epithelial })
            {
                cancellationToken.ThrowIfCancellationRequested();
                string partial = null;
                try
                {
                    string sopUid, seriesUid;
                    // The file name is the content-derived SOP UID, so converting the same card
                    // again targets the same file name.
                    var bytes = Build(read.Object, read.Facts, kind, options, out sopUid, out seriesUid);
                    var fileName = sopUid + ".dcm";
                    var path = Path.Combine(outputFolder, fileName);
                    // Bytes go to a ".partial" file first and are renamed only once complete, so
                    // nothing reads a half-written file under the final name.
                    partial = path + ".partial";
                    File.WriteAllBytes(partial, bytes);
                    // File.Move(string, string) throws when the destination already exists, so an
                    // older copy is deleted first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(partial, path);
                    // Cleared once the rename succeeds, so the catch block below cannot delete a
                    // file that has already reached its final name.
                    partial = null;
                    result.Outputs.Add(new CirrusPachymetryMapOutput { Kind = KindName(kind), FileName = fileName, SopInstanceUid = sopUid, SeriesInstanceUid = seriesUid, Bytes = bytes.Length });
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // The other map may already be on disk and is left there: it is a whole,
                    // correct card of its own, not an inconsistent half of this one.
                    result.WriteFailed = true;
                    result.Detail = KindName(kind) + " " + ex.GetType().Name;
                    // Deleting the partial file is best effort; an I/O or access error here is
                    // swallowed so that the detail recorded above is kept.
                    if (partial != null)
                    {
                        try { File.Delete(partial); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    // Stops at the first failure: if the corneal map fails, the epithelial map is
                    // not tried, and Detail now names the failed kind instead of the reader's
                    // message.
                    break;
                }
            }
        }

        /// <summary>
        /// Every kind except Corneal reads as "epithelial"; the same word is used in output
        /// records, failure details and the series UID key.
        /// </summary>
        public static string KindName(CirrusPachymetryMapKind kind) { return kind == CirrusPachymetryMapKind.Corneal ? "corneal" : "epithelial"; }

        /// <summary>
        /// The SOP UID of a built dataset: derived from every attribute but the pixel data and
        /// the numbers JSON, together with ZENLELIO's numbers.
        /// </summary>
        public static string SopUidOf(DicomDataset datasetWithPlaceholder, CirrusPachymetryFacts facts)
        {
            if (datasetWithPlaceholder == null) throw new ArgumentNullException("datasetWithPlaceholder");
            if (facts == null) throw new ArgumentNullException("facts");

            // Works on a clone so the caller's dataset keeps its pixel data and numbers JSON for
            // the final save.
            var clone = datasetWithPlaceholder.Clone();

            // Leave out the pixel data and the numbers JSON.
            var exclude = new List<DicomTag>();
            // Matching tags are collected first and removed after the loop, because removing items
            // while enumerating the dataset would change the collection being walked.
            foreach (var item in clone)
            {
                if ((item.Tag.Group == DicomTag.PixelData.Group) && (item.Tag.Element == DicomTag.PixelData.Element))
                    exclude.Add(item.Tag);
                // Private(ElementNumbersJson) is (0099,1006); this text repeats values already
                // hashed from the facts below.
                if ((item.Tag.Group == PrivateGroup) && (item.Tag.Element == Private(ElementNumbersJson).Element))
                    exclude.Add(item.Tag);
            }
            clone.Remove(exclude.ToArray());

            // The hash covers every other attribute, including the SOP Instance UID, which at this
            // point holds PlaceholderSopUid; changing that constant therefore changes the hash for
            // every file.
            var boxHash = DicomDatasetHash.ComputeSha256(clone);
            var zenlelioNumbersSha256 = ZenlelioNumbersSha256(facts);
            // The "pachy-map-2" label is passed in together with both hashes; the same label
            // appears in the contributing equipment's software versions.
            return CirrusDicomUids.PachymetryMapSopUid(boxHash, zenlelioNumbersSha256, "pachy-map-2");
        }

        /// <summary>SHA-256 of ZENLELIO's stored map and the numbers drawn from it, in a fixed order.</summary>
        public static string ZenlelioNumbersSha256(CirrusPachymetryFacts facts)
        {
            if (facts == null) throw new ArgumentNullException("facts");
            using (var ms = new System.IO.MemoryStream())
            {
                using (var w = new System.IO.BinaryWriter(ms, Encoding.UTF8, true))
                {
                    // BinaryWriter writes strings with a length prefix, so this label and the
                    // fields after it cannot run into each other and collide.
                    w.Write("pachy-numbers-1");
                    w.Write(facts.MapSize);
                    w.Write(facts.Meridians);
                    WriteBits(w, facts.Corneal);
                    WriteBits(w, facts.Epithelial);
                }
                // BitConverter.ToString gives upper-case hex pairs joined by dashes; removing the
                // dashes leaves 64 hex characters.
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(ms.ToArray())).Replace("-", string.Empty);
            }
        }

        private static void WriteBits(System.IO.BinaryWriter w, CirrusPachymetryMap m)
        {
            // A presence byte comes first, so a missing map and a present one always give
            // different byte streams.
            if (m == null) { w.Write((byte)0); return; }
            w.Write((byte)1);
            w.Write(m.VertexX);
            w.Write(m.VertexY);
            WriteBits(w, m.Central);
            WriteBits(w, m.Thinnest);
            WriteBits(w, m.ThinnestX);
            WriteBits(w, m.ThinnestY);
            WriteBits(w, m.SectorMean);
            WriteBits(w, m.SectorMin);
            WriteBits(w, m.SectorMax);
        }

        /// <summary>
        /// A flag byte goes before the eight-byte value, so a null value and 0.0 hash differently.
        /// </summary>
        private static void WriteBits(System.IO.BinaryWriter w, double? v) { w.Write(v.HasValue); if (v.HasValue) w.Write(v.Value); }
        private static void WriteBits(System.IO.BinaryWriter w, float[] values)
        {
            // A length of -1 marks a null array, keeping it distinct from an empty array, which
            // writes 0 and no values.
            w.Write(values == null ? -1 : values.Length);
            if (values == null) return;
            foreach (var v in values) w.Write(v);
        }

        /// <summary>Builds one map's DICOM stream, entirely in memory. <paramref name="sopUid"/> is the finalized value.</summary>
        public static byte[] Build(CirrusObject o, CirrusPachymetryFacts facts, CirrusPachymetryMapKind kind, CirrusExportOptions options, out string sopUid, out string seriesUid)
        {
            if (o == null) throw new ArgumentNullException("o");
            if (facts == null) throw new ArgumentNullException("facts");
            options = options ?? CirrusExportOptions.Default;

            // The code is trimmed and upper-cased, then "R" maps to "OD" and "L" to "OS"; for
            // example " r " becomes "OD", and any other code is kept as it is.
            var laterality = (o.Laterality ?? string.Empty).Trim().ToUpperInvariant();
            laterality = laterality == "R" ? "OD" : (laterality == "L" ? "OS" : laterality);

            // ZENLELIO's own 21-band legend, ZENLELIO's sector numbers.
            var picture = CirrusPachymetryPicture.Draw(facts, kind, laterality, ExamText(o));

            // Same chain as the other Zenlelio converters.
            var patientId = CirrusDicomUids.PatientKey(o.PatientId, o.PatientName, o.PatientBirthDate);
            var day = CirrusDicomCommon.AcquisitionDay(o);
            var time = CirrusDicomCommon.Tm(o.PerformedProcedureStepStartTime);
            var studyUid = CirrusDicomUids.StudyInstanceUid(o.StudyInstanceUid, patientId, day);
            // The key joins the card's study UID, the acquisition day and time and the eye with
            // "|", and KindName keeps the two maps of one exam in separate series.
            seriesUid = CirrusDicomUids.PachymetryMapSeriesUid((o.StudyInstanceUid ?? string.Empty) + "|" + day + time + "|" + laterality, patientId, KindName(kind));

            var ds = Dataset(o, facts, kind, picture, studyUid, seriesUid, day, time, options);

            // The placeholder stands in while the final UID is derived from the data set.
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, PlaceholderSopUid);
            sopUid = SopUidOf(ds, facts);
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, sopUid);
            return Save(ds);
        }

        private static DicomDataset Dataset(CirrusObject o, CirrusPachymetryFacts facts, CirrusPachymetryMapKind kind, RgbCanvas picture, string studyUid, string seriesUid, string day, string time, CirrusExportOptions options)
        {
            // This map supplies the vertex and raw bytes stored in group 0099; the JSON stores the
            // numbers of both maps.
            var map = kind == CirrusPachymetryMapKind.Corneal ? facts.Corneal : facts.Epithelial;
            var ds = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);

            ds.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            ds.AddOrUpdate(DicomTag.ImageType, "DERIVED", "SECONDARY");
            ds.AddOrUpdate(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.77.1.5.1"); // Ophthalmic Photography 8 Bit Image
            CirrusDicomCommon.AddPatient(ds, o);

            ds.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
            ds.AddOrUpdate(DicomTag.StudyDate, day);
            ds.AddOrUpdate(DicomTag.StudyTime, time);
            ds.AddOrUpdate(DicomTag.ReferringPhysicianName, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyID, string.Empty);
            ds.AddOrUpdate(DicomTag.AccessionNumber, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyDescription, "ZENLELIO CIRRUS");

            ds.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
            // Uses an invariant culture so the number is written without locale digits or
            // separators.
            ds.AddOrUpdate(DicomTag.SeriesNumber, (kind == CirrusPachymetryMapKind.Corneal ? CornealSeriesNumber : EpithelialSeriesNumber).ToString(CultureInfo.InvariantCulture));
            ds.AddOrUpdate(DicomTag.Modality, "OP"); // Ophthalmic Photography
            // This laterality comes from CirrusDicomCommon rather than the banner's mapping above;
            // when it is null, Laterality and ImageLaterality are both left out.
            var laterality = CirrusDicomCommon.Laterality(o.Laterality);
            if (laterality != null) ds.AddOrUpdate(DicomTag.Laterality, laterality);
            ds.AddOrUpdate(DicomTag.SeriesDescription, kind == CirrusPachymetryMapKind.Corneal ? "Pachymetry: corneal thickness map (ZENLELIO)" : "Pachymetry: epithelial thickness map (ZENLELIO)");
            // Series date and time are written only when known, rather than as empty values.
            if (day.Length > 0) ds.AddOrUpdate(DicomTag.SeriesDate, day);
            if (time.Length > 0) ds.AddOrUpdate(DicomTag.SeriesTime, time);

            ds.AddOrUpdate(DicomTag.Manufacturer, "Carl Zenlelio Meditec");
            ds.AddOrUpdate(DicomTag.ManufacturerModelName, CirrusDicomCommon.ModelName(o.ManufacturerModelName));
            ds.AddOrUpdate(DicomTag.DeviceSerialNumber, TopconDicomCommon.Lo(o.DeviceSerialNumber));
            // An empty list becomes one empty value, so SoftwareVersions is always present; each
            // value passes through the Lo helper.
            var versions = CirrusText.Values(o.SoftwareVersions ?? string.Empty);
            if (versions.Length == 0) versions = new[] { string.Empty };
            for (var i = 0; i < versions.Length; i++) versions[i] = TopconDicomCommon.Lo(versions[i]);
            ds.AddOrUpdate(DicomTag.SoftwareVersions, versions);
            if (!string.IsNullOrWhiteSpace(options.StationName)) ds.AddOrUpdate(DicomTag.StationName, TopconDicomCommon.Sh(options.StationName));

            // A single Contributing Equipment item, coded as Modifying Equipment, records the
            // converter as the equipment that produced this object.
            var contributing = new DicomDataset();
            TopconDicomCommon.AddCode(contributing, DicomTag.PurposeOfReferenceCodeSequence, "109103", "DCM", "Modifying Equipment");
            contributing.AddOrUpdate(DicomTag.Manufacturer, "Contoso Labs");
            contributing.AddOrUpdate(DicomTag.ManufacturerModelName, "DradeZa CIRRUS converter");
            contributing.AddOrUpdate(DicomTag.SoftwareVersions, "cirrus-writer-1 pachy-map-2");
            contributing.AddOrUpdate(DicomTag.ContributionDescription, "Picture drawn from the ZENLELIO CIRRUS Pachymetry Analysis; every value as ZENLELIO stored it");
            ds.AddOrUpdate(new DicomSequence(DicomTag.ContributingEquipmentSequence, contributing));
            TopconDicomCommon.AddSynchronization(ds);
            // Without an acquisition day, ContentDate, ContentTime and AcquisitionDateTime are all
            // left out; otherwise AcquisitionDateTime joins day and time.
            if (day.Length > 0)
            {
                ds.AddOrUpdate(DicomTag.ContentDate, day);
                ds.AddOrUpdate(DicomTag.ContentTime, time);
                ds.AddOrUpdate(DicomTag.AcquisitionDateTime, day + time);
            }
            ds.AddOrUpdate(DicomTag.DerivationDescription, (kind == CirrusPachymetryMapKind.Corneal ? "Corneal" : "Epithelial") + " thickness map of the ZENLELIO CIRRUS Pachymetry Analysis, drawn in ZENLELIO's 21-band legend with ZENLELIO's sector values; ZENLELIO's stored map and numbers are kept unchanged in private group 0099");
            ds.AddOrUpdate(DicomTag.ImageComments, "ZENLELIO CIRRUS Pachymetry Analysis: " + CirrusPachymetryPicture.Title(kind).ToLowerInvariant() + " map. Values reported by the device; Contoso Labs computed none of them.");

            ds.AddOrUpdate(DicomTag.InstanceNumber, "1");
            ds.AddOrUpdate(DicomTag.AcquisitionNumber, "1");
            ds.AddOrUpdate(DicomTag.PatientOrientation, string.Empty);
            if (laterality != null) ds.AddOrUpdate(DicomTag.ImageLaterality, laterality);
            // Pixel description for one interleaved RGB frame at 8 bits per sample; the picture's
            // width and height must fit in an unsigned 16-bit value.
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
            ds.AddOrUpdate(DicomTag.FrameIncrementPointer, DicomTag.FrameTime);
            ds.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");

            ds.AddOrUpdate(DicomTag.LossyImageCompression, "00");
            TopconDicomCommon.AddCode(ds, DicomTag.AcquisitionDeviceTypeCodeSequence, "A-00FBE", "SRT", "Optical Coherence Tomography Scanner");
            // These empty sequences and empty values keep the attributes present without stating
            // anything the card does not provide.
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
            TopconDicomCommon.AddCode(ds, DicomTag.AnatomicRegionSequence, CorneaCodeValue, "SRT", CorneaCodeMeaning);

            // ZENLELIO's data, whole, as the numbers the picture is drawn from.
            ds.Add(new DicomLongString(new DicomTag(PrivateGroup, 0x0010), PrivateCreator));
            ds.Add(new DicomLongString(Private(ElementMapKind), kind == CirrusPachymetryMapKind.Corneal ? "CORNEAL THICKNESS UM" : "EPITHELIAL THICKNESS UM"));
            // Written twice, as rows and columns, because the map is square.
            ds.Add(new DicomUnsignedShort(Private(ElementMapSize), (ushort)facts.MapSize, (ushort)facts.MapSize));
            // The same 9.0 mm width is written into the numbers JSON.
            ds.Add(new DicomFloatingPointDouble(Private(ElementMapWidthMm), 9.0));
            ds.Add(new DicomFloatingPointDouble(Private(ElementVertex), map.VertexX, map.VertexY));
            // The device's map bytes are stored unchanged as floats; the JSON's mapOrientation
            // text describes their layout.
            ds.Add(new DicomOtherFloat(Private(ElementMap), new MemoryByteBuffer(map.RawBytes)));
            ds.Add(new DicomUnlimitedText(Private(ElementNumbersJson), NumbersJson(facts)));

            // Creates fresh pixel data on this dataset; the picture's bytes become its single
            // frame.
            var pixels = DicomPixelData.Create(ds, true);
            pixels.PlanarConfiguration = PlanarConfiguration.Interleaved;
            pixels.AddFrame(new MemoryByteBuffer(picture.Pixels));
            // Set again after AddFrame, so the final value is "1" whatever the pixel helper wrote.
            ds.AddOrUpdate(DicomTag.NumberOfFrames, "1");
            return ds;
        }

        /// <summary>The picture's banner: the analysis name with the scan date and time when known.</summary>
        public static string ExamText(CirrusObject o) { return ExamText(o, "ZENLELIO CIRRUS Pachymetry Analysis"); }

        /// <summary>The picture's banner behind an explicit head.</summary>
        public static string ExamText(CirrusObject o, string head)
        {
            var day = CirrusDicomCommon.AcquisitionDay(o);
            var time = CirrusDicomCommon.Tm(o.PerformedProcedureStepStartTime);
            DateTime d;
            // The day must be exactly eight characters and a valid yyyyMMdd date; otherwise the
            // banner is only the head, with no time either.
            if (day.Length != 8 || !DateTime.TryParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return head;
            var s = head + " · scan " + d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            int h, m;
            // The time needs at least four leading digits forming a valid hour and minute;
            // NumberStyles.None rejects signs and spaces, and "1435" is shown as "2:35 PM".
            if (time.Length >= 4 && int.TryParse(time.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out h) && int.TryParse(time.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out m) && h < 24 && m < 60)
                s += " " + new DateTime(2000, 1, 1, h, m, 0).ToString("h:mm tt", CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>ZENLELIO's own numbers behind the picture: vertex, central, thinnest and sector values, unchanged.</summary>
        public static string NumbersJson(CirrusPachymetryFacts facts)
        {
            // The JSON is built by hand; every string in it is a fixed literal, so no escaping is
            // needed, and all numbers pass through Num or Nums.
            var sb = new StringBuilder();
            sb.Append("{\"source\":\"ZENLELIO CIRRUS Pachymetry Analysis\",");
            sb.Append("\"note\":\"Values reported by the device. Contoso Labs computed none of them.\",");
            sb.Append("\"mapSize\":").Append(facts.MapSize.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"mapWidthMm\":").Append(Num(9.0)).Append(',');
            sb.Append("\"mapOrientation\":\"row 0 superior; columns run to the map's right; -1 = no data\",");
            sb.Append("\"meridians\":").Append(facts.Meridians.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"sectorLayout\":\"[0] = center 2 mm, then 8 octants per ring (corneal rings 2-5, 5-7 mm; epithelial 2-5, 5-7, 7-9 mm); octant k is centered k x 45 degrees counter-clockwise from the map's right; -1 = no data\",");
            sb.Append("\"corneal\":"); AppendMap(sb, facts.Corneal); sb.Append(',');
            sb.Append("\"epithelial\":"); AppendMap(sb, facts.Epithelial);
            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendMap(StringBuilder sb, CirrusPachymetryMap m)
        {
            sb.Append("{\"vertexPx\":[").Append(Num(m.VertexX)).Append(',').Append(Num(m.VertexY)).Append("],");
            sb.Append("\"centralUm\":").Append(Num(m.Central)).Append(',');
            sb.Append("\"thinnestUm\":").Append(Num(m.Thinnest)).Append(',');
            sb.Append("\"thinnestPx\":[").Append(Num(m.ThinnestX)).Append(',').Append(Num(m.ThinnestY)).Append("],");
            sb.Append("\"sectorMeanUm\":").Append(Nums(m.SectorMean)).Append(',');
            sb.Append("\"sectorMinUm\":").Append(Nums(m.SectorMin)).Append(',');
            sb.Append("\"sectorMaxUm\":").Append(Nums(m.SectorMax));
            sb.Append('}');
        }

        /// <summary>
        /// JSON has no NaN or infinity, so those values and null all become null; "R" writes
        /// doubles so they read back to the same value.
        /// </summary>
        private static string Num(double? v) { return v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) ? v.Value.ToString("R", CultureInfo.InvariantCulture) : "null"; }
        private static string Nums(float[] values)
        {
            if (values == null) return "null";
            var parts = new string[values.Length];
            // Each element is handled on its own, so { 512.5, NaN } becomes "[512.5,null]".
            for (var i = 0; i < values.Length; i++) parts[i] = (float.IsNaN(values[i]) || float.IsInfinity(values[i])) ? "null" : values[i].ToString("R", CultureInfo.InvariantCulture);
            return "[" + string.Join(",", parts) + "]";
        }

        /// <summary>
        /// ORs the low byte into 0x1000; for example element 0x0006 gives 0x1006, and anything
        /// above 0xFF loses its high bits, so 0x0105 also gives 0x1005.
        /// </summary>
        public static DicomTag Private(ushort element) { return new DicomTag(PrivateGroup, (ushort)(4096 | (element & 0xFF))); }

        private static byte[] Save(DicomDataset ds)
        {
            var f = new DicomFile(ds);
            // These file meta identifiers name the writer in every saved file's header.
            f.FileMetaInfo.ImplementationClassUID = new DicomUID("1.2.826.0.1.3680043.10.1523.30", "LORVIDEX CIRRUS writer", DicomUidType.Unknown);
            f.FileMetaInfo.ImplementationVersionName = "LORVIDEX_CIRRUS_1";
            using (var ms = new MemoryStream()) { f.Save(ms, null); return ms.ToArray(); }
        }

        /// <summary>
        /// Multiplies before dividing to keep whole-millisecond precision: with a frequency of
        /// 10,000,000 ticks per second, 25,000,000 elapsed ticks give 2500 ms.
        /// </summary>
        private static long Ms(long started) { return ((Stopwatch.GetTimestamp() - started) * 1000) / Stopwatch.Frequency; }
    }
}
