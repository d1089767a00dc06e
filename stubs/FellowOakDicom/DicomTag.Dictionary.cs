// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: the DicomTag constants the project uses (values from PS3.6).
namespace FellowOakDicom
{
    public sealed partial class DicomTag
    {
        internal static readonly DicomTag FileMetaInformationGroupLength = new DicomTag(0x0002, 0x0000);
        internal static readonly DicomTag FileMetaInformationVersion = new DicomTag(0x0002, 0x0001);
        internal static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002);
        internal static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003);
        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010);
        internal static readonly DicomTag ImplementationClassUID = new DicomTag(0x0002, 0x0012);
        internal static readonly DicomTag ImplementationVersionName = new DicomTag(0x0002, 0x0013);
        internal static readonly DicomTag SourceApplicationEntityTitle = new DicomTag(0x0002, 0x0016);
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005);
        public static readonly DicomTag ImageType = new DicomTag(0x0008, 0x0008);
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016);
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018);
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);
        public static readonly DicomTag SeriesDate = new DicomTag(0x0008, 0x0021);
        public static readonly DicomTag AcquisitionDate = new DicomTag(0x0008, 0x0022);
        public static readonly DicomTag ContentDate = new DicomTag(0x0008, 0x0023);
        public static readonly DicomTag AcquisitionDateTime = new DicomTag(0x0008, 0x002A);
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030);
        public static readonly DicomTag SeriesTime = new DicomTag(0x0008, 0x0031);
        public static readonly DicomTag AcquisitionTime = new DicomTag(0x0008, 0x0032);
        public static readonly DicomTag ContentTime = new DicomTag(0x0008, 0x0033);
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050);
        public static readonly DicomTag QueryRetrieveLevel = new DicomTag(0x0008, 0x0052);
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060);
        public static readonly DicomTag ModalitiesInStudy = new DicomTag(0x0008, 0x0061);
        public static readonly DicomTag ConversionType = new DicomTag(0x0008, 0x0064);
        public static readonly DicomTag Manufacturer = new DicomTag(0x0008, 0x0070);
        public static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090);
        public static readonly DicomTag CodeValue = new DicomTag(0x0008, 0x0100);
        public static readonly DicomTag CodingSchemeDesignator = new DicomTag(0x0008, 0x0102);
        public static readonly DicomTag CodeMeaning = new DicomTag(0x0008, 0x0104);
        public static readonly DicomTag TimezoneOffsetFromUTC = new DicomTag(0x0008, 0x0201);
        public static readonly DicomTag StationName = new DicomTag(0x0008, 0x1010);
        public static readonly DicomTag StudyDescription = new DicomTag(0x0008, 0x1030);
        public static readonly DicomTag SeriesDescription = new DicomTag(0x0008, 0x103E);
        public static readonly DicomTag ManufacturerModelName = new DicomTag(0x0008, 0x1090);
        public static readonly DicomTag ReferencedSeriesSequence = new DicomTag(0x0008, 0x1115);
        public static readonly DicomTag ReferencedImageSequence = new DicomTag(0x0008, 0x1140);
        public static readonly DicomTag ReferencedInstanceSequence = new DicomTag(0x0008, 0x114A);
        public static readonly DicomTag ReferencedSOPClassUID = new DicomTag(0x0008, 0x1150);
        public static readonly DicomTag ReferencedSOPInstanceUID = new DicomTag(0x0008, 0x1155);
        public static readonly DicomTag TransactionUID = new DicomTag(0x0008, 0x1195);
        public static readonly DicomTag FailureReason = new DicomTag(0x0008, 0x1197);
        public static readonly DicomTag FailedSOPSequence = new DicomTag(0x0008, 0x1198);
        public static readonly DicomTag ReferencedSOPSequence = new DicomTag(0x0008, 0x1199);
        public static readonly DicomTag DerivationDescription = new DicomTag(0x0008, 0x2111);
        public static readonly DicomTag SourceImageSequence = new DicomTag(0x0008, 0x2112);
        public static readonly DicomTag AnatomicRegionSequence = new DicomTag(0x0008, 0x2218);
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020);
        public static readonly DicomTag IssuerOfPatientID = new DicomTag(0x0010, 0x0021);
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040);
        public static readonly DicomTag PatientAge = new DicomTag(0x0010, 0x1010);
        public static readonly DicomTag SliceThickness = new DicomTag(0x0018, 0x0050);
        public static readonly DicomTag SpacingBetweenSlices = new DicomTag(0x0018, 0x0088);
        public static readonly DicomTag DeviceSerialNumber = new DicomTag(0x0018, 0x1000);
        public static readonly DicomTag SoftwareVersions = new DicomTag(0x0018, 0x1020);
        public static readonly DicomTag FrameTime = new DicomTag(0x0018, 0x1063);
        public static readonly DicomTag SynchronizationTrigger = new DicomTag(0x0018, 0x106A);
        public static readonly DicomTag AcquisitionTimeSynchronized = new DicomTag(0x0018, 0x1800);
        public static readonly DicomTag DetectorType = new DicomTag(0x0018, 0x7004);
        public static readonly DicomTag FrameAcquisitionDateTime = new DicomTag(0x0018, 0x9074);
        public static readonly DicomTag FrameReferenceDateTime = new DicomTag(0x0018, 0x9151);
        public static readonly DicomTag ContributingEquipmentSequence = new DicomTag(0x0018, 0xA001);
        public static readonly DicomTag ContributionDescription = new DicomTag(0x0018, 0xA003);
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D);
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E);
        public static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010);
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011);
        public static readonly DicomTag AcquisitionNumber = new DicomTag(0x0020, 0x0012);
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);
        public static readonly DicomTag PatientOrientation = new DicomTag(0x0020, 0x0020);
        public static readonly DicomTag ImagePositionPatient = new DicomTag(0x0020, 0x0032);
        public static readonly DicomTag ImageOrientationPatient = new DicomTag(0x0020, 0x0037);
        public static readonly DicomTag FrameOfReferenceUID = new DicomTag(0x0020, 0x0052);
        public static readonly DicomTag Laterality = new DicomTag(0x0020, 0x0060);
        public static readonly DicomTag ImageLaterality = new DicomTag(0x0020, 0x0062);
        public static readonly DicomTag SynchronizationFrameOfReferenceUID = new DicomTag(0x0020, 0x0200);
        public static readonly DicomTag PositionReferenceIndicator = new DicomTag(0x0020, 0x1040);
        public static readonly DicomTag NumberOfStudyRelatedSeries = new DicomTag(0x0020, 0x1206);
        public static readonly DicomTag NumberOfStudyRelatedInstances = new DicomTag(0x0020, 0x1208);
        public static readonly DicomTag ImageComments = new DicomTag(0x0020, 0x4000);
        public static readonly DicomTag StackID = new DicomTag(0x0020, 0x9056);
        public static readonly DicomTag InStackPositionNumber = new DicomTag(0x0020, 0x9057);
        public static readonly DicomTag FrameAnatomySequence = new DicomTag(0x0020, 0x9071);
        public static readonly DicomTag FrameLaterality = new DicomTag(0x0020, 0x9072);
        public static readonly DicomTag FrameContentSequence = new DicomTag(0x0020, 0x9111);
        public static readonly DicomTag PlanePositionSequence = new DicomTag(0x0020, 0x9113);
        public static readonly DicomTag PlaneOrientationSequence = new DicomTag(0x0020, 0x9116);
        public static readonly DicomTag DimensionIndexValues = new DicomTag(0x0020, 0x9157);
        public static readonly DicomTag InConcatenationNumber = new DicomTag(0x0020, 0x9162);
        public static readonly DicomTag InConcatenationTotalNumber = new DicomTag(0x0020, 0x9163);
        public static readonly DicomTag DimensionOrganizationUID = new DicomTag(0x0020, 0x9164);
        public static readonly DicomTag DimensionIndexPointer = new DicomTag(0x0020, 0x9165);
        public static readonly DicomTag FunctionalGroupPointer = new DicomTag(0x0020, 0x9167);
        public static readonly DicomTag DimensionOrganizationSequence = new DicomTag(0x0020, 0x9221);
        public static readonly DicomTag DimensionIndexSequence = new DicomTag(0x0020, 0x9222);
        public static readonly DicomTag ConcatenationFrameOffsetNumber = new DicomTag(0x0020, 0x9228);
        public static readonly DicomTag PatientEyeMovementCommanded = new DicomTag(0x0022, 0x0005);
        public static readonly DicomTag EmmetropicMagnification = new DicomTag(0x0022, 0x000A);
        public static readonly DicomTag IntraOcularPressure = new DicomTag(0x0022, 0x000B);
        public static readonly DicomTag HorizontalFieldOfView = new DicomTag(0x0022, 0x000C);
        public static readonly DicomTag PupilDilated = new DicomTag(0x0022, 0x000D);
        public static readonly DicomTag AcquisitionDeviceTypeCodeSequence = new DicomTag(0x0022, 0x0015);
        public static readonly DicomTag IlluminationTypeCodeSequence = new DicomTag(0x0022, 0x0016);
        public static readonly DicomTag LightPathFilterTypeStackCodeSequence = new DicomTag(0x0022, 0x0017);
        public static readonly DicomTag ImagePathFilterTypeStackCodeSequence = new DicomTag(0x0022, 0x0018);
        public static readonly DicomTag LensesCodeSequence = new DicomTag(0x0022, 0x0019);
        public static readonly DicomTag RefractiveStateSequence = new DicomTag(0x0022, 0x001B);
        public static readonly DicomTag AxialLengthOfTheEye = new DicomTag(0x0022, 0x0030);
        public static readonly DicomTag OphthalmicFrameLocationSequence = new DicomTag(0x0022, 0x0031);
        public static readonly DicomTag ReferenceCoordinates = new DicomTag(0x0022, 0x0032);
        public static readonly DicomTag DepthSpatialResolution = new DicomTag(0x0022, 0x0035);
        public static readonly DicomTag MaximumDepthDistortion = new DicomTag(0x0022, 0x0036);
        public static readonly DicomTag AlongScanSpatialResolution = new DicomTag(0x0022, 0x0037);
        public static readonly DicomTag MaximumAlongScanDistortion = new DicomTag(0x0022, 0x0038);
        public static readonly DicomTag OphthalmicImageOrientation = new DicomTag(0x0022, 0x0039);
        public static readonly DicomTag AcrossScanSpatialResolution = new DicomTag(0x0022, 0x0048);
        public static readonly DicomTag MaximumAcrossScanDistortion = new DicomTag(0x0022, 0x0049);
        public static readonly DicomTag IlluminationWaveLength = new DicomTag(0x0022, 0x0055);
        public static readonly DicomTag IlluminationPower = new DicomTag(0x0022, 0x0056);
        public static readonly DicomTag IlluminationBandwidth = new DicomTag(0x0022, 0x0057);
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002);
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004);
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006);
        public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008);
        public static readonly DicomTag FrameIncrementPointer = new DicomTag(0x0028, 0x0009);
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010);
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011);
        public static readonly DicomTag PixelSpacing = new DicomTag(0x0028, 0x0030);
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100);
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101);
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102);
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103);
        public static readonly DicomTag BurnedInAnnotation = new DicomTag(0x0028, 0x0301);
        public static readonly DicomTag PixelSpacingCalibrationDescription = new DicomTag(0x0028, 0x0A04);
        public static readonly DicomTag WindowCenter = new DicomTag(0x0028, 0x1050);
        public static readonly DicomTag WindowWidth = new DicomTag(0x0028, 0x1051);
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052);
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053);
        public static readonly DicomTag WindowCenterWidthExplanation = new DicomTag(0x0028, 0x1055);
        public static readonly DicomTag LossyImageCompression = new DicomTag(0x0028, 0x2110);
        public static readonly DicomTag LossyImageCompressionRatio = new DicomTag(0x0028, 0x2112);
        public static readonly DicomTag LossyImageCompressionMethod = new DicomTag(0x0028, 0x2114);
        public static readonly DicomTag PixelMeasuresSequence = new DicomTag(0x0028, 0x9110);
        public static readonly DicomTag RequestedProcedureDescription = new DicomTag(0x0032, 0x1060);
        public static readonly DicomTag RequestedProcedureCodeSequence = new DicomTag(0x0032, 0x1064);
        public static readonly DicomTag ScheduledStationAETitle = new DicomTag(0x0040, 0x0001);
        public static readonly DicomTag ScheduledProcedureStepStartDate = new DicomTag(0x0040, 0x0002);
        public static readonly DicomTag ScheduledProcedureStepStartTime = new DicomTag(0x0040, 0x0003);
        public static readonly DicomTag ScheduledPerformingPhysicianName = new DicomTag(0x0040, 0x0006);
        public static readonly DicomTag ScheduledProcedureStepDescription = new DicomTag(0x0040, 0x0007);
        public static readonly DicomTag ScheduledProtocolCodeSequence = new DicomTag(0x0040, 0x0008);
        public static readonly DicomTag ScheduledProcedureStepID = new DicomTag(0x0040, 0x0009);
        public static readonly DicomTag ScheduledStationName = new DicomTag(0x0040, 0x0010);
        public static readonly DicomTag ScheduledProcedureStepSequence = new DicomTag(0x0040, 0x0100);
        public static readonly DicomTag AcquisitionContextSequence = new DicomTag(0x0040, 0x0555);
        public static readonly DicomTag RequestedProcedureID = new DicomTag(0x0040, 0x1001);
        public static readonly DicomTag PurposeOfReferenceCodeSequence = new DicomTag(0x0040, 0xA170);
        public static readonly DicomTag VerificationFlag = new DicomTag(0x0040, 0xA493);
        public static readonly DicomTag DocumentTitle = new DicomTag(0x0042, 0x0010);
        public static readonly DicomTag EncapsulatedDocument = new DicomTag(0x0042, 0x0011);
        public static readonly DicomTag MIMETypeOfEncapsulatedDocument = new DicomTag(0x0042, 0x0012);
        public static readonly DicomTag EncapsulatedDocumentLength = new DicomTag(0x0042, 0x0015);
        public static readonly DicomTag PresentationLUTShape = new DicomTag(0x2050, 0x0020);
        public static readonly DicomTag SharedFunctionalGroupsSequence = new DicomTag(0x5200, 0x9229);
        public static readonly DicomTag PerFrameFunctionalGroupsSequence = new DicomTag(0x5200, 0x9230);
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010);
    }

    internal static partial class DicomDictionary
    {
        // (group << 16 | element, keyword, VR) from PS3.6 and PS3.7 (command group).
        private static readonly (uint Tag, string Keyword, string VR)[] Table =
        {
            (0x00000000, "CommandGroupLength", "UL"),
            (0x00000002, "AffectedSOPClassUID", "UI"),
            (0x00000003, "RequestedSOPClassUID", "UI"),
            (0x00000100, "CommandField", "US"),
            (0x00000110, "MessageID", "US"),
            (0x00000120, "MessageIDBeingRespondedTo", "US"),
            (0x00000600, "MoveDestination", "AE"),
            (0x00000700, "Priority", "US"),
            (0x00000800, "CommandDataSetType", "US"),
            (0x00000900, "Status", "US"),
            (0x00000901, "OffendingElement", "AT"),
            (0x00000902, "ErrorComment", "LO"),
            (0x00000903, "ErrorID", "US"),
            (0x00001000, "AffectedSOPInstanceUID", "UI"),
            (0x00001001, "RequestedSOPInstanceUID", "UI"),
            (0x00001002, "EventTypeID", "US"),
            (0x00001008, "ActionTypeID", "US"),
            (0x00001020, "NumberOfRemainingSuboperations", "US"),
            (0x00001021, "NumberOfCompletedSuboperations", "US"),
            (0x00001022, "NumberOfFailedSuboperations", "US"),
            (0x00001023, "NumberOfWarningSuboperations", "US"),
            (0x00001030, "MoveOriginatorApplicationEntityTitle", "AE"),
            (0x00001031, "MoveOriginatorMessageID", "US"),
            (0x00020000, "FileMetaInformationGroupLength", "UL"),
            (0x00020001, "FileMetaInformationVersion", "OB"),
            (0x00020002, "MediaStorageSOPClassUID", "UI"),
            (0x00020003, "MediaStorageSOPInstanceUID", "UI"),
            (0x00020010, "TransferSyntaxUID", "UI"),
            (0x00020012, "ImplementationClassUID", "UI"),
            (0x00020013, "ImplementationVersionName", "SH"),
            (0x00020016, "SourceApplicationEntityTitle", "AE"),
            (0x00080005, "SpecificCharacterSet", "CS"),
            (0x00080008, "ImageType", "CS"),
            (0x00080016, "SOPClassUID", "UI"),
            (0x00080018, "SOPInstanceUID", "UI"),
            (0x00080020, "StudyDate", "DA"),
            (0x00080021, "SeriesDate", "DA"),
            (0x00080022, "AcquisitionDate", "DA"),
            (0x00080023, "ContentDate", "DA"),
            (0x0008002A, "AcquisitionDateTime", "DT"),
            (0x00080030, "StudyTime", "TM"),
            (0x00080031, "SeriesTime", "TM"),
            (0x00080032, "AcquisitionTime", "TM"),
            (0x00080033, "ContentTime", "TM"),
            (0x00080050, "AccessionNumber", "SH"),
            (0x00080052, "QueryRetrieveLevel", "CS"),
            (0x00080060, "Modality", "CS"),
            (0x00080061, "ModalitiesInStudy", "CS"),
            (0x00080064, "ConversionType", "CS"),
            (0x00080070, "Manufacturer", "LO"),
            (0x00080090, "ReferringPhysicianName", "PN"),
            (0x00080100, "CodeValue", "SH"),
            (0x00080102, "CodingSchemeDesignator", "SH"),
            (0x00080104, "CodeMeaning", "LO"),
            (0x00080201, "TimezoneOffsetFromUTC", "SH"),
            (0x00081010, "StationName", "SH"),
            (0x00081030, "StudyDescription", "LO"),
            (0x0008103E, "SeriesDescription", "LO"),
            (0x00081090, "ManufacturerModelName", "LO"),
            (0x00081115, "ReferencedSeriesSequence", "SQ"),
            (0x00081140, "ReferencedImageSequence", "SQ"),
            (0x0008114A, "ReferencedInstanceSequence", "SQ"),
            (0x00081150, "ReferencedSOPClassUID", "UI"),
            (0x00081155, "ReferencedSOPInstanceUID", "UI"),
            (0x00081195, "TransactionUID", "UI"),
            (0x00081197, "FailureReason", "US"),
            (0x00081198, "FailedSOPSequence", "SQ"),
            (0x00081199, "ReferencedSOPSequence", "SQ"),
            (0x00082111, "DerivationDescription", "ST"),
            (0x00082112, "SourceImageSequence", "SQ"),
            (0x00082218, "AnatomicRegionSequence", "SQ"),
            (0x00100010, "PatientName", "PN"),
            (0x00100020, "PatientID", "LO"),
            (0x00100021, "IssuerOfPatientID", "LO"),
            (0x00100030, "PatientBirthDate", "DA"),
            (0x00100040, "PatientSex", "CS"),
            (0x00101010, "PatientAge", "AS"),
            (0x00180050, "SliceThickness", "DS"),
            (0x00180088, "SpacingBetweenSlices", "DS"),
            (0x00181000, "DeviceSerialNumber", "LO"),
            (0x00181020, "SoftwareVersions", "LO"),
            (0x00181063, "FrameTime", "DS"),
            (0x0018106A, "SynchronizationTrigger", "CS"),
            (0x00181800, "AcquisitionTimeSynchronized", "CS"),
            (0x00187004, "DetectorType", "CS"),
            (0x00189074, "FrameAcquisitionDateTime", "DT"),
            (0x00189151, "FrameReferenceDateTime", "DT"),
            (0x0018A001, "ContributingEquipmentSequence", "SQ"),
            (0x0018A003, "ContributionDescription", "ST"),
            (0x0020000D, "StudyInstanceUID", "UI"),
            (0x0020000E, "SeriesInstanceUID", "UI"),
            (0x00200010, "StudyID", "SH"),
            (0x00200011, "SeriesNumber", "IS"),
            (0x00200012, "AcquisitionNumber", "IS"),
            (0x00200013, "InstanceNumber", "IS"),
            (0x00200020, "PatientOrientation", "CS"),
            (0x00200032, "ImagePositionPatient", "DS"),
            (0x00200037, "ImageOrientationPatient", "DS"),
            (0x00200052, "FrameOfReferenceUID", "UI"),
            (0x00200060, "Laterality", "CS"),
            (0x00200062, "ImageLaterality", "CS"),
            (0x00200200, "SynchronizationFrameOfReferenceUID", "UI"),
            (0x00201040, "PositionReferenceIndicator", "LO"),
            (0x00201206, "NumberOfStudyRelatedSeries", "IS"),
            (0x00201208, "NumberOfStudyRelatedInstances", "IS"),
            (0x00204000, "ImageComments", "LT"),
            (0x00209056, "StackID", "SH"),
            (0x00209057, "InStackPositionNumber", "UL"),
            (0x00209071, "FrameAnatomySequence", "SQ"),
            (0x00209072, "FrameLaterality", "CS"),
            (0x00209111, "FrameContentSequence", "SQ"),
            (0x00209113, "PlanePositionSequence", "SQ"),
            (0x00209116, "PlaneOrientationSequence", "SQ"),
            (0x00209157, "DimensionIndexValues", "UL"),
            (0x00209162, "InConcatenationNumber", "US"),
            (0x00209163, "InConcatenationTotalNumber", "US"),
            (0x00209164, "DimensionOrganizationUID", "UI"),
            (0x00209165, "DimensionIndexPointer", "AT"),
            (0x00209167, "FunctionalGroupPointer", "AT"),
            (0x00209221, "DimensionOrganizationSequence", "SQ"),
            (0x00209222, "DimensionIndexSequence", "SQ"),
            (0x00209228, "ConcatenationFrameOffsetNumber", "UL"),
            (0x00220005, "PatientEyeMovementCommanded", "CS"),
            (0x0022000A, "EmmetropicMagnification", "FL"),
            (0x0022000B, "IntraOcularPressure", "FL"),
            (0x0022000C, "HorizontalFieldOfView", "FL"),
            (0x0022000D, "PupilDilated", "CS"),
            (0x00220015, "AcquisitionDeviceTypeCodeSequence", "SQ"),
            (0x00220016, "IlluminationTypeCodeSequence", "SQ"),
            (0x00220017, "LightPathFilterTypeStackCodeSequence", "SQ"),
            (0x00220018, "ImagePathFilterTypeStackCodeSequence", "SQ"),
            (0x00220019, "LensesCodeSequence", "SQ"),
            (0x0022001B, "RefractiveStateSequence", "SQ"),
            (0x00220030, "AxialLengthOfTheEye", "FL"),
            (0x00220031, "OphthalmicFrameLocationSequence", "SQ"),
            (0x00220032, "ReferenceCoordinates", "FL"),
            (0x00220035, "DepthSpatialResolution", "FL"),
            (0x00220036, "MaximumDepthDistortion", "FL"),
            (0x00220037, "AlongScanSpatialResolution", "FL"),
            (0x00220038, "MaximumAlongScanDistortion", "FL"),
            (0x00220039, "OphthalmicImageOrientation", "CS"),
            (0x00220048, "AcrossScanSpatialResolution", "FL"),
            (0x00220049, "MaximumAcrossScanDistortion", "FL"),
            (0x00220055, "IlluminationWaveLength", "FL"),
            (0x00220056, "IlluminationPower", "FL"),
            (0x00220057, "IlluminationBandwidth", "FL"),
            (0x00280002, "SamplesPerPixel", "US"),
            (0x00280004, "PhotometricInterpretation", "CS"),
            (0x00280006, "PlanarConfiguration", "US"),
            (0x00280008, "NumberOfFrames", "IS"),
            (0x00280009, "FrameIncrementPointer", "AT"),
            (0x00280010, "Rows", "US"),
            (0x00280011, "Columns", "US"),
            (0x00280030, "PixelSpacing", "DS"),
            (0x00280100, "BitsAllocated", "US"),
            (0x00280101, "BitsStored", "US"),
            (0x00280102, "HighBit", "US"),
            (0x00280103, "PixelRepresentation", "US"),
            (0x00280301, "BurnedInAnnotation", "CS"),
            (0x00280A04, "PixelSpacingCalibrationDescription", "LO"),
            (0x00281050, "WindowCenter", "DS"),
            (0x00281051, "WindowWidth", "DS"),
            (0x00281052, "RescaleIntercept", "DS"),
            (0x00281053, "RescaleSlope", "DS"),
            (0x00281055, "WindowCenterWidthExplanation", "LO"),
            (0x00282110, "LossyImageCompression", "CS"),
            (0x00282112, "LossyImageCompressionRatio", "DS"),
            (0x00282114, "LossyImageCompressionMethod", "CS"),
            (0x00289110, "PixelMeasuresSequence", "SQ"),
            (0x00321060, "RequestedProcedureDescription", "LO"),
            (0x00321064, "RequestedProcedureCodeSequence", "SQ"),
            (0x00400001, "ScheduledStationAETitle", "AE"),
            (0x00400002, "ScheduledProcedureStepStartDate", "DA"),
            (0x00400003, "ScheduledProcedureStepStartTime", "TM"),
            (0x00400006, "ScheduledPerformingPhysicianName", "PN"),
            (0x00400007, "ScheduledProcedureStepDescription", "LO"),
            (0x00400008, "ScheduledProtocolCodeSequence", "SQ"),
            (0x00400009, "ScheduledProcedureStepID", "SH"),
            (0x00400010, "ScheduledStationName", "SH"),
            (0x00400100, "ScheduledProcedureStepSequence", "SQ"),
            (0x00400555, "AcquisitionContextSequence", "SQ"),
            (0x00401001, "RequestedProcedureID", "SH"),
            (0x0040A170, "PurposeOfReferenceCodeSequence", "SQ"),
            (0x0040A493, "VerificationFlag", "CS"),
            (0x00420010, "DocumentTitle", "ST"),
            (0x00420011, "EncapsulatedDocument", "OB"),
            (0x00420012, "MIMETypeOfEncapsulatedDocument", "LO"),
            (0x00420015, "EncapsulatedDocumentLength", "UL"),
            (0x20500020, "PresentationLUTShape", "CS"),
            (0x52009229, "SharedFunctionalGroupsSequence", "SQ"),
            (0x52009230, "PerFrameFunctionalGroupsSequence", "SQ"),
            (0x7FE00010, "PixelData", "OW"),
        };
    }
}
