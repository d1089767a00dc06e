/*
 * Reads the corneal and epithelial thickness maps, plus their scalar and per-sector readings, from
 * a dataset parsed by CirrusArchiveReader.ReadHeader, and returns a result that holds either the
 * facts or a failure kind with detail text. Read(path) opens a stream and passes it to
 * Read(stream), which parses the header with the dataset kept, checks that both map elements are
 * present, then calls ReadMap once per map. A map's bytes come from the parsed element value or,
 * when that is absent, from a seek-and-read on the same stream, so the stream must stay open and
 * seekable until Read returns. Each map must be a square little-endian float32 grid at least 64
 * cells on a side, and the two maps must match in size.
 */
using System;
using System.IO;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The two pachymetry maps in a pachymetry instance: the corneal map and the epithelial map.
    /// </summary>
    public sealed class CirrusPachymetryFacts
    {
        public const double MapWidthMm = 9.0;

        /// <summary>The map is <c>MapSize</c>x<c>MapSize</c> cells square.</summary>
        public int            MapSize    { get; internal set; }
        /// <summary>
        /// Read sets this from (0073,1604) only when the value is above 0 and below 1000, truncated
        /// toward zero, so 360.0 gives 360 and 0.5 gives 0; 0 means missing or out of range.
        /// </summary>
        public int            Meridians  { get; internal set; }
        public CirrusPachymetryMap Corneal    { get; internal set; }
        public CirrusPachymetryMap Epithelial { get; internal set; }
    }

    /// <summary>
    /// One decoded map with the readings stored beside it; each nullable member is null when its
    /// element is missing or not finite.
    /// </summary>
    public sealed class CirrusPachymetryMap
    {
        /// <summary>Row-major: row <c>r</c>, column <c>c</c> is <c>Values[r * n + c]</c>.</summary>
        public float[]           Values     { get; internal set; }
        /// <summary>The map element's own bytes, untouched.</summary>
        public byte[]            RawBytes   { get; internal set; }
        /// <summary>
        /// Given in map cells, not millimetres; ReadMap requires 0 &lt;= value &lt; side for both
        /// coordinates, or the whole read fails.
        /// </summary>
        public double            VertexX    { get; internal set; }
        public double            VertexY    { get; internal set; }
        public double?           Central    { get; internal set; }
        public double?           ThinnestX  { get; internal set; }
        public double?           ThinnestY  { get; internal set; }
        public double?           Thinnest   { get; internal set; }
        /// <summary>Per-sector mean thickness.</summary>
        public float[]           SectorMean { get; internal set; }
        /// <summary>
        /// Null when the element is missing, has no in-memory value, or is not exactly sectors * 4
        /// bytes (17 corneal sectors, 25 epithelial).
        /// </summary>
        public float[]           SectorMin  { get; internal set; }
        public float[]           SectorMax  { get; internal set; }
        /// <summary>
        /// Not read from the file: Read fixes {2, 5, 7} for the corneal map and {2, 5, 7, 9} for
        /// the epithelial map.
        /// </summary>
        public double[]          RingDiametersMm { get; internal set; }

        /// <summary>
        /// Recomputes the side from Values.Length on each call and takes column before row: with
        /// 16384 values, n is 128 and At(3, 2) reads index 2 * 128 + 3 = 259.
        /// </summary>
        public float At(int column, int row) {
            int n = (int)Math.Round(Math.Sqrt(Values.Length));
            return Values[row * n + column];
        }
    }

    public sealed class CirrusPachymetryReadResult
    {
        public CirrusPachymetryReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }
        /// <summary>
        /// Set from the header read even when a later map check fails, so callers can still inspect
        /// the header; it stays null only when the file could not be opened.
        /// </summary>
        public CirrusObject Object { get; internal set; }
        public CirrusPachymetryFacts Facts { get; internal set; }
        public bool Success { get { return Failure == CirrusPachymetryReadFailure.None && Facts != null; } }
    }

    /// <summary>
    /// Reads (0073,1650)/(0073,1670) out of a pachymetry instance. Reading from a path opens its own
    /// stream, shared for read, write and delete.
    /// </summary>
    public static class CirrusPachymetryReader
    {
        /// <summary>
        /// Each tag packs group 0x0073 in the high 16 bits and the element in the low 16, so
        /// 0x00731650 is (0073,1650); the epithelial tags repeat the corneal order with 0x20 added.
        /// </summary>
        public const uint Meridians         = 0x00731604;
        public const uint CornealMap        = 0x00731650;
        public const uint CornealThinnestX  = 0x00731651;
        public const uint CornealThinnestY  = 0x00731652;
        public const uint CornealThinnest   = 0x00731653;
        public const uint CornealVertexX    = 0x00731654;
        public const uint CornealVertexY    = 0x00731655;
        public const uint CornealCentral    = 0x00731656;
        public const uint CornealSectorMax  = 0x00731657;
        public const uint CornealSectorMin  = 0x00731658;
        public const uint CornealSectorMean = 0x00731659;
        public const uint EpithelialMap        = 0x00731670;
        public const uint EpithelialThinnestX  = 0x00731671;
        public const uint EpithelialThinnestY  = 0x00731672;
        public const uint EpithelialThinnest   = 0x00731673;
        public const uint EpithelialVertexX    = 0x00731674;
        public const uint EpithelialVertexY    = 0x00731675;
        public const uint EpithelialCentral    = 0x00731676;
        public const uint EpithelialSectorMax  = 0x00731677;
        public const uint EpithelialSectorMin  = 0x00731678;
        public const uint EpithelialSectorMean = 0x00731679;
        public const int  CornealSectors     = 17;
        public const int  EpithelialSectors  = 25;
        /// <summary>
        /// 16,777,216 bytes; ReadMap rejects any longer map element before reading its bytes.
        /// </summary>
        public const long MaxMapBytes        = 2048L * 2048 * 4;   // a 2048 x 2048 float32 map
        public const string CornealMapOnly   = "corneal map only (no epithelial map)";

        /// <summary>
        /// Only checks presence, non-sequence and positive length; whether the bytes form a square
        /// float grid is left to ReadMap.
        /// </summary>
        public static bool HasMaps(CirrusObject o) {
            if (o == null || o.Dataset == null) return false;
            CirrusDicomElement c = o.Dataset.Find(CornealMap), e = o.Dataset.Find(EpithelialMap);
            return c != null && e != null && !c.IsSequence && !e.IsSequence && c.Length > 0 && e.Length > 0;
        }

        /// <summary>True when the instance has a corneal map but no epithelial map.</summary>
        public static bool HasCornealMapOnly(CirrusObject o) {
            if (o == null || o.Dataset == null) return false;
            CirrusDicomElement c = o.Dataset.Find(CornealMap), e = o.Dataset.Find(EpithelialMap);
            // The epithelial map counts as absent when it is missing, is a sequence, or is empty.
            return c != null && !c.IsSequence && c.Length > 0 && (e == null || e.IsSequence || e.Length == 0);
        }

        public static CirrusPachymetryReadResult Read(string path) {
            Stream s;
            try {
                // The sharing flags let other processes keep writing to the file, or delete it,
                // while it is being read.
                s = new FileStream(path, FileMode.Open, FileAccess.Read,
                                   FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                          ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException) {
                // Only these open failures become IoError with the exception type name; any other
                // exception escapes to the caller.
                return new CirrusPachymetryReadResult { Failure = CirrusPachymetryReadFailure.IoError, Detail = "open: " + ex.GetType().Name };
            }
            // Disposing only after Read(stream) returns keeps the stream open for the
            // seek-and-read fallback in ReadAt.
            using (s) return Read(s, path);
        }

        public static CirrusPachymetryReadResult Read(Stream stream, string pathLabel = null) {
            CirrusPachymetryReadResult r = new CirrusPachymetryReadResult();
            try {
                // KeepDataset must be true, because every map and reading below is looked up in
                // hr.Object.Dataset.
                CirrusReadResult hr = CirrusArchiveReader.ReadHeader(stream, pathLabel, new CirrusReadOptions { KeepDataset = true });
                r.Object = hr.Object;
                // Every header failure is reported as IoError; the header's own failure kind and
                // detail go into Detail.
                if (hr.Object == null || hr.Object.Dataset == null) { r.Failure = CirrusPachymetryReadFailure.IoError; r.Detail = "header: " + hr.Failure + (string.IsNullOrEmpty(hr.Detail) ? "" : " " + hr.Detail); return r; }
                CirrusDicomDataset ds = hr.Object.Dataset;
                // The corneal-only text lets a caller tell a single-map instance apart from one
                // with no maps at all.
                if (!HasMaps(hr.Object)) { r.Failure = CirrusPachymetryReadFailure.NotPachymetry;
                                           r.Detail  = HasCornealMapOnly(hr.Object) ? CornealMapOnly : "no (0073,1650)/(0073,1670) maps"; return r; }

                string problem;
                // The corneal map is read first, and a failure there returns before the epithelial
                // map is read.
                CirrusPachymetryMap corneal    = ReadMap(stream, ds, CornealMap,    CornealVertexX,    CornealVertexY,    CornealCentral,    CornealThinnestX,    CornealThinnestY,    CornealThinnest,    CornealSectorMax,    CornealSectorMin,    CornealSectorMean,    CornealSectors,    new double[] { 2.0, 5.0, 7.0 }, out problem);
                if (corneal == null) { r.Failure = CirrusPachymetryReadFailure.UnexpectedShape; r.Detail = "corneal " + problem; return r; }
                CirrusPachymetryMap epithelial = ReadMap(stream, ds, EpithelialMap, EpithelialVertexX, EpithelialVertexY, EpithelialCentral, EpithelialThinnestX, EpithelialThinnestY, EpithelialThinnest, EpithelialSectorMax, EpithelialSectorMin, EpithelialSectorMean, EpithelialSectors, new double[] { 2.0, 5.0, 7.0, 9.0 }, out problem);
                if (epithelial == null) { r.Failure = CirrusPachymetryReadFailure.UnexpectedShape; r.Detail = "epithelial " + problem; return r; }
                // For example, a 128x128 corneal map next to a 256x256 epithelial map is rejected
                // here even though each passed alone.
                if (corneal.Values.Length != epithelial.Values.Length) { r.Failure = CirrusPachymetryReadFailure.UnexpectedShape; r.Detail = "maps differ in size"; return r; }

                double? m = ds.GetNumber(Meridians, 0);
                r.Facts = new CirrusPachymetryFacts {
                    MapSize = (int)Math.Round(Math.Sqrt(corneal.Values.Length)),
                    Meridians = m.HasValue && m.Value > 0 && m.Value < 1000 ? (int)m.Value : 0,
                    Corneal = corneal, Epithelial = epithelial,
                };
                return r;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ObjectDisposedException) {
                // Seeks, reads and Stream.Length on the stream can throw these; any other
                // exception type escapes to the caller.
                r.Failure = CirrusPachymetryReadFailure.IoError; r.Detail = ex.GetType().Name; r.Facts = null; return r;
            }
        }

        /// <summary>
        /// Takes the tag numbers of one map family, so the same checks serve both maps.
        /// </summary>
        private static CirrusPachymetryMap ReadMap(Stream stream, CirrusDicomDataset ds,
                uint mapTag, uint vx, uint vy, uint central, uint tx, uint ty, uint thinnest,
                uint maxTag, uint minTag, uint meanTag, int sectors, double[] rings, out string problem) {
            problem = null;
            CirrusDicomElement e = ds.Find(mapTag);
            long len  = e == null ? 0 : e.Length;
            // Worked case: 65536 bytes gives 16384 floats and side 128, which passes; 65540 bytes
            // gives 16385 floats, still rounds to side 128, and fails because 128 * 128 != 16385.
            long n    = len / 4;
            long side = (long)Math.Round(Math.Sqrt(n));
            // The side < 64 test rejects small square maps too, such as 32x32 (4096 bytes).
            if (len <= 0 || len % 4 != 0 || len > MaxMapBytes || side * side != n || side < 64) {
                problem = "map length " + len; return null;
            }
            // Uses the value already parsed into the element when there is one; otherwise it reads
            // len bytes at the element's stream offset.
            byte[] raw = e.Value ?? ReadAt(stream, e.ValueOffset, len);
            if (raw == null || raw.Length != len) { problem = "map bytes could not be read"; return null; }
            double? vx_ = ds.GetNumber(vx, 0), vy_ = ds.GetNumber(vy, 0);
            // The vertex is required and must lie within the map's cells; the other readings below
            // are optional.
            if (!vx_.HasValue || !vy_.HasValue || !IsFinite(vx_.Value) || !IsFinite(vy_.Value) ||
                vx_.Value < 0 || vy_.Value < 0 || vx_.Value >= side || vy_.Value >= side) {
                problem = "vertex missing or off the map"; return null;
            }
            // RawBytes keeps the undecoded bytes beside the decoded Values.
            return new CirrusPachymetryMap {
                RawBytes = raw, Values = DecodeFloats(raw),
                VertexX = vx_.Value, VertexY = vy_.Value,
                Central = Finite(ds.GetNumber(central, 0)),
                ThinnestX = Finite(ds.GetNumber(tx, 0)), ThinnestY = Finite(ds.GetNumber(ty, 0)), Thinnest = Finite(ds.GetNumber(thinnest, 0)),
                SectorMean = Floats(ds, meanTag, sectors), SectorMin = Floats(ds, minTag, sectors), SectorMax = Floats(ds, maxTag, sectors),
                RingDiametersMm = rings,
            };
        }

        private static float[] Floats(CirrusDicomDataset ds, uint tag, int count) {
            CirrusDicomElement e = ds.Find(tag);
            // Sector values are taken only from an in-memory element value; unlike the map, they
            // are never read from the stream.
            if (e == null || e.Value == null || e.Value.Length != count * 4) return null;
            return DecodeFloats(e.Value);
        }

        /// <summary>Little-endian float32 → float[].</summary>
        internal static float[] DecodeFloats(byte[] raw) {
            // Integer division drops any trailing bytes that don't fill a whole float.
            float[] f = new float[raw.Length / 4];
            System.Buffer.BlockCopy(raw, 0, f, 0, f.Length * 4);
            // BlockCopy copies in host byte order, so on a big-endian host each float's four bytes
            // are reversed to read them as little-endian.
            if (!BitConverter.IsLittleEndian) {   // never assume the host
                for (int i = 0; i < f.Length; i++) { byte[] b = BitConverter.GetBytes(f[i]); Array.Reverse(b); f[i] = BitConverter.ToSingle(b, 0); }
            }
            return f;
        }

        /// <summary>
        /// Turns NaN and infinities into null so they read as missing.
        /// </summary>
        private static double? Finite(double? v) { return v.HasValue && IsFinite(v.Value) ? v : null; }
        private static bool IsFinite(double v)   { return !double.IsNaN(v) && !double.IsInfinity(v); }

        private static byte[] ReadAt(Stream stream, long offset, long length) {
            // Stream.Length throws NotSupportedException on a stream that cannot seek, which Read
            // turns into IoError.
            if (stream == null || offset < 0 || length < 0 || length > int.MaxValue || offset + length > stream.Length) return null;
            byte[] b = new byte[length];
            stream.Seek(offset, System.IO.SeekOrigin.Begin);
            int off = 0;
            // Read may return fewer bytes than asked for, so this loops; a return of 0 means the
            // stream ended early, and the result is null.
            while (off < b.Length) { int n = stream.Read(b, off, b.Length - off); if (n <= 0) return null; off += n; }
            return b;
        }
    }
}
