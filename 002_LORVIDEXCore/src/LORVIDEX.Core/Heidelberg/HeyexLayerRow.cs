namespace LORVIDEX.Core.Heidelberg {
    // One layer segmentation record: slice, layer id, profile width, manual-edit flag, padding and the
    // per-A-scan depth profile.
    public sealed class HeyexLayerRow {
        public const int FixedHeaderSize = 20;          // bytes
        public const float InvalidThreshold = 1e6f;
        public HeyexLayerRow() { Depth = new float[0]; Padding = new uint[0]; }
        public int SliceId { get; set; }
        // SLICE_IDs are spaced 2*i, so BscanIndex = SliceId / 2, the 0-based b-scan position;
        // negative ids return -1.
        public int BscanIndex { get { return SliceId >= 0 ? SliceId / 2 : -1; } }
        public uint Unknown0 { get; set; }              // not decoded
        public int LayerId { get; set; }                // fixed vocabulary table; unknown ids kept
        public string LayerName { get { return HeyexLayerNames.Resolve(LayerId); } }
        public uint Unknown8 { get; set; }
        public int Width { get; set; }                  // A-scan count along the profile
        public uint ManualEdit { get; set; }            // 0 = automatic
        public uint[] Padding { get; set; }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
            Justification = "Plain data carrier.")]
        public float[] Depth { get; set; }               // per A-scan; NaN where invalid
        public bool IsAllInvalid {
            get { for (int i = 0; i < Depth.Length; i++) if (!float.IsNaN(Depth[i])) return false; return true; }
        }
        public int InvalidCount {
            get { int n = 0; for (int i = 0; i < Depth.Length; i++) if (float.IsNaN(Depth[i])) n++; return n; }
        }
    }
}
