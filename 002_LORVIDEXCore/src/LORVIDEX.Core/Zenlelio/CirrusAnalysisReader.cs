using System;
using System.Collections.Generic;
using System.IO;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>A DICOM primitive that must not be decoded as text or numbers.</summary>
    public sealed class CirrusAnalysisBlob
    {
        internal CirrusAnalysisBlob(uint tag, string vr, long offset, long length, int depth, byte[] inlineValue)
        {
            Tag = tag;
            Vr = vr;
            Offset = offset;
            Length = length;
            Depth = depth;
            InlineValue = inlineValue;
        }

        public uint Tag { get; }
        public string Vr { get; }
        public long Offset { get; }
        public long Length { get; }

        /// <summary>Nesting depth: 0 = dataset root, 1 = member of a sequence item.</summary>
        public int Depth { get; }

        /// <summary>Non-null only for small values that were retained at parse time.</summary>
        public byte[] InlineValue { get; }
    }

    /// <summary>One Cirrus analysis text element with its value already cleaned.</summary>
    public sealed class CirrusAnalysisText
    {
        internal CirrusAnalysisText(uint tag, string text)
        {
            Tag = tag;
            Text = text;
        }

        public uint Tag { get; }
        /// <summary>Cleaned value - see <see cref="CirrusText.Clean"/>.</summary>
        public string Text { get; }
    }

    /// <summary>
    /// Reader result for an analysis object: the parsed <see cref="CirrusObject"/>
    /// plus its measurement blobs already resolved.
    ///
    /// Only the ILM, RPE and RPE-fit surfaces are decoded, and only when their element length
    /// gives a rectangular Bscan x Ascan grid, and even then only as bare uint16 arrays
    /// (<see cref="CirrusSurfaceMap"/>). Every other blob is returned as its retained bytes
    /// or as its location for a later read.
    /// </summary>
    public sealed class CirrusAnalysis
    {
        public CirrusReadFailure Failure { get; internal set; }
        public string Detail { get; internal set; }

        public bool Success => Failure == CirrusReadFailure.None && Object != null;

        public CirrusObject Object { get; internal set; }

        /// <summary>ILM surface (0073,1150).</summary>
        public CirrusSurfaceMap Ilm { get; internal set; }

        /// <summary>RPE surface (0073,1155).</summary>
        public CirrusSurfaceMap Rpe { get; internal set; }

        /// <summary>RPE-fit surface (0073,1160).</summary>
        public CirrusSurfaceMap RpeFit { get; internal set; }

        /// <summary>
        /// Surface tags present with an element length that does not fit a rectangular grid,
        /// above the size budget, or whose value could not be read. The maps are left
        /// null rather than guessed.
        /// </summary>
        public IReadOnlyList<uint> UnsizedSurfaces { get; internal set; }

        public IReadOnlyList<CirrusAnalysisText> Texts { get; internal set; }

        public IReadOnlyList<CirrusAnalysisBlob> Blobs { get; internal set; }

        /// <summary>Bytes consumed by the header parse.</summary>
        public long BytesRead { get; internal set; }

        /// <summary>
        /// The named analysis text by tag, or null. Tag-keyed - never positional.
        /// </summary>
        public string GetText(uint tag)
        {
            if (Texts == null) return null;
            foreach (var t in Texts) if (t.Tag == tag) return t.Text;
            return null;
        }
    }

    /// <summary>
    /// Reads the analysis objects the Cirrus software writes next to its scans.
    ///
    /// Every tag spelled out - see <see cref="CirrusArchiveReader"/>.
    /// Surface blobs and bounded text values only, never a whole-file read.
    /// </summary>
    public static class CirrusAnalysisReader
    {
        /// <summary>Text budget: longer text values not retained at parse time are skipped.</summary>
        public const int MaxTextBytes = 4 * 1024 * 1024;

        /// <summary>Surface budget for grids inferred from the element length.</summary>
        public const int MaxSurfaceBytes = 16 * 1024 * 1024;

        /// <summary>The analysis text tags.</summary>
        public static readonly uint[] TextTags = new uint[]
        {
            0x00731140u,
            0x00731255u,
            0x00731260u,
            0x00731500u,
            0x007316C0u,
            0x00731400u,
        };

        /// <summary>
        /// Reads an analysis object from a file path. Measurement blobs are not
        /// materialised unless the caller asks - use <see cref="ReadBlob"/>.
        /// </summary>
        public static CirrusAnalysis Read(string path)
        {
            if (!CirrusArchiveReader.TryOpen(path, out var stream, out var failure))
                return new CirrusAnalysis { Failure = failure.Failure, Detail = failure.Detail };
            using (stream) return Read(stream, path);
        }

        /// <summary>
        /// Reads an analysis object from a seekable stream.
        /// </summary>
        /// <param name="cubeBscans">
        /// Bscan count of the cube sharing this series; 0 = unknown. When both counts are given
        /// and match the surface element length, they give the grid; otherwise the grid is
        /// inferred from the length alone, and a surface that fits no grid is reported as unsized.
        /// </param>
        public static CirrusAnalysis Read(Stream stream, string pathLabel = null,
            int cubeBscans = 0, int cubeAscans = 0)
        {
            // KeepDataset: the blobs are resolved from the dataset after the header parse.
            var options = new CirrusReadOptions { KeepDataset = true };
            var r = CirrusArchiveReader.ReadHeader(stream, pathLabel, options);
            var a = new CirrusAnalysis
            {
                Failure = r.Failure,
                Detail = r.Detail,
                Object = r.Object,
                BytesRead = r.BytesRead,
                Texts = new CirrusAnalysisText[0],
                Blobs = new CirrusAnalysisBlob[0],
                UnsizedSurfaces = new uint[0],
            };
            if (r.Object == null || r.Object.Dataset == null) return a;

            try { Extract(stream, r.Object.Dataset, a, cubeBscans, cubeAscans); }
            catch (IOException ex)
            {
                a.Failure = CirrusReadFailure.IoError;
                a.Detail = ex.GetType().Name;
            }
            catch (UnauthorizedAccessException ex)
            {
                a.Failure = CirrusReadFailure.IoError;
                a.Detail = ex.GetType().Name;
            }
            return a;
        }

        /// <summary>
        /// The raw bytes of a measurement blob: the retained value when it was small,
        /// otherwise re-read from the source. <c>null</c> when neither is possible.
        /// </summary>
        public static byte[] ReadBlob(Stream stream, CirrusAnalysisBlob blob)
        {
            if (blob == null) return null;
            if (blob.InlineValue != null) return blob.InlineValue;
            return ReadAt(stream, blob.Offset, blob.Length);
        }

        /// <summary>
        /// Infers a measurement grid from a blob length: 128 x 512 when the length
        /// matches, otherwise a square. Callers with the cube's grid should pass it instead.
        /// </summary>
        public static bool TryInferGrid(long byteLength, out int rows, out int columns)
        {
            rows = 0;
            columns = 0;
            if (byteLength <= 0 || byteLength % 2 != 0) return false;
            long cells = byteLength / 2;
            if (cells == 512L * 128L) { rows = 128; columns = 512; return true; }
            long side = (long)Math.Round(Math.Sqrt(cells));
            if (side > 0 && side * side == cells) { rows = (int)side; columns = (int)side; return true; }
            return false;
        }

        /// <summary>16-bit little-endian bytes to uint16, element order.</summary>
        public static ushort[] DecodeUInt16(byte[] bytes)
        {
            var v = new ushort[bytes.Length / 2];
            for (int i = 0; i < v.Length; i++)
                v[i] = (ushort)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
            return v;
        }

        static void Extract(Stream stream, CirrusDicomDataset ds, CirrusAnalysis analysis,
            int cubeBscans, int cubeAscans)
        {
            var texts = new List<CirrusAnalysisText>();
            foreach (uint tag in TextTags)
            {
                var el = ds.Find(tag);
                if (el == null || el.IsSequence || el.Length <= 0) continue;
                var raw = el.Value;
                if (raw == null && el.Length <= MaxTextBytes) raw = ReadAt(stream, el.ValueOffset, el.Length);
                if (raw == null) continue;
                texts.Add(new CirrusAnalysisText(tag, CirrusText.Clean(raw)));
            }
            analysis.Texts = texts;

            var blobs = new List<CirrusAnalysisBlob>();
            CollectBlobs(ds, 0, blobs);
            analysis.Blobs = blobs;

            var unsized = new List<uint>();
            analysis.Ilm = ReadSurface(stream, ds, 0x00731150u, "ILM", cubeBscans, cubeAscans, unsized);
            analysis.Rpe = ReadSurface(stream, ds, 0x00731155u, "RPE", cubeBscans, cubeAscans, unsized);
            analysis.RpeFit = ReadSurface(stream, ds, 0x00731160u, "RPE-fit", cubeBscans, cubeAscans, unsized);
            analysis.UnsizedSurfaces = unsized;
        }

        static CirrusSurfaceMap ReadSurface(Stream stream, CirrusDicomDataset ds, uint tag,
            string name, int cubeBscans, int cubeAscans, List<uint> unsized)
        {
            var el = ds.Find(tag);
            if (el == null || el.IsSequence || el.Length <= 0) return null;
            // The cube's grid wins when it matches the element length exactly.
            int rows, columns;
            if (cubeBscans > 0 && cubeAscans > 0 &&
                (long)cubeBscans * cubeAscans * 2 == el.Length)
            {
                rows = cubeBscans; columns = cubeAscans;
            }
            else if (!TryInferGrid(el.Length, out rows, out columns) || el.Length > MaxSurfaceBytes)
            {
                unsized.Add(tag);
                return null;
            }
            var raw = el.Value ?? ReadAt(stream, el.ValueOffset, el.Length);
            if (raw == null || raw.Length != el.Length) { unsized.Add(tag); return null; }
            return new CirrusSurfaceMap(tag, name, rows, columns, DecodeUInt16(raw));
        }

        static void CollectBlobs(CirrusDicomDataset ds, int depth, List<CirrusAnalysisBlob> blobs)
        {
            foreach (var el in ds.Elements)
            {
                if (el.IsSequence)
                {
                    foreach (var item in el.Items) CollectBlobs(item, depth + 1, blobs);
                    continue;
                }
                if ((el.Tag >> 16) != 0x0073) continue;
                if (el.Vr != "OB" && el.Vr != "OW" && el.Vr != "UN" && el.Vr != "OF" && el.Vr != "OD") continue;
                blobs.Add(new CirrusAnalysisBlob(el.Tag, el.Vr, el.ValueOffset, el.Length, depth, el.Value));
            }
        }

        static byte[] ReadAt(Stream stream, long offset, long length)
        {
            if (stream == null || offset < 0 || length < 0 || length > int.MaxValue || offset + length > stream.Length)
                return null;
            var buf = new byte[length];
            stream.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < buf.Length)
            {
                int n = stream.Read(buf, total, buf.Length - total);
                if (n <= 0) return null;
                total += n;
            }
            return buf;
        }
    }
}
