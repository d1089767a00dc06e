// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: UIDs (PS3.6 Annex A), their types and UID generation.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace FellowOakDicom
{
    public enum DicomUidType { TransferSyntax, SOPClass, MetaSOPClass, ServiceClass, SOPInstance, ApplicationContextName, ApplicationHostingModel, CodingScheme, FrameOfReference, LDAP, MappingResource, ContextGroupName, Unknown }

    public enum DicomStorageCategory { None, Image, PresentationState, StructuredReport, Waveform, Document, Raw, Other, Private, Volume }

    public class DicomUID : IEquatable<DicomUID>
    {
        private static readonly Dictionary<string, DicomUID> Known = new Dictionary<string, DicomUID>();

        public DicomUID(string uid, string name, DicomUidType type) { UID = uid; Name = name; Type = type; }
        public DicomUID(string uid, string name, DicomUidType type, bool isRetired) : this(uid, name, type) { IsRetired = isRetired; }

        internal DicomUID(string uid, string name, DicomUidType type, DicomStorageCategory category) : this(uid, name, type)
        {
            category_ = category;
            lock (Known) Known[uid] = this;
        }

        private readonly DicomStorageCategory? category_;

        public string UID { get; }
        public string Name { get; }
        public DicomUidType Type { get; }
        public bool IsRetired { get; }

        public DicomStorageCategory StorageCategory
        {
            get
            {
                if (category_.HasValue) return category_.Value;
                // Storage SOP classes live under 1.2.840.10008.5.1.4.1.1 (PS3.4 Annex B).
                if (UID == null || !UID.StartsWith("1.2.840.10008.5.1.4.1.1.", StringComparison.Ordinal)) return DicomStorageCategory.None;
                string rest = UID.Substring(24);
                if (rest.StartsWith("11.")) return DicomStorageCategory.PresentationState;
                if (rest.StartsWith("88.")) return DicomStorageCategory.StructuredReport;
                if (rest.StartsWith("9.")) return DicomStorageCategory.Waveform;
                if (rest.StartsWith("104.")) return DicomStorageCategory.Document;
                if (rest == "66") return DicomStorageCategory.Raw;
                if (rest.StartsWith("66.") || rest.StartsWith("78.") || rest.StartsWith("79.") || rest.StartsWith("80.") || rest.StartsWith("481.")) return DicomStorageCategory.Other;
                return DicomStorageCategory.Image;
            }
        }

        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1", "Verification SOP Class", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID StorageCommitmentPushModel = new DicomUID("1.2.840.10008.1.20.1", "Storage Commitment Push Model SOP Class", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID StorageCommitmentPushModelInstance = new DicomUID("1.2.840.10008.1.20.1.1", "Storage Commitment Push Model SOP Instance", DicomUidType.SOPInstance, DicomStorageCategory.None);
        public static readonly DicomUID SecondaryCaptureImageStorage = new DicomUID("1.2.840.10008.5.1.4.1.1.7", "Secondary Capture Image Storage", DicomUidType.SOPClass, DicomStorageCategory.Image);
        public static readonly DicomUID ModalityWorklistInformationModelFind = new DicomUID("1.2.840.10008.5.1.4.31", "Modality Worklist Information Model - FIND", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID PatientRootQueryRetrieveInformationModelFind = new DicomUID("1.2.840.10008.5.1.4.1.2.1.1", "Patient Root Query/Retrieve Information Model - FIND", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID PatientRootQueryRetrieveInformationModelMove = new DicomUID("1.2.840.10008.5.1.4.1.2.1.2", "Patient Root Query/Retrieve Information Model - MOVE", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID PatientRootQueryRetrieveInformationModelGet = new DicomUID("1.2.840.10008.5.1.4.1.2.1.3", "Patient Root Query/Retrieve Information Model - GET", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelFind = new DicomUID("1.2.840.10008.5.1.4.1.2.2.1", "Study Root Query/Retrieve Information Model - FIND", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelMove = new DicomUID("1.2.840.10008.5.1.4.1.2.2.2", "Study Root Query/Retrieve Information Model - MOVE", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelGet = new DicomUID("1.2.840.10008.5.1.4.1.2.2.3", "Study Root Query/Retrieve Information Model - GET", DicomUidType.SOPClass, DicomStorageCategory.None);
        public static readonly DicomUID PatientStudyOnlyQueryRetrieveInformationModelFindRETIRED = new DicomUID("1.2.840.10008.5.1.4.1.2.3.1", "Patient/Study Only Query/Retrieve Information Model - FIND (Retired)", DicomUidType.SOPClass, DicomStorageCategory.None);

        // A UID of the dictionary, or a new unknown one.
        public static DicomUID Parse(string uid)
        {
            uid = (uid ?? string.Empty).Trim('\0', ' ');
            lock (Known) if (Known.TryGetValue(uid, out DicomUID known)) return known;
            DicomTransferSyntax ts = DicomTransferSyntax.Lookup(uid);
            return ts != null ? ts.UID : new DicomUID(uid, "Unknown", DicomUidType.Unknown);
        }

        // A new UID under the 2.25 root (PS3.5 §B.2), from a random UUID.
        public static DicomUID Generate() => new DicomUID(DicomUIDGenerator.UuidUid(Guid.NewGuid()), "Generated", DicomUidType.Unknown);

        public bool Equals(DicomUID other) => other is not null && other.UID == UID;
        public override bool Equals(object obj) => Equals(obj as DicomUID);
        public override int GetHashCode() => UID == null ? 0 : UID.GetHashCode();
        public static bool operator ==(DicomUID a, DicomUID b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);
        public override string ToString() => UID;
    }

    public class DicomUIDGenerator
    {
        internal static string UuidUid(Guid guid)
        {
            byte[] b = guid.ToByteArray();
            // Guid.ToByteArray is mixed-endian; put the bytes in RFC 4122 order before reading the 128-bit integer.
            Array.Reverse(b, 0, 4); Array.Reverse(b, 4, 2); Array.Reverse(b, 6, 2);
            return "2.25." + new BigInteger(b, isUnsigned: true, isBigEndian: true).ToString();
        }

        public static DicomUID GenerateDerivedFromUUID() => new DicomUID(UuidUid(Guid.NewGuid()), "Generated", DicomUidType.Unknown);
    }
}
