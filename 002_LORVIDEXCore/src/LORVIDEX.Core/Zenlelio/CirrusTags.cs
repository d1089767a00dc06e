/*
 * Holds the DICOM attribute tags as 32-bit constants, each packing the group number into the high
 * 16 bits and the element number into the low 16 bits. Code elsewhere can compare these values
 * directly against tags read from a stream. Format turns a packed value back into the usual
 * "(gggg,eeee)" text for messages and logs.
 */
namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The DICOM attribute tags the Cirrus stream uses, spelled once.
    /// </summary>
    public static class CirrusTags
    {
        /// <summary>
        /// Group 0002 tags belong to the file meta information header, which DICOM always encodes
        /// as explicit VR little endian, whatever transfer syntax the rest of the data set uses.
        /// </summary>
        public const uint MediaStorageSopClassUid = 0x00020002;
        public const uint MediaStorageSopInstanceUid = 0x00020003;
        public const uint TransferSyntaxUid = 0x00020010;
        public const uint ImplementationClassUid = 0x00020012;
        public const uint ImplementationVersionName = 0x00020013;
        public const uint ImageType = 0x00080008;
        public const uint SopClassUid = 0x00080016;
        public const uint SopInstanceUid = 0x00080018;
        public const uint StudyDate = 0x00080020;
        public const uint AcquisitionDate = 0x00080022;
        /// <summary>
        /// Concatenated date and time of one acquisition.
        /// </summary>
        public const uint AcquisitionDateTime = 0x0008002A;
        public const uint AcquisitionTime = 0x00080032;
        public const uint Modality = 0x00080060;
        public const uint Manufacturer = 0x00080070;
        public const uint SeriesDescription = 0x0008103E;
        public const uint ManufacturerModelName = 0x00081090;
        /// <summary>
        /// Group 0010 holds the patient identification attributes.
        /// </summary>
        public const uint PatientName = 0x00100010;
        public const uint PatientId = 0x00100020;
        public const uint PatientBirthDate = 0x00100030;
        public const uint PatientSex = 0x00100040;
        public const uint DeviceSerialNumber = 0x00181000;
        public const uint SoftwareVersions = 0x00181020;
        /// <summary>Programmed B-scan interval in mm.</summary>
        public const uint SpacingBetweenSlices = 0x00180088;
        public const uint StudyInstanceUid = 0x0020000D;
        public const uint SeriesInstanceUid = 0x0020000E;
        public const uint SeriesNumber = 0x00200011;
        public const uint InstanceNumber = 0x00200013;
        public const uint FrameOfReferenceUid = 0x00200052;
        public const uint Laterality = 0x00200060;
        public const uint ImageLaterality = 0x00200062;
        public const uint SamplesPerPixel = 0x00280002;
        public const uint PhotometricInterpretation = 0x00280004;
        public const uint NumberOfFrames = 0x00280008;
        public const uint Rows = 0x00280010;
        public const uint Columns = 0x00280011;
        public const uint PixelSpacing = 0x00280030;
        public const uint BitsAllocated = 0x00280100;
        public const uint BitsStored = 0x00280101;
        public const uint PerformedProcedureStepStartDate = 0x00400244;
        public const uint PerformedProcedureStepStartTime = 0x00400245;
        public const uint PerformedProtocolCodeSequence = 0x00400260;
        /// <summary>
        /// These three attributes are the ones carried inside each item of a code sequence, such as
        /// the performed protocol sequence above.
        /// </summary>
        public const uint CodeValue = 0x00080100;
        public const uint CodingSchemeDesignator = 0x00080102;
        public const uint CodeMeaning = 0x00080104;
        /// <summary>
        /// Odd group numbers, here 0059, 0063, 0073 and 0075, are private groups under DICOM, so
        /// their element meanings come from the vendor and not the standard. Names made of bare
        /// group and element digits are left as they are.
        /// </summary>
        public const uint ArchivePath = 0x00591000;
        public const uint ScanWidthMm = 0x00631005;
        public const uint ScanDepthMm = 0x00631010;
        public const uint ScanHeightMm = 0x00631015;
        public const uint Private0073_1085 = 0x00731085;
        public const uint Private0073_1105 = 0x00731105;
        public const uint Private0073_1110 = 0x00731110;
        public const uint Private0075_1035 = 0x00751035;
        public const uint PriorAcquisitionUid = 0x00751045;
        public const uint AnalysisMontageRole = 0x00731691;
        public const uint AnalysisMontageIndex = 0x00731694;
        public const uint Private0075_1065 = 0x00751065;
        public const uint Private0075_1080 = 0x00751080;
        /// <summary>
        /// Group 0407 is also odd and therefore private.
        /// </summary>
        public const uint PicToolsMarker = 0x04070017;
        public const uint PicToolsVersion = 0x04070018;
        public const uint AnalysisParametersXml = 0x00731140;
        public const uint IlmSurface = 0x00731150;
        public const uint RpeSurface = 0x00731155;
        public const uint RpeFitSurface = 0x00731160;
        public const uint OnhAnalysisParametersXml = 0x00731255;
        public const uint Xml0073_1260 = 0x00731260;
        public const uint AnteriorXml0073_1400 = 0x00731400;
        public const uint AngioQuantificationXml = 0x00731500;
        public const uint AngioOnhXml = 0x007316C0;
        /// <summary>
        /// Pixel Data (7FE0,0010) is usually the last attribute in a data set, and it can be very
        /// large.
        /// </summary>
        public const uint PixelData = unchecked(0x7FE00010);
        /// <summary>
        /// Group FFFE tags carry no VR. They mark where an item starts and where undefined-length
        /// items and sequences end, so a reader uses them to find those boundaries.
        /// </summary>
        public const uint Item = unchecked(0xFFFEE000);
        public const uint ItemDelimitation = unchecked(0xFFFEE00D);
        public const uint SequenceDelimitation = unchecked(0xFFFEE0DD);

        /// <summary>
        /// "(gggg,eeee)" in upper case hex.
        /// </summary>
        public static string Format(uint tag)
        {
            // Shifting right by 16 leaves the group, masking with 0xFFFF leaves the element, and
            // "X4" pads each to four upper-case hex digits. For example, 0x00080016 gives
            // "(0008,0016)" and 0xFFFEE000 gives "(FFFE,E000)".
            return "(" + (tag >> 16).ToString("X4") + "," + (tag & 0xFFFF).ToString("X4") + ")";
        }
    }
}
