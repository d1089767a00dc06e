using System.Collections.Generic;
namespace LORVIDEX.Core.Heidelberg {
    // Fixed LAYERS vocabulary:
    //   0 ILM  1 BM  2 RNFL  3 GCL  4 IPL  5 INL  6 OPL  7 ONL  8 ELM  9 IOS  10 OPT
    //  11 CHO 12 VIT 13 ANT 14 PR1 15 PR2 16 RPE
    // An id this table doesn't know resolves to LAYER_<id>.
    public static class HeyexLayerNames {
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string> {
            {0, "ILM"}, {1, "BM"}, {2, "RNFL"}, {3, "GCL"}, {4, "IPL"}, {5, "INL"}, {6, "OPL"}, {7, "ONL"},
            {8, "ELM"}, {9, "IOS"}, {10, "OPT"}, {11, "CHO"}, {12, "VIT"}, {13, "ANT"}, {14, "PR1"},
            {15, "PR2"}, {16, "RPE"}
        };
        // returns "LAYER_<id>" for an id outside the fixed vocabulary.
        public static string Resolve(int layerId) {
            string name;
            if (!Names.TryGetValue(layerId, out name)) return "LAYER_" + layerId;
            return name;
        }
        public static bool IsKnown(int layerId) { return Names.ContainsKey(layerId); }
    }
}
