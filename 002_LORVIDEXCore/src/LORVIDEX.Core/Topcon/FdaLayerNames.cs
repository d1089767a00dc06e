/*
 * Maps the ten MULTILAYERS_1 to MULTILAYERS_10 contour ids to short layer-name constants through
 * one exact-match switch in Resolve, and passes any other id through unchanged, so callers can
 * label every contour without a lookup failure.
 */
namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// Anatomical names for the ten MULTILAYERS_* contour ids.
    /// </summary>
    public static class FdaLayerNames
    {
        /// <summary>
        /// These values are exactly what Resolve returns, so changing one changes the label every
        /// caller sees.
        /// </summary>
        public const string Ilm = "ILM";
        public const string RnflGcl = "RNFL_GCL";
        public const string GclIpl = "GCL_IPL";
        public const string IplInl = "IPL_INL";
        public const string MzEz = "MZ_EZ";
        public const string IzRpe = "IZ_RPE";
        public const string Bm = "BM";
        public const string InlOpl = "INL_OPL";
        public const string Elm = "ELM";
        public const string Csi = "CSI";

        /// <summary>Returns the anatomical name for a known MULTILAYERS id, or the id itself when there is no mapping.</summary>
        public static string Resolve(string contourId)
        {
            // Matching is exact and case-sensitive, so "multilayers_1" or "MULTILAYERS_01" falls
            // to default; a null id also reaches default and comes back as null.
            switch (contourId)
            {
                case "MULTILAYERS_1":
                    return Ilm;
                case "MULTILAYERS_2":
                    return RnflGcl;
                case "MULTILAYERS_3":
                    return GclIpl;
                case "MULTILAYERS_4":
                    return IplInl;
                case "MULTILAYERS_5":
                    return MzEz;
                case "MULTILAYERS_6":
                    return IzRpe;
                case "MULTILAYERS_7":
                    return Bm;
                case "MULTILAYERS_8":
                    return InlOpl;
                case "MULTILAYERS_9":
                    return Elm;
                case "MULTILAYERS_10":
                    return Csi;
                default:
                    return contourId;
            }
        }
    }
}
