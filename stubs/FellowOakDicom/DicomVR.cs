// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: value representations (PS3.5 §6.2).
using System;
using System.Collections.Generic;

namespace FellowOakDicom
{
    public sealed class DicomVR
    {
        private static readonly Dictionary<string, DicomVR> All = new Dictionary<string, DicomVR>();

        public string Code { get; }
        internal bool IsString { get; }
        internal bool IsMultiValued { get; }   // backslash separates values
        internal int UnitSize { get; }         // byte swap unit for binary VRs (1 = none)
        internal bool LongLength { get; }      // explicit VR: 2 reserved bytes + 4-byte length
        internal byte Padding => Code == "UI" || !IsString ? (byte)0 : (byte)' ';

        private DicomVR(string code, bool isString, bool multi, int unit, bool longLength)
        {
            Code = code; IsString = isString; IsMultiValued = multi; UnitSize = unit; LongLength = longLength;
            All[code] = this;
        }

        public static readonly DicomVR AE = new DicomVR("AE", true, true, 1, false);
        public static readonly DicomVR AS = new DicomVR("AS", true, true, 1, false);
        public static readonly DicomVR AT = new DicomVR("AT", false, false, 2, false);
        public static readonly DicomVR CS = new DicomVR("CS", true, true, 1, false);
        public static readonly DicomVR DA = new DicomVR("DA", true, true, 1, false);
        public static readonly DicomVR DS = new DicomVR("DS", true, true, 1, false);
        public static readonly DicomVR DT = new DicomVR("DT", true, true, 1, false);
        public static readonly DicomVR FD = new DicomVR("FD", false, false, 8, false);
        public static readonly DicomVR FL = new DicomVR("FL", false, false, 4, false);
        public static readonly DicomVR IS = new DicomVR("IS", true, true, 1, false);
        public static readonly DicomVR LO = new DicomVR("LO", true, true, 1, false);
        public static readonly DicomVR LT = new DicomVR("LT", true, false, 1, false);
        public static readonly DicomVR OB = new DicomVR("OB", false, false, 1, true);
        public static readonly DicomVR OD = new DicomVR("OD", false, false, 8, true);
        public static readonly DicomVR OF = new DicomVR("OF", false, false, 4, true);
        public static readonly DicomVR OL = new DicomVR("OL", false, false, 4, true);
        public static readonly DicomVR OV = new DicomVR("OV", false, false, 8, true);
        public static readonly DicomVR OW = new DicomVR("OW", false, false, 2, true);
        public static readonly DicomVR PN = new DicomVR("PN", true, true, 1, false);
        public static readonly DicomVR SH = new DicomVR("SH", true, true, 1, false);
        public static readonly DicomVR SL = new DicomVR("SL", false, false, 4, false);
        public static readonly DicomVR SQ = new DicomVR("SQ", false, false, 1, true);
        public static readonly DicomVR SS = new DicomVR("SS", false, false, 2, false);
        public static readonly DicomVR ST = new DicomVR("ST", true, false, 1, false);
        public static readonly DicomVR SV = new DicomVR("SV", false, false, 8, true);
        public static readonly DicomVR TM = new DicomVR("TM", true, true, 1, false);
        public static readonly DicomVR UC = new DicomVR("UC", true, true, 1, true);
        public static readonly DicomVR UI = new DicomVR("UI", true, true, 1, false);
        public static readonly DicomVR UL = new DicomVR("UL", false, false, 4, false);
        public static readonly DicomVR UN = new DicomVR("UN", false, false, 1, true);
        public static readonly DicomVR UR = new DicomVR("UR", true, false, 1, true);
        public static readonly DicomVR US = new DicomVR("US", false, false, 2, false);
        public static readonly DicomVR UT = new DicomVR("UT", true, false, 1, true);
        public static readonly DicomVR UV = new DicomVR("UV", false, false, 8, true);

        internal static DicomVR Lookup(string code) => All.TryGetValue(code, out DicomVR vr) ? vr : null;

        public override string ToString() => Code;
    }
}
