// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: transfer syntaxes (PS3.5 §10, UIDs from PS3.6 Annex A).
using System.Collections.Generic;
using FellowOakDicom.IO;

namespace FellowOakDicom.IO
{
    public enum Endian { Little, Big }
}

namespace FellowOakDicom
{
    public sealed class DicomTransferSyntax
    {
        private static readonly Dictionary<string, DicomTransferSyntax> All = new Dictionary<string, DicomTransferSyntax>();

        private DicomTransferSyntax(string uid, string name, bool explicitVR = true, Endian endian = Endian.Little, bool encapsulated = true, bool deflate = false, bool register = true)
        {
            UID = new DicomUID(uid, name, DicomUidType.TransferSyntax);
            IsExplicitVR = explicitVR; Endian = endian; IsEncapsulated = encapsulated; IsDeflate = deflate;
            if (register) lock (All) All[uid] = this;
        }

        public DicomUID UID { get; }
        public bool IsExplicitVR { get; }
        public Endian Endian { get; }
        public bool IsEncapsulated { get; }
        public bool IsDeflate { get; }

        private const string P = "1.2.840.10008.1.2.4.";
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2", "Implicit VR Little Endian", false, Endian.Little, false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1", "Explicit VR Little Endian", true, Endian.Little, false);
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian", true, Endian.Little, false, true);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2", "Explicit VR Big Endian", true, Endian.Big, false);
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax(P + "50", "JPEG Baseline (Process 1)");
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax(P + "51", "JPEG Extended (Process 2 & 4)");
        public static readonly DicomTransferSyntax JPEGProcess3_5Retired = new DicomTransferSyntax(P + "52", "JPEG Extended (Process 3 & 5) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess6_8Retired = new DicomTransferSyntax(P + "53", "JPEG Spectral Selection, Non-Hierarchical (Process 6 & 8) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess7_9Retired = new DicomTransferSyntax(P + "54", "JPEG Spectral Selection, Non-Hierarchical (Process 7 & 9) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess10_12Retired = new DicomTransferSyntax(P + "55", "JPEG Full Progression, Non-Hierarchical (Process 10 & 12) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess11_13Retired = new DicomTransferSyntax(P + "56", "JPEG Full Progression, Non-Hierarchical (Process 11 & 13) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax(P + "57", "JPEG Lossless, Non-Hierarchical (Process 14)");
        public static readonly DicomTransferSyntax JPEGProcess15Retired = new DicomTransferSyntax(P + "58", "JPEG Lossless, Non-Hierarchical (Process 15) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess16_18Retired = new DicomTransferSyntax(P + "59", "JPEG Extended, Hierarchical (Process 16 & 18) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess17_19Retired = new DicomTransferSyntax(P + "60", "JPEG Extended, Hierarchical (Process 17 & 19) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess20_22Retired = new DicomTransferSyntax(P + "61", "JPEG Spectral Selection, Hierarchical (Process 20 & 22) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess21_23Retired = new DicomTransferSyntax(P + "62", "JPEG Spectral Selection, Hierarchical (Process 21 & 23) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess24_26Retired = new DicomTransferSyntax(P + "63", "JPEG Full Progression, Hierarchical (Process 24 & 26) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess25_27Retired = new DicomTransferSyntax(P + "64", "JPEG Full Progression, Hierarchical (Process 25 & 27) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess28Retired = new DicomTransferSyntax(P + "65", "JPEG Lossless, Hierarchical (Process 28) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess29Retired = new DicomTransferSyntax(P + "66", "JPEG Lossless, Hierarchical (Process 29) (Retired)");
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax(P + "70", "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])");
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax(P + "80", "JPEG-LS Lossless Image Compression");
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax(P + "81", "JPEG-LS Lossy (Near-Lossless) Image Compression");
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax(P + "90", "JPEG 2000 Image Compression (Lossless Only)");
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax(P + "91", "JPEG 2000 Image Compression");
        public static readonly DicomTransferSyntax JPEG2000Part2MultiComponentLosslessOnly = new DicomTransferSyntax(P + "92", "JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)");
        public static readonly DicomTransferSyntax JPEG2000Part2MultiComponent = new DicomTransferSyntax(P + "93", "JPEG 2000 Part 2 Multi-component Image Compression");
        public static readonly DicomTransferSyntax JPIPReferenced = new DicomTransferSyntax(P + "94", "JPIP Referenced", true, Endian.Little, false);
        public static readonly DicomTransferSyntax JPIPReferencedDeflate = new DicomTransferSyntax(P + "95", "JPIP Referenced Deflate", true, Endian.Little, false, true);
        public static readonly DicomTransferSyntax MPEG2 = new DicomTransferSyntax(P + "100", "MPEG2 Main Profile / Main Level");
        public static readonly DicomTransferSyntax MPEG2MainProfileHighLevel = new DicomTransferSyntax(P + "101", "MPEG2 Main Profile / High Level");
        public static readonly DicomTransferSyntax MPEG4AVCH264HighProfileLevel41 = new DicomTransferSyntax(P + "102", "MPEG-4 AVC/H.264 High Profile / Level 4.1");
        public static readonly DicomTransferSyntax MPEG4AVCH264BDCompatibleHighProfileLevel41 = new DicomTransferSyntax(P + "103", "MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1");
        public static readonly DicomTransferSyntax MPEG4AVCH264HighProfileLevel42For2DVideo = new DicomTransferSyntax(P + "104", "MPEG-4 AVC/H.264 High Profile / Level 4.2 For 2D Video");
        public static readonly DicomTransferSyntax MPEG4AVCH264HighProfileLevel42For3DVideo = new DicomTransferSyntax(P + "105", "MPEG-4 AVC/H.264 High Profile / Level 4.2 For 3D Video");
        public static readonly DicomTransferSyntax MPEG4AVCH264StereoHighProfileLevel42 = new DicomTransferSyntax(P + "106", "MPEG-4 AVC/H.264 Stereo High Profile / Level 4.2");
        public static readonly DicomTransferSyntax HEVCH265MainProfileLevel51 = new DicomTransferSyntax(P + "107", "HEVC/H.265 Main Profile / Level 5.1");
        public static readonly DicomTransferSyntax HEVCH265Main10ProfileLevel51 = new DicomTransferSyntax(P + "108", "HEVC/H.265 Main 10 Profile / Level 5.1");
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5", "RLE Lossless");

        // The transfer syntax of a UID string, or null when unknown.
        internal static DicomTransferSyntax Lookup(string uid)
        {
            if (uid == null) return null;
            lock (All) return All.TryGetValue(uid.Trim('\0', ' '), out DicomTransferSyntax ts) ? ts : null;
        }

        // The transfer syntax of a UID; an unknown UID gives a new encapsulated explicit little endian syntax (PS3.5 §10.1).
        public static DicomTransferSyntax Parse(string uid) =>
            Lookup(uid) ?? new DicomTransferSyntax(uid.Trim('\0', ' '), "Unknown", register: false);

        public static DicomTransferSyntax Lookup(DicomUID uid) => Parse(uid.UID);

        public override string ToString() => UID.Name;
        public override bool Equals(object obj) => obj is DicomTransferSyntax t && t.UID.UID == UID.UID;
        public override int GetHashCode() => UID.UID.GetHashCode();
        public static bool operator ==(DicomTransferSyntax a, DicomTransferSyntax b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTransferSyntax a, DicomTransferSyntax b) => !(a == b);
    }
}
