/*
 * Holds everything known about one DICOM instance as a property bag. Almost every property has an
 * internal setter, so the assembly's own code fills it in and outside callers only read it; Role
 * is the one property any caller may also set. Montage membership is worked out from MontageRole
 * and MontageIndex. Describe builds a short one-line summary, and KindOf turns a SOP class UID
 * into a CirrusSopKind.
 */
using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>One instance, fully described.</summary>
    public sealed class CirrusObject
    {
        public string    Path                    { get; internal set; }
        public long      FileLength              { get; internal set; }
        public CirrusSopKind Kind                { get; internal set; }
        public string    SopClassUid             { get; internal set; }
        public string    MediaStorageSopClassUid { get; internal set; }
        public string    TransferSyntaxUid       { get; internal set; }
        /// <summary>
        /// Unlike the other properties, Role has a public setter, so it can be assigned from
        /// outside the assembly after the rest of the object is filled.
        /// </summary>
        public CirrusRole Role {
            get; set;
        }

        public int  Rows                 { get; internal set; }
        public int  Columns              { get; internal set; }
        public int  Frames               { get; internal set; }
        public bool HasNumberOfFramesTag { get; internal set; }
        public int  SamplesPerPixel      { get; internal set; }
        public int  BitsAllocated        { get; internal set; }
        public int  BitsStored           { get; internal set; }
        public string PhotometricInterpretation { get; internal set; }

        /// <summary>
        /// These values are nullable, so null means the value was not recorded, which is not the
        /// same as zero.
        /// </summary>
        public double? PixelSpacingRowMm     { get; internal set; }
        public double? PixelSpacingColumnMm  { get; internal set; }
        public double? SpacingBetweenSlicesMm{ get; internal set; }
        public string  Laterality            { get; internal set; }

        public string PatientId        { get; internal set; }
        public string PatientName      { get; internal set; }
        public string PatientBirthDate { get; internal set; }
        public string PatientSex       { get; internal set; }

        public string StudyInstanceUid      { get; internal set; }
        public string SeriesInstanceUid     { get; internal set; }
        public string SopInstanceUid        { get; internal set; }
        public string FrameOfReferenceUid   { get; internal set; }
        public int?   InstanceNumber        { get; internal set; }
        public int?   SeriesNumber          { get; internal set; }
        public string StudyDate             { get; internal set; }
        public string AcquisitionDateTime   { get; internal set; }
        public string PerformedProcedureStepStartDate { get; internal set; }
        public string PerformedProcedureStepStartTime { get; internal set; }

        public string ProtocolCodeValue    { get; internal set; }
        public string ProtocolCodingScheme { get; internal set; }
        public string ProtocolCodeMeaning  { get; internal set; }

        // Device identity.
        public string Manufacturer          { get; internal set; }
        public string ManufacturerModelName { get; internal set; }
        public string SoftwareVersions      { get; internal set; }
        public string DeviceSerialNumber    { get; internal set; }

        // Recorded acquisition geometry, in mm.
        public double? ScanWidthMm  { get; internal set; }
        public double? ScanDepthMm  { get; internal set; }
        public double? ScanHeightMm { get; internal set; }

        // Private analysis values, named after their tags.
        public double? Private0073_1085 { get; internal set; }
        public double? Private0073_1105 { get; internal set; }
        public double? Private0073_1110 { get; internal set; }
        public double? Private0075_1035 { get; internal set; }
        public double? Private0075_1065 { get; internal set; }
        public double? Private0075_1080 { get; internal set; }

        // Montage linkage. Null/empty MontageRole means the instance isn't part of a montage.
        public string PriorAcquisitionUid { get; internal set; }
        public string MontageRole         { get; internal set; }   // e.g. "CONSTITUENT" / "MONTAGE"
        public int?   MontageIndex        { get; internal set; }

        /// <summary>
        /// Both conditions must hold. A role of "constituent" in any letter case with no
        /// MontageIndex gives false, and so does an index paired with any other role.
        /// </summary>
        public bool IsMontageConstituent {
            get { return MontageIndex.HasValue && string.Equals(MontageRole, "CONSTITUENT", StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// No index is needed here. A null MontageRole gives false, because string.Equals with a
        /// null argument returns false.
        /// </summary>
        public bool IsMontageCombined {
            get { return string.Equals(MontageRole, "MONTAGE", StringComparison.OrdinalIgnoreCase); }
        }

        public string        ArchivePath { get; internal set; }
        public bool          IsPicTools  { get; internal set; }
        /// <summary>
        /// This flag comes only from PixelData, so setting PixelData is the only way to change it.
        /// </summary>
        public bool          HasPixelData => PixelData != null;
        public bool          IsStub      { get; internal set; }

        public CirrusPixelDataLocation PixelData { get; internal set; }

        public CirrusDicomDataset Dataset { get; internal set; }

        /// <summary>
        /// The file name is cut to its first 12 characters, so "ABCDEFGHIJKLMN.dcm" becomes
        /// "ABCDEFGHIJKL", and a null Path gives an empty name. With Rows 1024, Columns 200, Frames
        /// 128 and no InstanceNumber, the string ends in "1024x200x128 inst -". Kind and Role are
        /// printed by their enum names.
        /// </summary>
        public string Describe() {
            string name = System.IO.Path.GetFileName(Path ?? string.Empty);
            if (name.Length > 12) name = name.Substring(0, 12);
            return name + " " + Kind + "/" + Role + " "
                 + Rows + "x" + Columns + "x" + Frames
                 + " inst " + (InstanceNumber.HasValue ? InstanceNumber.Value.ToString() : "-");
        }

        /// <summary>
        /// These must be const because KindOf uses them as switch case labels, and case labels must
        /// be compile-time constants.
        /// </summary>
        public const string OctFramesSopClassUid = "1.2.840.10008.5.1.4.1.1.12.77";
        public const string PhotoSopClassUid     = "1.2.840.10008.5.1.4.1.1.77.1.5.1";
        public const string RawDataSopClassUid   = "1.2.840.10008.5.1.4.1.1.66";       // Raw Data

        /// <summary>
        /// Matching is an exact, case-sensitive comparison of the whole string. A null UID becomes
        /// empty and returns Unknown. A UID with any extra characters, such as trailing padding,
        /// also returns Unknown. The raw-data class maps to Analysis.
        /// </summary>
        public static CirrusSopKind KindOf(string sopClassUid) {
            string c = sopClassUid ?? string.Empty;
            switch (c) {
                case OctFramesSopClassUid: return CirrusSopKind.OctFrames;
                case PhotoSopClassUid:     return CirrusSopKind.Photo;
                case RawDataSopClassUid:   return CirrusSopKind.Analysis;
                default:                   return CirrusSopKind.Unknown;
            }
        }
    }
}
